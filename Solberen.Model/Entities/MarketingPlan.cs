using System;
using KBTech.Lib.Model.Attributes;

namespace Solberen.Model.Entities
{
    /// <summary>
    /// Маркетинговый план
    /// </summary>
    [TypeAttribute(Name = "МаркетингПлан")]
    public class MarketingPlan : BaseObject
    {
        /// <summary>
        /// Ограничение ширины
        /// </summary>
        [PropertyAttribute(Name = "ОграничениеШирины")]
        public int? WideLimit { get; set; }

        /// <summary>
        /// Дата следующего расчета
        /// </summary>
        [PropertyAttribute(Name = "ДатаСледующегоРасчета")]
        public DateTime? NextCalcDate { get; set; }
    }
}
