// Stand-in for the data platform's client library KBTech.Lib (not the maker's code): the object store,
// one JSON data file holding a type map and the objects, loaded once per process and path.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using KBTech.Lib.Query;
using KBTech.Lib.Query.Enums;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace KBTech.Lib
{
    internal class DataStore
    {
        /// <summary>The one lock that guards every store.</summary>
        internal static readonly object Sync = new object();
        private static readonly Dictionary<string, DataStore> Stores = new Dictionary<string, DataStore>();

        internal readonly string FilePath;
        private readonly Dictionary<string, string> types = new Dictionary<string, string>();
        private readonly SortedDictionary<uint, JObject> objects = new SortedDictionary<uint, JObject>();

        private DataStore(string path)
        {
            FilePath = path;
            JObject data;
            using (var reader = new JsonTextReader(new StreamReader(path)) { FloatParseHandling = FloatParseHandling.Decimal })
            {
                data = JObject.Load(reader);
            }
            foreach (var type in (JObject)data["types"] ?? new JObject())
            {
                types[type.Key] = (string)type.Value;
            }
            foreach (JObject obj in (JArray)data["objects"] ?? new JArray())
            {
                objects[(uint)obj["id_object"]] = obj;
            }
        }

        internal static DataStore Open(string server)
        {
            if (string.IsNullOrEmpty(server))
            {
                throw new InvalidOperationException("The app setting 'server' (the data file) is not set.");
            }
            var path = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, server));
            lock (Sync)
            {
                if (!Stores.TryGetValue(path, out var store))
                {
                    store = new DataStore(path);
                    Stores.Add(path, store);
                }
                return store;
            }
        }

        private void Save()
        {
            var data = new JObject
            {
                { "types", JObject.FromObject(types) },
                { "objects", new JArray(objects.Values) }
            };
            File.WriteAllText(FilePath, data.ToString(Formatting.Indented));
        }

        internal static JToken ToToken(object value)
        {
            return value == null ? JValue.CreateNull() : value as JToken ?? JToken.FromObject(value);
        }

        private JObject Find(uint id)
        {
            objects.TryGetValue(id, out var obj);
            return obj;
        }

        private JObject Get(uint id)
        {
            return Find(id) ?? throw new ArgumentException($"Объект {id} не найден.");
        }

        private static uint ParentOf(JObject obj)
        {
            return (uint)obj["id_parent"];
        }

        private string Hash(JObject obj)
        {
            var hash = "";
            for (; obj != null; obj = Find(ParentOf(obj)))
            {
                hash = ((uint)obj["id_object"]).ToString("D5") + hash;
            }
            return hash;
        }

        /// <summary>Steps from obj up to ancestor, or -1 when ancestor is not above it.</summary>
        private int DepthBelow(JObject obj, uint ancestor)
        {
            for (var depth = 0; obj != null; depth++, obj = Find(ParentOf(obj)))
            {
                if ((uint)obj["id_object"] == ancestor) return depth;
            }
            return -1;
        }

        private bool IsA(string type, string wanted)
        {
            for (var seen = 0; type != null && seen < 100; seen++)
            {
                if (type == wanted) return true;
                types.TryGetValue(type, out type);
            }
            return false;
        }

        private JToken Property(JObject obj, string name)
        {
            return name == "hash" ? new JValue(Hash(obj)) : obj[name];
        }

        /// <summary>Reads a path A/B/C, where A and B hold ids of the objects the next name is read on.</summary>
        private JToken Resolve(JObject obj, string path)
        {
            var names = path.Split('/');
            for (var i = 0; i < names.Length - 1 && obj != null; i++)
            {
                var reference = Scalar(Property(obj, names[i]));
                obj = reference is decimal id && id > 0 && id <= uint.MaxValue ? Find((uint)id) : null;
            }
            return obj == null ? null : Property(obj, names[names.Length - 1]);
        }

        internal JToken GetValue(uint id, string path)
        {
            lock (Sync)
            {
                var obj = Find(id);
                return obj == null ? null : Resolve(obj, path)?.DeepClone();
            }
        }

        internal JObject GetValues(uint id, string[] paths)
        {
            lock (Sync)
            {
                var obj = Find(id);
                if (obj == null) return null;
                var result = new JObject();
                foreach (var path in paths)
                {
                    result[path] = Resolve(obj, path)?.DeepClone() ?? JValue.CreateNull();
                }
                return result;
            }
        }

        internal uint Insert(uint parent, string type, IDictionary<string, object> props)
        {
            lock (Sync)
            {
                if (parent != 0) Get(parent);
                var id = objects.Count == 0 ? 1 : objects.Keys.Max() + 1;
                var obj = new JObject { { "id_object", id }, { "id_parent", parent }, { "type", type } };
                foreach (var prop in props)
                {
                    obj[prop.Key] = ToToken(prop.Value);
                }
                if (obj["ДатаСоздания"] == null || obj["ДатаСоздания"].Type == JTokenType.Null)
                {
                    obj["ДатаСоздания"] = DateTime.Now;
                }
                objects.Add(id, obj);
                Save();
                return id;
            }
        }

        internal void SetValues(uint id, IDictionary<string, object> props)
        {
            lock (Sync)
            {
                var obj = Get(id);
                foreach (var prop in props)
                {
                    obj[prop.Key] = ToToken(prop.Value);
                }
                Save();
            }
        }

        internal void SetParent(uint id, uint parent)
        {
            lock (Sync)
            {
                var obj = Get(id);
                if (parent != 0) Get(parent);
                obj["id_parent"] = parent;
                Save();
            }
        }

        internal void Delete(uint id)
        {
            lock (Sync)
            {
                Get(id);
                foreach (var key in objects.Values.Where(o => DepthBelow(o, id) >= 0).Select(o => (uint)o["id_object"]).ToList())
                {
                    objects.Remove(key);
                }
                Save();
            }
        }

        internal JObject[] Search(QueryItem query)
        {
            lock (Sync)
            {
                IEnumerable<JObject> found = objects.Values.Where(o =>
                    (query.Types.Count == 0 || query.Types.Any(t => IsA((string)o["type"], t))) &&
                    query.Places.All(p => DepthBelow(o, p.Id) is int depth && depth >= p.From && depth <= p.To) &&
                    Matches(o, query));

                IOrderedEnumerable<JObject> ordered = null;
                foreach (var order in query.Orders)
                {
                    var comparer = Comparer<JToken>.Create(order.Direction == Direction.LengthDESC
                        ? (Comparison<JToken>)((a, b) => (b?.ToString().Length ?? 0).CompareTo(a?.ToString().Length ?? 0))
                        : (a, b) => (order.Direction == Direction.DESC ? -1 : 1) * Compare(Scalar(a), Scalar(b)));
                    Func<JObject, JToken> key = o => Resolve(o, order.Path);
                    ordered = ordered == null ? found.OrderBy(key, comparer) : ordered.ThenBy(key, comparer);
                }
                found = ordered ?? found;

                if (query.SumProperty != null)
                {
                    var sum = found.Sum(o => Scalar(Resolve(o, query.SumProperty)) as decimal? ?? 0);
                    return new[] { new JObject { { query.SumProperty, sum } } };
                }

                return found.Select(o =>
                {
                    var item = new JObject { { "id_object", o["id_object"] } };
                    foreach (var path in query.Properties)
                    {
                        item[path] = Resolve(o, path)?.DeepClone() ?? JValue.CreateNull();
                    }
                    return item;
                }).ToArray();
            }
        }

        /// <summary>OR of AND groups: AND binds tighter than OR.</summary>
        private bool Matches(JObject obj, ConditionCollection collection)
        {
            var groups = new List<bool>();
            foreach (var item in collection.Items)
            {
                var union = (item as ConditionItem)?.Union ?? ((ConditionCollection)item).Union;
                var value = item is ConditionItem condition ? Matches(obj, condition) : Matches(obj, (ConditionCollection)item);
                if (groups.Count == 0 || union == Union.Or) groups.Add(value);
                else groups[groups.Count - 1] &= value;
            }
            return groups.Count == 0 || groups.Contains(true);
        }

        private bool Matches(JObject obj, ConditionItem condition)
        {
            var actual = Scalar(Resolve(obj, condition.Path));
            if (condition.Operator == Operator.IsNULL) return actual == null;
            var expected = Scalar(ToToken(condition.Value));
            if (condition.Operator == Operator.Like)
            {
                var pattern = "^" + Regex.Escape(expected?.ToString() ?? "").Replace("%", ".*") + "$";
                return actual != null && Regex.IsMatch(actual.ToString(), pattern);
            }
            if (actual == null || expected == null) return condition.Operator == Operator.Equal && actual == expected;
            var compared = Compare(actual, expected);
            switch (condition.Operator)
            {
                case Operator.Equal: return compared == 0;
                case Operator.Больше: return compared > 0;
                case Operator.GreaterThanOrEqual: return compared >= 0;
                case Operator.LessThan: return compared < 0;
                default: return compared <= 0;
            }
        }

        /// <summary>A number as decimal, a date, a bool or a string; null where missing or null.</summary>
        private static object Scalar(JToken token)
        {
            if (token == null) return null;
            switch (token.Type)
            {
                case JTokenType.Null:
                case JTokenType.Undefined:
                    return null;
                case JTokenType.Integer:
                case JTokenType.Float:
                    return Convert.ToDecimal(((JValue)token).Value);
                case JTokenType.Boolean:
                    return (bool)token;
                case JTokenType.Date:
                    return (DateTime)token;
                default:
                    return token.ToString();
            }
        }

        /// <summary>Nulls first; numbers, dates and bools as such, anything else as text.</summary>
        private static int Compare(object a, object b)
        {
            if (a == null || b == null) return (a == null ? 0 : 1) - (b == null ? 0 : 1);
            if (a.GetType() == b.GetType()) return ((IComparable)a).CompareTo(b);
            if (a is string && decimal.TryParse((string)a, out var x) && b is decimal) return x.CompareTo(b);
            if (b is string && decimal.TryParse((string)b, out var y) && a is decimal) return ((decimal)a).CompareTo(y);
            return string.CompareOrdinal(a.ToString(), b.ToString());
        }
    }
}
