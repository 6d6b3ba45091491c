// Stand-in for the host game (not the game's code): collections of namespace Mafi.Collections.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Mafi.Collections
{
    /// <summary>Growable list.</summary>
    public partial class Lyst<T> : List<T>
    {
        public Lyst() { }
        public Lyst(int capacity) : base(capacity) { }
        public Lyst(IEnumerable<T> items) : base(items) { }
        public bool IsEmpty => Count == 0;
        public bool IsNotEmpty => Count != 0;
        public T First => this[0];
        public T Last => this[Count - 1];
        public void AddRange(params T[] items) => base.AddRange(items);
        public ImmutableCollections.ImmutableArray<T> ToImmutableArray() => new ImmutableCollections.ImmutableArray<T>(ToArray());
    }

    public partial class Dict<TKey, TValue> : Dictionary<TKey, TValue> where TKey : notnull
    {
        public Dict() { }
        public Dict(int capacity) : base(capacity) { }
        public Dict(IEqualityComparer<TKey> comparer) : base(comparer) { }
        public bool IsEmpty => Count == 0;
        public bool IsNotEmpty => Count != 0;
        public TValue? GetValueOrDefault(TKey key) => TryGetValue(key, out var v) ? v : default;
    }

    public partial class Set<T> : HashSet<T>
    {
        public Set() { }
        public Set(IEnumerable<T> items) : base(items) { }
        public bool IsEmpty => Count == 0;
        public bool IsNotEmpty => Count != 0;
    }

    /// <summary>Small-set-optimised set; plainly a hash set here.</summary>
    public partial class HybridSet<T> : HashSet<T>
    {
        public HybridSet() { }
        public HybridSet(IEnumerable<T> items) : base(items) { }
        public static HybridSet<T> From(IEnumerable<T> items) => new HybridSet<T>(items);
        public bool IsEmpty => Count == 0;
        public bool IsNotEmpty => Count != 0;
    }

}

namespace Mafi.Collections.ImmutableCollections
{
    /// <summary>Read-only array.</summary>
    public readonly partial struct ImmutableArray<T> : IReadOnlyList<T>
    {
        private readonly T[]? m_items;
        public ImmutableArray(T[] items) { m_items = items; }
        public static readonly ImmutableArray<T> Empty = new ImmutableArray<T>(Array.Empty<T>());
        private T[] Items => m_items ?? Array.Empty<T>();
        public int Length => Items.Length;
        public int Count => Items.Length;
        public bool IsEmpty => Items.Length == 0;
        public bool IsNotEmpty => Items.Length != 0;
        public T this[int index] => Items[index];
        public T First => Items[0];
        public T Last => Items[Items.Length - 1];
        public bool Contains(T item) => Array.IndexOf(Items, item) >= 0;
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static partial class ImmutableArray
    {
        public static ImmutableArray<T> Create<T>(params T[] items) => new ImmutableArray<T>((T[])items.Clone());
        public static ImmutableArray<T> ToImmutableArray<T>(this IEnumerable<T> items) => new ImmutableArray<T>(items.ToArray());
    }
}
