// Stand-in for the data platform's client library KBTech.Lib (not the maker's code): maps search results onto
// classes by their PropertyAttribute names.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using KBTech.Lib.Client;
using KBTech.Lib.Model.Attributes;
using KBTech.Lib.Query;
using KBTech.Lib.Query.Enums;
using Newtonsoft.Json.Linq;

namespace KBTech.Lib.Model
{
    public class BaseDataService
    {
        /// <summary>A query for the type that asks every PropertyAttribute name of T.</summary>
        protected QueryItem CreateQueryItem<T>(string type, Level level)
        {
            return new QueryItem(type, level, Mapped(typeof(T)).Select(p => p.Name).ToArray());
        }

        protected List<T> GetList<T>(QueryItem query) where T : new()
        {
            using (var client = new WebDataClient())
            {
                return client.Search(query).ResultItems().Select(Map<T>).ToList();
            }
        }

        /// <summary>The first result, or null.</summary>
        protected T GetInstance<T>(QueryItem query) where T : class, new()
        {
            return GetList<T>(query).FirstOrDefault();
        }

        private static IEnumerable<(PropertyInfo Property, string Name)> Mapped(System.Type type)
        {
            return type.GetProperties()
                .Select(p => (Property: p, Attribute: p.GetCustomAttribute<PropertyAttribute>(true)))
                .Where(p => p.Attribute != null)
                .Select(p => (p.Property, p.Attribute.Name));
        }

        private static T Map<T>(JObject item) where T : new()
        {
            var result = new T();
            foreach (var (property, name) in Mapped(typeof(T)))
            {
                var value = item[name];
                if (value != null && value.Type != JTokenType.Null)
                {
                    property.SetValue(result, value.ToObject(property.PropertyType));
                }
            }
            return result;
        }
    }
}
