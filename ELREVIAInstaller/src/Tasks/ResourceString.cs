using ELREVIA.Installer.Implementations;

namespace ELREVIA.Installer;

/// <summary>A text of a task named by its category and key; shown as the task texts have it, else as <see cref="DefaultValue"/>.</summary>
public sealed record ResourceString(string Category, string Key, string? DefaultValue = null)
{
    public override string ToString() => LocalizableString.Make(Key).ToString() is var text && text != Key ? text : DefaultValue ?? Key;
}
