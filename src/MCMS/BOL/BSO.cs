using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Linq;
using System.Linq.Expressions;
using MCMS.Common.Models.DbModels;

namespace MCMS.BOL
{
    /// <summary>
    /// Repository of one entity over its own MCMSContext. Reads are not tracked; writes attach the
    /// entity they are given and save at once.
    /// </summary>
    public class BSO<TEntity> : IDisposable where TEntity : class
    {
        protected readonly MCMSContext Context = new MCMSContext();

        protected DbSet<TEntity> Set
        {
            get { return Context.Set<TEntity>(); }
        }

        public TEntity Find(Expression<Func<TEntity, bool>> where)
        {
            return Set.AsNoTracking().FirstOrDefault(where);
        }

        public List<TEntity> GetList(Expression<Func<TEntity, bool>> where)
        {
            return Set.AsNoTracking().Where(where).ToList();
        }

        public IEnumerable<TEntity> GetList<TKey>(Expression<Func<TEntity, bool>> where, Expression<Func<TEntity, TKey>> orderBy)
        {
            return Set.AsNoTracking().Where(where).OrderBy(orderBy).ToList();
        }

        public List<TEntity> GetAll()
        {
            return Set.AsNoTracking().ToList();
        }

        public List<TEntity> GetAll(Expression<Func<TEntity, bool>> where)
        {
            return GetList(where);
        }

        public int CountOfRecord(Expression<Func<TEntity, bool>> where)
        {
            return Set.Count(where);
        }

        /// <summary>
        /// Adds the entity; a Guid key that is still empty gets a new Guid. Returns the rows written.
        /// </summary>
        public int Insert(TEntity entity)
        {
            var key = typeof(TEntity).GetProperty("Id");
            if (key != null && key.PropertyType == typeof(Guid) && (Guid)key.GetValue(entity) == Guid.Empty)
                key.SetValue(entity, Guid.NewGuid());
            Set.Add(entity);
            return Context.SaveChanges();
        }

        /// <summary>
        /// Writes every column of the entity to its row; 0 when no row has its key.
        /// </summary>
        public int Update(TEntity entity)
        {
            Context.Entry(entity).State = EntityState.Modified;
            try
            {
                return Context.SaveChanges();
            }
            catch (DbUpdateConcurrencyException)
            {
                Context.Entry(entity).State = EntityState.Detached;
                return 0;
            }
        }

        public bool Delete(TEntity entity)
        {
            Context.Entry(entity).State = EntityState.Deleted;
            try
            {
                return Context.SaveChanges() > 0;
            }
            catch (DbUpdateConcurrencyException)
            {
                Context.Entry(entity).State = EntityState.Detached;
                return false;
            }
        }

        /// <summary>
        /// Deletes every row that matches; true also when none did (there is nothing left to
        /// delete), false when a row was gone before it could be deleted.
        /// </summary>
        public bool Delete(Expression<Func<TEntity, bool>> where)
        {
            Set.RemoveRange(Set.Where(where).ToList());
            try
            {
                Context.SaveChanges();
                return true;
            }
            catch (DbUpdateConcurrencyException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            Context.Dispose();
        }
    }
}
