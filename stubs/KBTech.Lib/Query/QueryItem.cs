// Stand-in for the data platform's client library KBTech.Lib (not the maker's code): the query a search runs.
using System.Collections.Generic;
using KBTech.Lib.Query.Enums;

namespace KBTech.Lib.Query
{
    public class QueryItem : ConditionCollection
    {
        internal readonly List<string> Types = new List<string>();
        internal readonly List<string> Properties = new List<string>();
        internal readonly List<(uint Id, int From, int To)> Places = new List<(uint, int, int)>();
        internal readonly List<(string Path, Direction Direction)> Orders = new List<(string, Direction)>();
        internal string SumProperty;

        public Sections Section { get; set; }

        public QueryItem() : base(Union.None)
        {
        }

        public QueryItem(string type, params string[] properties) : this(type, default(Level), properties)
        {
        }

        public QueryItem(string type, Level level, params string[] properties) : this()
        {
            AddType(type, level);
            AddProperty(properties);
        }

        public void AddType(string type, Level level = default(Level))
        {
            Types.Add(type);
        }

        public void AddProperty(params string[] names)
        {
            Properties.AddRange(names);
        }

        public void AddProperty(string name, Function function)
        {
            if (function == Function.SUM) SumProperty = name;
            else Properties.Add(name);
        }

        /// <summary>Objects in the subtree of id whose depth below it lies in levelFrom..levelTo (0 is id itself).</summary>
        public void AddPlace(uint id, int levelFrom, int levelTo)
        {
            Places.Add((id, levelFrom, levelTo));
        }

        public void AddPlace(uint id)
        {
            AddPlace(id, 0, int.MaxValue);
        }

        public void AddOrder(string path, Direction direction)
        {
            Orders.Add((path, direction));
        }
    }

    /// <summary>A bracketed group of conditions.</summary>
    public class ConditionCollection
    {
        internal readonly Union Union;
        internal readonly List<object> Items = new List<object>();

        internal ConditionCollection(Union union)
        {
            Union = union;
        }

        public void AddConditionItem(Union union, string path, Operator op, object value = null)
        {
            Items.Add(new ConditionItem { Union = union, Path = path, Operator = op, Value = value });
        }

        public ConditionCollection AddConditionCollection(Union union)
        {
            var collection = new ConditionCollection(union);
            Items.Add(collection);
            return collection;
        }
    }

    internal class ConditionItem
    {
        public Union Union;
        public string Path;
        public Operator Operator;
        public object Value;
    }
}
