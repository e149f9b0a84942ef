/*
 * Entities for the NHibernate tests; virtual members let NHibernate build proxy subclasses, as the
 * dirty-check test does with LazyItem.
 */
namespace VALLABEX.Framework.Data.Tests
{
    public class Item
    {
        public virtual int Id { get; set; }

        public virtual string Name { get; set; }

        public virtual int Amount { get; set; }
    }

    public class LazyItem
    {
        public virtual int Id { get; set; }

        public virtual string Name { get; set; }
    }
}
