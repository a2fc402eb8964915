using ELREVIA.Installer.Customization;
using ELREVIA.Installer.Models;

namespace ELREVIA.Installer.Services;

public sealed partial class InstallationManagerFactory(IServiceProvider services)
{
    public IEnumerable<Installation> Installations => services.GetInstallationFactory().FindInKnownDirectories();

    /// <summary>
    /// Makes an installation named <paramref name="name"/> of the newest setup that fits <paramref name="productId"/>, with the add-ons (by number), in the settings' installation folder
    /// (else the user's). Its connection is taken from the first installation <paramref name="useAsGatewaySelector"/> picks whose settings <paramref name="settings"/> accepts; without one, and
    /// unless <paramref name="allowEmptyAddressPort"/>, it connects to this machine. <paramref name="customizeFilesCode"/> then adjusts the new installation.
    /// </summary>
    public async Task<Installation> CreateInstallation(string name, IProductId productId, Func<Settings, bool> settings, bool allowEmptyAddressPort, Func<Installation, bool> useAsGatewaySelector,
        Action<Installation> customizeFilesCode, CancellationToken cancellationToken, IReadOnlyCollection<int>? addOns = null)
    {
        var factory = services.GetInstallationFactory();
        var folder = InstallationPathResolver.TryResolve(SetupArtifactsPath.Settings, out var configured) ? configured
            : InstallationPathResolver.TryResolve(SetupArtifactsPath.Users, out var users) ? users : throw new InvalidOperationException("No installation folder is known.");
        var gateway = Installations.Where(useAsGatewaySelector).Select(i => i.Settings).OfType<Settings>().FirstOrDefault(settings);
        var pending = await factory.CreateAsync(productId as ProductId ?? new PatchId(productId.VersionString), InstallationLocation.FromAdditionalFolder(folder), addOns ?? [], o => o.Name = name).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        pending.Create(null);
        var installation = factory.Open(pending.Directory);
        if (installation.Settings is Settings connection && (gateway is not null || !allowEmptyAddressPort))
        {
            connection.ComPort = gateway?.ComPort ?? 0;
            connection.Port = gateway?.Port ?? 0;
            connection.Address = gateway is null ? "localhost" : gateway.Address;
        }
        customizeFilesCode(installation);
        return installation;
    }
}
