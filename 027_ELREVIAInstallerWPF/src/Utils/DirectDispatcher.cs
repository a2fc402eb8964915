namespace ELREVIA.Installer.WPF.Utils;

/// <summary>Runs callbacks on the calling thread (for collections filled while they are made).</summary>
public sealed class DirectDispatcher : IDispatcher
{
    public static DirectDispatcher Instance { get; } = new();

    public void Invoke(Action callBack) => callBack();
    public TResult Invoke<TResult>(Func<TResult> callBack) => callBack();
    public Task InvokeAsync(Action callBack) { callBack(); return Task.CompletedTask; }
    public Task<TResult> InvokeAsync<TResult>(Func<TResult> callBack) => Task.FromResult(callBack());
}
