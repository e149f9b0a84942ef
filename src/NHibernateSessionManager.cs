/*
 * Keeps one NHibernateSessionManager per process and hands out sessions and transactions keyed by
 * a configuration file path. Session factories are built once per path and shared by every thread
 * under a lock. Sessions and transactions live in two per-context Hashtables, kept in
 * HttpContext.Current.Items during a web request and otherwise in CallContext for the current
 * thread. GetSessionFrom and BeginTransactionOn open what they need lazily. CommitTransactionOn
 * and RollbackTransactionOn end the transaction, with rollback also closing the session, and
 * CloseSessionOn closes the session and forgets both entries; one Configuration, read from the
 * first path requested, is reused for every factory.
 */
namespace VALLABEX.Framework.Data
{
    using System;
    using System.Collections;
    using System.IO;
    using System.Web;

    using System.Runtime.Remoting.Messaging;

    using NHibernate;
    using NHibernate.Cfg;
    using NHibernate.Transform;
    using NHibernate.Cache;

    /*
     * Per-request or per-thread session management with multiple
     * session factories intended for use in winforms or other desktop apps.
     */
    internal sealed class NHibernateSessionManager
    {
        /// <summary>
        /// Written after "Password=" by ChangeConnectionStringPwd in place of the password found in
        /// the string.
        /// </summary>
        private const string DefaultPassword = "PASSWORD_PLACEHOLDER";

        // session information is stored in HttpContext.Current.Items when there is a web context
        // or CallContext.SetData when there is not a web context
        // both use the key SESSION_KEY
        private const string SESSION_KEY = "CONTEXT_SESSIONS";
        /// <summary>
        /// Key of the per-context transaction table, stored beside the session table.
        /// </summary>
        private const string TRANSACTION_KEY = "CONTEXT_TRANSACTIONS";

        /// <summary>
        /// Shared by every factory path: once it is set, GetOrCreateConfiguration returns it
        /// instead of reading another file.
        /// </summary>
        private Configuration configuration;
        private ISession currentSession;

        /// <summary>
        /// Maps a configuration path to its ISessionFactory for the whole process, and also serves
        /// as the lock for setting up factories and the configuration.
        /// </summary>
        private readonly Hashtable sessionFactories = new Hashtable();

        //This constructor is necessary to allow instantiation through Nested.NHibernateSessionManager
        private NHibernateSessionManager()
        {
        }

        #region Properties

        public Configuration Configuration
        {
            get
            {
                return configuration;
            }

            set
            {
                // The setter calls SetProperty on the new value, so that value must not be null.
                // It turns off NHibernate's reflection optimizer both globally and in this
                // configuration.
                configuration = value;
                NHibernate.Cfg.Environment.UseReflectionOptimizer = false;
                Configuration.SetProperty("use_reflection_optimizer", "False");
            }
        }

        /// <summary>
        /// Returns the NHibernateSessionManager singleton.
        /// This is the only way to get a hold of an instance.
        /// </summary>
        public static NHibernateSessionManager Instance
        {
            // The runtime runs Nested's type initializer only once, so every caller gets the same
            // instance, created thread-safely.
            get { return Nested.NHibernateSessionManager; }
        }

        /// <summary>
        /// Returns a hashtable of NHibernate transactions, a different
        /// one for each request when there is a web context or one for
        /// each new thread when there is not a web context
        /// </summary>
        private Hashtable ContextTransactions
        {
            get
            {
                // A web request keeps its table in the request's Items, so the table lasts only
                // for that request.
                if (IsInWebContext())
                {
                    // The table is created on first use, so this getter never returns null.
                    if (HttpContext.Current.Items[TRANSACTION_KEY] == null)
                    {
                        HttpContext.Current.Items[TRANSACTION_KEY] = new Hashtable();
                    }

                    return (Hashtable)HttpContext.Current.Items[TRANSACTION_KEY];
                }
                else
                {
                    // Data set with CallContext.SetData stays with the current thread's call
                    // context, so each thread outside a web request gets its own table.
                    if (CallContext.GetData(TRANSACTION_KEY) == null)
                    {
                        CallContext.SetData(TRANSACTION_KEY, new Hashtable());
                    }

                    return (Hashtable)CallContext.GetData(TRANSACTION_KEY);
                }
            }
        }

