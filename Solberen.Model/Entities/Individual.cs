using KBTech.Lib.Model.Attributes;

namespace Solberen.Model.Entities
{
    /// <summary>
    /// Физическое лицо
    /// </summary>
    [TypeAttribute(Name = "ФизическоеЛицо")]
    public class Individual : Partner
    {
        /// <summary>
        /// Имя
        /// </summary>
        [PropertyAttribute(Name = "Паспорт.Имя")]
        public virtual string FirstName { get; set; }
        /// <summary>
        /// Фамилия
        /// </summary>
        [PropertyAttribute(Name = "Паспорт.Фамилия")]
        public virtual string LastName { get; set; }
        /// <summary>
        /// Отчество
        /// </summary>
        [PropertyAttribute(Name = "Паспорт.Отчество")]
        public virtual string MiddleName { get; set; }
    }
}
