using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using ELREVIA.Installer.Services;

namespace ELREVIA.Installer.WPF.ViewModels;

public sealed partial class SettingsViewModel
{
    private readonly ISettingsProvider settingsProvider;
    private readonly IServiceConfiguration serviceConfiguration;
    private bool isBusyOrNotElevated;
    private IInstallationInfo? selectedGateway;
    private IInstallationInfo? selectedControl;
    private DefaultInstallations? _settings;

    /// <summary>The default gateway and control installations, kept in the user's settings.</summary>
    private DefaultInstallations settings => _settings ??= new(settingsProvider);

    /// <summary>Takes the selection of the property and stores its installation (its folder) in the settings.</summary>
    private void SelectedInstallationChanged(IInstallationInfo? old, IInstallationInfo? value, Action<DefaultInstallations, string?> store, [CallerMemberName] string property = "")
    {
        if (ReferenceEquals(old, value)) return;
        if (property == nameof(SelectedGateway)) selectedGateway = value; else selectedControl = value;
        store(settings, value?.Version);
        OnPropertyChanged(property);
        CheckSettings();
    }

    /// <summary>A selection that is no longer in the list falls back to the default; the page shows the state again.</summary>
    private void CheckSettings()
    {
        if (selectedGateway is not null && !Installations.Items.Contains(selectedGateway)) selectedGateway = DefaultGateway;
        if (selectedControl is not null && !Installations.Items.Contains(selectedControl)) selectedControl = DefaultControl;
        OnPropertyChanged(nameof(SelectedGateway));
        OnPropertyChanged(nameof(SelectedControl));
        OnPropertyChanged(nameof(IsServiceSettingEnabled));
    }

    /// <summary>Sets the field; with <paramref name="broadcast"/> the change is also sent as a PropertyChangedMessage.</summary>
    private void Set<T>(string propertyName, ref T field, T value, bool broadcast)
    {
        var old = field;
        if (SetProperty(ref field, value, propertyName) && broadcast)
            Messenger.Send(new PropertyChangedMessage<T>(this, propertyName, old, value));
    }

    private sealed class DefaultInstallations(ISettingsProvider provider)
    {
        public string? GatewayVersionPath { get => provider.Get(nameof(GatewayVersionPath)); set => provider.Set(nameof(GatewayVersionPath), value); }
        public string? RuntimeVersionPath { get => provider.Get(nameof(RuntimeVersionPath)); set => provider.Set(nameof(RuntimeVersionPath), value); }
    }
}
