using System;
using KBTech.Lib.Model.Attributes;

namespace Solberen.Model.Entities
{
    /// <summary>
    /// Купон
    /// </summary>
    [TypeAttribute(Name = "Купон")]
    public class Coupon : BaseObject
    {
        /// <summary>
        /// Промокод
        /// </summary>
        [PropertyAttribute(Name = "Промокод")]
        public string Code { get; set; }

        /// <summary>
        /// Ссылка на контрагента
        /// </summary>
        [PropertyAttribute(Name = "СсылкаНаКонтрагента")]
        public uint? RefToPartner { get; set; }

        /// <summary>
        /// Ссылка на валюту
        /// </summary>
        [PropertyAttribute(Name = "ВалютаПлатежа")]
        public uint? RefToCurrency { get; set; }

        /// <summary>
        /// Относительный курс валюты
        /// </summary>
        [PropertyAttribute(Name = "ОтносительныйКурс")]
        public decimal? CurrencyRate { get; set; }

        /// <summary>
        /// Сумма скидки
        /// </summary>
        [PropertyAttribute(Name = "Сумма")]
        public decimal? DiscountSum { get; set; }

        /// <summary>
        /// Сумма выплаченная
        /// </summary>
        [PropertyAttribute(Name = "СуммаВыплаченная")]
        public decimal? CurrencySum { get; set; }

        /// <summary>
        /// Ссылка на магазин
        /// </summary>
        [PropertyAttribute(Name = "СсылкаНаМагазин")]
        public uint? RefToShop { get; set; }

        /// <summary>
        /// Ссылка на склад
        /// </summary>
        [PropertyAttribute(Name = "СсылкаНаСклад")]
        public uint? RefToStore { get; set; }

        /// <summary>
        /// Дата оформления
        /// </summary>
        [PropertyAttribute(Name = "ДатаОформления")]
        public DateTime? AppliedDate { get; set; }

        /// <summary>
        /// Внешний идентификатор
        /// </summary>
        [PropertyAttribute(Name = "ВнешнийИдентификатор")]
        public string ExternalId { get; set; }
    }
}
