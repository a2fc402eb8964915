using ELREVIA.Installer.WPF.Utils;

namespace ELREVIA.Installer.WPF.ViewModels;

/// <summary>A list to choose one entry from: entries are added once per key, and the list can be cut down to a bit mask of its entries.</summary>
public sealed class SelectionCollection<TModel>(IDispatcher dispatcher) : ViewModelCollection<TModel>(dispatcher)
{
    public TModel Selected { get => SelectedItem; set => SelectedItem = value; }

    /// <summary>The entries in list order; bit b of a mask stands for entry b.</summary>
    public IReadOnlyList<TModel> Keys => Items;

    /// <summary>Adds the item unless an entry with its key is listed.</summary>
    public void Add(TModel item, Func<TModel, string> key) => Add([item], key);

    public void Add(IEnumerable<TModel> items, Func<TModel, string> key)
    {
        foreach (var item in items.DistinctBy(key).Where(i => Items.All(e => key(e) != key(i))).ToList())
            Add(item);
    }

    /// <summary>Keeps the entries whose bit is set in the mask <paramref name="keep"/> computes (-1: all).</summary>
    public void Clear(Func<SelectionCollection<TModel>, int> keep)
    {
        var mask = keep(this);
        foreach (var item in Items.Where((_, b) => (mask & (1 << b)) == 0).ToList())
            Remove(item);
        if (!Items.Contains(SelectedItem))
            SelectedItem = Items.FirstOrDefault()!;
    }

    /// <summary>Selects the first entry that <paramref name="selector"/> accepts; false when there is none.</summary>
    public bool TrySetSelected(Func<TModel, bool> selector)
    {
        if (Items.FirstOrDefault(selector) is not { } item)
            return false;
        SelectedItem = item;
        return true;
    }

    /// <summary>Tells the view that the entries' contents have changed.</summary>
    public void Refresh() => OnPropertyChanged(nameof(Items));
}
