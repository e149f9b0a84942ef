/*
 * Wraps the DAO's virtual calls in a unit of work. Each write begins a transaction through
 * NHibernateTemplate, runs the base method and commits. On any exception it logs the error, rolls
 * back and throws a new Exception that carries the original, and every overridden call closes the
 * session in finally. The overridden reads log, wrap and close in the same way but open no
 * transaction. Delete of a list and the non-virtual criteria queries are inherited unchanged, so
 * none of this applies to them.
 */
namespace VALLABEX.Framework.Data
{
    using NHibernate;

    using log4net;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// NHibernate的服务管理
    /// </summary>
    /// <typeparam name="T">实体类型</typeparam>
    public class AbstractNHibernateServiceManager<T> : AbstractNHibernateDAO<T> where T : class
    {
        #region Log

        /// <summary>
        /// This is a static field of a generic class, so each entity type T gets its own logger,
        /// named after that closed type.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(AbstractNHibernateServiceManager<T>));

        #endregion Log

        #region Save

        /// <summary>
        /// 保存
        /// </summary>
        /// <param name="entity">待保存实体</param>
        public override void SaveOrUpdate(T entity)
        {
            try
            {
                NHibernateTemplate.BeginTransaction();

                base.SaveOrUpdate(entity);

                // Commit sits inside the try, so a failing commit is also logged and rolled back.
                NHibernateTemplate.CommitTransaction();
            }
            catch (Exception ex)
            {
                log.Error(ex);

                NHibernateTemplate.RollbackTransaction();

                // The message is the original's full ToString text, and the original stays as
                // InnerException, so callers catching specific NHibernate exceptions must look
                // there.
                throw new Exception(ex.ToString(), ex);
            }
            finally
            {
                // Runs after a commit and after the rethrow alike, so CloseSession is reached on
                // success and on failure.
                NHibernateTemplate.CloseSession();
            }
        }

        /// <summary>
        /// 保存
        /// </summary>
        /// <param name="entityList">待保存实体列表</param>
        public override void SaveOrUpdate(IList<T> entityList)
        {
            try
            {
                NHibernateTemplate.BeginTransaction();

                // The base list method saves each entity on the same session, so the whole list
                // shares this one transaction and commit.
                base.SaveOrUpdate(entityList);

                NHibernateTemplate.CommitTransaction();
            }
            catch (Exception ex)
            {
                log.Error(ex);

                NHibernateTemplate.RollbackTransaction();

                throw new Exception(ex.ToString(), ex);
            }
            finally
            {
                NHibernateTemplate.CloseSession();
            }
        }

        #endregion Save

        #region Delete

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="entity">待删除的实体入口</param>
        public override void Delete(T entity)
        {
            try
            {
                NHibernateTemplate.BeginTransaction();

                base.Delete(entity);

                NHibernateTemplate.CommitTransaction();
            }
            catch (Exception ex)
            {
                log.Error(ex);

                NHibernateTemplate.RollbackTransaction();

                throw new Exception(ex.ToString(), ex);
            }
            finally
            {
                NHibernateTemplate.CloseSession();
            }
        }

        #endregion Delete

        #region Read

        /// <summary>
        /// - 用Entity来保证返回的类型的安全，如果返回其它类型就会有类型转换错误
        /// - 排序不确定，但结果稳定
        /// </summary>
        /// <returns></returns>
        public override IList<T> FindAll()
        {
            try
            {
                // List runs the query to completion before finally closes the session.
                return base.FindAll();
            }
            catch (Exception ex)
            {
                log.Error(ex);
                throw new Exception(ex.ToString(), ex);
            }
            finally
            {
                NHibernateTemplate.CloseSession();
            }
        }

        /// <summary>
        /// 根据主键查询对象
        /// </summary>
        /// <returns></returns>
        public override T FindById(object id)
        {
            try
            {
                T result = base.FindById(id);
                // Load may give an uninitialised proxy, so it is filled before the session closes.
                NHibernateUtil.Initialize(result);
                return result;
            }
            catch (Exception ex)
            {
                log.Error(ex);

                throw new Exception(ex.ToString(), ex);
            }
            finally
            {
                NHibernateTemplate.CloseSession();
            }
        }

        /// <summary>
        /// Same log, wrap and close pattern as FindAll(), with no transaction.
        /// </summary>
        public override IList<T> FindAllByPropertyValue(string propertyName, object value)
        {
            try
            {
                return base.FindAllByPropertyValue(propertyName, value);
            }
            catch (Exception ex)
            {
                log.Error(ex);

                throw new Exception(ex.ToString(), ex);
            }
            finally
            {
                NHibernateTemplate.CloseSession();
            }
        }

        #endregion Read
    }
}
