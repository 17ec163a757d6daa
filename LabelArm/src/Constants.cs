/*
 * Holds the program's fixed user-facing texts, format patterns and file names as constants, plus
 * two extension methods that find a GS1ItemRef by the "(Number)" suffix of a display name. The
 * constants are plain values with no shared state. The two methods scan the list the same way and
 * differ only in what they return: ToGTINCode gives the matched Number or an empty string, and
 * ToGS1ItemRef gives the matched entry itself or null.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Xml.Serialization;

namespace LabelArm
{
    /// <summary>
    /// Static so that the two lookup methods can be called as extension methods on string; every
    /// other member is a compile-time constant.
    /// </summary>
    public static class Constants    
    {
        #region Вопросы

        /// <summary>
        /// The entries in this region are phrased as questions.
        /// </summary>
        public const string ask_ReaderNotReady = "Считыватель не настроен или недоступен. Открыть окно настроек?";

        public const string ask_organizationNullMsg = "Не указан код организации. Отменить сохранение?";

        /// <summary>
        /// Takes one argument through string.Format in place of {0}, the file name, as does the
        /// rewrite question below.
        /// </summary>
        public const string ask_FileExistCombine = "Файл {0} существует. Объединить данные?";

        public const string ask_FileExistRewrite = "Файл {0} существует. Перезаписать данные?";

        #endregion


        #region Строки

        public const string str_NoLicense = "Указанный логин(GLN) отсутствует в лицензии. Работа в ограниченном режиме.";

        public const string str_NoOrgMatchGLN = "Код организации не соответствует логину(GLN)";

        public const string str_winCaption = "Маркировка RFID";

        public const string str_codesNull = "Отсутствуют коды товаров организации";

        public const string str_commServerFailed = "Служба RFID недоступна";

        public const string str_commServerSuccess = "Служба RFID запущена";

        public const string str_StartReaderFailed = "Не удалось запустить считыватель";

        public const string str_StopReaderFailed = "Не удалось остановить считыватель";

        public const string str_orgNull = "Не указан код организации";

        public const string str_ReaderAddressNull = "Не указан адрес считывателя.";

        public const string str_ReaderModelNull = "Не указана модель считывателя.";

        public const string str_NoPass = "Не указан пароль для входа в GS1.";

        public const string str_NoLogin = "Не указан логин (GLN).";

        public const string str_NoDataUnload = "Нет данных для выгрузки";

        public const string str_NoData = "Данные отсутствуют";

        public const string str_NoCredentialsGS1 = "Не заданы параметры входа в GS1";

        public const string str_NoConnectGS1 = "Не удалось соединиться с GS1";

        public const string str_DeleteReaderFailed = "Не удалось удалить считыватель";

        public const string str_NullDataGS1 = "GS1 вернул пустой список товаров. Проверьте логин и пароль.";

        public const string str_SelectGoods = "Ошибка. Выберите товар из списка.";

        public const string str_SelectReport = "Выберите отчет";

        public const string str_AppStatusChooseStatus = "Выберите режим работы";

        public const string str_AppStatusMark = "Индивидуализация КИЗ";

        public const string str_AppStatusRead = "Проверка КИЗ";

        public const string str_TagsWelcome = "Поднесите метки к антенне";

        public const string str_AllCount = "Всего: ";

        public const string str_UploadCount = "Выгруженных: ";

        public const string str_MarkCount = "Индивидуализированных: ";

        public const string str_SaveReport = "Сохранить отчет";

        public const string str_Tag = "Метка";

        public const string str_Serial = "Серийный номер";

        public const string str_Status = "Статус";

        public const string str_GoodsName = "Товар";

        public const string str_TimeWrite = "Время записи";

        public const string str_Options = "Настройки";

        public const string str_NoReport = "Невозможно сформировать отчет";

        public const string str_ReportSuccess = "Отчет сохранен успешно";

        public const string str_TestReaderSuccess = "Проверка пройдена успешно.";

        #endregion


        /// <summary>
        /// A numeric-looking text for "no item reference", kept as a string rather than an int.
        /// </summary>
        public const string str_defaultItemRefNum = "-1";


        public const string str_repMark1 = "Отчет маркировки (2.41)";

        public const string str_repMark2 = "Отчет маркировки (2.40)";

        public const string str_repMark3 = "Отчет маркировки (3.0)";

        public const string str_AllGoods = "Все товары";

        public const string str_AllModes = "Все режимы";

        public const string str_All = "Все";

        public const string str_GLNMismatch = "GLN не совпадают";

        public const string str_NoDirectoryToDefault = "Каталог отсутствует! Будет установлен каталог программы.";

        public const string str_TitleOrg = "Настройки организации";

        public const string str_TitleApp = "Настройки приложения";

        public const string str_DocNameOldData = "История";

        public const string str_MarkPrefix = "";

        public const string str_Commisia = "Commisia";

        public const string str_Vozvrat = "Vozvrat";

        public const string str_NoDocSelect = "Документ не выбран";


        #region Паттерны

        /// <summary>
        /// Patterns in this region hold indexed placeholders such as {0}, so string.Format must
        /// receive at least as many arguments as the highest index plus one, or it throws
        /// FormatException.
        /// </summary>
        public const string ptrn_ReaderRunSuccess = "Считыватель {0} запущен успешно";

        public const string ptrn_ReaderDemoMode = "Считыватель {0}: {1} работает в ДЕМОНСТРАЦИОННОМ режиме.";

        public const string str_GoodsDownloads = "Список товаров обновлен.";

        public const string ptrn_GoodsRefreshDownloads = "Список товаров обновлен. Загружено товаров: {0}.";

        /// <summary>
        /// Uses the FileDialog.Filter layout of alternating description and wildcard parts
        /// separated by "|"; an odd number of parts makes the dialog reject the filter.
        /// </summary>
        public const string ptrn_xmlFileDlg = "xml files (*.xml)|*.xml|All files (*.*)|*.*";

        public const string ptrn_txtFileDlg = "txt files (*.txt)|*.txt|All files (*.*)|*.*";

        /// <summary>
        /// Needs three arguments: the shared serial, then the two differing EPC values.
        /// </summary>
        public const string ptrn_TagsDiffEPC = "Метки с одинаковым gs1_serial ({0}), но разными EPC{1} - {2}";

        public const string ptrn_TagsDiffTID = "Метки с одинаковым gs1_sgtin ({0}) и TID ({1})";

        public const string ptrn_TagsDiffSerial = "Метки с одинаковым EPC ({0}), но разными gs1_serial ({1} - {2})";

        public const string ptrn_TagsTIDDiffSerial = "Метки с одинаковым TID ({0}), но разными gs1_sgtin ({1} - {2})";

        /// <summary>
        /// The {0} part is filled in to build a file name, so the value passed in must not contain
        /// characters that are invalid in file names.
        /// </summary>
        public const string ptrn_defaultRepName = "Nalog_{0}.xml";

        public const string ptrn_defaultRepName_240 = "Nalog_240_{0}.xml";

        public const string ptrn_UnloadTagCount = "Выгружено меток: {0}.";

        public const string ptrn_AllUnloadTagFile = "Всего меток в файле {0}.";

        public const string ptrn_GoodsEmpty = "Список товаров (GLN: {0}) пуст.";

        public const string ptrn_GoodsLoad = "Список товаров загружен. Загружено товаров: {0}.";

        /// <summary>
        /// Custom .NET date format with 24-hour HH; an example result is "2020-01-31 14:05:09", and
        /// it sorts correctly as plain text.
        /// </summary>
        public const string ptrn_DATETIME = "yyyy-MM-dd HH:mm:ss";

        #endregion


        #region Файлы

        /// <summary>
        /// Bare file names without a directory, so they are resolved relative to whatever base path
        /// the caller combines them with.
        /// </summary>
        public const string configGSItemsFile = "GSgtins.xml";

        public const string configNameHistoryData = "HistoryData.xml";

        public const string configCommonConfiguration = "CommonConfiguration.xml";

        #endregion


        /// <summary>
        /// Upper bound of 256 characters; this class only declares it and does not enforce it.
        /// </summary>
        public const int MaxCommentLength = 256;


        /// <summary>
        /// Returns the Number of the first list entry whose parenthesised form ends the name, or an
        /// empty string when the name is blank or nothing matches.
        /// </summary>
        public static string ToGTINCode(this string name, List<GS1ItemRef> dic)
        {
            if (string.IsNullOrWhiteSpace(name))
                return string.Empty;
            else
            {
                // A null list throws NullReferenceException here. With duplicate Numbers the
                // earliest entry wins.
                foreach(var k in dic)
                {
                    // Including the parentheses prevents partial matches. For example, "Shirt
                    // (12)" does not end with "(2)", so an entry numbered 2 is skipped and an
                    // entry numbered 12 is returned.
                    if (name.EndsWith(string.Format("({0})", k.Number)))
                        return k.Number;
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Uses the same suffix search as ToGTINCode but returns the whole entry, and returns null
        /// instead of an empty string when nothing is found.
        /// </summary>
        public static GS1ItemRef ToGS1ItemRef(this string name, List<GS1ItemRef> dic)
        {
            if (string.IsNullOrWhiteSpace(name))
                return null;
            else
            {
                foreach (var k in dic)
                {
                    // The comparison is ordinal and case-sensitive for the suffix, and any
                    // trailing space after ")" in the name makes the match fail.
                    if (name.EndsWith(string.Format("({0})", k.Number)))
                        return k;
                }
                return null;
            }
        }
    }
}
