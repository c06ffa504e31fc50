using KBTech.Lib.Model.Attributes;

namespace Solberen.Model.Entities
{
    /// <summary>
    /// Товар
    /// </summary>
    [TypeAttribute(Name = "Товар")]
    public class Product : BaseObject
    {
        /// <summary>
        /// Артикул
        /// </summary>
        [PropertyAttribute(Name = "Артикул")]
        public virtual string VendorCode { get; set; }
        
        /// <summary>
        /// Еденица измерения
        /// </summary>
        [PropertyAttribute(Name = "ЕденицаИзмерения")]
        public virtual string UnitOfMeasurement { get; set; }

        /// <summary>
        /// Масса
        /// </summary>
        [PropertyAttribute(Name = "Масса")]
        public virtual double? Weight { get; set; }

        /// <summary>
        /// Название
        /// </summary>
        [PropertyAttribute(Name = "НазваниеПолное")]
        public virtual string FullName { get; set; }

        /// <summary>
        /// Описание
        /// </summary>
        [PropertyAttribute(Name = "Описание")]
        public virtual string Description { get; set; }

        /// <summary>
        /// Ссылка на группу
        /// </summary>
        [PropertyAttribute(Name = "СсылкаНаГруппу")]
        public virtual uint? RefToGroup { get; set; }

        /// <summary>
        /// Ссылка на изображение
        /// </summary>
        [PropertyAttribute(Name = "СсылкаНаИзображение")]
        public virtual uint? RefToImage { get; set; }
        
        /// <summary>
        /// Ссылка на производителя
        /// </summary>
        [PropertyAttribute(Name = "СсылкаНаПроизводителя")]
        public virtual uint? RefToProducer { get; set; }

        /// <summary>
        /// Страна
        /// </summary>
        [PropertyAttribute(Name = "Страна")]
        public virtual string Country { get; set; }

        /// <summary>
        /// Набор
        /// </summary>
        [PropertyAttribute(Name = "ТипТовара.Набор")]
        public virtual bool? IsSet { get; set; }

        /// <summary>
        /// Упаковка
        /// </summary>
        [PropertyAttribute(Name = "ТипТовара.Упаковка")]
        public virtual bool? IsPackage { get; set; }

        /// <summary>
        /// Услуга
        /// </summary>
        [PropertyAttribute(Name = "Услуга")]
        public virtual bool? IsService { get; set; }

        /// <summary>
        /// Рейтинг
        /// </summary>
        [PropertyAttribute(Name = "Рейтинг")]
        public virtual double? Rating { get; set; }

        /// <summary>
        /// Характеристики
        /// </summary>
        [PropertyAttribute(Name = "Характеристики")]
        public virtual string Properties { get; set; }

        /// <summary>
        /// Размер скидки
        /// </summary>
        [PropertyAttribute(Name = "РазмерСкидки")]
        public virtual double? Discount { get; set; }
    }

}
