/*
 * Stand-in for the FreeSql ORM, which is not served here: IFreeSql with only the query members this
 * library calls, over rows kept in memory per entity type. Rows are stored and handed out as copies,
 * so a change to a returned entity reaches the store only through Update().SetSource(). An update
 * finds its row by the entity's Id property. Projections (FirstAsync<TDto>, ToListAsync<TDto>) copy
 * the properties whose names match.
 */
using System.Linq.Expressions;
using FreeSql;

public interface IFreeSql
{
    InMemorySelect<T1> Select<T1>() where T1 : class, new();
    InMemoryInsert<T1> Insert<T1>(T1 source) where T1 : class, new();
    InMemoryUpdate<T1> Update<T1>() where T1 : class, new();
}

namespace FreeSql
{
    public class InMemoryFreeSql : IFreeSql
    {
        /// <summary>
        /// Rows live only in this process's memory and are gone when it ends, unlike FreeSql, which
        /// reads and writes a database.
        /// </summary>
        private readonly Dictionary<Type, List<object>> _tables = new();

        internal List<T1> Rows<T1>() where T1 : class, new()
        {
            lock (_tables)
            {
                return _tables.TryGetValue(typeof(T1), out var rows) ? rows.Select(a => Copy<T1>(a)).ToList() : new List<T1>();
            }
        }

        internal int Change<T1>(Func<List<object>, int> change)
        {
            lock (_tables)
            {
                if (!_tables.TryGetValue(typeof(T1), out var rows))
                {
                    _tables[typeof(T1)] = rows = new List<object>();
                }
                return change(rows);
            }
        }

        internal static TTo Copy<TTo>(object from) where TTo : new()
        {
            var to = new TTo();
            foreach (var target in typeof(TTo).GetProperties().Where(a => a.CanWrite))
            {
                var source = from.GetType().GetProperty(target.Name);
                if (source != null && source.CanRead && target.PropertyType.IsAssignableFrom(source.PropertyType))
                {
                    target.SetValue(to, source.GetValue(from));
                }
            }
            return to;
        }

        public InMemorySelect<T1> Select<T1>() where T1 : class, new() => new(this);
        public InMemoryInsert<T1> Insert<T1>(T1 source) where T1 : class, new() => new(this, source);
        public InMemoryUpdate<T1> Update<T1>() where T1 : class, new() => new(this);
    }

    public class InMemorySelect<T1> where T1 : class, new()
    {
        private readonly InMemoryFreeSql _fsql;
        private readonly List<Func<T1, bool>> _where = new();

        internal InMemorySelect(InMemoryFreeSql fsql) => _fsql = fsql;

        public InMemorySelect<T1> Where(Expression<Func<T1, bool>> exp)
        {
            _where.Add(exp.Compile());
            return this;
        }

        private List<T1> Rows() => _fsql.Rows<T1>().Where(row => _where.All(a => a(row))).ToList();

        public Task<List<T1>> ToListAsync() => Task.FromResult(Rows());
        public Task<List<TDto>> ToListAsync<TDto>() where TDto : new() =>
            Task.FromResult(Rows().Select(a => InMemoryFreeSql.Copy<TDto>(a)).ToList());
        public Task<T1> FirstAsync() => Task.FromResult(Rows().FirstOrDefault());
        public Task<TDto> FirstAsync<TDto>() where TDto : class, new() =>
            Task.FromResult(Rows().Select(a => InMemoryFreeSql.Copy<TDto>(a)).FirstOrDefault());
    }

    public class InMemoryInsert<T1>(InMemoryFreeSql fsql, T1 source) where T1 : class, new()
    {
        public Task<int> ExecuteAffrowsAsync() => Task.FromResult(fsql.Change<T1>(rows =>
        {
            rows.Add(InMemoryFreeSql.Copy<T1>(source));
            return 1;
        }));
    }

    public class InMemoryUpdate<T1>(InMemoryFreeSql fsql) where T1 : class, new()
    {
        private T1 _source;

        public InMemoryUpdate<T1> SetSource(T1 source)
        {
            _source = source;
            return this;
        }

        public Task<int> ExecuteAffrowsAsync() => Task.FromResult(fsql.Change<T1>(rows =>
        {
            var id = typeof(T1).GetProperty("Id");
            // The row is matched only by the property named Id, with no primary-key mapping.
            // Without an Id property, this call fails.
            var index = rows.FindIndex(a => Equals(id.GetValue(a), id.GetValue(_source)));
            if (index < 0)
            {
                return 0;
            }
            rows[index] = InMemoryFreeSql.Copy<T1>(_source);
            return 1;
        }));
    }
}
