// Stand-in for the data platform's client library KBTech.Lib (not the maker's code): query enumerations.
namespace KBTech.Lib.Query.Enums
{
    /// <summary>Every level finds the type and its subtypes.</summary>
    public enum Level { Current, Deepest, ВПроведенномДокументе }

    /// <summary>AND binds tighter than OR; the union of the first condition is ignored.</summary>
    public enum Union { None = 0, Первое = 0, And = 1, И = 1, Or = 2, Или = 2 }

    public enum Operator
    {
        Equal, Равно = Equal,
        Больше,
        GreaterThanOrEqual, БольшеИлиРавно = GreaterThanOrEqual,
        LessThan, Меньше = LessThan,
        LessThanOrEqual, МеньшеИлиРавно = LessThanOrEqual,
        Like,
        IsNULL
    }

    public enum Direction { ASC = 0, asc = 0, DESC, LengthDESC }

    public enum Function { None, SUM }

    /// <summary>Kept on the query; the stand-in has one section only.</summary>
    public enum Sections { Business, Все }
}
