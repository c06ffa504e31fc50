// Stand-in for the data platform's client library KBTech.Lib (not the maker's code): the mapping attributes.
using System;

namespace KBTech.Lib.Model.Attributes
{
    /// <summary>Тип объекта платформы, которому соответствует класс.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class TypeAttribute : Attribute
    {
        public string Name { get; set; }
    }

    /// <summary>Свойство (или путь A/B) объекта платформы, которому соответствует свойство класса.</summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = true)]
    public class PropertyAttribute : Attribute
    {
        public string Name { get; set; }
    }
}
