/*
 * Implements the IMarketing operations on top of a data service and a web data client. Coupon and
 * product sales debit a partner's internal balance and post inner transfers. Order payment records
 * the payment, books the shop commission and grants qualification points. Placement methods put
 * partners into binary trees by picking the shallowest place that still has a free child slot.
 * Monthly jobs walk cached trees to accrue level bonuses, and the repair methods rebuild running
 * balances from transfer history. A static lock serialises balance-changing work, and a separate
 * lock guards each tree while a free place is chosen and inserted.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Text;
using KBTech.Lib;
using KBTech.Lib.Client;
using KBTech.Lib.Client.Payment;
using KBTech.Lib.Query;
using KBTech.Lib.Query.Enums;
using Solberen.Marketing.Helpers;
using Solberen.Model;
using Solberen.Model.Entities;

namespace Solberen.Marketing
{
    /// <summary>
    /// The only state is DataService; every other field is a constant or a table that is read and
    /// never assigned. Each call opens its own WebDataClient, so coordination between calls rests
    /// entirely on the static locks below.
    /// </summary>
    public class MarketingService : IMarketing
    {
        #region Служебные свойства

        /// <summary>
        /// Fallback organisation when a shop or partner has none, and the organisation for direct
        /// product sales. It is also compared against partner references: НачислитьВознаграждение
        /// and both qualification helpers do nothing when the partner equals this value.
        /// </summary>
        private const uint _КОМПАНИЯ = 5;
        /// <summary>
        /// Only the length of this string is used, in НачислитьМоментальныйБонусЛС, where it is
        /// divided by five and subtracted from a partner's hash length.
        /// </summary>
        private const string _КОМПАНИЯ_ХЕШ = "000010000400005";
        private const uint ClientsRootId = 4;
        /// <summary>
        /// Written as paymentUser on automatic postings made by reward and qualification helpers,
        /// and used as the user for placement error logs.
        /// </summary>
        private const string _ПОЛЬЗОВАТЕЛЬ = "service";
        /// <summary>
        /// Serves as the account name for inner transfers, as a property name in queries and
        /// SetObjectValue calls, and as an accepted payment-method string in ОплатитьЗаказ.
        /// </summary>
        private const string DefaultAccount = "Остаток.ВнутреннийСчет";
        /// <summary>
        /// Static, so it is shared by every instance in the process. It wraps balance checks
        /// together with the debits that follow them, so two calls cannot both pass a check against
        /// the same balance.
        /// </summary>
        private static object lockObject = new object();
        /// <summary>
        /// Held in СоздатьВБинареЛС from reading the subtree until the new place is inserted and
        /// its parent counter is raised, so two placements cannot pick the same free slot.
        /// </summary>
        private static object LSStructureLock = new object();
        /// <summary>
        /// Same role as LSStructureLock, but for the ПП tree in СоздатьМестоПП; the two trees can
        /// be filled in parallel.
        /// </summary>
        private static object PPStructureLock = new object();
        /// <summary>
        /// Parent object under which НачислитьВознагражденияПП inserts each СтатистикаМаркетинга
        /// record.
        /// </summary>
        private const uint _СТАТИСТИКА = 54393;
        /// <summary>
        /// Written as СсылкаНаМаркетинг on every ПП place this class creates.
        /// </summary>
        private const uint _ПП = 51287;
        /// <summary>
        /// Root of the ПП tree. It is the fallback anchor when no inviter in the chain has a ПП
        /// place, and FindFreeBinaryPlace treats it as free only while it has no child.
        /// </summary>
        private const uint _КореньПП = 51289;
        /// <summary>
        /// Parent object under which coupons are inserted by СоздатьИОплатитьКупон.
        /// </summary>
        private const uint _Купоны = 51715;

        /// <summary>
        /// Assigned only in the constructors; all reads of partners, prices, trees and all transfer
        /// postings that use it go through this service.
        /// </summary>
        private IDataService DataService { get; set; }

        #endregion

        #region Соц Жизнь

        /// <summary>
        /// Written as СсылкаНаМаркетинг on ЛС places, and used as the subtree root loaded by
        /// НачислитьПассивныйДоходЛС.
        /// </summary>
        private readonly uint _SOCIAL_LIFE = 280;
        //Ссылки на места верхушек соц жизни Команда, Помощники, Стратеги, Стратегические помощники
        public readonly uint[] ВерхушкиСтруктурЛС = new uint[] { 0, 500, 48836, 48837 };

        /// <summary>
        /// Base amount for the instant bonus. For example, level 0 receives 500 × 0.4 = 200 and
        /// level 1 receives 500 × 0.10 = 50.
        /// </summary>
        private const decimal ПервоначальныйВзносЛС = 500;

        /// <summary> Сумма ежемесячного взноса Партнерской программы.</summary>
        private const decimal ЕжемесячныйВзносЛС = 100;

        /// <summary>
        /// Indexed by paid level 0 to 11; the twelve entries match the 12-level cap in
        /// НачислитьМоментальныйБонусЛС. Levels 2 and beyond receive 25 and then 5 each on a 500
        /// base.
        /// </summary>
        private readonly decimal[] ПроцентМоментальногоБонуса = new[] { 0.4M, 0.10M, 0.05M, 0.01M, 0.01M, 0.01M, 0.01M, 0.01M, 0.01M, 0.01M, 0.01M, 0.01M };
        /// <summary>
        /// Its length of four bounds the loop in НачислитьБонусПерсональныйКураторЛС. On a base of
        /// 4 the payouts are 2, 0.4, 0.2 and 0.2.
        /// </summary>
        private readonly decimal[] ПроцентБонусаПерсональныйКуратор = new[] { 0.5M, 0.10M, 0.05M, 0.05M };

        #endregion

        #region Потребительская программа

        /// <summary>
        /// Indexed by the rank from РассчитатьРангКлубногоБонуса. Rank 0 maps to 0 and is skipped
        /// before use. For example, rank 3 on 1000 of orders gives 1000 × 0.015 = 15.
        /// </summary>
        private readonly decimal[] ПроцентКлубногоБонуса = new decimal[] { 0, 0.005M, 0.010M, 0.015M, 0.020M };
        /// <summary>
        /// Qualification points written off each month, indexed by the same rank. The values equal
        /// the rank thresholds, so a balance of 450 (rank 3) loses 400 and keeps 50.
        /// </summary>
        private readonly decimal[] КвалификацияКлубногоБонуса = new decimal[] { 0, 200, 300, 400, 500 };
        /// <summary>
        /// Threshold used by ПроверитьАктивностьПП. It equals the rank-1 threshold, so every active
        /// place has a club rank of at least 1.
        /// </summary>
        private decimal СуммарнаяКП = 200;
        private decimal СППоПромокоду = 400;

        #endregion

        /// <summary>
        /// Uses KBTDataService for all DataService calls.
        /// </summary>
        public MarketingService()
        {
            DataService = new KBTDataService();
        }

        /// <summary>
        /// Stores the given service as is; every later DataService call goes to it.
        /// </summary>
        public MarketingService(IDataService service)
        {
            DataService = service;
        }

        #region Метод продажи (покупки) товара с внутренний счет

        /// <summary>
        /// Sells a coupon worth СуммаБаллов points for a shop. It checks the internal balance,
        /// inserts a coupon with a random 16-character upper-case code and debits the partner. When
        /// the shop's organisation differs from the partner's, it also posts a pair of transfers
        /// between the two organisations. It returns the coupon id, the code and the value in the
        /// shop currency.
        /// </summary>
        public CouponResponse СоздатьИОплатитьКупон(uint СсылкаНаКонтрагента, decimal СуммаБаллов, uint СсылкаНаМагазин)
        {
            // The whole sale runs under lockObject, so no other debit can land between the balance
            // check and this debit.
            lock (lockObject)
            {
                using (var client = new WebDataClient())
                {
                    var partner = DataService.GetClient(СсылкаНаКонтрагента);
                    // A null balance counts as 0; a balance exactly equal to the amount is
                    // accepted.
                    if (partner.Ballance_InnerAccount.GetValueOrDefault() < СуммаБаллов)
                    {
                        throw new Exception("Недостаточно средств на счете!");
                    }

                    var shopData = client.GetValues(СсылкаНаМагазин,
                        "Название",
                        "СсылкаНаСклад",
                        "СсылкаНаСклад/ВалютаПлатежа",
                        "СсылкаНаСклад/СсылкаНаОрганизацию",
                        "СсылкаНаСклад/СсылкаНаОрганизацию/Название"
                        );

                    // GetValues yields null when the shop reference points to nothing.
                    if (shopData == null)
                    {
                        throw new Exception("Указанный магазин не найден.");
                    }

                    // This code is what ПогаситьКупон and ОформитьОплаченныйЗаказПоПромокоду later
                    // look up through GetCouponByPromoCode.
                    var code = RandomGenerator.GenerateString(16, RandomGenerator.TransformType.ToUpper);

                    // The rate comes from the currency of the shop's warehouse. СуммаВыплаченная
                    // is points × rate; for example, 50 points at rate 2.5 give 125.
                    var rate = DataService.GetCurrencyRate(shopData.ValueOf<uint>("СсылкаНаСклад/ВалютаПлатежа"));
                    var param = new Dictionary<string, object>
                    {
                        {"ДатаСоздания", DateTime.Now},
                        {"СсылкаНаКонтрагента", СсылкаНаКонтрагента},
                        {"Промокод", code},
                        {"СсылкаНаМагазин", СсылкаНаМагазин},
                        {"СсылкаНаСклад", shopData.ValueOf<uint>("СсылкаНаСклад")},
                        {"ВалютаПлатежа", shopData.ValueOf<uint>("СсылкаНаСклад/ВалютаПлатежа")},
                        {"Сумма", СуммаБаллов},
                        {"СуммаВыплаченная", СуммаБаллов * rate},
                        {"ОтносительныйКурс", rate},

                    };
                    // The coupon is inserted before any transfer, because its id is the document
                    // every transfer below refers to.
                    var couponId = client.InsertObject(_Купоны, "Купон", param);

                    var orderDate = DateTime.Now;

                    // Both organisations fall back to _КОМПАНИЯ. A shop and a partner that both
                    // lack one therefore count as the same organisation, and no inter-company
                    // postings are made.
                    var ref_org = shopData.Value<uint?>("СсылкаНаСклад/СсылкаНаОрганизацию") ?? _КОМПАНИЯ;
                    var ref_partner_org = partner.RefToOrganization ?? _КОМПАНИЯ;


                    // Debits the partner's DefaultAccount under the partner's organisation. The
                    // returned id becomes the parent reference of the next transfer, which chains
                    // the postings together.
                    var transfer1 = DataService.AddInnerTransfer(
                        ref_partner_org,
                        DefaultAccount,
                        TransferDirection.Расход,
                        partner.id_object,
                        couponId,
                        0,
                        "Покупка купона",
                        orderDate,
                        СуммаБаллов,
                        PaymentMethod.ВнутреннийСчет,
                        $"Покупка купона для магазина {shopData.ValueOf<string>("Название")}",
                        paymentUser: _ПОЛЬЗОВАТЕЛЬ);

                    // The inter-company pair is an expense under the partner's organisation,
                    // linked to transfer1, followed by an income under the shop's organisation,
                    // linked to transfer2. Both are for the full coupon value.
                    if (ref_org != ref_partner_org)
                    {
                        //Проводки между компаниями
                        var transfer2 = DataService.AddInnerTransfer(
                            ref_partner_org,
                            DefaultAccount,
                            TransferDirection.Расход,
                            ref_partner_org,
                            couponId,
                            transfer1,
                            "Расчеты между организациями",
                            orderDate,
                            СуммаБаллов,
                            PaymentMethod.ВнутреннийСчет,
                            $"Компенсация за номинал купона для организации " +
                            $"{shopData.ValueOf<string>("СсылкаНаСклад/СсылкаНаОрганизацию/Название")} для магазина {shopData.ValueOf<string>("Название")}",
                            paymentUser: _ПОЛЬЗОВАТЕЛЬ);

                        // The name is fetched only for the income description.
                        var ref_partner_org_name = client.GetValue<string>(ref_partner_org, "Название");

                        DataService.AddInnerTransfer(
                            ref_org,
                            DefaultAccount,
                            TransferDirection.Приход,
                            ref_org,
                            couponId, transfer2,
                            "Расчеты между организациями",
                            orderDate,
                            СуммаБаллов,
                            PaymentMethod.ВнутреннийСчет,
                            $"Компенсация за номинал купона от организации {ref_partner_org_name} для магазина {shopData.ValueOf<string>("Название")}",
                            paymentUser: _ПОЛЬЗОВАТЕЛЬ);
                    }

                    // CurrencySum is computed the same way as СуммаВыплаченная stored on the
                    // coupon.
                    return new CouponResponse() { Id = couponId, Code = code, CurrencySum = СуммаБаллов * rate };
                }
            }
        }

        /// <summary>
        /// Stamps the coupon found by promo code with the current time and the external order id.
        /// An unknown code does nothing, and a repeat call overwrites both values.
        /// </summary>
        public void ПогаситьКупон(string Промокод, string ИдентификаторЗаказа)
        {
            using (var client = new WebDataClient())
            {
                var coupon = DataService.GetCouponByPromoCode(Промокод);
                if (coupon != null)
                {
                    // Only these two properties are written; the coupon amount and owner stay
                    // unchanged.
                    client.SetObjectValues(coupon.id_object, new Dictionary<string, object>()
                    {
                        {"ДатаОформления", DateTime.Now},
                        {"ВнешнийИдентификаторЗаказа", ИдентификаторЗаказа}
                    });
                }
            }
        }

        /// <summary>
        /// 2020-05-13
        /// Метод для осуществления необходимых проводок,
        /// возникающих при продаже (покупке) товара с внутренний счет.
        /// Дата: 01.10.2019
        /// </summary>
        /// <param name="СсылкаНаСклад">Ссылка на склад, указанная в магазине, с которого была произведена продажа, или выбранная в порядке перехода.</param>
        /// <param name="СсылкаНаПартнера">Ссылка на контрагента, производящего покупку товара.</param>
        /// <param name="СсылкаНаТовар">Ссылка на товар, который покупает покупатель.</param>
        /// <param name="ДатаОформления">Дата оформления перевода.</param>
        /// <param name="user">Имя пользователя.</param>
        /// <returns>Возвращает идентификатор созданного перевода.</returns>
        public uint ОформитьПродажу(uint СсылкаНаСклад, uint СсылкаНаПартнера, uint СсылкаНаТовар, DateTime ДатаОформления, string user)
        {
            // Validation, price lookup, balance check, sale and debit all run under lockObject, so
            // the balance cannot change between the check and the debit.
            lock (lockObject)
            {
                // Messages are collected first so that one exception lists every missing field at
                // once.
                var sb = new StringBuilder();
                string ТипЦен = "Партнерский";

                if (СсылкаНаСклад == 0)
                {
                    sb.AppendLine("Поле 'Склад' обязательно к заполнению.");
                }
                if (СсылкаНаПартнера == 0)
                {
                    sb.AppendLine("Поле 'Контрагент' обязательно к заполнению.");
                }
                if (string.IsNullOrEmpty(ТипЦен))
                {
                    sb.AppendLine("Поле 'Тип цен' обязательно к заполнению.");
                }
                if (СсылкаНаТовар == 0)
                {
                    sb.AppendLine("Поле 'Товар' обязательно к заполнению.");
                }

                if (sb.Length > 0)
                {
                    throw new Exception(sb.ToString());
                }

                // The partner is read once here; the balance check below uses this snapshot.
                var partner = DataService.GetClient(СсылкаНаПартнера);

                // The price is looked up for the document date, and 0 is taken to mean the product
                // is absent from the price list.
                var productPrice = DataService.GetProductPrice(СсылкаНаТовар, ТипЦен, ДатаОформления);
                if (productPrice == 0)
                {
                    throw new Exception("Товар отсутствует в прайс-листе!");
                }

                // Fails only when the price is strictly greater than the balance, so an exact
                // balance buys the product.
                if (productPrice > partner.Ballance_InnerAccount.GetValueOrDefault())
                {
                    throw new Exception("Недостаточно средств на счете!");
                }

                var product = DataService.GetProduct<Product>(СсылкаНаТовар);

                // A one-item sale at the looked-up price. The returned order id is the document
                // for the debit below.
                var orderId = DataService.SellProduct(_КОМПАНИЯ, СсылкаНаСклад, СсылкаНаПартнера, 0, ТипЦен, ДатаОформления, user, new ProductItem[]
                {
                    new ProductItem
                    {
                        Count = 1,
                        Price = productPrice,
                        RefToProduct = СсылкаНаТовар
                    }
                });

                // The debit is dated DateTime.Now, while the sale itself uses ДатаОформления.
                DataService.AddInnerTransfer(_КОМПАНИЯ,
                    DefaultAccount,
                    TransferDirection.Расход,
                    СсылкаНаПартнера,
                    orderId,
                    0,
                    "Покупка товара",
                    DateTime.Now,
                    productPrice,
                    PaymentMethod.ВнутреннийСчет,
                    "Покупка " + product.ObjectName,
                    paymentUser: user);

                // Only a partner with no activation date yet gets one, so the first purchase marks
                // activation and later purchases leave it unchanged.
                if (!partner.ActiveDate.HasValue)
                {
                    using (var client = new WebDataClient())
                    {
                        client.SetObjectValue(СсылкаНаПартнера, "Активация.Дата", DateTime.Now);
                    }
                }

                return orderId;
            }
        }

        /// <summary>
        /// 2020-05-13
        /// Метод для осуществления необходимых проводок,
        /// возникающих при оплате заказа для партнера 
        /// с вознаграждениями или внутренним счетом,
        /// а также осуществляет выплату партнерских бонусов.
        /// Дата: 07.05.2020
        /// </summary>
        /// <param name="СсылкаНаЗаказ">Ссылка на оплачиваемый заказ.</param>
        /// <param name="СпособОплаты">Способ оплаты, может принимать следующие значения:
        /// - Безналичный перевод;
        /// - Наличные;
        /// - Внутренний счет;
        /// - Счет вознаграждений.
        /// </param>
        /// <param name="СсылкаНаСклад">Ссылка на склад, указанный в магазине, с которого была произведена продажа либо выбранный вручную в порядке перехода.</param>
        /// <param name="ДатаОплаты">Дата оплаты.</param>
        /// <param name="user">Имя пользователя.</param>
        public void ОплатитьЗаказ(uint СсылкаНаЗаказ, string СпособОплаты, uint СсылкаНаСклад, DateTime ДатаОплаты, string user)
        {
            // Flow: map the payment string to a method and an account, reject orders already
            // marked Оплачен, then under lockObject check the balance, record the payment, debit,
            // set the status and book the shop commission. After the lock it records the sold
            // items, sets activation and, when the order carries a reward sum and the partner has
            // an ЛС place, ensures a ПП place and credits qualification points.
            PaymentMethod СпособОплатыЗаказа;
            Individual partner;
            string имяСчетаСписанияСуммы;
            using (var client = new WebDataClient())
            {
                var order = client.GetValues(СсылкаНаЗаказ,
                    "СсылкаНаКонтрагента",
                    "СсылкаНаОрганизацию",
                    "Сумма",
                    "СуммаВознаграждения",
                    "Оплачен",
                    "ТипЦен",
                    "Статус",
                    "ВнешнийИдентификаторЗаказа",
                    "СсылкаНаМагазин",
                    "СсылкаНаМагазин/СсылкаНаСклад/ВалютаПлатежа",
                    "СсылкаНаМагазин/СсылкаНаСклад/СсылкаНаОрганизацию",
                    "СсылкаНаМагазин/АгентскийПроцент");
                // The language code selects the messages from MessagesDictionary that are used in
                // exceptions and descriptions.
                var lang = DataService.GetPartnerLanguageCode(order.ValueOf<uint>("СсылкаНаКонтрагента"));

                СпособОплатыЗаказа = ОпределитьСпособОплаты(СпособОплаты, lang, out имяСчетаСписанияСуммы);

                // The payment is registered under the order's own organisation. The debit below
                // uses the partner's organisation instead.
                var ref_org = order.ValueOf<uint>("СсылкаНаОрганизацию");
                var sum = order.ValueOf<decimal>("Сумма");
                var rewardSum = order.ValueOf<decimal>("СуммаВознаграждения");
                // Separate from Статус. When this flag is already true, the balance check and the
                // debit are skipped, but a payment is still recorded and the status is set.
                var payed = order.ValueOf<bool>("Оплачен");
                var prices = order.ValueOf<string>("ТипЦен");
                // This is the only guard against paying twice; it looks at the status text, not
                // the Оплачен flag.
                if (order.ValueOf<string>("Статус").Equals("Оплачен"))
                    throw new Exception(MessagesDictionary.OrderAlreadyPaid[lang]);

                // Holds the id of the registered payment. It becomes the parent reference of the
                // debit and the commission transfers.
                uint paymentRef;
                lock (lockObject)
                {
                    // The partner is re-read inside the lock, so the balance checked is current
                    // with respect to other locked debits.
                    partner = DataService.GetClient(order.ValueOf<uint>("СсылкаНаКонтрагента"));
                    //Проверка баланса
                    if (!payed && СпособОплатыЗаказа == PaymentMethod.ВнутреннийСчет)
                    {
                        // The rewards account and the internal account are checked separately,
                        // each only when it is the one being debited; an exact balance passes.
                        if (partner.Ballance_RewardsAccount.GetValueOrDefault() < sum && имяСчетаСписанияСуммы == "Остаток.Вознаграждения") throw new Exception("Недостаточно средств на счете!");
                        if (partner.Ballance_InnerAccount.GetValueOrDefault() < sum && имяСчетаСписанияСуммы == DefaultAccount) throw new Exception("Недостаточно средств на счете!");
                    }

                    //Проверка регистрации платежа
                    paymentRef = !string.IsNullOrWhiteSpace(СпособОплаты)
                        ? client.AddPayment(TransferDirection.Приход,
                            ref_org,
                            partner.id_object,
                            СсылкаНаЗаказ,
                            $"Покупка товара",
                            ДатаОплаты,
                            Convert.ToDouble(sum),
                            СпособОплатыЗаказа,
                            RateOfNDS.БезНДС,
                            string.Format(MessagesDictionary.PaymentForOrder[partner.LanguageCode], СсылкаНаЗаказ),
                            user)
                        : 0;

                    //Списание со счета контрагента
                    if (!payed && СпособОплатыЗаказа == PaymentMethod.ВнутреннийСчет)
                    {
                        // Debits the chosen account under the partner's organisation, or _КОМПАНИЯ
                        // if it has none, for the full order sum.
                        DataService.AddInnerTransfer(partner.RefToOrganization.GetValueOrDefault(_КОМПАНИЯ),
                            имяСчетаСписанияСуммы,
                            TransferDirection.Расход,
                            partner.id_object,
                            СсылкаНаЗаказ, paymentRef,
                            $"Покупка товара",
                            DateTime.Now,
                            sum,
                            PaymentMethod.ВнутреннийСчет,
                            string.Format(MessagesDictionary.PaymentForOrder[partner.LanguageCode], СсылкаНаЗаказ),
                            paymentUser: user);
                    }

                    //Установка статуса заказа
                    client.SetObjectValues(СсылкаНаЗаказ, new Dictionary<string, object>
                    {
                            { "Статус", "Оплачен" },
                            { "Оплачен", true },
                            { "ДатаОплаты", DateTime.Now },
                            { "ВалютаПлатежа", order.ValueOf<uint>("СсылкаНаМагазин/СсылкаНаСклад/ВалютаПлатежа") }
                    });

                    //Выплата агентского бонуса на счет Агентский
                    if (sum > 0)
                    {
                        // The commission is sum × АгентскийПроцент / 100; for example, 2000 at 5
                        // gives 100. It is credited to the Остаток.Агентский account of the shop
                        // warehouse's organisation, which is both payer and payee.
                        DataService.AddInnerTransfer(
                           order.ValueOf<uint>("СсылкаНаМагазин/СсылкаНаСклад/СсылкаНаОрганизацию"),
                           "Остаток.Агентский",
                           TransferDirection.Приход,
                           order.ValueOf<uint>("СсылкаНаМагазин/СсылкаНаСклад/СсылкаНаОрганизацию"),
                           СсылкаНаЗаказ,
                           paymentRef,
                           "Комиссия с магазина",
                           DateTime.Now,
                           sum * order.ValueOf<decimal>("СсылкаНаМагазин/АгентскийПроцент") / 100,
                           PaymentMethod.ВнутреннийСчет,
                            string.Format(MessagesDictionary.OrderComissionPayment[lang], order.ValueOf<string>("ВнешнийИдентификаторЗаказа")),
                           paymentUser: user);
                    }
                }

                // Callers such as ОформитьОплаченныйЗаказ pass 0 here, so the partner's own
                // warehouse is used.
                if (СсылкаНаСклад == 0)
                {
                    СсылкаНаСклад = partner.RefToStore.GetValueOrDefault();
                }

                // Selects the goods movement items placed directly under the order.
                var q = new QueryItem();
                q.AddType("ЭлементДвиженияТовара", Level.ВПроведенномДокументе);
                q.AddProperty("СсылкаНаТовар", "Цена", "Количество", "СуммаСкидки", "СуммаНаценки");
                q.AddPlace(СсылкаНаЗаказ, 1, 1);

                var items = client.Search(q);
                if (items.ResultCount() > 0)
                {
                    //Проводим создание проданных товаров 
                    var productItems = items.ResultItems().Select(p => new ProductItem
                    {
                        RefToProduct = p.ValueOf<uint>("СсылкаНаТовар"),
                        Count = p.ValueOf<int>("Количество"),
                        Price = p.ValueOf<decimal>("Цена"),
                        SumDiscount = p.ValueOf<decimal>("СуммаСкидки"),
                        SumMarkup = p.ValueOf<decimal>("СуммаНаценки")
                    }).ToArray();

                    DataService.SellProduct(ref_org,
                        СсылкаНаСклад,
                        partner.id_object,
                        СсылкаНаЗаказ,
                        prices,
                        ДатаОплаты,
                        user,
                        productItems);
                }

                // Unlike ОформитьПродажу, activation here is dated with the payment date.
                if (!partner.ActiveDate.HasValue)
                {
                    client.SetObjectValue(partner.id_object, "Активация.Дата", ДатаОплаты);
                }

                // Both conditions are read from the partner snapshot taken under the lock. A
                // partner without an ЛС place gets no ПП place and no points, whatever the reward
                // sum.
                if (rewardSum > decimal.Zero && partner.RefToPlaceLS1.GetValueOrDefault() > 0)
                {
                    // A partner with no ПП place gets a new one placed under the nearest inviter
                    // that has one. An existing promo place is switched to active instead.
                    if (partner.RefToPlacePP.GetValueOrDefault() == 0)
                    {
                        //Создание места в Потребительской программе
                        СоздатьМестоПП(partner.id_object);
                    }
                    else if (DataService.GetPlace<MarketingPlace>(partner.RefToPlacePP.Value).IsPromo == true)
                    {
                        АктивироватьМестоПП(partner.RefToPlacePP.Value);
                    }
                    // Qualification points are credited one for one with the reward sum; for
                    // example, a reward sum of 250 adds 250 points under _КОМПАНИЯ.
                    НачислитьБаллыКвалификации(partner.id_object, СсылкаНаЗаказ, rewardSum, MessagesDictionary.PointsForPaidOrder[partner.LanguageCode]);
                }
            }
        }

        /// <summary>
        /// Maps the payment string of ОплатитьЗаказ and ОплатитьРекламныйСборЛС to a payment method
        /// and the account to debit.
        /// </summary>
        private PaymentMethod ОпределитьСпособОплаты(string СпособОплаты, string lang, out string имяСчетаСписанияСуммы)
        {
            PaymentMethod СпособОплатыЗаказа;
            // Left empty for bank and cash payments; only the two internal methods set the account
            // to debit.
            имяСчетаСписанияСуммы = "";
            // Both internal options map to PaymentMethod.ВнутреннийСчет and differ only in the
            // account debited. Any other string, including an empty one, ends in the exception
            // below.
            if (СпособОплаты == "Безналичный перевод")
                СпособОплатыЗаказа = PaymentMethod.Безналичными;
            else if (СпособОплаты == "Наличные")
                СпособОплатыЗаказа = PaymentMethod.Наличными;
            else if (СпособОплаты == "Внутренний счет" || СпособОплаты == DefaultAccount)
            {
                СпособОплатыЗаказа = PaymentMethod.ВнутреннийСчет;
                имяСчетаСписанияСуммы = DefaultAccount;
            }
            else if (СпособОплаты == "Счет вознаграждений" ||
                     СпособОплаты == "Остаток.Вознаграждения")
            {
                СпособОплатыЗаказа = PaymentMethod.ВнутреннийСчет;
                имяСчетаСписанияСуммы = "Остаток.Вознаграждения";
            }
            else
            {
                throw new Exception(MessagesDictionary.PaymentMethodNotAvailible[lang]);
            }
            return СпособОплатыЗаказа;
        }

        /// <summary>
        /// 2020-05-13
        /// Метод проверяет есть ли товары в модели, если есть - создает для них заказ, затем оплачивает заказ. Обеспечивает привязку к контрагенту.
        /// </summary>
        /// <param name="СсылкаНаКонтрагента">Ссылка на контрагента.</param>
        /// <param name="ДатаОформления">Дата оформления документа.</param>
        /// <param name="ТипЦен">Тип цен, по которому будет продаваться товар.</param>
        /// <param name="Товары">Товары, из которых формируется заказ.</param>
        /// <param name="user">Имя пользователя.</param>
        /// <returns>Возвращает идентификатор созданного заказа.</returns>
        public uint ОформитьПредоплаченныйЗаказ(uint СсылкаНаКонтрагента, DateTime ДатаОформления, string ТипЦен, ProductItem[] Товары, string user)
        {
            // Debits the internal account for the total of the given items and creates an order
            // for them. The order is created with its fifth argument true, which is false in
            // ОформитьОплаченныйЗаказ; ОплатитьЗаказ is not called here.
            using (var client = new WebDataClient())
            {
                // Summation, balance check, order creation and debit all run under lockObject.
                lock (lockObject)
                {
                    decimal сумма = default(decimal);
                    foreach (var товар in Товары)
                    {
                        // Each line costs Price × Count + SumMarkup − SumDiscount, floored at
                        // zero. For example, 30 × 2 + 5 − 80 = −15 becomes 0 and adds nothing.
                        var сумма_без_скидки_наценки = товар.Price * товар.Count;
                        var сумма_строки = сумма_без_скидки_наценки + товар.SumMarkup - товар.SumDiscount;
                        if (сумма_строки < decimal.Zero)
                        {
                            сумма_строки = default(decimal);
                        }
                        сумма += сумма_строки;
                    }

                    // The balance is read directly from the partner's property rather than through
                    // DataService.GetClient.
                    var контрагент_баланс = client.GetValue<decimal>(СсылкаНаКонтрагента, "Остаток.ВнутреннийСчет");
                    // Strictly greater fails, so an exact balance is enough.
                    if (сумма > контрагент_баланс)
                    {
                        throw new Exception("Недостаточно средств на счете!");
                    }

                    // The order is created before the debit so that its id can be the transfer's
                    // document.
                    var СсылкаНаЗаказ = DataService.CreateProductOrder(_КОМПАНИЯ, СсылкаНаКонтрагента, ТипЦен, ДатаОформления, true, user, Товары);
                    DataService.AddInnerTransfer(
                        _КОМПАНИЯ,
                        DefaultAccount,
                        TransferDirection.Расход,
                        СсылкаНаКонтрагента,
                        СсылкаНаЗаказ,
                        0,
                        "Покупка товара",
                        DateTime.Now,
                        сумма,
                        PaymentMethod.ВнутреннийСчет,
                        $"Предоплата заказа №{СсылкаНаЗаказ}",
                        paymentUser: user
                    );

                    // The same id is used in the debit description.
                    return СсылкаНаЗаказ;
                }
            }
        }

        /// <summary>
        /// 2020-05-13
        /// Метод проверяет есть ли товары в модели, если есть - создает для них заказ, затем оплачивает заказ. Обеспечивает привязку к контрагенту.
        /// </summary>
        /// <param name="СсылкаНаКонтрагента">Ссылка на контрагента.</param>
        /// <param name="ДатаОформления">Дата оформления документа.</param>
        /// <param name="СпособОплаты">Способ оплаты, может принимать следующие значения:
        /// - Безналичный перевод;
        /// - Наличные;
        /// - Внутренний счет;
        /// - Счет вознаграждений.
        /// </param>
        /// <param name="ТипЦен">Тип цен, по которому будет продаваться товар.</param>
        /// <param name="Товары">Товары, из которых формируется заказ.</param>
        /// <param name="user">Имя пользователя.</param>
        /// <returns>Возвращает идентификатор созданного заказа.</returns>
        public uint ОформитьОплаченныйЗаказ(uint СсылкаНаКонтрагента, DateTime ДатаОформления, string СпособОплаты, string ТипЦен, ProductItem[] Товары, string user)
        {
            using (var client = new WebDataClient())
            {
                lock (lockObject)
                {
                    // The order is created unpaid and then paid through ОплатитьЗаказ, which does
                    // all balance checks, debits and bonus steps.
                    var СсылкаНаЗаказ = DataService.CreateProductOrder(_КОМПАНИЯ, СсылкаНаКонтрагента, ТипЦен, ДатаОформления, false, user, Товары);
                    client.GetValue<uint?>(СсылкаНаКонтрагента, "СсылкаНаСклад").GetValueOrDefault();
                    // Passing warehouse 0 makes ОплатитьЗаказ use the partner's warehouse. The
                    // nested lock on lockObject does not block, because C# locks are reentrant on
                    // the same thread.
                    ОплатитьЗаказ(СсылкаНаЗаказ, СпособОплаты, 0, ДатаОформления, user);
                    return СсылкаНаЗаказ;
                }
            }
        }

        /// <summary>
        /// 2020-05-13
        /// Метод для формирования модели товаров из поступаемых данных, именем покупателя в данном случае является промо-код:
        /// - о оформлении и
        /// - оплате заказа.
        /// Также выполняет:
        /// - активацию программы Личной жизни (при необходимости);
        /// - Оплачивает полиса ЛС по месяцам;
        /// - выплачивает партнерский бонус пригласившему.
        /// </summary>
        /// <param name="СсылкаНаМагазин">Ссылка на внешний магазин*.</param>
        /// <param name="ВнешнийИдентификаторЗаказа">Внешний идентификатор заказа.</param>
        /// <param name="Промокод">Промо-код.</param>
        /// <param name="СуммаЗаказа">Сумму заказа валюта Компании</param>
        /// <param name="СуммаВВалюте">Сумма заказа в валюте магазина.</param>
        /// <param name="ДатаОформления">Дата оформления заказа.</param>
        /// <param name="АктивироватьЛС">Необходимо ли активировать программу Личной жизни.</param>
        /// <param name="ПериодЛС">Количество месяцев Личной жизни, которые необходимо активировать.</param>
        /// <param name="user">Имя пользователя (для свойства "РедакторОбъекта").</param>
        /// <returns>Возвращает идентификатор созданного заказа.</returns>
        public uint ОформитьОплаченныйЗаказПоПромокоду(uint СсылкаНаМагазин,
            string ВнешнийИдентификаторЗаказа,
            string Промокод,
            decimal СуммаЗаказа,
            decimal СуммаВВалюте,
            DateTime ДатаОформления,
            bool АктивироватьЛС,
            int ПериодЛС,
            string user)
        {
            // Every failure is logged and the method returns 0, so callers never see an exception;
            // a result of 0 means nothing was completed. Steps done before the failure, such as
            // the created order, are not undone.
            try
            {
                // A partner's own promo code is tried first; a coupon code is the fallback.
                var контрагент = DataService.GetClientByPromoCode(Промокод);
                // A null partner yields 0, which triggers the coupon lookup.
                var ссылкаНаКонтрагента = контрагент?.id_object ?? 0;
                if (ссылкаНаКонтрагента == 0)
                {
                    // For a coupon code, the owner of the coupon becomes the buyer.
                    var купон = DataService.GetCouponByPromoCode(Промокод);
                    ссылкаНаКонтрагента = купон?.RefToPartner ?? 0;
                    контрагент = DataService.GetClient(ссылкаНаКонтрагента);
                }

                if (ссылкаНаКонтрагента == 0)
                {
                    throw new Exception("Партнер не найден");
                }

                // A bank payment method makes ОплатитьЗаказ record the payment without checking or
                // debiting any partner balance.
                const string СпособОплаты = "Безналичный перевод";
                const string ТипЦен = "Партнерский";

                lock (lockObject)
                {
                    using (var client = new WebDataClient())
                    {
                        // The organisation and rate come from the shop's warehouse, not from the
                        // partner.
                        var shopData = client.GetValues(СсылкаНаМагазин,
                            "СсылкаНаСклад",
                            "СсылкаНаСклад/СсылкаНаОрганизацию",
                            "СсылкаНаСклад/ВалютаПлатежа/ОтносительныйКурс");
                        uint СсылкаНаСклад = shopData.ValueOf<uint>("СсылкаНаСклад");
                        // Falls back to _КОМПАНИЯ when the warehouse has no organisation. This
                        // value is used as the order organisation and for all bonuses below.
                        uint partnerOrg = shopData.Value<uint?>("СсылкаНаСклад/СсылкаНаОрганизацию") ?? _КОМПАНИЯ;
                        decimal rate = shopData.ValueOf<decimal>("СсылкаНаСклад/ВалютаПлатежа/ОтносительныйКурс");

                        // The order is created for the total amount only, with no items, and
                        // unpaid, so that ОплатитьЗаказ below does the payment.
                        var СсылкаНаЗаказ = DataService.CreateOrder(partnerOrg, ссылкаНаКонтрагента, ТипЦен, ДатаОформления, false, user, СуммаЗаказа);

                        // The reward base is the currency sum converted at the rate, minus the fee
                        // being paid. For example, 1500 at rate 2.5 is 600; with АктивироватьЛС it
                        // becomes 100, or with ПериодЛС 3 it becomes 300. A rate of 0 throws, and
                        // the catch below turns that into a return of 0.
                        var sumRew = Math.Round(СуммаВВалюте / rate, 2);
                        //Активация стартового пакета
                        if (АктивироватьЛС)
                            sumRew -= ПервоначальныйВзносЛС;
                        else if (ПериодЛС > 0)
                            sumRew -= ЕжемесячныйВзносЛС * ПериодЛС;

                        // A fee larger than the payment gives a reward base of 0, so no
                        // qualification points are credited.
                        sumRew = sumRew < decimal.Zero ? decimal.Zero : sumRew;

                        var param = new Dictionary<string, object>
                        {
                            {"Промокод", Промокод },
                            {"СсылкаНаМагазин", СсылкаНаМагазин },
                            {"ВнешнийИдентификаторЗаказа", ВнешнийИдентификаторЗаказа },
                            {"СуммаПлатежа", СуммаВВалюте },
                            {"СуммаВознаграждения", sumRew },
                            {"ОтносительныйКурс", rate }
                        };
                        // These values must be stored before the payment. ОплатитьЗаказ reads
                        // СуммаВознаграждения as its reward sum and takes the commission percent
                        // from the shop set here.
                        client.SetObjectValues(СсылкаНаЗаказ, param);

                        //Оплата заказа
                        ОплатитьЗаказ(СсылкаНаЗаказ, СпособОплаты, СсылкаНаСклад, ДатаОформления, user);

                        client.GetValue<uint>(ссылкаНаКонтрагента, "СсылкаНаСклад/СсылкаНаОрганизацию");

                        // A new ЛС place is created only when the partner has none; otherwise
                        // АктивироватьПрограммуЛС returns 0 and no bonuses are paid.
                        if (АктивироватьЛС)
                        {
                            //Активация ЛС
                            var placeId = АктивироватьПрограммуЛС(ссылкаНаКонтрагента, partnerOrg);
                            // A result of 0 also covers the case where no free place was found.
                            if (placeId > 0)
                            {
                                // Updates the local copy so the extension branch below sees the
                                // new place without re-reading the partner.
                                контрагент.RefToPlaceLS1 = placeId;
                                НачислитьМоментальныйБонусЛС(контрагент, partnerOrg, placeId);
                                НачислитьПартнерскийБонусЛС(placeId, partnerOrg);
                            }
                        }

                        // A partner bonus is paid once per call, whatever the period length; three
                        // months paid together give one partner bonus round.
                        if (ПериодЛС > 0)
                        {
                            // A null place reference compares as false, so partners without an ЛС
                            // place get no extension.
                            if (контрагент.RefToPlaceLS1 > 0)
                            {
                                //Оплата ЛС
                                ПродлитьПрограммуЛС(ссылкаНаКонтрагента, ПериодЛС);
                                НачислитьПартнерскийБонусЛС(контрагент.RefToPlaceLS1.Value, partnerOrg);
                            }
                        }

                        return СсылкаНаЗаказ;
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message and stack trace are kept; the exception itself is not rethrown.
                DataService.Log("ОформитьОплаченныйЗаказПоПромокоду", ex.Message + "\n" + ex.StackTrace, "marketing");
            }
            return 0;
        }

        #endregion

        #region Методы для программы Потребительской корзины (Партнерской программы)
        /// <summary>
        /// Метод для создания неактивного места в потребительской программе (ПП) в виде продукции.
        /// </summary>
        /// <param name="СсылкаНаКонтрагента">Ссылка на контрагента, для которого необходимо создать неактивное место.</param>
        /// <param name="СсылкаНаМестоСпонсора">Ссылка на пустое место Спонсора.</param>
        public uint СоздатьНеактивноеМестоПП(uint СсылкаНаКонтрагента, uint СсылкаНаМестоСпонсора)
        {
            // Places the partner directly under the given sponsor place without any search and
            // marks the new place as Промо. Its position is the sponsor's current occupied count.
            // The checks, the insert and the count run under PPStructureLock, as in СоздатьМестоПП.
            using (var client = new WebDataClient())
            lock (PPStructureLock)
            {
                //Место в ПП должно отсутствовать
                var данныеКонтрагента = client.GetValues(СсылкаНаКонтрагента, "ПП.СсылкаНаМесто", "Название");
                // The partner must not already have a ПП place.
                if (данныеКонтрагента.ValueOf<uint>("ПП.СсылкаНаМесто") > 0)
                {
                    throw new Exception("Место в ПП уже существует.");
                }

                var данныеСпонсора = client.GetValues(СсылкаНаМестоСпонсора, "ЗанятоМест", "Глубина", "ХэшКод", "СсылкаНаКорень");
                //Если на месте спонсора занято 2 или больше мест - вернуть ошибку.
                if (данныеСпонсора.ValueOf<int>("ЗанятоМест") > 1)
                {
                    throw new Exception("Место занято");
                }
                // Position is 0 for an empty sponsor and 1 when one slot is taken. For example, a
                // sponsor with ХэшКод "01" and one child gives the new place "011" at the
                // sponsor's depth + 1.
                var Позиция = данныеСпонсора.ValueOf<int>("ЗанятоМест");
                var ХэшНовогоМеста = данныеСпонсора.ValueOf<string>("ХэшКод") + Позиция.ToString();
                //Вставка нового места в базу данных
                var param = new Dictionary<string, object>
                {
                    { "ДатаСоздания", DateTime.Now },
                    { "СсылкаНаКонтрагента", СсылкаНаКонтрагента },
                    { "СсылкаНаВышестоящего", СсылкаНаМестоСпонсора },
                    { "Название", данныеКонтрагента.ValueOf<string>("Название") },
                    { "СсылкаНаМаркетинг", _ПП },
                    { "СсылкаНаКорень", данныеСпонсора.ValueOf<int>("СсылкаНаКорень") },
                    { "Сортировка.Позиция", Позиция },
                    { "ХэшКод", ХэшНовогоМеста },
                    { "Глубина", данныеСпонсора.ValueOf<int>("Глубина") + 1 },
                    { "Промо", true },
                };
                // Inserted as a child object of the sponsor place, so the object tree and
                // СсылкаНаВышестоящего agree.
                var СсылкаНаМестоПП = client.InsertObject(СсылкаНаМестоСпонсора, "МаркетинговоеМестоПП", param);

                //Установка помера пустого места в карточке пополнившего Пакет продуктов
                client.SetObjectValue(СсылкаНаКонтрагента, "ПП.СсылкаНаМесто", СсылкаНаМестоПП);

                //Увеличение "ЗанятоМест" мест на указанном Спонсоре
                DataService.IncrementNumberOfOccupiedPlaces(СсылкаНаМестоСпонсора);

                // The sponsor's counter is raised after the insert, which is what makes the next
                // call see the slot as taken.
                return СсылкаНаМестоПП;
            }
        }
        #endregion

        #region Потребительская программа

        /// <summary>
        /// Метод для создания места в Потребительской программе.
        /// После создания задает это место для указанного контрагента
        /// и увеличивает значение "ЗанятоМест" мест на указанном Спонсоре.
        /// </summary>
        /// <param name="СсылкаНаКонтрагента">Ссылка на контрагента, для которого необходимо создать место.</param>
        private uint СоздатьМестоПП(uint СсылкаНаКонтрагента, bool Промо = false, List<MarketingPlace> КешДерева = null)
        {
            // Finds the nearest ПП place up the inviter and sponsor chain and places the partner
            // in the first free slot of that subtree. When КешДерева is passed, the subtree is
            // taken from it and the list is updated in place, so a batch of calls can share one
            // tree without reloading it. Returns 0 when no place is found.
            using (var client = new WebDataClient())
            {
                uint СсылкаНаМестоАгента = 0;
                var контрагент = DataService.GetClient(СсылкаНаКонтрагента);//Получаем структуру пользователя
                // Throws when the partner already has a ПП place.
                if (контрагент.RefToPlacePP > 0)
                {
                    throw new Exception("Место в ПП уже существует.");
                }

                var СсылкаНаПригласившего = контрагент.RefToInviter.GetValueOrDefault();

                // Walks from the inviter up through each sponsor until someone with a ПП place is
                // found or a reference is 0. For example, if the inviter has no place but the
                // inviter's sponsor has one, the sponsor's place becomes the anchor.
                while (СсылкаНаПригласившего > 0 && СсылкаНаМестоАгента == 0)
                {
                    СсылкаНаМестоАгента = client.GetValue<uint>(СсылкаНаПригласившего, "ПП.СсылкаНаМесто");
                    if (СсылкаНаМестоАгента > 0)
                    {
                        break;
                    }
                    СсылкаНаПригласившего = client.GetValue<uint>(СсылкаНаПригласившего, "СсылкаНаСпонсора");
                }

                // When nobody in the chain has a place, the search starts at the ПП root.
                if (СсылкаНаМестоАгента == 0)
                {
                    СсылкаНаМестоАгента = _КореньПП;
                }

                var СвободноеМесто = default(FreePlace);

                // The lock covers reading the subtree, choosing the slot, inserting and counting,
                // but only for threads in this process.
                lock (PPStructureLock)
                {
                    IList<MarketingPlace> Поддерево;

                    // With a cache, the subtree is every place whose ХэшКод starts with the
                    // anchor's ХэшКод, because child codes extend their parent's code. An anchor
                    // missing from the cache is logged and 0 is returned.
                    if (КешДерева != null)
                    {
                        var Верхушка = КешДерева.Where(p => p.id_object == СсылкаНаМестоАгента).SingleOrDefault();
                        if (Верхушка != null)
                        {
                            Поддерево = КешДерева.Where(p => p.PlaceHashCode.StartsWith(Верхушка.PlaceHashCode)).ToList();
                        }
                        else
                        {
                            DataService.Log("CreateInBineryPP", $"Место в дереве ПП не найдено ({СсылкаНаМестоАгента})", _ПОЛЬЗОВАТЕЛЬ);
                            return 0;
                        }
                    }
                    else
                    {
                        Поддерево = DataService.CacheBinarySubtree<MarketingPlace>(СсылкаНаМестоАгента, 1);
                    }


                    // The subtree may have no free slot; this is logged and 0 is returned.
                    var СвободноеМестоРезультат = FindFreeBinaryPlace(Поддерево);
                    if (!СвободноеМестоРезультат.HasValue)
                    {
                        DataService.Log("CreateInBineryPP", $"Место в поддереве ПП не найдено ({СсылкаНаМестоАгента})", _ПОЛЬЗОВАТЕЛЬ);
                        return 0;
                    }

                    СвободноеМесто = СвободноеМестоРезультат.Value;

                    // The chosen parent always comes from the same subtree list, so it is found
                    // here.
                    var МестоСпонсора = Поддерево.Where(p => p.id_object == СвободноеМесто.RefToParentPlace).SingleOrDefault();
                    // The new code is the parent's code plus one digit for the position, 0 or 1.
                    var ХэшНовогоМеста = МестоСпонсора.PlaceHashCode + СвободноеМесто.Position.ToString();

                    var param = new Dictionary<string, object>
                    {
                        { "ДатаСоздания", DateTime.Now },
                        { "СсылкаНаКонтрагента", СсылкаНаКонтрагента },
                        { "СсылкаНаВышестоящего", СвободноеМесто.RefToParentPlace },
                        { "Название", контрагент.ObjectName },
                        { "СсылкаНаМаркетинг", _ПП },
                        { "СсылкаНаКорень", МестоСпонсора.RefToRoot },
                        { "Сортировка.Позиция", СвободноеМесто.Position },
                        { "ХэшКод", ХэшНовогоМеста },
                        { "Глубина", МестоСпонсора.Deep+1 },
                    };

                    // Промо is written only when asked; otherwise the property is left unset.
                    if (Промо)
                    {
                        param.Add("Промо", true);
                    }

                    // Inserted as a child object of the parent place, and the id is stored back
                    // into the FreePlace copy.
                    СвободноеМесто.Id = client.InsertObject(СвободноеМесто.RefToParentPlace, "МаркетинговоеМестоПП", param);

                    DataService.IncrementNumberOfOccupiedPlaces(СвободноеМесто.RefToParentPlace);

                    client.SetObjectValue(СсылкаНаКонтрагента, "ПП.СсылкаНаМесто", СвободноеМесто.Id);

                    // The cache is updated the same way as the database: the parent's counter goes
                    // up and the new place is appended. The next call in the same batch therefore
                    // sees this slot as taken and can place under the new node.
                    if (КешДерева != null)
                    {
                        var parent = КешДерева.Where(p => p.id_object == СвободноеМесто.RefToParentPlace).SingleOrDefault();
                        parent.NumberOfOccupiedPlaces = parent.NumberOfOccupiedPlaces + 1;
                        КешДерева.Add(new MarketingPlace()
                        {
                            id_object = СвободноеМесто.Id,
                            id_parent = СвободноеМесто.RefToParentPlace,
                            RefToPartner = СсылкаНаКонтрагента,
                            Deep = МестоСпонсора.Deep + 1,
                            PlaceHashCode = ХэшНовогоМеста,
                            Sort_Position = СвободноеМесто.Position,
                            NumberOfOccupiedPlaces = 0,
                        });
                    }
                }

                // Reached only after a successful insert.
                return СвободноеМесто.Id;
            }
        }

        /// <summary>
        /// Clears Промо; ОплатитьЗаказ calls it when a paid order arrives for a partner whose ПП
        /// place is a promo place.
        /// </summary>
        private void АктивироватьМестоПП(uint СсылкаНаМесто)
        {
            using (var client = new WebDataClient())
            {
                client.SetObjectValue(СсылкаНаМесто, "Промо", false);
            }
        }

        /// <summary>
        /// Inclusive threshold of СуммарнаяКП: 200 is active, 199.99 is not.
        /// </summary>
        public bool ПроверитьАктивностьПП(decimal СуммаЗаказов)
        {
            return СуммаЗаказов >= СуммарнаяКП;
        }

        /// <summary> Метод начисления вознаграждений по потребительской программе.</summary>
        /// <param name="Год">Год периода.</param>
        /// <param name="Месяц">Месяц периода.</param>
        /// <param name="onlyStat">Только сбор статистики.</param>
        /// <param name="user">Текущий пользователь.</param>
        public void НачислитьВознагражденияПП(int Год, int Месяц, bool onlyStat, string user)
        {
            // For every ПП place, up to 12 ancestors with a club rank receive a share of the
            // month's paid orders of that place's partner, grouped by source organisation. Active
            // places then lose rank-based qualification points. Each rewarded partner's inviter is
            // paid a percentage of those rewards. Finally a statistics record is written. When
            // onlyStat is set, every posting is skipped and only the statistics are produced from
            // the same figures.
            var данныеПриглашенный = new List<(uint PartnerId, uint QualifAccId, decimal Sum)>();
            var КлубныйБонус = new List<ClubBonusStat>();
            // The period runs from the first of the month up to, but not including, the first of
            // the next month.
            var ДатаНачала = new DateTime(Год, Месяц, 1);

            var структура = DataService.CacheBinarySubtree<MarketingPlacePP>(_КореньПП);//Загружаем все структуры
            // The null first argument loads paid orders of all partners in the period.
            var заказы = DataService.GetPaidOrders(null, ДатаНачала, ДатаНачала.AddMonths(1));//Заказы партнеров;
            foreach (var место in структура)
            {
                var УровеньСпонсора = 0;
                // Climbing starts at the place's direct parent, so a place's own partner never
                // earns from its own orders.
                var Спонсор = структура.SingleOrDefault(p => p.id_object == место.id_parent);

                // Grouping by organisation makes each organisation's share a separate transfer
                // carrying its own source organisation.
                var grupedOrders = заказы.Where(o => o.RefToPartner == место.RefToPartner).GroupBy(o => o.RefToOrganization);

                // At most 12 counted levels. An ancestor skipped for rank 0 does not count as a
                // level, but an ancestor without a partner, or equal to _КОМПАНИЯ, does.
                while (УровеньСпонсора < 12 && Спонсор is object)
                {
                    //начисляем  потребительские выплаты
                    if (Спонсор.RefToPartner.HasValue && Спонсор.RefToPartner != _КОМПАНИЯ)
                    {
                        // The rank comes from the sponsor's qualification balance; for example,
                        // 350 gives rank 2, which is 1%.
                        var РангКБ = РассчитатьРангКлубногоБонуса(Спонсор.Ballance_Qualification.GetValueOrDefault());
                        if (РангКБ == 0)
                        {
                            Спонсор = структура.SingleOrDefault(p => p.id_object == Спонсор.id_parent);
                            continue;
                        }

                        var lang = DataService.GetPartnerLanguageCode(Спонсор.RefToPartner.Value);
                        var ref_partner_org = DataService.GetPartnerOrganizationRef(Спонсор.RefToPartner.Value) ?? _КОМПАНИЯ;

                        //Начисление клубного бонуса
                        foreach (var g in grupedOrders)
                        {
                            // For example, orders of 300 and 200 from one organisation at rank 2
                            // give 500 × 0.010 = 5.
                            var сумма = g.Sum(o => o.Sum) * ПроцентКлубногоБонуса[РангКБ];
                            if (!onlyStat && сумма > decimal.Zero)
                            {
                                // The reward goes to the sponsor's DefaultAccount under the
                                // sponsor's organisation, with the order organisation recorded as
                                // the source.
                                НачислитьВознаграждение(Спонсор.RefToPartner.Value, ref_partner_org,
                                    место.id_object,
                                    сумма,
                                    "Потребительские выплаты",
                                    string.Format(MessagesDictionary.ConsumerRewardForActivePlace[lang], место.ObjectName),
                                    DefaultAccount,
                                    g.Key
                                );
                            }
                            // Collected in both modes, so the statistics and the agent payments
                            // below work from identical amounts.
                            if (сумма > decimal.Zero)
                                данныеПриглашенный.Add((Спонсор.RefToPartner.Value, g.Key.GetValueOrDefault(), сумма));
                        }

                        //Сбор статистики по клубному бонусу

                        foreach (var order in заказы.Where(o => o.RefToPartner == место.RefToPartner))
                        {
                            // One statistics row is written per order and per rewarded sponsor,
                            // with the counted level at which the sponsor sits.
                            КлубныйБонус.Add(new ClubBonusStat()
                            {
                                PartnerId = Спонсор.RefToPartner.Value,
                                OrderPartnerId = order.RefToPartner.GetValueOrDefault(),
                                SourcePlaceId = место.id_object,
                                TargetPlaceId = Спонсор.id_object,
                                SourceOrgId = order.RefToOrganization.GetValueOrDefault(),
                                ShopId = order.RefToShop.GetValueOrDefault(),
                                Promocode = order.Promocode,
                                OrderSum = order.Sum,
                                Percent = ПроцентКлубногоБонуса[РангКБ],
                                RewardsSum = order.Sum * ПроцентКлубногоБонуса[РангКБ],
                                Rang = РангКБ,
                                Level = УровеньСпонсора
                            });
                        }
                    }
                    УровеньСпонсора++;
                    Спонсор = структура.SingleOrDefault(p => p.id_object == Спонсор.id_parent);
                }
            }

            //Список активных мест ПП
            var АктивныеПП = структура.Where(p => ПроверитьАктивностьПП(p.Ballance_Qualification.GetValueOrDefault()));

            //Списание баллов квалификации
            if (!onlyStat)
            {
                // Each active place's partner loses points equal to its rank threshold; for
                // example, a balance of 450 (rank 3) loses 400.
                foreach (var место in АктивныеПП)
                {
                    if (место.RefToPartner.HasValue && место.RefToPartner != _КОМПАНИЯ)
                    {
                        var РангКБ = РассчитатьРангКлубногоБонуса(место.Ballance_Qualification.GetValueOrDefault());
                        var ref_org = DataService.GetPartnerOrganizationRef(место.RefToPartner.Value) ?? _КОМПАНИЯ;
                        // The write-off is posted under the partner's organisation, unlike
                        // crediting, which always uses _КОМПАНИЯ.
                        СписатьБаллыКвалификации(место.RefToPartner.Value, ref_org, место.id_object, КвалификацияКлубногоБонуса[РангКБ]);
                    }
                }
            }

            //Сбор статистики

            //Личный бонус

            //Суммируем начисления приглашённого
            var ПерсональныйБонус = new List<PersonalBonusStat>();
            // Totals each rewarded partner's club rewards across all organisations. The inviter
            // lookup below uses SingleOrDefault, which throws if a partner has more than one
            // active place.
            foreach (var Приглашенный in данныеПриглашенный.GroupBy(b => b.PartnerId).Select(g => (PartnerId: g.Key, Sum: g.Sum(b => b.Sum))))
            {
                //Первый активный спонсор найденный по ссылке на контрагента
                var СсылкаНаКонтрагентаСпонсора = АктивныеПП.SingleOrDefault(p => p.RefToPartner == Приглашенный.PartnerId)?.RefToParentPartner;

                // The percent depends on how many active places name this partner as parent
                // partner.
                var процентПриглашенного = РассчитатьПроцентПригласившего(Приглашенный.PartnerId, АктивныеПП);
                ПерсональныйБонус.Add(new PersonalBonusStat()
                {
                    PartnerId = Приглашенный.PartnerId,
                    ParentId = СсылкаНаКонтрагентаСпонсора.GetValueOrDefault(),
                    OwnRewardsSum = Приглашенный.Sum,
                    ActiveReferalsCount = процентПриглашенного.RefCount,
                    RewardsPercent = процентПриглашенного.Percent
                });
            }

            //Выплаты за агентский бонус
            if (!onlyStat)
            {
                // Agent payments are made per partner and organisation entry, not per total, so
                // each payment keeps its source organisation.
                foreach (var Приглашенный in данныеПриглашенный)
                {
                    var СсылкаНаКонтрагентаПригласившего = АктивныеПП.SingleOrDefault(
                            p => p.RefToPartner == Приглашенный.PartnerId)
                        ?.RefToParentPartner;
                    // The inviter is paid only if the inviter also has an active place.
                    if (АктивныеПП.SingleOrDefault(p => p.RefToPartner == СсылкаНаКонтрагентаПригласившего) is object &&
                        СсылкаНаКонтрагентаПригласившего > 0)
                    {
                        // Percent × the partner's club reward. For example, three active referrals
                        // give 20%, so a reward of 5 pays 1.
                        var процент = РассчитатьПроцентПригласившего(СсылкаНаКонтрагентаПригласившего.Value, АктивныеПП).Percent;
                        if (процент > decimal.Zero)
                        {
                            var lang = DataService.GetPartnerLanguageCode(СсылкаНаКонтрагентаПригласившего.Value);
                            var ref_partner_org = DataService.GetPartnerOrganizationRef(СсылкаНаКонтрагентаПригласившего.Value) ?? _КОМПАНИЯ;
                            // The document reference passed here is the invited partner's id, not
                            // a place id.
                            НачислитьВознаграждение(СсылкаНаКонтрагентаПригласившего.Value, ref_partner_org,
                                АктивныеПП.SingleOrDefault(p => p.RefToPartner == Приглашенный.PartnerId).RefToPartner.Value,
                                процент * Приглашенный.Sum,
                                "Агентские потребительские выплаты",
                                string.Format(MessagesDictionary.RewardForReferralActivePlace[lang], АктивныеПП.SingleOrDefault(p => p.RefToPartner == Приглашенный.PartnerId).ObjectName),
                                DefaultAccount,
                                Приглашенный.QualifAccId
                                );
                        }
                    }
                }
            }

            // Unpaid records for the same month are deleted before the new one is inserted. A
            // final run stores Оплачен = true, so later preliminary runs leave it alone.
            using (var client = new WebDataClient())
            {
                //Асинхронное удаление старых записей
                var old_keys = new QueryItem();
                old_keys.AddType("СтатистикаМаркетинга");
                old_keys.AddConditionItem(Union.И, "Год", Operator.Равно, Год);
                old_keys.AddConditionItem(Union.И, "Месяц", Operator.Равно, Месяц);
                old_keys.AddConditionItem(Union.И, "Оплачен", Operator.Равно, false);
                DataService.DeleteObjectsAsync(old_keys);
                //Запись статистики

                var param = new Dictionary<string, object>
                {
                    {"Название", onlyStat ? $"Предварительный расчет {Год}-{Месяц}" : $"Итоговый расчет {Год}-{Месяц}" },
                    {"Год", Год },
                    {"Месяц", Месяц },
                    {"Оплачен", !onlyStat },
                    {"РедакторОбъекта", user },
                    {"ЛичныйБонус", Newtonsoft.Json.JsonConvert.SerializeObject(ПерсональныйБонус) },
                    {"КлубныйБонус", Newtonsoft.Json.JsonConvert.SerializeObject(КлубныйБонус) }
                };
                // Both bonus lists are stored as JSON strings of the private stat structs, field
                // by field.
                client.InsertObject(_СТАТИСТИКА, "СтатистикаМаркетинга", param);
            }
        }

        /// <summary>
        ///Оплата счетов по статистике оплат маркетингов(проведение в БД счетов по руководителям)
        /// </summary>        

        public uint ОплатитьСчет(uint СсылкаНаСчет)
        {
            // Pays one invoice: credits the invoice organisation's DefaultAccount with the invoice
            // sum, copies the source organisation onto the transfer and marks the invoice paid
            // with a link to the transfer. Returns the transfer id.
            using (var client = new WebDataClient())
            {
                var order = client.GetValues(СсылкаНаСчет,
                    "СуммаПлатежа",
                    "СсылкаНаОрганизацию",
                    "СсылкаНаОрганизациюИсточник",
                    "СтатьяДвиженияДенежныхСредств",
                    "Название",
                    "СтатусПлатежа"
                    );
                // Any status other than exactly "Не оплачен", including an empty one, is rejected,
                // so an invoice can be paid only once.
                if (order.ValueOf<string>("СтатусПлатежа") != "Не оплачен")
                    throw new Exception("Некорректный статус оплаты: " + order.ValueOf<string>("СтатусПлатежа"));

                // The invoice id is passed both as the document and as the parent reference of the
                // transfer.
                var refPayment = DataService.AddInnerTransfer(
                        order.ValueOf<uint>("СсылкаНаОрганизацию"),
                        DefaultAccount,
                        TransferDirection.Приход,
                        order.ValueOf<uint>("СсылкаНаОрганизацию"),
                        СсылкаНаСчет,
                        СсылкаНаСчет,
                        order.ValueOf<string>("СтатьяДвиженияДенежныхСредств"),
                        DateTime.Now,
                        order.ValueOf<decimal>("СуммаПлатежа"),
                        PaymentMethod.ВнутреннийСчет,
                        order.ValueOf<string>("Название"),
                        paymentUser: _ПОЛЬЗОВАТЕЛЬ
                    );
                // Stores the source organisation on the transfer, as НачислитьВознаграждение does
                // for reward transfers.
                client.SetObjectValue(refPayment, "СсылкаНаОрганизациюИсточник", order.ValueOf<uint>("СсылкаНаОрганизациюИсточник"));
                client.SetObjectValues(СсылкаНаСчет, new Dictionary<string, object>()
                    {
                        {"ДатаПлатежа", DateTime.Now },
                        {"СтатусПлатежа", "Оплачен" },
                        {"СсылкаНаПлатеж", refPayment }
                    }
                );
                return refPayment;
            }
        }

        /// <summary>
        /// Создание счетов на оплату в ручном режиме, с периодом по месяц, вызывается из ПР
        /// </summary>
        /// <param name="Год">Год</param>
        /// <param name="Месяц">Месяц</param>
        public void СоздатьСчетаНаОплату(int Год, int Месяц)
        {
            // Nets one month of reward flows between every pair of organisations and creates one
            // expected payment per pair, from the organisation owing more to the other.
            var ДатаНачала = new DateTime(Год, Месяц, 1);
            var ДатаКонца = ДатаНачала.AddMonths(1);

            Newtonsoft.Json.Linq.JObject[] оплаты;

            using (var client = new WebDataClient())
            {
                // Paid incoming inner transfers in the month, restricted to the three reward
                // articles below.
                var q = new QueryItem("ВнутреннийПеревод", Level.ВПроведенномДокументе, new string[] { "СуммаПлатежа", "СсылкаНаОрганизацию", "СсылкаНаОрганизациюИсточник" });
                q.AddConditionItem(Union.Первое, "СтатусПлатежа", Operator.Равно, "Оплачен");
                q.AddConditionItem(Union.И, "ДатаПлатежа", Operator.БольшеИлиРавно, ДатаНачала);
                q.AddConditionItem(Union.И, "ДатаПлатежа", Operator.Меньше, ДатаКонца);
                q.AddConditionItem(Union.И, "НаправлениеПлатежа", Operator.Равно, "Приход");

                var cond = q.AddConditionCollection(Union.И);
                cond.AddConditionItem(Union.Первое, "СтатьяДвиженияДенежныхСредств", Operator.Равно, "Потребительские выплаты");
                cond.AddConditionItem(Union.Или, "СтатьяДвиженияДенежныхСредств", Operator.Равно, "Агентские потребительские выплаты");
                cond.AddConditionItem(Union.Или, "СтатьяДвиженияДенежныхСредств", Operator.Равно, "Агентское вознаграждение");

                // The results are held in memory; the client is disposed before the netting
                // starts.
                оплаты = client.Search(q).ResultItems();
            }

            var организации = DataService.GetOrganizations();
            // Ordered pairs without self-pairs, so n organisations give n × (n − 1) pairs, and
            // each unordered pair is seen twice.
            var сочетания = new List<(uint, uint)>();
            foreach (var org_1 in организации)
            {
                foreach (var org_2 in организации)
                {
                    if (org_1.id_object == org_2.id_object)
                        continue;

                    сочетания.Add((org_1.id_object, org_2.id_object));
                }
            }

            foreach (var сочетание in сочетания)
            {
                // сумма_1 is what Item1 sent as source to Item2, and сумма_2 is the reverse flow.
                var сумма_1 = оплаты.Where(p => p.ValueOf<uint>("СсылкаНаОрганизациюИсточник") == сочетание.Item1 && p.ValueOf<uint>("СсылкаНаОрганизацию") == сочетание.Item2).Sum(p => p.ValueOf<decimal>("СуммаПлатежа"));
                var сумма_2 = оплаты.Where(p => p.ValueOf<uint>("СсылкаНаОрганизациюИсточник") == сочетание.Item2 && p.ValueOf<uint>("СсылкаНаОрганизацию") == сочетание.Item1).Sum(p => p.ValueOf<decimal>("СуммаПлатежа"));
                uint ref_org, ref_pay;

                // Trace for organisations A and B, where A sent 70 and B sent 100. Pair (A,B)
                // gives ref_org = A, ref_pay = B and разница = 30, so B is invoiced 30 for A. Pair
                // (B,A) gives the same roles but разница = −30, which is skipped, so each
                // imbalance is invoiced once.
                if (сумма_1 < сумма_2)
                {
                    (ref_org, ref_pay) = сочетание;
                }
                else if (сумма_1 > сумма_2)
                {
                    (ref_pay, ref_org) = сочетание;
                }
                else
                {
                    // Equal flows, including both zero, need no invoice.
                    continue;
                }

                var разница = сумма_2 - сумма_1;

                if (разница > decimal.Zero)
                {
                    // The invoice is issued under ref_org, which is the receiving side. Its
                    // description names both organisation references and the period.
                    DataService.CreateExpectedPayment(DefaultAccount,
                        DateTime.Now,
                        TransferDirection.Приход,
                        ref_org, ref_pay, ref_org, ref_org,
                        "Расчет между организациями",
                        разница,
                        $"Оплата от организации {ref_pay} в адрес организации {ref_org} за период c {ДатаНачала:d} по {ДатаКонца:d}",
                        "СчетНаОплату",
                        _ПОЛЬЗОВАТЕЛЬ);
                }
            }
        }

        /// <summary> Рассчитывает ранг клубного бонуса</summary>
        /// <param name="СуммаЗаказов">Сумма заказов.</param>
        /// <returns>Ранг клубного бонуса.</returns>
        private int РассчитатьРангКлубногоБонуса(decimal СуммаЗаказов)
        {
            // Inclusive thresholds: 399.99 gives rank 2 and 400 gives rank 3. Anything under 200,
            // including negative balances, gives rank 0.
            int result = 0;
            if (СуммаЗаказов >= 500)
            {
                result = 4;
            }
            else if (СуммаЗаказов >= 400)
            {
                result = 3;
            }
            else if (СуммаЗаказов >= 300)
            {
                result = 2;
            }
            else if (СуммаЗаказов >= 200)
            {
                result = 1;
            }
            return result;
        }

        /// <summary> Рассчитывает процент приглашенного.</summary>
        /// <param name="СсылкаНаКонтрагента">Ссылка на контрагента для которого производится расчет.</param>
        /// <param name="АктивныеМеста">Список активных мест.</param>
        /// <returns>Процент приглашенного.</returns>
        private (int RefCount, decimal Percent) РассчитатьПроцентПригласившего(uint СсылкаНаКонтрагента, IEnumerable<MarketingPlacePP> АктивныеМеста)
        {
            // Counts active places whose parent partner is this partner: 0 referrals give 0, 1 to
            // 4 give 20%, 5 to 7 give 30%, 8 or 9 give 40%, and 10 or more give 50%.
            var МестаПриведенные = АктивныеМеста.Count(p => p.RefToParentPartner == СсылкаНаКонтрагента);

            decimal result = default(decimal);
            if (МестаПриведенные >= 10)
            {
                result = 0.50M;
            }
            else if (МестаПриведенные >= 8)
            {
                result = 0.40M;
            }
            else if (МестаПриведенные >= 5)
            {
                result = 0.30M;
            }
            else if (МестаПриведенные >= 1)
            {
                result = 0.20M;
            }

            return (МестаПриведенные, result);
        }

        #endregion

        #region Личная жизнь

        #region Заявка на оплату взносов ЛС от партнеров

        /// <summary>
        /// Заявка партнера на оплату ежемесячного взноса ЛС указанным способом оплаты.
        /// </summary>
        /// <param name="СсылкаНаКонтрагента">Ссылка на партнера.</param>
        /// <param name="СпособОплаты">Способ оплаты, те же значения, что и в ОплатитьЗаказ.</param>
        public void ОплатитьРекламныйСборЛС(uint СсылкаНаКонтрагента, string СпособОплаты)
        {
            // The partner's own form of ОплатитьЕжемесячныеВзносыЛС: one monthly fee is paid, the
            // programme is extended by one month and one partner bonus round is paid. A partner
            // without a first ЛС place is not charged.
            using (var client = new WebDataClient())
            {
                var lang = DataService.GetPartnerLanguageCode(СсылкаНаКонтрагента);
                var СпособОплатыВзноса = ОпределитьСпособОплаты(СпособОплаты, lang, out var имяСчетаСписанияСуммы);

                lock (lockObject)
                {
                    var partner = DataService.GetClient(СсылкаНаКонтрагента);
                    var СсылкаНаМесто = partner.RefToPlaceLS1.GetValueOrDefault();
                    if (СсылкаНаМесто == 0)
                    {
                        return;
                    }

                    // The balance of the account to debit must cover the fee, as in ОплатитьЗаказ.
                    var баланс = имяСчетаСписанияСуммы == DefaultAccount ? partner.Ballance_InnerAccount : partner.Ballance_RewardsAccount;
                    if (СпособОплатыВзноса == PaymentMethod.ВнутреннийСчет && баланс.GetValueOrDefault() < ЕжемесячныйВзносЛС)
                    {
                        throw new Exception("Недостаточно средств на счете!");
                    }

                    var ref_org = client.GetValue<uint?>(СсылкаНаКонтрагента, "СсылкаНаОрганизацию") ?? _КОМПАНИЯ;
                    var refPayment = client.AddPayment(TransferDirection.Приход, ref_org, СсылкаНаКонтрагента, СсылкаНаМесто,
                        "Ежемесячный взнос", DateTime.Now, (double)ЕжемесячныйВзносЛС, СпособОплатыВзноса, RateOfNDS.БезНДС,
                        "Оплата ежемесячного взноса по Партнерской программе", _ПОЛЬЗОВАТЕЛЬ);

                    // Bank and cash payments are recorded without a debit.
                    if (СпособОплатыВзноса == PaymentMethod.ВнутреннийСчет)
                    {
                        DataService.AddInnerTransfer(ref_org, имяСчетаСписанияСуммы, TransferDirection.Расход, СсылкаНаКонтрагента,
                            СсылкаНаМесто, refPayment, "Ежемесячный взнос", DateTime.Now, ЕжемесячныйВзносЛС, PaymentMethod.ВнутреннийСчет,
                            "Оплата ежемесячного взноса по Партнерской программе", paymentUser: _ПОЛЬЗОВАТЕЛЬ);
                    }

                    ПродлитьПрограммуЛС(СсылкаНаКонтрагента, 1);
                    НачислитьПартнерскийБонусЛС(СсылкаНаМесто, ref_org);
                }
            }
        }

        #endregion

        #region Оплата вступительных и ежемесячных взносов ЛС

        /// <summary>
        /// 2020-05-13
        /// Метод для выполнения при активации структуры.
        /// </summary>
        /// <param name="СсылкаНаКонтрагента">Ссылка на текущего покупателя.</param>
        /// <param name="СсылкаНаОрганизацию">Ссылка на текущюю организацию.</param>
        /// <returns>Возвращает ссылку на созданное место в ЛС.</returns>
        private uint АктивироватьПрограммуЛС(uint СсылкаНаКонтрагента, uint СсылкаНаОрганизацию)
        {
            // Runs under lockObject, which callers may already hold; reentry on the same thread
            // does not block.
            lock (lockObject)
            {
                var partner = DataService.GetClient(СсылкаНаКонтрагента);
                // Only a partner without a first ЛС place is activated. Otherwise nothing is
                // written and 0 is returned.
                if (partner.RefToPlaceLS1.GetValueOrDefault() == 0)
                {
                    var placeId = СоздатьВБинареЛС(СсылкаНаКонтрагента, СсылкаНаОрганизацию);
                    using (var client = new WebDataClient())
                    {
                        if (!partner.ActiveDate.HasValue)
                        {
                            client.SetObjectValue(partner.id_object, "Активация.Дата", DateTime.Now);
                        }

                        // Activity lasts one month from today's midnight; activation on the 15th
                        // stays active until the 15th of the next month.
                        client.SetObjectValue(partner.id_object, "ЛС.Активность.Дата", (DateTime.Now.Date).AddMonths(1));
                    }

                    return placeId;
                }
            }

            return 0;
        }

        /// <summary>
        /// 2020-05-13
        /// Метод для выполнения при оплате взносов ЛС.
        /// </summary>
        /// <param name="СсылкаНаКонтрагента">Ссылка на текущего покупателя.</param>
        /// <param name="КоличествоМесяцев">Количество месяцев подписки.</param>
        private void ПродлитьПрограммуЛС(uint СсылкаНаКонтрагента, int КоличествоМесяцев)
        {
            // Adds the given number of months to the stored activity date. A partner with no ЛС
            // place, or a count of 0 or less, is left unchanged.
            var partner = DataService.GetClient(СсылкаНаКонтрагента);
            if (partner.RefToPlaceLS1 > 0 && КоличествоМесяцев > 0)
            {
                using (var client = new WebDataClient())
                {
                    // Extension starts from the stored date even when it lies in the past. Only a
                    // missing date starts from today, so an overdue partner gains the months from
                    // the old date.
                    var ЛСАктивностьДата = client.GetValue<DateTime?>(СсылкаНаКонтрагента, "ЛС.Активность.Дата") ?? DateTime.Now.Date;
                    client.SetObjectValue(partner.id_object, "ЛС.Активность.Дата", ЛСАктивностьДата.AddMonths(КоличествоМесяцев));
                }
            }
        }

        /// <summary>
        /// Создание для контрагента места в бинаре ЛС.
        /// </summary>
        /// <param name="СсылкаНаКонтрагента">Ссылка на текущего покупателя.</param>
        /// <param name="СсылкаНаОрганизацию">Ссылка на текущюю организацию.</param>
        /// <param name="СсылкаНаПригласившего">Ссылка на спонсора текущего покупателя.</param>
        /// <param name="КешДерева"> Структура дерева ЛС в памяти </param>
        /// <returns>Id созданного места.</returns>
        private uint СоздатьВБинареЛС(uint СсылкаНаКонтрагента, uint СсылкаНаОрганизацию, uint СсылкаНаПригласившего = 0, List<MarketingPlace> КешДерева = null)
        {
            // Places a partner in the ЛС tree under the nearest anchor that has a first ЛС place
            // and returns the new place id, or 0. Unlike СоздатьМестоПП, a partner who already
            // owns a place gets another one inside their own subtree.
            using (var client = new WebDataClient())
            {
                //Поиск ближайшего активного спонсора (только для случаев ручного бинара и создания через кабинет)
                uint СсылкаНаМестоАгента = 0;
                var контрагент = DataService.GetClient(СсылкаНаКонтрагента);//Получаем структуру пользователя

                if (СсылкаНаПригласившего == 0)
                {
                    // When no inviter is given, the partner's own first place is the anchor if it
                    // exists; otherwise the search starts at the partner's inviter.
                    var refPlace = client.GetValue<uint>(СсылкаНаКонтрагента, "ЛС.АктивноеМесто1");
                    if (refPlace > 0)
                    {
                        СсылкаНаМестоАгента = refPlace;
                        СсылкаНаПригласившего = СсылкаНаКонтрагента;
                    }
                    else
                    {
                        СсылкаНаПригласившего = контрагент.RefToInviter.GetValueOrDefault();
                    }
                }

                var ref_Ligal_Ent = СсылкаНаПригласившего;

                // Walks up the sponsor chain until someone has a first ЛС place or a reference is
                // 0.
                while (ref_Ligal_Ent > 0 && СсылкаНаМестоАгента == 0)
                {
                    СсылкаНаМестоАгента = client.GetValue<uint>(ref_Ligal_Ent, "ЛС.АктивноеМесто1");
                    if (СсылкаНаМестоАгента > 0)
                    {
                        break;
                    }
                    ref_Ligal_Ent = client.GetValue<uint>(ref_Ligal_Ent, "СсылкаНаСпонсора");
                }

                if (СсылкаНаМестоАгента == 0)
                {
                    // Without any anchor in the chain, placement starts at the top stored at index
                    // 1 of ВерхушкиСтруктурЛС.
                    СсылкаНаМестоАгента = ВерхушкиСтруктурЛС[1];
                }

                var СвободноеМесто = default(FreePlace);

                lock (LSStructureLock)
                {
                    IList<MarketingPlace> Поддерево;

                    // The cache path selects descendants by ХэшКод prefix, as in СоздатьМестоПП. A
                    // missing anchor is logged and 0 is returned.
                    if (КешДерева != null)
                    {
                        var Верхушка = КешДерева.Where(p => p.id_object == СсылкаНаМестоАгента).SingleOrDefault();
                        if (Верхушка != null)
                        {
                            Поддерево = КешДерева.Where(p => p.PlaceHashCode.StartsWith(Верхушка.PlaceHashCode)).ToList();
                        }
                        else
                        {
                            DataService.Log("CreateInBineryLS", "Место в дереве ЛС не найдено.", _ПОЛЬЗОВАТЕЛЬ);
                            return 0;
                        }
                    }
                    else
                    {
                        Поддерево = DataService.CacheBinarySubtree<MarketingPlace>(СсылкаНаМестоАгента, 1);
                    }

                    var СвободноеМестоРезультат = FindFreeBinaryPlace(Поддерево);
                    if (!СвободноеМестоРезультат.HasValue)
                    {
                        DataService.Log("CreateInBineryLS", "Место в поддереве ЛС не найдено.", _ПОЛЬЗОВАТЕЛЬ);
                        return 0;
                    }

                    СвободноеМесто = СвободноеМестоРезультат.Value;

                    var МестоСпонсора = Поддерево.Where(p => p.id_object == СвободноеМесто.RefToParentPlace).SingleOrDefault();
                    // The child code is the parent code plus the position digit.
                    var ХэшНовогоМеста = МестоСпонсора.PlaceHashCode + СвободноеМесто.Position.ToString();

                    var param = new Dictionary<string, object>
                    {
                        { "ДатаСоздания", DateTime.Now },
                        { "СсылкаНаКонтрагента", СсылкаНаКонтрагента },
                        { "СсылкаНаВышестоящего", СвободноеМесто.RefToParentPlace },
                        { "Название", контрагент.ObjectName },
                        { "СсылкаНаМаркетинг", _SOCIAL_LIFE },
                        { "СсылкаНаКорень", МестоСпонсора.RefToRoot },
                        { "НомерСтруктуры", СсылкаНаОрганизацию },
                        { "Сортировка.Позиция", СвободноеМесто.Position },
                        { "ХэшКод", ХэшНовогоМеста },
                        { "Глубина", МестоСпонсора.Deep+1 },
                        { "Оплачен", false },
                    };
                    // The new place is stored with Оплачен false and the organisation as
                    // НомерСтруктуры.
                    СвободноеМесто.Id = client.InsertObject(СвободноеМесто.RefToParentPlace, "МаркетинговоеМесто", param);

                    DataService.IncrementNumberOfOccupiedPlaces(СвободноеМесто.RefToParentPlace);

                    // Only the first place is recorded on the partner. Later places leave
                    // ЛС.АктивноеМесто1 unchanged, so it stays the anchor for that partner's own
                    // future places.
                    if (client.GetValue<uint>(СсылкаНаКонтрагента, "ЛС.АктивноеМесто1") == 0)
                    {
                        client.SetObjectValue(СсылкаНаКонтрагента, "ЛС.АктивноеМесто1", СвободноеМесто.Id);
                    }

                    // Mirrors the insert in the cache so the next batch placement sees this slot
                    // as taken.
                    if (КешДерева != null)
                    {
                        var parent = КешДерева.Where(p => p.id_object == СвободноеМесто.RefToParentPlace).SingleOrDefault();
                        parent.NumberOfOccupiedPlaces = parent.NumberOfOccupiedPlaces + 1;
                        КешДерева.Add(new MarketingPlace()
                        {
                            id_object = СвободноеМесто.Id,
                            id_parent = СвободноеМесто.RefToParentPlace,
                            RefToPartner = СсылкаНаКонтрагента,
                            Deep = МестоСпонсора.Deep + 1,
                            PlaceHashCode = ХэшНовогоМеста,
                            Sort_Position = СвободноеМесто.Position,
                            NumberOfOccupiedPlaces = 0,
                        });
                    }
                }

                return СвободноеМесто.Id;
            }
        }

        /// <summary>
        /// 2020-05-13
        /// Метод для начисления моментального вознаграждения (1 уровень).
        /// </summary>
        /// <param name="Контрагент">Контрагент.</param>
        /// <param name="СсылкаНаОрганизацию">Ссылка на текущю организацию.</param>
        /// <param name="СсылкаНаМесто">Ссылка на созданное место в ЛС текущего покупателя.</param>
        private void НачислитьМоментальныйБонусЛС(Individual Контрагент, uint СсылкаНаОрганизацию, uint СсылкаНаМесто)
        {
            // Hash parts are five characters long. For example, a 30-character partner hash gives
            // 6 − 3 − 1 = 2, which is passed as the third argument to GetClients.
            int ЧислоЧастейХэшаТекущегоКонтрагента = Контрагент.hash.Length / 5 - _КОМПАНИЯ_ХЕШ.Length / 5 - 1;

            var КешЛС = DataService.GetClients(_КОМПАНИЯ, 1, ЧислоЧастейХэшаТекущегоКонтрагента);
            var Спонсор = Контрагент;
            var Уровень = 0;
            // Climbs the partner tree through id_parent, not the place tree, paying up to 12
            // levels from ПроцентМоментальногоБонуса on the 500 entry fee.
            while (Спонсор is object && Уровень < 12)
            {
                Спонсор = КешЛС.FirstOrDefault(x => x.id_object == Спонсор.id_parent);
                // A missing or expired activity date skips the sponsor without using up a level.
                // When the chain ends, Спонсор is null and the loop condition stops the walk.
                if (Спонсор?.LsActiveTill is null || Спонсор?.LsActiveTill < DateTime.Now)
                {
                    continue;
                }

                НачислитьВознаграждение(Спонсор.id_object,
                    СсылкаНаОрганизацию,
                    СсылкаНаМесто,
                    ПервоначальныйВзносЛС * ПроцентМоментальногоБонуса[Уровень],
                    "Моментальный бонус",
                    string.Format(MessagesDictionary.MomentBonusLS[Спонсор.LanguageCode], Уровень + 1, Контрагент.id_object));
                // The level counts only sponsors who were paid.
                Уровень++;
            }
        }

        /// <summary>
        /// 2020-05-13
        /// Метод для начисления вознаграждения по партнерскому бонусу до 12 уровня и
        /// персонального бонуса (только для ручного размещения).
        /// </summary>
        /// <param name="СсылкаНаМесто">Ссылка на созданное место в ЛС текущего покупателя.</param>
        private void НачислитьПартнерскийБонусЛС(uint СсылкаНаМесто, uint СсылкаНаОрганизацию)
        {
            // Pays a flat 4 to each of up to 12 ancestors of the place in the ЛС tree whose ЛС
            // activity date has not passed. Each payment also triggers the curator bonus up the
            // partner tree.
            var КешЛС = DataService.GetClients(_КОМПАНИЯ, 1);
            // Loads the whole tree under the default ЛС top; a place outside it is not found.
            var КешЛСМеста = DataService.CacheBinarySubtree<MarketingPlace>(ВерхушкиСтруктурЛС[1], 0, 0, "");

            var СпонсорМесто = КешЛСМеста.FirstOrDefault(x => x.id_object == СсылкаНаМесто);
            // The partner of the new place appears in the description of every payment.
            uint? СсылкаНаКонтрагента = СпонсорМесто.RefToPartner;

            var Уровень = 0;
            using (var client = new WebDataClient())
            {
                while (СпонсорМесто is object && Уровень < 12)
                {
                    // The first step moves to the parent, so the place's own partner never
                    // receives this bonus.
                    СпонсорМесто = КешЛСМеста.FirstOrDefault(x => x.id_object == СпонсорМесто.id_parent);
                    var СсылкаНаКонтрагентаСпонсора = СпонсорМесто?.RefToPartner;
                    if (СсылкаНаКонтрагентаСпонсора is object)
                    {
                        var ЛСАктивностьДата = client.GetValue<DateTime?>(СсылкаНаКонтрагентаСпонсора.Value, "ЛС.Активность.Дата");
                        // The activity date is read live for each ancestor, and an ancestor with
                        // no date is not paid.
                        if (ЛСАктивностьДата is object && ЛСАктивностьДата >= DateTime.Now)
                        {
                            var Спонсор = КешЛС.FirstOrDefault(x => x.id_object == СсылкаНаКонтрагентаСпонсора.Value);
                            НачислитьВознаграждение(
                                СсылкаНаКонтрагентаСпонсора.Value,
                                СсылкаНаОрганизацию,
                                СсылкаНаМесто,
                                4M,
                                "Партнерский бонус",
                                string.Format(MessagesDictionary.PartnerBonusLS[Спонсор.LanguageCode], Уровень + 1, СсылкаНаКонтрагента)
                                );

                            // The curator bonus starts above the paid sponsor in the partner tree;
                            // on the base of 4 it pays 2, 0.4, 0.2 and 0.2 over up to four active
                            // levels.
                            НачислитьБонусПерсональныйКураторЛС(КешЛС, СсылкаНаКонтрагентаСпонсора.Value, 4M, СсылкаНаОрганизацию, СсылкаНаМесто);
                        }
                    }
                    // The level advances for every place ancestor, whether or not it was paid,
                    // unlike the instant bonus.
                    Уровень++;
                }
            }
        }

        /// <summary>
        /// 2020-05-13
        /// Метод для начисления бонус Персональный куратор (только для ручного размещения).
        /// </summary>
        /// <param name="ЛичнаяСтруктура">Ссылка на созданное место в ЛС текущего покупателя.</param>
        /// <param name="СсылкаНаКонтрагента">Ссылка на текущего покупателя.</param>
        /// <param name="Сумма">Сумма для вознаграждения.</param>
        /// <param name="СсылкаНаОрганизацию">Ссылка на текущюю организацию.</param>
        private void НачислитьБонусПерсональныйКураторЛС(IEnumerable<Individual> ЛичнаяСтруктура, uint СсылкаНаКонтрагента, decimal Сумма, uint СсылкаНаОрганизацию, uint СсылкаНаМесто)
        {
            // Starts at the given partner and moves to its parent before the first payment, so
            // that partner is never paid here.
            var Спонсор = ЛичнаяСтруктура.FirstOrDefault(x => x.id_object == СсылкаНаКонтрагента);
            var Уровень = 0;
            while (Спонсор is object && Уровень < ПроцентБонусаПерсональныйКуратор.Length)
            {
                Спонсор = ЛичнаяСтруктура.FirstOrDefault(x => x.id_object == Спонсор.id_parent);
                // Inactive or expired sponsors are skipped without using up a level, and a null
                // sponsor ends the walk.
                if (Спонсор?.LsActiveTill is null || Спонсор?.LsActiveTill < DateTime.Now)
                {
                    continue;
                }

                НачислитьВознаграждение(Спонсор.id_object,
                    СсылкаНаОрганизацию,
                    СсылкаНаМесто,
                    Сумма * ПроцентБонусаПерсональныйКуратор[Уровень],
                    "Бонус Персональный куратор",
                    string.Format(MessagesDictionary.PersonalCuratorLS[Спонсор.LanguageCode], Уровень + 1, СсылкаНаКонтрагента)
                    );
                Уровень++;
            }
        }

        #endregion

        /// <summary>
        /// 2020-05-13
        /// Метод для автоматических ежемесячных проводок, каждого активного члена соц жизни.
        /// </summary>
        public void ОплатитьЕжемесячныеВзносыЛС(DateTime ДатаОплаты, string user)
        {
            // Truncating to the date makes an activity date anywhere on the payment day count as
            // due.
            ДатаОплаты = ДатаОплаты.Date;
            using (var client = new WebDataClient())
            {
                // Selects partners who have a first ЛС place, whose activity date has passed, and
                // whose internal balance covers one monthly fee.
                var q = new QueryItem();
                q.AddType("Контрагент", Level.ВПроведенномДокументе);
                q.AddProperty("id_object", "ЛС.АктивноеМесто1", "ЛС.Активность.Дата", "СсылкаНаОрганизацию");
                q.AddConditionItem(Union.Первое, "ЛС.АктивноеМесто1", Operator.Больше, 0);
                q.AddConditionItem(Union.И, "ЛС.Активность.Дата", Operator.МеньшеИлиРавно, ДатаОплаты);
                // Partners with too little balance are simply not selected, so they are not
                // charged and are not extended.
                q.AddConditionItem(Union.И, DefaultAccount, Operator.БольшеИлиРавно, ЕжемесячныйВзносЛС);

                // The search and all postings run under lockObject, so no other locked debit
                // changes a selected balance in between.
                lock (lockObject)
                {
                    var qr = client.Search(q);
                    foreach (var выборка in qr.ResultItems())
                    {
                        var ref_org = выборка.Value<uint?>("СсылкаНаОрганизацию") ?? _КОМПАНИЯ;
                        // The payment is recorded against the partner's first place as document;
                        // the debit that follows links to it.
                        var refPayment = client.AddPayment(TransferDirection.Приход,
                                               ref_org,
                                               выборка.ValueOf<uint>("id_object"),
                                               выборка.ValueOf<uint>("ЛС.АктивноеМесто1"),
                                               "Ежемесячный взнос",
                                               DateTime.Now,
                                               (double)ЕжемесячныйВзносЛС,
                                               PaymentMethod.ВнутреннийСчет,
                                               RateOfNDS.БезНДС,
                                               "Оплата ежемесячного взноса по Партнерской программе",
                                               user);

                        DataService.AddInnerTransfer(ref_org, DefaultAccount,
                           TransferDirection.Расход,
                           выборка.ValueOf<uint>("id_object"),
                           выборка.ValueOf<uint>("ЛС.АктивноеМесто1"),
                           refPayment,
                           "Ежемесячный взнос",
                           DateTime.Now,
                           ЕжемесячныйВзносЛС,
                           PaymentMethod.ВнутреннийСчет,
                           "Оплата ежемесячного взноса по Партнерской программе",
                           paymentUser: user);

                        // Adds one month to the stored date per run. A partner several months
                        // overdue stays selected on later runs until the date passes the payment
                        // day.
                        ПродлитьПрограммуЛС(выборка.ValueOf<uint>("id_object"), 1);
                        // Every monthly fee pays one partner bonus round up the ЛС tree, under the
                        // partner's organisation.
                        НачислитьПартнерскийБонусЛС(выборка.ValueOf<uint>("ЛС.АктивноеМесто1"), ref_org);
                    }
                }
            }
        }

        /// <summary>
        /// Автоматическое начисление баллов активности пригласившим за вступление приглашенных.
        /// </summary>
        /// <param name="ДатаНачала">Период с 00:00:00</param>
        /// <param name="ДатаОкончания">Период без учета времени</param>
        private void НачислитьАктивностьЛС(DateTime ДатаНачала, DateTime ДатаОкончания)
        {
            // Credits 5 qualification points to the parent partner of every ПП place created in
            // the inclusive date range and not yet marked paid. Places are not marked here, so the
            // same range credits again on a repeat run.
            ДатаНачала = ДатаНачала.Date;
            ДатаОкончания = ДатаОкончания.Date;
            var Структура = DataService.CacheBinarySubtree<MarketingPlace>(_КореньПП);

            var ВсеВступлению = Структура.Where(p =>
                p.CreateDate.Date >= ДатаНачала &&
                p.CreateDate.Date <= ДатаОкончания &&
                p.IsPaid != true).ToList();

            foreach (var место in ВсеВступлению)
            {
                // A null parent partner compares as false, and _КОМПАНИЯ is excluded.
                if (место.RefToParentPartner > 0 && место.RefToParentPartner != _КОМПАНИЯ)
                {
                    НачислитьБаллыКвалификации(место.RefToParentPartner.Value, место.id_object, 5,
                        $"Баллы активности за вступление приглашенного в программу Социальная жизнь, ID {место.RefToParentPartner:N0}");
                }
            }
        }

        /// <summary>
        /// Начисление пассивного дохода вышестоящим до 12 уровня за каждое вступление
        /// и дохода их спонсорам в размере 0,5 от начисленного.
        /// </summary>
        private void НачислитьПассивныйДоходЛС(DateTime ДатаНачала, DateTime ДатаОкончания)
        {
            // Pays 1 to each of up to 12 ancestors of every new unpaid place in the tree at
            // _SOCIAL_LIFE, as long as the place's root is a legal entity's first place. Each
            // rewarded partner's sponsor then receives half of what that partner earned in this
            // run.
            ДатаНачала = ДатаНачала.Date;
            ДатаОкончания = ДатаОкончания.Date;
            var Структура = DataService.CacheBinarySubtree<MarketingPlace>(_SOCIAL_LIFE);

            var ВсеВступлению = Структура.Where(p =>
                p.CreateDate.Date >= ДатаНачала &&
                p.CreateDate.Date <= ДатаОкончания &&
                p.IsPaid != true).ToList();

            var Результат = new Dictionary<uint, decimal>();
            using (var client = new WebDataClient())
            {
                var q = new QueryItem("ЮридическоеЛицо", new string[] { "id_object", "ЛС.АктивноеМесто1" });
                // Maps a legal entity's first place to the entity id. Keys must be unique, so two
                // entities with the same place value make ToDictionary throw and the run fails.
                var ЮЛ = client.Search(q).ResultItems().ToDictionary(p => p.ValueOf<uint>("ЛС.АктивноеМесто1"), p => p.ValueOf<uint>("id_object"));

                foreach (var Вступивший in ВсеВступлению)
                {
                    // Only joiners whose root belongs to a legal entity are paid; that entity
                    // becomes the paying organisation.
                    if (Вступивший.RefToRoot is object && ЮЛ.ContainsKey(Вступивший.RefToRoot.Value))
                    {
                        var МестоСпонсора = Структура.FirstOrDefault(x => x.id_object == Вступивший.id_parent);
                        var Уровень = 0;

                        // The walk also stops at the first ancestor without a partner, even before
                        // 12 levels.
                        while (МестоСпонсора is object && Уровень < 12 && МестоСпонсора.RefToPartner > 0)
                        {
                            var КонтрагентСпонсор = МестоСпонсора.RefToPartner.Value;
                            var Юр = ЮЛ[Вступивший.RefToRoot.Value];

                            НачислитьВознаграждение(КонтрагентСпонсор, Юр, Вступивший.id_object, 1,
                                "Пассивный доход", $"Пассивный доход по программе Социальная жизнь, уровень {Уровень + 1}");
                            // Marking the joiner paid excludes it from the next run of this
                            // method.
                            client.SetObjectValue(Вступивший.id_object, "Оплачен", true);

                            // Tallies what each ancestor partner earned in this run for the
                            // sponsor payout below.
                            if (Результат.ContainsKey(МестоСпонсора.RefToPartner.Value))
                            {
                                Результат[МестоСпонсора.RefToPartner.Value] += 1;
                            }
                            else
                            {
                                Результат.Add(МестоСпонсора.RefToPartner.Value, 1);
                            }

                            МестоСпонсора = Структура.FirstOrDefault(x => x.id_object == МестоСпонсора.id_parent);
                            Уровень++;
                        }
                    }
                }

                foreach (var res in Результат)
                {
                    var инфо = client.GetValues(res.Key, "СсылкаНаСпонсора", "СсылкаНаОрганизацию");
                    var Спонсор = инфо.ValueOf<uint>("СсылкаНаСпонсора");
                    var Организация = инфо.ValueOf<uint>("СсылкаНаОрганизацию");
                    // For example, a partner credited 6 times gives the sponsor 3. A sponsor
                    // reference of 0 is ignored by НачислитьВознаграждение.
                    НачислитьВознаграждение(Спонсор, Организация, res.Key, res.Value * 0.5M, "Доход с пассивного дохода",
                        $"Вознаграждение за пассивный доход приглашённого, ID {res.Key:N0}");
                }
            }
        }

        #endregion

        #region Methods for accounting and transactions

        /// <summary>
        /// Пересчитывает остатки на счетах для контрагентов.
        /// Вычисляет суммы прихода и расхода проведенных переводов.
        /// Устанавливает текущие остатки на каждую дату платежей.
        /// </summary>
        /// <param name="ЛичнаяСтруктура">Персонал.</param>
        /// <param name="Переводы">Переводы.</param>
        /// <param name="user">Пользователь.</param>
        public void ИсправитьОстаткиНаСчетах(IEnumerable<Individual> ЛичнаяСтруктура, IEnumerable<InnerTransfer> Переводы, string user)
        {
            // For each person, the transfers are ordered by date and then id. A balance is carried
            // forward from the first transfer on or after a fixed start point, and every stored
            // running balance that disagrees is rewritten. A person with no transfers and a
            // positive balance is set to 0.
            using (var client = new WebDataClient())
            {
                foreach (var сотрудник in ЛичнаяСтруктура)
                {
                    var СсылкаНаКонтрагента = сотрудник.id_object;
                    // Ordering by id breaks ties between transfers on the same date, which keeps
                    // the recomputation repeatable.
                    var переводы_сотрудника = Переводы.Where(p => p.RefToUser == СсылкаНаКонтрагента).OrderBy(p => p.PaymentDate).ThenBy(p => p.id_object);
                    if (переводы_сотрудника.Count() == 0)
                    {
                        if (сотрудник.Ballance_InnerAccount > 0)
                        {
                            client.SetObjectValue(СсылкаНаКонтрагента, DefaultAccount, 0);
                            DataService.Log($"Обнуляем балланс {СсылкаНаКонтрагента} {сотрудник.Login}", "", user);
                        }
                    }
                    else
                    {
                        var НачалоПериода = new DateTime(2020, 3, 1);
                        // The start moves back to the last transfer before the fixed point, so the
                        // carried balance starts from a recorded value.
                        var последняя_дата = переводы_сотрудника.Where(p => p.PaymentDate < НачалоПериода).LastOrDefault()?.PaymentDate;
                        if (последняя_дата.HasValue)
                        {
                            НачалоПериода = последняя_дата.Value;
                        }
                        decimal? БалансПосленейЗаписи = null;
                        decimal БалансКоторыйДолженБыл = decimal.Zero;
                        var sb = new StringBuilder();
                        foreach (var перевод in переводы_сотрудника.Where(p => p.PaymentDate >= НачалоПериода))
                        {
                            // Transfers without a stored balance are logged and skipped; their
                            // amounts take no part in the running balance.
                            if (перевод.AccountBalance == null)
                            {
                                sb.AppendLine($"Ошибка {перевод.id_object}, {перевод.PaymentDate}, {перевод.DebetSum}, {перевод.CreditSum}, {БалансПосленейЗаписи}");
                                DataService.Log($"Ошибка {перевод.id_object}, {перевод.PaymentDate}, {перевод.DebetSum}, {перевод.CreditSum}, {БалансПосленейЗаписи}", "", user);
                                continue;
                            }

                            БалансКоторыйДолженБыл = перевод.AccountBalance.Value;

                            // The first usable transfer's stored balance is taken as the starting
                            // value and is not checked.
                            if (БалансПосленейЗаписи == null)
                            {
                                БалансПосленейЗаписи = перевод.AccountBalance.Value;
                                continue;
                            }

                            // Each step adds the debit and subtracts the credit. For example, 100
                            // + 50 − 20 = 130; a stored 120 would be rewritten to 130.
                            БалансПосленейЗаписи = перевод.DebetSum.GetValueOrDefault() + БалансПосленейЗаписи - перевод.CreditSum.GetValueOrDefault();

                            if (БалансКоторыйДолженБыл != БалансПосленейЗаписи.GetValueOrDefault())
                            {
                                client.SetObjectValue(перевод.id_object, "СуммаОстатокНаСчете", БалансПосленейЗаписи);
                                sb.AppendLine($"{перевод.id_object}, {перевод.DebetSum}, {перевод.CreditSum}, {БалансКоторыйДолженБыл} != {БалансПосленейЗаписи}");
                            }
                        }

                        // The partner's own balance is rewritten only when it differs from the
                        // final recomputed value.
                        if (БалансПосленейЗаписи != null && БалансПосленейЗаписи != сотрудник.Ballance_InnerAccount)
                        {
                            client.SetObjectValue(СсылкаНаКонтрагента, DefaultAccount, БалансПосленейЗаписи);
                            DataService.Log($"Обновляем балланс {сотрудник.Login} {СсылкаНаКонтрагента}: {БалансКоторыйДолженБыл} != {БалансПосленейЗаписи} != {сотрудник.Ballance_InnerAccount}", sb.ToString(), user);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 2020-03-20
        /// Обновляет остатки по внутренним счетам для всех.
        /// </summary>
        /// <param name="СсылкаНаОрганизацию">Ссылка на юр.лицо. При каждом вызове должно обрабатываться только по одному юр.лицу. Было по CompanyID для ("ЮридическоеЛицо")</param>
        /// <param name="user">Текущий пользователь</param>
        public void ПроцессПересчетаОстатков(uint СсылкаНаОрганизацию, string user)
        {
            // Errors end the process record with the stack trace and are not rethrown. GetClients
            // and GetInnerTransfers load all data before the repair starts.
            var processId = DataService.StartProcess($"Пересчет остатков {DateTime.Today:d}", user);
            try
            {
                var ЛичнаяСтруктура = DataService.GetClients(_КОМПАНИЯ, 0);
                var Переводы = DataService.GetInnerTransfers(DefaultAccount);
                ИсправитьОстаткиНаСчетах(ЛичнаяСтруктура, Переводы, user);
                DataService.FinishProcess(processId, "", false);
            }
            catch (Exception ex)
            {
                DataService.FinishProcess(processId, ex.StackTrace, true);
            }
        }

        /// <summary>
        /// Two passes. The first rebuilds the income, expense and running-balance columns of paid
        /// transfers per account and partner. The second writes the final running totals onto
        /// partners for every account listed in the Внутренние счета directory. Returns how many
        /// objects were changed. An argument of 0 processes everyone.
        /// </summary>
        public int UpdateBalances(decimal СсылкаНаКонтрагента = 0)
        {
            lock (lockObject)
            {
                int balChange = 0;
                int plBalChange = 0;

                Dictionary<string, Dictionary<uint, decimal>> balances = new Dictionary<string, Dictionary<uint, decimal>>();

                // The client is built from the server, domain and login settings in the
                // application configuration, rather than with the default constructor.
                using (var client = new WebDataClient(ConfigurationManager.AppSettings["server"], ConfigurationManager.AppSettings["domain"], ConfigurationManager.AppSettings["login"],
                            ConfigurationManager.AppSettings["password"]))
                {

                    var q = new QueryItem("ВнутреннийПеревод", Level.ВПроведенномДокументе, new string[] { "СуммаПлатежа", "СуммаПриход", "СуммаРасход", "СуммаОстатокНаСчете", "ДатаСоздания", "НазваниеСчета", "СсылкаНаКонтрагента", "ДатаПлатежа", "НаправлениеПлатежа", "НазваниеСчета" });
                    q.AddConditionItem(Union.Первое, "СтатусПлатежа", Operator.Равно, "Оплачен");
                    if (СсылкаНаКонтрагента > 0)
                    {
                        q.AddConditionItem(Union.И, "СсылкаНаКонтрагента", Operator.Равно, СсылкаНаКонтрагента);
                    }

                    // Payment date, then creation date, then id fixes the order in which running
                    // balances accumulate.
                    q.AddOrder("ДатаПлатежа", Direction.asc);
                    q.AddOrder("ДатаСоздания", Direction.asc);
                    q.AddOrder("id_object", Direction.asc);


                    // Running totals are kept separately per account name, and within each account
                    // per partner.
                    var gr = client.Search(q).ResultItems().GroupBy(x => x.Value<string>("НазваниеСчета"));
                    foreach (var b in gr)
                    {
                        Dictionary<uint, decimal> look = new Dictionary<uint, decimal>();
                        balances.Add(b.Key, look);
                        foreach (var a in b)
                        {
                            var cli = a.Value<uint>("СсылкаНаКонтрагента");
                            if (!look.ContainsKey(cli))
                            {
                                look.Add(cli, 0);
                            }

                            decimal приход = a.Value<decimal?>("СуммаПриход") ?? 0;
                            decimal расход = a.Value<decimal?>("СуммаРасход") ?? 0;
                            decimal платеж = a.Value<decimal?>("СуммаПлатежа") ?? 0;

                            var direction = a.Value<string>("НаправлениеПлатежа");
                            decimal остаток = a.Value<decimal?>("СуммаОстатокНаСчете") ?? 0;

                            var param = new Dictionary<string, object>();
                            // Normalises the columns to the direction: income keeps Приход =
                            // payment with Расход cleared, and expense does the opposite.
                            if (direction == "Приход" && платеж != приход) param.Add("СуммаПриход", платеж);
                            if (direction == "Приход" && расход != 0) param.Add("СуммаРасход", null);

                            if (direction == "Расход" && платеж != расход) param.Add("СуммаРасход", платеж);
                            if(direction == "Расход" && приход !=0) param.Add("СуммаПриход", null);

                            // The running balance uses the columns as normalised above. For
                            // example, a total of 100 with an income of 50 whose Приход is empty
                            // gives 150.
                            if (direction == "Приход") { приход = платеж; расход = 0; }
                            if (direction == "Расход") { расход = платеж; приход = 0; }
                            var balance = look[cli] + приход - расход;
                            if (balance != остаток)
                            {
                                param.Add("СуммаОстатокНаСчете", balance);
                            }

                            // Each transfer is written once, with all of its corrections together,
                            // and counted once.
                            if (param.Count > 0)
                            {
                                balChange++;
                                client.SetObjectValues(a.Value<uint>("id_object"), param);
                            }
                            look[cli] = balance;
                        }
                    }

                    // The account names to reconcile come from directory entries, so a new account
                    // needs only a directory entry.
                    q = new QueryItem();
                    q.AddType("ЭлементСправочника");
                    q.AddProperty("Значение");
                    q.AddConditionItem(Union.Первое, "СсылкаНаСправочник/Название", Operator.Равно, "Внутренние счета");
                    List<string> accs = new List<string>();
                    var ls = client.Search(q).ResultItems();
                    foreach (var v in ls)
                    {
                        accs.Add(v.Value<string>("Значение"));
                    }



                    q = new QueryItem();
                    q.AddType("Контрагент", Level.ВПроведенномДокументе);
                    foreach (var a in accs)
                    {
                        q.AddProperty(a);
                    }

                    if (СсылкаНаКонтрагента > 0)
                    {
                        q.AddConditionItem(Union.Первое, "id_object", Operator.Равно, СсылкаНаКонтрагента);
                    }

                    ls = client.Search(q).ResultItems();
                    foreach (var a in ls)
                    {
                        var cli = a.Value<uint>("id_object");
                        Dictionary<string, object> param = new Dictionary<string, object>();

                        foreach (var acc in accs)
                        {
                            var look = new Dictionary<uint, decimal>();
                            // An account with no transfers at all gives an empty lookup, so every
                            // partner's non-null value for it is set to 0.
                            if (balances.ContainsKey(acc)) look = balances[acc];
                            var db = a.Value<decimal?>(acc);
                            if (look.ContainsKey(cli))
                            {
                                // A null stored value counts as 0 when compared with the running
                                // total.
                                if (db.GetValueOrDefault() != look[cli]) param.Add(acc, look[cli]);
                            }
                            else
                            {
                                // A partner without transfers in this account is reset to 0
                                // whenever the value is non-null, even when it is already 0.
                                if (db.HasValue) param.Add(acc, 0M);
                            }
                        }

                        if (param.Count > 0)
                        {
                            plBalChange++;
                            client.SetObjectValues(cli, param);
                        }
                    }
                }

                return balChange + plBalChange;
            }
        }

        private void ПроверитьБаллансы(string accountName, string user)
        {
            var таблица_переводов = DataService.GetInnerTransfers(accountName);

            var данных_контрагентов = DataService.GetClients(_КОМПАНИЯ, 0);

            var sb = new StringBuilder();

            foreach (var контрагент in данных_контрагентов)
            {
                var остаток_прихода = таблица_переводов.Where(p => p.RefToUser == контрагент.id_object && p.PaymentDirection == "Приход").Sum(p => p.PaymentSum ?? 0);
                var остаток_расхода = таблица_переводов.Where(p => p.RefToUser == контрагент.id_object && p.PaymentDirection == "Расход").Sum(p => p.PaymentSum ?? 0);
                var остаток_конечный = остаток_прихода - остаток_расхода;

                if ((контрагент.Ballance_InnerAccount ?? 0) != остаток_конечный)
                {
                    sb.AppendLine($"{контрагент.ObjectName}, {контрагент.Login}, {контрагент.Ballance_InnerAccount}, {остаток_конечный}");
                }
            }

            DataService.Log("Расхождения баллансов", sb.ToString(), user);
        }

        private void УдалитьПереводыПоСчету(string accountName, decimal СсылкаНаКонтрагента = 0)
        {
            using (var client = new WebDataClient())
            {
                var q = new QueryItem();
                q.Section = Sections.Все;
                q.AddType("ВнутреннийПеревод");
                q.AddConditionItem(Union.И, "НазваниеСчета", Operator.Равно, accountName);
                if (СсылкаНаКонтрагента > 0)
                {
                    q.AddConditionItem(Union.И, "СсылкаНаКонтрагента", Operator.Равно, СсылкаНаКонтрагента);
                }
                DataService.DeleteObjectsAsync(q);
            }
        }

        #endregion

        #region RPC процессы

        /// <summary>
        /// Метод для фонового выполнения начисления вознаграждений по Соц жизни.
        /// </summary>
        /// <param name="Год">Год.</param>
        /// <param name="Месяц">Месяц.</param>
        public void ПроцессНачисленияВознагражденийЛС(int Год, int Месяц, string user)
        {
            // Runs the activity and passive-income accruals for one calendar month and records the
            // outcome as a process. Errors end the process with the stack trace and are not
            // rethrown.
            var processId = DataService.StartProcess($"Начисление вознаграждений ЛС {DateTime.Today:d}", user);
            try
            {

                var ДатаНачала = new DateTime(Год, Месяц, 1);
                // The last day of the month, because both accruals compare dates inclusively.
                var ДатаОкончания = ДатаНачала.AddMonths(1).AddDays(-1);

                НачислитьАктивностьЛС(ДатаНачала, ДатаОкончания);
                НачислитьПассивныйДоходЛС(ДатаНачала, ДатаОкончания);

                DataService.FinishProcess(processId, "", false);
            }
            catch (Exception ex)
            {
                DataService.FinishProcess(processId, ex.StackTrace, true);
            }
        }

        /// <summary>
        /// Метод для фонового выполнения начисления вознаграждений по Потребительской корзине.
        /// </summary>
        /// <param name="Год">Год.</param>
        /// <param name="Месяц">Месяц.</param>
        public void ПроцессНачисленияВознагражденийПП(int Год, int Месяц, bool ТолькоСтатистика, string user)
        {
            // Errors end the process with the stack trace and are not rethrown.
            var processId = DataService.StartProcess($"Начисление вознаграждений ПП {DateTime.Today:d}", user);
            try
            {
                НачислитьВознагражденияПП(Год, Месяц, ТолькоСтатистика, user);
                DataService.FinishProcess(processId, "", false);
            }
            catch (Exception ex)
            {
                DataService.FinishProcess(processId, ex.StackTrace, true);
            }
        }

        /// <summary>
        /// Метод для фонового выполнения процесса проверки поступлений к оплате по ЛС.
        /// </summary>
        /// <param name="ДатаОплаты">На какую дату проверить оплаты.</param>
        public void ПроцессОплатыЕжемесячныхВзносовЛС(DateTime ДатаОплаты, string user)
        {
            // Failures record both the message and the stack trace.
            var processId = DataService.StartProcess($"Оплата ежемесячных взносов ЛС по {ДатаОплаты.Date:d} ({DateTime.Today:d})", user);
            try
            {

                ОплатитьЕжемесячныеВзносыЛС(ДатаОплаты, user);
                DataService.FinishProcess(processId, "", false);
            }
            catch (Exception ex)
            {
                DataService.FinishProcess(processId, ex.Message + "\n\n" + ex.StackTrace, true);
            }
        }

        /// <summary>
        /// Метод для фонового создания счетов на оплату по Потребительской корзине.
        /// </summary>
        /// <param name="Год">Год.</param>
        /// <param name="Месяц">Месяц.</param>
        public void ПроцессСозданияСчетовНаОплату(int Год, int Месяц, string user)
        {
            // Failures record both the message and the stack trace and are not rethrown.
            var processId = DataService.StartProcess($"Создание счетов на оплату {DateTime.Today:d}", user);
            try
            {
                СоздатьСчетаНаОплату(Год, Месяц);
                DataService.FinishProcess(processId, "", false);
            }
            catch (Exception ex)
            {
                DataService.FinishProcess(processId, ex.Message + "\n\n" + ex.StackTrace, true);
            }
        }

        #endregion

        private void ВосстановитьСтруктуруПП()
        {
            //Удаляем квалификации
            УдалитьПереводыПоСчету("Остаток.Квалификация");
            UpdateBalances();

            //Загружаем контрагентов
            var контрагенты = DataService.GetClients(_КОМПАНИЯ, 0);

            //Загружаем активные места
            var активныеМеста = DataService.GetPlaces<MarketingPlacePP>(_ПП).Select(p => p.id_object).ToArray();
            using (var client = new WebDataClient())
            {
                foreach (var контрагент in контрагенты.OrderBy(p => p.CreateDate))
                {
                    if (контрагент.RefToPlacePP > 0)
                    {
                        if (!активныеМеста.Contains(контрагент.RefToPlacePP.Value))
                        {
                            //Если контрагент есть, а места уже нет - отвязать контрагента от несуществующего места
                            client.SetObjectValue(контрагент.id_object, "ПП.СсылкаНаМесто", null);
                        }
                        else
                        {
                            //Если и место и контрагент есть, устанавливаем место в неактивное
                            client.SetObjectValue(контрагент.RefToPlacePP.Value, "Промо", true);
                        }
                    }
                }

                //Пересчитываем статистику по ЗанятоМест
                ПересчитатьПараметрыДерева(_КореньПП);

                //Начисляем стартовые квалификации
                foreach (var контрагент in контрагенты.OrderBy(p => p.CreateDate))
                {
                    if (контрагент.ActiveDate.HasValue)
                    {
                        var сумма = контрагент.id_object % 2 == 0 ? 100M : 400M;
                        client.SetObjectValue(контрагент.id_object,
                            DefaultAccount,
                            контрагент.Ballance_InnerAccount + сумма);

                        ОформитьОплаченныйЗаказПоПромокоду(51714,
                                        "STARTPROMO",
                                        контрагент.PromoCode,
                                        сумма,
                                        0,
                                        DateTime.Now,
                                        false,
                                        0,
                                        "test");
                    }
                }
            }


        }

        #region Debug methods

        public void ОбновитьДанные(uint СсылкаНаОрганизацию, string user)
        {
            DataService.ClearLog();
            DataService.StartProcess($"Обновление данных {DateTime.Today:d}", user);
        }

        public void Test()
        {
        }

        #endregion

        #region Common Helpers

        /// <summary>
        /// Picks the shallowest place that can still take a child, breaking ties by the lowest
        /// ХэшКод. This fills the tree level by level from left to right, and a tree root or the ПП
        /// root qualifies only while it has no child. Position is the parent's current occupied
        /// count; for example, a parent with one child gives position 1.
        /// </summary>
        private FreePlace? FindFreeBinaryPlace(IList<MarketingPlace> КешДерева, int КоличествоПотомков = 2)
        {
            //Поиск по структуре места с незанятыми позициями, возвращает структуру свободного места
            var РезультатПоиска = КешДерева
            .Where(p => p.id_object == p.RefToRoot || p.id_object == _КореньПП ? p.NumberOfOccupiedPlaces.GetValueOrDefault() == 0 : p.NumberOfOccupiedPlaces.GetValueOrDefault() < КоличествоПотомков)
                .OrderBy(p => p.Deep)
                .ThenBy(p => p.PlaceHashCode)
                .FirstOrDefault();

            // The guard throws if the selected place is already full.
            if (РезультатПоиска is object)
            {
                if (РезультатПоиска.NumberOfOccupiedPlaces.GetValueOrDefault() >= КоличествоПотомков)
                    throw new Exception("Ошибка! Неверное расположение нового места!");

                var result = default(FreePlace);
                result.Position = РезультатПоиска.NumberOfOccupiedPlaces.GetValueOrDefault();
                result.RefToParentPlace = РезультатПоиска.id_object;
                result.RefToParentPartner = РезультатПоиска.RefToPartner.GetValueOrDefault();
                return result;
            }
            //Мест больше не осталось
            return null;
        }

        /// <summary>
        /// Credits a partner's DefaultAccount through the client and returns the transfer id. It
        /// returns 0 and posts nothing for a zero partner, a non-positive amount or _КОМПАНИЯ.
        /// </summary>
        private uint НачислитьВознаграждение(uint СсылкаНаКонтрагента, uint СсылкаНаОрганизацию, uint СсылкаНаДокумент,
            decimal СуммаПлатежа, string Статья, string НазначениеПлатежа, string НазваниеСчета = DefaultAccount, uint? СсылкаНаОрганизациюИсточник = null)
        {
            if (СсылкаНаКонтрагента <= 0 || СуммаПлатежа <= decimal.Zero || СсылкаНаКонтрагента == _КОМПАНИЯ)
            {
                return 0;
            }

            uint recordId;
            using (var client = new WebDataClient())
            {
                // The posting is made as an income under the given organisation, linked to the
                // document, with no parent transfer.
                recordId = client.AddInnerTransfer(DefaultAccount,
                    TransferDirection.Приход,
                    СсылкаНаОрганизацию,
                    СсылкаНаКонтрагента,
                    СсылкаНаДокумент,
                    0,
                    Статья,
                    DateTime.Now,
                    Convert.ToDouble(СуммаПлатежа),
                    PaymentMethod.ВнутреннийСчет,
                    НазначениеПлатежа,
                    paymentUser: _ПОЛЬЗОВАТЕЛЬ);

                // The source organisation is set after the insert, and only when it is greater
                // than 0. СоздатьСчетаНаОплату nets transfers by this value.
                if (СсылкаНаОрганизациюИсточник.HasValue && СсылкаНаОрганизациюИсточник > 0)
                {
                    client.SetObjectValue(recordId, "СсылкаНаОрганизациюИсточник", СсылкаНаОрганизациюИсточник);
                }
            }
            return recordId;
        }

        //Квалификация
        private void СписатьБаллыКвалификации(uint СсылкаНаКонтрагента, uint СсылкаНаОрганизацию, uint СсылкаНаДокумент, decimal Сумма)
        {
            // Debits qualification points under the given organisation; zero partners,
            // non-positive amounts and _КОМПАНИЯ are ignored.
            if (СсылкаНаКонтрагента > 0 && Сумма > decimal.Zero && СсылкаНаКонтрагента != _КОМПАНИЯ)
            {
                var lang = DataService.GetPartnerLanguageCode(СсылкаНаКонтрагента);
                DataService.AddInnerTransfer(
                    СсылкаНаОрганизацию,
                    "Остаток.Квалификация",
                    TransferDirection.Расход,
                    СсылкаНаКонтрагента,
                    СсылкаНаДокумент,
                    0,
                    "Ежемесячная активность",
                    DateTime.Now,
                    Сумма,
                    PaymentMethod.ВнутреннийСчет,
                    MessagesDictionary.PointsRedeemForActivity[lang],
                    paymentUser: _ПОЛЬЗОВАТЕЛЬ
                    );
            }
        }

        //Квалификация
        private void НачислитьБаллыКвалификации(uint СсылкаНаКонтрагента, uint СсылкаНаДокумент, decimal Сумма, string Назначение)
        {
            // Credits qualification points, always under _КОМПАНИЯ whatever the partner's
            // organisation; the same inputs are ignored as in the write-off.
            if (СсылкаНаКонтрагента > 0 && Сумма > decimal.Zero && СсылкаНаКонтрагента != _КОМПАНИЯ)
            {
                DataService.AddInnerTransfer(
                    _КОМПАНИЯ,
                    "Остаток.Квалификация",
                    TransferDirection.Приход,
                    СсылкаНаКонтрагента,
                    СсылкаНаДокумент,
                    0,
                    "Ежемесячная активность",
                    DateTime.Now,
                    Сумма,
                    PaymentMethod.ВнутреннийСчет,
                    Назначение,
                    paymentUser: _ПОЛЬЗОВАТЕЛЬ
                    );
            }
        }

        #endregion

        #region Редактирование структуры

        /// <summary>
        /// Moves a place, together with its subtree, under another place of the same marketing
        /// program. It rejects cycles and full sponsors, recomputes the sponsor's subtree, and
        /// lowers the old parent's occupied count.
        /// </summary>
        public void ИзменитьСпонсораМеста(uint СсылкаНаМесто, uint СсылкаНаСпонсора)
        {
            using (var client = new WebDataClient())
            {
                var места = client.GetValues(СсылкаНаМесто, "hash", "СсылкаНаМаркетинг", "id_parent/ЗанятоМест", "id_parent");
                var спонсор = client.GetValues(СсылкаНаСпонсора, "hash", "СсылкаНаМаркетинг", "ЗанятоМест", "ХэшКод");

                if (места.ValueOf<uint>("СсылкаНаМаркетинг") != спонсор.ValueOf<uint>("СсылкаНаМаркетинг"))
                    throw new Exception("Перестановка мест между разными бинарами невозможна.");

                // The sponsor lies inside the moved subtree when its hash starts with the place's
                // hash.
                if (спонсор.ValueOf<string>("hash").StartsWith(места.ValueOf<string>("hash")))
                    throw new Exception("Расстановка под выбранного спонсора невозможна. Циклическая зависимость.");

                // A sponsor with two children cannot take another.
                if (спонсор.ValueOf<int>("ЗанятоМест") >= 2)
                    throw new Exception("Под данным спонсором нет свободных мест.");

                int position = 0;
                if (спонсор.ValueOf<int>("ЗанятоМест") == 1)
                {
                    var q = new QueryItem();
                    q.AddType("МаркетинговоеМесто", Level.ВПроведенномДокументе);
                    q.AddProperty("Сортировка.Позиция");
                    q.AddPlace(СсылкаНаСпонсора, 1, 1);
                    var qr = client.Search(q);
                    if (qr.ResultCount() != 1)
                        throw new Exception("Ошибка размещения. Требуется ручная корректировка структуры.");

                    // The moved place takes the slot its new sibling does not use: a sibling at 0
                    // puts it at 1, and any other sibling position puts it at 0.
                    position = qr.ResultItem(0).ValueOf<int>("Сортировка.Позиция") == 0 ? 1 : 0;
                }

                // The object parent is changed before the place's own fields are set.
                client.UpdateObjectParent(СсылкаНаМесто, СсылкаНаСпонсора);

                var param = new Dictionary<string, object>()
                    {
                        { "СсылкаНаВышестоящего", СсылкаНаСпонсора },
                        { "Сортировка.Позиция", position },
                        { "ХэшКод", спонсор.ValueOf<string>("ХэшКод") + position.ToString() }
                    };
                client.SetObjectValues(СсылкаНаМесто, param);

                // Recomputes codes, depths and counters for the whole sponsor subtree, which also
                // repairs the moved place's descendants.
                ПересчитатьПараметрыДерева(СсылкаНаСпонсора);

                // Uses the old parent and count read before the move, decremented and floored at
                // 0.
                var занято_у_старого_родителя = места.ValueOf<uint>("id_parent/ЗанятоМест") > 0 ? места.ValueOf<uint>("id_parent/ЗанятоМест") - 1 : 0;

                client.SetObjectValue(места.ValueOf<uint>("id_parent"), "ЗанятоМест", занято_у_старого_родителя);
            }
        }

        /// <summary>
        /// Reparents a partner in the partner tree and updates СсылкаНаСпонсора. A sponsor whose
        /// hash starts with the partner's hash is rejected as a cycle.
        /// </summary>
        public void ИзменитьПригласившего(uint СсылкаНаКонтрагента, uint СсылкаНаСпонсора)
        {
            using (var client = new WebDataClient())
            {
                var СтруктураКонтрагента = client.GetValues(СсылкаНаКонтрагента, "hash", "id_parent");

                if (client.GetValues(СсылкаНаСпонсора, "hash").ValueOf<string>("hash").StartsWith(СтруктураКонтрагента.ValueOf<string>("hash")))
                    throw new Exception("Расстановка под выбранного спонсора невозможна. Циклическая зависимость.");

                client.UpdateObjectParent(СсылкаНаКонтрагента,
                    СсылкаНаСпонсора);

                var param = new Dictionary<string, object>()
				{
					{ "СсылкаНаСпонсора", СсылкаНаСпонсора }
				};
                client.SetObjectValues(СсылкаНаКонтрагента, param);
            }
        }

        /// <summary>
        /// The query sets no type, so every object whose ТипСсылки property equals the old value is
        /// rewritten one by one.
        /// </summary>
        public void ИзменитьЗначениеСсылки(string ТипСсылки, uint СтараяСсылка, uint НоваяСсылка)
        {
            using (var client = new WebDataClient())
            {
                var q = new QueryItem();
                q.AddProperty("id_object");
                q.AddConditionItem(Union.Первое, ТипСсылки, Operator.Равно, СтараяСсылка);
                var qr = client.Search(q);

                foreach (var r in qr.ResultItems())
                {
                    client.SetObjectValue(r.Value<uint>("id_object"), ТипСсылки, НоваяСсылка);
                }
            }
        }

        /// <summary>
        /// Rebuilds ХэшКод, depth, position, occupied count and parent for every place under the
        /// given root, carries the root's own root reference down to them, and writes the
        /// occupied count of the root itself.
        /// </summary>
        private void ПересчитатьПараметрыДерева(uint КореньСтруктуры)
        {
            var структура = DataService.CacheBinarySubtree<MarketingPlace>(КореньСтруктуры);

            using (var client = new WebDataClient())
            {
                // Ordering by hash processes parents before their children, as the StartsWith
                // checks in this class assume, so each child builds on its parent's code, depth
                // and root reference already updated in memory.
                foreach (var item in структура.OrderBy(p => p.hash))
                {
                    // The occupied count is the number of children found in the loaded subtree.
                    var mesta = структура.Count(p => p.id_parent == item.id_object);

                    var parent = структура.SingleOrDefault(p => p.id_object == item.id_parent);

                    if (parent != null)
                    {
                        // Any positive position becomes 1, so positions end up as 0 or 1.
                        item.Sort_Position = item.Sort_Position > 0 ? 1 : 0;
                        item.PlaceHashCode = parent.PlaceHashCode + item.Sort_Position.ToString();
                        item.Deep = parent.Deep + 1;
                        item.RefToRoot = parent.RefToRoot;
                        var param = new Dictionary<string, object>()
					    {
						    { "ХэшКод", item.PlaceHashCode },
						    { "Глубина", item.Deep },
						    { "ЗанятоМест", mesta },
						    { "Сортировка.Позиция", item.Sort_Position },
						    { "СсылкаНаВышестоящего", item.id_parent },
						    { "СсылкаНаКорень", item.RefToRoot }
					    };
                        client.SetObjectValues(item.id_object, param);
                    }
                    else if (item.id_object == КореньСтруктуры)
                    {
                        // The root has no parent in the subtree, so only its counter is written.
                        client.SetObjectValue(item.id_object, "ЗанятоМест", mesta);
                    }
                }
            }
        }
        #endregion

        #region Вспомогательные структуры

        /// <summary>
        /// One row per order and rewarded sponsor, serialised to JSON by field name in the
        /// statistics record.
        /// </summary>
        private struct ClubBonusStat
        {
            public uint PartnerId;
            public uint OrderPartnerId;
            public uint SourcePlaceId;
            public uint TargetPlaceId;
            public uint SourceOrgId;
            public uint ShopId;
            public string Promocode;
            public decimal OrderSum;
            public decimal Percent;
            public decimal RewardsSum;
            public int Rang;
            /// <summary>
            /// The counted level below the sponsor, starting at 0; ancestors skipped for rank 0 are
            /// not counted.
            /// </summary>
            public int Level;
        }

        /// <summary>
        /// The result of FindFreeBinaryPlace. Id stays 0 until the insert in СоздатьМестоПП or
        /// СоздатьВБинареЛС fills it in.
        /// </summary>
        private struct FreePlace
        {
            public uint Id;
            /// <summary>
            /// 0 or 1, taken from the parent's occupied count at the time of the search.
            /// </summary>
            public int Position;
            public uint RefToParentPlace;
            public uint RefToParentPartner;
            public uint RefToPartner;
        }

        private struct PersonalBonusStat
        {
            public uint PartnerId;
            public uint ParentId;
            /// <summary>
            /// The partner's club rewards for the month, summed across all organisations.
            /// </summary>
            public decimal OwnRewardsSum;
            /// <summary>
            /// The number of active places whose parent partner is this partner, as counted by
            /// РассчитатьПроцентПригласившего.
            /// </summary>
            public int ActiveReferalsCount;
            public decimal RewardsPercent;
        }

        #endregion
    }
}
