/*
 * Defines the XmlSerializer model of EFID messages: a container root holds repeated messages, and
 * each message has header fields, storage places and document lines. Each line holds a product, a
 * quantity and its marked units with their tags, people and statuses. Properties without
 * attributes map to child elements of the same name, and enum values are written as their member
 * names unless XmlEnum gives other text. Optional value-type fields are paired with XmlIgnore'd
 * …Specified flags, which decide whether the element is written and report whether it was read.
 */
using System;
using System.Xml.Serialization;

/// <summary>
/// Схема сообщений системы EFID: сообщение, контейнер сообщений и их составные части
/// </summary>
namespace RFIDTools.XMLTools
{
    /// <summary>
    /// Контейнер сообщений
    /// </summary>
    [XmlRoot("Контейнер")]
    public class ТипКонтейнер
    {
        /// <summary>
        /// Messages appear as repeated Сообщение elements directly under the root, with no wrapping
        /// element.
        /// </summary>
        [XmlElement("Сообщение")]
        public типСообщение[] Сообщение { get; set; }
    }

    /// <summary>
    /// Сообщение (документ или команда)
    /// </summary>
    [XmlRoot("Сообщение")]
    public class типСообщение
    {
        public string ВидСообщения { get; set; }
        public string НомерСообщения { get; set; }
        public ВидыДокументов ВидДокумента { get; set; }
        /// <summary>
        /// When ВидДокументаSpecified is false, the element is left out on writing and the enum
        /// keeps its first member, Документ; the same holds for the other …Specified pairs below.
        /// </summary>
        [XmlIgnore]
        public bool ВидДокументаSpecified { get; set; }
        public КлассДокумента КлассДокумента { get; set; }
        [XmlIgnore]
        public bool КлассДокументаSpecified { get; set; }
        public string ТипДокумента { get; set; }
        public string НомерДокумента { get; set; }
        /// <summary>
        /// Read and written in xs:dateTime form; without ДатаSpecified the value stays
        /// DateTime.MinValue.
        /// </summary>
        public DateTime Дата { get; set; }
        [XmlIgnore]
        public bool ДатаSpecified { get; set; }
        public СтатусДокумента Статус { get; set; }
        [XmlIgnore]
        public bool СтатусSpecified { get; set; }
        public ТипПроводки ТипПроводки { get; set; }
        [XmlIgnore]
        public bool ТипПроводкиSpecified { get; set; }
        public МестоХранения Склад1 { get; set; }
        public МестоХранения Склад2 { get; set; }
        public МестоХранения Ворота { get; set; }
        public string Комментарий { get; set; }
        /// <summary>
        /// With no XmlElement attribute, the array gets a wrapper element, and each item is named
        /// after its type:
        /// &lt;СтрокиДокумента&gt;&lt;Строка&gt;…&lt;/Строка&gt;&lt;/СтрокиДокумента&gt;.
        /// </summary>
        public Строка[] СтрокиДокумента { get; set; }
    }

    /// <summary>
    /// Строка документа
    /// </summary>
    public class Строка
    {
        public Номенклатура Номенклатура { get; set; }
        /// <summary>
        /// Kept as text, so a non-numeric quantity deserializes without error and has to be parsed
        /// by the consumer.
        /// </summary>
        public string Количество { get; set; }
        public МестоХранения Склад { get; set; }
        /// <summary>
        /// Property and item type share a name, so units appear nested as
        /// &lt;ОбъектУчета&gt;&lt;ОбъектУчета&gt;…&lt;/ОбъектУчета&gt;&lt;/ОбъектУчета&gt;.
        /// </summary>
        public ОбъектУчета[] ОбъектУчета { get; set; }
    }

    /// <summary>
    /// Объект учета (маркированная единица)
    /// </summary>
    public class ОбъектУчета
    {
        public string ID { get; set; }
        public string ИнвНомер { get; set; }
        public string СерийныйНомер { get; set; }
        public Метка Метка { get; set; }
        public Пользователь МОЛ { get; set; }
        public Пользователь Владелец { get; set; }
        public МестоХранения СкладФакт { get; set; }
        public СтатусОУ Статус { get; set; }
        [XmlIgnore]
        public bool СтатусSpecified { get; set; }
        public string ПользовательскийСтатус { get; set; }
    }

    /// <summary>
    /// RFID-метка или штрих-код
    /// </summary>
    public class Метка
    {
        public string Hex { get; set; }
        public string SGTIN { get; set; }
        public string TID { get; set; }
        public string ШтрихКод { get; set; }
    }

    /// <summary>
    /// Номенклатура
    /// </summary>
    public class Номенклатура
    {
        public string ID { get; set; }
        public string ParentID { get; set; }
        public string GTIN { get; set; }
        public string Товар { get; set; }
        public string Характеристика { get; set; }
        public ФискальныеДанные ФискальныеДанные { get; set; }
    }

    /// <summary>
    /// Фискальные данные номенклатуры
    /// </summary>
    public class ФискальныеДанные
    {
        public string ТНВЭД { get; set; }
    }

    /// <summary>
    /// Место хранения (склад, ворота)
    /// </summary>
    public class МестоХранения
    {
        public string ID { get; set; }
        public string ParentID { get; set; }
        public string Название { get; set; }
    }

    /// <summary>
    /// Пользователь (МОЛ, владелец)
    /// </summary>
    public class Пользователь
    {
        public string ID { get; set; }
        public string ФИО { get; set; }
        public string ТабельныйНомер { get; set; }
    }

    public class Организация { }

    public class Контейнер { }

    public class ЗапросСтатуса { }

    public class Продажа { }

    public enum Направление { }

    public enum ТипОперации { }

    /// <summary>
    /// Element text has to match a member name or an XmlEnum text exactly; XmlSerializer throws
    /// InvalidOperationException on any other value.
    /// </summary>
    public enum ВидыДокументов
    {
        Документ,
        Инвентаризация,
        Команда,
        /// <summary>
        /// XmlEnum maps the spaced text "Статус выполнения" onto this identifier, which cannot
        /// contain a space; КарточкаОС below works the same way.
        /// </summary>
        [XmlEnum("Статус выполнения")]
        Статусвыполнения,
        [XmlEnum("Карточка ОС")]
        КарточкаОС
    }

    public enum КлассДокумента
    {
        Зачисление,
        Списание,
        Перемещение,
        Инвентаризация,
        Декларация
    }

    public enum СтатусДокумента
    {
        NEW,
        DRAFT,
        FILLED,
        VERIFIED,
        CLOSED
    }

    public enum СтатусОУ
    {
        NEW,
        FOUND,
        NOTFOUND,
        FOUNDOTHERPLACE,
        INTERNAL,
        NOTREGISTERED,
        ERROR
    }

    public enum ТипПроводки
    {
        Обычный
    }
}
