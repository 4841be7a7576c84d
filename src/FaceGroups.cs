/*
 * Partitions face indices with a union-find over adjacency pairs, joining only pairs that are both
 * picked or both unpicked.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Groups faces into connected sets, joined by shared edges, never mixing picked and unpicked faces; the
    /// groups of picked faces come first.
    /// </summary>
    public static class FaceGroups
    {
        public static List<List<int>> Split(int count, IEnumerable<(int A, int B)> adjacent, ICollection<int> picked)
        {
            if (picked == null || picked.Count == 0)
                return Enumerable.Range(0, count).Select(i => new List<int> { i }).ToList();

            var isPicked = new bool[count];
            // Out-of-range picks are ignored. If none remain, every face counts as unpicked and
            // groups follow adjacency alone.
            foreach (var i in picked) if (i >= 0 && i < count) isPicked[i] = true;

            var parent = Enumerable.Range(0, count).ToArray();
            int Find(int i) { while (parent[i] != i) { parent[i] = parent[parent[i]]; i = parent[i]; } return i; }
            foreach (var (a, b) in adjacent)
            {
                if (a < 0 || b < 0 || a >= count || b >= count || a == b || isPicked[a] != isPicked[b]) continue;
                int ra = Find(a), rb = Find(b);
                // The larger root hangs under the smaller, so each root is its set's smallest
                // index. With edges (0,1), (1,2), (2,3) and {2, 3} picked, the result is [2, 3]
                // then [0, 1].
                if (ra != rb) parent[Math.Max(ra, rb)] = Math.Min(ra, rb);
            }
            return Enumerable.Range(0, count).GroupBy(Find)
                .Select(g => g.OrderBy(i => i).ToList())
                .OrderBy(g => isPicked[g[0]] ? 0 : 1).ThenBy(g => g[0]).ToList();
        }
    }
}
