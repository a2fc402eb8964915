/*
 * Keeps the add-on entries shown in a list and feeds them from an observable or an enumerable
 * through the base collection's source handling. An optional filter keeps only the newest version
 * per add-on name. OnNext records every key it accepts in _knownKeys and drops keys it has already
 * seen. The newest-version filter then admits only keys recorded there, so entries are only shown
 * once they have passed through OnNext. When the source completes or fails, messenger
 * registrations of the source entries are removed. Completion also asks the rest of the
 * application to refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.WPF.Messages;
using ELREVIA.Installer.WPF.Services;
using CommunityToolkit.Mvvm.Messaging;
using Deployment.Repository.Package;
using Microsoft.Extensions.Logging;

namespace ELREVIA.Installer.WPF.ViewModels;

public sealed class AddOnCollection : ViewModelCollection<AddOnDetailViewModel>
{
    public bool ShowLoadIndicator { get; internal set; }

    /// <summary>The filter hides entries of the source.</summary>
    public bool IsFiltered => SourceCollection is not null && SourceCollection.Count != Count;

    public void BeginLoad() => ShowLoadIndicator = true;

    public void EndLoad() => ShowLoadIndicator = false;

    /// <summary>Ends a load that failed: the list shows the error.</summary>
    public void EndLoad(Exception? error)
    {
        EndLoad();
        // A null error is replaced by a generic InvalidOperationException, so the error state
        // always carries an exception.
        OnError(error ?? new InvalidOperationException("Loading the add-ons failed."));
    }

    /// <summary>Adds the add-ons found in <paramref name="repository"/>; an entry with the same key is replaced.</summary>
    public void AddOrUpdate(IPackageRepository? repository, IEnumerable<AddOnDetailViewModel> addOns)
    {
        foreach (var addOn in addOns) AddOrUpdate(repository, addOn);
    }

    public void AddOrUpdate(IPackageRepository? repository, AddOnDetailViewModel addOn)
    {
        // Entries are matched by Key, not by instance. If the same instance arrives again, nothing
        // changes; a different instance with an equal key replaces the old entry in place.
        var old = this.FirstOrDefault(a => a.Key.Equals(addOn.Key));
        if (old is null) Add(addOn);
        else if (old != addOn) Replace(old, addOn);
    }

    public void RemoveAll(Func<AddOnDetailViewModel, bool> match)
    {
        // The matches are copied to a list first, so removing them does not change the sequence
        // being enumerated.
        foreach (var addOn in this.Where(match).ToList()) Remove(addOn);
    }


    public void Initialize(IObservable<AddOnDetailViewModel> source, bool filterByNewestVersion, TimeSpan timeout = default)
    {
        using var _ = _logger.MethodScope();

        // Orders entries by key and groups them by name, keeping the highest version in each
        // group; on equal versions the earlier candidate wins. For example, A 1.0, A 1.2 and B 2.0
        // give A 1.2 and B 2.0. Survivors whose key OnNext has not recorded are dropped.
        IEnumerable<AddOnDetailViewModel> filterAddOnForNewestVersion(IEnumerable<AddOnDetailViewModel> entries)
            => filterByNewestVersion ? entries.OrderBy(e => e.Key)
                                              .GroupBy(e => e.Key.Name)
                                              .Select(group => group.Aggregate(
                                                    (candidate, current) => candidate.Key.Version >= current.Key.Version ? candidate : current))
                                              .Where(e => _knownKeys.Contains(e.Key))
                        : entries;

        // The indicator is shown here and hidden only by the onCompleted callback, by EndLoad, or
        // when OnNext meets a duplicate.
        ShowLoadIndicator = true;
        base.Initialize(source, new SourceOptions {
            onCompleted = () => ShowLoadIndicator = false,
            timeout = timeout,
            filter = filterAddOnForNewestVersion
        });
    }


    public void Initialize(IEnumerable<AddOnDetailViewModel> source, bool filterByNewestVersion)
    {
        using var _ = _logger.MethodScope();

        IEnumerable<AddOnDetailViewModel> filterAddOnForNewestVersion(IEnumerable<AddOnDetailViewModel> entries)
            => filterByNewestVersion ? entries.OrderBy(e => e.Key)
                                              .GroupBy(e => e.Key.Name)
                                              .Select(group => group.Aggregate(
                                                    (candidate, current) => candidate.Key.Version >= current.Key.Version ? candidate : current))
                                              .Where(e => _knownKeys.Contains(e.Key))
                        : entries;

        ShowLoadIndicator = true;
        base.Initialize(source, new() {
            onCompleted = () => ShowLoadIndicator = false,
            filter = filterAddOnForNewestVersion
        });
    }


    public void SetRetryOnError(TimeSpan interval = default, Action<AddOnCollection> retryAction = null)
    {
        using var _ = _logger.MethodScope();
        base.SetRetryOnError<AddOnCollection>(interval, retryAction);
    }


    public void SetFilter(Predicate<AddOnDetailViewModel> filterFunction)
    {
        using var _ = _logger.MethodScope();
        // Without a source there is nothing to filter.
        if (SourceCollection is null) return;

        IEnumerable<AddOnDetailViewModel> filterAddOn(IEnumerable<AddOnDetailViewModel> entries) => entries.Where(e => filterFunction(e));
        // Applies the predicate to the source entries. The predicate replaces the newest-version
        // filter that Initialize passed in.
        RefreshSourceCollection(filterAddOn);
    }


    public override void OnNext(AddOnDetailViewModel value)
    {
        using var _ = _logger.MethodScope();
        // A duplicate key is dropped and the load indicator hidden.
        if (_knownKeys.Contains(value.Key))
        {
            ShowLoadIndicator = false;
            return;
        }

        _knownKeys.Add(value.Key);
        // The new entry starts selected if any source entry with the same name, compared
        // case-insensitively, is selected. For example, a selected "Foo" 1.0 makes an arriving
        // "foo" 1.2 selected as well.
        value.IsSelected = SourceCollection?.Any(av => string.Compare(av.Key.Name, value.Key.Name, StringComparison.InvariantCultureIgnoreCase) == 0 && av.IsSelected) ?? false;

        base.OnNext(value);
    }


    public override void OnCompleted()
    {
        using var _ = _logger.MethodScope();
        // Source entries stop receiving messages once the stream has ended.
        SourceCollection?.ForEach(av => Messenger.UnregisterAll(av));
        base.OnCompleted();
        // Sent after the base completion, so receivers see the final list.
        Messenger.Send(new RequestRefreshMessage());
    }


    public override void OnError(Exception error)
    {
        using var _ = _logger.MethodScope();
        SourceCollection?.ForEach(av => Messenger.UnregisterAll(av));
        base.OnError(error);
    }


    public override void Clear()
    {
        using var _ = _logger.MethodScope();
        base.Clear();
        // Clearing the entries also resets any error left by a failed load.
        ClearErrorState();
    }
}
