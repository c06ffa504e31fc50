namespace Solberen.Model
{
    /// <summary>
    /// Краткая модель Купона для сервиса
    /// </summary>
    public class CouponResponse
    {
        /// <summary>
        /// Id полученного купона
        /// </summary>
        public uint Id { get; set; }

        /// <summary>
        /// Код купона
        /// </summary>
        public string Code { get; set; }

        /// <summary>
        /// Сумма
        /// </summary>
        public decimal CurrencySum { get; set; }
    }
}
