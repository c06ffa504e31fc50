using KBTech.Lib.Model.Attributes;

namespace Solberen.Model.Entities
{
    /// <summary>
    /// Маркетинговое место (ПП)
    /// </summary>
    [TypeAttribute(Name = "МаркетинговоеМестоПП")]
    public class MarketingPlacePP : MarketingPlace
    {
        /// <summary>
        /// Квалификация остатка ссылки на контрагента
        /// </summary>
        [PropertyAttribute(Name = "СсылкаНаКонтрагента/Остаток.Квалификация")]
        public virtual decimal? Ballance_Qualification { get; set; }
    }
}
