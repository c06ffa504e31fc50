using KBTech.Lib.Model.Attributes;

namespace Solberen.Model.Entities
{
    /// <summary>
    /// Движение товара
    /// </summary>
    [TypeAttribute(Name = "ДвижениеТовара")]
    public class ProductMoving : Document
    {
        /// <summary>
        /// Направление
        /// </summary>
        [PropertyAttribute(Name = "Направление")]
        public string Direction { get; set; }

        /// <summary>
        /// Ссылка на организацию
        /// </summary>
        [PropertyAttribute(Name = "СсылкаНаОрганизацию")]
        public uint? RefToOrgatization { get; set; }

        /// <summary>
        /// Ссылка на склад
        /// </summary>
        [PropertyAttribute(Name = "СсылкаНаСклад")]
        public uint? RefToStore { get; set; }

        /// <summary>
        /// Сумма
        /// </summary>
        [PropertyAttribute(Name = "Сумма")]
        public virtual decimal PurchaseAmount { get; set; }

        /// <summary>
        /// Тип цен
        /// </summary>
        [PropertyAttribute(Name = "ТипЦен")]
        public virtual string PriceType { get; set; }
    }
}
