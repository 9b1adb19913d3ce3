using System;
using System.Collections.Generic;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Moves the custom-map selection from catalogue indices to file paths
    /// and keeps it valid against the catalogue.
    /// </summary>
    public static class CustomMapSelectionPolicy
    {
        /// <summary>
        /// Moves the legacy index selection into the path list. Each index is
        /// folded onto the current catalogue path, and indices outside the
        /// catalogue are dropped. The legacy indices are always cleared. A
        /// destination that already holds paths only has the legacy source
        /// purged. Returns whether the indices were handled.
        /// </summary>
        public static bool MigrateLegacyIndexSelection(
            IList<int> legacyIndices,
            IList<string> cataloguePaths,
            List<string> destination,
            out int migratedCount,
            out int droppedOutOfRange)
        {
            migratedCount = 0;
            droppedOutOfRange = 0;
            // A null destination or an empty index list leaves the legacy list untouched and
            // reports false.
            if (legacyIndices == null || legacyIndices.Count == 0 || destination == null)
            {
                return false;
            }
            if (destination.Count > 0)
            {
                // Existing paths win, and the legacy indices are discarded without merging.
                legacyIndices.Clear();
                return true;
            }
            // A null catalogue puts every index out of range, so all of them are dropped and
            // counted.
            int catalogueCount = cataloguePaths == null ? 0 : cataloguePaths.Count;
            for (int i = 0; i < legacyIndices.Count; i++)
            {
                int index = legacyIndices[i];
                if (index < 0 || index >= catalogueCount)
                {
                    droppedOutOfRange++;
                    continue;
                }
                string path = cataloguePaths[index];
                // Empty and duplicate paths are skipped without counting as migrated or dropped.
                // Example: indices [2, 7, 2] with three catalogue paths give one migrated and one
                // dropped.
                if (string.IsNullOrEmpty(path) || destination.Contains(path))
                {
                    continue;
                }
                destination.Add(path);
                migratedCount++;
            }
            legacyIndices.Clear();
            return true;
        }

        /// <summary>
        /// Removes the paths that are no longer in the catalogue. It then
        /// clears the selection when nothing is selectable, or when the
        /// selection still holds every selectable path. Returns whether the
        /// selection changed.
        /// </summary>
        public static bool RepairSelection(
            List<string> selection,
            IList<string> cataloguePaths,
            IList<string> selectablePaths,
            out int prunedCount,
            out bool selectionWasReset)
        {
            prunedCount = 0;
            selectionWasReset = false;
            if (selection == null || selection.Count == 0)
            {
                return false;
            }
            // Walking backwards keeps RemoveAt from shifting entries not yet visited.
            for (int i = selection.Count - 1; i >= 0; i--)
            {
                string path = selection[i];
                // The catalogue lookup is ordinal and case-sensitive.
                if (string.IsNullOrEmpty(path) || !Contains(cataloguePaths, path))
                {
                    selection.RemoveAt(i);
                    prunedCount++;
                }
            }
            int selectableCount = selectablePaths == null ? 0 : selectablePaths.Count;
            int legitimateCount = 0;
            for (int i = 0; i < selectableCount; i++)
            {
                // A path repeated in the selectable list counts once per occurrence toward the
                // reset threshold.
                if (selection.Contains(selectablePaths[i])) { legitimateCount++; }
            }
            // Example: selectable [a, b] and selection [a, b, c], with c still in the catalogue. c
            // survives pruning and both selectable paths match, so the whole selection is cleared.
            if (selection.Count > 0
                && (selectableCount == 0 || legitimateCount >= selectableCount))
            {
                selection.Clear();
                selectionWasReset = true;
            }
            // A reset with nothing pruned still reports a change.
            return prunedCount > 0 || selectionWasReset;
        }

        /// <summary>
        /// Whether a rebuild must leave the custom selection alone. This is
        /// the case when there is no playlist and the custom selection was
        /// filtered.
        /// </summary>
        public static bool ShouldRebuildIgnoringCustomSelection(int playlistCount, bool customSelectionFiltered)
        {
            return playlistCount <= 0 && customSelectionFiltered;
        }

        /// <summary>
        /// A validated selection is persisted only when it changed, and only
        /// on an instance that may save it locally.
        /// </summary>
        public static bool ShouldPersistValidatedSelection(bool selectionChanged, bool isLocallySaveableInstance)
        {
            return selectionChanged && isLocallySaveableInstance;
        }

        private static bool Contains(IList<string> paths, string path)
        {
            if (paths == null)
            {
                return false;
            }
            for (int i = 0; i < paths.Count; i++)
            {
                if (string.Equals(paths[i], path, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
