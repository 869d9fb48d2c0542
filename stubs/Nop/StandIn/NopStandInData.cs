// Stands in for nopCommerce (the host) and its database: every entity lives in memory. Reads hand out copies and
// writes store copies, so a change counts only once it is saved, as with a database.
using System.Reflection;
using Nop.Core;

namespace Nop.StandIn
{
    public class NopStandInData
    {
        private static readonly MethodInfo CloneMethod = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        private readonly Dictionary<Type, List<BaseEntity>> _tables = new();
        private readonly object _lock = new();

        public NopStandInData(IServiceProvider serviceProvider)
        {
            // the app's root services: static code reaches them through EngineContext from now on
            Core.Infrastructure.EngineContext.Initialize(serviceProvider);
        }

        private static T Copy<T>(T entity) where T : BaseEntity => (T)CloneMethod.Invoke(entity, null);

        private List<BaseEntity> Table<T>()
        {
            if (!_tables.TryGetValue(typeof(T), out var table))
                _tables[typeof(T)] = table = new List<BaseEntity>();
            return table;
        }

        public T Insert<T>(T entity) where T : BaseEntity
        {
            lock (_lock)
            {
                var table = Table<T>();
                entity.Id = table.Count == 0 ? 1 : table.Max(e => e.Id) + 1;
                table.Add(Copy(entity));
                return entity;
            }
        }

        public void Update<T>(T entity) where T : BaseEntity
        {
            lock (_lock)
            {
                var table = Table<T>();
                var index = table.FindIndex(e => e.Id == entity.Id);
                if (index >= 0)
                    table[index] = Copy(entity);
            }
        }

        public void Delete<T>(T entity) where T : BaseEntity
        {
            lock (_lock)
                Table<T>().RemoveAll(e => e.Id == entity.Id);
        }

        public IList<T> Query<T>(Func<T, bool> predicate = null) where T : BaseEntity
        {
            lock (_lock)
                return Table<T>().Cast<T>().Where(e => predicate == null || predicate(e)).Select(Copy).ToList();
        }

        public T GetById<T>(int id) where T : BaseEntity => Query<T>(e => e.Id == id).FirstOrDefault();
    }
}
