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
            else if (typeof(T).IsValueType ? !Equals(target[existing], item) : !ReferenceEquals(target[existing], item))
            {
                // Replaced only for a different instance (a different value for value types, which
                // have no identity), which avoids redundant change notifications.
                target[existing] = item;
            }
        }
    }

    public static void ByValue<T>(ObservableCollection<T> target, IEnumerable<T> incoming)
        => ByKey(target, incoming, static item => item);

    /// <summary>
    /// The default merge key: the row's Id property. Rows without an Id property, or with a
    /// blank Id, key on themselves, so rows that cannot be matched are replaced rather than
    /// folded onto one another.
    /// </summary>
    public static Func<T, object?> IdKey<T>()
        => static item => IdProperty<T>.Get is { } get && get(item) is { } id && !(id is string s && s.Length == 0)
            ? id
            : item;

    private static class IdProperty<T>
    {
        public static readonly Func<T, object?>? Get = Build();

        private static Func<T, object?>? Build()
        {
            var prop = typeof(T).GetProperty("Id");
            return prop is null ? null : item => item is null ? null : prop.GetValue(item);
        }
    }
}
