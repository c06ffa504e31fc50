/*
 * Declares the data operations the sales network calls: client sign-up and login, member and
 * referral lookups, file access, money and points transfers, products and stores, marketing plans
 * and places, orders, and process logging. Most write methods end with a user string naming who
 * acted, and most history queries take optional begin and end dates. The marketing and product
 * getters are generic over MarketingPlan, MarketingPlace or Product subtypes with a parameterless
 * constructor, so the caller picks the concrete type returned. Process logging is a pair:
 * StartProcess returns a uint and FinishProcess takes a uint id_object.
 */
using KBTech.Lib.Client;
using KBTech.Lib.Client.Payment;
using KBTech.Lib.Query;
using Solberen.Model.Entities;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Solberen.Model
{
    public interface IDataService
    {
        #region auth
        /// <summary>
        /// inviter_id is the same kind of id that GetClients and GetTreeReferals take as
        /// id_inviter.
        /// </summary>
        uint AddClient(uint inviter_id, string lastName, string firstName, string middleName, string email, string login, string password, string user);
        Individual Login(string login, string password);
        #endregion

        #region client
        Individual GetClient(string login);
        Individual GetClient(uint id_client);
        /// <summary>
        /// Omitting the bounds queries levels 0 through 180; pass levelFrom and levelTo to narrow
        /// the range.
        /// </summary>
        IEnumerable<Individual> GetClients(uint id_inviter, int levelFrom = 0, int levelTo = 180);
        Individual GetClientByEmail(string email);
        Individual GetClientByPromoCode(string promoCode);
        Coupon GetCouponByPromoCode(string promoCode);
        string GetPartnerLanguageCode(uint partnerId);
        uint? GetPartnerOrganizationRef(uint partnerId);
        void UpdateClientAvatar(string path, uint id_client);
        /// <summary>
        /// Takes the login password and a separate transaction password together in one call.
        /// </summary>
        void UpdateClientPassword(uint id_client, string password, string transactionPassword);
        void UpdateClientProfile(uint id_client, string email);
        bool IsExistUser(string email);
        IEnumerable<Individual> GetTreeReferals(uint id_inviter);
        IEnumerable<Purchase> GetPurchaseses(uint id_client);
        IEnumerable<ProductMovingItem> GetProductMovingItems(uint id_client, DateTime? begin, DateTime? end);
        decimal GetCurrencyRate(uint currencyId);
        #endregion

        #region file
        /// <summary>
        /// Files are addressed only by path string; ReadFile returns raw bytes, and WriteFile takes
        /// no content and returns a string.
        /// </summary>
        byte[] ReadFile(string path);
        string WriteFile(string path);
        void DeleteFile(string path);
        #endregion

        #region organization
        IEnumerable<Partner> GetOrganizations();
        #endregion

        #region finances
        /// <summary>
        /// Money sums here are decimal, while AddPointTransfer takes its sum as a double.
        /// </summary>
        uint AddTransfer(uint refToOrganization, uint refToPartner, string receiverLogin, string accountName, decimal sum, string desc, DateTime date, string user);
        uint AddInnerTransfer(uint refToOrganization, string accountName, TransferDirection transferDirection, uint refToPartner, uint refToDocument, uint refToPayment, string article, DateTime transderDate,
            decimal sum, PaymentMethod paymentMethod, string comment, string documentType = null, string paymentUser = null);
        uint CreateExpectedPayment(string accountName, DateTime date, TransferDirection direction, uint refToOrganization,
            uint refToOrganizationSource, uint refToPartner, uint refToDocument, string article, decimal sum,
            string comment, string documentType, string user);
        IEnumerable<MoneyOperation> GetMoneyOperations(uint refToPartner, DateTime? begin, DateTime? end, string filter);
        /// <summary>
        /// This overload narrows by partner, an optional order and a filter string; the overload
        /// below takes only the account name and optional dates.
        /// </summary>
        IEnumerable<InnerTransfer> GetInnerTransfers(uint refToPartner, string accountName, DateTime? begin, DateTime? end, uint? refToOrder, string filter);
        IEnumerable<InnerTransfer> GetInnerTransfers(string accountName, DateTime? begin = null, DateTime? end = null);
        #endregion finances

        #region product
        IEnumerable<Product> GetProducts();
        decimal GetProductPrice(uint id_product, string priceType, DateTime currentDate);
        IEnumerable<Store> GetStores();
        #endregion

        #region marketing
        /// <summary>
        /// The new() constraint lets an implementation construct T itself when building the plans,
        /// places or products it returns.
        /// </summary>
        IEnumerable<T> GetMarketingPlans<T>() where T : MarketingPlan, new();
        T GetMarketingPlan<T>(uint refToMarketingPlan) where T : MarketingPlan, new();
        T GetPlace<T>(uint id_place) where T : MarketingPlace, new();
        IEnumerable<T> GetPlaces<T>(uint refToMarketing) where T : MarketingPlace, new();
        /// <summary>
        /// isActive is nullable, so null can be passed as well as true or false.
        /// </summary>
        void SetPlaceActive(uint refToPlace, bool? isActive);
        uint AddPointTransfer(uint refToOrganization, string accountName, TransferDirection transferDirection, uint refToPartner,
            uint refToDocument, uint refToPlace, uint refToPayment, string article, DateTime transderDate,
            double sum, PaymentMethod paymentMethod, string comment, string documentType, string user);
        IEnumerable<T> GetPlaces<T>(uint refToMarketing, uint refToPartner) where T : MarketingPlace, new();
        void IncrementNumberOfOccupiedPlaces(uint id_place);
        /// <summary>
        /// refToRoot, refToInviter, isActive and pos are nullable; deep, entrySum, creationDate and
        /// hashCode must always be supplied.
        /// </summary>
        uint AddPlace(uint refToMarketingPlan, uint refToPartner, uint? refToRoot, uint? refToInviter, int deep, bool? isActive, int? pos, string name, string alias, string rank, double entrySum, DateTime creationDate, string hashCode, string user);
        /// <summary>
        /// Every argument except id_object and deep is nullable, so this one method covers
        /// position, tree links, counters and hash code together.
        /// </summary>
        void UpdateMarketingPlace(uint id_object, int? position, uint? refToRoot, uint? refToParent, int? numberOfOccupiedPlaces, int? numberOfReferals, string placeHashCode, int deep);
        void SetPlaceStepCount(uint id_object, int? value);
        void UpdateMarketingPlanNextCalcDate(uint id_object, DateTime? value);
        void SetPlaceAutoBuyingNextDate(uint id_object, DateTime? value);
        void SetPlaceDeep(uint id_place, int deep);
        void SetPlaceHashCode(uint id_place, string hashCode);
        void SetPlaceNumberOfOccupiedPlaces(uint id_place, int? numberOfOccupiedPlaces);
        #endregion marketing

        #region order
        /// <summary>
        /// items is a params array, so products can be listed inline or omitted entirely.
        /// </summary>
        uint SellProduct(uint refToOrganization, uint refToStore, uint refToPartner, uint refToOrder, string priceType, DateTime date, string user, params ProductItem[] items);
        uint CreateProductOrder(uint refToOrganization, uint refToPartner, string priceType, DateTime date, bool prepaid, string user, params ProductItem[] items);
        /// <summary>
        /// Unlike CreateProductOrder, this takes one order sum instead of product items.
        /// </summary>
        uint CreateOrder(uint refToOrganization, uint refToPartner, string priceType, DateTime date, bool prepaid, string user, decimal СуммаЗаказа);
        decimal GetOrdersPaidSum(uint partnerId, DateTime? begin, DateTime? end);
        IEnumerable<ProductOrder> GetPaidOrders(uint? partnerId, DateTime? begin, DateTime? end);
        void Reset(bool fill);
        #endregion

        T GetProduct<T>(uint id_object) where T : Product, new();
        /// <summary>
        /// Takes only an end date, with no begin bound or partner filter.
        /// </summary>
        IEnumerable<ValueMoving> GetValueMovings(DateTime endDate);
        #region data
        uint StartProcess(string name, string user);
        /// <summary>
        /// Omitting the optional arguments passes an empty result with error set to false.
        /// </summary>
        void FinishProcess(uint id_object, string result = "", bool error = false);
        void Log(string name, string message, string user);
        void ClearLog();
        #endregion data
        /// <summary>
        /// Returns void rather than a Task, so callers cannot await completion.
        /// </summary>
        void DeleteObjectsAsync(QueryItem query);

        InvestProgram GetInvestProgram(uint id);
        /// <summary>
        /// Only the starting place is required; НомерНачальногоУровня and КоличествоУровнейВниз
        /// default to 0 and КодПрограммы is optional.
        /// </summary>
        List<T> CacheBinarySubtree<T>(uint СсылкаНаМестоАгента, int НомерНачальногоУровня = 0, int КоличествоУровнейВниз = 0, string КодПрограммы = "") where T : MarketingPlace, new();
        /// <summary>
        /// ВерхушкаСтруктуры is optional and defaults to 0.
        /// </summary>
        IEnumerable<MarketingPlace> GetPromoPlaces(uint СсылкаНаКонтрагента, uint СсылкаНаМаркетинг, uint ВерхушкаСтруктуры = 0);
    }
}
