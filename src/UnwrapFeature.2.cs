using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;

namespace AdvancedSurfaceTools
{
    /// <summary>Macro feature that lays the selected faces out as flat sheet bodies beside their bodies.</summary>
    [ComVisible(true)]
    [Guid("036F6ABA-B557-42A7-AADD-3EC4AC25BF5D")]
    [ProgId(ProgIdName)]
    public class UnwrapFeature : ISwComFeature
    {
        public const string ProgIdName = "AdvancedSurfaceTools.Unwrap";
        internal const string BaseName = "Unwrap";
        internal const string SettingsParam = "Settings";
        private const double GapMm = 20.0;
        /// <summary>The id type a face reports when it already has a user id.</summary>
        private const int AssignedFaceId = 2;
        /// <summary>The failure behind the last rejected insert, for the message box.</summary>
        private static string _lastError;
        /// <summary>Debug-spike only: relocate a twin of each body by copying.</summary>
        public static bool SpikeTwice;

        // The error and the info line of each feature's last regeneration, keyed by feature name.
        private static readonly Dictionary<string, string> _errors = new Dictionary<string, string>();
        private static readonly Dictionary<string, string> _info = new Dictionary<string, string>();
        private static Feature Find(ModelDoc2 model, string name) =>
            name == null ? null : ((PartDoc)model).FeatureByName(name) as Feature;

        /// <summary>
        /// Updates the named feature with the settings, or inserts a new one on the faces.
        /// Throws when the feature could not be created or its regeneration failed.
        /// </summary>

        public static (string Name, string Info) InsertOrUpdate(SldWorks app, ModelDoc2 model, IList<Face2> faces, UnwrapSettings s, string featureName)
        {
            // The static maps are emptied first, so an error or info line left over from an
            // earlier insert or update cannot be read back as belonging to this one.
            _errors.Clear();
            _lastError = null;
            _info.Clear();
            Feature f = Find(model, featureName);
            try
            {
                if (f != null)
                {
                    MacroFeatureData data = (MacroFeatureData)f.GetDefinition();
                    data.SetStringByName(SettingsParam, s.ToXml());
                    if (!FeatureChecks.Modify(f, data, model, false))
                        throw new InvalidOperationException(ErrorOf(f.Name) ?? $"Could not update '{f.Name}'.");
                }
                else
                {
                    if (faces == null || faces.Count == 0)
                        throw new InvalidOperationException("Select the faces to unwrap first.");
                    if (!s.HasOrigin)
                        PlaceBeside(app, faces, s);
                    model.ClearSelection2(true);
                    if (model.Extension.MultiSelect2(faces.Select(face => new DispatchWrapper(face)).ToArray(), false, null) < faces.Count)
                        throw new InvalidOperationException("Could not select the faces for the feature.");
                    Feature feat = ((FeatureManager)model.FeatureManager).InsertMacroFeature3(
                        BaseName, ProgIdName, null, new[] { SettingsParam }, new[] { 0 }, new[] { s.ToXml() },
                        null, null, null, AddIn.FeatureIcons(Hosts.Unwrap), 0);
                    if (feat == null)
                        throw new InvalidOperationException(_lastError ??
                            "SOLIDWORKS did not create the Unwrap feature (is the add-in registered? run Register-AddIn.cmd as administrator).");
                    f = feat;
                }
            }
            finally { model.ClearSelection2(true); }
            // Failures inside Regenerate are stored by Fail and do not throw, so a feature can be
            // created or modified with no error in hand. The stored error is checked after the
            // finally block so it is reported under the feature's final name.
            string e = ErrorOf(f.Name);
            if (e != null) throw new InvalidOperationException($"'{f.Name}': {e}");
            return (f.Name, _info.TryGetValue(f.Name, out string i) ? i : null);
        }

