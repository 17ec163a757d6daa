namespace RFIDTools
{
    /// <summary>
    /// Элементы строки подключения к БД
    /// </summary>
    public enum DbConnectionStringElement
    {
        DBServer,
        DBName,
        DBUser,
        DBPassword
    }
}
