/*
 * Sets a baseline of 1.0.0 for Tools and Other, forces a check and expects Tools 2.0.0 as the
 * first update. It then stores Other 1.1.0, forces another check and expects Other 1.1.0 as the
 * second update. If Tools 2.0.0 were reported again, it would be the second item and the test
 * would fail.
 */
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using Deployment.Repository.Package;
using Deployment.Repository.Package.Source;
using Deployment.Storage.InMemory;
using Xunit;
using static Deployment.Repository.Tests.TestPackages;

namespace Deployment.Repository.Tests;

public class PackageUpdateServiceTests
{
    [Fact]
    public async Task ReportsEachNewerVersionOnce()
    {
        var storage = await FillAsync();
        var repository = new LocalPackageRepository("local", true, storage, new InMemoryStorage(), new TestEnvironment());
        using var service = new PackageUpdateService(TimeSpan.FromHours(1));
        var baseline = service.CreateUpdateBaseline(repository);
        baseline.Set(Tools, V("1.0.0"));
        baseline.Set(Other, V("1.0.0"));
        // Replay keeps every update from Connect on, so an update raised before FirstAsync or
        // Skip(1) subscribes is not lost.
        var updates = service.ObserveUpdates(repository, baseline).Replay();
        using var connection = updates.Connect();

        // The task subscribes before the check is forced, and WaitAsync caps the wait at 30
        // seconds so a missing update fails the test instead of hanging it.
        var first = updates.FirstAsync().ToTask();
        service.ForceCheckNow(repository);
        var update = await first.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal((Tools, V("2.0.0")), (update.Key, update.Version));

        await PutAsync(storage, "other/1.1.0/other.package", Pack("Other", "1.1.0"));
        var second = updates.Skip(1).FirstAsync().ToTask();
        service.ForceCheckNow(repository);
        update = await second.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal((Other, V("1.1.0")), (update.Key, update.Version));
    }
}
