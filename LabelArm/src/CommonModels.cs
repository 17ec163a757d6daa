namespace LabelArm
{
    /// <summary>
    /// The explicit values 4 and 5 are kept whenever these names are converted to or from numbers.
    /// </summary>
    public enum ProductTypes { Commisia = 4, Vozvrat = 5 };
    
    public enum OptionsMode { Organization, Reader }

    /// <summary>
    /// The operating modes. In History.GetNewTag, Marking keeps saved time and status only
    /// for Sent tags, and any other mode keeps them for every known tag.
    /// </summary>
    public enum AppStatus { Default, Marking, Reading }

    public enum LoadGTINMode { Local, GS1Server, File }

    public interface ISettings
    {
        void Load();
    }

    /// <summary>
    /// The Description texts are the status labels shown to users; the declaration order gives the
    /// numeric values.
    /// </summary>
    public enum TagStatus
    {
        [System.ComponentModel.Description("Новая")]
        New,
        [System.ComponentModel.Description("Обработка")]
        OnProcess,
        [System.ComponentModel.Description("Ошибка индивидуализации")]
        TryMark,
        [System.ComponentModel.Description("Индивидуализированная")]
        Mark,
        [System.ComponentModel.Description("Отправленная")]
        Sent
    }

    public enum AsyncStatus
    {
        NoError = 0,

        ServerFailed,

        ReaderFailed,
        ReaderNoLicensed,

        /// <summary>
        /// Other keeps the value 9999 apart from the sequential codes.
        /// </summary>
        Other = 9999
    }
    
    public enum AlarmStatus { Information, Warning, Error }
}
