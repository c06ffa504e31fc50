using KBTech.Lib.Model.Attributes;

namespace Solberen.Model.Entities
{
    /// <summary>
    /// Инвестиционная программа
    /// </summary>
    [TypeAttribute(Name = "ИнвестиционнаяПрограмма")]
    public class InvestProgram : BaseObject
    {
        /// <summary>
        /// Агентский процент
        /// </summary>
        [PropertyAttribute(Name = "АгентскийПроцент")]
        public double? ReferralPercent { get; set; }
        /// <summary>
        /// Процентная ставка
        /// </summary>
        [PropertyAttribute(Name = "ПроцентнаяСтавка")]
        public double? PercentPerStep { get; set; }
        /// <summary>
        /// Процентная ставка в год
        /// </summary>
        [PropertyAttribute(Name = "ПроцентнаяСтавкаВГод")]
        public double? PercentPerYear { get; set; }
        /// <summary>
        /// Минимальная сумма
        /// </summary>
        [PropertyAttribute(Name = "МинимальнаяСумма")]
        public double? MinSum { get; set; }
        /// <summary>
        /// Максимальная сумма
        /// </summary>
        [PropertyAttribute(Name = "МаксимальнаяСумма")]
        public double? MaxSum { get; set; }
        /// <summary>
        /// Минимальный срок
        /// </summary>
        [PropertyAttribute(Name = "МинимальныйСрок")]
        public int? MinTerm { get; set; }
        /// <summary>
        /// Максимальный срок
        /// </summary>
        [PropertyAttribute(Name = "МаксимальныйСрок")]
        public int? MaxTerm { get; set; }
        /// <summary>
        /// Срок по умолчанию
        /// </summary>
        [PropertyAttribute(Name = "СрокПоУмолчанию")]
        public int? DefaultTerm { get; set; }
        /// <summary>
        /// Шаг суммы
        /// </summary>
        [PropertyAttribute(Name = "ШагСуммы")]
        public double? SumStep { get; set; }
        /// <summary>
        /// Шаг срока
        /// </summary>
        [PropertyAttribute(Name = "ШагСрока")]
        public string TermStep { get; set; }
    }
}
