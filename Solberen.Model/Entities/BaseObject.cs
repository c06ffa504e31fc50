using System;
using KBTech.Lib.Model.Attributes;

namespace Solberen.Model.Entities
{
    /// <summary>
    /// Базовый объект
    /// </summary>
    public class BaseObject
    {
        /// <summary>
        /// Идентификатор объекта
        /// </summary>
        [PropertyAttribute(Name = "id_object")]
        public virtual uint id_object { get; set; }
        /// <summary>
        /// Идентификатор родителя
        /// </summary>
        [PropertyAttribute(Name = "id_parent")]
        public virtual uint id_parent { get; set; }
        /// <summary>
        /// Хэш
        /// </summary>
        [PropertyAttribute(Name = "hash")]
        public virtual string hash { get; set; }
        /// <summary>
        /// Название
        /// </summary>
        [PropertyAttribute(Name = "Название")]
        public virtual string ObjectName { get; set; }
        /// <summary>
        /// Дата создания
        /// </summary>
        [PropertyAttribute(Name = "ДатаСоздания")]
        public virtual DateTime CreateDate { get; set; }
        /// <summary>
        /// Позиция сортировки
        /// </summary>
        [PropertyAttribute(Name = "Сортировка.Позиция")]
        public virtual int? Sort_Position { get; set; }
    }
}
