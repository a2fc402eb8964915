namespace ELREVIA.Installer.WPF.Messages;

public enum UiPage { Installations }

/// <summary>A page is to show its data again (the installations list: after an installation was removed).</summary>
public sealed record RefreshUiMessage(UiPage Page);
