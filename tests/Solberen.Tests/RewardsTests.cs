/*
 * Covers the month-end ПП processes and account upkeep: the reward run in statistics-only and
 * final modes, club and agent bonuses, invoicing of the net flow between two organisations, and
 * rebuilding running balances from transfers. PlacePP builds sponsor chains with preset
 * qualification points. PaidOrder puts a paid order at the bottom of a chain to give the run
 * turnover. Year and month are taken from the clock once when the class loads.
 */
using System;
using System.Linq;
using System.Threading;
using KBTech.Lib.Client.Payment;
using Solberen.Model;
using Xunit;

namespace Solberen.Tests
{
    public class RewardsTests
    {
        /// <summary>
        /// The reward and invoice processes are all run for the current calendar month.
        /// </summary>
        private static readonly int Year = DateTime.Now.Year, Month = DateTime.Now.Month;

        /// <summary>A partner of the inviter with the qualification points, placed in ПП under the sponsor place.</summary>
        private static (uint Partner, uint Place) PlacePP(World w, uint sponsorPlace, decimal points, uint inviter = World.Company)
        {
            var partner = w.Partner(inviter);
            // Points are written straight onto the partner, without any order, to set the
            // qualification the reward run ranks by.
            w.Client.SetObjectValue(partner, "Остаток.Квалификация", points);
            // Returns the new place as well, so later partners can be hung under it.
            return (partner, w.Service.СоздатьНеактивноеМестоПП(partner, sponsorPlace));
        }

        private static void PaidOrder(World w, uint partner)
        {
            // Two units at 500, paid by bank transfer, with the partner tariff.
            w.Service.ОформитьОплаченныйЗаказ(partner, DateTime.Now, "Безналичный перевод", "Партнерский",
                new[] { new ProductItem { RefToProduct = w.Product, Price = 500, Count = 2 } }, "test");
        }

        [Fact]
        public void ПроцессНачисленияВознагражденийПП_StatisticsOnlyThenTheFinalRun()
        {
            var w = new World();
            var sponsor = PlacePP(w, World.RootPP, 350);
            // A partner with no points orders under the sponsor, which gives the sponsor turnover
            // to be rewarded on.
            PaidOrder(w, PlacePP(w, sponsor.Place, 0).Partner);

            // With true, the run pays nothing and leaves points untouched but writes a preliminary
            // statistics record.
            w.Service.ПроцессНачисленияВознагражденийПП(Year, Month, true, "test");

            Assert.Equal(0M, w.Paid(sponsor.Partner, "Потребительские выплаты"));
            Assert.Equal(350M, w.Get<decimal>(sponsor.Partner, "Остаток.Квалификация"));
            var preliminary = Assert.Single(w.Find("СтатистикаМаркетинга")).Value<uint>("id_object");
            Assert.False(w.Get<bool>(preliminary, "Оплачен"));
            // The club bonus field holds JSON that names the sponsor by PartnerId.
            Assert.Contains($"\"PartnerId\":{sponsor.Partner}", w.Get<string>(preliminary, "КлубныйБонус"));

            w.Service.ПроцессНачисленияВознагражденийПП(Year, Month, false, "test");

            // 350 points earn the 300-point rank, paying 10 and using up 300, so 50 remain.
            Assert.Equal(10M, w.Paid(sponsor.Partner, "Потребительские выплаты"));
            Assert.Equal(50M, w.Get<decimal>(sponsor.Partner, "Остаток.Квалификация"));
            // After the final run there is still a single statistics object, now marked paid.
            var final = Assert.Single(w.Find("СтатистикаМаркетинга")).Value<uint>("id_object");
            Assert.True(w.Get<bool>(final, "Оплачен"));
            // Both runs' process records end as Завершен.
            Assert.All(w.Find("Процесс"), p => Assert.Equal("Завершен", w.Get<string>(p.Value<uint>("id_object"), "Статус")));
        }

