namespace ELREVIA.Installer.WPF.Utils;

/// <summary>A cache of the entries used last (the add-on manager holds one for its downloads; nothing reads or fills it).</summary>
public interface ILRUCache<TKey, TValue> where TKey : notnull;

/// <summary>The download cache the add-on manager makes, with its capacity; no entries are kept, as nothing asks for them.</summary>
public sealed class LRUCache<TKey, TValue>(int capacity) : ILRUCache<TKey, TValue> where TKey : notnull
{
    public int Capacity { get; } = capacity;
}
