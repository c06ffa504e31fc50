using KBTech.Lib.Model.Attributes;

namespace Solberen.Model.Entities
{
    /// <summary>
    /// Операция Бухгалтерский и налоговый учет
    /// </summary>
    [TypeAttribute(Name = "ОперацияБухгалтерскийИНалоговыйУчет")]
    public class MoneyOperation : Payment
    {
        /// <summary>
        /// Вид операции
        /// </summary>
        [PropertyAttribute(Name = "ВидОперации")]
        public virtual string OperationType { get; set; }

        /// <summary>
        /// Отражать в налоговом учете
        /// </summary>
        [PropertyAttribute(Name = "ОтражатьВНалоговомУчете")]
        public virtual bool? IsReflectInTaxAccounting { get; set; }

        /// <summary>
        /// Ставка НДС
        /// </summary>
        [PropertyAttribute(Name = "СтавкаНдс")]
        public virtual string VatRate { get; set; }

        /// <summary>
        /// Сумма НДС
        /// </summary>
        [PropertyAttribute(Name = "СуммаНдс")]
        public virtual double? VatSum { get; set; }

        /// <summary>
        /// Счет учета Касса
        /// </summary>
        [PropertyAttribute(Name = "СчетУчетаКасса")]
        public virtual string CashAccount { get; set; }

        /// <summary>
        /// Счет учета расчетов с контрагентом
        /// </summary>
        [PropertyAttribute(Name = "СчетУчетаРасчетовСКонтрагентом")]
        public virtual string InvoiceAccount { get; set; }
    }
}
