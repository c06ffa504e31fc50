using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using KBTech.Lib.Client;
using KBTech.Lib.Query;
using KBTech.Lib.Query.Enums;
using Newtonsoft.Json.Linq;
using Solberen.Marketing;
using Solberen.Model;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Solberen.Tests
{
    /// <summary>
    /// A fresh copy of the host's base data file, named by the app setting "server", with a currency, a warehouse, a
    /// shop and a product priced 30 for "Партнерский" added as an operator adds them; the program's own classes on it.
    /// </summary>
    public sealed class World
    {
        public const uint Company = 5;
        public const uint RootPP = 51289;
        public const string Inner = "Остаток.ВнутреннийСчет";

        public readonly WebDataClient Client;
        public readonly KBTDataService Data;
        public readonly MarketingService Service;
        public readonly uint Currency, Warehouse, Shop, Product;

        public World()
        {
            var file = Path.Combine(Path.GetTempPath(), $"solberen-{Guid.NewGuid():N}.json");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "solberen-data.json"), file);
            // Mono reads the app settings from the configuration it loaded first; the tests point "server" at the copy there.
            ConfigurationManager.AppSettings.Get("server");
            var system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            var config = (Configuration)system.GetType().GetField("cfg", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(system);
            config.AppSettings.Settings["server"].Value = file;

            Client = new WebDataClient();
            Data = new KBTDataService();
            Service = new MarketingService();
            Currency = Insert(1, "КурсВалюты", ("ОтносительныйКурс", 2.5M));
            Warehouse = Insert(1, "Склад", ("ВалютаПлатежа", Currency), ("СсылкаНаОрганизацию", Company), ("КодЯзыка", "ru"));
            Shop = Insert(1, "Магазин", ("Название", "Магазин"), ("СсылкаНаСклад", Warehouse), ("АгентскийПроцент", 5));
            Product = Insert(1, "Товар", ("Название", "Чай"));
            var prices = Insert(1, "ПрайсЛист", ("ТипЦен", "Партнерский"), ("ДатаОформления", new DateTime(2020, 1, 1)));
            Insert(prices, "ЭлементПрайсЛиста", ("СсылкаНаДокумент", prices), ("СсылкаНаТовар", Product), ("Цена", 30M));
        }

        public uint Insert(uint parent, string type, params (string Name, object Value)[] props)
        {
            return Client.InsertObject(parent, type, props.ToDictionary(p => p.Name, p => p.Value));
        }

        /// <summary>A partner signed up under the inviter, with the warehouse, a balance and a promo code equal to its login.</summary>
        public uint Partner(uint inviter = Company, decimal balance = 0, string login = null)
        {
            login = login ?? "p" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var id = Data.AddClient(inviter, "Фамилия", login, "Отчество", login + "@mail.test", login, "secret", "test");
            Client.SetObjectValues(id, new Dictionary<string, object>
            {
                { "Название", login }, { "СсылкаНаСклад", Warehouse }, { Inner, balance }, { "ПП.Промокод", login }
            });
            return id;
        }

        /// <summary>A partner who joined ЛС through a promo-code order (its place lies under its inviter's place).</summary>
        public uint MemberLS(uint inviter = Company, decimal balance = 0)
        {
            var id = Partner(inviter, balance);
            Assert.NotEqual(0u, Service.ОформитьОплаченныйЗаказПоПромокоду(Shop, "EXT", Get<string>(id, "ПП.Промокод"), 500, 1250, DateTime.Now, true, 0, "test"));
            return id;
        }

        public T Get<T>(uint id, string path) => Client.GetValue<T>(id, path);

        /// <summary>Objects of the type whose properties equal the given values.</summary>
        public JObject[] Find(string type, params (string Path, object Value)[] conditions)
        {
            var query = new QueryItem(type, Level.Deepest);
            foreach (var condition in conditions)
            {
                query.AddConditionItem(Union.And, condition.Path, Operator.Equal, condition.Value);
            }
            return Client.Search(query).ResultItems();
        }

        /// <summary>The sum of the inner transfers of the article paid to the partner.</summary>
        public decimal Paid(uint partner, string article)
        {
            var query = new QueryItem("ВнутреннийПеревод", Level.Deepest);
            query.AddProperty("СуммаПриход", Function.SUM);
            query.AddConditionItem(Union.None, "СсылкаНаКонтрагента", Operator.Equal, partner);
            query.AddConditionItem(Union.And, "СтатьяДвиженияДенежныхСредств", Operator.Equal, article);
            return Client.Search(query).ResultItem(0).Value<decimal>("СуммаПриход");
        }
    }
}
