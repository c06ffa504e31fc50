/*
 * Exercises the marketing data service end to end. Each test builds a World, drives w.Data or
 * w.Service, and checks the stored objects in one of two ways: through the service's own read
 * methods, or through w.Get and w.Find on raw properties. Expected values are traced from the
 * inputs, such as balances after transfers, order sums from line prices and the depth windows of
 * the inviter tree.
 */
using System;
using System.IO;
using System.Linq;
using KBTech.Lib.Client.Payment;
using Solberen.Model;
using Solberen.Model.Entities;
using Xunit;

namespace Solberen.Tests
{
    public class DataServiceTests
    {
        [Fact]
        public void AddClient_SignsUpUnderTheInviterAndLoginFindsTheClient()
        {
            var w = new World();

            // The login is passed as " petr " and later found as "petr", so the test holds
            // AddClient to trimming it. The inviter given here, World.Company, is read back as
            // RefToInviter.
            var id = w.Data.AddClient(World.Company, "Петров", "Пётр", "Петрович", "petr@mail.test", " petr ", "secret", "test");

            Assert.Equal(id, w.Data.Login("petr", "secret").id_object);
            // A wrong password gives null rather than an exception.
            Assert.Null(w.Data.Login("petr", "wrong"));
            Assert.Equal(("Пётр", (uint?)World.Company), (w.Data.GetClient(id).FirstName, w.Data.GetClient("petr").RefToInviter));
            Assert.True(w.Data.IsExistUser("petr@mail.test"));
            Assert.False(w.Data.IsExistUser("nobody@mail.test"));
        }

        [Fact]
        public void ReferralLookups_FollowTheInviterTree()
        {
            var w = new World();
            // Builds the chain a → b → c, each partner invited by the one before. Only b gets a
            // login, which GetClientByPromoCode below accepts as its code.
            var a = w.Partner();
            var b = w.Partner(a, login: "bravo");
            var c = w.Partner(b);

            // Levels 1 to 1 give only the direct referrals of a, so c, two levels down, is left
            // out.
            Assert.Equal(new[] { b }, w.Data.GetClients(a, 1, 1).Select(p => p.id_object));
            // With no level bounds the whole tree comes back, a itself included. The ids are
            // sorted so the check does not depend on result order.
            Assert.Equal(new[] { a, b, c }, w.Data.GetClients(a).Select(p => p.id_object).OrderBy(id => id));
            // Unlike GetClients, GetTreeReferals of b lists only those below b, leaving b out.
            Assert.Equal(new[] { c }, w.Data.GetTreeReferals(b).Select(p => p.id_object));
            Assert.Equal(b, w.Data.GetClientByPromoCode("bravo").id_object);
            Assert.Null(w.Data.GetClientByPromoCode("nobody"));
        }

        [Fact]
        public void ProfileUpdates_AreStoredOnTheClient()
        {
            var w = new World();
            var id = w.Partner(login: "ivan");

            w.Data.UpdateClientProfile(id, "new@mail.test");
            w.Data.UpdateClientPassword(id, "pass2", "tx2");
            w.Data.UpdateClientAvatar("/avatars/ivan.png", id);

            // The three updates are read back three ways: by the new e-mail, by Login with the new
            // password, and by the raw ТранзакционныйПароль property.
            Assert.Equal(id, w.Data.GetClientByEmail("new@mail.test").id_object);
            Assert.Equal("/avatars/ivan.png", w.Data.Login("ivan", "pass2").Image);
            Assert.Equal("tx2", w.Get<string>(id, "ТранзакционныйПароль"));
        }

        [Fact]
        public void Files_AreWrittenReadAndDeleted()
        {
            var w = new World();
            var source = Path.GetTempFileName();
            File.WriteAllBytes(source, new byte[] { 1, 2, 3 });

            // WriteFile returns a new stored path, not the source path, and the three bytes must
            // come back unchanged from it.
            var stored = w.Data.WriteFile(source);

            Assert.Equal(new byte[] { 1, 2, 3 }, w.Data.ReadFile(stored));
            w.Data.DeleteFile(stored);
            Assert.False(File.Exists(stored));
        }

        [Fact]
        public void AddTransfer_MovesMoneyBetweenTwoClients()
        {
            var w = new World();
            var sender = w.Partner(balance: 100);
            var receiver = w.Partner(login: "receiver");

            // 40 moves from the sender's 100 on the World.Inner account, leaving 60 and 40. The
            // receiver is named by login, not by id.
            w.Data.AddTransfer(World.Company, sender, "receiver", World.Inner, 40, "Подарок", DateTime.Now, "test");

            Assert.Equal((60M, 40M), (w.Get<decimal>(sender, World.Inner), w.Get<decimal>(receiver, World.Inner)));
            // Assert.Throws matches the exact type, so an unknown receiver must raise a plain
            // Exception, not a subclass, with this message.
            Assert.Equal("Получатель не найден!", Assert.Throws<Exception>(() => w.Data.AddTransfer(World.Company, sender, "nobody", World.Inner, 1, "", DateTime.Now, "test")).Message);
        }

