/*
 * Keeps a current list of the add-ons the installer service reports as needed for type GUIDs that
 * have no local type information. Callers enqueue one action per object change or external type
 * set, and each action captures the unknown GUIDs at that moment. A background task, started only
 * when the installer is available, drains the queue about once a second. It resolves each action's
 * GUIDs through the service with a cache, posts messages for add-ons that appeared or disappeared,
 * and replaces the list. Dispose cancels the task and waits for it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using ELREVIA.InstallerIntegration.InstallerAPI;
using static ELREVIA.InstallerIntegration.RequiredAddOns.RequiredAddOnsAction;
using PELTELOR.ElreVia.Core.Messages;
using PELTELOR.ElreVia.Core.Objects;

namespace ELREVIA.InstallerIntegration.RequiredAddOns
{
    class RequiredAddOnsWorker : IDisposable
    {
        private delegate void AddMessagesDelegate(IEnumerable<IMessage> msgs);
        /// <summary>
        /// Every type GUID is sent to the installer service paired with this default Version.
        /// </summary>
        private static readonly Version EmptyVersion = new Version();
        private readonly Task _task;
        /// <summary>
        /// Stays null, like _task, when the installer is unavailable at construction, and Dispose
        /// tolerates both.
        /// </summary>
        private readonly CancellationTokenSource _cts = null;
        private readonly ConcurrentQueue<RequiredAddOnsAction> _queuedActions = new ConcurrentQueue<RequiredAddOnsAction>();
        /// <summary>
        /// Maps a sorted GUID key to the installer's answer, so repeated identical sets skip the
        /// service call. Clear does not empty it.
        /// </summary>
        private readonly ConcurrentDictionary<string, IAddOnInformation[]> _cache = new ConcurrentDictionary<string, IAddOnInformation[]>();
        /// <summary>
        /// Only the background task writes it, always as a whole new array, and other threads read
        /// it. It holds the result of the last processed action.
        /// </summary>
        private IAddOnInformation[] _requiredAddons = Array.Empty<IAddOnInformation>();
        private bool disposedValue;

        public RequiredAddOnsWorker()
        {
            if (InstallerService.IsInstallerAvailable)
            {
                _cts = new CancellationTokenSource();
                _task = Task.Run(() => ProcessQueue(_cts.Token));
            }

        }

        internal IAddOnInformation[] RequiredAddOns => _requiredAddons;

        /// <summary>
        /// Add-ons with the same Id collapse to their first occurrence.
        /// </summary>
        internal IEnumerable<IAddOnInformation> RequiredAddOnsDistinct => this.RequiredAddOns.Distinct(new AddOnInfoIdOnlyEquality());

        internal void Clear()
        {
            // Pending actions are discarded without being resolved.
            while (_queuedActions.TryDequeue(out var done)) { }
            _requiredAddons = Array.Empty<IAddOnInformation>();
        }

        internal void AddObject(int projectHandle, Guid objectGuid)
        {
            QueueAction(ActionType.ObjectAdded, projectHandle, objectGuid);
        }

        internal void ModifyObject(int projectHandle, Guid objectGuid)
        {
            QueueAction(ActionType.ObjectModified, projectHandle, objectGuid);
        }

        internal void RemoveObject(int projectHandle, Guid objectGuid)
        {
            QueueAction(ActionType.ObjectRemoved, projectHandle, objectGuid);
        }

        /// <summary>
        /// Unlike QueueAction, the GUIDs come from the caller rather than the providers, and the
        /// DisableAddonService option is not consulted.
        /// </summary>
        internal void AddExternalTypes(IEnumerable<Guid> typeGuids, int projectHandle, Guid identifier)
        {
            if (InstallerService.IsInstallerAvailable)
            {
                _queuedActions.Enqueue(
                Create(
                    ActionType.ExternalType,
                    projectHandle,
                    identifier,
                    typeGuids
                        .Where(p => APEnvironment.TryGetTypeInformation(p) == null)
                        .ToArray()));
            }
        }

        private void QueueAction(ActionType type, int projectHandle, Guid objectGuid)
        {
            // Check the OEM customization option whether to disable the add-on retrieval feature.
            bool disableService = APEnvironment.Engine.OEMCustomization.HasValue(StringConstants.INSTALLER_INTEGRATION, "DisableAddonService") && APEnvironment.Engine.OEMCustomization.GetBoolValue(StringConstants.INSTALLER_INTEGRATION, "DisableAddonService");

            // The option disables the service only when it exists and is true. GUIDs from every
            // provider are gathered and filtered on the calling thread, so the action holds a
            // snapshot. The object GUID is recorded but does not narrow the set.
            if (InstallerService.IsInstallerAvailable && !disableService)
            {
                var g = APEnvironment.RequiredTypeGuidProviders
                    .SelectMany(prov => prov.GetRequiredTypeGuids(projectHandle));
                _queuedActions.Enqueue(RequiredAddOnsAction.Create(type, projectHandle, objectGuid, g
                    .Where(p => APEnvironment.TryGetTypeInformation(p) == null)
                    .ToArray()));
            }
        }

        async private Task ProcessQueue(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    while (_queuedActions.TryDequeue(out var action))
                    {
                        // Checked for each action, so cancellation does not wait for a long queue
                        // to drain.
                        cancellationToken.ThrowIfCancellationRequested();

                        // SortAndCreateKey reorders the action's own array in place.
                        var key = SortAndCreateKey(action.RequiredTypeGuids);
                        if (!_cache.TryGetValue(key, out var required))
                        {
                            required = InstallerService.GetNecessaryAddOns(action.RequiredTypeGuids.Select(g => new GuidAndVersion(g, EmptyVersion))).ToArray() ?? Array.Empty<IAddOnInformation>();
                            _cache.TryAdd(key, required);
                        }

                        // This must run before _requiredAddons is replaced, because GetDifference
                        // compares against the previous list and its lazy results are enumerated
                        // inside this call.
                        if (APEnvironment.MessageStorageOrNull != null)
                        {
                            AddMessagesForAddedOrRemovedAddOns(action, required);
                        }

                        _requiredAddons = required;
                    }

                    // A cancelled delay throws, the catch absorbs it, and the loop condition then
                    // ends the task. Any other exception drops the action being processed, since
                    // it was already dequeued, and polling continues.
                    await Task.Delay(1000, cancellationToken);
                }
                catch
                {
                    // Ignore possibly OperationCanceledException and everything else which might occur.
                    // We don't want the application to go down because our Task throws an exception
                }
            }
        }

        /// <summary>
        /// Example: {B, A} and {A, B} both sort to A then B and give the key "A;B", so they share
        /// one cache entry.
        /// </summary>
        private string SortAndCreateKey(Guid[] typeGuids)
        {
            Array.Sort(typeGuids);

            return String.Join(";", typeGuids.Select(g => g.ToString()));
        }

        /// <summary>
        /// Produces at most one message per add-on Id in each direction, and the messages are added
        /// on the primary thread through the engine. Nothing is invoked when there is no change.
        /// </summary>
        private void AddMessagesForAddedOrRemovedAddOns(RequiredAddOnsAction action, IAddOnInformation[] addOns)
        {
            GetDifference(addOns, out var added, out var removed);

            var msgs = new List<IMessage>();

            var distinctEquality = new AddOnInfoIdOnlyEquality();
            var entriesAdded = added.Distinct(distinctEquality).Select(a => RequiredAddOnsMessage.CreateAdded(action, a));
            msgs.AddRange(entriesAdded);

            var entriesRemoved = removed.Distinct(distinctEquality).Select(a => RequiredAddOnsMessage.CreateRemoved(action, a));
            msgs.AddRange(entriesRemoved);

            if (msgs.Count > 0)
            {
                APEnvironment.Engine.InvokeInPrimaryThread(new AddMessagesDelegate(this.AddMessages), new object[] { msgs }, true);
            }
        }

        /// <summary>
        /// Uses the add-on objects' default equality, not the Id-only comparer. Example: a previous
        /// {A, B} and a new {B, C} give added C and removed A.
        /// </summary>
        private void GetDifference(IEnumerable<IAddOnInformation> addOns, out IEnumerable<IAddOnInformation> addedAddOns, out IEnumerable<IAddOnInformation> removedAddOns)
        {
            addedAddOns = addOns.Where(a => !_requiredAddons.Contains(a));
            removedAddOns = _requiredAddons.Where(a => !addOns.Contains(a));
        }

        private void AddMessages(IEnumerable<IMessage> msgs)
        {
            foreach (var msg in msgs)
            {
                APEnvironment.MessageStorageOrNull?.AddMessage(RequiredAddOnsMessageCategory.Category, msg);
            }
        }

        /// <summary>
        /// The wait ends normally because ProcessQueue absorbs its own cancellation exception.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    _cts?.Cancel();
                    _task?.Wait();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Compares add-ons by Id alone. Null never equals anything, not even another null, and hashes
    /// to 0.
    /// </summary>
    class AddOnInfoIdOnlyEquality : IEqualityComparer<IAddOnInformation>
    {
        public bool Equals(IAddOnInformation x, IAddOnInformation y)
        {
            if (x == null || y == null)
            {
                return false;
            }

            return x.Id == y.Id;
        }

        public int GetHashCode(IAddOnInformation obj)
        {
            if (obj == null)
            {
                return 0;
            }

            return obj.Id.GetHashCode();
        }
    }
}
