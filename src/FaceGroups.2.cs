using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Splits faces into connected groups. Two adjacent faces are joined only when both or neither
    /// of them were picked.
    /// </summary>
    public static class FaceGroups
    {
        /// <summary>
        /// Groups the faces <c>0..count-1</c> by <paramref name="adjacent"/>. With no picks, every
        /// face is its own group. Groups that start with a picked face come first, then by their
        /// lowest index.
        /// </summary>
        public static List<List<int>> Split(int count,
                                            IEnumerable<(int a, int b)> adjacent,
                                            ICollection<int> picked)
        {
            // With no picks, no adjacency is applied, so each face stays alone.
            if (picked == null || picked.Count == 0)
                return Enumerable.Range(0, count).Select(i => new List<int> { i }).ToList();

            var isPicked = new bool[count];
            foreach (int i in picked) if (i >= 0 && i < count) isPicked[i] = true;

            var parent = Enumerable.Range(0, count).ToArray();
            // Path halving keeps the find chains short.
            int Find(int i) { while (parent[i] != i) { parent[i] = parent[parent[i]]; i = parent[i]; } return i; }
            foreach (var (a, b) in adjacent)
            {
                if (a < 0 || b < 0 || a >= count || b >= count || a == b) continue;
                if (isPicked[a] != isPicked[b]) continue; // a picked face never joins an unpicked one
                int ra = Find(a), rb = Find(b);
                // The smaller root wins, so each group's root is its lowest index.
                if (ra != rb) parent[System.Math.Max(ra, rb)] = System.Math.Min(ra, rb);
            }
            // Sorting on g[0] relies on each group being sorted, so that g[0] is its lowest face.
            return Enumerable.Range(0, count).GroupBy(Find)
                .Select(g => g.OrderBy(i => i).ToList())
                .OrderBy(g => isPicked[g[0]] ? 0 : 1).ThenBy(g => g[0]).ToList();
        }
    }
}
