/*
 * Maps application operations onto a remote object store reached through WebDataClient: clients,
 * money transfers and payments, sales and orders, marketing places, files, process records and an
 * event log. Reads build a QueryItem, mostly through CreateQueryItem, which requests only the
 * properties marked with PropertyAttribute on the entity type, and then pass it to the inherited
 * GetInstance or GetList for mapping. Writes fill a dictionary keyed by the store's property names
 * and call InsertObject, whose first argument is the parent object the new record is placed under,
 * or SetObjectValues for updates. Marketing places form a tree whose hash codes, depths and parent
 * links are supplied by callers, and GetClosestUnfilledPlaceId and CacheBinarySubtree read that
 * tree back. The class holds no state between calls.
 */
using KBTech.Lib;
using KBTech.Lib.Client;
using KBTech.Lib.Client.Payment;
using KBTech.Lib.Model;
using KBTech.Lib.Model.Attributes;
using KBTech.Lib.Query;
using KBTech.Lib.Query.Enums;
using Newtonsoft.Json.Linq;
using Solberen.Model.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Solberen.Model
{
    /// <summary>
    /// Declares no fields. Each method that talks to the service directly opens its own
    /// WebDataClient in a using block, so no connection or search result outlives a call, and the
    /// methods can be called in any order.
    /// </summary>
    public class KBTDataService : BaseDataService, IDataService
    {

        /// <summary>
        /// Создаем запрос к сервису данных
        /// </summary>
        QueryItem CreateQueryItem<T>(string type, Level level)
        {
            // The requested columns come only from PropertyAttribute names on T's public
            // properties. A property without the attribute is never requested from the service, so
            // a new entity field needs the attribute before any lookup built here can return it.
            var query = new QueryItem();

            query.AddType(type, level);

            foreach (var p in typeof(T).GetProperties())
            {
                var attr = p.GetCustomAttribute<PropertyAttribute>(true);
                if (attr != null)
                {
                    // Only the attribute's Name reaches the query, so the C# property name and the
                    // stored property name are free to differ.
                    query.AddProperty(attr.Name);
                }
            }

            return query;
        }

        /// <summary>
        /// Регистрация пользователя
        /// </summary>
        /// <param name="inviter_id">Id пригласившего</param>
        public uint AddClient(uint inviter_id, string lastName, string firstName, string middleName, string email, string login, string password, string user)
        {
            // The new client is created as a child of the inviter: inviter_id is both the parent
            // passed to InsertObject and the id used to look up the sponsor reference.
            using (var ds = new WebDataClient())
            {
                if (login != null)
                {
                    // Only the login is trimmed; the names and email are stored as given. Login
                    // and GetClient(string) also trim their input, so lookups by login still match
                    // a value entered with surrounding spaces.
                    login = login.Trim();
                }

                // If no client with this id exists, inviter is null and the sponsor reference
                // below is written as null instead of the call failing here.
                var inviter = GetClient(inviter_id);
                var props = new Dictionary<string, object>();

                props.Add("Паспорт.Имя", firstName);
                props.Add("Паспорт.Фамилия", lastName);
                props.Add("Паспорт.Отчество", middleName);
                props.Add("Контакты.Email", email);

                props.Add("Логин", login);
                props.Add("Пароль", password);
                props.Add("Роль.Клиент", true);
                // The same password is written to both the login password and the transaction
                // password; UpdateClientPassword can later set the two separately.
                props.Add("ТранзакционныйПароль", password);
                props.Add("СсылкаНаСпонсора", inviter?.id_object);
                props.Add("РедакторОбъекта", user); //Кто создал клиента

                // Returns the id the service assigns to the new object.
                return ds.InsertObject(inviter_id, "ФизическоеЛицо", props);
            }
        }

        /// <summary>
        /// Аутентификация
        /// </summary>
        public Individual Login(string login, string password)
        {
            // All three conditions must hold together: trimmed login, exact password and the
            // client role flag. An unknown login, a wrong password and a non-client account
            // therefore all end as the same no-match query. login must not be null, because Trim
            // is called on it.
            var query = CreateQueryItem<Individual>("Контрагент", Level.Deepest);

            query.AddConditionItem(Union.None, "Логин", Operator.Equal, login.Trim());
            query.AddConditionItem(Union.And, "Пароль", Operator.Equal, password);
            query.AddConditionItem(Union.And, "Роль.Клиент", Operator.Equal, true);

            return GetInstance<Individual>(query);
        }

        /// <summary>
        /// Находит клиента
        /// </summary>
        public Individual GetClient(string login)
        {
            // Same lookup as Login without the password condition; login must be non-null because
            // of Trim.
            var query = CreateQueryItem<Individual>("Контрагент", Level.Deepest);

            query.AddConditionItem(Union.None, "Логин", Operator.Equal, login.Trim());
            query.AddConditionItem(Union.And, "Роль.Клиент", Operator.Equal, true);

            return GetInstance<Individual>(query);
        }

        /// <summary>
        /// Находит клиента
        /// </summary>
        public Individual GetClient(uint id_client)
        {
            // Looks up by object id but still requires Роль.Клиент, so the id of a counterparty
            // without that flag yields no match.
            var query = CreateQueryItem<Individual>("Контрагент", Level.Deepest);

            query.AddConditionItem(Union.None, "id_object", Operator.Equal, id_client);
            query.AddConditionItem(Union.And, "Роль.Клиент", Operator.Equal, true);

            return GetInstance<Individual>(query);
        }

        /// <summary>
        /// Возвращает список клиентов.
        /// </summary>
        public IEnumerable<Individual> GetClients(uint id_inviter, int levelFrom = 0, int levelTo = 180)
        {
            var query = CreateQueryItem<Individual>("Контрагент", Level.Deepest);
                        
            // AddPlace restricts the search to the object tree below id_inviter, from levelFrom to
            // levelTo levels down; the defaults 0 and 180 take in the whole range unless the
            // caller narrows it.
            query.AddPlace(id_inviter, levelFrom, levelTo);
            // Union.And joins the role filter to the tree restriction added just above.
            query.AddConditionItem(Union.And, "Роль.Клиент", Operator.Equal, true);

            return base.GetList<Individual>(query);
        }

        /// <summary>
        /// The email is compared exactly as passed, with no trimming, unlike the login lookups.
        /// </summary>
        public Individual GetClientByEmail(string email)
        {
            var query = CreateQueryItem<Individual>("Контрагент", Level.Deepest);

            query.AddConditionItem(Union.None, "Контакты.Email", Operator.Equal, email);
            query.AddConditionItem(Union.And, "Роль.Клиент", Operator.Equal, true);

            return GetInstance<Individual>(query);
        }


        /// <summary>
        /// Возвращает клиента по промо-коду
        /// </summary>
        public Individual GetClientByPromoCode(string promoCode)
        {
            var query = CreateQueryItem<Individual>("Контрагент", Level.Deepest);

            // The promo code is matched exactly; only accounts with the client role can match.
            query.AddConditionItem(Union.None, "ПП.Промокод", Operator.Equal, promoCode);
            query.AddConditionItem(Union.And, "Роль.Клиент", Operator.Equal, true);

            return GetInstance<Individual>(query);
        }

        /// <summary>
        /// Возвращает купон по промо-коду
        /// </summary>
        public Coupon GetCouponByPromoCode(string promoCode)
        {
            // Coupons are matched by promo code alone, with no role or status condition.
            var query = CreateQueryItem<Coupon>("Купон", Level.Deepest);

            query.AddConditionItem(Union.None, "Промокод", Operator.Equal, promoCode);

            return GetInstance<Coupon>(query);
        }

        public string GetPartnerLanguageCode(uint partnerId)
        {
            using (var ds = new WebDataClient())
            {
                // Follows the partner's СсылкаНаСклад reference to read КодЯзыка, so the result
                // depends on the partner's linked store.
                var code = ds.GetValue<string>(partnerId, "СсылкаНаСклад/КодЯзыка");

                // A missing, empty or whitespace-only code falls back to "en", so callers always
                // receive a non-empty code.
                if(string.IsNullOrWhiteSpace(code))
                {
                    code = "en";
                }

                return code;
            }
        }

        public uint? GetPartnerOrganizationRef(uint partnerId)
        {
            using (var ds = new WebDataClient())
            {
                // Read as uint?, so an absent reference can come back as null rather than 0.
                return ds.GetValue<uint?>(partnerId, "СсылкаНаСклад/СсылкаНаОрганизацию");
            }
        }

        /// <summary>
        /// Проверяет, существует ли пользователь с указанным email
        /// </summary>
        public bool IsExistUser(string email)
        {
            // Uses the same filter as GetClientByEmail but only counts matches, so both methods
            // agree on whether an account with that email exists.
            var query = CreateQueryItem<Individual>("Контрагент", Level.Deepest);

            query.AddConditionItem(Union.None, "Контакты.Email", Operator.Equal, email);
            query.AddConditionItem(Union.And, "Роль.Клиент", Operator.Equal, true);

            using (var ds = new WebDataClient())
            {
                // Any match at all, one or several, gives true.
                return ds.Search(query).ResultCount() > 0;
            }
        }

        /// <summary>
        /// Возвращает рефералов дерева.
        /// </summary>
        public IEnumerable<Individual> GetTreeReferals(uint id_inviter)
        {
            var query = CreateQueryItem<Individual>("Контрагент", Level.Deepest);

            // Both conditions use Union.And; the result is the direct referrals, that is, clients
            // whose sponsor reference equals id_inviter, not the placement subtree searched by
            // GetClients.
            query.AddConditionItem(Union.And, "Роль.Клиент", Operator.Equal, true);
            query.AddConditionItem(Union.And, "СсылкаНаСпонсора", Operator.Equal, id_inviter);

            return base.GetList<Individual>(query);
        }

        /// <summary>
        /// Возвращает список покупок.
        /// </summary>
        public IEnumerable<Purchase> GetPurchaseses(uint id_client)
        {
            var query = CreateQueryItem<Purchase>("ПродажаТовара", Level.Deepest);

            // Returns all sale documents referencing the client, with no date range.
            query.AddConditionItem(Union.None, "СсылкаНаКонтрагента", Operator.Equal, id_client);

            return base.GetList<Purchase>(query);
        }

        /// <summary>
        /// Возвращает список товаров для калькуляции.
        /// </summary>
        public IEnumerable<ProductMovingItem> GetProductMovingItems(uint id_client, DateTime? begin, DateTime? end)
        {
            var query = CreateQueryItem<ProductMovingItem>("ЭлементДвиженияТовара", Level.Deepest);

            // Only outgoing movements (Расход on the owning document) are taken. Each optional
            // bound adds one AND condition: begin is inclusive and end exclusive, so a begin at
            // midnight of one day and an end at midnight of the next covers exactly that one day.
            query.AddConditionItem(Union.None, "СсылкаНаДокумент/Направление", Operator.Equal, "Расход");

            if(begin != null)
            {
                query.AddConditionItem(Union.And, "ДатаСоздания", Operator.GreaterThanOrEqual, begin);
            }

            if(end != null)
            {
                query.AddConditionItem(Union.And, "ДатаСоздания", Operator.LessThan, end);
            }

            // An id_client of 0 means no client filter, returning matching items for every
            // counterparty in the range.
            if(id_client > 0)
            {
                query.AddConditionItem(Union.And, "СсылкаНаДокумент/СсылкаНаКонтрагента", Operator.Equal, id_client);
            }

            return base.GetList<ProductMovingItem>(query);
        }

        /// <summary>
        /// Возвращает курс валюты
        /// </summary>
        public decimal GetCurrencyRate(uint currencyId)
        {
            using (var ds = new WebDataClient())
            {
                var query = new QueryItem();

                // Builds a raw query in the Business section instead of using CreateQueryItem,
                // asking only for ОтносительныйКурс.
                query.Section = Sections.Business;

                query.AddType("КурсВалюты", default(Level));
                query.AddConditionItem(Union.None, "id_object", Operator.Equal, currencyId);

                query.AddProperty("ОтносительныйКурс");

                var item = ds.Search(query).ResultItem(0);

                // When the search yields no item, the null-conditional falls back to 0, so a
                // missing rate and a zero rate look the same to the caller.
                return item?.ValueOf<decimal>("ОтносительныйКурс") ?? 0;
            }
        }

        /// <summary>
        /// Читает файл
        /// </summary>
        public byte[] ReadFile(string path)
        {
            using (var ds = new WebDataClient())
            {
                // ReadFile, WriteFile and DeleteFile each hand the path straight to a fresh
                // client. WriteFile returns whatever string the service sends back for the stored
                // file.
                return ds.ReadFile(path);
            }
        }

        /// <summary>
        /// Обновляет изображение клиента
        /// </summary>
        public void UpdateClientAvatar(string path, uint id_client)
        {
            var props = new Dictionary<string, object>();

            // Only the path string is stored in Изображение; the file content itself is handled by
            // the file methods.
            props.Add("Изображение", path);

            using (var ds = new WebDataClient())
            {
                ds.SetObjectValues(id_client, props);
            }
        }

        /// <summary>
        /// Записывает файл
        /// </summary>
        public string WriteFile(string path)
        {
            using (var ds = new WebDataClient())
            {
                return ds.WriteFile(path);
            }
        }

        /// <summary>
        /// Удаляет файл
        /// </summary>
        public void DeleteFile(string path)
        {
            using (var ds = new WebDataClient())
            {
                ds.DeleteFile(path);
            }
        }

        /// <summary>
        /// Возвращает организации
        /// </summary>
        public IEnumerable<Partner> GetOrganizations()
        {
            // Selects counterparties flagged Роль.Организация and reads them with the Individual
            // column set, the same one used by the client lookups.
            var query = CreateQueryItem<Individual>("Контрагент", Level.Deepest);

            query.AddConditionItem(Union.And, "Роль.Организация", Operator.Equal, true);

            return base.GetList<Individual>(query);
        }

        /// <summary>
        /// Возвращает список складов
        /// </summary>
        public IEnumerable<Store> GetStores()
        {
            // No condition: every store is returned.
            var query = CreateQueryItem<Store>("Склад", Level.Deepest);

            return base.GetList<Store>(query);
        }

        /// <summary>
        /// Добавляет внутренний перевод
        /// </summary>
        public uint AddTransfer(uint refToOrganization, uint refToPartner, string receiverLogin, string accountName, decimal sum, string desc, DateTime date, string user)
        {
            // The sender is loaded by id to read its balance and display name; the receiver is
            // looked up by login further down.
            var sender = GetClient(refToPartner);
            decimal ballance = 0;

            // Only the internal account supplies a balance. For any other accountName the balance
            // stays 0, so every positive sum fails the check below. Example: sum 100 on
            // Остаток.ВнутреннийСчет with a balance of 80 throws, and with a balance of 120 it
            // proceeds. A null balance counts as 0.
            if (accountName == "Остаток.ВнутреннийСчет")
            {
                ballance = sender.Ballance_InnerAccount ?? 0;
            }

            // The balance check runs before the receiver lookup, so an insufficient balance is
            // reported even when the receiver login is also wrong.
            if (ballance < sum)
            {
                throw new Exception("Недстаточно средств на счете!");
            }

            var receiver = GetClient(receiverLogin);

            if (receiver == null)
            {
                throw new Exception("Получатель не найден!");
            }

            // Two postings are made through one client. The first is a debit on the sender's
            // chosen account, referencing the receiver. The second is a credit, always on the
            // receiver's Остаток.ВнутреннийСчет whatever accountName was, referencing the sender.
            // Each comment names the other party.
            using (var ds = new WebDataClient())
            {
                //Дебет нашего счета - отправляем
                var senderTransferRef = ds.AddInnerTransfer(accountName, TransferDirection.Debit, refToOrganization, refToPartner, receiver.id_object, 0, "Перевод средств", date, Convert.ToDouble(sum), PaymentMethod.Transfer, desc + " (для " + receiver.ObjectName + ")", null, user);

                //Кредит другого счета - получателя
                ds.AddInnerTransfer("Остаток.ВнутреннийСчет", TransferDirection.Credit, refToOrganization, receiver.id_object, refToPartner, 0, "Перевод средств", date, Convert.ToDouble(sum), PaymentMethod.Transfer, desc + " (от " + sender.ObjectName + ")", null, user);

                // Returns the id of the sender's debit posting, not the receiver's credit.
                return senderTransferRef;
            }
        }

        /// <summary>
        /// Добавляет внутренний перевод
        /// </summary>
        public uint AddInnerTransfer(uint refToOrganization, string accountName, TransferDirection transferDirection, uint refToPartner, uint refToDocument, uint refToPayment, string article, DateTime transderDate, decimal sum, PaymentMethod paymentMethod, string comment, string documentType = null, string paymentUser = null)
        {
            using (var ds = new WebDataClient())
            {
                // Only reorders the arguments for the client call and converts sum from decimal to
                // double, the type the client method takes.
                return ds.AddInnerTransfer(accountName, transferDirection, refToOrganization, refToPartner, refToDocument, refToPayment, article, transderDate, Convert.ToDouble(sum), paymentMethod, comment, documentType, paymentUser);
            }
        }

        /// <summary>
        /// Cоздаем контроллируемый платеж
        /// </summary>
        public uint CreateExpectedPayment(string accountName, DateTime date, TransferDirection direction, uint refToOrganization, uint refToOrganizationSource, uint refToPartner, uint refToDocument, string article, decimal sum, string comment, string documentType, string user)
        {
            using (var ds = new WebDataClient())
            {
                var props = new Dictionary<string, object>();

                props.Add("ДатаПлатежа", date);

                // Credit is stored as incoming (Приход) with СуммаПриход. Every other direction,
                // Debit included, is stored as outgoing (Расход) with СуммаРасход. СуммаПлатежа
                // carries the sum in both cases.
                if (direction == TransferDirection.Credit)
                {
                    props.Add("НаправлениеПлатежа", "Приход");
                    props.Add("СуммаПриход", sum);
                }
                else
                {
                    props.Add("НаправлениеПлатежа", "Расход");
                    props.Add("СуммаРасход", sum);
                }

                props.Add("СсылкаНаДоговор", refToDocument);
                props.Add("СсылкаНаКонтрагента", refToPartner);
                props.Add("СсылкаНаОрганизацию", refToOrganization);

                // A source organization of 0 means none, so the property is left out instead of
                // being stored as 0.
                if (refToOrganizationSource > 0)
                {
                    props.Add("СсылкаНаОрганизациюИсточник", refToOrganizationSource);
                }

                props.Add("СтатьяДвиженияДенежныхСредств", article);
                props.Add("СуммаПлатежа", sum);
                // New expected payments always start as unpaid.
                props.Add("СтатусПлатежа", "Не оплачен");
                props.Add("Название", comment);
                props.Add("НазваниеСчета", accountName);

                props.Add("РедакторОбъекта", user);

                // A null or empty documentType falls back to ОжидаемыйПлатеж, so callers can pass
                // a subtype or nothing.
                if (string.IsNullOrEmpty(documentType))
                {
                    documentType = "ОжидаемыйПлатеж";
                }

                // The payment is created as a child of the document it refers to.
                return ds.InsertObject(refToDocument, documentType, props);
            }
        }

        /// <summary>
        /// Возвращает денежные операции пользователя
        /// </summary>
        public IEnumerable<MoneyOperation> GetMoneyOperations(uint refToPartner, DateTime? begin, DateTime? end, string filter)
        {
            var query = CreateQueryItem<MoneyOperation>("ОперацияБухгалтерскийИНалоговыйУчет", Level.Deepest);

            // Results come newest first by payment date. Both date bounds here are inclusive,
            // while GetInnerTransfers(string, ...) and GetProductMovingItems use an exclusive end.
            query.AddOrder("ДатаПлатежа", Direction.DESC);

            query.AddConditionItem(Union.None, "СсылкаНаКонтрагента", Operator.Equal, refToPartner);

            if (begin != null)
            {
                query.AddConditionItem(Union.And, "ДатаПлатежа", Operator.GreaterThanOrEqual, begin);
            }

            if (end != null)
            {
                query.AddConditionItem(Union.And, "ДатаПлатежа", Operator.LessThanOrEqual, end);
            }

            if (!string.IsNullOrWhiteSpace(filter))
            {
                // The filter is trimmed and wrapped in % so it matches anywhere in Название; a
                // null or whitespace filter adds no condition.
                query.AddConditionItem(Union.And, "Название", Operator.Like, "%" + filter.Trim() + "%");
            }

            return base.GetList<MoneyOperation>(query);
        }

        /// <summary>
        /// Возвращает операции с внутренним счетом
        /// </summary>
        public IEnumerable<InnerTransfer> GetInnerTransfers(uint refToPartner, string accountName, DateTime? begin, DateTime? end, uint? refToOrder, string filter)
        {
            var query = CreateQueryItem<InnerTransfer>("ВнутреннийПеревод", Level.Deepest);

            query.AddOrder("ДатаПлатежа", Direction.DESC);
            // The partner and account conditions are always applied; the remaining ones only when
            // their arguments are given.
            query.AddConditionItem(Union.None, "СсылкаНаКонтрагента", Operator.Equal, refToPartner);
            query.AddConditionItem(Union.And, "НазваниеСчета", Operator.Equal, accountName);

            if (begin != null)
            {
                query.AddConditionItem(Union.And, "ДатаПлатежа", Operator.GreaterThanOrEqual, begin);
            }

            if (end != null)
            {
                query.AddConditionItem(Union.And, "ДатаПлатежа", Operator.LessThanOrEqual, end);
            }

            // refToOrder is applied only when it has a value; null means transfers for all orders.
            if(refToOrder.HasValue)
            {
                query.AddConditionItem(Union.And, "СсылкаНаДоговор", Operator.Equal, refToOrder);
            }

            if (!string.IsNullOrWhiteSpace(filter))
            {
                query.AddConditionItem(Union.And, "Название", Operator.Like, "%" + filter.Trim() + "%");
            }

            return base.GetList<InnerTransfer>(query);
        }

        /// <summary>
        /// Возвращает операции с внутренним счетом
        /// </summary>
        public IEnumerable<InnerTransfer> GetInnerTransfers(string accountName, DateTime? begin = null, DateTime? end = null)
        {
            // Lists one account's transfers across all partners. begin is inclusive and end
            // exclusive, unlike the overload above, where both are inclusive.
            var query = CreateQueryItem<InnerTransfer>("ВнутреннийПеревод", Level.Deepest);

            query.AddOrder("ДатаПлатежа", Direction.DESC);
            query.AddConditionItem(Union.And, "НазваниеСчета", Operator.Equal, accountName);

            if (begin != null)
            {
                query.AddConditionItem(Union.And, "ДатаПлатежа", Operator.GreaterThanOrEqual, begin);
            }

            if (end != null)
            {
                query.AddConditionItem(Union.And, "ДатаПлатежа", Operator.LessThan, end);
            }
            
            return base.GetList<InnerTransfer>(query);
        }

        public void UpdateClientPassword(uint id_client, string password, string transactionPassword)
        {
            using (var ds = new WebDataClient())
            {
                var props = new Dictionary<string, object>();

                // Both passwords are written in a single SetObjectValues call, so they are set
                // together.
                props.Add("Пароль", password);
                props.Add("ТранзакционныйПароль", transactionPassword);

                ds.SetObjectValues(id_client, props);
            }
        }

        public void UpdateClientProfile(uint id_client, string email)
        {
            using (var ds = new WebDataClient())
            {
                // Only Контакты.Email is changed; the other profile fields stay as they are.
                ds.SetObjectValue(id_client, "Контакты.Email", email);
            }
        }

        /// <summary>
        /// Возвращает список товаров.
        /// </summary>
        public IEnumerable<Product> GetProducts()
        {
            // No condition: the full product list is returned.
            var query = CreateQueryItem<Product>("Товар", Level.Deepest);

            return base.GetList<Product>(query);
        }

        public decimal GetProductPrice(uint id_product, string priceType, DateTime currentDate)
        {
            var price = 0M;

            // Lists the columns explicitly instead of using CreateQueryItem; the rows are mapped
            // into PriceListItem below.
            var query = new QueryItem("ЭлементПрайсЛиста", // тип объекта
                                        "СсылкаНаТовар", //ссылка на товар чей новый тариф записываем
                                        "СсылкаНаДокумент/ДатаОформления", //Дата записи тарифа для определения какой тариф записан раньше
                                        "СсылкаНаДокумент/ТипЦен", //Тип Цен BY_PRICE.
                                        "Цена"); // Новый тариф.

            // Newest price list first. Combined with the date condition below, the first row is
            // the latest price recorded on or before currentDate. Example: prices of 10 dated day
            // 1 and 12 dated day 5; a currentDate of day 3 gives 10, and day 6 gives 12.
            query.AddOrder("СсылкаНаДокумент/ДатаОформления", Direction.DESC); //Отсортировать по убывания.

            query.AddConditionItem(Union.None, "СсылкаНаДокумент/ТипЦен", Operator.Equal, priceType); //Условие тип цен из Базового прайс-листа;
            query.AddConditionItem(Union.And, "СсылкаНаТовар", Operator.Equal, id_product); //Условие указанного ID Товара.
            // The bound is inclusive, so a price list dated exactly currentDate already applies.
            query.AddConditionItem(Union.And, "СсылкаНаДокумент/ДатаОформления", Operator.LessThanOrEqual, currentDate); //Условие записи прайс-листа не позже чем устанавливаемый.

            var item = GetInstance<PriceListItem>(query);

            if (item != null)
            {
                // No matching row, or a row without a price, leaves the result at 0.
                price = item.Price.GetValueOrDefault();
            }

            return price;
        }

        /// <summary>
        /// Возвращает список маркетинг плана.
        /// </summary>
        public IEnumerable<T> GetMarketingPlans<T>() where T : MarketingPlan, new()
        {
            // Columns come from MarketingPlan's attributed properties, not T's, so attributed
            // properties declared only on T are not requested; the rows are then mapped into T.
            var query = CreateQueryItem<MarketingPlan>("МаркетингПлан", Level.Deepest);

            return base.GetList<T>(query);
        }

        public T GetMarketingPlan<T>(uint refToMarketingPlan) where T : MarketingPlan, new()
        {
            var query = CreateQueryItem<MarketingPlan>("МаркетингПлан", Level.Deepest);

            // Looks up a single plan by object id; the columns come from MarketingPlan as in
            // GetMarketingPlans.
            query.AddConditionItem(Union.And, "id_object", Operator.Equal, refToMarketingPlan);

            return GetInstance<T>(query);
        }

        /// <summary>
        /// Возвращает место маркетинга.
        /// </summary>
        public T GetPlace<T>(uint id_place) where T : MarketingPlace, new()
        {
            // Unlike the plan lookups, the columns come from T itself, so a subclass's attributed
            // properties are requested as well.
            var query = CreateQueryItem<T>("МаркетинговоеМесто", Level.Deepest);

            query.AddConditionItem(Union.None, "id_object", Operator.Equal, id_place);

            return GetInstance<T>(query);
        }

        /// <summary>
        /// Возвращает все места по id маркетинга.
        /// </summary>
        public IEnumerable<T> GetPlaces<T>(uint refToMarketing) where T : MarketingPlace, new()
        {
            var query = CreateQueryItem<T>("МаркетинговоеМесто", Level.Deepest);

            // Returns every place of one marketing plan, across all partners.
            query.AddConditionItem(Union.None, "СсылкаНаМаркетинг", Operator.Equal, refToMarketing);

            return base.GetList<T>(query);
        }

        /// <summary>
        /// Возвращает количество маркетинговых мест клиента
        /// </summary>
        public int GetMarketingPlaceCount(uint refToMarketing, uint refToClient)
        {
            var query = new QueryItem();

            // Counts only; no properties are requested, and the count is cast to int.
            query.AddType("МаркетинговоеМесто", Level.Deepest);
            query.AddConditionItem(Union.None, "СсылкаНаМаркетинг", Operator.Equal, refToMarketing);
            query.AddConditionItem(Union.And, "СсылкаНаКонтрагента", Operator.Equal, refToClient);

            using (var ds = new WebDataClient())
            {
                return (int)ds.Search(query).ResultCount();
            }
        }

        /// <summary>
        /// Делаем место активным
        /// </summary>
        public void SetPlaceActive(uint refToPlace, bool? isActive)
        {
            using (var ds = new WebDataClient())
            {
                // null is passed through, so the flag can be cleared as well as set.
                ds.SetObjectValue(refToPlace, "Активно", isActive);
            }
        }

        /// <summary>
        /// Возвращает все места клиента по id маркетинга.
        /// </summary>
        public IEnumerable<T> GetPlaces<T>(uint refToMarketing, uint refToPartner) where T : MarketingPlace, new()
        {
            var query = CreateQueryItem<T>("МаркетинговоеМесто", Level.Deepest);

            query.AddConditionItem(Union.None, "СсылкаНаМаркетинг", Operator.Equal, refToMarketing);
            // Narrows GetPlaces(refToMarketing) to one partner's places in that plan.
            query.AddConditionItem(Union.And, "СсылкаНаКонтрагента", Operator.Equal, refToPartner);

            return base.GetList<T>(query);
        }

        /// <summary>
        /// Увеличивает количество занятых мест на 1
        /// </summary>
        public void IncrementNumberOfOccupiedPlaces(uint id_place)
        {
            using (var ds = new WebDataClient())
            {
                // Reads the current ЗанятоМест and writes it back plus one in two separate calls,
                // so 2 occupied becomes 3.
                var occupiedPlaces = ds.GetValue<int>(id_place, "ЗанятоМест");

                ds.SetObjectValue(id_place, "ЗанятоМест", ++occupiedPlaces);
            }
        }

        /// <summary>
        /// Добавляет маркетинговое место
        /// </summary>
        public uint AddPlace(uint refToMarketingPlan, uint refToPartner, uint? refToRoot, uint? refToInviter, int deep, bool? isActive, int? pos, string name, string alias, string rank, double entrySum, DateTime creationDate, string hashCode, string user)
        {
            using (var ds = new WebDataClient())
            {
                var props = new Dictionary<string, object>();

                // Depth, position, hash code and links all come from the caller. Nothing is
                // computed here, so keeping ХэшКод and Глубина consistent with the chosen parent
                // is up to the caller.
                props.Add("Глубина", deep);
                props.Add("Активно", isActive);
                props.Add("Название", name);
                props.Add("Алиас", alias);
                props.Add("Ранг", rank);
                props.Add("ДатаСоздания", creationDate);

                props.Add("СсылкаНаМаркетинг", refToMarketingPlan);
                props.Add("СсылкаНаВышестоящего", refToInviter);
                props.Add("СсылкаНаКонтрагента", refToPartner);
                props.Add("СсылкаНаКорень", refToRoot);

                props.Add("СуммаВхода", entrySum);
                props.Add("Сортировка.Позиция", pos);
                props.Add("ХэшКод", hashCode);
                props.Add("РедакторОбъекта", user);

                //Если в переменной refToInviter ничего нет
                if (refToInviter == null)
                {
                    // With no inviter the place is created directly under the marketing plan
                    // object; otherwise it goes under the inviter's place, so the object tree
                    // follows the placement tree.
                    return ds.InsertObject(refToMarketingPlan, "МаркетинговоеМесто", props);
                }

                return ds.InsertObject(refToInviter.Value, "МаркетинговоеМесто", props);
            }
        }

        public void UpdateMarketingPlace(uint id_object, int? position, uint? refToRoot, uint? refToParent, int? numberOfOccupiedPlaces, int? numberOfReferals, string placeHashCode, int deep)
        {
            // Loads the place first so its current parent can be compared with the new one.
            var place = GetPlace<MarketingPlace>(id_object);

            using (var ds = new WebDataClient())
            {
                // The object is moved only when the parent changes. A null new parent moves it
                // under its marketing plan, as AddPlace does; if RefToMarketingPlan is also null,
                // GetValueOrDefault gives 0.
                if (place.RefToParent != refToParent)
                {
                    ds.UpdateObjectParent(id_object, refToParent ?? place.RefToMarketingPlan.GetValueOrDefault());
                }

                // Every argument goes into the update, null ones included, so a caller cannot use
                // null to mean that a field should stay unchanged.
                var props = new Dictionary<string, object>();

                props.Add("Сортировка.Позиция", position);
                props.Add("СсылкаНаКорень", refToRoot);
                props.Add("СсылкаНаВышестоящего", refToParent);
                props.Add("ЗанятоМест", numberOfOccupiedPlaces);
                props.Add("КоличествоПриглашенных", numberOfReferals);
                props.Add("ХэшКод", placeHashCode);
                props.Add("Глубина", deep);
                
                ds.SetObjectValues(id_object, props);
            }
        }

        /// <summary>
        /// Cоздаем документ продажи товара
        /// </summary>
        public uint SellProduct(uint refToOrganization, uint refToStore, uint refToPartner, uint refToOrder, string priceType, DateTime date, string user, params ProductItem[] items)
        {
            // A line total is Price × Count + SumMarkup − SumDiscount, floored at 0: for example
            // 10 × 3 + 2 − 40 = −8 is stored as 0. The document Сумма is the sum of these floored
            // totals. The same formula is repeated per item below and in CreateProductOrder, so
            // all copies must change together.
            var amount = 0M;

            foreach (var product in items)
            {
                var sum = product.Price * product.Count + product.SumMarkup - product.SumDiscount;

                if (sum < 0)
                {
                    sum = 0;
                }

                amount += sum;
            }

            using (var ds = new WebDataClient())
            {
                //Ищем папку продажи
                var query = new QueryItem();

                // Looks for the sales folder by name within the AddPlace range below. If none is
                // found, parentRef stays 0 and the document is inserted with parent 0.
                query.AddType("Папка", Level.Deepest);
                query.AddConditionItem(Union.None, "Название", Operator.Equal, "Продажи товара");
                query.AddPlace(1, 1, 2);

                var folder = ds.Search(query);
                uint parentRef = 0;

                if (folder.ResultCount() > 0)
                {
                    parentRef = folder.ResultItem(0).Value<uint>("id_object");
                }

                var props = new Dictionary<string, object>();

                props.Add("СсылкаНаОрганизацию", refToOrganization);
                props.Add("СсылкаНаСклад", refToStore);

                props.Add("СсылкаНаКонтрагента", refToPartner);
                props.Add("СсылкаНаЗаказ", refToOrder);
                props.Add("Направление", "Расход");
                props.Add("ТипЦен", priceType);
                props.Add("ДатаОформления", date);

                props.Add("Сумма", amount);

                props.Add("РедакторОбъекта", user);

                // The document is created first because every item needs its id, both as
                // СсылкаНаДокумент and as its parent.
                var productMovingRef = ds.InsertObject(parentRef, "ПродажаТовара", props);

                //Вставляем элементы
                foreach (var product in items)
                {
                    var p1 = new Dictionary<string, object>();

                    p1.Add("СсылкаНаТовар", product.RefToProduct);
                    p1.Add("СсылкаНаДокумент", productMovingRef);
                    p1.Add("Количество", product.Count);
                    p1.Add("Цена", product.Price);

                    p1.Add("РедакторОбъекта", user);

                    // Uses the same floored formula as the total above, so the stored item sums
                    // add up to the document's Сумма.
                    var sum = product.Price * product.Count + product.SumMarkup - product.SumDiscount;

                    if (sum < 0)
                    {
                        sum = 0;
                    }

                    p1.Add("Сумма", sum);
                    p1.Add("СуммаНаценки", product.SumMarkup);
                    p1.Add("СуммаСкидки", product.SumDiscount);

                    ds.InsertObject(productMovingRef, "ЭлементДвиженияТовара", p1);
                }

                return productMovingRef;
            }
        }

        /// <summary>
        /// Создаем документ Заказ с sub элементами.
        /// </summary>
        public uint CreateProductOrder(uint refToOrganization, uint refToPartner, string priceType, DateTime date, bool prepaid, string user, params ProductItem[] products)
        {
            // Computes the order total with the same floored formula as SellProduct, creates the
            // order through CreateOrder, then adds each item under it.
            var amount = 0M;

            foreach (var product in products)
            {
                var sum = product.Price * product.Count + product.SumMarkup - product.SumDiscount;

                if (sum < 0)
                {
                    sum = 0;
                }

                amount += sum;
            }

            // CreateOrder opens and disposes its own client, so the order already exists with its
            // final total before any item is inserted.
            var refToOrder = CreateOrder(refToOrganization, refToPartner, priceType, date, prepaid, user, amount);

            using (var ds = new WebDataClient())
            {
                foreach (var product in products)
                {
                    var p1 = new Dictionary<string, object>();

                    p1.Add("СсылкаНаТовар", product.RefToProduct);
                    p1.Add("СсылкаНаДокумент", refToOrder);
                    p1.Add("Количество", product.Count);
                    p1.Add("Цена", product.Price);
                    p1.Add("РедакторОбъекта", user);

                    var sum = product.Price * product.Count + product.SumMarkup - product.SumDiscount;

                    if (sum < 0)
                    {
                        sum = 0;
                    }

                    p1.Add("Сумма", sum);
                    p1.Add("СуммаНаценки", product.SumMarkup);
                    p1.Add("СуммаСкидки", product.SumDiscount);

                    // Items are stored as ЭлементДвиженияТовара children of the order, the same
                    // type SellProduct uses for sale lines.
                    ds.InsertObject(refToOrder, "ЭлементДвиженияТовара", p1);
                }
            }

            return refToOrder;
        }

        /// <summary>
        /// Создаем документ Заказ.
        /// </summary>
        public uint CreateOrder(uint refToOrganization, uint refToPartner, string priceType, DateTime date, bool prepaid, string user, decimal СуммаЗаказа)
        {
            using (var ds = new WebDataClient())
            {
                //Ищем папку продажи
                var query = new QueryItem();

                // Same folder lookup as SellProduct; with no folder the order goes under parent 0.
                query.AddType("Папка", Level.Deepest);
                query.AddConditionItem(Union.None, "Название", Operator.Equal, "Продажи товара");
                query.AddPlace(1, 1, 2);

                var folder = ds.Search(query);
                uint parentRef = 0;

                if (folder.ResultCount() > 0)
                {
                    parentRef = folder.ResultItem(0).Value<uint>("id_object");
                }

                var props = new Dictionary<string, object>();

                props.Add("СсылкаНаОрганизацию", refToOrganization);
                props.Add("СсылкаНаКонтрагента", refToPartner);
                props.Add("ТипЦен", priceType);
                props.Add("ДатаОформления", date);
                
                props.Add("Оплачен", prepaid);

                // prepaid sets both the Оплачен flag and the Статус text, while СтатусОбработки
                // always starts at Ожидает обработки.
                if (prepaid)
                {
                    props.Add("Статус", "Предоплачен");
                }
                else
                {
                    props.Add("Статус", "Ожидает оплаты");
                }              

                props.Add("СтатусОбработки", "Ожидает обработки");
                props.Add("РедакторОбъекта", user);
                // The total is stored as given; it is not checked against any items.
                props.Add("Сумма", СуммаЗаказа);

                return ds.InsertObject(parentRef, "ЗаказТовара", props);
            }
        }

        /// <summary>
        /// Ищет ближайшее незаполненное место
        /// </summary>
        public uint GetClosestUnfilledPlaceId(uint id_root, int wideLimit)
        {
            using (var ds = new WebDataClient())
            {
                // Reads the root's hash so that the search below can be limited to the root and
                // its descendants by prefix.
                var hash = ds.GetValue<string>(id_root, "hash");

                var query = new QueryItem();

                query.AddType("МаркетинговоеМесто", Level.Deepest);
                query.AddProperty("ХэшКод");

                //https://en.wikipedia.org/wiki/Operator_precedence

                //AND имеет больший приоритет нежели OR

                var innerQueryCollection = query.AddConditionCollection(Union.And);

                //Вложенный запрос
                innerQueryCollection.AddConditionItem(Union.None, "ЗанятоМест", Operator.LessThan, wideLimit);
                // Together with the first condition of the collection, this forms (ЗанятоМест <
                // wideLimit OR ЗанятоМест IS NULL), which is joined by AND to the prefix condition
                // below, so the OR cannot widen the prefix match.
                innerQueryCollection.AddConditionItem(Union.Or, "ЗанятоМест", Operator.IsNULL);

                // LIKE hash + "%" matches the root itself and every place whose hash extends it.
                // The two orders that follow sort by ХэшКод length, longest first, then ascending,
                // and the first row is taken: the deepest qualifying place, and among equally deep
                // ones the lowest code. Example: candidates with codes of length 4, 6 and 6 give
                // the lower of the two length-6 codes.
                query.AddConditionItem(Union.And, "hash", Operator.Like, hash + "%");

                //Сортируем по убыванию, чтобы получить самый глубокий Хэш
                //Через сортировку вернется самий глубокий хэш, которй указывает на мессто у которого пока нет детей
                query.AddOrder("ХэшКод", Direction.LengthDESC);

                //Затем из этого списка отсортируем этот список по возрастанию, что-таким образом получить SingleOrDefault отсортированых записей
                query.AddOrder("ХэшКод", Direction.ASC);

                //в Кэш не сохраняем
                return ds.Search(query).ResultItem(0).Value<uint>("id_object");
            }
        }
        
        public uint AddPointTransfer(uint refToOrganization, string accountName, TransferDirection transferDirection, uint refToPartner, uint refToDocument, uint refToPlace, uint refToPayment, string article, DateTime transderDate, double sum, PaymentMethod paymentMethod, string comment, string documentType, string user)
        {
            using (var ds = new WebDataClient())
            {
                // Creates the transfer like AddInnerTransfer, but takes sum as a double directly.
                var id = ds.AddInnerTransfer(accountName, transferDirection, refToOrganization, refToPartner, refToDocument, refToPayment, article, transderDate, sum, paymentMethod, comment, documentType, user);
                // A second call on the same client then links the new transfer to its marketing
                // place.
                ds.SetObjectValue(id, "СсылкаНаМесто", refToPlace);
                return id;
            }
        }

        public void Reset(bool fill)
        {

        }

        /// <summary>
        /// Возвращает количество маркетинговых мест.
        /// </summary>
        public int GetMarketingPlaceCount(uint refToMarketing)
        {
            // Counts every place in the plan, across all partners.
            var query = new QueryItem();

            query.AddType("МаркетинговоеМесто", Level.Deepest);
            query.AddConditionItem(Union.None, "СсылкаНаМаркетинг", Operator.Equal, refToMarketing);

            using (var ds = new WebDataClient())
            {
                return (int)ds.Search(query).ResultCount();
            }
        }

        /// <summary>
        /// Возвращает сумму оплаченных заказов
        /// </summary>
        public decimal GetOrdersPaidSum(uint partnerId, DateTime? begin, DateTime? end)
        {
            using (var ds = new WebDataClient())
            {
                var query = new QueryItem();

                query.AddType("ЗаказТовара", Level.Deepest);
                // Asks the service to compute SUM(Сумма) over paid orders of one partner; both
                // payment date bounds are inclusive.
                query.AddProperty("Сумма", Function.SUM);
                query.AddConditionItem(Union.None, "Статус", Operator.Equal, "Оплачен");
                query.AddConditionItem(Union.And, "СсылкаНаКонтрагента", Operator.Equal, partnerId);

                if (begin != null)
                {
                    query.AddConditionItem(Union.And, "ДатаОплаты", Operator.GreaterThanOrEqual, begin);
                }

                if (end != null)
                {
                    query.AddConditionItem(Union.And, "ДатаОплаты", Operator.LessThanOrEqual, end);
                }

                var items = ds.Search(query);
                items.ResultItems();

                // The aggregate comes back as a single row; an empty result gives 0.
                if (items.ResultCount() > 0)
                {
                    return items.ResultItem(0).ValueOf<decimal>("Сумма");
                }

                return 0;
            }
        }

        /// <summary>
        /// Возвращает оплаченные заказы
        /// </summary>
        public IEnumerable<ProductOrder> GetPaidOrders(uint? partnerId, DateTime? begin, DateTime? end)
        {
            using (var ds = new WebDataClient())
            {
                var query = CreateQueryItem<ProductOrder>("ЗаказТовара", Level.Deepest);
                
                // Only orders with Статус Оплачен are listed. A null partnerId lists them for all
                // partners, and end is exclusive here, unlike GetOrdersPaidSum.
                query.AddConditionItem(Union.None, "Статус", Operator.Equal, "Оплачен");
                
                if(partnerId != null)
                {
                    query.AddConditionItem(Union.And, "СсылкаНаКонтрагента", Operator.Equal, partnerId);
                }

                if (begin != null)
                {
                    query.AddConditionItem(Union.And, "ДатаОплаты", Operator.GreaterThanOrEqual, begin);
                }

                if (end != null)
                {
                    query.AddConditionItem(Union.And, "ДатаОплаты", Operator.LessThan, end);
                }

                return base.GetList<ProductOrder>(query);
            }
        }


        /// <summary>
        /// Возвращает товар.
        /// </summary>
        public T GetProduct<T>(uint id_object) where T : Product, new()
        {
            // Columns come from Product's attributed properties, then the row is mapped into T.
            var query = CreateQueryItem<Product>("Товар", Level.Deepest);

            query.AddConditionItem(Union.None, "id_object", Operator.Equal, id_object);

            return GetInstance<T>(query);
        }

        public void SetPlaceStepCount(uint id_object, int? value)
        {
            using (var ds = new WebDataClient())
            {
                // null is passed through, so the step count can be cleared.
                ds.SetObjectValue(id_object, "КоличествоШагов", value);
            }
        }

        public IEnumerable<ValueMoving> GetValueMovings(DateTime endDate)
        {
            var query = CreateQueryItem<ValueMoving>("ПереводБаллов", Level.Deepest);

            // Only an inclusive upper bound; there is no lower date limit, and the condition
            // starts with Union.And.
            query.AddConditionItem(Union.And, "ДатаПлатежа", Operator.LessThanOrEqual, endDate);

            return base.GetList<ValueMoving>(query);
        }

        public void UpdateMarketingPlanNextCalcDate(uint id_object, DateTime? value)
        {
            using (var ds = new WebDataClient())
            {
                // null is passed through, so the next calculation date can be cleared.
                ds.SetObjectValue(id_object, "ДатаСледующегоРасчета", value);
            }
        }

        public void SetPlaceAutoBuyingNextDate(uint id_object, DateTime? value)
        {
            using (var ds = new WebDataClient())
            {
                // null is passed through, so the next auto-buy date can be cleared.
                ds.SetObjectValue(id_object, "АвтоПокупка.ДатаСледующегоСписания", value);
            }
        }

        public void SetPlaceDeep(uint id_place, int deep)
        {
            using (var ds = new WebDataClient())
            {
                var props = new Dictionary<string, object>();

                // Writes only Глубина; the hash code and parent links stay unchanged.
                props.Add("Глубина", deep);

                ds.SetObjectValues(id_place, props);
            }
        }


        public void SetPlaceHashCode(uint id_place, string hashCode)
        {
            using (var ds = new WebDataClient())
            {
                var props = new Dictionary<string, object>();

                // Writes only ХэшКод, so a place's descendants keep their old codes unless the
                // caller updates them too.
                props.Add("ХэшКод", hashCode);

                ds.SetObjectValues(id_place, props);
            }
        }

        public void SetPlaceNumberOfOccupiedPlaces(uint id_place, int? numberOfOccupiedPlaces)
        {
            using (var ds = new WebDataClient())
            {
                var props = new Dictionary<string, object>();

                // Writes only ЗанятоМест, and null is passed through.
                props.Add("ЗанятоМест", numberOfOccupiedPlaces);

                ds.SetObjectValues(id_place, props);
            }
        }

        /// <summary>
        /// Records a process with the status Запущен and returns its id, which is what
        /// FinishProcess takes. DateTime.Now is local time and is read separately for the creation
        /// and start dates.
        /// </summary>
        public uint StartProcess(string name, string user)
        {
            using (var ds = new WebDataClient())
            {
                var props = new Dictionary<string, object>();

                props.Add("Название", name);
                props.Add("Статус", "Запущен");
                props.Add("ДатаСоздания", DateTime.Now);
                props.Add("ДатаНачала", DateTime.Now);
                props.Add("РедакторОбъекта", user);
                
                return ds.InsertObject(3703, "Процесс", props);
            }
        }

        /// <summary>
        /// error selects Ошибка instead of Завершен; result becomes the comment and defaults to an
        /// empty string.
        /// </summary>
        public void FinishProcess(uint id_object, string result = "", bool error = false)
        {
            using (var ds = new WebDataClient())
            {
                var props = new Dictionary<string, object>();

                props.Add("ДатаЗавершения", DateTime.Now);
                props.Add("Комментарий", result);

                if (error) props.Add("Статус", "Ошибка");
                else props.Add("Статус", "Завершен");

                ds.SetObjectValues(id_object, props);
            }
        }


        /// <summary>
        /// Returns before the insert finishes. The work runs on the thread pool and the task is
        /// neither awaited nor stored, so exceptions inside it never reach the caller and the entry
        /// may be written after later calls have run.
        /// </summary>
        public void Log(string name, string message, string user)
        {
            //Это для того чтобы не ждать выполнения вставки
            Task.Run(() =>
            {
                using (var ds = new WebDataClient())
                {
                    var props = new Dictionary<string, object>();

                    props.Add("Название", name);
                    props.Add("ДатаСоздания", DateTime.Now);
                    props.Add("Комментарий", message);
                    props.Add("РедакторОбъекта", user);

                    return ds.InsertObject(11973, "ЭлементЖурналаСобытий", props);
                }
            });
        }

        public void ClearLog()
        {
            // Runs in the background like Log. It searches the log items in the Business section
            // and deletes them one at a time, ignoring a failure on any one item so the remaining
            // ones are still tried.
            Task.Run(() =>
            {
                using (var ds = new WebDataClient())
                {
                    var query = new QueryItem();

                    query.Section = Sections.Business;

                    query.AddType("ЭлементЖурналаСобытий");

                    foreach (JObject item in ds.Search(query).ResultItems())
                    {
                        try
                        {
                            ds.DeleteObject(item.Value<uint>("id_object"));
                        }
                        catch { }
                    }
                }
            });
        }
        
        public InvestProgram GetInvestProgram(uint id)
        {
            // Calls the base class's CreateQueryItem and GetInstance explicitly rather than this
            // class's private builder.
            var query = base.CreateQueryItem<InvestProgram>("ИнвестиционнаяПрограмма", Level.Deepest);

            query.AddConditionItem(Union.None, "id_object", Operator.Equal, id);

            return base.GetInstance<InvestProgram>(query);
        }

        /// <summary>
        /// Удаляет объекты по запросу, за один запрос удается удалить только 500 записей
        /// </summary>
        public void DeleteObjectsAsync(QueryItem query)
        {
            // Runs on the caller's thread. It sets Section to Business on the caller's own query
            // object, so the change remains visible to the caller afterwards.
            using (var ds = new WebDataClient())
            {
                query.Section = Sections.Business;

                // Only the items returned by this one search are deleted, and a failure on any one
                // item is swallowed so the loop moves on.
                foreach (JObject item in ds.Search(query).ResultItems())
                {
                    try
                    {
                        ds.DeleteObject(item.Value<uint>("id_object"));
                    }
                    catch { }
                }
            }
        }
        
        /// <summary>
        /// Загружает всю дочернюю ветвь в бинарное дерево.
        /// Так-как уровни у нас 180 получаются огромные запросы.
        /// Поэтому приходится обрезать дерево до указанной глубины затем спускаемся на один уровень вниз.
        /// 
        /// Работа ведется только до окончательного заполнения последнего уровня (если он строго бинарный).
        /// </summary>
        public List<T> CacheBinarySubtree<T>(uint СсылкаНаМестоАгента, int НомерНачальногоУровня = 0, int КоличествоУровнейВниз = 0, string КодПрограммы = "") where T : MarketingPlace, new()
        {
            // result keeps the places in processing order; parentIds maps a place id to how many
            // already-processed places name it as their parent.
            var result = new List<T>();
            var parentIds = new Dictionary<uint, int>();
            
            var query = CreateQueryItem<T>("МаркетинговоеМесто", Level.Deepest);

            // 0 means no depth was given and is replaced by 250 levels.
            if (КоличествоУровнейВниз == 0)
            {
                КоличествоУровнейВниз = 250;
            }

            //Скрипт запрашивает, указать с какого по какой уровень запрашивать данные
            query.AddPlace(СсылкаНаМестоАгента, 0, КоличествоУровнейВниз);

            // An empty result returns the empty list straight away.
            var resultPlaces = base.GetList<T>(query);

            //Если ничего не нашли то выходим
            if (resultPlaces.Count == 0)
            {
                return result;
            }

            //Обрабатываем маркетинговые места
            foreach (var place in resultPlaces.OrderByDescending(p => p.PlaceHashCode))
            {
                //Проверяем на наличие записи
                place.NumberOfOccupiedPlaces = parentIds.ContainsKey(place.id_object) ? parentIds[place.id_object] : 0;

                // NumberOfOccupiedPlaces, set just above, overwrites the loaded value with the
                // count of places processed earlier that name this one as parent, so it counts
                // children only if they come first. The descending order by PlaceHashCode ensures
                // this when a child's code extends its parent's: codes 12, 121 and 122 are visited
                // as 122, 121, 12, so 12 gets 2.
                result.Add(place);

                //Внимание: есть есть один случай, когда в последнего уровня тобы набрано меньше стольок, сколько максимально по бинарной системе.
                //Родитель запроса должен иметь ссылку на самого себя как родитель. Обнуляем родителя узла id_parent = 0. Либо при запросе стоят уровни меньше.
                //Корень тоже есть ссылка на самого себя

                //Делаем иницизализацию записей для избежания эксепшенов
                if (parentIds.ContainsKey(place.id_parent))
                {
                    // Counts this place toward its parent's total, which is read when the parent
                    // is reached later in the loop.
                    parentIds[place.id_parent]++;
                }
                else
                {
                    // The first child seen for a parent creates the entry with 1.
                    parentIds.Add(place.id_parent, 1);
                }
            }

            //Делаем id_parent самой вершины 0
            var root = result.Where(p => p.id_object == СсылкаНаМестоАгента).SingleOrDefault();

            // The root's parent is set to 0 so it reads as the top of the tree. If the requested
            // place is not among the results, an empty list is returned instead of a tree without
            // its root.
            if (root != null)
            {
                root.id_parent = 0;
            }
            else //Значит самая вершина бинарное дерево не заполнена или не достигло радительского места
                return System.Linq.Enumerable.Empty<T>().ToList();

            /*Теперь места в коллекции готовы к использованию*/

            return result;
        }
                        
        /// <summary>
        /// Возвращает список маркетинговых мест клиента
        /// </summary>
        public IEnumerable<MarketingPlace> GetPromoPlaces(uint СсылкаНаКонтрагента, uint СсылкаНаМаркетинг, uint ВерхушкаСтруктуры = 0)
        {
            // Requests a fixed column list rather than MarketingPlace's attributed properties, so
            // only these fields are filled.
            var query = new QueryItem("МаркетинговоеМесто", Level.Deepest, "id_parent", "hash", "Сортировка.Позиция", "СсылкаНаКонтрагента", "СсылкаНаВышестоящего", "ХэшКод", "Глубина", "ЗанятоМест");

            query.AddConditionItem(Union.None, "СсылкаНаКонтрагента", Operator.Equal, СсылкаНаКонтрагента);
            
            // With a top place given, the search is limited to the subtree under it and the
            // marketing plan filter is not applied; with 0, the plan filter is used instead.
            if (ВерхушкаСтруктуры > 0)
            {
                query.AddPlace(ВерхушкаСтруктуры);
            }
            else
            {
                query.AddConditionItem(Union.And, "СсылкаНаМаркетинг", Operator.Equal, СсылкаНаМаркетинг);
            }

            return base.GetList<MarketingPlace>(query);
        }
    }
}
