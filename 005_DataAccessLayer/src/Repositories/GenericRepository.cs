/*
 * Wraps an EF Core DbContext to give generic query and write access to entities that have an Id.
 * Reads query the context's set directly. Add, Modify, Delete and their range forms only stage
 * changes in the context's change tracker, and nothing reaches the database until Save calls
 * SaveChanges.
 */
using DataAccessLayer.Entities;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace DataAccessLayer.Repositories
{
    public class GenericRepository<T> : IGenericRepository<T>
        where T : class, IDbEntity
    {
        protected DbContext ctx;

        public GenericRepository(DbContext context)
        {
            ctx = context;
        }

        public virtual IEnumerable<T> GetAll()
        {
            // Filtering or LINQ applied to the result runs in memory over every loaded row, not in
            // the database.
            return ctx.Set<T>().AsEnumerable();
        }

        public IEnumerable<T> GetNextEntities(int startingFrom, int numberOfEntities, params Expression<Func<T, object>>[] includes)
        {
            // Pages by Id rather than by position. For example, startingFrom 10 and
            // numberOfEntities 5 return up to five entities with the lowest Ids of 10 or more,
            // even if Ids have gaps.
            var query = ctx.Set<T>().OrderBy(e => e.Id).Where(e => e.Id >= startingFrom).Take(numberOfEntities);
            return includes.Aggregate(query, (current, include) => current.Include(include));
        }

        public IQueryable<T> FindBy(Expression<Func<T, bool>> predicate)
        {
            return ctx.Set<T>().Where(predicate).AsQueryable<T>();
        }

        public IEnumerable<T> FindBy(Expression<Func<T, bool>> predicate, params Expression<Func<T, object>>[] includes)
        {
            var query = ctx.Set<T>().Where(predicate);
            // The params array is null only when a caller passes null explicitly.
            if (includes != null)
            {
                query = includes.Aggregate(query, (current, include) => current.Include(include));
            }
            return query.AsEnumerable();
        }

        public virtual void AddRange(IEnumerable<T> range)
        {
            ctx.Set<T>().AddRange(range);
        }

        public virtual T Add(T entity)
        {
            return ctx.Set<T>().Add(entity).Entity;
        }

        public virtual void Modify(T entity)
        {
            // Attach starts tracking the entity as Unchanged, so Modified must be set for Save to
            // write its columns.
            ctx.Set<T>().Attach(entity);
            ctx.Entry(entity).State = EntityState.Modified;
        }

        public virtual void ModifyRange(IEnumerable<T> range)
        {
            ctx.Set<T>().AttachRange(range);
            foreach (var entity in range)
            {
                ctx.Entry(entity).State = EntityState.Modified;
            }
        }

        public virtual T Delete(T entity)
        {
            return ctx.Set<T>().Remove(entity).Entity;
        }

        public virtual void Save()
        {
            ctx.SaveChanges();
        }
    }
}
