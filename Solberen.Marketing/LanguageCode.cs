/*
 * Lists the languages. MessagesDictionary keys use the member names rather than their numbers.
 */
namespace Solberen.Marketing
{
    public enum LanguageCode
    {
        en = 0,
        ru = 1,
    }
}
