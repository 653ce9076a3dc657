using DataAccessLayer.Entities.Azure;
using System.Collections.Generic;

namespace DataAccessLayer.Interfaces
{
    /// <summary>
    ///     Интерфейс изменения уровня доступа снимков восстановления файлов Azure.
    /// <summary/>
    public interface IAzureAccessTierUnitOfWork
    {
        /// <summary>
        ///     Метод получает снимки для изменения уровня доступа.
        /// <summary/>
        /// <param name = "azureFileRestoreStayInDefault"> Настройка проверки количества дней снимка из настроек.</param>
        /// <returns>Возвращает список снимков azure.</returns>
        List<AzureSnapshot> GetAzureSnapshotToChangeAccessTier(int azureFileRestoreStayInDefault);
    }
}
