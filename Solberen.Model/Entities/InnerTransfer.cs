using KBTech.Lib.Model.Attributes;

namespace Solberen.Model.Entities
{
    /// <summary>
    /// Внутренний перевод
    /// </summary>
    [TypeAttribute(Name = "ВнутреннийПеревод")]
    public class InnerTransfer : Payment
    {
        /// <summary>
        /// Название счета
        /// </summary>
        [PropertyAttribute(Name = "НазваниеСчета")]
        public virtual string AccountName { get; set; }

        /// <summary>
        /// Ссылка на платеж
        /// </summary>
        [PropertyAttribute(Name = "СсылкаНаПлатеж")]
        public virtual uint? RefToMoneyOperation { get; set; }
    }
}