        /// <summary>
        /// Returns a hashtable of NHibernate sessions, a different
        /// one for each request when there is a web context or one for
        /// each new thread when there is not a web context
        /// </summary>
        private Hashtable ContextSessions
        {
            get
            {
                // Same per-request or per-thread storage as ContextTransactions, under
                // SESSION_KEY.
                if (IsInWebContext())
                {
                    if (HttpContext.Current.Items[SESSION_KEY] == null)
                    {
                        HttpContext.Current.Items[SESSION_KEY] = new Hashtable();
                    }

                    return (Hashtable)HttpContext.Current.Items[SESSION_KEY];
                }
                else
                {
                    if (CallContext.GetData(SESSION_KEY) == null)
                    {
                        CallContext.SetData(SESSION_KEY, new Hashtable());
                    }

                    return (Hashtable)CallContext.GetData(SESSION_KEY);
                }
            }
        }

        /// <summary>
        /// Replaces the Password segment with "Password=" plus DefaultPassword. For
        /// "Server=s;Password=abc;User=u" the segment runs from the P to the next ';', so
        /// "Password=abc" is swapped and ";User=u" stays.
        /// </summary>
        public string ChangeConnectionStringPwd(string originalConnectionString)
        {
            // The search is case-sensitive, so a lowercase "password" leaves the string unchanged.
            int passwordBegin = originalConnectionString.IndexOf("Password");
            if (passwordBegin == -1)
            {
                return originalConnectionString;
            }

            int passwordEnd = originalConnectionString.IndexOf(';', passwordBegin);
            // When the password is the last entry with no trailing ';', the segment runs to the
            // end of the string.
            if (passwordEnd == -1)
            {
                passwordEnd = originalConnectionString.Length;
            }

            int passwordLength = passwordEnd - passwordBegin;
            string originalPassword = originalConnectionString.Substring(passwordBegin, passwordLength);
            return originalConnectionString.Replace(originalPassword, "Password=" + DefaultPassword);
        }

        #endregion Properties

        private NHibernate.ISessionFactory GetSessionFactoryFor(string sessionFactoryConfigPath)
        {
            // One thread at a time looks up or builds a factory, so a path gets only one.
            lock (sessionFactories)
            {
                ISessionFactory sessionFactory = (ISessionFactory)sessionFactories[sessionFactoryConfigPath];

                if (sessionFactory == null)
                {
                    // Builds from the shared Configuration, so for a later path this is the
                    // configuration already loaded, not a new read of that path's file.
                    Configuration cfg = GetOrCreateConfiguration(sessionFactoryConfigPath);
                    sessionFactory = cfg.BuildSessionFactory();

                    if (sessionFactory == null) throw new InvalidOperationException("cfg.BuildSessionFactory() returned null.");

                    sessionFactories.Add(sessionFactoryConfigPath, sessionFactory);
                }

                return sessionFactory;
            }
        }

        /// <summary>
        /// Configures NHibernate by the file name standard naming convention.
        ///  if configuration path set, can used the path
        /// </summary>
        /// <returns>Configuration</returns>
        protected internal Configuration GetOrCreateConfiguration(string sessionFactoryConfigPath)
        {
            // Same lock as GetSessionFactoryFor, so no thread reads the configuration while another
            // fills it.
            lock (sessionFactories)
            {
                // Only the first call reads a file, and its path decides the configuration for all
                // later factories.
                if (Configuration == null)
                {
                    Configuration = new Configuration();

                    string sessionConfigFilePath = sessionFactoryConfigPath;
                    // In a web application the path is taken relative to the application's
                    // physical root folder. Elsewhere it is used as given, so a relative path
                    // resolves against the process working directory.
                    if (IsInWebContext())    // in web application环境下
                    {
                        string applicationPath = HttpContext.Current.Request.ApplicationPath;
                        string rootPath = HttpContext.Current.Server.MapPath(applicationPath);
                        sessionConfigFilePath = Path.Combine(rootPath, sessionFactoryConfigPath);
                    }

                    NHibernate.Cfg.Environment.UseReflectionOptimizer = false;

                    Configuration.Configure(sessionConfigFilePath);
                    // Set again after Configure, so a value read from the file cannot turn the
                    // reflection optimizer back on.
                    Configuration.SetProperty("use_reflection_optimizer", "False");
                }
                return Configuration;
            }
        }

        /// <summary>
        /// Must run before any session is opened on this path in the current context. It then opens
        /// that session with the interceptor, so later GetSessionFrom calls reuse it.
        /// </summary>
        public void RegisterInterceptorOn(string sessionFactoryConfigPath, IInterceptor interceptor)
        {
            ISession session = (ISession)ContextSessions[sessionFactoryConfigPath];
            if (session != null && session.IsOpen)
            {
                throw new CacheException("You cannot register an interceptor once a session has already been opened");
            }

            GetSessionFrom(sessionFactoryConfigPath, interceptor);
        }

