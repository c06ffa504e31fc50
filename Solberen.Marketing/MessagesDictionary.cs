/*
 * Holds the bilingual texts used for point, payment, reward and bonus records as static
 * dictionaries keyed by language. Each key is the string produced by LanguageCode.ToString(), "ru"
 * or "en", so a lookup must pass the member name and not its numeric value. A key other than those
 * two makes the indexer throw KeyNotFoundException, while TryGetValue returns false. Several texts
 * carry {0} or {1} placeholders that are meant to be filled with string.Format before use. The
 * fields are readonly, so they cannot be swapped for other dictionaries, but the dictionaries
 * themselves can still be changed.
 */
using System.Collections.Generic;

namespace Solberen.Marketing
{
    /// <summary>
    /// Shared by every caller. Adding or removing entries at run time changes the texts for all
    /// users.
    /// </summary>
    public static class MessagesDictionary
    {
        /// <summary>
        /// A plain text with no placeholders, so it can be used as it stands.
        /// </summary>
        public static readonly Dictionary<string, string> PointsForPaidOrder = new Dictionary<string, string>
        {
            {LanguageCode.ru.ToString() , "Баллы активности за оплаченную покупку"},
            {LanguageCode.en.ToString() , "Activity points for a paid purchase"}
        };
        
        public static readonly Dictionary<string, string> PointsForInvitation = new Dictionary<string, string>
        {
            {LanguageCode.ru.ToString() , "Баллы активности за приглашение"},
            {LanguageCode.en.ToString() , "Activity points for invitation"}
        };
        
        public static readonly Dictionary<string, string> PointsForStartOrder = new Dictionary<string, string>
        {
            {LanguageCode.ru.ToString() , "Баллы активности за стартовую покупку"},
            {LanguageCode.en.ToString() , "Activity points for a start purchase"}
        };

        public static readonly Dictionary<string, string> PointsRedeemForActivity = new Dictionary<string, string>
        {
            {LanguageCode.ru.ToString(), "Списание баллов за ежемесячную активность"},
            {LanguageCode.en.ToString(), "Redeem points for monthly activity"}
        };

        /// <summary>
        /// {0} takes the order number; the "№" sign is part of the template, so the argument should
        /// be only the number.
        /// </summary>
        public static readonly Dictionary<string, string> PaymentForOrder = new Dictionary<string, string>
        {
            {LanguageCode.ru.ToString() , "Оплата заказа №{0}"},
            {LanguageCode.en.ToString() , "Payment for order №{0}"}
        };

        /// <summary>
        /// The field name is spelled as it appears here, and code that uses it must match that
        /// spelling.
        /// </summary>
        public static readonly Dictionary<string, string> PaymentMethodNotAvailible = new Dictionary<string, string>
        {
            {LanguageCode.ru.ToString() , "Указанный способ оплаты не доступен!"},
            {LanguageCode.en.ToString() , "The specified payment method is not available!"}
        }; 
        
        public static readonly Dictionary<string, string> OrderAlreadyPaid = new Dictionary<string, string>
        {
            {LanguageCode.ru.ToString() , "Заказ уже оплачен"},
            {LanguageCode.en.ToString() , "Order has been paid already"}
        };

        /// <summary>
        /// {0} takes one value, placed in parentheses in both languages.
        /// </summary>
        public static readonly Dictionary<string, string> RewardForReferralActivePlace = new Dictionary<string, string>
        {
            {LanguageCode.ru.ToString() , "Выплата по активному месту личноприглашенного ({0})"},
            {LanguageCode.en.ToString() , "Reward for to the referral active place ({0})"}
        };

        public static readonly Dictionary<string, string> ConsumerRewardForActivePlace = new Dictionary<string, string>
        {
            {LanguageCode.ru.ToString() , "Потребительская выплата за активное место ({0})"},
            {LanguageCode.en.ToString() , "Consumer reward per active place ({0})"}
        };

        /// <summary>
        /// The Russian text inserts {0} directly, but the English text wraps it in parentheses, so
        /// the two languages format the same argument slightly differently.
        /// </summary>
        public static readonly Dictionary<string, string> OrderComissionPayment = new Dictionary<string, string>
        {
            {LanguageCode.ru.ToString() , "Списание комиссии за заказ {0}"},
            {LanguageCode.en.ToString() , "Writing off the commission for the order ({0})"}
        };

        /// <summary>
        /// Two arguments in order: {0} is the level and {1} is the partner. For example,
        /// Format(text, 2, "P-15") gives "level 2 for the partner P-15".
        /// </summary>
        public static readonly Dictionary<string, string> MomentBonusLS = new Dictionary<string, string>
        {
            {LanguageCode.ru.ToString() , "Моментальный бонус по Партнерской программе, уровень {0} за партнера {1}"},
            {LanguageCode.en.ToString() , "Momentary bonus under the Affiliate program, level {0} for the partner {1}"}
        };

        public static readonly Dictionary<string, string> PartnerBonusLS = new Dictionary<string, string>
        {
            {LanguageCode.ru.ToString() , "Партнерский бонус по Партнерской программе, уровень {0} за партнера {1}"},
            {LanguageCode.en.ToString() , "Partner bonus under the Affiliate program, level {0} for the partner {1}"}
        };

        /// <summary>
        /// Takes the same two arguments as MomentBonusLS and PartnerBonusLS, in the same order.
        /// </summary>
        public static readonly Dictionary<string, string> PersonalCuratorLS = new Dictionary<string, string>
        {
            {LanguageCode.ru.ToString() , "Бонус Персональный куратор по Партнерской программе, уровень {0} за партнера {1}"},
            {LanguageCode.en.ToString() , "Bonus 'Persona curator' under the Affiliate program, level {0} for the partner {1}"}
        };
    }
}
