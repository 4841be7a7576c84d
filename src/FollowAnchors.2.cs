using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>Keeps side picks anchored on the model. Picks already on the model
    /// are mapped back into the current outline's coordinates; picks without a
    /// model point are bound to the nearest side and given one.</summary>
    internal static class FollowAnchors
    {
        /// <summary>
        /// Points are in mm, so this is half a millimetre.
        /// </summary>
        private const double OnSide = 0.5; // mm: a pick that close to a segment is on it

        public static void Update(SurfaceMapper mapper, IEnumerable<FollowEdge> edges)
        {
            // With no outline there is nothing to map against, so picks are left unchanged.
            if (mapper?.Outline == null || mapper.Outline.IsEmpty || edges == null)
                return;
            var lists = new List<List<SidePick>>();
            foreach (FollowEdge e in edges)
            {
                if (e.Sides.Count == 0)
                {
                    // A legacy run with a single stored point: move it into a side pick.
                    if (e.X != 0 || e.Y != 0)
                    {
                        e.Sides.Add(new SidePick { X = e.X, Y = e.Y });
                        // The old fields are zeroed so this move happens only once.
                        e.X = e.Y = 0;
                    }
                }
                lists.Add(e.Sides);
            }
            Update(mapper, lists);
        }

        /// <summary>The same for the sides edge-distance modifiers leave out.</summary>
        public static void Update(SurfaceMapper mapper, IEnumerable<Modifier> modifiers)
        {
            if (mapper?.Outline == null || mapper.Outline.IsEmpty || modifiers == null)
                return;
            Update(mapper, modifiers.OfType<EdgeDistance>()
                .Where(e => e.Excluded.Count > 0).Select(e => e.Excluded).ToList());
        }

        private static void Update(SurfaceMapper mapper, List<List<SidePick>> lists)
        {
            if (lists.Count == 0)
                return;
            string key = mapper.Key;
            List<OutlineSide> sides = null;
            foreach (List<SidePick> picks in lists)
                foreach (SidePick p in picks)
                {
                    // Ignored is recomputed on every pass, so a pick skipped under one mapping can
                    // come back under another.
                    p.Ignored = false;
                    // A pick already anchored under this same mapping needs no work.
                    if (p.Mapping == key && p.OnModel)
                        continue;
                    if (p.OnModel)
                    {
                        // The pick sits on the model: its 2D place is read back
                        // through this mapping.
                        Vec2? xy = mapper.Forward(new Vec3(p.PX / 1000.0, p.PY / 1000.0, p.PZ / 1000.0));
                        if (xy == null)
                        {
                            // A model point that doesn't map into this outline is ignored, not
                            // dropped, so it returns if the faces come back.
                            p.Ignored = true;
                            continue;
                        }
                        p.X = Math.Round(xy.Value.X, 3);
                        p.Y = Math.Round(xy.Value.Y, 3);
                        p.Mapping = key;
                        continue;
                    }
                    // The nearest side on the model is the one it meant.
                    sides = sides ?? EdgeFlow.Sides(mapper.Outline);
                    Vec2 pick = new Vec2(p.X, p.Y);
                    // A pick with no mapping is bound only when within 0.5 mm of a side; a stray
                    // point stays unbound.
                    if (string.IsNullOrEmpty(p.Mapping))
                    {
                        // No mapping named: bind it only when it lies on a side.
                        double back;
                        if (EdgeFlow.Nearest(sides, pick, out back) == null) continue;
                        if (back > OnSide) continue;
                    }
                    else if (p.Mapping != key)
                    {
                        // A pick made under another mapping, with no model point, cannot be
                        // translated and is set aside.
                        p.Ignored = true;
                        continue;
                    }
                    else if (!Reaches(sides, mapper.Outline, pick)) continue;
                    // The mapping key is set even when no model point is found, so the pick stays
                    // tied to this outline.
                    p.Mapping = key;
                    Vec3? at = PointOnSide(mapper, sides, pick);
                    if (at != null)
                    {
                        // Metres go back to mm, rounded to 0.1 µm.
                        p.PX = Math.Round(at.Value.X * 1000.0, 4);
                        p.PY = Math.Round(at.Value.Y * 1000.0, 4);
                        p.PZ = Math.Round(at.Value.Z * 1000.0, 4);
                        p.OnModel = true;
                    }
                }
        }

        /// <summary>True while a pick of this mapping, within reach of the outline,
        /// hasn't been attached to the model yet.</summary>
        public static bool Unanchored(IEnumerable<FollowEdge> edges, FaceOutline outline,
                                      IEnumerable<Modifier> modifiers = null)
        {
            if (edges == null || outline == null || outline.IsEmpty || outline.MappingKey == null)
                return false;
            // Only picks belonging to this outline's mapping that still lack a model point are
            // counted.
            List<SidePick> pending = edges.SelectMany(e => e.Sides)
                .Concat((modifiers ?? new Modifier[0]).OfType<EdgeDistance>().SelectMany(e => e.Excluded))
                .Where(p => !p.OnModel && p.Mapping == outline.MappingKey).ToList();
            if (pending.Count == 0)
                return false;
            var sides = EdgeFlow.Sides(outline);
            return pending.Any(p => Reaches(sides, outline, new Vec2(p.X, p.Y)));
        }

        private static bool Reaches(List<OutlineSide> sides, FaceOutline outline, Vec2 xy)
        {
            return EdgeFlow.Nearest(sides, xy, out double d) != null && d <= EdgeFlow.PickReach(outline);
        }

        /// <summary>The 3D point a pick stands for: the nearest side's midpoint
        /// on the model, else the first of that side's points nearest the pick
        /// that maps there.</summary>
        private static Vec3? PointOnSide(SurfaceMapper mapper, List<OutlineSide> sides, Vec2 pick)
        {
            OutlineSide side = EdgeFlow.Nearest(sides, pick, out _);
            if (side == null)
                return null;
            // The side's midpoint is tried first, then at most six of its points, nearest the pick
            // first.
            foreach (Vec2 at in new[] { side.Mid }.Concat(side.Points.OrderBy(q => (q - pick).Length).Take(6)))
            {
                Vec3? model = ModelPoint(mapper, at);
                if (model != null)
                    return model;
            }
            return null;
        }

        /// <summary>The 3D point a reading in the outline's coordinates stands on —
        /// the exact point, else a sample just inside the outline near it.</summary>
        internal static Vec3? ModelPoint(SurfaceMapper mapper, Vec2 c)
        {
            Vec3? p = mapper.Map(c);
            if (p != null)
                return p;
            // Rings of 0.02, 0.1 and 0.5 mm are searched at eight compass directions, keeping only
            // points inside the outline, since points on the boundary can fail to map.
            foreach (double r in new[] { 0.02, 0.1, 0.5 })
                for (int k = 0; k < 8; k++)
                {
                    double th = k * Math.PI / 4.0;
                    Vec2 near = c + new Vec2(Math.Cos(th), Math.Sin(th)) * r;
                    if (!mapper.Outline.Contains(near))
                        continue;
                    p = mapper.Map(near);
                    if (p != null)
                        return p;
                }
            return null;
        }
    }
}