        public ISession GetSessionFrom(string sessionFactoryConfigPath)
        {
            // The public overload also records the returned session in currentSession.
            currentSession = GetSessionFrom(sessionFactoryConfigPath, null);
            return currentSession;
        }

        private ISession GetSessionFrom(string sessionFactoryConfigPath, IInterceptor interceptor)
        {
            ISession session = (ISession)ContextSessions[sessionFactoryConfigPath];

            // A session is opened only when the context holds none for this path; otherwise the
            // stored entry is returned.
            if (session == null)
            {
                if (interceptor != null)
                {
                    session = GetSessionFactoryFor(sessionFactoryConfigPath).OpenSession(interceptor);
                }
                else
                {
                    session = GetSessionFactoryFor(sessionFactoryConfigPath).OpenSession();
                }

                // Stored per context, so later calls in the same request or thread share this
                // session until CloseSessionOn removes it.
                ContextSessions[sessionFactoryConfigPath] = session;
            }

            return session;
        }

        /// <summary>
        /// 关闭指定数据库上当前会话
        /// </summary>
        /// <param name="sessionFactoryConfigPath"></param>
        public void CloseSessionOn(string sessionFactoryConfigPath)
        {
            ISession session = (ISession)ContextSessions[sessionFactoryConfigPath];

            try
            {
                if (session != null && session.IsOpen)
                {
                    session.Close();
                }
            }
            catch (Exception ex)
            {
                // A failure to close surfaces as HibernateException with the original error
                // inside.
                throw new NHibernate.HibernateException(ex);
            }
            finally
            {
                // Both entries are removed even when Close throws, so the next GetSessionFrom
                // opens a new session.
                ContextSessions.Remove(sessionFactoryConfigPath);
                ContextTransactions.Remove(sessionFactoryConfigPath);
            }
        }

        public ITransaction BeginTransactionOn(string sessionFactoryConfigPath)
        {
            ITransaction transaction = (ITransaction)ContextTransactions[sessionFactoryConfigPath];

            // An existing transaction for this path is returned rather than nested, so repeated
            // calls share one transaction.
            if (transaction == null)
            {
                // Opens the context session first if there is none.
                transaction = GetSessionFrom(sessionFactoryConfigPath).BeginTransaction();
                ContextTransactions.Add(sessionFactoryConfigPath, transaction);
            }

            return transaction;
        }

        public void CommitTransactionOn(string sessionFactoryConfigPath)
        {
            ITransaction transaction = (ITransaction)ContextTransactions[sessionFactoryConfigPath];

            try
            {
                // Commit runs only for a transaction that is neither committed nor rolled back;
                // when no transaction is stored, this does nothing.
                if (this.HasOpenTransactionOn(sessionFactoryConfigPath))
                {
                    transaction.Commit();
                }
            }
            catch (Exception ex)
            {
                // A failed commit is rolled back first, which also closes the session, and the
                // error is then rethrown as HibernateException.
                this.RollbackTransactionOn(sessionFactoryConfigPath);
                throw new HibernateException(ex);
            }
            finally
            {
                // The entry is removed in every case, so the next BeginTransactionOn starts a new
                // transaction on the session.
                ContextTransactions.Remove(sessionFactoryConfigPath);
            }
        }

        public bool HasOpenTransactionOn(string sessionFactoryConfigPath)
        {
            ITransaction transaction = (ITransaction)ContextTransactions[sessionFactoryConfigPath];

            // True only for a stored transaction that has not yet been committed or rolled back.
            return transaction != null && !transaction.WasCommitted && !transaction.WasRolledBack;
        }

        public void RollbackTransactionOn(string sessionFactoryConfigPath)
        {
            ITransaction transaction = (ITransaction)ContextTransactions[sessionFactoryConfigPath];

            try
            {
                if (this.HasOpenTransactionOn(sessionFactoryConfigPath))
                {
                    transaction.Rollback();
                }
            }
            catch (Exception ex)
            {
                throw new HibernateException(ex);
            }
            finally
            {
                ContextTransactions.Remove(sessionFactoryConfigPath);

                // Rollback always ends by closing the session and dropping it from the context,
                // even when no transaction was open or Rollback threw.
                this.CloseSessionOn(sessionFactoryConfigPath);
            }
        }

        private bool IsInWebContext()
        {
            // HttpContext.Current is non-null only on a thread that is serving a web request.
            return HttpContext.Current != null;
        }

        /// <summary>
        /// This class uses the Nested Class in order to achieve Lazy Loading
        /// </summary>
        private class Nested
        {
            internal static readonly NHibernateSessionManager NHibernateSessionManager = new NHibernateSessionManager();
        }
    }
}
