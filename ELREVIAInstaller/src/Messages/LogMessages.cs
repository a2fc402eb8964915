namespace ELREVIA.Installer.Messages;

/// <summary>Log lines sent over the messenger for whoever keeps the installer's log.</summary>
public sealed record LogMessages(IReadOnlyList<string> Lines);