        /// <summary>
        /// Set the settings' origin so that the flat lies beside the faces' bodies: <see cref="GapMm"/> to the
        /// right of their combined box, centered on it in Y and Z.
        /// </summary>
        internal static void PlaceBeside(SldWorks app, IList<Face2> faces, UnwrapSettings s)
        {
            SurfaceMapper m = new SurfaceMapper(app, faces, s.MapperSettings());
            // The flat must never overlay the faces: the gap is measured from the right of their bodies' box.
            List<double[]> boxes = faces.Select(f => (Body2)f.GetBody()).Distinct().Select(b => (double[])b.GetBodyBox()).ToList();
            // Body boxes are in metres and the settings are in mm, so every bound is scaled by
            // 1000. Taking Distinct bodies means a body is boxed once even when several of its
            // faces are selected.
            double right = boxes.Max(b => b[3]) * 1000.0, y0 = boxes.Min(b => b[1]) * 1000.0, y1 = boxes.Max(b => b[4]) * 1000.0;
            double z0 = boxes.Min(b => b[2]) * 1000.0, z1 = boxes.Max(b => b[5]) * 1000.0;
            FaceOutline o = m.Outline;
            // The outline's left edge lands GapMm to the right of the bodies. For example, with
            // the bodies reaching x = 50 mm and the outline's Min.X at -10, OriginX is 50 + 20 +
            // 10 = 80 mm.
            s.OriginX = Math.Round(right + GapMm - o.Min.X, 3);
            // This centres the outline's Y span on the bodies' Y span. Z takes only the bodies'
            // centre, because the flat lies in the XY plane at that height.
            s.OriginY = Math.Round((y0 + y1) / 2 - (o.Min.Y + o.Max.Y) / 2, 3);
            s.OriginZ = Math.Round((z0 + z1) / 2, 3);
        }

        /// <summary>
        /// One flat sheet body per outline region of the mapped faces, at the settings' origin, with the
        /// region's holes cut out. A hole that fails to cut is left in place and counted in <paramref name="info"/>.
        /// </summary>
        public static List<Body2> Build(SldWorks app, IList<Face2> faces, UnwrapSettings s, out string info)
        {
            if (!s.HasOrigin) throw new InvalidOperationException("its flat has no origin (set Origin X / Y / Z).");
            Modeler modeler = (Modeler)app.GetModeler();
            SurfaceMapper m = new SurfaceMapper(app, faces, s.MapperSettings());
            var regions = UnwrapLayout.Regions(m.Outline);
            if (regions.Count == 0) throw new InvalidOperationException("the faces have no outline in this mapping mode.");
            Vec3 o = new Vec3(s.OriginX, s.OriginY, s.OriginZ) * 0.001;  // mm -> m
            var bodies = new List<Body2>();
            List<object> keep = new List<object>();
            int cut = 0;
            foreach (var (outer, holes) in regions)
            {
                // A flat sheet for the outer loop; each hole is cut out of it with a thin slab.
                Body2 flat = Planar(modeler, outer, o, keep) ?? throw new InvalidOperationException("SOLIDWORKS could not make the flat surface.");
                foreach (Vec2[] hole in holes)
                {
                    // The hole loop is reversed so that it runs opposite to the outer loop before
                    // it becomes its own sheet.
                    Body2 pf = Planar(modeler, hole.Reverse().ToArray(), o, keep);
                    // The hole sheet is thickened by 1e-4 on both sides to give a slab that can
                    // cut through the zero-thickness flat. If any step returns null, the hole is
                    // left uncut and is missing from the count.
                    Body2 slab = pf == null ? null : modeler.ThickenSheet(pf, 1e-4, (int)swThickenDirection_e.swThickenBothSides);
                    // The cut may return several pieces: keep the one with the most faces and edges.
                    if (slab != null && flat.Operations2((int)swBodyOperationType_e.SWBODYCUT,
                        slab, out int rc) is object[] all
                        && all.Cast<Body2>().OrderByDescending(b => b.GetFaceCount() + ((object[])b.GetEdges()).Length).FirstOrDefault() is Body2 cutBody)
                    { flat = cutBody; cut++; }
                }
                bodies.Add(flat);
            }
            int loops = regions.Sum(r => r.Item2.Count);
            // The self-crossing warning is given only in Projection mode.
            bool broken = m.Mode == MappingMode.Projection
                && regions.Any(r => UnwrapLayout.SelfCrossing(r.Item1));
            info = (broken ? "⚠ Seen along this direction the faces fold back over themselves: the flat's outline "
                   + "crosses itself and the flat is faulty — choose a direction from which every point of the faces "
                   + "is seen once. " : "") + $"{m.Mode}: {m.Outline.Max.X - m.Outline.Min.X:0.#} × {m.Outline.Max.Y - m.Outline.Min.Y:0.#} mm"
                + (m.Outline.Period > 0 ? $", closed ({m.Outline.Period:0.#} mm around, seam at the sides)" : "")
                + (loops > 0 ? $", {cut} of {loops} hole(s) cut" : "") + (m.Info != null ? " · " + m.Info : "");
            // Curves and surfaces made in Planar are added to keep and held until here, so none of
            // them is released while the trimmed sheets and cuts that use them are still being
            // built.
            GC.KeepAlive(keep);
            return bodies;
        }

