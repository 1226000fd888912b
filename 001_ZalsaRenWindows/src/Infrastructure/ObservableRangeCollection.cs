/*
 * Lets a bound list be reloaded in one step, with a single Reset notification instead of one per
 * item.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;

namespace ZalsaRen.Windows.Infrastructure;

/// <summary>
/// An observable collection that supports bulk replacement with a single
/// NotifyCollectionChanged Reset event, preventing per-item UI update cascades
/// during mass reloads.
/// </summary>
public sealed class ObservableRangeCollection<T> : ObservableCollection<T>
{
    public ObservableRangeCollection()
    {
    }

    public ObservableRangeCollection(IEnumerable<T> items) : base(items)
    {
    }

    /// <summary>
    /// Replaces all items and fires a single Reset event.
    /// Handles large lists without per-item notification overhead.
    /// </summary>
    public void ReplaceAll(IEnumerable<T> items)
    {
        ArgumentNullException.ThrowIfNull(items);

        // An existing IList is used as is; any other sequence is enumerated once into a list.
        var list = items as IList<T> ?? items.ToList();

        // This throws if called from inside a CollectionChanged handler while more than one
        // handler is attached.
        CheckReentrancy();
        // Writing to the protected Items list skips the base class's per-item events.
        Items.Clear();
        foreach (var item in list)
            Items.Add(item);

        // These match what ObservableCollection raises itself: Count and the indexer change, then
        // a single Reset.
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new PropertyChangedEventArgs(Binding.IndexerName));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }

    /// <summary>
    /// Clears all items.
    /// </summary>
    public void ReplaceAllWithNothing()
    {
        ReplaceAll(Array.Empty<T>());
    }
}
