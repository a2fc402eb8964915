/*
 * Abstraction over UI-thread dispatch, in synchronous and awaitable forms, with or without a
 * result.
 */
using System;
using System.Threading.Tasks;

namespace ELREVIA.Installer.WPF.Utils
{
    public interface IDispatcher
    {
        void Invoke(Action callBack);
        TResult Invoke<TResult>(Func<TResult> callBack);
        Task InvokeAsync(Action callBack);
        Task<TResult> InvokeAsync<TResult>(Func<TResult> callBack);
    }
}
