using ELREVIA.Installer.WPF.Services;

namespace ELREVIA.Installer.WPF;

/// <summary>A second copy's command line, handed to the running copy, and the folder for the logs of its run.</summary>
public sealed record LaunchMessage(string[] Args, string LogDirectory);

/// <summary>Asks to show the page of <see cref="ViewModelType"/>, activated with <see cref="Parameter"/>.</summary>
public sealed record NavigateMessage(Type ViewModelType, object? Parameter = null);

/// <summary>The program's texts built from values.</summary>
public static class Locale
{
    public static string UpdatingApplication(Version version) => $"Updating the application to version {version}";
}
