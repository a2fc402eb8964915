/*
 * Generic form of AsyncCommand that passes a typed parameter to its action. While the action runs,
 * the command reports itself as not executable, and it raises CanExecuteChanged on entry and again
 * in finally. Elevation is requested first only when RequiresElevation is set and
 * Customization.IsAdministrationRequired is true.
 */
using System.Windows.Input;

namespace ELREVIA.Installer.WPF.Utils;

public sealed partial class AsyncCommand<T> : IAsyncCommand<T>, ICommand
{
    public event EventHandler? CanExecuteChanged;

    public bool RequiresElevation { get; init; }

    public bool CanExecute(T parameter)
    {
        return isExecutable;
    }

    public async Task ExecuteAsync(T parameter)
    {
        if (CanExecute(parameter))
        {
            try
            {
                isExecutable = false;
                RaiseCanExecuteChanged();
                if (RequiresElevation && Customization.IsAdministrationRequired)
                    await Customization.SetElevationAsync();
                await action(parameter);
            }
            catch
            {
                throw;
            }
            finally
            {
                isExecutable = true;
                RaiseCanExecuteChanged();
            }
        }
    }

    public void RaiseCanExecuteChanged()
    {
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    bool ICommand.CanExecute(object? parameter)
    {
        // The WPF parameter is cast to T, so a binding parameter of another type makes this cast
        // throw.
        return CanExecute((T)parameter);
    }

    void ICommand.Execute(object? parameter)
    {
        if (CanExecute((T)parameter))
            _ = ExecuteAsync((T)parameter);
    }

    /// <summary>
    /// Awaits the given task and sends any exception to OnExceptionAsync. It always ends with
    /// Customization.ResetElevationAsync and then OnFinally.
    /// </summary>
    public async Task FireAndForgetSafeAsync(Task task)
    {
        try
        {
            await task;
        }
        catch (Exception ex)
        {
            await OnExceptionAsync(ex);
        }
        finally
        {
            await Customization.ResetElevationAsync();
            OnFinally();
        }
    }
}
