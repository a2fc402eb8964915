using System.ComponentModel;

namespace ELREVIA.Installer.Models;

public sealed partial class Installation : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Runs <paramref name="change"/>, then tells the listeners that <paramref name="propertyName"/> has changed.</summary>
    public async Task RaisePropertyChangedAsync(string propertyName, Func<Task> change)
    {
        await change().ConfigureAwait(false);
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
