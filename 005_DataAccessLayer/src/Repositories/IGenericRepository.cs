using DataAccessLayer.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace DataAccessLayer.Repositories
{
    /// <summary>
    /// Repository over entities with an Int32 Id. FindBy returns IQueryable, so its query runs only
    /// when enumerated. Save writes the pending adds and deletes.
    /// </summary>
    public interface IGenericRepository<T> where T : class, IDbEntity
    {
        /// <summary>
        ///     Метод получает все объекты.
        /// <summary/>
        /// <returns name = "projCollection">Возвращает все объекты.</returns>
        IEnumerable<T> GetAll();

        /// <summary>
        /// startingFrom is the offset to begin at and numberOfEntities is the count to return. For
        /// example, 20 and 10 return the entities after the first twenty, ten at most. Includes
        /// name navigation properties loaded with each row.
        /// </summary>
        IEnumerable<T> GetNextEntities(Int32 startingFrom, Int32 numberOfEntities, params Expression<Func<T, object>>[] includes);

        /// <summary>
        ///     Метод фильтрует объекты по условию.
        /// <summary/>
        /// <param name = "predicate"> Условие.</param>
        /// <returns name = "result">Возвращает отфильтрованные объекты.</returns>
        IQueryable<T> FindBy(Expression<Func<T, Boolean>> predicate);

        /// <summary>
        ///     Метод добавляет объект в БД.
        /// <summary/>
        /// <param name = "entity"> Добавляемый объект.</param>
        T Add(T entity);

        /// <summary>
        ///    Add entities(s) to db.
        /// <summary/>
        /// <param name = "entitiesRange"> Добавляемые объекты.</param>
        void AddRange(IEnumerable<T> entitiesRange);

        /// <summary>
        ///     Метод удаляет объект из БД.
        /// <summary/>
        /// <param name = "entity"> Удаляемый объект.</param>
        T Delete(T entity);

        /// <summary>
        ///     Метод сохраняет изменения в БД.
        /// <summary/>
        void Save();
    }
}
