/*
 * Generic data access for entity type T that runs every operation on the session
 * NHibernateTemplate.CurrentSession returns, opening no transaction and closing no session of its
 * own. Writes hand each entity to the session's SaveOrUpdate or Delete. Reads either build an
 * ICriteria for T or bind a caller's DetachedCriteria to that session. The DetachedCriteria
 * overloads chain: the paging one sets first and max results and passes to the ordering one, which
 * adds the orders and calls the plain one. Count uses a row-count projection, Exists builds on
 * Count, and the virtual members let a subclass wrap these calls.
 */
namespace VALLABEX.Framework.Data
{
    using System;
    using System.Collections;
    using System.Collections.Generic;

    using NHibernate;
    using NHibernate.Criterion;
    using NHibernate.SqlCommand;

    /// 分页，排序可以作为一个参数
    /// <summary>
    /// NHibernate的DAO基类。
    /// </summary>
    /// <typeparam name="T">实体类型</typeparam>
    public class AbstractNHibernateDAO<T> where T : class
    {
        #region Save

        /// <summary>
        /// 保存
        /// </summary>
        /// <param name="entity">待保存的实体</param>
        public virtual void SaveOrUpdate(T entity)
        {
            // NHibernate chooses between insert and update from the entity's identifier and its
            // mapped unsaved value.
            NHibernateTemplate.CurrentSession.SaveOrUpdate(entity);
        }

        /// <summary>
        /// 保存
        /// </summary>
        /// <param name="entityList">待保存实体列表</param>
        public virtual void SaveOrUpdate(IList<T> entityList)
        {
            // A null or empty list is a no-op rather than an error.
            if (entityList != null && entityList.Count > 0)
            {
                foreach (T entity in entityList)
                {
                    // Calls the session directly, not SaveOrUpdate(T), so an override of the
                    // single-entity method does not run once per item.
                    NHibernateTemplate.CurrentSession.SaveOrUpdate(entity);
                }
            }
        }

        #endregion Save

        #region Delete

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="entity">待删除的实体</param>
        public virtual void Delete(T entity)
        {
            NHibernateTemplate.CurrentSession.Delete(entity);
        }

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="entityList">待删除实体的列表</param>
        public virtual void Delete(IList<T> entityList)
        {
            // A null or empty list deletes nothing.
            if (entityList != null && entityList.Count > 0)
            {
                foreach (T entity in entityList)
                {
                    // Goes to the session directly, so an override of Delete(T) is not called for
                    // each item.
                    NHibernateTemplate.CurrentSession.Delete(entity);
                }
            }
        }

        #endregion Delete

        #region Read

        /// <summary>
        /// 获取所有持久化实体列表（排序暂不确定，无orderby，但结果稳定）
        /// </summary>
        public virtual IList<T> FindAll()
        {
            // No order is added, so the row order is whatever the database returns.
            return
                NHibernateTemplate.CurrentSession.CreateCriteria<T>().List<T>();
        }

        /// <summary>
        /// 获取一页持久化实体列表，按给定的orders排序
        /// </summary>
        public IList<T> FindAll(int firstResult, int numberOfResults, params Order[] orders)
        {
            ICriteria criteria = NHibernateTemplate.CurrentSession.CreateCriteria<T>();
            // orders is null only when a caller passes null explicitly; passing no orders gives an
            // empty array, and in either case the query is unsorted.
            if (orders != null)
            {
                foreach (Order order in orders)
                {
                    criteria.AddOrder(order);
                }
            }

            // firstResult is a zero-based row offset and numberOfResults is the page size, so page
            // 3 of 20 rows is 40 and 20. The orders were added first, so the page is cut from the
            // sorted result.
            return criteria.SetFirstResult(firstResult).SetMaxResults(numberOfResults).List<T>();
        }

        /// <summary>
        /// 按照Id获取实体
        /// </summary>
        /// <param name="id">对象标识</param>
        public virtual T FindById(object id)
        {
            // Load can return a proxy without querying, so a missing id surfaces as
            // ObjectNotFoundException when the proxy is first used, not here.
            return NHibernateTemplate.CurrentSession.Load<T>(id);
        }

        /// <summary>
        /// 根据属性名和属性值查询对象。
        /// </summary>
        /// <returns>符合条件的对象列表</returns>
        public virtual IList<T> FindAllByPropertyValue(string propertyName, object value)
        {
            // propertyName must be a mapped property of T, compared by equality with value.
            return NHibernateTemplate.CurrentSession.CreateCriteria<T>().Add(Restrictions.Eq(propertyName, value)).List<T>();
        }

        /// <summary>
        /// 查找符合标准集合的对象列表， criteria必须限制具体jiha结果集个数
        /// </summary>
        /// <param name="criteria">DetachedCriteria.For（）.Add(.......)</param>
        /// <returns>符合条件的对象列表</returns>
        public IEnumerable<T> FindAll(DetachedCriteria criteria)
        {
            // The detached criteria is bound to the current session only for this call, and its
            // rows are returned as T, so it must select entities of T.
            return criteria.GetExecutableCriteria(NHibernateTemplate.CurrentSession).List<T>();
        }