        [Fact]
        public void CreateExpectedPayment_RecordsAnUnpaidPaymentUnderTheDocument()
        {
            var w = new World();
            var partner = w.Partner();
            var order = w.Data.CreateOrder(World.Company, partner, "Партнерский", DateTime.Now, false, "test", 80);

            // The expected payment for the 80 order is incoming (Приход), so its sum lands in
            // СуммаПриход. It is stored as a child of the order and stays unpaid.
            var id = w.Data.CreateExpectedPayment(World.Inner, DateTime.Now, TransferDirection.Приход, World.Company, 0, partner, order, "Оплата", 80, "Ожидаем", null, "test");

            Assert.Equal(("ОжидаемыйПлатеж", order), (w.Get<string>(id, "type"), w.Get<uint>(id, "id_parent")));
            Assert.Equal(("Не оплачен", "Приход", 80M), (w.Get<string>(id, "СтатусПлатежа"), w.Get<string>(id, "НаправлениеПлатежа"), w.Get<decimal>(id, "СуммаПриход")));
        }

        [Fact]
        public void HistoryQueries_ListTheOperationsOfThePartner()
        {
            var w = new World();
            var partner = w.Partner(balance: 100);
            // Paying 30 from the inner account of a partner holding 100 must leave one debit
            // transfer with CreditSum 30 and a balance of 70.
            var order = w.Service.ОформитьОплаченныйЗаказ(partner, DateTime.Now, "Внутренний счет", "Партнерский",
                new[] { new ProductItem { RefToProduct = w.Product, Price = 30, Count = 1 } }, "test");
            var points = w.Data.AddPointTransfer(World.Company, "Остаток.Квалификация", TransferDirection.Приход, partner, order, World.RootPP, 0, "Баллы", DateTime.Now, 7, PaymentMethod.ВнутреннийСчет, "", "ПереводБаллов", "test");

            // The search text "заказа" and a start of today both admit the order's payment, while
            // an end of yesterday admits nothing.
            Assert.Equal(30M, Assert.Single(w.Data.GetMoneyOperations(partner, DateTime.Today, null, "заказа")).PaymentSum);
            Assert.Empty(w.Data.GetMoneyOperations(partner, null, DateTime.Today.AddDays(-1), null));
            var debit = Assert.Single(w.Data.GetInnerTransfers(partner, World.Inner, null, null, order, null));
            Assert.Equal((30M, 70M), (debit.CreditSum, debit.AccountBalance));
            Assert.Contains(w.Data.GetInnerTransfers(World.Inner), t => t.id_object == debit.id_object);
            // Movings up to one minute from now include only the 7-point transfer, linked to
            // World.RootPP.
            var moving = Assert.Single(w.Data.GetValueMovings(DateTime.Now.AddMinutes(1)));
            Assert.Equal((points, (uint?)World.RootPP), (moving.id_object, moving.RefToPlace));
            Assert.Equal(new[] { w.Product }, w.Data.GetProductMovingItems(partner, null, null).Select(i => i.RefToProduct.Value));
            Assert.Equal(partner, Assert.Single(w.Data.GetPurchaseses(partner)).IdClient);
        }

        [Fact]
        public void GetProductPrice_TakesTheLatestPriceListOfTheTypeBeforeTheDate()
        {
            var w = new World();
            // Only the list starting 1 June 2026 at 35 is added here, so the 30 expected for 31
            // May comes from an earlier Партнерский list already in the World. A price type with
            // no list gives 0.
            var later = w.Insert(1, "ПрайсЛист", ("ТипЦен", "Партнерский"), ("ДатаОформления", new DateTime(2026, 6, 1)));
            w.Insert(later, "ЭлементПрайсЛиста", ("СсылкаНаДокумент", later), ("СсылкаНаТовар", w.Product), ("Цена", 35M));

            Assert.Equal(30M, w.Data.GetProductPrice(w.Product, "Партнерский", new DateTime(2026, 5, 31)));
            Assert.Equal(35M, w.Data.GetProductPrice(w.Product, "Партнерский", new DateTime(2026, 6, 1)));
            Assert.Equal(0M, w.Data.GetProductPrice(w.Product, "Розничный", new DateTime(2026, 6, 1)));
        }

        [Fact]
        public void Orders_AreSummedAndListedOncePaid()
        {
            var w = new World();
            var partner = w.Partner(balance: 100);
            // 30 × 2 + markup 5 − discount 15 gives the order sum of 50 checked below.
            var items = new[] { new ProductItem { RefToProduct = w.Product, Price = 30, Count = 2, SumMarkup = 5, SumDiscount = 15 } };
            var order = w.Data.CreateProductOrder(World.Company, partner, "Партнерский", DateTime.Now, false, "test", items);

            Assert.Equal((50M, "Ожидает оплаты"), (w.Get<decimal>(order, "Сумма"), w.Get<string>(order, "Статус")));
            // Until paid, the order adds nothing to GetOrdersPaidSum. After ОплатитьЗаказ it adds
            // its 50 and appears in GetPaidOrders for today.
            Assert.Equal(0M, w.Data.GetOrdersPaidSum(partner, null, null));

            w.Service.ОплатитьЗаказ(order, "Внутренний счет", 0, DateTime.Now, "test");

            Assert.Equal(50M, w.Data.GetOrdersPaidSum(partner, DateTime.Today, null));
            Assert.Equal(new[] { order }, w.Data.GetPaidOrders(partner, DateTime.Today, DateTime.Today.AddDays(1)).Select(o => o.id_object));
        }

