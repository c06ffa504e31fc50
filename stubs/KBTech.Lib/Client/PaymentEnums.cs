// Stand-in for the data platform's client library KBTech.Lib (not the maker's code): payment enumerations.
namespace KBTech.Lib.Client.Payment
{
    /// <summary>Debit/Расход: money leaves the account; Credit/Приход: money comes in.</summary>
    public enum TransferDirection { Debit = 0, Расход = 0, Credit = 1, Приход = 1 }

    public enum PaymentMethod { Transfer, ВнутреннийСчет, Безналичными, Наличными }

    public enum RateOfNDS { БезНДС }
}
