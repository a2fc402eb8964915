using System.IO;

namespace ELREVIA.Installer.WPF.Services;

public sealed partial class InstallationTaskProvider
{
    public ObservableTask? Current { get; set; }

    /// <summary>Runs <paramref name="work"/> in the background as <paramref name="observable"/> (its state, completion and undo steps); callers may await the result.</summary>
    private static Task<T> FireAndForget<T>(Func<Task<T>> work, ObservableTask observable) => Task.Run(async () =>
    {
        T result = default!;
        await observable.ExecuteAsync(async () => result = await work().ConfigureAwait(false)).ConfigureAwait(false);
        return result;
    });

    private static bool PackageExists(string path) => File.Exists(path);
}
