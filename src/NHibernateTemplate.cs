using log4net;
using NHibernate;
using NHibernate.Cfg;
using NHibernate.Event;
using NHibernate.Tool.hbm2ddl;

namespace VALLABEX.Framework.Data
{
    /// <summary>
    /// NHibernateSession管理者。
    /// </summary>
    public class NHibernateTemplate
    {
        /// <summary>
        /// Private so the class is used only through its static members.
        /// </summary>
        private NHibernateTemplate()
        {
        }

        /// <summary>
        /// Replaces the configuration held by the session manager and hands the same object back,
        /// so the caller can keep building on it.
        /// </summary>
        public static Configuration SetConfiguration(Configuration cfg)
        {
            NHibernateSessionManager.Instance.Configuration = cfg;
            return cfg;
        }

        public static Configuration CreateConfiguration()
        {
            // Every member of this class works against the single configuration file named by this
            // key, so there is one database per process.
            return NHibernateSessionManager.Instance.GetOrCreateConfiguration(SESSION_FACTORY_CONGIG);
        }


        private static readonly ILog log = LogManager.GetLogger(typeof(NHibernateTemplate));

        private const string SESSION_FACTORY_CONFIG_KEY = "hibernate.cfg.xml";

        /// <summary>
        /// NHibernate SessionFactory 配置文件名称
        /// </summary>
        public static string SESSION_FACTORY_CONGIG { get { return SESSION_FACTORY_CONFIG_KEY; } }

        /// <summary>
        /// Retrieves the current Session local to the thread. 
        /// <para/>
        /// If no Session is open, opens a new Session for the running thread.
        /// </summary>
        /// <returns>NHibernate Session</returns>
        public static ISession CurrentSession
        {
            get
            {
                // Any failure while getting the session is logged and rethrown as a
                // HibernateException, so callers only need to catch one exception type.
                try
                {
                    return NHibernateSessionManager.Instance.GetSessionFrom(SESSION_FACTORY_CONGIG);
                }
                catch (System.Exception ex)
                {
                    log.Error("Get current session failed.", ex);
                    throw new HibernateException(ex);
                }
            }
        }
        /// <summary>
        /// Closes the Session local to the thread.
        /// </summary>
        public static void CloseSession()
        {
            // Only HibernateException is caught here; other exceptions propagate unlogged and
            // unwrapped.
            try
            {
                NHibernateSessionManager.Instance.CloseSessionOn(SESSION_FACTORY_CONGIG);
            }
            catch (HibernateException ex)
            {
                log.Error("CloseSession failed.", ex);
                throw new HibernateException(ex);
            }
        }

        /// <summary>
        /// Begins an ADO.NET transaction
        /// </summary>
        public static void BeginTransaction()
        {
            try
            {
                // The transaction is started on the session tied to the configured factory, so it
                // covers work done through CurrentSession on this thread.
                NHibernateSessionManager.Instance.BeginTransactionOn(SESSION_FACTORY_CONGIG);
            }
            catch (HibernateException ex)
            {
                log.Error(ex);
                throw new HibernateException(ex);
            }
        }

        /// <summary>
        /// Commit the ADO.NET transaction.
        /// </summary>
        public static void CommitTransaction()
        {
            try
            {
                // The commit applies to the transaction opened by BeginTransaction on the same
                // factory key.
                NHibernateSessionManager.Instance.CommitTransactionOn(SESSION_FACTORY_CONGIG);
            }
            catch (HibernateException ex)
            {
                log.Error(ex);
                throw new HibernateException(ex);
            }
        }

        /// <summary>
        /// Rollback the ADO.NET transaction.
        /// </summary>
        public static void RollbackTransaction()
        {
            try
            {
                // A failed rollback is logged and rethrown, so callers still see the error after
                // the original failure.
                NHibernateSessionManager.Instance.RollbackTransactionOn(SESSION_FACTORY_CONGIG);
            }
            catch (HibernateException ex)
            {
                log.Error(ex);
                throw new HibernateException(ex);
            }

        }

        /// <summary>
        /// Register a NHibernate interceptor on the current ISession.
        /// </summary>
        /// <remarks>
        /// Used to provide a session with it's own interceptor implementation.
        /// </remarks>
        /// <param name="newInterceptor">A NHibernate interceptor.</param>
        public static void RegisterInterceptor(IInterceptor newInterceptor)
        {
            // The interceptor is applied to the session tied to the configured factory key, as
            // with every other member here.
            NHibernateSessionManager.Instance.RegisterInterceptorOn(SESSION_FACTORY_CONGIG, newInterceptor);
        }
    }
}
