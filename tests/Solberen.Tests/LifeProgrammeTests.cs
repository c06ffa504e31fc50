/*
 * Exercises the ЛС programme through the service exposed by World. The tests cover activating or
 * extending a partner through paid promo-code orders, paying the monthly fee by hand and in the
 * batch process, the monthly reward run, and the binary placement of new places. Each test builds
 * its own World, so no state passes between tests. Bonuses are read back as the total paid to a
 * partner under a named article.
 */
using System;
using Xunit;

namespace Solberen.Tests
{
    public class LifeProgrammeTests
    {
        [Fact]
        public void ОформитьОплаченныйЗаказПоПромокоду_ActivatingЛС_PlacesThePartnerAndPaysTheBonuses()
        {
            var w = new World();
            var inviter = w.MemberLS();
            var partner = w.Partner(inviter);

            // Passing true with zero months is the activation case. The extension test instead
            // passes false with 3 months.
            var order = w.Service.ОформитьОплаченныйЗаказПоПромокоду(w.Shop, "EXT-7", w.Get<string>(partner, "ПП.Промокод"), 600, 1500, DateTime.Now, true, 0, "test");

            Assert.Equal("Оплачен", w.Get<string>(order, "Статус"));
            Assert.Equal(100M, w.Get<decimal>(order, "СуммаВознаграждения"));
            var place = w.Get<uint>(partner, "ЛС.АктивноеМесто1");
            // The new place hangs directly under the inviter's active place.
            Assert.Equal(w.Get<uint>(inviter, "ЛС.АктивноеМесто1"), w.Get<uint>(place, "id_parent"));
            // Activation grants one month of activity, counted from today.
            Assert.Equal(DateTime.Today.AddMonths(1), w.Get<DateTime>(partner, "ЛС.Активность.Дата"));
            // The inviter gets 200 and 4 here and the same two amounts in the coupon case, even
            // though the order sums differ (600/1500 against 500/1250).
            Assert.Equal(200M, w.Paid(inviter, "Моментальный бонус"));
            Assert.Equal(4M, w.Paid(inviter, "Партнерский бонус"));
        }

        [Fact]
        public void ОформитьОплаченныйЗаказПоПромокоду_WithACouponCode_ActivatesTheCouponOwner()
        {
            var w = new World();
            var inviter = w.MemberLS();
            var owner = w.Partner(inviter, balance: 50);
            // The owner spends its whole balance of 50 on the coupon.
            var coupon = w.Service.СоздатьИОплатитьКупон(owner, 50, w.Shop);

            // Passing a coupon code instead of a partner's promo code attributes the order to the
            // coupon owner and activates that owner.
            var order = w.Service.ОформитьОплаченныйЗаказПоПромокоду(w.Shop, "EXT-8", coupon.Code, 500, 1250, DateTime.Now, true, 0, "test");

            Assert.Equal(owner, w.Get<uint>(order, "СсылкаНаКонтрагента"));
            Assert.NotEqual(0u, w.Get<uint>(owner, "ЛС.АктивноеМесто1"));
            Assert.Equal(200M, w.Paid(inviter, "Моментальный бонус"));
            Assert.Equal(4M, w.Paid(inviter, "Партнерский бонус"));
        }

        [Fact]
        public void ОформитьОплаченныйЗаказПоПромокоду_WithAПериодЛС_ExtendsTheProgramme()
        {
            var w = new World();
            var inviter = w.MemberLS();
            var partner = w.MemberLS(inviter);
            // The inviter was already paid when this partner became a member, so the check
            // compares against this baseline.
            var before = w.Paid(inviter, "Партнерский бонус");

            w.Service.ОформитьОплаченныйЗаказПоПромокоду(w.Shop, "EXT-9", w.Get<string>(partner, "ПП.Промокод"), 300, 750, DateTime.Now, false, 3, "test");

            // The partner was already active for one month, and three more make four months from
            // today.
            Assert.Equal(DateTime.Today.AddMonths(4), w.Get<DateTime>(partner, "ЛС.Активность.Дата"));
            Assert.Equal(before + 4, w.Paid(inviter, "Партнерский бонус"));
        }

        [Fact]
        public void ОплатитьРекламныйСборЛС_PaysTheMonthlyFeeExtendsAndPaysThePartnerBonus()
        {
            var w = new World();
            var inviter = w.MemberLS();
            var partner = w.MemberLS(inviter, balance: 150);
            var before = w.Paid(inviter, "Партнерский бонус");

            w.Service.ОплатитьРекламныйСборЛС(partner, "Внутренний счет");

            // 150 minus the monthly fee of 100 leaves 50.
            Assert.Equal(50M, w.Get<decimal>(partner, World.Inner));
            Assert.Single(w.Find("ОперацияБухгалтерскийИНалоговыйУчет", ("СсылкаНаКонтрагента", partner), ("СтатьяДвиженияДенежныхСредств", "Ежемесячный взнос")));
            // The fee adds one month on top of the existing month of activity.
            Assert.Equal(DateTime.Today.AddMonths(2), w.Get<DateTime>(partner, "ЛС.Активность.Дата"));
            Assert.Equal(before + 4, w.Paid(inviter, "Партнерский бонус"));
        }