        /// <summary>A planar trimmed sheet on the XY plane at the origin's z, or null. <paramref name="loop"/> is in mm;
        /// it is split into runs by <see cref="UnwrapLayout.Runs"/>, each becoming one curve.</summary>
        private static Body2 Planar(Modeler modeler, Vec2[] loop, Vec3 origin, List<object> keep)
        {
            // The loop is split into runs of about 25 points, and each run becomes one curve.
            // Points are converted from mm to metres and offset by the origin, and every point
            // takes the origin's Z.
            Curve[] curves = UnwrapLayout.Runs(loop, 25).Select(run =>
            {
                double[] pts = run.SelectMany(p => new[] { origin.X + p.X * 0.001, origin.Y + p.Y * 0.001, origin.Z }).ToArray();
                Curve c = GeoBuilder.Curve3(modeler, pts); keep.Add(c); return c;
            }).ToArray();
            // A single failed curve makes the whole loop unusable, so null is returned and the
            // caller handles that case.
            if (curves.Any(c => c == null)) return null;
            // The trim is tried first at 1e-5 and then again at a looser 1e-4. A fresh planar
            // surface is made for each attempt.
            foreach (double tol in new[] { 1e-5, 1e-4 })
            {
                Surface sf = (Surface)modeler.CreatePlanarSurface2(
                    new double[] { origin.X, origin.Y, origin.Z }, new double[] { 0, 0, 1 }, new double[] { 1, 0, 0 });
                keep.Add(sf);
                if (sf?.CreateTrimmedSheet5(curves, false, tol) is Body2 sheet) return sheet;
            }
            return null;
        }

        /// <summary>The error of the named feature's last regeneration, or null.</summary>
        private static string ErrorOf(string name) => name != null && _errors.TryGetValue(name, out string e) ? e : null;
        private static string Fail(string name, string message, Exception ex = null)
        { Log.Warn(BaseName, $"'{name}': " + message, ex); _errors[name] = message; _lastError = message; return "Unwrap: " + message; }

        // ---------------------------------------------------------------- ISwComFeature
        public object Regenerate(object app, object modelDoc, object feature) => FeatureChecks.Callback("Regenerate", true, () => RegenerateGuarded(app, modelDoc, feature));

        private object RegenerateGuarded(object app, object modelDoc, object feature)
        {
            string name = ((Feature)feature).Name;
            MacroFeatureData data = (MacroFeatureData)((Feature)feature).GetDefinition();
            // This marks the provider as rebuilding before any other work. The try block below
            // turns every failure into a stored error string, and that string is what Regenerate
            // returns.
            FeatureChecks.MarkProviderInRebuild(data);
            try
            {
                data.GetStringByName(SettingsParam, out string xml);
                UnwrapSettings s = UnwrapSettings.FromXml(xml);
                ProjectionPlane.Refresh(modelDoc as ModelDoc2, s);
                data.GetSelections3(out object selObj, out object _, out object _, out object _, out object _);
                List<Face2> faces = (selObj as object[])?.OfType<Face2>().ToList();
                if (faces == null || faces.Count == 0) return Fail(name, "its faces are missing.");
                Modeler mod = (Modeler)((SldWorks)app).GetModeler();
                string key = FeatureCache.Key((ModelDoc2)modelDoc, name, s.ToXml(), faces);
                List<Body2> list = FeatureCache.Get<string>(mod, key, out string cachedInfo);
                string info;
                // A cache hit is used only when its info is present too. If it is not, the bodies
                // come from the preview handoff, and only then from a full Build. Whatever is
                // chosen goes through PutAndTake before it is used.
                if (list != null && cachedInfo != null) info = cachedInfo;
                else
                {
                    list = PreviewHandoff.Take<string>(mod, BaseName, (ModelDoc2)modelDoc, name, () => s.ToXml(), faces, null, out info);
                    if (list == null || info == null) list = Build((SldWorks)app, faces, s, out info);
                    list = FeatureCache.PutAndTake(mod, key, list, info);
                }
                _info[name] = info;
                // Debug spike: add a copy of each body, shifted 0.3 m along X.
                if (SpikeTwice)
                {
                    MathTransform t = ((MathUtility)((SldWorks)app).GetMathUtility()).CreateTransform(
                        new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1, 0.3, 0, 0, 1, 0, 0, 0 }) as MathTransform;
                    foreach (Body2 b in list.ToList()) { Body2 c = (Body2)b.Copy2(false); c.ApplyTransform(t); list.Add(c); }
                }
                // The bodies are named after the optional spike copies are added, so the copies
                // also receive ids in their own bands.
                Name(data, list);
                return list.ToArray();
            }
            catch (Exception ex) { return Fail(name, ex.Message, ex); }
        }

