using ELREVIA.Installer.Services;
using Newtonsoft.Json;

namespace ELREVIA.Installer.Customization;

/// <summary>The connection settings of an installation (serial port, or address and port) and the provider that made it.</summary>
public sealed class Settings
{
    private int _comPort, _port;
    private string? _address;

    public int ComPort { get => _comPort; set { _comPort = value; Changed?.Invoke(); } }
    public int Port { get => _port; set { _port = value; Changed?.Invoke(); } }
    public string? Address { get => _address; set { _address = value; Changed?.Invoke(); } }
    [JsonIgnore] public IInstallationProvider? InstallationProvider { get; set; }
    [JsonIgnore] internal Action? Changed { get; set; }
}
