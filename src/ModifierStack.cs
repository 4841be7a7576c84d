/*
 * Folds an ordered list of modifiers into one number per point, and answers keep-out questions
 * about the same list. Apply and ApplyOnModel walk the list in order. Each turns every selected
 * modifier's masked weight into a value between its far and near values and hands it to Join,
 * which both share, so the face-plane and model paths combine alike. Masks are looked up by name
 * in the same list on every call, through Masked, MaskOf and MaskedOnModel. KeptOut,
 * KeptOutOnModel and KeepOutAt read keep-out modifiers apart from the value path, and Zones
 * collects the keep-outs that carry an exact zone.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Pure evaluation of a list of modifiers, with no face and no rebuild anywhere in it.
    ///
    /// The ordered modifier stack. A point's value runs through the modifiers in the order
    /// they sit in the list, and each one adjusts what the ones before it made:
    ///
    ///   Multiply — the value so far, scaled
    ///   Add      — adds to it
    ///   Min      — caps it
    ///   Max      — floors it
    ///   MaskOnly — does not change it; it only serves as the mask other modifiers name
    ///   A modifier that carries its own value (a literal x·y, a lofted curve) — the value it gives, faded by its mask
    ///
    /// Keep-out is not a value, so <see cref="KeptOut"/> reads the keep-out modifiers on their
    /// own, faded by their masks, rather than as a part of the stack.
    /// </summary>
    public static class ModifierStack
    {
        /// <summary>
        /// Starts from start and runs each enabled, selected, non-mask modifier over it in list
        /// order; a null list gives start back untouched, and select decides which modifiers take
        /// part in this pass.
        /// </summary>
        public static double Apply(IList<Modifier> all, Func<Modifier, bool> select, Vec2 p,
            FaceOutline outline, double start, bool percent)
        {
            double v = start;
            if (all == null) return v;
            foreach (Modifier m in all)
            {
                // MaskOnly modifiers are skipped here but can still be found as masks, because the
                // mask lookup scans the whole list, not just the modifiers that pass this test.
                if (!m.Enabled || m.Combine == ModifierCombine.MaskOnly || !select(m)) continue;
                double wgt = Masked(all, m, p, outline);
                // Linear blend from FarValue at weight 0 to NearValue at weight 1: far 0, near 10
                // and weight 0.3 give 3.
                double val = m.FarValue + (m.NearValue - m.FarValue) * wgt;
                double? raw = m.RawValue(p, outline);
                // A modifier with a raw value of its own drops the far-near blend: its weight
                // becomes only its mask's influence and the value is the raw value scaled by it,
                // e.g. raw 8 under a mask of 0.5 gives 4, or under Override moves the running
                // value halfway to 8.
                if (raw != null) { wgt = MaskOf(all, m, p, outline); val = raw.Value * wgt; }
                v = Join(v, m, val, wgt, raw, percent);
            }
            return v;
        }

        /// <summary>Fold one modifier's value into the running value — the one place the
        /// combine modes meet, so a number and a model modifier cannot drift apart.</summary>
        private static double Join(double acc, Modifier m, double val, double wgt, double? raw, bool percent)
        {
            switch (m.Combine)
            {
                // Multiply treats val as a percentage: a running 2.0 with val 50 gives 1.0.
                case ModifierCombine.Multiply: return acc * val / 100.0;
                case ModifierCombine.Add: return acc + val;
                case ModifierCombine.Min: return Math.Min(acc, val);
                case ModifierCombine.Max: return Math.Max(acc, val);
                // Override blends toward its target (the raw value, else NearValue) by the weight
                // rather than using val: running 10, near 4, weight 0.25 gives 10 + (4 − 10)·0.25
                // = 8.5.
                case ModifierCombine.Override: return acc + ((raw ?? m.NearValue) - acc) * wgt;
                // Any other mode falls back on the caller's percent flag: a percentage scale when
                // it is set, otherwise an addition.
                default: return percent ? acc * val / 100.0 : acc + val;
            }
        }

        /// <summary>The mask-only rule on a lasso — point for point what <see cref="Apply"/>
        /// does, three-dimensionally, to one stack of modifiers that act on it.</summary>
        public static double ApplyOnModel(IList<Modifier> all, Func<Modifier, bool> select,
            ModelPoint q, double start, bool percent)
        {
            double v = start;
            if (all == null) return v;
            foreach (Modifier m in all)
            {
                // Modifiers that do not act on the model are left out entirely rather than counted
                // at weight zero, so they neither scale nor cap the value.
                if (!m.Enabled || !m.ActsOnModel || m.Combine == ModifierCombine.MaskOnly || !select(m)) continue;
                double wgt = MaskedOnModel(all, m, q);
                // No raw value is read on the model path: Join gets null, so Override always
                // blends toward NearValue here.
                v = Join(v, m, m.FarValue + (m.NearValue - m.FarValue) * wgt, wgt, null, percent);
            }
            return v;
        }

        /// <summary>The keep-out rule on a lasso, three-dimensionally.</summary>
        public static bool KeptOutOnModel(IList<Modifier> all, Func<Modifier, bool> keepOut, ModelPoint q)
        {
            // Returns at the first keep-out that reaches the threshold, so list order changes only
            // how soon the answer comes, not the answer itself.
            if (all == null) return false;
            foreach (Modifier km in all)
            {
                if (!km.Enabled || !km.ActsOnModel || !keepOut(km)) continue;
                // A point counts as kept out from half the keep-out's masked weight on.
                if (MaskedOnModel(all, km, q) >= 0.5) return true;
            }
            return false;
        }

        /// <summary>Where a model point sits under a modifier, faded by its mask when the
        /// mask acts on the model too.</summary>
        public static double MaskedOnModel(IList<Modifier> all, Modifier m, ModelPoint q)
        {
            double w = m.InfluenceOnModel(q);
            if (string.IsNullOrWhiteSpace(m.MaskName)) return w;
            // The mask is the first other enabled modifier carrying that name; with duplicate
            // names the earlier one in the list wins, and a modifier can never mask itself.
            Modifier msk = all.FirstOrDefault(x => x != m && x.Enabled && x.Name == m.MaskName);
            // A missing mask, or one that does not act on the model, leaves the weight unfaded
            // rather than zeroing it.
            if (msk == null || !msk.ActsOnModel) return w;
            return w * msk.InfluenceOnModel(q);
        }

        /// <summary>What the keep-out modifiers refuse, as zones ready for the fall-back pass —
        /// the modifier's own exact zone where it carries one; modifiers without one are
        /// left out.</summary>
        public static List<KeepOutZone> Zones(IEnumerable<Modifier> all, Func<Modifier, bool> keepOut)
        {
            var zones = new List<KeepOutZone>();
            if (all == null) return zones;
            foreach (Modifier m in all)
            {
                if (!m.Enabled || !keepOut(m)) continue;
                // A modifier whose ExactZone is null adds nothing to the list, not even an empty
                // zone.
                KeepOutZone z = m.ExactZone;
                if (z == null) continue;
                // The modifier's name is written onto the zone object that ExactZone returned
                // before that object is collected.
                z.Name = m.Name;
                zones.Add(z);
            }
            return zones;
        }

        /// <summary>True where any modifier in the stack is a keep-out (on an enabled keep-out
        /// modifier that owns no exact zone and whose own weight here, faded by its mask, is
        /// at least half).</summary>
        public static bool KeptOut(IList<Modifier> all, Func<Modifier, bool> keepOut,
            Vec2 p, FaceOutline outline)
        {
            if (all == null) return false;
            foreach (Modifier m in all)
            {
                // Skipping modifiers with an exact zone splits the work with Zones: each enabled
                // keep-out is tested either as an exact zone there or point by point here, never
                // both.
                if (!m.Enabled || !keepOut(m) || m.ExactZone != null) continue;
                // A point counts as kept out from half the keep-out's masked weight on.
                if (Masked(all, m, p, outline) >= 0.5) return true;
            }
            return false;
        }

        /// <summary>How hard the keep-outs that act here refuse the write — the strongest
        /// masked weight of any of them.</summary>
        public static double KeepOutAt(IList<Modifier> all, Func<Modifier, bool> keepOut,
            Vec2 p, FaceOutline outline)
        {
            // Unlike KeptOut, this reads every enabled keep-out, with or without an exact zone,
            // and returns the largest masked weight rather than a yes or no. Weights of 0.2 and
            // 0.7 give 0.7, and the result is 0 when the list is null or empty.
            double k = 0.0;
            if (all == null) return k;
            foreach (Modifier m in all)
            {
                if (!m.Enabled || !keepOut(m)) continue;
                k = Math.Max(k, Masked(all, m, p, outline));
            }
            return k;
        }

        /// <summary>A keep-out template as a working keep-out modifier — a circle becomes a
        /// point attractor with no fade, a rectangle or polygon a region with no feather, all
        /// with the template's own name and switch.</summary>
        public static Modifier FromZone(KeepOutZone z)
        {
            Modifier m;
            // The type tests run in order; a zone of any other type yields null, so no modifier is
            // made for it.
            if (z is KeepOutCircle c)
                m = new PointAttractor { X = c.X, Y = c.Y, Core = c.Radius, Radius = 0 };
            else if (z is KeepOutRectangle r)
                m = new RectRegion { X1 = r.X1, Y1 = r.Y1, X2 = r.X2, Y2 = r.Y2, Feather = 0 };
            else if (z is KeepOutPolygon poly)
            {
                var pr = new PolygonRegion { Feather = 0 };
                // New CurvePoint objects are built from the vertex coordinates, so the region's
                // points are separate objects from the template's.
                pr.Points.AddRange(poly.Points.Select(q => new CurvePoint { X = q.X, Y = q.Y }));
                m = pr;
            }
            else return null;
            // Name and Enabled are copied from the template after the shape is built, replacing
            // whatever the modifier types start with.
            m.Name = z.Name;
            m.Enabled = z.Enabled;
            return m;
        }

        /// <summary>Every border modifier takes the same distance — dragging one of their reach
        /// hoops is dragging them all, which matters once there are several.</summary>
        public static void SetBorder(IEnumerable<Modifier> all, double borderMm)
        {
            if (all == null) return;
            // Only EdgeDistance modifiers change; every other modifier in the list is left
            // untouched.
            foreach (EdgeDistance ed in all.OfType<EdgeDistance>()) ed.Border = borderMm;
        }

        /// <summary>A modifier's full effect at a point: its own influence there multiplied by
        /// the influence of the point's mask modifier, while a mask is named (by any other
        /// modifier carrying that name).</summary>
        public static double Masked(IList<Modifier> all, Modifier m, Vec2 p, FaceOutline outline)
        {
            // Both factors are taken at the same point: a mask influence of 0.5 halves a modifier
            // influence of 0.8 to 0.4.
            return m.Influence(p, outline) * MaskOf(all, m, p, outline);
        }

        /// <summary>How much of a modifier's value goes through — the influence of the modifier
        /// whose name it carries in its mask field; 1.0 when no mask is named.</summary>
        private static double MaskOf(IList<Modifier> all, Modifier m, Vec2 p, FaceOutline outline)
        {
            // A blank name, or a name that no other enabled modifier carries, lets the full value
            // through. Unlike MaskedOnModel, there is no test of whether the mask acts on the
            // model.
            if (string.IsNullOrWhiteSpace(m.MaskName)) return 1.0;
            Modifier msk = all.FirstOrDefault(x => x != m && x.Enabled && x.Name == m.MaskName);
            return msk == null ? 1.0 : msk.Influence(p, outline);
        }

        /// <summary>The masks a modifier may name: none, or the name of any other modifier in
        /// the list (blank ones are unnameable, so never offered).</summary>
        public static IEnumerable<string> MaskNames(IEnumerable<Modifier> all, object self)
        {
            // The empty string comes first as the no-mask choice. self is compared by reference
            // and skipped, and Distinct folds modifiers that share a name into one entry.
            return new[] { "" }.Concat(
                (all ?? Enumerable.Empty<Modifier>())
                    .Where(x => x != self && !string.IsNullOrWhiteSpace(x.Name))
                    .Select(x => x.Name)
                    .Distinct());
        }

        /// <summary>One explanation per modifier that names a mask that is not in the list,
        /// said of its own name; null when every mask checks out</summary>
        public static string MissingMasks(IList<Modifier> all)
        {
            if (all == null) return null;
            // Here a mask counts as found when any other modifier carries its name, enabled or
            // not; only enabled modifiers are checked for a missing mask.
            var notes = all.Where(m => m.Enabled && !string.IsNullOrWhiteSpace(m.MaskName)
                                        && !all.Any(x => x != m && x.Name == m.MaskName))
                .Select(m => "'" + m.Name + "' is masked by '" + m.MaskName +
                             "', which is not in the list (no mask used)")
                .ToList();
            // Notes are joined with "; " into one message in list order, so two modifiers with
            // missing masks give two notes.
            return notes.Count == 0 ? null : string.Join("; ", notes);
        }
    }
}
