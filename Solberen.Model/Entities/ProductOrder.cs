using System;
using KBTech.Lib.Model.Attributes;

namespace Solberen.Model.Entities
{
    /// <summary>
    /// Заказ товара
    /// </summary>
    [TypeAttribute(Name = "ЗаказТовара")]
    public class ProductOrder : BaseObject
    {
        /// <summary>
        /// Ссылка на контрагента
        /// </summary>
        [PropertyAttribute(Name = "СсылкаНаКонтрагента")]
        public virtual uint? RefToPartner { get; set; }

        /// <summary>
        /// Ссылка на организацию
        /// </summary>
        [PropertyAttribute(Name = "СсылкаНаОрганизацию")]
        public virtual uint? RefToOrganization { get; set; }

        /// <summary>
        /// Номер
        /// </summary>
        [PropertyAttribute(Name = "Номер")]
        public virtual int Number { get; set; }

        /// <summary>
        /// Статус
        /// </summary>
        [PropertyAttribute(Name = "Статус")]
        public virtual string Status { get; set; }

        /// <summary>
        /// Дата оформления
        /// </summary>
        [PropertyAttribute(Name = "ДатаОформления")]
        public virtual DateTime? OrderDate { get; set; }

        /// <summary>
        /// Дата оплаты
        /// </summary>
        [PropertyAttribute(Name = "ДатаОплаты")]
        public virtual DateTime? PurchaseDate { get; set; }

        /// <summary>
        /// Сумма
        /// </summary>
        [PropertyAttribute(Name = "Сумма")]
        public virtual decimal Sum { get; set; }

        /// <summary>
        /// Сумма вознаграждения
        /// </summary>
        [PropertyAttribute(Name = "СуммаВознаграждения")]
        public virtual decimal ActivityPoints { get; set; }

        /// <summary>
        /// Тип цен
        /// </summary>
        [PropertyAttribute(Name = "ТипЦен")]
        public virtual string PriceType { get; set; }

        /// <summary>
        /// Ссылка на магазин
        /// </summary>
        [PropertyAttribute(Name = "СсылкаНаМагазин")]
        public virtual uint? RefToShop { get; set; }

        /// <summary>
        /// Промокод
        /// </summary>
        [PropertyAttribute(Name = "Промокод")]
        public virtual string Promocode { get; set; }
    }
}
