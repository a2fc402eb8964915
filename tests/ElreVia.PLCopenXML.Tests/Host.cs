/*
 * Starts the component system once, on first use, and shares its object manager with all tests,
 * which make their projects through it.
 */
using System;
using System.IO;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Objects;
using Xunit;

[assembly: PlugInGuid("{6A4E2C18-9B7D-4F35-A1C3-5E7092B4D6F8}")]
// One host serves all tests; it is used from one thread at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Host
{
    /// <summary>
    /// The plug-in cache is filled before the profile is set and the system instances are created;
    /// the object manager is read from those instances only afterwards.
    /// </summary>
    static readonly Lazy<IObjectManager> s_om = new Lazy<IObjectManager>(() =>
    {
        var cm = new ComponentManager5();
        cm.InitializePlugInCache(AppDomain.CurrentDomain.BaseDirectory, null, out _);
        cm.ActiveProfileName = "PLCopenXMLTests";
        cm.CreateSystemInstances(null);
        return SystemInstances.ObjectManager;
    });

    internal static IObjectManager OM => s_om.Value;

    /// <summary>
    /// Each call uses a new GUID-named folder under the temp path, so projects from different tests
    /// never share a location.
    /// </summary>
    internal static int NewProject() => OM.NewProject(Path.Combine(Path.GetTempPath(), "plcopenxml-tests", Guid.NewGuid().ToString()));
}
