namespace RFIDTools.DBObjects
{
    /// <summary>
    /// Статус документа; значение - числовой код статуса в сообщениях EFID
    /// </summary>
    public enum DocumentStatus
    {
        New = 0,
        Draft = 1,
        Closed = 2,
        Filled = 4,
        Verified = 5
    }
}
