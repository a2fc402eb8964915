/*
 * Shows the add-on manager, bound to the detail view model from the application's services;
 * construction fails when none is registered.
 */
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;

namespace ELREVIA.Installer.WPF.Views;

/// <summary>The add-on manager (Navigation.InstallationDetail).</summary>
public partial class InstallationDetailPage : UserControl
{
    public InstallationDetailPage()
    {
        InitializeComponent();
        DataContext = App.Services.GetRequiredService<IInstallationDetailViewModel>();
    }
}
