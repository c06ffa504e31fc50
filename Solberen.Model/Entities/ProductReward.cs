using KBTech.Lib.Model.Attributes;

namespace Solberen.Model.Entities
{
    /// <summary>
    /// Товарное вознаграждение
    /// </summary>
    [TypeAttribute(Name = "ТоварноеВознаграждение")]
    public class ProductReward : Document
    {
        /// <summary>
        /// Ссылка на контрагента
        /// </summary>
        [PropertyAttribute(Name = "СсылкаНаКонтрагента")]
        public uint? RefToPartner { get; set; }

        /// <summary>
        /// Ссылка на документ
        /// </summary>
        [PropertyAttribute(Name = "СсылкаНаДоговор")]
        public uint? RefToDocument { get; set; }

        /// <summary>
        /// Сумма вознаграждения
        /// </summary>
        [PropertyAttribute(Name = "СуммаВознаграждения")]
        public double? Sum { get; set; }
    }
}
