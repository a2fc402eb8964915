/*
 * Creates installations as background tasks. CreateInstall returns an ObservableTask at once and
 * hands the work to FireAndForget, which runs it through the task's ExecuteAsync. The work wraps
 * one CreateInstallationAction in an InstallerPlan and runs it with the registered
 * IInstallerPlanRunner under the task's cancellation token. CreateFailure makes a task that has
 * already failed from an exception.
 */
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using Microsoft.Extensions.DependencyInjection;

namespace ELREVIA.Installer.WPF.Services;

public sealed partial class InstallationTaskProvider
{
    /// <summary>Runs a plan that creates the installation (CreateInstallationActionRunner, over the engine's InstallationManagerFactory): the version names the product line and setup version.</summary>
    public ObservableTask CreateInstall(IProductKey setup, IProductId version, int[] addOns, string name)
    {
        var observable = new ObservableTask($"Create installation {name}", true);
        FireAndForget(async () =>
        {
            var services = App.Services;
            var model = new CreateInstallationModel(new CreateInstallationInitModel { InstallationName = name, ProductId = version, AddOns = addOns });
            var plan = new InstallerPlan(name, $"Create installation {name} of {version}")
            {
                Actions = [new CreateInstallationAction(model, InstallationProvider: services.GetRequiredService<IInstallationProvider>())]
            };
            // The plan's description shows on the task while the plan runs.
            observable.Update(new { plan.Description });
            // A false result becomes an exception, so the task fails instead of reporting the
            // completion text below.
            if (!await services.GetRequiredService<IInstallerPlanRunner>().RunAsync(plan, observable.CancellationToken).ConfigureAwait(false))
                throw new InvalidOperationException($"The installation {name} was not created.");
            observable.Update(new { Description = $"Created installation {name}" });
            return true;
        }, observable);
        // Returned before the work finishes; callers follow its progress and outcome through the
        // task.
        return observable;
    }

    public ObservableTask CreateFailure(string name, Exception exception) => new(exception.Message, name) { State = TaskState.Failed };
}