        [Fact]
        public void Places_AreAddedMovedAndSet()
        {
            var w = new World();
            var partner = w.Partner();

            // The place starts under 51287. UpdateMarketingPlace then moves it under World.RootPP
            // with sort position 1, as the asserts below expect.
            var place = w.Data.AddPlace(51287, partner, World.RootPP, null, 1, true, 0, "Место", "alias", "", 0, DateTime.Now, "10", "test");
            Assert.Equal(51287u, w.Get<uint>(place, "id_parent"));

            w.Data.UpdateMarketingPlace(place, 1, World.RootPP, World.RootPP, 0, 2, "11", 1);
            // The increment gives 1 here, and SetPlaceHashCode replaces the "11" set by the update
            // with "12".
            w.Data.IncrementNumberOfOccupiedPlaces(place);
            w.Data.SetPlaceActive(place, false);
            w.Data.SetPlaceStepCount(place, 3);
            w.Data.SetPlaceDeep(place, 5);
            w.Data.SetPlaceHashCode(place, "12");

            var stored = w.Data.GetPlace<MarketingPlace>(place);
            Assert.Equal((World.RootPP, World.RootPP, 1), (stored.id_parent, stored.RefToParent.Value, stored.Sort_Position.Value));
            Assert.Equal((1, 5, "12"), (stored.NumberOfOccupiedPlaces.Value, stored.Deep.Value, stored.PlaceHashCode));
            Assert.Equal((false, 3), (w.Get<bool>(place, "Активно"), w.Get<int>(place, "КоличествоШагов")));
            // Setting the count to null clears it rather than storing zero.
            w.Data.SetPlaceNumberOfOccupiedPlaces(place, null);
            Assert.Null(w.Data.GetPlace<MarketingPlace>(place).NumberOfOccupiedPlaces);
            // The qualification balance is written on the partner, not on the place, yet is read
            // back as Ballance_Qualification of the place. So MarketingPlacePP reads it through
            // the place's link to its partner.
            w.Client.SetObjectValue(partner, "Остаток.Квалификация", 32.5M);
            Assert.Equal(32.5M, w.Data.GetPlace<MarketingPlacePP>(place).Ballance_Qualification);
            Assert.Equal(new[] { (place, (decimal?)32.5M) }, w.Data.GetPlaces<MarketingPlacePP>(51287, partner).Select(p => (p.id_object, p.Ballance_Qualification)));
            Assert.Equal(32.5M, w.Data.GetPlaces<MarketingPlacePP>(51287).Single(p => p.id_object == place).Ballance_Qualification);
        }

        [Fact]
        public void GetPromoPlaces_ListsThePartnersPlacesOfThePlanOrUnderTheTop()
        {
            var w = new World();
            var partner = w.Partner();
            var pp = w.Service.СоздатьНеактивноеМестоПП(partner, World.RootPP);
            var ls = w.Data.AddPlace(280, partner, 500, 500, 2, true, 0, "ЛС", "", "", 0, DateTime.Now, "200", "test");

            // Plan 51287 finds only the place made by СоздатьНеактивноеМестоПП. Plan 0 with top
            // 500 finds only ls, which was added with 500 as its links.
            Assert.Equal(new[] { pp }, w.Data.GetPromoPlaces(partner, 51287).Select(p => p.id_object));
            Assert.Equal(new[] { ls }, w.Data.GetPromoPlaces(partner, 0, 500).Select(p => p.id_object));
        }

        [Fact]
        public void Processes_AreStartedFinishedAndLogged()
        {
            var w = new World();

            var process = w.Data.StartProcess("Проверка", "test");
            w.Data.FinishProcess(process, "сбой", true);
            w.Data.Log("Событие", "текст", "test");

            // With the error flag true, FinishProcess marks the process Ошибка and keeps the
            // message as its comment.
            Assert.Equal((3703u, "Ошибка", "сбой"), (w.Get<uint>(process, "id_parent"), w.Get<string>(process, "Статус"), w.Get<string>(process, "Комментарий")));
            // The log entry is polled for up to 5000 ms instead of checked at once, so the test
            // holds whether Log writes before or after it returns.
            Assert.True(System.Threading.SpinWait.SpinUntil(() => w.Find("ЭлементЖурналаСобытий", ("Комментарий", "текст")).Length == 1, 5000));
        }
    }
}
