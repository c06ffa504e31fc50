using KBTech.Lib.Model.Attributes;

namespace Solberen.Model.Entities
{
    /// <summary>
    /// Элемент прайс-листа
    /// </summary>
    [TypeAttribute(Name = "ЭлементПрайсЛиста")]
    public class PriceListItem : BaseObject
    {
        /// <summary>
        /// Цена
        /// </summary>
        [PropertyAttribute(Name = "Цена")]
        public virtual decimal? Price { get; set; }
        /// <summary>
        /// Ссылка на товар
        /// </summary>
        [PropertyAttribute(Name = "СсылкаНаТовар")]
        public virtual uint? RefToProduct { get; set; }
        /// <summary>
        /// Ссылка на документ
        /// </summary>
        [PropertyAttribute(Name = "СсылкаНаДокумент")]
        public virtual uint? RefToDocument { get; set; }
    }
}
