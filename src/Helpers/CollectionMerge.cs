using System.Collections.ObjectModel;

namespace ProcurementMaui.Helpers;

// Applies a fresh result set onto a bound ObservableCollection in place instead of
// clearing and re-adding every row.
public static class CollectionMerge
{
    public static void ByKey<T, TKey>(ObservableCollection<T> target, IEnumerable<T> incoming, Func<T, TKey> key)
    {
        // Materialised once so incoming is enumerated a single time.
        var list = incoming as IList<T> ?? incoming.ToList();
        var wanted = new HashSet<TKey>(list.Select(key));

        // Walks backwards so removals do not shift indices still to be visited.
        for (var i = target.Count - 1; i >= 0; i--)
            if (!wanted.Contains(key(target[i])))
                target.RemoveAt(i);

        for (var i = 0; i < list.Count; i++)
        {
            var item = list[i];
            var itemKey = key(item);
            var existing = -1;
            for (var j = 0; j < target.Count; j++)
                if (Equals(key(target[j]), itemKey)) { existing = j; break; }

            if (existing < 0)
            {
                // Only new items are placed at their incoming position. Retained items are never
                // moved, so order can differ from incoming.
                if (i <= target.Count) target.Insert(Math.Min(i, target.Count), item);
                else target.Add(item);
            }
            else if (!ReferenceEquals(target[existing], item))
            {
                // Replaced only for a different instance, which avoids redundant change
                // notifications.
                target[existing] = item;
            }
        }
    }

    public static void ByValue<T>(ObservableCollection<T> target, IEnumerable<T> incoming)
        => ByKey(target, incoming, static item => item);
}
