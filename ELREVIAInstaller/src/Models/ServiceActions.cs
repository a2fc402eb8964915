namespace ELREVIA.Installer.Models;

/// <summary>Plan step: switch the control service (or, <see cref="Win"/>, the WIN service) of <see cref="TargetInstallation"/> on (<see cref="Value"/>) or off; <see cref="Current"/> is its state now.</summary>
public sealed record SetControlWinServiceAction(Installation? TargetInstallation, bool Win, bool Value, bool Current, bool SetControl = true, bool SetWin = true) : IInstallerAction;

/// <summary>Plan step: start (<see cref="Value"/>) or stop the default gateway's service; <see cref="Current"/> is its state now.</summary>
public sealed record SetDefaultGatewayServiceAction(bool Value, bool Current) : IInstallerAction;