        [Fact]
        public void ClubBonus_PaysEachSponsorByTheRankOfItsPoints()
        {
            var w = new World();
            var a = PlacePP(w, World.RootPP, 500);
            var b = PlacePP(w, a.Place, 400);
            var c = PlacePP(w, b.Place, 300);
            var d = PlacePP(w, c.Place, 200);
            var f = PlacePP(w, d.Place, 199.99M);
            // The buyer sits at the bottom of the chain a > b > c > d > f.
            PaidOrder(w, PlacePP(w, f.Place, 0).Partner);

            w.Service.ПроцессНачисленияВознагражденийПП(Year, Month, false, "test");

            // 500 points pay 20, 400 pay 15, 300 pay 10 and 200 pay 5. 199.99 is below the lowest
            // rank and pays 0.
            Assert.Equal(new[] { 20M, 15M, 10M, 5M, 0M }, new[] { a, b, c, d, f }.Select(p => w.Paid(p.Partner, "Потребительские выплаты")));
            // Each paid rank consumes all of its partner's points, while f keeps its 199.99.
            Assert.Equal(new[] { 0M, 0M, 0M, 0M, 199.99M }, new[] { a, b, c, d, f }.Select(p => w.Get<decimal>(p.Partner, "Остаток.Квалификация")));
        }

        [Fact]
        public void AgentBonus_PaysTheInviterThePercentOfItsActiveReferrals()
        {
            var w = new World();
            var inviter = PlacePP(w, World.RootPP, 200);
            var r1 = PlacePP(w, inviter.Place, 200, inviter.Partner);
            var r2 = PlacePP(w, inviter.Place, 200, inviter.Partner);
            // The only order is placed under r1. All the other partners are referrals of the
            // inviter and have 200 points each.
            PaidOrder(w, PlacePP(w, r1.Place, 0).Partner);
            PlacePP(w, r1.Place, 200, inviter.Partner);
            PlacePP(w, r2.Place, 200, inviter.Partner);
            PlacePP(w, r2.Place, 200, inviter.Partner);

            w.Service.ПроцессНачисленияВознагражденийПП(Year, Month, false, "test");

            Assert.Equal(5M, w.Paid(r1.Partner, "Потребительские выплаты"));
            Assert.Equal(5M, w.Paid(inviter.Partner, "Потребительские выплаты"));
            // Besides its own 5, the inviter receives 1.5 as an agent payment.
            Assert.Equal(1.5M, w.Paid(inviter.Partner, "Агентские потребительские выплаты"));
        }

        [Fact]
        public void ПроцессСозданияСчетовНаОплату_InvoicesTheNetFlowAndОплатитьСчетPaysItOnce()
        {
            var w = new World();
            // A second organisation (object type 4 with the organisation role) is the
            // counterparty.
            var other = w.Insert(4, "ЮридическоеЛицо", ("Название", "Партнер"), ("Роль.Организация", true));
            var partner = w.Partner();
            var toCompany = w.Data.AddInnerTransfer(World.Company, World.Inner, TransferDirection.Приход, partner, 0, 0, "Потребительские выплаты", DateTime.Now, 70, PaymentMethod.ВнутреннийСчет, "");
            var toOther = w.Data.AddInnerTransfer(other, World.Inner, TransferDirection.Приход, partner, 0, 0, "Агентские потребительские выплаты", DateTime.Now, 100, PaymentMethod.ВнутреннийСчет, "");
            // Each payout is marked as funded by the other organisation: 70 on the company's books
            // from other, and 100 on other's books from the company.
            w.Client.SetObjectValue(toCompany, "СсылкаНаОрганизациюИсточник", other);
            w.Client.SetObjectValue(toOther, "СсылкаНаОрганизациюИсточник", World.Company);

            w.Service.ПроцессСозданияСчетовНаОплату(Year, Month, "test");

            var invoice = Assert.Single(w.Find("СчетНаОплату")).Value<uint>("id_object");
            Assert.Equal((other, World.Company), (w.Get<uint>(invoice, "СсылкаНаОрганизацию"), w.Get<uint>(invoice, "СсылкаНаОрганизациюИсточник")));
            // The two flows net to 100 − 70 = 30 in a single unpaid invoice from the company to
            // other.
            Assert.Equal((30M, "Не оплачен"), (w.Get<decimal>(invoice, "СуммаПлатежа"), w.Get<string>(invoice, "СтатусПлатежа")));

            // Paying credits other's inner account with 30 and links the payment to the invoice.
            var payment = w.Service.ОплатитьСчет(invoice);

            Assert.Equal(30M, w.Get<decimal>(other, World.Inner));
            Assert.Equal(("Оплачен", payment), (w.Get<string>(invoice, "СтатусПлатежа"), w.Get<uint>(invoice, "СсылкаНаПлатеж")));
            // The second payment is refused by status, and the balance stays at 30.
            Assert.Equal("Некорректный статус оплаты: Оплачен", Assert.Throws<Exception>(() => w.Service.ОплатитьСчет(invoice)).Message);
            Assert.Equal(30M, w.Get<decimal>(other, World.Inner));
        }

