/*
 * Maps a cell lattice onto model faces for a preview, and closes an already built relief back into
 * a solid. AnalyseOnModel reads the faces and gets the lattice, either the one kept in the feature
 * or a newly built one. It derives the cells from that lattice, samples each lattice run into
 * points projected onto the faces and lifted off them, and joins everything into one info line
 * through OnModelInfo. IntoSolidAgain clears the result's solid fields, runs IntoSolid, then
 * refills the timings and body figures from the bodies it returns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using SolidWorks.Interop.sldworks;

namespace AdvancedSurfaceTools
{
    public static partial class GeoBuilder
    {
        /// <summary>Maps the lattice onto the faces without building anything: the cells, and the
        /// lattice's runs as lines lifted a little off the surface for the preview.</summary>
        internal static GeoResult AnalyseOnModel(IList<Face2> faces, GeoSettings s)
        {
            Stopwatch sw = Stopwatch.StartNew();
            ModelFaces mf = ModelFaces.Read(faces, s.AlongSurface);
            bool kept;
            string notKeptBecause;
            LatticeMesh lattice = ModelLattice(mf, s, faces.Count, out kept, out notKeptBecause);
            string cellsNote;
            // The projector's Project method is wrapped as a SurfaceProjector, so the cells are
            // placed with the same projection the preview lines use below.
            List<LatticeCell> cells = ModelCells(lattice, s, new SurfaceProjector(mf.Projector.Project), out cellsNote);
            GeoResult result = new GeoResult
            {
                Mode = MappingMode.OnModel,
                Faces = faces.Count,
                Cells = cells.Count,
                ModelLattice = lattice,
                ModelLatticeKey = GeoModelLattice.Key(s, faces.Count),
                ModelLatticeKept = kept,
                ModelCells = cells,
                ModelFaces = mf
            };
            // lift the preview lines off the faces so they are not hidden in them
            double lift = Math.Max(0.02, 0.01 * lattice.CellSizeMm) / 1000d;
            result.ModelLines = new List<Vec3[]>();
            foreach (Vec3[] run in SurfaceLattice.Runs(cells))
            {
                List<Vec3> line = new List<Vec3>();
                for (int i = 0; i + 1 < run.Length; i++)
                {
                    // Each segment is cut into four parts, and every segment after the first skips
                    // step 0 so shared corners are not added twice: a three-point run gives 5 + 4
                    // = 9 points.
                    for (int step = i != 0 ? 1 : 0; step <= 4; step++)
                    {
                        Vec3 at = run[i] + (run[i + 1] - run[i]) * (step / 4d);
                        Vec3 point, normal;
                        // A point that does not project keeps its unprojected position. A
                        // projected point moves along the normal by lift: a 5 mm cell gives
                        // max(0.02, 0.05) = 0.05 mm, divided by 1000 into metres.
                        line.Add(mf.Projector.Project(at, out point, out normal) ? point + normal * lift : at);
                    }
                }
                // A run with fewer than two points produces no samples and is dropped.
                if (line.Count >= 2) result.ModelLines.Add(line.ToArray());
            }
            result.Info = OnModelInfo(lattice, cells, kept)
                + (cellsNote != null ? " · " + cellsNote : "")
                + (notKeptBecause != null ? " · the kept lattice not used (" + notKeptBecause + "): built anew" : "")
                + string.Format(" ({0:0.0} s)", sw.Elapsed.TotalSeconds);
            return result;
        }

        private static string OnModelInfo(LatticeMesh m, List<LatticeCell> cells, bool kept)
        {
            // Cells that are not inner are the ones reported as ending on an edge.
            int inner = cells.Count(c => !c.AtEdge);
            int six = cells.Count(c => c.Sides == 6);
            int five = cells.Count(c => c.Sides == 5);
            int seven = cells.Count(c => c.Sides == 7);
            // An empty cell list is not counted as triangles, so it prints zero cells instead.
            bool triangles = cells.Count > 0 && cells.All(c => c.Sides == 3);
            string layout = m.Layout == LatticeLayout.Geodesic ? string.Format("Geodesic {0}V", m.Frequency) : "Even";
            string counts = triangles
                ? string.Format("{0:N0} triangles", cells.Count)
                : string.Format("{0:N0} cells ({1:N0} six-sided, {2} five-sided, {3} seven-sided", cells.Count, six, five, seven)
                    + (cells.Count > inner ? string.Format(", {0} ending on an edge", cells.Count - inner) : "") + ")";
            return string.Format("On model, {0}: {1}, cell size {2:0.##} mm", layout, counts, m.CellSizeMm)
                + (kept ? " · the lattice kept in the feature" : "")
                + (m.Note != null ? " · ⚠ " + m.Note : "");
        }

        internal static int PillowSamples
        {
            // This property only forwards to GeoTiles, so the value is shared with that class.
            get { return GeoTiles.PillowSamples; }
            set { GeoTiles.PillowSamples = value; }
        }

        /// <summary>Closes an already built relief into the solid again and refreshes the result's
        /// solid figures and timings.</summary>
        public static List<Body2> IntoSolidAgain(SldWorks app, IList<Face2> faces, List<Body2> relief, GeoResult result)
        {
            Stopwatch sw = Stopwatch.StartNew();
            List<object> keep = new List<object>();
            // The solid fields are cleared first so that no figures from the earlier build remain.
            result.SolidClosed = false;
            result.SolidNote = null;
            result.CheckSeconds = 0d;
            List<Body2> bodies = IntoSolid((Modeler)app.GetModeler(), faces, relief, result, keep);
            result.SolidSeconds = result.Seconds = sw.Elapsed.TotalSeconds;
            // Seconds now covers only this re-close, while SewSeconds adds it to the block sew
            // time already stored.
            result.SewSeconds = result.BlockSewSeconds + result.SolidSeconds;
            result.Bodies = bodies.Count;
            result.BodyFaces = bodies.Sum(b => b.GetFaceCount());
            // This keeps the list filled by IntoSolid reachable until this point.
            GC.KeepAlive(keep);
            return bodies;
        }
    }
}
