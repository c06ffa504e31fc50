using KBTech.Lib.Model.Attributes;

namespace Solberen.Model.Entities
{
    /// <summary>
    /// Маркетинговое место
    /// </summary>
    [TypeAttribute(Name = "МаркетинговоеМесто")]
    public class MarketingPlace : BaseObject
    {
        /// <summary>
        /// Ссылка контрагента
        /// </summary>
        [PropertyAttribute(Name = "СсылкаНаКонтрагента")]
        public virtual uint? RefToPartner { get; set; }
        /// <summary>
        /// Глубина
        /// </summary>
        [PropertyAttribute(Name = "Глубина")]
        public virtual int? Deep { get; set; }
        /// <summary>
        /// ХэшКод
        /// </summary>
        [PropertyAttribute(Name = "ХэшКод")]
        public virtual string PlaceHashCode { get; set; }
        /// <summary>
        /// Занято мест
        /// </summary>
        [PropertyAttribute(Name = "ЗанятоМест")]
        public virtual int? NumberOfOccupiedPlaces { get; set; }
        /// <summary>
        /// Ссылка на маркетинг
        /// </summary>
        [PropertyAttribute(Name = "СсылкаНаМаркетинг")]
        public virtual uint? RefToMarketingPlan { get; set; }
        /// <summary>
        /// Ссылка на вышестоящего
        /// </summary>
        [PropertyAttribute(Name = "СсылкаНаВышестоящего")]
        public virtual uint? RefToParent { get; set; }
        /// <summary>
        /// Промо
        /// </summary>
        [PropertyAttribute(Name = "Промо")]
        public virtual bool? IsPromo { get; set; }
        /// <summary>
        /// Оплачен
        /// </summary>
        [PropertyAttribute(Name = "Оплачен")]
        public virtual bool? IsPaid { get; set; }
        /// <summary>
        /// Ссылка на корень
        /// </summary>
        [PropertyAttribute(Name = "СсылкаНаКорень")]
        public virtual uint? RefToRoot { get; set; }
        /// <summary>
        /// Ссылка на спонсора ссылки на контрагента
        /// </summary>
        [PropertyAttribute(Name = "СсылкаНаКонтрагента/СсылкаНаСпонсора")]
        public virtual uint? RefToParentPartner { get; set; }
    }
}
