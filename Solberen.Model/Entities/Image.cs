using KBTech.Lib.Model.Attributes;

namespace Solberen.Model.Entities
{
    /// <summary>
    /// Изображение
    /// </summary>
    [TypeAttribute(Name = "Изображение")]
    public class Image : BaseObject
    {
        /// <summary>
        /// Путь
        /// </summary>
        [PropertyAttribute(Name = "Путь")]
        public virtual string Path { get; set; }
        /// <summary>
        /// Путь к превью
        /// </summary>
        [PropertyAttribute(Name = "ПутьКПревью")]
        public virtual string PreviewPath { get; set; }
    }
}
