/*
 * Clamps configured multipliers and applies them to stack limits and weights. It also keeps each
 * shared item-data object's pre-multiplier values, so they can be reapplied after a change or
 * restored. ItemDefaultsCache records defaults once per shared object, taken either from a named
 * prefab or from the item itself. ForEach visits the objects still alive and drops dead weak
 * references.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace BiggerItemStack;

static class MultiplierMath
{
    internal const int MaximumStackSize = 65535;
    internal const double MaximumMultiplier = 1000d;

    internal static int StackSize(int original, double multiplier)
    {
        // Sizes of 1 or less pass through unchanged, so an unstackable item never becomes
        // stackable.
        if (original <= 1) return original;
        double normalized = Normalize(multiplier, 2d, 0.01);
        // Example: original 50 with multiplier 2.5 gives floor(125) = 125; original 50000 with
        // multiplier 2 is capped at 65535; the result is never below 1.
        return (int)Math.Max(1d, Math.Min(MaximumStackSize, Math.Floor(original * normalized)));
    }

    /// <summary>
    /// The minimum of zero allows weightless items, while carry capacity below keeps a floor of
    /// 0.01.
    /// </summary>
    internal static float ItemWeight(float original, float multiplier) => ScaleWeight(original, Normalize(multiplier, 1d, 0d));

    internal static float CarryWeight(float original, float multiplier) => ScaleWeight(original, Normalize(multiplier, 1d, 0.01));

    static float ScaleWeight(float original, double multiplier) => (float)Math.Min(float.MaxValue, Math.Max(0d, original * multiplier));

    /// <summary>
    /// NaN or infinite values fall back to the given default; finite values are clamped into
    /// [minimum, 1000].
    /// </summary>
    static double Normalize(double value, double fallback, double minimum) => double.IsNaN(value) || double.IsInfinity(value) ? fallback : Math.Max(minimum, Math.Min(MaximumMultiplier, value));
}

sealed class ItemDefaults { internal readonly int StackSize; internal readonly float Weight; internal ItemDefaults(int stackSize, float weight) { StackSize = stackSize; Weight = weight; } }

// Keep every distinct shared-data instance tied to its lifetime so it can be restored safely.
sealed class ItemDefaultsCache<T> where T : class
{
    /// <summary>
    /// Ties each shared object's originals to that object's lifetime without keeping the object
    /// alive.
    /// </summary>
    readonly ConditionalWeakTable<T, ItemDefaults> originals = new();
    readonly Dictionary<string, ItemDefaults> prefabs = new(StringComparer.Ordinal);
    /// <summary>
    /// Weak references give ForEach a list of tracked objects to walk.
    /// </summary>
    readonly List<WeakReference<T>> known = [];

    internal ItemDefaults TrackPrefab(string name, T shared, int stackSize, float weight)
    {
        // The first recording wins, so a later call that passes already-scaled values does not
        // overwrite the originals; the name is still mapped to them.
        if (!originals.TryGetValue(shared, out ItemDefaults? defaults)) defaults = Remember(shared, new ItemDefaults(stackSize, weight));
        prefabs[name] = defaults;
        return defaults;
    }

    internal ItemDefaults TrackItem(string? prefabName, T shared, int stackSize, float weight)
    {
        if (originals.TryGetValue(shared, out ItemDefaults? defaults)) return defaults;
        // An unseen shared object reuses its prefab's recorded originals when the name is known;
        // otherwise its own current values become its defaults.
        if (prefabName == null || !prefabs.TryGetValue(prefabName, out defaults)) defaults = new ItemDefaults(stackSize, weight);
        return Remember(shared, defaults);
    }

    internal void ForEach(Action<T, ItemDefaults> action)
    {
        // Walks backwards so RemoveAt does not skip entries; collected targets and targets without
        // a table entry are pruned.
        for (int index = known.Count - 1; index >= 0; index--)
            if (known[index].TryGetTarget(out T? shared) && originals.TryGetValue(shared!, out ItemDefaults? defaults)) action(shared!, defaults);
            else known.RemoveAt(index);
    }

    ItemDefaults Remember(T shared, ItemDefaults defaults) { originals.Add(shared, defaults); known.Add(new WeakReference<T>(shared)); return defaults; }
}
