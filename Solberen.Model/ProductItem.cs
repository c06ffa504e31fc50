/*
 * Holds one purchase line as plain settable properties, with no logic of its own, so callers must
 * compute any line total themselves.
 */
namespace Solberen.Model
{
    /// <summary>
    /// Nothing checks values or ties Count to the two sums, so a zero or negative Count or amount
    /// is accepted as is.
    /// </summary>
    public class ProductItem
    {
        /// <summary>
        /// Цена за 1шт на момент покупки
        /// </summary>
        public decimal Price { get; set; }

        /// <summary>
        /// Общая сумма скидок
        /// </summary>
        public decimal SumDiscount { get; set; }

        /// <summary>
        /// Общая сумма надбавок
        /// </summary>
        public decimal SumMarkup { get; set; }

        /// <summary>
        /// Ссылка на товар
        /// </summary>
        public uint RefToProduct { get; set; }
        /// <summary>
        /// Кол-во
        /// </summary>
        public int Count { get; set; }
    }
}
