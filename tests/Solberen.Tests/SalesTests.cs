/*
 * Covers selling and ordering: a direct sale at the price-list price, paying orders from the inner
 * or rewards account, creating paid or prepaid orders, and coupons. It also checks the refusals
 * for short funds, unknown methods, a product missing from the price list, and double payment.
 * Items gives one line that every order test here expects to total 50.
 */
using System;
using Solberen.Model;
using Xunit;

namespace Solberen.Tests
{
    public class SalesTests
    {
        /// <summary>
        /// 2 × 30 + 5 − 15 = 50, the amount the order tests debit.
        /// </summary>
        private static ProductItem[] Items(World w) => new[] { new ProductItem { RefToProduct = w.Product, Price = 30, Count = 2, SumMarkup = 5, SumDiscount = 15 } };

        [Fact]
        public void ОформитьПродажу_SellsAtThePriceListPriceAndDebitsTheBalance()
        {
            var w = new World();
            var partner = w.Partner(balance: 100);

            // Sells one unit, priced at 30 from the price list.
            var sale = w.Service.ОформитьПродажу(w.Warehouse, partner, w.Product, DateTime.Now, "test");

            Assert.Equal("ПродажаТовара", w.Get<string>(sale, "type"));
            Assert.Equal(30M, w.Get<decimal>(sale, "Сумма"));
            // The sale writes one stock movement for the product.
            Assert.Single(w.Find("ЭлементДвиженияТовара", ("СсылкаНаДокумент", sale), ("СсылкаНаТовар", w.Product)));
            var debit = Assert.Single(w.Find("ВнутреннийПеревод", ("СсылкаНаДоговор", sale)));
            // The debit transfer linked to the sale stores the balance after it: 100 − 30 = 70.
            Assert.Equal(70M, w.Get<decimal>(debit.Value<uint>("id_object"), "СуммаОстатокНаСчете"));
            Assert.Equal(70M, w.Get<decimal>(partner, World.Inner));
            // A sale also sets the partner's activation date.
            Assert.NotNull(w.Get<DateTime?>(partner, "Активация.Дата"));
        }

        [Fact]
        public void ОплатитьЗаказ_FromTheInnerAccount_RecordsTheSaleCommissionPlaceAndPoints()
        {
            var w = new World();
            var partner = w.Partner(balance: 100);
            w.Client.SetObjectValue(partner, "ЛС.АктивноеМесто1", 500u);
            var order = w.Data.CreateProductOrder(World.Company, partner, "Партнерский", DateTime.Now, false, "test", Items(w));
            w.Client.SetObjectValue(order, "СсылкаНаМагазин", w.Shop);
            // The reward sum of 40 later becomes the partner's qualification points.
            w.Client.SetObjectValue(order, "СуммаВознаграждения", 40M);

            w.Service.ОплатитьЗаказ(order, "Внутренний счет", w.Warehouse, DateTime.Now, "test");

            Assert.Equal("Оплачен", w.Get<string>(order, "Статус"));
            Assert.Equal(50M, w.Get<decimal>(partner, World.Inner));
            // The order's accounting operation carries the 50 paid.
            Assert.Single(w.Find("ОперацияБухгалтерскийИНалоговыйУчет", ("СсылкаНаДоговор", order), ("СуммаПлатежа", 50M)));
            // The company's agent balance becomes 2.5, equal to 5% of the 50 paid.
            Assert.Equal(2.5M, w.Get<decimal>(World.Company, "Остаток.Агентский"));
            var sale = Assert.Single(w.Find("ПродажаТовара", ("СсылкаНаЗаказ", order)));
            Assert.Single(w.Find("ЭлементДвиженияТовара", ("СсылкаНаДокумент", sale.Value<uint>("id_object")), ("Количество", 2)));
            var place = w.Get<uint>(partner, "ПП.СсылкаНаМесто");
            // Payment places the partner in ПП directly under the ПП root.
            Assert.Equal(World.RootPP, w.Get<uint>(place, "СсылкаНаВышестоящего"));
            Assert.Equal(40M, w.Get<decimal>(partner, "Остаток.Квалификация"));
        }

        [Fact]
        public void ОплатитьЗаказ_FromTheRewardsAccount_DebitsThatAccount()
        {
            var w = new World();
            var partner = w.Partner(balance: 100);
            w.Client.SetObjectValue(partner, "Остаток.Вознаграждения", 60M);
            var order = w.Data.CreateProductOrder(World.Company, partner, "Партнерский", DateTime.Now, false, "test", Items(w));

            w.Service.ОплатитьЗаказ(order, "Счет вознаграждений", 0, DateTime.Now, "test");

            // 60 − 50 = 10 comes off the rewards account, and the inner account keeps its 100.
            Assert.Equal(10M, w.Get<decimal>(partner, "Остаток.Вознаграждения"));
            Assert.Equal(100M, w.Get<decimal>(partner, World.Inner));
        }

        [Fact]
        public void ОформитьОплаченныйЗаказ_CreatesAndPaysTheOrder()
        {
            var w = new World();
            var partner = w.Partner(balance: 100);

            // No warehouse is passed, yet the sale is linked to w.Warehouse, so the service picks
            // it itself.
            var order = w.Service.ОформитьОплаченныйЗаказ(partner, DateTime.Now, "Внутренний счет", "Партнерский", Items(w), "test");

            Assert.Equal("Оплачен", w.Get<string>(order, "Статус"));
            Assert.Equal(50M, w.Get<decimal>(order, "Сумма"));
            Assert.Equal(50M, w.Get<decimal>(partner, World.Inner));
            Assert.Single(w.Find("ПродажаТовара", ("СсылкаНаЗаказ", order), ("СсылкаНаСклад", w.Warehouse)));
        }

