using System;
using KBTech.Lib.Model.Attributes;

namespace Solberen.Model.Entities
{
    /// <summary>
    /// Платеж
    /// </summary>
    [TypeAttribute(Name = "Платеж")]
    public class Payment : BaseObject
    {
        /// <summary>
        /// Ссылка на контрагента
        /// </summary>
        [PropertyAttribute(Name = "СсылкаНаКонтрагента")]
        public virtual uint? RefToUser { get; set; }
        /// <summary>
        /// Дата платежа
        /// </summary>
        [PropertyAttribute(Name = "ДатаПлатежа")]
        public virtual DateTime? PaymentDate { get; set; }
        /// <summary>
        /// Сумма платежа
        /// </summary>
        [PropertyAttribute(Name = "СуммаПлатежа")]
        public virtual decimal? PaymentSum { get; set; }
        /// <summary>
        /// Сумма приход
        /// </summary>
        [PropertyAttribute(Name = "СуммаПриход")]
        public virtual decimal? DebetSum { get; set; }
        /// <summary>
        /// Сумма расход
        /// </summary>
        [PropertyAttribute(Name = "СуммаРасход")]
        public virtual decimal? CreditSum { get; set; }
        /// <summary>
        /// Сумма остаток на счете
        /// </summary>
        [PropertyAttribute(Name = "СуммаОстатокНаСчете")]
        public virtual decimal? AccountBalance { get; set; }
        /// <summary>
        /// Направление платежа
        /// </summary>
        [PropertyAttribute(Name = "НаправлениеПлатежа")]
        public virtual string PaymentDirection { get; set; }
    }
}