        /// <summary>
        /// Give each body's faces and edges user ids: faces get (body number, running number), skipping those
        /// that already have an id; edges get (1000 + body number, running number).
        /// </summary>
        private static void Name(MacroFeatureData data, IEnumerable<Body2> bodies)
        {
            int band = 0;
            foreach (Body2 body in bodies)
            {
                // The band starts at 1 for the first body. Edge bands are offset by 1000 so they
                // never clash with face bands, as long as there are fewer than 1000 bodies.
                band++;
                int fns = 0, ens = 0;
                foreach (Face2 f in (object[])body.GetFaces())
                    if (data.GetFaceIdType(f) != AssignedFaceId) data.SetFaceUserId(f, band, ++fns);
                foreach (Edge e in (body.GetEdges() as object[]) ?? new object[0]) data.SetEdgeUserId(e, 1000 + band, ++ens);
            }
        }

        public object Edit(object app, object modelDoc, object feature) =>
            FeatureChecks.Callback("Edit", false, () => EditGuarded(app, modelDoc, feature), app);

        private object EditGuarded(object app, object modelDoc, object feature)
        {
            Feature f = (Feature)feature;
            ((MacroFeatureData)f.GetDefinition()).GetStringByName(SettingsParam, out string xml);
            // Editing needs the running add-in instance. Without it the user is only told to turn
            // the add-in on, and the feature is left unchanged.
            if (AddIn.Instance == null)
                ((SldWorks)app).SendMsgToUser2("Turn on the SWPlugins Suite add-in (Tools > Add-Ins) to edit this feature.", (int)swMessageBoxIcon_e.swMbInformation, (int)swMessageBoxBtn_e.swMbOk);
            else AddIn.Instance.EditUnwrap(((ModelDoc2)modelDoc).GetTitle(), f.Name, xml);
            return null;
        }

        public object Security(object app, object modelDoc, object feature) => null;

        // --------------------------------------------------------------- the shared preview's hooks

        /// <summary>The Unwrap feature whose flat the body lies on: at the flat's height and overlapping
        /// its faces' box.</summary>
        internal static (string Name, UnwrapSettings Settings)? FlatUnder(ModelDoc2 model, Body2 body)
        {
            double[] box = (double[])body.GetBodyBox();
            if (box == null) return null;
            for (Feature f = (Feature)model.FirstFeature(); f != null; f = (Feature)f.GetNextFeature())
            {
                if (f.GetTypeName2() != "MacroFeature" || f.IsSuppressed()) continue;
                if (!(f.GetDefinition() is MacroFeatureData d)) continue;
                string p = d.GetProgId();
                // Features created under the other ProgId are matched as well, and their settings
                // are read in the same format.
                if (p != ProgIdName && p != "SwPatternMapper.Unwrap") continue;   // its own, or PatternMapper's
                d.GetStringByName(SettingsParam, out string xml);
                UnwrapSettings s = UnwrapSettings.FromXml(xml);
                if (!s.HasOrigin) continue;
                double z = s.OriginZ / 1000.0;
                // The body must reach to within 0.5 mm of the flat's height, which is stored in mm
                // and converted here to metres.
                if (box[2] > z + 0.0005 || box[5] < z - 0.0005) continue;   // not on this surface
                if (f.GetFaces() is object[] arr && arr.Length > 0)
                {
                    var fl = arr.Cast<Face2>().ToList();
                    List<double[]> bs = fl.Select(x => (double[])x.GetBox()).ToList();
                    double x0 = bs.Min(x => x[0]), y0 = bs.Min(x => x[1]), x1 = bs.Max(x => x[3]), y1 = bs.Max(x => x[4]);
                    // The body must overlap the flat's XY extent.
                    if (box[3] < x0 || box[0] > x1 || box[4] < y0 || box[1] > y1) continue;
                }
                else if (box[5] - box[2] >= 0.001 || Math.Abs((box[2] + box[5]) / 2 - z) >= 0.0005)
                    continue;                                          // faceless fallback: a thin body at that height
                return (f.Name, s);
            }
            return null;
        }

