namespace ELREVIA.Installer.Customization;

/// <summary>What a product customization changes in the installer's behaviour: elevation and the closing query.</summary>
public interface ICustomization
{
    bool IsAdministrationRequired { get; }
    Task SetElevationAsync();
    Task ResetElevationAsync();
    /// <summary>Asked before a page closes; true keeps it open.</summary>
    Task<bool> OnClosingQueryAsync();
}

/// <summary>The uncustomized product: installations go to user folders, so nothing asks for elevation, and closing is never held up.</summary>
public sealed class DefaultCustomization : ICustomization
{
    public bool IsAdministrationRequired => false;
    public Task SetElevationAsync() => Task.CompletedTask;
    public Task ResetElevationAsync() => Task.CompletedTask;
    public Task<bool> OnClosingQueryAsync() => Task.FromResult(false);
}
