using System;
using KBTech.Lib.Model.Attributes;

namespace Solberen.Model.Entities
{
    /// <summary>
    /// Склад
    /// </summary>
    [TypeAttribute(Name = "Склад")]
    public class Store : BaseObject
    {
        /// <summary>
        /// Фактический адрес
        /// </summary>
        [PropertyAttribute(Name = "АдресФактический")]
        public string Adress { get; set; }

        /// <summary>
        /// Ссылка на организацию
        /// </summary>
        [PropertyAttribute(Name = "СсылкаНаОрганизацию")]
        public virtual uint? RefToOrganization { get; set; }

        /// <summary>
        /// Неактивен
        /// </summary>
        [PropertyAttribute(Name = "НеАктивен")]
        public virtual bool? NotActive { get; set; }

        /// <summary>
        /// Дата начала
        /// </summary>
        [PropertyAttribute(Name = "ДатаНачала")]
        public virtual DateTime? OpenDate { get; set; }
    }
}
