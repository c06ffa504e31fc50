using System;
using KBTech.Lib.Model.Attributes;

namespace Solberen.Model.Entities
{
    /// <summary>
    /// Документ
    /// </summary>
    [TypeAttribute(Name = "Документ")]
    public class Document : BaseObject
    {
        /// <summary>
        /// Дата завершения
        /// </summary>
        [PropertyAttribute(Name = "ДатаЗавершения")]
        public virtual DateTime? EndDate { get; set; }
        /// <summary>
        /// Дата оформления
        /// </summary>
        [PropertyAttribute(Name = "ДатаОформления")]
        public virtual DateTime? StartDate { get; set; }
        /// <summary>
        /// Номер
        /// </summary>
        [PropertyAttribute(Name = "Номер")]
        public virtual int? Number { get; set; }
        /// <summary>
        /// Статус
        /// </summary>
        [PropertyAttribute(Name = "Статус")]
        public virtual string Status { get; set; }
    }
}
