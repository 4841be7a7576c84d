using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Attribute = SolidWorks.Interop.sldworks.Attribute;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Reads and writes Blend sketches (MANUAL.md §7.4). The user's sketch is its own input and its own
    /// output, and it carries Fix/Construction/Delete Before. Persisting the settings as a feature attribute
    /// keeps the blends editable on any machine.
    /// </summary>
    public static class BlendSketch
    {
        private const double M = 0.001;  // the API works in metres

        public enum OutputState { Intact, Missing, Changed }

        /// <summary>The reference a definition holds for one of its segments.</summary>
        public static BlendRef Ref(SketchSegment seg)
        {
            // A null ID is read as two zeros, and a one-element ID gets a zero second half, so
            // every segment still yields a key.
            int[] id = seg.GetID() as int[] ?? new int[2];
            return new BlendRef { Type = seg.GetType(), Id0 = id[0], Id1 = id.Length > 1 ? id[1] : 0 };
        }

        public static bool Same(BlendRef a, BlendRef b) => a.Type == b.Type && a.Id0 == b.Id0 && a.Id1 == b.Id1;

        /// <summary>The sketch's segments that the definition refers to, in definition order. References
        /// that are no longer in the sketch are skipped.</summary>
        public static List<SketchSegment> Find(Sketch sketch, IEnumerable<BlendRef> refs)
            => Find(Index(sketch), refs);

        public static Dictionary<(int, int, int), SketchSegment> Index(Sketch sketch)
        {
            Dictionary<(int, int, int), SketchSegment> index = new Dictionary<(int, int, int), SketchSegment>();
            foreach (SketchSegment seg in (sketch.GetSketchSegments() as object[] ?? new object[0]).Cast<SketchSegment>())
            {
                BlendRef r = Ref(seg);
                // Segments with the same type and ID overwrite each other, so the last one
                // returned by the sketch wins.
                index[(r.Type, r.Id0, r.Id1)] = seg;
            }
            return index;
        }

        /// <summary>Looks the references up by segment type and ISketchSegment::GetID; references that are
        /// not in the index are skipped.</summary>
        public static List<SketchSegment> Find(
            Dictionary<(int, int, int), SketchSegment> index, IEnumerable<BlendRef> refs)
        {
            return refs.Select(r => index.TryGetValue((r.Type, r.Id0, r.Id1), out SketchSegment s) ? s : null)
                .Where(s => s != null).ToList();
        }

        /// <summary>The output's state (MANUAL.md §7.4.4): Intact, Missing, or Changed. Changed is deliberately
        /// not a refusal: moving/editing the blend is legitimate, but Update may replace its direct children and
        /// that consequence must be named. Legacy definitions without a hash are Intact if present.</summary>
        public static OutputState Outputs(Dictionary<(int, int, int), SketchSegment> index, BlendDefinition def)
        {
            List<SketchSegment> now = Find(index, def.Output);
            // A count below the stored list means some output reference no longer resolves,
            // because Find drops those silently.
            if (now.Count != def.Output.Count) return OutputState.Missing;
            // A definition with no stored hash skips the comparison, so only a missing segment can
            // make it anything but Intact.
            if (def.OutputHash != null && OutputHash(now) != def.OutputHash) return OutputState.Changed;
            return OutputState.Intact;
        }

        /// <summary>A stable hash of an output's geometry (type, construction flag, endpoints, centre, radius,
        /// spline points or sampled points). Coordinates are rounded, so that replaying identical geometry
        /// always hashes the same, and rewriting unchanged blends produces unchanged hashes.</summary>
        public static string OutputHash(IEnumerable<SketchSegment> segments)
        {
            StringBuilder sb = new StringBuilder();
            void P(object o)
            {
                if (!(o is SketchPoint pt)) { sb.Append("? "); return; }
                double[] c = { pt.X, pt.Y };
                foreach (double d0 in c)
                {
                    // Coordinates are converted to millimetres and rounded to four places, and -0
                    // is folded into 0 so that a sign flip on zero never changes the hash.
                    double d = Math.Round(d0 * 1000.0, 4);
                    sb.Append((d == 0 ? 0 : d).ToString("F4", CultureInfo.InvariantCulture)).Append(' ');
                }
            }
            foreach (SketchSegment seg in segments)
            {
                int t = seg.GetType();
                sb.Append(t).Append(seg.ConstructionGeometry ? 'c' : 'n').Append(':');
                switch ((swSketchSegments_e)t)
                {
                    case swSketchSegments_e.swSketchLINE:
                        SketchLine ln = (SketchLine)seg;
                        P(ln.GetStartPoint2()); P(ln.GetEndPoint2());
                        break;
                    case swSketchSegments_e.swSketchARC:
                        SketchArc ar = (SketchArc)seg;
                        P(ar.GetCenterPoint2()); P(ar.GetStartPoint2()); P(ar.GetEndPoint2());
                        sb.Append(Math.Round(ar.GetRadius() * 1000, 4).ToString("F4", CultureInfo.InvariantCulture));
                        break;
                    case swSketchSegments_e.swSketchSPLINE:
                        foreach (object o in ((SketchSpline)seg).GetPoints2() as object[] ?? new object[0]) P(o);
                        break;
                    default:
                        // Any other segment: hash its sampled points.
                        bool closed;
                        foreach (Vec2 q in SketchShape.Points(seg, out closed) ?? new List<Vec2>())
                            sb.Append(q.X.ToString("F4", CultureInfo.InvariantCulture)).Append(',')
                              .Append(q.Y.ToString("F4", CultureInfo.InvariantCulture)).Append(' ');
                        break;
                }
                sb.Append(';');
            }
            using (System.Security.Cryptography.SHA1 hash = System.Security.Cryptography.SHA1.Create())
                return Convert.ToBase64String(hash.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString())));
        }

        /// <summary>Reads one segment of a definition into the input model. Returns null for segments that
        /// yield fewer than two points.</summary>
        public static BlendSegment Read(SketchSegment seg)
        {
            List<Vec2> pts = SketchShape.Points(seg, out bool closed);
            if (pts == null || pts.Count < 2) return null;
            BlendRef r = Ref(seg);
            BlendSegment s = new BlendSegment { Kind = BlendKind.Curve, Points = pts.ToArray(),
                Source = (r.Type, r.Id0, r.Id1) };
            switch ((swSketchSegments_e)seg.GetType())
            {
                case swSketchSegments_e.swSketchLINE:
                    s.Kind = BlendKind.Line;
                    break;
                case swSketchSegments_e.swSketchARC:
                    SketchArc arc = (SketchArc)seg;
                    SketchPoint c = (SketchPoint)arc.GetCenterPoint2();
                    s.Center = new Vec2(c.X * 1000, c.Y * 1000);
                    s.Radius = arc.GetRadius() * 1000;
                    s.Kind = arc.IsCircle() != 0 ? BlendKind.Circle : BlendKind.Arc;
                    break;
                default:
                    // A closed loop keeps its traced direction; an open spline's Fit runs from its traced start.
                    s.ClosedCurve = closed;

                    // A spline keeps its control points as the fit as well, so any blend that covers the
                    // whole of it re-creates it exactly rather than re-approximating it (§10.3).
                    if (seg is SketchSpline spl && spl.GetPoints2() is object[] raw)
                    {
                        List<Vec2> ctl = raw.OfType<SketchPoint>()
                            .Select(p => new Vec2(p.X * 1000, p.Y * 1000)).ToList();
                        // A closed spline reports its first point again at the end; the duplicate
                        // is removed so the fit does not double it.
                        if (closed && ctl.Count > 2 && (ctl[0] - ctl[ctl.Count - 1]).Length < 1e-6)
                            ctl.RemoveAt(ctl.Count - 1);
                        // The control points are reversed when their last point is nearer the
                        // traced start than their first, so the fit runs in traced order.
                        if (ctl.Count >= 2 && !closed && (ctl[0] - pts[0]).Length > (ctl[ctl.Count - 1] - pts[0]).Length)
                            ctl.Reverse();   // an open curve's fit must run from its traced start
                        if (ctl.Count >= 2) s.Fit = ctl.ToArray();
                    }
                    break;
            }
            return s;
        }

        public static List<BlendChain> Chains(IEnumerable<SketchSegment> segments)
            => BlendChain.Join(segments.Select(Read).Where(s => s != null).ToList(), 1e-4);

        /// <summary>
        /// Draws the resolved blends into a file sketch, in the model's coordinates (§7.4.1). Nothing of what
        /// was read is modified: these are new segments. Returns the references of what was written.
        /// </summary>
        public static List<BlendRef> Write(ModelDoc2 doc, List<List<BlendEntity>> steps, BlendSettings s, out string outputHash)
        {
            SketchManager sm = doc.SketchManager;
            // The manager's flags are saved and restored in finally so that an exception while
            // creating segments never leaves them changed for the user.
            bool auto = sm.AutoSolve, display = sm.DisplayWhenAdded, add = sm.AddToDB;
            var created = new List<SketchSegment>();
            try
            {
                // Turning off solving and display while adding avoids a solve and redraw after
                // every segment.
                sm.AutoSolve = false;
                sm.DisplayWhenAdded = false;
                sm.AddToDB = true;   // the segments belong to the sketch, not to a temporary one
                foreach (List<BlendEntity> step in steps)
                    foreach (BlendEntity e in step)
                    {
                        SketchSegment created1 = Create(sm, e);
                        // A null from Create is skipped, so the returned references and hash cover
                        // only segments that were actually made.
                        if (created1 is SketchSegment seg)
                        {
                            if (s.Construction) seg.ConstructionGeometry = true;
                            created.Add(seg);
                        }
                    }
            }
            finally
            {
                sm.AutoSolve = auto; sm.DisplayWhenAdded = display; sm.AddToDB = add;
            }
            // Fix is a constraint, applied once the segments exist.
            if (s.Fix && created.Count > 0)
            {
                // The selection is cleared first so that only the new segments receive the fixed
                // constraint.
                doc.ClearSelection2(true);
                foreach (SketchSegment seg in created) seg.Select4(true, null);
                doc.SketchAddConstraints("sgFIXED");
                doc.ClearSelection2(true);
            }
            // The hash is taken after Fix and Construction are applied, matching what Outputs will
            // see on the next read.
            outputHash = OutputHash(created);
            return created.Select(Ref).ToList();
        }

        /// <summary>One blend, drawn in the sketch's own plane at file scale.</summary>
        private static SketchSegment Create(SketchManager sm, BlendEntity e)
        {
            switch (e.Kind)
            {
                case BlendKind.Line:
                    return sm.CreateLine(e.Points[0].X * M, e.Points[0].Y * M, 0,
                        e.Points[1].X * M, e.Points[1].Y * M, 0);
                case BlendKind.Arc:
                    return sm.CreateArc(e.Center.X * M, e.Center.Y * M, 0,
                        e.Points[0].X * M, e.Points[0].Y * M, 0,
                        e.Points[1].X * M, e.Points[1].Y * M, 0,
                        (short)(e.Ccw ? 1 : -1));
                case BlendKind.Circle:
                    return sm.CreateCircleByRadius(e.Center.X * M, e.Center.Y * M, 0, e.Radius * M);
                default:
                    // A closed curve repeats its first point so that the spline closes.
                    IEnumerable<Vec2> pts = e.Closed
                        ? e.Points.Concat(new[] { e.Points[0] }) : (IEnumerable<Vec2>)e.Points;
                    return sm.CreateSpline2(pts.SelectMany(p => new[] { p.X * M, p.Y * M, 0.0 }).ToArray(), false);
            }
        }

        /// <summary>Deletes these segments from the sketch (Delete Before, MANUAL.md §7.4.3 / §7.4.6).</summary>
        public static void Delete(ModelDoc2 doc, Sketch sketch, IEnumerable<BlendRef> refs)
        {
            List<SketchSegment> segs = Find(sketch, refs);
            if (segs.Count == 0) return;
            doc.ClearSelection2(true);
            foreach (SketchSegment seg in segs) seg.Select4(true, null);
            ((IModelDocExtension)doc.Extension).DeleteSelection2(0);
            doc.ClearSelection2(true);
        }

        // --------------------------------------------------------------- feature storage ---------------------

        private const string AttributeName = "AdvancedSurfaceTools_Blends";
        private const string Parameter = "xml";
        private static AttributeDef _def;

        private static AttributeDef Definition(SldWorks app)
        {
            // The attribute definition is registered once per process and then reused.
            if (_def != null) return _def;
            AttributeDef d = (AttributeDef)app.DefineAttribute(AttributeName);
            d.AddParameter(Parameter, (int)swParamType_e.swParamTypeString, 0, 0);
            d.Register();
            return _def = d;
        }

        /// <summary>The attribute that holds these blends: an attribute feature whose name starts with the
        /// attribute's name and whose entity is the sketch's feature.</summary>
        private static Attribute FindAttribute(SldWorks app, ModelDoc2 doc, Feature sketch)
        {
            foreach (Feature f in AllFeatures(doc))
            {
                if (f.GetTypeName2() != "Attribute") continue;
                if (!(f.GetSpecificFeature2() is Attribute a) || !a.GetName().StartsWith(AttributeName)) continue;
                // Matching is by the sketch feature's name, so renaming the sketch would leave its
                // attribute unmatched.
                if (a.GetEntity() is Feature e && e.Name == sketch.Name) return a;
            }
            return null;
        }

        /// <summary>Flat traversal of the model's features, each followed by its sub-features.</summary>
        private static IEnumerable<Feature> AllFeatures(ModelDoc2 doc)
        {
            for (Feature f = (Feature)doc.FirstFeature(); f != null; f = (Feature)f.GetNextFeature())
            {
                yield return f;
                for (Feature sub = (Feature)f.GetFirstSubFeature(); sub != null; sub = (Feature)sub.GetNextSubFeature())
                    yield return sub;
            }
        }

        public static BlendStore Load(SldWorks app, ModelDoc2 doc, Feature sketch)
        {
            if (!(FindAttribute(app, doc, sketch) is Attribute a)) return new BlendStore();
            return !( a.GetParameter(Parameter) is global::SolidWorks.Interop.sldworks.Parameter p) ? new BlendStore() : BlendStore.FromXml(p.GetStringValue());
        }

        public static bool Save(SldWorks app, ModelDoc2 doc, Feature sketch, BlendStore store, out string why)
        {
            why = null;
            Attribute a = FindAttribute(app, doc, sketch);
            if (a == null)
            {
                // The instance name gets a random eight-character suffix so that attributes for
                // several sketches in one model do not collide.
                a = Definition(app).CreateInstance5(doc, sketch, AttributeName + "_" + Guid.NewGuid().ToString("N").Substring(0, 8),
                    0, (int)swInConfigurationOpts_e.swAllConfigurations);
                if (a == null) { why = "SOLIDWORKS did not create the attribute that keeps the blend editable"; return false; }
            }
            if (!( a.GetParameter(Parameter) is global::SolidWorks.Interop.sldworks.Parameter p) || !p.SetStringValue2(store.ToXml(), (int)swInConfigurationOpts_e.swAllConfigurations, "")) { why = "SOLIDWORKS did not store the blend's settings"; return false; }
            return true;
        }

        // ----------------------------------------------------------------- preview (temporary bodies) --------

        /// <summary>Where a sketch point (in millimetres) lies in the model, through the inverse of the
        /// sketch's ModelToSketch transform.</summary>
        internal static Func<Vec2, Vec3> ToModel(Sketch sketch)
        {
            // ArrayData holds a 3x3 rotation in elements 0-8, the translation in 9-11 and the
            // scale in 12; a scale of zero is treated as 1 so the mapping never collapses every
            // point to the origin.
            double[] m = (double[])((MathTransform)((MathTransform)sketch.ModelToSketchTransform).Inverse()).ArrayData;
            double sc = m[12] == 0 ? 1 : m[12];
            return p =>
            {
                double x = p.X * M, y = p.Y * M;
                // Sketch x and y go through the first two rotation rows only, because a sketch
                // point always has z = 0; the translation is added after scaling.
                return new Vec3(sc * (x * m[0] + y * m[3]) + m[9],
                                sc * (x * m[1] + y * m[4]) + m[10],
                                sc * (x * m[2] + y * m[5]) + m[11]);
            };
        }

        /// <summary>
        /// The temporary preview (§5.4): each run of connected blends is shown as a thin strip of surface
        /// of the given width and colour.
        /// </summary>
        public sealed class Preview
        {
            private readonly List<Body2> _bodies = new List<Body2>();
            private int _entities;

            /// <summary>
            /// Count is zero once no body is shown, even though _entities keeps its last value
            /// until the next Show.
            /// </summary>
            public int Count => _bodies.Count > 0 ? _entities : 0;

            public void Show(SldWorks app, ModelDoc2 doc, Sketch sketch, List<List<BlendEntity>> steps,
                 double widthMm, int color)
            {
                Clear(doc);
                Modeler md = (Modeler)app.GetModeler();
                Func<Vec2, Vec3> map = ToModel(sketch);

                _entities = 0;
                // The colour is read as a packed integer with red in the low byte, then green,
                // then blue, each scaled to 0..1 for the material values.
                double r = (color & 0xFF) / 255.0, g = (color >> 8 & 0xFF) / 255.0, b = (color >> 16 & 0xFF) / 255.0;
                var runs = new List<(List<Vec2> Path, int Entities)>();
                foreach (List<BlendEntity> segs in steps)
                {
                    List<Vec2> run = null;
                    foreach (BlendEntity e in segs)
                    {
                        List<Vec2> path = Polyline(e);
                        if (path.Count < 2) continue;
                        // Entities whose start meets the previous end within 1e-6 are merged into
                        // the same run, dropping the shared point so it is not doubled; runs never
                        // continue across steps.
                        if (run != null && (run[run.Count - 1] - path[0]).Length < 1e-6)
                        {
                            run.AddRange(path.Skip(1));
                            runs[runs.Count - 1] = (run, runs[runs.Count - 1].Entities + 1);
                            continue;
                        }
                        run = path.ToList();
                        runs.Add((run, 1));
                    }
                }
                foreach ((List<Vec2> chain, int n) in runs)
                {
                    double len = 0;
                    for (int i = 1; i < chain.Count; i++) len += (chain[i] - chain[i - 1]).Length;
                    if (len < 1e-6) continue;
                    Vec2[] pts = SketchBlend.Resample(chain.ToArray(),
                        Math.Max(8, Math.Min(400, Math.Max(chain.Count, (int)Math.Ceiling(len / Math.Max(0.2, widthMm * 4))))));
                    bool loop = (pts[0] - pts[pts.Length - 1]).Length < 1e-9;
                    // A closed run is split into two overlapping halves that share the middle
                    // point, so that no single sheet starts and ends at the same place.
                    Vec2[][] runsForSurface = loop
                        ? new[] { pts.Take(pts.Length / 2 + 1).ToArray(), pts.Skip(pts.Length / 2).ToArray() }
                        : new[] { pts };
                    bool madeSurface = false;
                    foreach (Vec2[] surfacePts in runsForSurface)
                    {
                        int k = surfacePts.Length;
                        // A half with fewer than four points is skipped; the poles grid always has
                        // four rows across the width.
                        if (k < 4)
                            continue;
                        double[,,] poles = new double[k, 4, 3];
                        for (int i = 0; i < k; i++)
                        {
                            // On a loop the last point repeats the first, so neighbours wrap
                            // modulo Length - 1, skipping the duplicate; a half's ends then take
                            // their tangent from the other half rather than a one-sided
                            // difference.
                            Vec2 prev = i > 0 ? surfacePts[i - 1] : loop
                                ? pts[(Array.IndexOf(pts, surfacePts[0]) - 1 + pts.Length - 1) % (pts.Length - 1)] : surfacePts[0];
                            Vec2 next = i < k - 1 ? surfacePts[i + 1] : loop
                                ? pts[(Array.LastIndexOf(pts, surfacePts[k - 1]) + 1) % (pts.Length - 1)] : surfacePts[k - 1];
                            Vec2 tangent = next - prev;
                            Vec2 normal = new Vec2(-tangent.Y, tangent.X).Normalized();
                            for (int j = 0; j < 4; j++)
                            {
                                // The four rows sit at +0.5, +1/6, -1/6 and -0.5 of the width
                                // along the normal, so the strip is centred on the path; e.g. a
                                // width of 2 mm puts them at +1, +0.33, -0.33 and -1 mm.
                                Vec3 p = map(surfacePts[i] + normal * ((0.5 - j / 3.0) * widthMm));
                                poles[i, j, 0] = p.X;
                                poles[i, j, 1] = p.Y;
                                poles[i, j, 2] = p.Z;
                            }
                        }
                        Surface s = DisplaceWriter.Create(md, poles);
                        if (s != null &&
                            md.CreateSheetFromSurface(s, new double[] { 0, 1, 0, 1 }) is Body2 sh)
                        {
                            sh.Display3(doc, color, (int)swTempBodySelectOptions_e.swTempBodySelectOptionNone);
                            sh.MaterialPropertyValues2 = new double[] { r, g, b, 1, 0, 0, 0, 0, 1 };
                            _bodies.Add(sh);
                            madeSurface = true;
                        }
                    }
                    // A run counts towards Count only if at least one sheet was actually made for
                    // it.
                    if (madeSurface) _entities += n;
                }
                doc.GraphicsRedraw2();
            }

            public void Clear(ModelDoc2 doc)
            {
                // Each body is hidden on its own so that one failing Hide does not leave the rest
                // on screen.
                foreach (Body2 b in _bodies) try { b.Hide(doc); } catch (Exception) { }
                bool had = _bodies.Count > 0;
                _bodies.Clear();
                if (had) doc.GraphicsRedraw2();
            }

            /// <summary>
            /// One entity as a polyline (used by the preview).
            /// </summary>
            internal static List<Vec2> Polyline(BlendEntity e)
            {
                switch (e.Kind)
                {
                    case BlendKind.Line:
                        return e.Points.ToList();
                    case BlendKind.Circle:
                        // A circle is traced as 73 points with the last equal to the first, so the
                        // preview sees it as a closed loop.
                        return Enumerable.Range(0, 73).Select(k =>
                            e.Center + new Vec2(Math.Cos(2 * Math.PI * k / 72), Math.Sin(2 * Math.PI * k / 72)) * e.Radius).ToList();
                    case BlendKind.Arc:
                        double a0 = Math.Atan2(e.Points[0].Y - e.Center.Y, e.Points[0].X - e.Center.X);
                        double sweep = Math.Atan2(e.Points[1].Y - e.Center.Y, e.Points[1].X - e.Center.X) - a0;
                        // The sweep is forced to the arc's direction, so equal start and end
                        // angles give a full turn rather than nothing.
                        if (e.Ccw && sweep <= 0) sweep += 2 * Math.PI;
                        if (!e.Ccw && sweep >= 0) sweep -= 2 * Math.PI;
                        // An arc is sampled about every 5 degrees with at least 8 pieces; e.g. a
                        // 90 degree arc gives 18 pieces and 19 points.
                        int n = Math.Max(8, (int)Math.Ceiling(Math.Abs(sweep) / (Math.PI / 36)));
                        return Enumerable.Range(0, n + 1).Select(k =>
                            e.Center + new Vec2(Math.Cos(a0 + sweep * k / n), Math.Sin(a0 + sweep * k / n)) * e.Radius).ToList();
                    default:
                        return BlendFit.Curve(e.Points, e.Closed, 12);
                }
            }
        }
    }
}
