/*
 * Declares the WCF service contract that clients call for sales, payments, coupons, places, reward
 * runs and invoices. Most operations identify records by uint references and take a DateTime and a
 * user string.
 */
using Solberen.Model;
using System;
using System.ServiceModel;

namespace Solberen.Marketing
{
    /// <summary>
    /// XmlSerializerFormat makes WCF use XmlSerializer, so CouponResponse and ProductItem must be
    /// serializable by it, for example public types with parameterless constructors.
    /// </summary>
    [ServiceContract]
    [XmlSerializerFormat]
    public interface IMarketing
    {
        [OperationContract]
        uint ОформитьПродажу(uint СсылкаНаСклад, uint СсылкаНаПартнера, uint СсылкаНаТовар, DateTime ДатаОформления, string user);

        [OperationContract]
        void ОплатитьЗаказ(uint СсылкаНаЗаказ, string СпособОплаты, uint СсылкаНаСклад, DateTime ДатаОплаты, string user);

        /// <summary>
        /// The default of 0 applies only to callers that compile against this interface directly.
        /// WSDL does not carry it, so proxy clients must pass a value. Unlike the other references,
        /// this one is a decimal.
        /// </summary>
        [OperationContract]
        int UpdateBalances(decimal СсылкаНаКонтрагента = 0);

        [OperationContract]
        void ОбновитьДанные(uint СсылкаНаОрганизацию,string user);

        [OperationContract]
        uint СоздатьНеактивноеМестоПП(uint СсылкаНаКонтрагента, uint СсылкаНаМестоСпонсора);

        [OperationContract]
        void ИзменитьСпонсораМеста(uint СсылкаНаМесто, uint СсылкаНаСпонсора);

        /// <summary>
        /// Same year and month inputs as the next two operations, plus a bool flag that only this
        /// run takes.
        /// </summary>
        [OperationContract]
        void ПроцессНачисленияВознагражденийПП(int Год, int Месяц, bool ТолькоСтатистика, string user);

        [OperationContract]
        void ПроцессНачисленияВознагражденийЛС(int Год, int Месяц, string user);

        [OperationContract]
        void ПроцессСозданияСчетовНаОплату(int Год, int Месяц, string user);

        [OperationContract]
        void ПроцессОплатыЕжемесячныхВзносовЛС(DateTime ДатаОплаты, string user);
        
        [OperationContract]
        void ПогаситьКупон(string Промокод, string ИдентификаторЗаказа);
        
        [OperationContract]
        void ОплатитьРекламныйСборЛС(uint СсылкаНаКонтрагента,string СпособОплаты);
        
        [OperationContract]
        void Test();
        
        [OperationContract]
        CouponResponse СоздатьИОплатитьКупон(uint СсылкаНаКонтрагента,decimal СуммаБаллов, uint СсылкаНаМагазин);
        
        [OperationContract]
        uint ОплатитьСчет(uint СсылкаНаСчет);
        
        [OperationContract]
        uint ОформитьОплаченныйЗаказПоПромокоду(uint СсылкаНаМагазин, string ВнешнийИдентификаторЗаказа, string Промокод, decimal СуммаЗаказа, decimal СуммаВВалюте, DateTime ДатаОформления, bool АктивироватьЛС, int ПериодЛС, string user);
        
        /// <summary>
        /// The items arrive as a ProductItem array, which travels through XmlSerializer like the
        /// other types.
        /// </summary>
        [OperationContract]
        uint ОформитьОплаченныйЗаказ(uint СсылкаНаКонтрагента, DateTime ДатаОформления, string СпособОплаты,string ТипЦен, ProductItem[] Товары, string user);
    }
}
