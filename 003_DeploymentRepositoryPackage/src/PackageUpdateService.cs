/*
 * Binds the generic update service to package keys and semantic versions, and passes the check
 * interval and optional scheduler unchanged to the base constructor.
 */
using Deployment.Repository.Versioning;
using Deployment.UpdateScheduler.Services.UpdateScheduler;
using System;
using System.Reactive.Concurrency;

namespace Deployment.Repository.Package
{
    public class PackageUpdateService : UpdateService<PackageKey, SemanticVersion>
    {
        public PackageUpdateService(TimeSpan interval, IScheduler scheduler = null)
            : base(interval, scheduler)
        { }
    }
}