        [Fact]
        public void ОформитьПредоплаченныйЗаказ_DebitsTheItemsAndLeavesAPrepaidOrder()
        {
            var w = new World();
            var partner = w.Partner(balance: 100);

            // A prepaid order moves the items against the order itself and debits 50 at once.
            var order = w.Service.ОформитьПредоплаченныйЗаказ(partner, DateTime.Now, "Партнерский", Items(w), "test");

            Assert.Equal("Предоплачен", w.Get<string>(order, "Статус"));
            Assert.Single(w.Find("ЭлементДвиженияТовара", ("СсылкаНаДокумент", order)));
            Assert.Equal(50M, w.Get<decimal>(partner, World.Inner));
        }

        [Fact]
        public void СоздатьИОплатитьКупон_SellsACouponThatПогаситьКупонRedeems()
        {
            var w = new World();
            var partner = w.Partner(balance: 100);

            var coupon = w.Service.СоздатьИОплатитьКупон(partner, 40, w.Shop);

            Assert.Matches("^[0-9A-Z]{16}$", coupon.Code);
            // The reported currency sum is 100 for a coupon paid at 40.
            Assert.Equal(100M, coupon.CurrencySum);
            Assert.Equal(coupon.Code, w.Get<string>(coupon.Id, "Промокод"));
            Assert.Equal(60M, w.Get<decimal>(partner, World.Inner));

            // Redeeming stores the external order id and a registration date on the coupon.
            w.Service.ПогаситьКупон(coupon.Code, "EXT-1");

            Assert.Equal("EXT-1", w.Get<string>(coupon.Id, "ВнешнийИдентификаторЗаказа"));
            Assert.NotNull(w.Get<DateTime?>(coupon.Id, "ДатаОформления"));
        }

        [Fact]
        public void NotEnoughMoney_IsRefusedAndNothingIsDebited()
        {
            var w = new World();
            // A balance of 20 is below every amount tried: 30 for the sale, 21 for the coupon, 50
            // for the order and 21 for the transfer.
            var partner = w.Partner(balance: 20);
            var receiver = w.Partner(login: "receiver");
            var order = w.Data.CreateProductOrder(World.Company, partner, "Партнерский", DateTime.Now, false, "test", Items(w));

            Assert.Equal("Недостаточно средств на счете!", Assert.Throws<Exception>(() => w.Service.ОформитьПродажу(w.Warehouse, partner, w.Product, DateTime.Now, "test")).Message);
            Assert.Equal("Недостаточно средств на счете!", Assert.Throws<Exception>(() => w.Service.СоздатьИОплатитьКупон(partner, 21, w.Shop)).Message);
            Assert.Equal("Недостаточно средств на счете!", Assert.Throws<Exception>(() => w.Service.ОплатитьЗаказ(order, "Внутренний счет", 0, DateTime.Now, "test")).Message);
            // The direct transfer refusal is matched on its own exact text.
            Assert.Equal("Недстаточно средств на счете!", Assert.Throws<Exception>(() => w.Data.AddTransfer(World.Company, partner, "receiver", World.Inner, 21, "", DateTime.Now, "test")).Message);
            Assert.Equal(20M, w.Get<decimal>(partner, World.Inner));
            // The order stays awaiting payment after the refusal.
            Assert.Equal("Ожидает оплаты", w.Get<string>(order, "Статус"));
        }

        [Fact]
        public void ОформитьПродажу_RefusesAProductMissingFromThePriceList()
        {
            var w = new World();
            var partner = w.Partner(balance: 100);
            // The product exists but has no price-list entry.
            var other = w.Insert(1, "Товар", ("Название", "Кофе"));

            Assert.Equal("Товар отсутствует в прайс-листе!", Assert.Throws<Exception>(() => w.Service.ОформитьПродажу(w.Warehouse, partner, other, DateTime.Now, "test")).Message);
        }

        [Fact]
        public void ОплатитьЗаказ_RefusesAnUnknownPaymentMethodAndASecondPayment()
        {
            var w = new World();
            var partner = w.Partner(balance: 100);
            var order = w.Data.CreateProductOrder(World.Company, partner, "Партнерский", DateTime.Now, false, "test", Items(w));

            // The unknown method is refused with no effect, the first real payment succeeds, and
            // the repeat is refused.
            Assert.Equal("Указанный способ оплаты не доступен!", Assert.Throws<Exception>(() => w.Service.ОплатитьЗаказ(order, "Бартер", 0, DateTime.Now, "test")).Message);
            w.Service.ОплатитьЗаказ(order, "Внутренний счет", 0, DateTime.Now, "test");
            Assert.Equal("Заказ уже оплачен", Assert.Throws<Exception>(() => w.Service.ОплатитьЗаказ(order, "Внутренний счет", 0, DateTime.Now, "test")).Message);
            // Only the one debit of 50 took place.
            Assert.Equal(50M, w.Get<decimal>(partner, World.Inner));
        }
    }
}
