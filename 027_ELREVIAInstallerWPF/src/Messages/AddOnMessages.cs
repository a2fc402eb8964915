namespace ELREVIA.Installer.WPF.Messages;

/// <summary>An add-on list finished loading: pages showing add-ons refresh their bindings.</summary>
public sealed record RequestRefreshMessage;

/// <summary>An add-on's detail view model is being cleaned up.</summary>
public sealed record AddOnDetailViewDisposingMessage;

/// <summary>Asks the add-on manager to look for updates in its channels.</summary>
public sealed record CheckForUpdatesMessage;