        [Fact]
        public void ОплатитьРекламныйСборЛС_RefusesAnUnknownMethodAndChargesNoPartnerWithoutAPlace()
        {
            var w = new World();
            var member = w.MemberLS(balance: 150);
            var outsider = w.Partner(balance: 150);

            // An unknown method is refused. The rewards account holds nothing, so paying from it
            // fails on funds.
            Assert.Equal("Указанный способ оплаты не доступен!", Assert.Throws<Exception>(() => w.Service.ОплатитьРекламныйСборЛС(member, "Бартер")).Message);
            Assert.Equal("Недостаточно средств на счете!", Assert.Throws<Exception>(() => w.Service.ОплатитьРекламныйСборЛС(member, "Счет вознаграждений")).Message);
            // A partner without an ЛС place is charged nothing and raises no exception.
            w.Service.ОплатитьРекламныйСборЛС(outsider, "Внутренний счет");

            Assert.Equal(150M, w.Get<decimal>(member, World.Inner));
            Assert.Equal(150M, w.Get<decimal>(outsider, World.Inner));
            // No monthly-fee operation exists at all, so neither refusal nor the outsider call
            // left a record.
            Assert.Empty(w.Find("ОперацияБухгалтерскийИНалоговыйУчет", ("СтатьяДвиженияДенежныхСредств", "Ежемесячный взнос")));
        }

        [Fact]
        public void ПроцессОплатыЕжемесячныхВзносовЛС_ChargesDuePartnersThatCanPay()
        {
            var w = new World();
            var due = w.MemberLS(balance: 150);
            var poor = w.MemberLS(balance: 50);
            var dueBefore = w.Get<decimal>(due, World.Inner);

            // The run is dated one month ahead, when the members created today fall due.
            w.Service.ПроцессОплатыЕжемесячныхВзносовЛС(DateTime.Today.AddMonths(1), "test");

            Assert.Equal(dueBefore - 100, w.Get<decimal>(due, World.Inner));
            Assert.Equal(DateTime.Today.AddMonths(2), w.Get<DateTime>(due, "ЛС.Активность.Дата"));
            // 50 cannot cover the fee of 100, so both the balance and the activity date stay
            // unchanged.
            Assert.Equal(50M, w.Get<decimal>(poor, World.Inner));
            Assert.Equal(DateTime.Today.AddMonths(1), w.Get<DateTime>(poor, "ЛС.Активность.Дата"));
            // The batch records itself as a Процесс object that ends as Завершен.
            Assert.Equal("Завершен", w.Get<string>(w.Find("Процесс")[0].Value<uint>("id_object"), "Статус"));
        }

        [Fact]
        public void ПроцессНачисленияВознагражденийЛС_PaysPassiveIncomeAndActivityPoints()
        {
            var w = new World();
            var a = w.MemberLS();
            var b = w.MemberLS(a);
            w.MemberLS(b);
            w.Service.СоздатьНеактивноеМестоПП(b, World.RootPP);

            w.Service.ПроцессНачисленияВознагражденийЛС(DateTime.Today.Year, DateTime.Today.Month, "test");

            // a has two places below it (b and b's referral) and receives 2. b has one and
            // receives 1.
            Assert.Equal(2M, w.Paid(a, "Пассивный доход"));
            Assert.Equal(1M, w.Paid(b, "Пассивный доход"));
            // a also gets 0.5, half of b's passive income of 1.
            Assert.Equal(0.5M, w.Paid(a, "Доход с пассивного дохода"));
            // The run leaves a with 5 qualification points.
            Assert.Equal(5M, w.Get<decimal>(a, "Остаток.Квалификация"));
            // The run also marks b's active place as paid.
            Assert.True(w.Get<bool>(w.Get<uint>(b, "ЛС.АктивноеМесто1"), "Оплачен"));
            var process = w.Find("Процесс")[0].Value<uint>("id_object");
            Assert.Equal("Завершен", w.Get<string>(process, "Статус"));
            Assert.StartsWith("Начисление вознаграждений ЛС ", w.Get<string>(process, "Название"));
        }

        [Fact]
        public void FindFreeBinaryPlace_FillsEachLevelLeftToRight()
        {
            var w = new World();
            var top = w.MemberLS();
            // Reads a partner's active ЛС place.
            var placeOf = new Func<uint, uint>(p => w.Get<uint>(p, "ЛС.АктивноеМесто1"));

            var first = w.MemberLS(top);
            var second = w.MemberLS(top);
            var third = w.MemberLS(top);
            var fourth = w.MemberLS(top);

            // The first member goes directly under top.
            Assert.Equal(placeOf(top), w.Get<uint>(placeOf(first), "id_parent"));
            // The second also goes under top, at position 1, which fills top's two slots.
            Assert.Equal((placeOf(top), 1), (w.Get<uint>(placeOf(second), "id_parent"), w.Get<int>(placeOf(second), "Сортировка.Позиция")));
            // With top full, the third goes under first at position 0, so the next level fills
            // from the left.
            Assert.Equal((placeOf(first), 0), (w.Get<uint>(placeOf(third), "id_parent"), w.Get<int>(placeOf(third), "Сортировка.Позиция")));
            Assert.Equal((placeOf(first), 1), (w.Get<uint>(placeOf(fourth), "id_parent"), w.Get<int>(placeOf(fourth), "Сортировка.Позиция")));
            // A place's hash code is its parent's code plus its position digit. The fourth, at
            // position 1 under first, gets first's code followed by "1".
            Assert.Equal(w.Get<string>(placeOf(first), "ХэшКод") + "1", w.Get<string>(placeOf(fourth), "ХэшКод"));
        }
    }
}
