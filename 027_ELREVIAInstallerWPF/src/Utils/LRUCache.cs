namespace ELREVIA.Installer.WPF.Utils;

public interface ILRUCache<TKey, TValue> where TKey : notnull
{
    bool TryGet(TKey key, out TValue? value);
    void Set(TKey key, TValue value);
}

/// <summary>Keeps the <c>capacity</c> entries used last.</summary>
public sealed class LRUCache<TKey, TValue>(int capacity) : ILRUCache<TKey, TValue> where TKey : notnull
{
    private readonly LinkedList<(TKey Key, TValue Value)> _entries = new();

    public bool TryGet(TKey key, out TValue? value)
    {
        lock (_entries)
        {
            var node = Find(key);
            value = node is null ? default : node.Value.Value;
            if (node is null) return false;
            _entries.Remove(node);
            _entries.AddFirst(node);
            return true;
        }
    }

    public void Set(TKey key, TValue value)
    {
        lock (_entries)
        {
            if (Find(key) is { } old) _entries.Remove(old);
            _entries.AddFirst((key, value));
            if (_entries.Count > capacity) _entries.RemoveLast();
        }
    }

    private LinkedListNode<(TKey Key, TValue Value)>? Find(TKey key)
    {
        for (var node = _entries.First; node is not null; node = node.Next)
            if (EqualityComparer<TKey>.Default.Equals(node.Value.Key, key)) return node;
        return null;
    }
}