        [Fact]
        public void UpdateBalances_RebuildsRunningBalancesAndAccounts()
        {
            var w = new World();
            var partner = w.Partner();
            w.Data.AddInnerTransfer(World.Company, World.Inner, TransferDirection.Приход, partner, 0, 0, "", new DateTime(2026, 1, 1), 100, PaymentMethod.ВнутреннийСчет, "");
            var debit = w.Data.AddInnerTransfer(World.Company, World.Inner, TransferDirection.Расход, partner, 0, 0, "", new DateTime(2026, 2, 1), 30, PaymentMethod.ВнутреннийСчет, "");
            // The debit's stored running balance and expense are spoiled, and so are both account
            // balances on the partner.
            w.Client.SetObjectValue(debit, "СуммаОстатокНаСчете", 0M);
            w.Client.SetObjectValue(debit, "СуммаРасход", null);
            w.Client.SetObjectValue(partner, World.Inner, 999M);
            w.Client.SetObjectValue(partner, "Остаток.Вознаграждения", 5M);

            // Returns 2 here, matching the two transfers of this partner.
            Assert.Equal(2, w.Service.UpdateBalances(partner));

            // The expense is restored to 30, and the running balance becomes 100 − 30 = 70.
            Assert.Equal((30M, 70M), (w.Get<decimal>(debit, "СуммаРасход"), w.Get<decimal>(debit, "СуммаОстатокНаСчете")));
            // The inner balance takes the last running balance, 70. The rewards balance drops from
            // 5 to 0 because no transfers exist on that account.
            Assert.Equal((70M, 0M), (w.Get<decimal>(partner, World.Inner), w.Get<decimal>(partner, "Остаток.Вознаграждения")));
        }

        [Fact]
        public void ПроцессПересчетаОстатков_RepairsBalancesFromTheTransfers()
        {
            var w = new World();
            var partner = w.Partner();
            var idle = w.Partner(balance: 40);
            w.Data.AddInnerTransfer(World.Company, World.Inner, TransferDirection.Приход, partner, 0, 0, "", new DateTime(2026, 1, 1), 100, PaymentMethod.ВнутреннийСчет, "");
            var debit = w.Data.AddInnerTransfer(World.Company, World.Inner, TransferDirection.Расход, partner, 0, 0, "", new DateTime(2026, 2, 1), 30, PaymentMethod.ВнутреннийСчет, "");
            // Spoils the running balance with 50 before the process runs.
            w.Client.SetObjectValue(debit, "СуммаОстатокНаСчете", 50M);
            w.Client.SetObjectValue(partner, World.Inner, 999M);

            w.Service.ПроцессПересчетаОстатков(World.Company, "test");

            Assert.Equal(70M, w.Get<decimal>(debit, "СуммаОстатокНаСчете"));
            Assert.Equal(70M, w.Get<decimal>(partner, World.Inner));
            // The idle partner has no transfers, so its 40 is rebuilt to 0.
            Assert.Equal(0M, w.Get<decimal>(idle, World.Inner));
            Assert.Equal("Завершен", w.Get<string>(w.Find("Процесс")[0].Value<uint>("id_object"), "Статус"));
        }

        [Fact]
        public void ОбновитьДанные_ClearsTheLogAndStartsAProcess()
        {
            var w = new World();
            // The log entry appears asynchronously, so the test polls for up to five seconds.
            w.Data.Log("Событие", "текст", "test");
            Assert.True(SpinWait.SpinUntil(() => w.Find("ЭлементЖурналаСобытий").Length == 1, 5000));

            // ОбновитьДанные clears the event log and records an update process.
            w.Service.ОбновитьДанные(World.Company, "test");

            // Clearing is also awaited, because it does not take effect immediately.
            Assert.True(SpinWait.SpinUntil(() => w.Find("ЭлементЖурналаСобытий").Length == 0, 5000));
            var process = Assert.Single(w.Find("Процесс")).Value<uint>("id_object");
            Assert.StartsWith("Обновление данных", w.Get<string>(process, "Название"));
        }
    }
}
