/*
 * Keeps picked outline sides attached to the same model spots while the mapped faces change. Both
 * public Update entries collect lists of SidePick, from follow edges or from the sides that
 * divider modifiers leave out, and pass them to the private Update. For each pick, that Update
 * either reads a spot already recorded on the model back into this mapping's frame through
 * Forward, or finds the nearest side of this mapping's outline and records a model point on it
 * through Map. Unanchored reports picks still waiting to be recorded, and ModelPoint searches for
 * a model point near an outline spot.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>Keeps a picked edge (a side of the mapping, or one of its differently shaped parts) on the first
    /// face it hit.</summary>
    internal static class FollowAnchors
    {
        /// <summary>Only a pick this close to a side of the current outline counts as one made on it; a higher
        /// one was made on a hidden side and is parked until the open faces reach it.</summary>
        const double OnSide = 0.5;

        /// <summary>Refresh the recorded spots. An edge held in <paramref name="mapper"/>'s own outline stays
        /// glued to its side as the faces move; an edge already recorded on the model is read back into this
        /// mapping's frame from its model point in mm. An edge parked on a hidden side is let go when the open
        /// faces reach it.</summary>
        public static void Update(SurfaceMapper mapper, IEnumerable<FollowEdge> edges)
        {
            if (mapper?.Outline == null || mapper.Outline.IsEmpty || edges == null) return;
            var all = new List<List<SidePick>>();
            foreach (var e in edges)
            {
                // Runs only when no side list exists yet and a loose X/Y is set; the keys are
                // cleared afterwards so the side is not added again on a later call.
                if (e.Sides.Count == 0 && (e.X != 0 || e.Y != 0))
                {
                    // The pre-extra-sides form of a choice (one picked side held as its loose X/Y keys).
                    e.Sides.Add(new SidePick { X = e.X, Y = e.Y });
                    e.X = e.Y = 0;
                }
                // The edges' own lists are passed on, so the changes made below land in the stored
                // picks.
                all.Add(e.Sides);
            }
            Update(mapper, all);
        }

        /// <summary>The divider choices (a side left out or counted again) are held between faces the same way.</summary>
        public static void Update(SurfaceMapper mapper, IEnumerable<Modifier> modifiers)
        {
            if (mapper?.Outline == null || mapper.Outline.IsEmpty || modifiers == null) return;
            // Only EdgeDistance modifiers with at least one left-out side contribute.
            Update(mapper, modifiers.OfType<EdgeDistance>().Where(e => e.Excluded.Count > 0).Select(e => e.Excluded).ToList());
        }

        static void Update(SurfaceMapper mapper, List<List<SidePick>> lists)
        {
            if (lists.Count == 0) return;
            string key = mapper.Key;
            List<OutlineSide> sides = null;
            foreach (var list in lists)
                foreach (var p in list)
                {
                    // Every pass first clears the ignored flag; it is set again below when this
                    // mapping cannot use the pick.
                    p.Ignored = false;
                    // A pick this mapping has already recorded on the model is left alone, so
                    // repeated passes keep the same model point.
                    if (p.Mapping == key && p.OnModel) continue;
                    if (p.OnModel)
                    {
                        // Held on the model from another mapping: read its model point (mm) into this frame.
                        var xy = mapper.Forward(new Vec3(p.PX / 1000.0, p.PY / 1000.0, p.PZ / 1000.0));
                        // Forward gives no value when the model point does not land on these
                        // faces; the pick is then ignored here but keeps its model point for other
                        // mappings.
                        if (!xy.HasValue) { p.Ignored = true; continue; }
                        p.X = Math.Round(xy.Value.X, 3);
                        p.Y = Math.Round(xy.Value.Y, 3);
                        // The pick now belongs to this mapping and stays on the model, so later
                        // passes skip it at the check above.
                        p.Mapping = key;
                        continue;
                    }
                    // The sides are built at most once per call, and only when some pick needs
                    // them.
                    sides = sides ?? EdgeFlow.Sides(mapper.Outline);
                    var pick = new Vec2(p.X, p.Y);
                    if (string.IsNullOrEmpty(p.Mapping))
                    {
                        // Stored before the spot became relative to the outline: the face it was made on is this one.
                        double legacy;
                        if (EdgeFlow.Nearest(sides, pick, out legacy) == null) continue;
                        if (legacy > OnSide) continue; // a hidden side, parked until an open face reaches it
                    }
                    else if (p.Mapping != key)
                    {
                        p.Ignored = true; // made on another mapping and not yet on the model; ignore this face
                        continue;
                    }
                    else if (!Reaches(sides, mapper.Outline, pick)) continue;
                    p.Mapping = key;
                    var model = PointOnSide(mapper, sides, pick);
                    // When no model point is found, the pick stays off the model and is tried
                    // again on the next pass. Coordinates are stored in mm (× 1000, 4 decimals),
                    // matching the / 1000 used when they are read above.
                    if (model.HasValue)
                    {
                        p.PX = Math.Round(model.Value.X * 1000.0, 4);
                        p.PY = Math.Round(model.Value.Y * 1000.0, 4);
                        p.PZ = Math.Round(model.Value.Z * 1000.0, 4);
                        p.OnModel = true;
                    }
                }
        }

        /// <summary>True when some edge, counted or left out, has been recorded on this mapping but not yet
        /// on the model while the open faces reach it.</summary>
        public static bool Unanchored(IEnumerable<FollowEdge> edges, FaceOutline outline,
            IEnumerable<Modifier> modifiers = null)
        {
            if (edges == null || outline == null || outline.IsEmpty || outline.MappingKey == null) return false;
            // Collects follow-edge and left-out picks that belong to this outline's mapping and
            // are not yet recorded on the model.
            var picks = edges.SelectMany(e => e.Sides)
                .Concat((modifiers ?? new Modifier[0]).OfType<EdgeDistance>().SelectMany(e => e.Excluded))
                .Where(p => !p.OnModel && p.Mapping == outline.MappingKey).ToList();
            if (picks.Count == 0) return false;
            var sides = EdgeFlow.Sides(outline);
            return picks.Any(p => Reaches(sides, outline, new Vec2(p.X, p.Y)));
        }

        static bool Reaches(List<OutlineSide> sides, FaceOutline outline, Vec2 xy)
        {
            double d;
            // With no side found, the spot counts as out of reach.
            return EdgeFlow.Nearest(sides, xy, out d) != null && d <= EdgeFlow.PickReach(outline);
        }

        /// <summary>A model point ON the side nearest to the picked spot, taken from its middle or a handful of
        /// its own points nearest the pick.</summary>
        static Vec3? PointOnSide(SurfaceMapper mapper, List<OutlineSide> sides, Vec2 pick)
        {
            double d;
            var side = EdgeFlow.Nearest(sides, pick, out d);
            if (side == null) return null;
            // Tries the side's middle first, then up to six of the side's own points nearest the
            // pick, and returns the first one that maps.
            foreach (var c in new[] { side.Mid }.Concat(side.Points.OrderBy(q => (q - pick).Length).Take(6)))
            {
                var m = ModelPoint(mapper, c);
                if (m.HasValue) return m;
            }
            return null;
        }

        /// <summary>A model point of a face spot: the spot itself, then just inside the outline in ever wider
        /// rings (a point right on an outline edge may fall outside everything by rounding).</summary>
        internal static Vec3? ModelPoint(SurfaceMapper mapper, Vec2 c)
        {
            var m = mapper.Map(c);
            if (m.HasValue) return m;
            // Three ring sizes, each sampled in eight directions 45° apart; samples outside the
            // outline are skipped, so the point found stays on the faces.
            foreach (double step in new[] { 0.02, 0.1, 0.5 })
                for (int k = 0; k < 8; k++)
                {
                    double a = k * Math.PI / 4;
                    var p = c + new Vec2(Math.Cos(a), Math.Sin(a)) * step;
                    if (!mapper.Outline.Contains(p)) continue;
                    m = mapper.Map(p);
                    if (m.HasValue) return m;
                }
            return null;
        }
    }
}
