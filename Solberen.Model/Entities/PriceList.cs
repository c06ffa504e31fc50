using KBTech.Lib.Model.Attributes;

namespace Solberen.Model.Entities
{
    /// <summary>
    /// Прайс-лист
    /// </summary>
    [TypeAttribute(Name = "ПрайсЛист")]
    public class PriceList : Document
    {
        /// <summary>
        /// Тип цен
        /// </summary>
        [PropertyAttribute(Name = "ТипЦен")]
        public virtual string PriceType { get; set; }
    }
}
