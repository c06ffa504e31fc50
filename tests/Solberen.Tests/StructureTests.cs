/*
 * Tests for MarketingService's structural operations: creating a promo-program place, moving a
 * place to a new sponsor, changing a partner's inviter and rewriting one reference value across
 * objects. Each test builds its own World, so no state carries between tests. Each test calls the
 * service, then reads stored properties back through World.Get, or checks the exception message
 * when the service refuses.
 */
using System;
using Xunit;

namespace Solberen.Tests
{
    public class StructureTests
    {
        [Fact]
        public void СоздатьНеактивноеМестоПП_PlacesAPromoPlaceUnderTheSponsor()
        {
            var w = new World();
            var partner = w.Partner();

            var place = w.Service.СоздатьНеактивноеМестоПП(partner, World.RootPP);

            Assert.Equal(place, w.Get<uint>(partner, "ПП.СсылкаНаМесто"));
            Assert.Equal(World.RootPP, w.Get<uint>(place, "id_parent"));
            Assert.True(w.Get<bool>(place, "Промо"));
            // A place directly under RootPP gets hash "10" and depth 1; the move test shows deeper
            // places extending this hash.
            Assert.Equal(("10", 1), (w.Get<string>(place, "ХэшКод"), w.Get<int>(place, "Глубина")));
            Assert.Equal(1, w.Get<int>(World.RootPP, "ЗанятоМест"));
        }

        [Fact]
        public void СоздатьНеактивноеМестоПП_RefusesASecondPlaceAndAFullSponsor()
        {
            var w = new World();
            var sponsor = w.Service.СоздатьНеактивноеМестоПП(w.Partner(), World.RootPP);
            var placed = w.Partner();
            w.Service.СоздатьНеактивноеМестоПП(placed, sponsor);
            // This fills the sponsor's second place, so any further placement under it is refused
            // with "Место занято".
            w.Service.СоздатьНеактивноеМестоПП(w.Partner(), sponsor);

            // The partner named placed already owns a place, and a second one is refused even
            // under a different sponsor.
            Assert.Equal("Место в ПП уже существует.", Assert.Throws<Exception>(() => w.Service.СоздатьНеактивноеМестоПП(placed, World.RootPP)).Message);
            Assert.Equal("Место занято", Assert.Throws<Exception>(() => w.Service.СоздатьНеактивноеМестоПП(w.Partner(), sponsor)).Message);
        }

        [Fact]
        public void ИзменитьСпонсораМеста_MovesThePlaceAndRecountsBothSponsors()
        {
            var w = new World();
            var top = w.Service.СоздатьНеактивноеМестоПП(w.Partner(), World.RootPP);
            var left = w.Service.СоздатьНеактивноеМестоПП(w.Partner(), top);
            var right = w.Service.СоздатьНеактивноеМестоПП(w.Partner(), top);
            var below = w.Service.СоздатьНеактивноеМестоПП(w.Partner(), right);
            var stay = w.Service.СоздатьНеактивноеМестоПП(w.Partner(), left);

            // Stay already occupies left's first place, so right becomes left's second child with
            // hash "1001". Below is rewritten beneath it as "10010" at depth 4. Top then counts
            // one occupied place and left counts two.
            w.Service.ИзменитьСпонсораМеста(right, left);

            Assert.Equal((left, left), (w.Get<uint>(right, "id_parent"), w.Get<uint>(right, "СсылкаНаВышестоящего")));
            Assert.Equal("1001", w.Get<string>(right, "ХэшКод"));
            Assert.Equal(("10010", 4), (w.Get<string>(below, "ХэшКод"), w.Get<int>(below, "Глубина")));
            Assert.Equal(1, w.Get<int>(top, "ЗанятоМест"));
            Assert.Equal(2, w.Get<int>(left, "ЗанятоМест"));
            Assert.Equal((World.RootPP, World.RootPP, World.RootPP), (w.Get<uint>(right, "СсылкаНаКорень"), w.Get<uint>(below, "СсылкаНаКорень"), w.Get<uint>(stay, "СсылкаНаКорень")));
            // Below's lowercase hash is rebuilt under its new ancestors, so left's hash is now a
            // prefix of it.
            Assert.StartsWith(w.Get<string>(left, "hash"), w.Get<string>(below, "hash"));
        }

        [Fact]
        public void ИзменитьСпонсораМеста_RefusesACycleAFullSponsorAndAnotherTree()
        {
            var w = new World();
            var top = w.Service.СоздатьНеактивноеМестоПП(w.Partner(), World.RootPP);
            var left = w.Service.СоздатьНеактивноеМестоПП(w.Partner(), top);
            var right = w.Service.СоздатьНеактивноеМестоПП(w.Partner(), top);
            var below = w.Service.СоздатьНеактивноеМестоПП(w.Partner(), left);

            // Below sits under left, which sits under top, so putting top under below would close
            // a loop.
            Assert.Contains("Циклическая зависимость", Assert.Throws<Exception>(() => w.Service.ИзменитьСпонсораМеста(top, below)).Message);
            // Top already holds left and right, so it has no free place for below.
            Assert.Equal("Под данным спонсором нет свободных мест.", Assert.Throws<Exception>(() => w.Service.ИзменитьСпонсораМеста(below, top)).Message);
            // Placing right under 500 is refused as a move between different trees.
            Assert.Equal("Перестановка мест между разными бинарами невозможна.", Assert.Throws<Exception>(() => w.Service.ИзменитьСпонсораМеста(right, 500)).Message);
            // None of the refused moves changed the structure, so below is still under left.
            Assert.Equal(left, w.Get<uint>(below, "id_parent"));
        }

        [Fact]
        public void ИзменитьПригласившего_MovesThePartnerAndRefusesACycle()
        {
            var w = new World();
            var a = w.Partner();
            var b = w.Partner(a);
            var c = w.Partner();

            w.Service.ИзменитьПригласившего(b, c);

            Assert.Equal((c, c), (w.Get<uint>(b, "id_parent"), w.Get<uint>(b, "СсылкаНаСпонсора")));
            // Assert.Single fails unless c's referral list holds exactly one entry.
            Assert.Equal(b, Assert.Single(w.Data.GetTreeReferals(c)).id_object);
            // After the move c is b's inviter, so making b the inviter of c would loop.
            Assert.Contains("Циклическая зависимость", Assert.Throws<Exception>(() => w.Service.ИзменитьПригласившего(c, b)).Message);
        }

        [Fact]
        public void ИзменитьЗначениеСсылки_RewritesTheReferenceOnEveryObject()
        {
            var w = new World();
            var partner = w.Partner();
            var other = w.Insert(1, "Склад", ("КодЯзыка", "en"));

            w.Service.ИзменитьЗначениеСсылки("СсылкаНаСклад", w.Warehouse, other);

            Assert.Equal(other, w.Get<uint>(partner, "СсылкаНаСклад"));
            Assert.Equal(other, w.Get<uint>(w.Shop, "СсылкаНаСклад"));
            // The partner's language code follows its warehouse, so after the rewrite it reads
            // "en" from other instead of "ru".
            Assert.Equal("en", w.Data.GetPartnerLanguageCode(partner));
        }
    }
}
