/*
 * Wraps a parameterless asynchronous action as a WPF ICommand that turns itself off while it runs.
 * ExecuteAsync clears the executable flag and raises CanExecuteChanged. It awaits
 * Customization.SetElevationAsync only when RequiresElevation and
 * Customization.IsAdministrationRequired are both true, then runs the action and turns the command
 * back on in finally. ICommand.Execute starts a run without awaiting it and passes the run to
 * FireAndForgetSafeAsync.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows.Input;

namespace ELREVIA.Installer.WPF.Utils;

public partial class AsyncCommand : IAsyncCommand, ICommand
{
    public event EventHandler? CanExecuteChanged;

    public bool RequiresElevation { get; init; }

    public bool CanExecute()
    {
        return isExecutable;
    }

    public async Task ExecuteAsync()
    {
        if (CanExecute())
        {
            try
            {
                // The flag is cleared before the first await, so a second click during the run
                // sees CanExecute as false and does nothing.
                isExecutable = false;
                RaiseCanExecuteChanged();
                if (RequiresElevation && Customization.IsAdministrationRequired)
                    await Customization.SetElevationAsync();
                await action();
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
        return CanExecute();
    }

    void ICommand.Execute(object? parameter)
    {
        // Started without awaiting; the safe wrapper observes exceptions and resets elevation.
        if (CanExecute())
            _ = FireAndForgetSafeAsync(ExecuteAsync());
    }

    /// <summary>
    /// Any exception from the task goes to OnExceptionAsync. ResetElevationAsync and then OnFinally
    /// run in every case.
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
