using System;
using KBTech.Lib.Model.Attributes;

namespace Solberen.Model.Entities
{
    /// <summary>
    /// Договор
    /// </summary>
    [TypeAttribute(Name = "Договор")]
    public class Contract : Document
    {
        /// <summary>
        /// Ссылка на организацию
        /// </summary>
        [PropertyAttribute(Name = "СсылкаНаОрганизацию")]
        public virtual uint? RefToOrganization { get; set; }
        /// <summary>
        /// Ссылка на контрагента
        /// </summary>
        [PropertyAttribute(Name = "СсылкаНаКонтрагента")]
        public virtual uint? RefToPartner { get; set; }
        /// <summary>
        /// Дата оплаты
        /// </summary>
        [PropertyAttribute(Name = "ДатаОплаты")]
        public virtual DateTime? PaymentDate { get; set; }
        /// <summary>
        /// Сумма договора
        /// </summary>
        [PropertyAttribute(Name = "СуммаДоговора")]
        public virtual double? Sum { get; set; }
        /// <summary>
        /// Срок договора
        /// </summary>
        [PropertyAttribute(Name = "СрокДоговора")]
        public virtual int? Period { get; set; }
        /// <summary>
        /// Вид договора
        /// </summary>
        [PropertyAttribute(Name = "ВидДоговора")]
        public virtual string ContractType { get; set; }
        /// <summary>
        /// Ссылка на склад
        /// </summary>
        [PropertyAttribute(Name = "СсылкаНаСклад")]
        public virtual uint? RefToStore { get; set; }
        
        
    }
}
