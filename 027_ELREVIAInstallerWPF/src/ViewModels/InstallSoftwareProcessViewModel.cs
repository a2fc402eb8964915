using ELREVIA.Installer.WPF.Services;

namespace ELREVIA.Installer.WPF.ViewModels;

/// <summary>Shows the course of a software installation (e.g. the program's self-update): the task it is activated with.</summary>
public sealed class InstallSoftwareProcessViewModel : ViewModelBase, IActivatable
{
    private ObservableTask? _task;

    public ObservableTask? Task { get => _task; private set => SetProperty(ref _task, value); }

    public System.Threading.Tasks.Task ActivateAsync(object? parameter)
    {
        Task = parameter as ObservableTask;
        return System.Threading.Tasks.Task.CompletedTask;
    }

    public void Standby() { }
}
