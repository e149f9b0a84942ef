/*
 * Compares an entity's current property values with the snapshot the session recorded when it
 * loaded that entity, using NHibernate's entity persister. Each of the three extension methods
 * resolves the persister from the entity's real class, finds the entity's entry in the session's
 * persistence context and asks the persister which properties differ. They then report whether
 * anything changed, whether one named property changed, or that property's loaded value.
 */
using System;
using NHibernate;
using NHibernate.Proxy;

namespace VALLABEX.Framework.Data
{
    public static class SessionExtensions
    {
        public static bool IsDirtyEntity(this ISession session, object entity)
        {
            var entityFullName = NHibernateProxyHelper.GuessClass(entity).FullName;
            var sessionImp = session.GetSessionImplementation();
            var persister = sessionImp.Factory.GetEntityPersister(entityFullName);
            var nhibernateProxy = entity as INHibernateProxy;
            var entry = sessionImp.PersistenceContext.GetEntry(entity);
            // A proxy may not be registered under its own reference, so the lookup is repeated on
            // the instance behind it.
            if (entry == null && nhibernateProxy != null)
            {
                var unproxiedEntity = sessionImp.PersistenceContext.Unproxy(nhibernateProxy);
                entry = sessionImp.PersistenceContext.GetEntry(unproxiedEntity);
            }
            var original = entry.LoadedState;
            var currentState = persister.GetPropertyValues(entity);
            // FindDirty yields the indices into PropertyNames of properties whose values differ,
            // or null when none differ, so any non-null result means a change.
            var props = persister.FindDirty(currentState, original, entity, sessionImp);
            return props != null;
        }

        public static bool IsDirtyProperty(this ISession session, object entity, string propertyName)
        {
            var entityFullName = NHibernateProxyHelper.GuessClass(entity).FullName;
            var sessionImp = session.GetSessionImplementation();
            var persister = sessionImp.Factory.GetEntityPersister(entityFullName);
            var nhibernateProxy = entity as INHibernateProxy;
            var entry = sessionImp.PersistenceContext.GetEntry(entity);
            if (entry == null && nhibernateProxy != null)
            {
                var unproxiedEntity = sessionImp.PersistenceContext.Unproxy(nhibernateProxy);
                entry = sessionImp.PersistenceContext.GetEntry(unproxiedEntity);
            }
            var original = entry.LoadedState;
            var currentState = persister.GetPropertyValues(entity);
            var props = persister.FindDirty(currentState, original, entity, sessionImp);
            // A name not in PropertyNames gives -1, which never appears among the dirty indices,
            // so the result is false.
            var index = Array.IndexOf(persister.PropertyNames, propertyName);
            // For PropertyNames ["Name","Price"] and dirty indices [1], "Price" maps to 1 and
            // returns true, while "Name" maps to 0 and returns false.
            var hasChanged = props != null && (Array.IndexOf(props, index) != -1);
            return hasChanged;
        }

        public static object GetOriginalEntityProperty(this ISession session, object entity, string propertyName)
        {
            var entityFullName = NHibernateProxyHelper.GuessClass(entity).FullName;
            var sessionImp = session.GetSessionImplementation();
            var persister = sessionImp.Factory.GetEntityPersister(entityFullName);
            var nhibernateProxy = entity as INHibernateProxy;
            var entry = sessionImp.PersistenceContext.GetEntry(entity);
            if (entry == null && nhibernateProxy != null)
            {
                var unproxiedEntity = sessionImp.PersistenceContext.Unproxy(nhibernateProxy);
                entry = sessionImp.PersistenceContext.GetEntry(unproxiedEntity);
            }
            var original = entry.LoadedState;
            var currentState = persister.GetPropertyValues(entity);
            var props = persister.FindDirty(currentState, original, entity, sessionImp);
            var index = Array.IndexOf(persister.PropertyNames, propertyName);
            var hasChanged = props != null && (Array.IndexOf(props, index) != -1);
            // An unchanged property has equal loaded and current values, so the current one is
            // returned.
            return hasChanged ? original[index] : currentState[index];
        }
    }
}
