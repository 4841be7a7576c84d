using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    public sealed class DisplaceGrid
    {
        public int Face;
        public int NU, NV;
        // Displaced point positions. The grid is uniform in fractions of the
        // face's RAW domain.
        public double[,,] Points;
        public double SpacingMm, MaxHeightMm;
        public bool Capped;
        // Per node: the pull direction that acted on it (null where none did),
        // and the surface normal there. Only filled when a pull is in use.
        public Vec3?[,] Pull;
        public Vec3[,] Normal;
        public double KeptSum, FullSum;
        // Direction the relief leans off the surface (+1 with its normals, -1
        // against them), used when the pulled grid is checked.
        public int Side;
    }

    // The displacement computation: everything that turns Settings + Domain
    // into displaced surfaces.
    public static class Displacer
    {
        // Most samples one tile may take in a direction.
        public const int SamplesLimit = 350;

        // Upper bound on how many tiles a direction may be cut into.
        public const int MaxTilesPerDirection = 4;

        // Grid lines each tile borrows from its neighbours on each side, so the
        // fits agree across the tile's own edge.
        public static int TileOverlap = 8;

        // The face with its poles charted away, when a chart can be built;
        // otherwise the face as given.
        public static DisplaceFace PoleFree(DisplaceFace face)
        {
            // Faces that already carry a chart, and a null face or surface, come back unchanged,
            // so charting never runs twice on one face.
            if (face?.Nurbs == null || face.Chart != null) return face;
            var chart = PoleChart.Build(face.Nurbs, out _);
            if (chart == null) return face;
            // The chart may flip the surface orientation, so the sign is flipped with it to keep
            // relief on the same side in space.
            return new DisplaceFace()
            {
                Nurbs = chart.Carrier, Mesh = face.Mesh,
                Sign = chart.FlipsNormal ? -face.Sign : face.Sign, Chart = chart
            };
        }

        /// <summary>
        /// The sample cap always lies in 4 .. SamplesLimit; a MaxSamples of 0 or below still gives
        /// 4, and 1000 gives 350.
        /// </summary>
        public static int MaxOf(DisplaceSettings s)
            => Math.Max(4, Math.Min(SamplesLimit, s.MaxSamples));

        // How many grid lines the face picks up ALONG ITS LENGTH at
        // ~Resolution mm apart, capped at what one tile can hold in that direction.
        public static (int Nu, int Nv, bool Capped) GridSize(NurbsSurface ns, DisplaceSettings s)
        {
            // The last arc-table entry is taken as the face length in that direction, in metres;
            // 64 is the table resolution.
            ns.ArcTable(true, 64, out _, out var au);    // lengths in metres
            ns.ArcTable(false, 64, out _, out var av);
            // Resolution is held at 0.01 mm or more so Want never divides by zero or a negative.
            double res = Math.Max(0.01, s.Resolution);
            // Example: a 0.05 m side at 0.5 mm resolution wants ceil(50 / 0.5) + 1 = 101 lines.
            int Want(double lenM) => (int)Math.Ceiling(lenM * 1000.0 / res) + 1;
            int wantU = Want(au.Last()), wantV = Want(av.Last());
            int cap = MaxOf(s);
            bool capped = wantU > cap || wantV > cap;
            return (Math.Max(4, Math.Min(cap, wantU)),
                    Math.Max(4, Math.Min(cap, wantV)), capped);
        }

        // How many samples ALONG THE LENGTH the face wants at Resolution, not
        // clamped to a tile.
        public static (int nu, int nv) GridWant(NurbsSurface ns, DisplaceSettings s)
        {
            ns.ArcTable(true, 64, out _, out var au);
            ns.ArcTable(false, 64, out _, out var av);
            double res = Math.Max(0.01, s.Resolution);
            // The count is clamped to 10,000,000 before the int cast so a tiny resolution on a
            // long face cannot overflow.
            int Want(double lenM) => (int)Math.Min(10_000_000.0, Math.Ceiling(lenM * 1000.0 / res) + 1);
            return (Want(au.Last()), Want(av.Last()));
        }

        // The tile grid over the face: each direction is split evenly into
        // ceil(want / tile) parts, at least minU/minV and at most maxParts, and
        // `capped` reports whether that cut down what the face wanted. Tile
        // bounds are fractions of the raw domain, 0 .. 1.
        public static List<GridTile> Tiles(int nuWant, int nvWant, int max, int minU, int minV, int maxParts, out bool capped)
        {
            // Each tile spans max - 1 intervals, so the part count is ceil((want - 1) / (max -
            // 1)), held between min and maxParts. Example: want 1000 with max 350 gives ceil(999 /
            // 349) = 3 parts.
            int Parts(int want, int min) => Math.Max(min, Math.Min(Math.Max(min, maxParts), (int)Math.Ceiling((double)(want - 1) / (max - 1))));
            // Example: want 1000 over 3 parts gives ceil(999 / 3) + 1 = 334 samples per tile.
            int Each(int want, int k) => Math.Max(4, Math.Min(max, (int)Math.Ceiling((double)(want - 1) / k) + 1));
            // max is clamped only after the local functions are defined; they read the clamped
            // value when called.
            max = Math.Max(4, max);
            int nu = Parts(nuWant, minU), nv = Parts(nvWant, minV);
            // What each tile carries in each direction before the overlap is
            // added: one part less times one sample less (the shared edge) plus
            // the endpoint.
            int tu = Each(nuWant, nu), tv = Each(nvWant, nv);
            // Neighbouring tiles share their edge line, so k tiles of t samples reach (t - 1) * k
            // + 1 lines; fewer than wanted means the tile limit cut the grid.
            capped = (tu - 1) * nu + 1 < nuWant || (tv - 1) * nv + 1 < nvWant;
            var list = new List<GridTile>();
            for (int j = 0; j < nu; j++)
                for (int i = 0; i < nv; i++)
                    list.Add(new GridTile()
                    {
                        U0 = (double)j / nu, U1 = (double)(j + 1) / nu,
                        V0 = (double)i / nv, V1 = (double)(i + 1) / nv,
                        NU = tu, NV = tv
                    });
            return list;
        }

        // Whether a tile next to a closed, smooth seam borrows its overlap from
        // across the seam.
        public static bool WrapClosedSeam = true;

        // A closed direction only counts as smooth across its seam when the
        // normals on both sides agree within 1° and the derivative lengths
        // across it within 0.8 .. 1.25, measured at 5 stations along the seam.
        public static bool SmoothAcrossSeam(NurbsSurface ns, bool alongU)
        {
            // Five stations, at fractions 0, 0.25, 0.5, 0.75 and 1 along the seam.
            const int n = 4;
            for (int k = 0; k <= n; k++)
            {
                double f = k / (double)n;
                double u0, v0, u1, v1;
                if (alongU)
                {
                    u0 = ns.UMin; u1 = ns.UMax;
                    v0 = v1 = ns.VMin + (ns.VMax - ns.VMin) * f;
                }
                else
                {
                    v0 = ns.VMin; v1 = ns.VMax;
                    u0 = u1 = ns.UMin + (ns.UMax - ns.UMin) * f;
                }
                ns.Derivatives(u0, v0, out var pu0, out var pv0);
                ns.Derivatives(u1, v1, out var pu1, out var pv1);
                Vec3 nrm0 = pu0.Cross(pv0), nrm1 = pu1.Cross(pv1);
                // A vanishing normal on either side, as at a pole, counts as not smooth.
                if (nrm0.Length < 1e-12 || nrm1.Length < 1e-12) return false;
                if (nrm0.Normalized().Dot(nrm1.Normalized()) < Math.Cos(1.0 * Math.PI / 180.0)) return false;
                double d0 = (alongU ? pu0 : pv0).Length, d1 = (alongU ? pu1 : pv1).Length;
                // A length ratio outside 0.8 .. 1.25 means the parametrisation speeds up across
                // the seam, so borrowed lines would not line up with the tile's own spacing.
                if (d0 < 1e-12 || d1 < 1e-12 || d0 / d1 < 0.8 || d0 / d1 > 1.25) return false;
            }
            return true;
        }

        // One tile: its part of the raw domain (fractions) and its sample counts.
        public struct GridTile { public double U0, U1, V0, V1; public int NU, NV; }

        // Local fit, knots and the section they cover out of one tile's grid.
        // The tile covers its own part of the raw domain plus up to TileOverlap
        // grid lines of each neighbour (wrapped across a closed, smooth seam).
        public static double[,,] FitTile(int index, DisplaceFace face, DisplaceDomain domain, DisplaceSettings s,
            HeightField field, GridTile t, out double[] knotsU, out double[] knotsV, out DisplaceGrid grid,
            DisplacePull pull = null)
        {
            // Overlap never exceeds TileOverlap or the whole steps of room left in the domain; the
            // 1e-9 stops rounding from losing a step that fits exactly.
            int Extra(double room, double step) =>
                Math.Max(0, Math.Min(TileOverlap, (int)Math.Floor(room / step + 1e-9)));
            double stepU = (t.U1 - t.U0) / (t.NU - 1), stepV = (t.V1 - t.V0) / (t.NV - 1);
            bool ringU = WrapClosedSeam && t.U1 - t.U0 < 1 && DisplaceDomain.ClosesU(face.Nurbs)
                && SmoothAcrossSeam(face.Nurbs, true);
            // Only one direction is wrapped; when U wraps, V keeps clamped overlap.
            bool ringV = WrapClosedSeam && t.V1 - t.V0 < 1 && !ringU && DisplaceDomain.ClosesV(face.Nurbs)
                && SmoothAcrossSeam(face.Nurbs, false);
            // Across a wrapped seam both sides may borrow up to the whole rest of the ring;
            // otherwise a side on the domain boundary borrows nothing.
            int el = ringU ? Extra(1 - (t.U1 - t.U0), stepU) : t.U0 > 0 ? Extra(t.U0, stepU) : 0;   // left / lower
            int er = ringU ? Extra(1 - (t.U1 - t.U0), stepU) : t.U1 < 1 ? Extra(1 - t.U1, stepU) : 0; // right / upper
            int ed = ringV ? Extra(1 - (t.V1 - t.V0), stepV) : t.V0 > 0 ? Extra(t.V0, stepV) : 0;
            int eu = ringV ? Extra(1 - (t.V1 - t.V0), stepV) : t.V1 < 1 ? Extra(1 - t.V1, stepV) : 0;
            // Example: a 334-sample tile borrowing 8 lines on both sides is fitted over 350
            // samples.
            int w = t.NU + el + er, h = t.NV + ed + eu;
            // Sample and fit the extended grid, then cut the fit back to the
            // tile's own range. The returned grid keeps the extended points.
            var ext = Grid(index, face, domain, s, field, w, h,
                t.U0 - el * stepU, t.U1 + er * stepU, t.V0 - ed * stepV, t.V1 + eu * stepV, pull);
            grid = new DisplaceGrid()
            {
                Face = index, NU = t.NU, NV = t.NV,
                SpacingMm = ext.SpacingMm, MaxHeightMm = ext.MaxHeightMm,
                Points = ext.Points, Pull = ext.Pull, Normal = ext.Normal,
                KeptSum = ext.KeptSum, FullSum = ext.FullSum, Side = ext.Side,
            };
            // The fit runs over the extended grid so the tile's own edges sit inside the fit and
            // match the neighbour's fit there.
            var full = BsplineFit.Interpolate(ext.Points);
            knotsU = BsplineFit.Knots(w, 3);
            knotsV = BsplineFit.Knots(h, 3);
            // Without overlap the fit already covers just the tile, so no cut is needed.
            if (el + er + ed + eu == 0) return full;
            // Cut bounds are the tile's first and last own line as fractions of the extended
            // parameter range, e.g. el = 8, NU = 334, w = 350 gives 8/349 .. 341/349.
            BsplineCut.Cut(full, knotsU, knotsV, 3,
                (double)el / (w - 1), (double)(el + t.NU - 1) / (w - 1),
                (double)ed / (h - 1), (double)(ed + t.NV - 1) / (h - 1),
                out var thin, out knotsU, out knotsV);
            return thin;
        }

        // -- one-shot helpers used by the dialog (single tile) --
        public static HeightField Field(DisplaceSettings s, double spacingMm)
        {
            if (s.ImagePng == null) throw new InvalidOperationException("No image loaded.");
            // The unblurred load is used only to read the image's pixel width.
            double full = HeightField.FromPng(s.ImagePng, 0, false).Width;
            // With no blur set, the blur is one grid spacing, converted from mm to pixels by
            // pixels per mm of image width.
            double blurMm = s.Blur > 0 ? s.Blur : spacingMm;
            return HeightField.FromPng(s.ImagePng, blurMm * (full / s.ImageWidth), s.Tile);
        }

        // `outline`: normalised outline of the face being displaced, for the
        // modifiers. Callers that know which face they are displacing pass it.
        public static double Height(Vec2 m, DisplaceSettings s, HeightField field, FaceOutline outline = null)
        {
            double z = 0;
            // The push and twist modifiers bend where the image is read, as the canvas draws it.
            var position = PositionFor(s, outline);
            var d = position != null ? position.ToDesign(m) : m;
            // Shift first, THEN rotate about the shifted origin.
            var shifted = new Vec2(d.X - s.OffsetX, d.Y - s.OffsetY);
            // Swapping the order would rotate the offset too, moving the image along a rotated
            // axis.
            var r = shifted.Rotated(-s.Rotation * Math.PI / 180.0);
            // The image width may be fitted around a closed outline
            // (ImageWidth); its height follows from the picture's aspect.
            string ringNote;
            double width = ImageWidth(s, outline, out ringNote);
            double heightMm = width * field.Height / field.Width;
            // Image v runs downward, hence 0.5 - Y; mapped position 0,0 samples the image centre.
            double w = field.Sample(r.X / width + 0.5, 0.5 - r.Y / heightMm, s.Tile);
            // A NaN sample leaves the image height at 0, but modifiers may still add height.
            if (!double.IsNaN(w))
            {
                if (s.Invert) w = 1.0 - w;
                // ZeroLevel is a percent of grey that stays on the surface; e.g. ZeroLevel 50 maps
                // mid-grey to 0 and black to -Amplitude / 2.
                z = s.Amplitude * (w - s.ZeroLevel / 100.0);
            }
            if (s.Modifiers == null || s.Modifiers.Count == 0) return z;
            // The border is set on the shared modifiers on every call, so it always tracks the
            // current EdgeFade.
            ModifierStack.SetBorder(s.Modifiers, s.EdgeFade);
            // Amplitude modifiers give a scale factor (percent, 100 when none
            // apply); height modifiers add on top.
            double scale = ModifierStack.Apply(s.Modifiers, x => x.Effect == DisplaceTarget.Amplitude,
                m, outline, 100.0, true) / 100.0;
            double steps = ModifierStack.Apply(s.Modifiers, x => x.Effect == DisplaceTarget.Height,
                m, outline, 0, false);
            return z * scale + steps;
        }

        // What the relief image is laid over, in mm. On a closed outline with
        // tiling on, the width is rounded so a whole number of copies runs
        // around the outline, which only works seamlessly at 0 or 180°
        // rotation. The note says which way it went; null when the image width
        // is used as set.
        public static double ImageWidth(DisplaceSettings s, FaceOutline outline, out string note)
        {
            note = null;
            double period = outline?.Period ?? 0;
            double raw = s.ImageWidth;
            if (period <= 0 || !s.Tile || raw <= 0) return raw;   // open outline, or no tiling
            // The angle is folded into 0 .. 180 even for negative rotations, e.g. -180 becomes 0.
            double ang = ((s.Rotation % 180.0) + 180.0) % 180.0;
            if (ang > 1e-6 && ang < 180.0 - 1e-6) { note = "not seamless around: set Rotation to 0 (or 180)°"; return raw; }
            // Example: a 100 mm period with a 30 mm image gives 3 copies of 33.333 mm.
            int copies = Math.Max(1, (int)Math.Round(period / raw));
            note = $"fitted around: {copies} × {period / copies:0.###} mm";
            return period / copies;
        }

        // The field the push and twist modifiers bend the image's space with, or null when none
        // acts or there is no outline.
        public static PositionField PositionFor(DisplaceSettings s, FaceOutline outline)
            => outline == null || outline.IsEmpty ? null
             : PositionField.Build(s.Modifiers, PositionField.ForDisplace, outline, outline.Min, outline.Max);

        public static DisplaceGrid Grid(int index, DisplaceFace face, DisplaceDomain domain,
            DisplaceSettings s, HeightField field, int nu, int nv)
            => Grid(index, face, domain, s, field, nu, nv, 0, 1, 0, 1, null, null);

        // One displaced grid: a rectangle of the face's raw domain, divided into
        // nu x nv evenly spaced samples. The fractions place the rectangle in
        // the face's raw domain; outside 0..1 they wrap round.
        public static DisplaceGrid Grid(int index, DisplaceFace face, DisplaceDomain domain,
            DisplaceSettings s, HeightField field, int nu, int nv, double fu0, double fu1, double fv0, double fv1,
            DisplacePull pull = null, bool[,] onFace = null)
        {
            var ns = face.Nurbs;
            double umin = ns.UMin + (ns.UMax - ns.UMin) * fu0, du = (ns.UMax - ns.UMin) * (fu1 - fu0);
            double vmin = ns.VMin + (ns.VMax - ns.VMin) * fv0, dv = (ns.VMax - ns.VMin) * (fv1 - fv0);
            ns.ArcTable(true, 64, out _, out var au);
            ns.ArcTable(false, 64, out _, out var av);
            // The larger of the two directions' spacings is used, so fade reach and default blur
            // follow the coarser direction.
            double spacing = Math.Max(au.Last() * (fu1 - fu0) * 1000.0 / (nu - 1),
                                      av.Last() * (fv1 - fv0) * 1000.0 / (nv - 1));
            // The edge fade starts `reach` (1.5 samples) in and runs over
            // EdgeFade; distances are looked up no further than `limit`.
            double reach = 1.5 * spacing, fade = Math.Max(1e-6, s.EdgeFade), limit = reach + fade;
            // Mapped points that come from another face get no relief in this mode.
            bool banded = s.Output == DisplaceOutput.ReplaceFaces;
            bool wrapU = fu0 < -1e-9 || fu1 > 1 + 1e-9, wrapV = fv0 < -1e-9 || fv1 > 1 + 1e-9;
            var P = new double[nu, nv, 3];
            double maxDz = 0;
            double keptSum = 0, fullSum = 0;
            var pulls = pull != null ? new Vec3?[nu, nv] : null;
            var normals = pull != null ? new Vec3[nu, nv] : null;
            for (int j = 0; j < nu; j++)
                for (int i = 0; i < nv; i++)
                {
                    double u = umin + du * j / (nu - 1), v = vmin + dv * i / (nv - 1);
                    // Only one period is added or removed, so the fractions must stay within one
                    // domain width outside 0 .. 1, as the overlap in FitTile keeps them.
                    if (wrapU) { if (u < ns.UMin) u += ns.UMax - ns.UMin; else if (u > ns.UMax) u -= ns.UMax - ns.UMin; }
                    if (wrapV) { if (v < ns.VMin) v += ns.VMax - ns.VMin; else if (v > ns.VMax) v -= ns.VMax - ns.VMin; }
                    var p = ns.Point(u, v);
                    var m = domain.Map(index, u, v, p, out bool fromThisFace);
                    if (onFace != null) onFace[j, i] = fromThisFace;
                    // When replacing faces, only points this face maps itself
                    // get relief; otherwise every point does.
                    double dz = 0;
                    if (fromThisFace || !banded)
                    {
                        dz = Height(m, s, field, domain.Outline);
                        // Fade the relief out towards the edge.
                        if (dz != 0) dz *= Falloff.Apply(s.FadeCurve, (domain.FadeDistance(index, m, s, limit) - reach) / fade);
                    }
                    // face.Sign orients the normal so positive heights raise the relief outward
                    // from the face as used.
                    var n = ns.Normal(u, v) * face.Sign;
                    Vec3 dir = n;
                    if (pull != null)
                    {
                        normals[j, i] = n;
                        double unpulled = dz;
                        if (dz != 0)
                        {
                            // The pull scales the height and may bend the
                            // direction it leaves the surface along.
                            dz *= pull.Factor(p, n, m, out dir, out int label);
                            if (dz != 0 && label >= 0) pulls[j, i] = pull.Rule.Pull(label);
                        }
                        // KeptSum counts only the height that still acts along the normal after
                        // the pull bends the direction.
                        fullSum += Math.Abs(unpulled); keptSum += Math.Abs(dz * dir.Dot(n));
                    }
                    maxDz = Math.Max(maxDz, Math.Abs(dz));
                    // Heights are in mm and the model in metres, hence the division by 1000.
                    var q = dz == 0 ? p : p + dir * (dz / 1000.0);
                    P[j, i, 0] = q.X; P[j, i, 1] = q.Y; P[j, i, 2] = q.Z;
                }
            return new DisplaceGrid() { Face = index, NU = nu, NV = nv, Points = P,
                SpacingMm = spacing, MaxHeightMm = maxDz,
                Pull = pulls, Normal = normals, KeptSum = keptSum, FullSum = fullSum,
                Side = Math.Sign(face.Sign * du * dv) };
        }

        // Largest distance, in mm, between the fitted surface and the source
        // surface, at points sampled along the face's boundary loops.
        public static double EdgeDeviationMm(DisplaceFace face, double[,,] controlPoints)
        {
            var src = face.Nurbs;
            var displaced = NurbsSurface.FromGrid(controlPoints);
            var loops = MeshFlattener.BoundaryLoops(new List<double[]> { face.Mesh }, null);
            var pts = loops.SelectMany(l => l).ToList();
            // At most about 400 boundary points are checked; e.g. 1000 points gives step 2, so 500
            // are checked.
            int step = Math.Max(1, pts.Count / 400) ;
            double maxDev = 0;
            var sample = Enumerable.Range(0, (pts.Count + step - 1) / step).Select(i => pts[i * step]).ToList();
            var uvs = src.ProjectRun(sample);
            for (int k = 0; k < sample.Count; k++)
            {
                double u = uvs[k].Item1, v = uvs[k].Item2;
                // The displaced surface is evaluated on 0 .. 1, so the source parameters are
                // normalised first.
                double cu = (u - src.UMin) / (src.UMax - src.UMin), cv = (v - src.VMin) / (src.VMax - src.VMin);
                maxDev = Math.Max(maxDev, (displaced.PointAt01(cu, cv) - src.Point(u, v)).Length * 1000.0);
            }
            return maxDev;
        }
    }
}
