using CommunityToolkit.Mvvm.DependencyInjection;

namespace ELREVIA.Installer.Services;

/// <summary>The cancellation sources of the running installer work, so that one step can stop all others.</summary>
public interface ICancellationController
{
    CancellationTokenSource AddCancellationTokenSource();
    void CancelAll();
}

public sealed class CancellationController : ICancellationController
{
    private readonly List<CancellationTokenSource> _sources = new();

    public CancellationTokenSource AddCancellationTokenSource()
    {
        var source = new CancellationTokenSource();
        lock (_sources)
        {
            _sources.RemoveAll(s => s.IsCancellationRequested);
            _sources.Add(source);
        }
        return source;
    }

    public void CancelAll()
    {
        CancellationTokenSource[] sources;
        lock (_sources)
        {
            sources = _sources.ToArray();
            _sources.Clear();
        }
        foreach (var source in sources) source.Cancel();
    }
}

/// <summary>The application's services for code that is not created by them (the host configures Ioc.Default at start).</summary>
public static class ServiceLocator
{
    public static IServiceProvider CurrentLocator => Ioc.Default;
}
