using System;
using System.Collections.Generic;

namespace forever.Terrain
{
    /// <summary>Pure render-stitching rule.  A tight sphere selection is the union of uneven ancestors.
    /// An ancestor may neither spawn over nor retain the render of any descendant that still lacks its
    /// own ready surface; otherwise the sphere opens during transitions.</summary>
    public sealed class LodCoverage
    {
        private readonly HashSet<ChunkKey> selected = new HashSet<ChunkKey>();
        private readonly HashSet<ChunkKey> unready = new HashSet<ChunkKey>();

        public void Rebuild(IEnumerable<ChunkKey> selection, Func<ChunkKey, bool> isLoaded)
        {
            if (selection == null) throw new ArgumentNullException(nameof(selection));
            if (isLoaded == null) throw new ArgumentNullException(nameof(isLoaded));
            selected.Clear();
            unready.Clear();
            // An unloaded selected key marks itself and every ancestor up to the root as unready.
            foreach (var key in selection) {
                selected.Add(key);
                if (isLoaded(key)) continue;
                ChunkKey current = key;
                while (true) {
                    unready.Add(current);
                    if (current.Depth == 0) break;
                    current = current.Parent;
                }
            }
        }

        /// <summary>
        /// The nearest selected key at or above old decides. Old stays until that key and
        /// everything selected below it is loaded.
        /// </summary>
        public bool CanRelease(ChunkKey old)
        {
            ChunkKey current = old;
            while (true) {
                if (selected.Contains(current)) return !unready.Contains(current);
                if (current.Depth == 0) break;
                current = current.Parent;
            }

            // The old tight ancestor may overlap the gap between unrelated children; those boundary descendants
            // have never been selected by the new observer, so their direct readiness is sufficient.
            return !unready.Contains(old);
        }
    }
}
