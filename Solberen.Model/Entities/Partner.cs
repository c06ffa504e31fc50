using System;
using KBTech.Lib.Model.Attributes;

namespace Solberen.Model.Entities
{
    /// <summary>
    /// Контрагент
    /// </summary>
    [TypeAttribute(Name = "Контрагент")]
    public class Partner : BaseObject
    {
        /// <summary>
        /// Логин
        /// </summary>
        [PropertyAttribute(Name = "Логин")]
        public virtual string Login { get; set; }
        /// <summary>
        /// Пароль
        /// </summary>
        [PropertyAttribute(Name = "Пароль")]
        public virtual string Password { get; set; }
        /// <summary>
        /// Email
        /// </summary>
        [PropertyAttribute(Name = "Контакты.Email")]
        public virtual string Email { get; set; }
        /// <summary>
        /// Внутренний счет
        /// </summary>
        [PropertyAttribute(Name = "Остаток.ВнутреннийСчет")]
        public virtual decimal? Ballance_InnerAccount { get; set; }
        /// <summary>
        /// Аккаунт вознаграждений
        /// </summary>
        [PropertyAttribute(Name = "Остаток.Вознаграждения")]
        public virtual decimal? Ballance_RewardsAccount { get; set; }
        /// <summary>
        /// Квалификация
        /// </summary>
        [PropertyAttribute(Name = "Остаток.Квалификация")]
        public virtual decimal? Ballance_Qualification { get; set; }
        /// <summary>
        /// Страна
        /// </summary>
        [PropertyAttribute(Name = "Страна")]
        public virtual string Country { get; set; }
        /// <summary>
        /// Город
        /// </summary>
        [PropertyAttribute(Name = "Город")]
        public virtual string City { get; set; }
        /// <summary>
        /// Телефон мобильный
        /// </summary>
        [PropertyAttribute(Name = "Контакты.ТелефонМобильный")]
        public virtual string MobilePhone { get; set; }
        /// <summary>
        /// Изображение
        /// </summary>
        [PropertyAttribute(Name = "Изображение")]
        public virtual string Image { get; set; }
        /// <summary>
        /// Роль клиент
        /// </summary>
        [PropertyAttribute(Name = "Роль.Клиент")]
        public virtual bool? Role_Client { get; set; }
        /// <summary>
        /// Роль организация
        /// </summary>
        [PropertyAttribute(Name = "Роль.Организация")]
        public virtual bool? Role_Organization { get; set; }
        /// <summary>
        /// Тип цен
        /// </summary>
        [PropertyAttribute(Name = "ТипЦен")]
        public virtual string PriceType { get; set; }
        /// <summary>
        /// Ссылка на спонсора
        /// </summary>
        [PropertyAttribute(Name = "СсылкаНаСпонсора")]
        public virtual uint? RefToInviter { get; set; }
        /// <summary>
        /// Ссылка на склад
        /// </summary>
        [PropertyAttribute(Name = "СсылкаНаСклад")]
        public virtual uint? RefToStore { get; set; }
        /// <summary>
        /// Код языка ссылки на склад
        /// </summary>
        [PropertyAttribute(Name = "СсылкаНаСклад/КодЯзыка")]
        public virtual string LanguageCode { get; set; }
        /// <summary>
        /// Ссылка на организацию ссылки на склад 
        /// </summary>
        [PropertyAttribute(Name = "СсылкаНаСклад/СсылкаНаОрганизацию")]
        public virtual uint? RefToOrganization { get; set; }
        /// <summary>
        /// Ссылка на маркетинговое место
        /// </summary>
        [PropertyAttribute(Name = "ПП.СсылкаНаМесто")]
        public virtual uint? RefToPlacePP { get; set; }
        /// <summary>
        /// Промокод
        /// </summary>
        [PropertyAttribute(Name = "ПП.Промокод")]
        public string PromoCode { get; set; }
        /// <summary>
        /// Активность до
        /// </summary>
        [PropertyAttribute(Name = "ЛС.Активность.Дата")]
        public virtual DateTime? LsActiveTill { get; set; }
        /// <summary>
        /// Активное место 1
        /// </summary>
        [PropertyAttribute(Name = "ЛС.АктивноеМесто1")]
        public virtual uint? RefToPlaceLS1 { get; set; }
        /// <summary>
        /// Дата активации
        /// </summary>
        [PropertyAttribute(Name = "Активация.Дата")]
        public DateTime? ActiveDate { get; set; }
        /// <summary>
        /// Активность
        /// </summary>
        [PropertyAttribute(Name = "Активность")]
        public bool? MarketingActivity { get; set; }
    }
}