        /// <summary>
        /// 查找符合标准集合的对象列表， criteria必须限制具体jiha结果集个数
        /// </summary>
        /// <param name="criteria">DetachedCriteria.For（）.Add(.......)</param>
        /// <returns>符合条件的对象列表</returns>
        public IEnumerable<T> FindAll(DetachedCriteria criteria, params Order[] orders)
        {
            if (orders != null)
            {
                foreach (Order order in orders)
                {
                    // Orders are added to the caller's own DetachedCriteria object, so a later
                    // reuse of that object keeps them.
                    criteria.AddOrder(order);
                }
            }

            return FindAll(criteria);
        }

        /// <summary>
        /// 查找符合标准集合的对象列表， 不用限制具体jiha结果集个数
        /// </summary>
        /// <param name="criteria">DetachedCriteria.For（）.Add(.......)</param>
        /// <returns>符合条件的对象列表</returns>
        public IEnumerable<T> FindAll(DetachedCriteria criteria, int firstResult, int numberOfResults,
                                            params Order[] orders)
        {
            // The paging is also written into the caller's criteria, before the orders are added
            // and the query runs.
            criteria.SetFirstResult(firstResult).SetMaxResults(numberOfResults);
            return FindAll(criteria, orders);
        }

        /// <summary>
        /// 查找符合标准集合的对象，并保证结果唯一， 不用限制统一具体结果集个数
        /// </summary>
        /// <param name="criteria">DetachedCriteria.For（）.Add(.......)</param>
        /// <returns>符合条件的对象列表</returns>
        public T FindOne(DetachedCriteria criteria)
        {
            // UniqueResult gives null when no row matches and throws when more than one does.
            return criteria.GetExecutableCriteria(NHibernateTemplate.CurrentSession).UniqueResult<T>();
        }

        /// <summary>
        /// 查找符合标准集合的对象，并保证结果唯一， 不用限制统一具体结果集个数
        /// </summary>
        /// <returns>符合条件的对象列表</returns>
        public T FindOne()
        {
            // With no restriction, T's table must hold at most one row, or UniqueResult throws.
            return NHibernateTemplate.CurrentSession.CreateCriteria<T>().UniqueResult<T>();
        }

        /// <summary>
        /// 查找符合标准集合第一个结果
        /// </summary>
        /// <param name="criteria">DetachedCriteria.For（）.Add(.......)</param>
        /// <returns>符合条件的对象列表</returns>
        public T FindFirst(DetachedCriteria criteria)
        {
            // Limits the caller's criteria to the first row, and that limit stays set on the
            // object; with no order, which row comes first is up to the database.
            IList<T> resultSet = criteria.SetFirstResult(0).SetMaxResults(1).GetExecutableCriteria(
                NHibernateTemplate.CurrentSession).List<T>();
            if (resultSet.Count > 0)
            {
                return resultSet[0];
            }

            // No match returns null, because T is a reference type.
            return default(T);
        }

        /// <summary>
        /// 查找符合标准集合第一个结果
        /// </summary>
        /// <returns>符合条件的对象列表</returns>
        public T FindFirst()
        {
            // Same single-row limit as the overload above, applied to all of T.
            IList<T> resultSet = NHibernateTemplate.CurrentSession.CreateCriteria<T>().SetFirstResult(0).SetMaxResults(1).List<T>();
            if (resultSet.Count > 0)
            {
                return resultSet[0];
            }

            return default(T);
        }

        /// <summary>
        /// 查找符合标准的结果集条数
        /// </summary>
        /// <returns>符合条件的对象列表</returns>
        public long Count(DetachedCriteria criteria)
        {
            // The row-count projection turns the query into a count of its matches, and
            // Convert.ToInt64 accepts the boxed number that UniqueResult returns.
            return Convert.ToInt64(
                criteria.GetExecutableCriteria(NHibernateTemplate.CurrentSession).SetProjection(
                    Projections.RowCountInt64()).UniqueResult());
        }

        /// <summary>
        /// 查找符合标准的结果集条数
        /// </summary>
        /// <returns>符合条件的对象列表</returns>
        public long Count()
        {
            // RowCountInt64 yields a boxed long, so a direct cast unboxes it.
            return (long)NHibernateTemplate.CurrentSession.CreateCriteria<T>().SetProjection(
                Projections.RowCountInt64()).UniqueResult();
        }

        /// <summary>
        /// 检查指定条件下是否存在相应记录
        /// </summary>
        /// <returns>bool值</returns>
        public bool Exists(DetachedCriteria criteria)
        {
            // Counts every matching row and compares the total with zero.
            return Count(criteria) > 0;
        }

        #endregion Read
    }
}
