/*
 * Commands whose work is a Task: ExecuteAsync runs it, and RequiresElevation flags commands that
 * need elevated rights.
 */
using System.Threading.Tasks;
using System.Windows.Input;

namespace ELREVIA.Installer.WPF.Utils
{
    public interface IAsyncCommand : ICommand
    {
        bool RequiresElevation { get; }

        Task ExecuteAsync();

        bool CanExecute();
        void RaiseCanExecuteChanged();
        void SetExecutableAction(Func<Task> execute);
    }

    /// <summary>
    /// Contravariant in T: an IAsyncCommand&lt;object&gt; can be used as an
    /// IAsyncCommand&lt;string&gt;.
    /// </summary>
    public interface IAsyncCommand<in T> : ICommand
    {
        bool RequiresElevation { get; }

        Task ExecuteAsync(T parameter);

        bool CanExecute(T parameter);
        void RaiseCanExecuteChanged();
    }
}
