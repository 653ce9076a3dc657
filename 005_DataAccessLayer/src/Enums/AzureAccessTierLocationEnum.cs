namespace DataAccessLayer.Enums
{
    /// <summary>
    /// Zero is None, the default for an unset field, and it marks an error.
    /// </summary>
    public enum AzureAccessTierLocationEnum
    {  
        /// <summary>
        ///  Доступ не установлен. (Ошибка)
        /// </summary>
        None = 0,
        /// <summary>
        ///  Высокий уровень доступа.
        /// </summary>
        Hot = 1,
        /// <summary>
        ///  Уровень нечастого доступа.
        /// </summary>
        Cool = 2,
        /// <summary>
        ///  Низкий уровень доступа.
        /// </summary>
        Archive = 3
    }
}
