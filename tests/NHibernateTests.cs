/*
 * Covers NHibernateTemplate's per-thread and per-request sessions, its transaction helpers and
 * interceptor registration, then the generic DAO, the service manager and the session dirty-check
 * methods. The constructor empties Item through a throwaway session and closes it, and Dispose
 * closes whatever session a test left open. Save commits and closes, so later reads run on a new
 * session and see the database, not the previous session's cache. DeleteAllItems is also called
 * from the SQLite tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web;
using NHibernate;
using NHibernate.Cache;
using NHibernate.Criterion;
using NHibernate.Type;
using Xunit;

namespace VALLABEX.Framework.Data.Tests
{
    /// <summary>
    /// Sessions, transactions, the DAO, the service manager and the dirty checks, against the SQLite
    /// database named in hibernate.cfg.xml beside the test assembly.
    /// Each test starts on an empty Item table with no session open on its thread.
    /// </summary>
    public class NHibernateTests : IDisposable
    {
        /// <summary>
        /// The DAO opens no transaction itself: its writes join the one started through
        /// NHibernateTemplate.BeginTransaction, and its reads also run outside any transaction.
        /// </summary>
        private readonly AbstractNHibernateDAO<Item> dao = new AbstractNHibernateDAO<Item>();

        public NHibernateTests()
        {
            DeleteAllItems();
        }

        /// <summary>
        /// Closing first makes the bulk HQL delete run on a fresh session. Closing again afterwards
        /// means the caller's next CurrentSession starts new.
        /// </summary>
        internal static void DeleteAllItems()
        {
            NHibernateTemplate.CloseSession();
            NHibernateTemplate.CurrentSession.CreateQuery("delete from Item").ExecuteUpdate();
            NHibernateTemplate.CloseSession();
        }

        public void Dispose()
        {
            NHibernateTemplate.CloseSession();
        }

        /// <summary>
        /// Saving assigns each Id to the passed objects, which later tests read, for example
        /// first.Id.
        /// </summary>
        private static void Save(params Item[] items)
        {
            NHibernateTemplate.BeginTransaction();
            foreach (var item in items)
            {
                NHibernateTemplate.CurrentSession.Save(item);
            }

            NHibernateTemplate.CommitTransaction();
            NHibernateTemplate.CloseSession();
        }

        private static List<string> Names(IEnumerable<Item> items)
        {
            return items.Select(i => i.Name).ToList();
        }

        [Fact]
        public void CurrentSessionIsOnePerThreadFromOneConfiguration()
        {
            // CreateConfiguration returns the same cached instance on every call, so every session
            // comes from one factory.
            Assert.Same(NHibernateTemplate.CreateConfiguration(), NHibernateTemplate.CreateConfiguration());
            ISession session = NHibernateTemplate.CurrentSession;
            Assert.True(session.IsOpen);
            Assert.Same(session, NHibernateTemplate.CurrentSession);
            Assert.Same(session.SessionFactory, NHibernateTemplate.CurrentSession.SessionFactory);

            ISession other = null;
            // The second thread gets its own session from the shared factory. It closes that
            // session itself, which leaves the main thread's session untouched.
            var thread = new Thread(() =>
            {
                other = NHibernateTemplate.CurrentSession;
                NHibernateTemplate.CloseSession();
            });
            thread.Start();
            thread.Join();
            Assert.NotNull(other);
            Assert.NotSame(session, other);
            Assert.Same(session.SessionFactory, other.SessionFactory);
        }

        [Fact]
        public void WebRequestHasItsOwnSession()
        {
            ISession threadSession = NHibernateTemplate.CurrentSession;
            // With HttpContext.Current set, CurrentSession is bound to the request instead of the
            // thread.
            var context = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(TextWriter.Null));
            HttpContext.Current = context;
            try
            {
                ISession requestSession = NHibernateTemplate.CurrentSession;
                Assert.NotSame(threadSession, requestSession);
                Assert.Same(requestSession, NHibernateTemplate.CurrentSession);
                NHibernateTemplate.CloseSession();
                Assert.False(requestSession.IsOpen);
            }
            finally
            {
                // Clearing it in finally keeps a failed assertion from leaving this thread in
                // request mode for later tests.
                HttpContext.Current = null;
            }

            // Closing the request session left the thread session open and still current.
            Assert.True(threadSession.IsOpen);
            Assert.Same(threadSession, NHibernateTemplate.CurrentSession);
        }

        [Fact]
        public void SetConfigurationHandsBackTheConfigurationItHolds()
        {
            var cfg = NHibernateTemplate.CreateConfiguration();
            // SetConfiguration returns the configuration it was given and keeps it for later
            // CreateConfiguration calls.
            Assert.Same(cfg, NHibernateTemplate.SetConfiguration(cfg));
            Assert.Same(cfg, NHibernateTemplate.CreateConfiguration());
        }

        [Fact]
        public void NestedBeginSharesTheTransactionAndCommitPersists()
        {
            // A second BeginTransaction while one is active reuses it, and a single Commit ends
            // it.
            NHibernateTemplate.BeginTransaction();
            ITransaction transaction = NHibernateTemplate.CurrentSession.Transaction;
            NHibernateTemplate.BeginTransaction();
            Assert.Same(transaction, NHibernateTemplate.CurrentSession.Transaction);
            Assert.True(transaction.IsActive);
            dao.SaveOrUpdate(new Item { Name = "kept" });
            NHibernateTemplate.CommitTransaction();
            Assert.True(transaction.WasCommitted);
            // Closing before reading makes FindAll query the database on a new session.
            NHibernateTemplate.CloseSession();

            Assert.Equal(new[] { "kept" }, Names(dao.FindAll()));
        }

        [Fact]
        public void RollbackDiscardsTheWriteAndClosesTheSession()
        {
            NHibernateTemplate.BeginTransaction();
            ISession session = NHibernateTemplate.CurrentSession;
            dao.SaveOrUpdate(new Item { Name = "dropped" });
            // Rollback also closes the session, so the next CurrentSession is a new one that
            // cannot see the discarded row.
            NHibernateTemplate.RollbackTransaction();

            Assert.False(session.IsOpen);
            Assert.NotSame(session, NHibernateTemplate.CurrentSession);
            Assert.Empty(dao.FindAll());
        }

        private class RecordingInterceptor : EmptyInterceptor
        {
            public readonly List<object> Saved = new List<object>();

            /// <summary>
            /// Returning false tells NHibernate the interceptor did not change the entity's state.
            /// </summary>
            public override bool OnSave(object entity, object id, object[] state, string[] propertyNames, IType[] types)
            {
                Saved.Add(entity);
                return false;
            }
        }

        [Fact]
        public void InterceptorRegisteredFirstSeesTheSave()
        {
            var interceptor = new RecordingInterceptor();
            // Registration succeeds here because the constructor closed the session; the
            // interceptor is used by the session opened next, inside Save.
            NHibernateTemplate.RegisterInterceptor(interceptor);
            var item = new Item { Name = "seen" };
            Save(item);

            Assert.Equal(new object[] { item }, interceptor.Saved);
        }

        [Fact]
        public void InterceptorIsRefusedOnceTheSessionIsOpen()
        {
            Assert.True(NHibernateTemplate.CurrentSession.IsOpen);
            // Once the thread's session is open, registering an interceptor throws CacheException.
            Assert.Throws<CacheException>(() => NHibernateTemplate.RegisterInterceptor(new RecordingInterceptor()));
        }

        [Fact]
        public void DaoWritesWorkOnTheCurrentSessionTransaction()
        {
            var a = new Item { Name = "a" };
            var b = new Item { Name = "b" };
            NHibernateTemplate.BeginTransaction();
            dao.SaveOrUpdate(new List<Item> { a, b });
            // Null and empty lists are accepted and write nothing, so the count stays 2.
            dao.SaveOrUpdate((IList<Item>)null);
            dao.SaveOrUpdate(new List<Item>());
            NHibernateTemplate.CommitTransaction();
            NHibernateTemplate.CloseSession();
            Assert.Equal(2, dao.Count());

            NHibernateTemplate.BeginTransaction();
            dao.Delete(dao.FindAllByPropertyValue("Name", "a"));
            // A null list is also ignored by Delete.
            dao.Delete((IList<Item>)null);
            NHibernateTemplate.CommitTransaction();
            NHibernateTemplate.CloseSession();
            Assert.Equal(new[] { "b" }, Names(dao.FindAll()));

            NHibernateTemplate.BeginTransaction();
            // The single-entity Delete overload is used here. There is no CloseSession after this
            // commit, so Count runs on the same session and Dispose closes it.
            dao.Delete(dao.FindFirst());
            NHibernateTemplate.CommitTransaction();
            Assert.Equal(0, dao.Count());
        }

        [Fact]
        public void DaoReadsFindByIdPropertyAndCriteria()
        {
            var first = new Item { Name = "x", Amount = 3 };
            // Three rows: two named x with amounts 3 and 2, and y with 1.
            Save(first, new Item { Name = "y", Amount = 1 }, new Item { Name = "x", Amount = 2 });

            Assert.Equal(3, dao.FindAll().Count);
            Assert.Equal(3, dao.FindById(first.Id).Amount);
            // Property lookup has no fixed order, so amounts are sorted before comparing.
            Assert.Equal(new[] { 3, 2 }, dao.FindAllByPropertyValue("Name", "x").Select(i => i.Amount).OrderByDescending(a => a));
            Assert.Equal(new[] { 2, 3 }, dao.FindAll(DetachedCriteria.For<Item>().Add(Restrictions.Eq("Name", "x")), Order.Asc("Amount")).Select(i => i.Amount));
            Assert.Equal(new[] { "y" }, Names(dao.FindAll(DetachedCriteria.For<Item>().Add(Restrictions.Lt("Amount", 2)))));
            Assert.Equal(1, dao.FindOne(DetachedCriteria.For<Item>().Add(Restrictions.Eq("Name", "y"))).Amount);
            // FindFirst keeps the criteria's own order: amounts above 1 ascending are 2 and 3, so
            // it returns 2.
            Assert.Equal(2, dao.FindFirst(DetachedCriteria.For<Item>().AddOrder(Order.Asc("Amount")).Add(Restrictions.Gt("Amount", 1))).Amount);
        }

        [Fact]
        public void DaoPagesComeBackInTheGivenOrder()
        {
            // Arguments are first result (zero-based), max results, then order. By name a,b,c,d,
            // skipping one and taking two gives b,c; descending d,c,b,a gives c,b. By amount the
            // order is c,a,d,b, which gives a,d.
            Save(new Item { Name = "c", Amount = 1 }, new Item { Name = "a", Amount = 2 }, new Item { Name = "d", Amount = 3 }, new Item { Name = "b", Amount = 4 });

            Assert.Equal(new[] { "b", "c" }, Names(dao.FindAll(1, 2, Order.Asc("Name"))));
            Assert.Equal(new[] { "c", "b" }, Names(dao.FindAll(1, 2, Order.Desc("Name"))));
            Assert.Equal(new[] { "a", "d" }, Names(dao.FindAll(DetachedCriteria.For<Item>(), 1, 2, Order.Asc("Amount"))));
        }

        [Fact]
        public void FindOneAndFindFirstOnNoneAndOnTwoRows()
        {
            // On an empty table FindOne and FindFirst return null instead of throwing.
            Assert.Null(dao.FindOne());
            Assert.Null(dao.FindFirst());
            Assert.Null(dao.FindFirst(DetachedCriteria.For<Item>()));
            Save(new Item { Name = "only" });
            Assert.Equal("only", dao.FindOne().Name);
            Save(new Item { Name = "second" });

            // FindOne throws NonUniqueResultException on two matches, but still returns null when
            // its criteria match nothing.
            Assert.Throws<NonUniqueResultException>(() => dao.FindOne());
            Assert.Throws<NonUniqueResultException>(() => dao.FindOne(DetachedCriteria.For<Item>()));
            Assert.Null(dao.FindOne(DetachedCriteria.For<Item>().Add(Restrictions.Eq("Name", "none"))));
        }

        [Fact]
        public void DaoCountsAndExists()
        {
            Assert.Equal(0, dao.Count());
            Assert.False(dao.Exists(DetachedCriteria.For<Item>()));
            Save(new Item { Name = "a", Amount = 1 }, new Item { Name = "b", Amount = 5 }, new Item { Name = "c", Amount = 7 });

            Assert.Equal(3, dao.Count());
            // Amount above 2 matches 5 and 7, giving 2.
            Assert.Equal(2, dao.Count(DetachedCriteria.For<Item>().Add(Restrictions.Gt("Amount", 2))));
            Assert.True(dao.Exists(DetachedCriteria.For<Item>().Add(Restrictions.Eq("Name", "c"))));
            Assert.False(dao.Exists(DetachedCriteria.For<Item>().Add(Restrictions.Eq("Name", "z"))));
        }

        [Fact]
        public void ServiceManagerCommitsEachWriteAndClosesTheSession()
        {
            // Each manager call runs in its own transaction, commits and closes the session.
            var manager = new AbstractNHibernateServiceManager<Item>();
            var item = new Item { Name = "one", Amount = 1 };
            manager.SaveOrUpdate(item);
            manager.SaveOrUpdate(new List<Item> { new Item { Name = "two" }, new Item { Name = "three" } });

            // This session is taken before FindAll, and FindAll closes it, so reads also leave the
            // thread without an open session.
            ISession session = NHibernateTemplate.CurrentSession;
            Assert.Equal(3, manager.FindAll().Count);
            Assert.False(session.IsOpen);
            Assert.Equal(1, manager.FindById(item.Id).Amount);
            Assert.Single(manager.FindAllByPropertyValue("Name", "two"));

            // The item is detached now; SaveOrUpdate attaches it again by Id and writes an update.
            item.Amount = 9;
            manager.SaveOrUpdate(item);
            Assert.Equal(9, manager.FindById(item.Id).Amount);
            manager.Delete(item);
            // FindAll has no fixed order, so names are sorted.
            Assert.Equal(new[] { "three", "two" }, Names(manager.FindAll()).OrderBy(n => n));
        }

        [Fact]
        public void ServiceManagerFailedSaveRollsBackAndRethrowsTheOriginal()
        {
            var manager = new AbstractNHibernateServiceManager<Item>();
            // The second Item has no Name, and NHibernate rejects it with PropertyValueException.
            // The manager rolls back, so "first" is not kept either, and it rethrows wrapped in a
            // plain Exception.
            var ex = Assert.Throws<Exception>(() => manager.SaveOrUpdate(new List<Item> { new Item { Name = "first" }, new Item() }));

            Assert.IsType<PropertyValueException>(ex.InnerException);
            Assert.Empty(manager.FindAll());
            // An unknown property name also surfaces as a plain Exception.
            Assert.Throws<Exception>(() => manager.FindAllByPropertyValue("NoSuchProperty", 1));
        }

        [Fact]
        public void DirtyChecksCompareWithTheLoadedState()
        {
            var item = new Item { Name = "before", Amount = 1 };
            Save(item);
            var lazy = new LazyItem { Name = "before" };
            // Save closed its session, so LazyItem goes through a new one, flushed explicitly and
            // then closed; the next session loads both from the database.
            NHibernateTemplate.CurrentSession.Save(lazy);
            NHibernateTemplate.CurrentSession.Flush();
            NHibernateTemplate.CloseSession();

            ISession session = NHibernateTemplate.CurrentSession;
            // Get returns the real entity, and the session keeps its loaded snapshot, which the
            // dirty checks compare against.
            Item loaded = session.Get<Item>(item.Id);
            Assert.False(session.IsDirtyEntity(loaded));
            loaded.Name = "after";
            Assert.True(session.IsDirtyEntity(loaded));
            Assert.True(session.IsDirtyProperty(loaded, "Name"));
            Assert.False(session.IsDirtyProperty(loaded, "Amount"));
            // An unknown property name yields false rather than an exception.
            Assert.False(session.IsDirtyProperty(loaded, "NoSuchProperty"));
            Assert.Equal("before", session.GetOriginalEntityProperty(loaded, "Name"));
            Assert.Equal(1, session.GetOriginalEntityProperty(loaded, "Amount"));

            // Load returns a proxy subclass, and the dirty checks and original value still work
            // through it.
            LazyItem proxy = session.Load<LazyItem>(lazy.Id);
            Assert.NotEqual(typeof(LazyItem), proxy.GetType());
            proxy.Name = "after";
            Assert.True(session.IsDirtyEntity(proxy));
            Assert.True(session.IsDirtyProperty(proxy, "Name"));
            Assert.Equal("before", session.GetOriginalEntityProperty(proxy, "Name"));
        }
    }
}
