using KBTech.Lib.Model.Attributes;

namespace Solberen.Model.Entities
{
    /// <summary>
    /// Элемент движения товара
    /// </summary>
    [TypeAttribute(Name = "ЭлементДвиженияТовара")]
    public class ProductMovingItem : BaseObject
    {
        /// <summary>
        /// Цена
        /// </summary>
        [PropertyAttribute(Name = "Цена")]
        public virtual double? Price { get; set; }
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
        /// <summary>
        /// Количество
        /// </summary>
        [PropertyAttribute(Name = "Количество")]
        public virtual int? Quantity { get; set; }
        /// <summary>
        /// Сумма
        /// </summary>
        [PropertyAttribute(Name = "Сумма")]
        public virtual double? Sum { get; set; }
        /// <summary>
        /// Ссылка на контрагента в документе
        /// </summary>
        [PropertyAttribute(Name = "СсылкаНаДокумент/СсылкаНаКонтрагента")]
        public virtual uint? RefToPartner { get; set; }

        /// <summary>
        /// Ссылка на группу товара
        /// </summary>
        [PropertyAttribute(Name = "СсылкаНаТовар/СсылкаНаГруппу")]
        public virtual uint? RefToGroup { get; set; }

        /// <summary>
        /// Ссылка на склад в документе
        /// </summary>
        [PropertyAttribute(Name = "СсылкаНаДокумент/СсылкаНаСклад")]
        public virtual uint? RefToStore { get; set; }
    }
}
