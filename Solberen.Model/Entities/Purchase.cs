using KBTech.Lib.Model.Attributes;

namespace Solberen.Model.Entities
{
    /// <summary>
    /// Продажа товара
    /// </summary>
    [TypeAttribute(Name = "ПродажаТовара")]
    public class Purchase : ProductMoving
    {
        /// <summary>
        /// Ссылка на контрагента
        /// </summary>
        [PropertyAttribute(Name = "СсылкаНаКонтрагента")]
        public virtual uint IdClient { get; set; }
    }
}
