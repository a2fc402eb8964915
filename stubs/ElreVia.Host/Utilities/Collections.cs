// Stand-in for the IDE host framework: the utility collections (thin subclasses of the BCL collections).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace PELTELOR.ElreVia.Utilities
{
    public class LList<T> : List<T>
    {
        public LList() { }
        public LList(int capacity) : base(capacity) { }
        public LList(IEnumerable<T> items) : base(items) { }
    }

    public class LDictionary<TKey, TValue> : Dictionary<TKey, TValue>
    {
        public LDictionary() { }
        public LDictionary(IEqualityComparer<TKey> comparer) : base(comparer) { }
        public void AddRange(IEnumerable<KeyValuePair<TKey, TValue>> items) { foreach (var item in items) this[item.Key] = item.Value; }
    }

    public class LSortedList<TKey, TValue> : SortedList<TKey, TValue>
    {
    }

    public class LHashSet<T> : HashSet<T>
    {
    }

    public class LQueue<T> : Queue<T>
    {
    }

    public class LStack<T> : Stack<T>
    {
    }

    public static class ArrayHelper
    {
        public static bool Equals<T>(T[] a, T[] b) =>
            a == b || a != null && b != null && a.Length == b.Length && ((IStructuralEquatable)a).Equals(b, EqualityComparer<T>.Default);
    }

    public static class Fun
    {
        /// <summary>Sorts the list in place; elements that compare equal keep their order.</summary>
        public static void StableSort<T>(Comparison<T> comparison, IList<T> list)
        {
            var sorted = list.Select((item, i) => new KeyValuePair<int, T>(i, item)).ToList();
            sorted.Sort((x, y) => { int n = comparison(x.Value, y.Value); return n != 0 ? n : x.Key.CompareTo(y.Key); });
            for (int i = 0; i < sorted.Count; i++)
                list[i] = sorted[i].Value;
        }
    }
}