        /// <summary>The settings of the named Unwrap feature.</summary>
        internal static UnwrapSettings SettingsOf(ModelDoc2 model, string name)
        {
            if (string.IsNullOrEmpty(name) || !(((PartDoc)model).FeatureByName(name) is Feature f)
                || !(f.GetDefinition() is MacroFeatureData d)) return null;
            d.GetStringByName(SettingsParam, out string xml);
            UnwrapSettings s = UnwrapSettings.FromXml(xml);
            // The projection plane is refreshed from the model so that it matches what Regenerate
            // uses.
            ProjectionPlane.Refresh(model, s);
            return s;
        }

        /// <summary>Seed a <see cref="WrapSettings"/> with an Unwrap's shape, the flat's datums included.</summary>
        internal static void ApplyTo(UnwrapSettings u, WrapSettings w)
        {
            w.SourceOriginX = u.OriginX; w.SourceOriginY = u.OriginY; w.SourceOriginZ = u.OriginZ;
            w.Mode = u.Mode; w.Orientation = u.Orientation; w.CutAtDeg = u.CutAtDeg;
            ProjectionPlane.CopyTo(u, w);
        }

        /// <summary>A closed surface gets a cylindrical mapping by default; open ones are flattened.</summary>
        internal static MappingMode DefaultMode(IEnumerable<Face2> faces) =>
            faces.Any(f =>
            {
                double[] uv = (double[])f.GetUVBounds();
                // A face whose B-spline parameters cannot be read counts as open. If any face
                // closes, the whole set is mapped as cylindrical.
                double[] p = ((Surface)f.GetSurface()).GetBSurfParams2(false, false, uv, 1e-7, out bool _) as double[];
                return p != null && DisplaceDomain.Closes(NurbsSurface.FromPacked(p, true));
            })
                ? MappingMode.Cylindrical : MappingMode.Flatten;
    }

    /// <summary>A small modal property-grid dialog. Optional onChanged hook for a live title.</summary>
    internal sealed class SettingsDialog : Form
    {
        public SettingsDialog(object s, string title, Func<string, string> changed = null)
        {
            Text = title; Size = new Size(460, 380);
            StartPosition = FormStartPosition.CenterScreen;
            // TopMost keeps the dialog in front of the CAD window while it is open.
            TopMost = true; MinimizeBox = MaximizeBox = false;
            PropertyGrid grid = new PropertyGrid { Dock = DockStyle.Fill, SelectedObject = s, ToolbarVisible = false, PropertySort = PropertySort.Categorized };
            if (changed != null) grid.PropertyValueChanged += (_, e) =>
            {
                // The hook gets the changed property's name, or null. If it returns null, the
                // current title is kept.
                string t = changed(e.ChangedItem?.PropertyDescriptor?.Name);
                if (t != null) Text = t;
            };
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 40, Padding = new Padding(6) };
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            buttons.Controls.Add(cancel); buttons.Controls.Add(ok);
            Controls.Add(grid); Controls.Add(buttons);
            // Enter triggers OK and Esc triggers Cancel. Each button's DialogResult closes the
            // dialog and passes back its result.
            AcceptButton = ok; CancelButton = cancel;
        }
    }
}
