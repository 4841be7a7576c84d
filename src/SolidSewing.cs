using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Helpers for a per-face operation on a solid that re-creates the body from sheets: the faces that
    /// are not replaced become sheets of their own, and the sewn result is checked for new faults.
    /// </summary>
    internal static class SolidSewing
    {
        /// <summary>
        /// Sheets of the solid's faces that are not replaced, one per edge-connected group. Null when no
        /// face or every face is replaced, or when a sheet cannot be made.
        /// </summary>
        public static Body2[] OtherFacesAsPieces(
            Modeler modeler, Body2 solid, IList<Face2> replaced)
        {
            // A null face list becomes empty, which then returns null because nothing is picked.
            var all = ((object[])solid.GetFaces() ?? new object[0]).Cast<Face2>().ToList();
            var picked = new List<int>();
            for (int i = 0; i < all.Count; i++)
                if (replaced.Any(x => x.IsSame(all[i]))) picked.Add(i);
            // Nothing to replace, or nothing left to keep: either way no sheet is needed.
            if (picked.Count == 0 || picked.Count == all.Count) return null;

            // face → index by bounding box; IsSame only breaks ties between faces with the same box
            var byBox = new Dictionary<string, List<int>>();
            for (int i = 0; i < all.Count; i++)
            {
                var key = FaceBoxKey(all[i]);
                if (!byBox.TryGetValue(key, out var hits)) byBox[key] = hits = new List<int>();
                hits.Add(i);
            }
            int EntityFaceIndex(Face2 f)
            {
                // Adjacent faces come back as new COM objects, so they are found by box key first;
                // -1 marks a face that could not be placed.
                if (f == null || !byBox.TryGetValue(FaceBoxKey(f), out var hits)) return -1;
                if (hits.Count == 1) return hits[0];
                foreach (var h in hits) if (all[h].IsSame(f)) return h;
                return -1;
            }
            var edges = new List<(int a, int b)>();
            foreach (var obj in (object[])solid.GetEdges() ?? new object[0])
            {
                var t = ((Edge)obj).GetTwoAdjacentFaces2() as object[];
                if (t == null || t.Length != 2) continue;
                var fa = t[0] as Face2; var fb = t[1] as Face2;
                if (fa == null || fb == null) continue;
                edges.Add((EntityFaceIndex(fa), EntityFaceIndex(fb)));
            }
            var sheets = new List<Body2>();
            // Groups that contain a replaced face are the replaced regions themselves; only the
            // groups of kept faces become sheets.
            foreach (var group in FaceGroups.Split(all.Count, edges, picked)
                                            .Where(g => !picked.Contains(g[0])))
            {
                var sheet = modeler.CreateSheetFromFaces(group.Select(i => all[i]).ToArray()) as Body2;
                // One sheet that fails voids the whole set, since a partial set would sew into an
                // incomplete solid.
                if (sheet == null) return null;
                sheets.Add(sheet);
            }
            return sheets.Count > 0 ? sheets.ToArray() : null;
        }

        /// <summary>
        /// Checks the sewn result: it must be exactly one solid body, and its fault count (Body2.Check2)
        /// may not exceed the original solid's. The original's faults are measured only when needed.
        /// </summary>
        public static bool NoNewFaults(List<Body2> sewn, Body2 original,
                                       ref int? originalFaults, out int faults)
        {
            faults = -1;
            if (sewn == null || sewn.Count != 1) return false;
            // The faults are measured before the type check, so the caller gets a count even when
            // the result is not a solid.
            faults = sewn[0].Check2();
            if (sewn[0].GetType() != (int)swBodyType_e.swSolidBody) return false;
            if (faults == 0) return true;
            // The original is checked only once and only when the result has faults; the count is
            // kept in the ref for later calls and for OriginalNote.
            if (originalFaults == null)
                originalFaults = original != null ? original.Check2() : 0;
            return faults <= originalFaults.Value;
        }

        /// <summary>The "; the solid itself already has N fault(s) …" clause appended to a sew status.</summary>
        public static string OriginalNote(Body2 original, int? originalFaults)
        {
            var f = originalFaults ?? (original != null ? original.Check2() : 0);
            return f > 0 ? $"; the solid itself already has {f} fault(s) (Tools › Evaluate › Check)" : "";
        }

        /// <summary>Bounding-box key for face matching.</summary>
        internal static string FaceBoxKey(Face2 f)
            => string.Join(";", ((double[])f.GetBox()).Select(v => v.ToString("R", CultureInfo.InvariantCulture)));
    }
}
