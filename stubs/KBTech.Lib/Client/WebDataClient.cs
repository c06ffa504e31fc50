// Stand-in for the data platform's client library KBTech.Lib (not the maker's code): the client that reads and
// writes the objects of the JSON data file named by the app setting 'server'. Sign-in is not rebuilt: domain,
// login and password are taken and not checked.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using KBTech.Lib.Client.Payment;
using KBTech.Lib.Query;
using Newtonsoft.Json.Linq;

namespace KBTech.Lib.Client
{
    public class WebDataClient : IDisposable
    {
        private readonly DataStore store;

        public WebDataClient() : this(ConfigurationManager.AppSettings["server"], ConfigurationManager.AppSettings["domain"],
            ConfigurationManager.AppSettings["login"], ConfigurationManager.AppSettings["password"])
        {
        }

        public WebDataClient(string server, string domain, string login, string password)
        {
            store = DataStore.Open(server);
        }

        public void Dispose()
        {
        }

        public uint InsertObject(uint parent, string type, Dictionary<string, object> props)
        {
            return store.Insert(parent, type, props);
        }

        public void UpdateObjectParent(uint id, uint parent)
        {
            store.SetParent(id, parent);
        }

        public void DeleteObject(uint id)
        {
            store.Delete(id);
        }

        public T GetValue<T>(uint id, string path)
        {
            var value = store.GetValue(id, path);
            return value == null || value.Type == JTokenType.Null ? default(T) : value.ToObject<T>();
        }

        /// <summary>The values keyed by the paths as given, or null when the object does not exist.</summary>
        public JObject GetValues(uint id, params string[] paths)
        {
            return store.GetValues(id, paths);
        }

        public void SetObjectValue(uint id, string name, object value)
        {
            store.SetValues(id, new Dictionary<string, object> { { name, value } });
        }

        public void SetObjectValues(uint id, Dictionary<string, object> values)
        {
            store.SetValues(id, values);
        }

        public SearchResult Search(QueryItem query)
        {
            return new SearchResult(store.Search(query));
        }

        /// <summary>
        /// Records a paid inner transfer and moves the partner's balance named accountName by the sum: up for
        /// Приход, down for Расход. The new balance is kept on the transfer as СуммаОстатокНаСчете.
        /// </summary>
        public uint AddInnerTransfer(string accountName, TransferDirection direction, uint refToOrganization, uint refToPartner,
            uint refToDocument, uint refToPayment, string article, DateTime date, double sum, PaymentMethod method, string comment,
            string documentType = null, string paymentUser = null)
        {
            var amount = Convert.ToDecimal(sum);
            var props = PaymentProps(direction, refToOrganization, refToPartner, refToDocument, article, date, amount, method, comment, paymentUser);
            props.Add("НазваниеСчета", accountName);
            props.Add("СсылкаНаПлатеж", refToPayment);
            lock (DataStore.Sync)
            {
                if (store.GetValue(refToPartner, "id_object") != null)
                {
                    var balance = GetValue<decimal>(refToPartner, accountName) + (direction == TransferDirection.Приход ? amount : -amount);
                    SetObjectValue(refToPartner, accountName, balance);
                    props.Add("СуммаОстатокНаСчете", balance);
                }
                return InsertObject(0, documentType ?? "ВнутреннийПеревод", props);
            }
        }

        /// <summary>Records a bank, cash or internal payment; it moves no balance.</summary>
        public uint AddPayment(TransferDirection direction, uint refToOrganization, uint refToPartner, uint refToDocument, string article,
            DateTime date, double sum, PaymentMethod method, RateOfNDS rate, string comment, string user)
        {
            var props = PaymentProps(direction, refToOrganization, refToPartner, refToDocument, article, date, Convert.ToDecimal(sum), method, comment, user);
            props.Add("СтавкаНдс", rate.ToString());
            return InsertObject(0, "ОперацияБухгалтерскийИНалоговыйУчет", props);
        }

        private static Dictionary<string, object> PaymentProps(TransferDirection direction, uint refToOrganization, uint refToPartner,
            uint refToDocument, string article, DateTime date, decimal sum, PaymentMethod method, string comment, string user)
        {
            var incoming = direction == TransferDirection.Приход;
            return new Dictionary<string, object>
            {
                { "НаправлениеПлатежа", incoming ? "Приход" : "Расход" },
                { "СсылкаНаОрганизацию", refToOrganization },
                { "СсылкаНаКонтрагента", refToPartner },
                { "СсылкаНаДоговор", refToDocument },
                { "СтатьяДвиженияДенежныхСредств", article },
                { "ДатаПлатежа", date },
                { "СуммаПлатежа", sum },
                { incoming ? "СуммаПриход" : "СуммаРасход", sum },
                { "СпособОплаты", method.ToString() },
                { "Название", comment },
                { "СтатусПлатежа", "Оплачен" },
                { "РедакторОбъекта", user }
            };
        }

        private string FilesFolder => Path.Combine(Path.GetDirectoryName(store.FilePath), Path.GetFileNameWithoutExtension(store.FilePath) + ".files");

        /// <summary>Copies the file at path into the store's files folder and returns the stored path.</summary>
        public string WriteFile(string path)
        {
            Directory.CreateDirectory(FilesFolder);
            var stored = Path.Combine(FilesFolder, Guid.NewGuid().ToString("N") + Path.GetExtension(path));
            File.Copy(path, stored);
            return stored;
        }

        public byte[] ReadFile(string storedPath)
        {
            return File.ReadAllBytes(storedPath);
        }

        public void DeleteFile(string storedPath)
        {
            File.Delete(storedPath);
        }
    }

    public class SearchResult
    {
        private readonly JObject[] items;

        internal SearchResult(JObject[] items)
        {
            this.items = items;
        }

        public int ResultCount()
        {
            return items.Length;
        }

        /// <summary>The i-th item, or null past the end.</summary>
        public JObject ResultItem(int i)
        {
            return i < items.Length ? items[i] : null;
        }

        public JObject[] ResultItems()
        {
            return items;
        }
    }
}
