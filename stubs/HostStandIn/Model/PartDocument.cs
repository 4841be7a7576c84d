/* Stand-in for the host's part document, written from the add-in's callers, not from the host's
   code: its feature tree and rebuild, bodies, selection, persistent references, undo, the model view
   and its redraw notice, and the reader of the stand-in's own part files (stubs/parts/*.part). */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using SolidWorks.Interop.sldworks;

namespace HostStandIn
{
    public sealed partial class PartDocument : ModelDoc2, PartDoc
    {
        /// <summary>The active part (else the last made): the document of bodies that belong to none.</summary>
        public static PartDocument Current => last?.App?.ActiveDoc as PartDocument ?? last;
        static PartDocument last;
        public App App { get; }
        public string Title, PathName = "";
        public readonly List<FeatureImpl> Features = new List<FeatureImpl>();
        public List<BodyImpl> Bodies = new List<BodyImpl>();
        public readonly List<BodyImpl> Temp = new List<BodyImpl>();        // bodies shown by Display3
        public readonly List<RenderMaterialImpl> Appearances = new List<RenderMaterialImpl>();
        public readonly SelectionMgrImpl Selection;
        public readonly ExtensionImpl Ext;
        public readonly FeatureManagerImpl Fm;
        public readonly SketchManagerImpl Sm;
        public readonly ModelViewImpl View = new ModelViewImpl();
        FeatureImpl rollbackBefore; int uids, quality = 5;

        public PartDocument(App app, string title)
        {
            App = app; Title = title; last = this;
            Selection = new SelectionMgrImpl(this); Ext = new ExtensionImpl(this); Fm = new FeatureManagerImpl(this); Sm = new SketchManagerImpl(this);
            Features.Add(new PlaneFeature(this, "Front Plane", new V(), new V(1, 0, 0), new V(0, 1, 0)));
            Features.Add(new PlaneFeature(this, "Top Plane", new V(), new V(1, 0, 0), new V(0, 0, -1)));
            Features.Add(new PlaneFeature(this, "Right Plane", new V(), new V(0, 0, -1), new V(0, 1, 0)));
        }

        public int NextUid() => ++uids;
        public string NewName(string baseName)
        {
            for (int i = 1; ; i++) if (!Features.Any(f => f.Name == baseName + i)) return baseName + i;
        }
        public static object Unwrap(object o) => o is DispatchWrapper w ? w.WrappedObject : o is UnknownWrapper u ? u.WrappedObject : o;

        // ---- the tree and its rebuild ----
        public bool RolledBack(FeatureImpl f) => rollbackBefore != null && Features.IndexOf(f) >= Features.IndexOf(rollbackBefore);

        /// <summary>A new feature goes in at the rollback bar (at the end when there is none) and is built.</summary>
        public void Insert(FeatureImpl f)
        {
            if (rollbackBefore != null) { Features.Insert(Features.IndexOf(rollbackBefore), f); Rebuild(); return; }
            Features.Add(f);
            if (!f.Suppressed) f.Build(Bodies);
        }

        /// <summary>Builds every feature in order, up to the rollback bar.</summary>
        public void Rebuild()
        {
            // the part's bodies are those built so far while each feature builds
            var bodies = Bodies = new List<BodyImpl>();
            foreach (var f in Features.ToList())
            {
                if (RolledBack(f)) break;
                if (!f.Suppressed) f.Build(bodies);
            }
            if (Selection.Items.RemoveAll(i => Gone(i.Obj)) > 0) Deselected();
        }
        bool Gone(object o) => o is FaceImpl f ? !Bodies.Contains(f.Body) : o is EdgeImpl e ? !Bodies.Contains(e.Body)
            : o is BodyImpl b ? b.Doc == this && !Bodies.Contains(b) && !Temp.Contains(b) : o is FeatureImpl ft && !Features.Contains(ft);

        /// <summary>Names a feature's body and its faces and edges that have no name yet, so persistent references find them again.</summary>
        public void Name(FeatureImpl f, BodyImpl b)
        {
            for (int i = 0; i < b.Faces.Count; i++) if (b.Faces[i].Tag == null) b.Faces[i].Tag = f.Uid + ".f" + i;
            for (int i = 0; i < b.Edges.Count; i++) if (b.Edges[i].Tag == null) b.Edges[i].Tag = f.Uid + ".e" + i;
            foreach (var x in b.Faces) x.Body = b;
            foreach (var x in b.Edges) x.Body = b;
            foreach (var x in b.Verts) x.Body = b;
        }

        public bool Rollback(int position, string featureName)
        {
            // 1: before the named feature; otherwise to the end
            var f = Features.FirstOrDefault(x => x.Name == featureName);
            rollbackBefore = position == 1 && f != null ? f : null;
            Rebuild();
            return true;
        }

        public FeatureImpl FeatureOf(object o)
        {
            o = Unwrap(o);
            if (o is FeatureImpl f) return f;
            if (o is SegBase s) return s.Owner;
            if (o is PointImpl p) return p.Owner;
            string tag = o is FaceImpl fa ? fa.Tag : o is EdgeImpl e ? e.Tag : o is VertexImpl v ? v.Edges.FirstOrDefault()?.Tag : null;
            string key = o is BodyImpl b ? b.Key : null;
            int uid;
            if (tag != null && int.TryParse(tag.Split('.')[0], out uid) || key != null && int.TryParse(key.Split('#')[0], out uid))
                return Features.FirstOrDefault(x => x.Uid == uid);
            return null;
        }

        // ---- selection ----
        public bool Select(object o, bool append, SelectData data)
        {
            o = Unwrap(o);
            if (o == null) return false;
            if (!append) ClearSelection2(true);
            int mark = data?.Mark ?? 0;
            // an open page hears of the pick first and may refuse it or give it its box's mark
            if (App != null && !App.Submit(o, SelectionMgrImpl.TypeOf(o), ref mark)) return false;
            var had = Selection.Items.FirstOrDefault(i => i.Obj == o);
            if (had != null) had.Mark = mark;
            else Selection.Items.Add(new SelectionMgrImpl.Item { Obj = o, Mark = mark });
            App?.SelectionChanged();
            return true;
        }
        public void Deselected() => App?.SelectionChanged();
        public void ShowTemp(BodyImpl b, bool on) { Temp.Remove(b); if (on) Temp.Add(b); View.Redraw(); }

        // ---- undo ----
        List<(string name, List<Action> undo)> undos = new List<(string, List<Action>)>();
        List<Action> recording;
        /// <summary>Remembers how to take a change back (sketch edits), in the open undo record or as its own step.</summary>
        public void Changed(Action undo)
        {
            if (recording != null) recording.Add(undo); else undos.Add(("", new List<Action> { undo }));
        }
        public void StartRecording() => recording = new List<Action>();
        public bool FinishRecording(string name)
        {
            if (recording == null) return false;
            undos.Add((name, recording)); recording = null;
            return true;
        }
        public void PushUndo(string name, Action undo) => undos.Add((name, new List<Action> { undo }));
        public int UndoSteps => undos.Count;
        /// <summary>The steps from the given one on become one named step (a new sketch, from its opening to its closing).</summary>
        public void JoinSteps(int from, string name)
        {
            if (undos.Count <= from) return;
            var steps = undos.Skip(from).SelectMany(u => u.undo).ToList();
            undos.RemoveRange(from, undos.Count - from); undos.Add((name, steps));
        }
        /// <summary>The user's undo: the last step is taken back.</summary>
        public string Undo()
        {
            if (undos.Count == 0) return null;
            var (name, steps) = undos[undos.Count - 1]; undos.RemoveAt(undos.Count - 1);
            for (int i = steps.Count - 1; i >= 0; i--) steps[i]();
            View.Redraw();
            return name;
        }

        public event DPartDocEvents_SketchSolveNotifyEventHandler SketchSolveNotify;
        /// <summary>A sketch changed: the part tells its listeners, as after the host's sketch solve.</summary>
        public void Solved(SketchFeature s) { if (s != null) SketchSolveNotify?.Invoke(s.Name); }

        // ---- ModelDoc2 ----
        public ModelDocExtension Extension => Ext;
        public object SelectionManager => Selection;
        public SketchManager SketchManager => Sm;
        public FeatureManager FeatureManager => Fm;
        public object ActiveView => View;
        public object MaterialPropertyValues => new[] { 0.79, 0.82, 0.93, 1, 1, 0.5, 0.31, 0, 0 };
        public string GetTitle() => Title;
        public string GetPathName() => PathName;
        public void ClearSelection2(bool All) { Selection.Items.Clear(); Deselected(); }
        public void GraphicsRedraw2() => View.Redraw();
        public object FirstFeature() => Features.FirstOrDefault(f => f.Owner == null);
        public object FeatureByName(string Name) => Features.FirstOrDefault(f => f.Name == Name);
        public void EditSketch() { if (Selection.Items.Select(i => i.Obj).OfType<SketchFeature>().FirstOrDefault() is SketchFeature s) Sm.Active = s; }
        public void EditDelete() => Ext.DeleteSelection2(0);
        public bool EditSuppress2() => Suppress(true);
        public bool EditUnsuppress2() => Suppress(false);
        bool Suppress(bool on)
        {
            var fs = Selection.Items.Select(i => i.Obj).OfType<FeatureImpl>().ToList();
            foreach (var f in fs) f.Suppressed = on;
            if (fs.Count > 0) Rebuild();
            return fs.Count > 0;
        }
        /// <summary>A relation on the selected sketch entities (sgFIXED, sgCOINCIDENT, sgMERGEPOINTS, sgTANGENT ...).</summary>
        public void SketchAddConstraints(string IdStr)
        {
            var s = Sm.Active; if (s == null) return;
            var items = Selection.Items.Select(i => i.Obj).Where(o => o is SegBase || o is PointImpl).ToList();
            if (items.Count == 0) return;
            var codes = new Dictionary<string, int> { ["sgFIXED"] = 4, ["sgCOINCIDENT"] = 9, ["sgMERGEPOINTS"] = 20, ["sgTANGENT"] = 6, ["sgATMIDDLE"] = 12,
                ["sgHORIZONTAL2D"] = 1, ["sgVERTICAL2D"] = 2, ["sgCOLINEAR"] = 3, ["sgSAMELENGTH"] = 10 };
            if (!codes.TryGetValue(IdStr, out int code)) code = 0;
            var pts = items.OfType<PointImpl>().ToList();
            if ((code == 20 || code == 9) && pts.Count == items.Count)
            {
                // points merged already are one point: nothing is left to join
                // merging points joins them into one; a coincidence of points does the same
                foreach (var p in pts.Skip(1)) s.Merge(pts[0], p);
                Solved(s);
                return;
            }
            var r = new RelationImpl(code, items);
            s.Relations.Add(r); Changed(() => s.Relations.Remove(r)); Solved(s);
        }
        /// <summary>The selected sketch segment's iso-curves of the selected face: see SketchFeature.</summary>
        public bool SketchConvertIsoCurves(double Percentage, bool VORUParam, bool DoConstrain, bool SkipHoles)
        {
            var f = Selection.Items.Select(i => i.Obj).OfType<FaceImpl>().FirstOrDefault();
            if (f == null || Sm.Active == null) return false;
            var b = f.Uv(); double at = Percentage / 100;
            var c = VORUParam ? Topo.Iso(f.S, true, b[2] + (b[3] - b[2]) * at, b[0], b[1]) : Topo.Iso(f.S, false, b[0] + (b[1] - b[0]) * at, b[2], b[3]);
            c = c.Transformed(Sm.Active.Frame.Inverse());
            return Sm.CreateSpline2(c.Samples(c.Lo, c.Hi, 1e-5, 4).SelectMany(t => c.P(t).A).ToArray(), false) != null;
        }
        public object AddDimension2(double X, double Y, double Z)
        {
            var s = Sm.Active; if (s == null) return null;
            var items = Selection.Items.Select(i => i.Obj).Where(o => o is SegBase || o is PointImpl).ToList();
            if (items.Count == 0) return null;
            var d = new DimensionImpl(items, new V(X, Y, Z));
            s.Dims.Add(d); Changed(() => s.Dims.Remove(d)); Solved(s);
            return d;
        }
        public void SetPickMode() { }
        public int GetTessellationQuality() => quality;
        public void SetTessellationQuality(int Quality) => quality = Quality;
        public void ViewZoomTo2(double X1, double Y1, double Z1, double X2, double Y2, double Z2) => View.Redraw();
        public void ViewZoomtofit2() => View.Redraw();

        // ---- PartDoc ----
        public object GetBodies2(int BodyType, bool BVisibleOnly)
        {
            var l = Bodies.Where(b => (BodyType < 0 || b.Kind == BodyType) && (!BVisibleOnly || !b.Hidden)).Cast<object>().ToArray();
            return l.Length == 0 ? null : l;
        }
        public object GetPartBox(bool NoUnitConversion)
        {
            var boxes = Bodies.Select(b => b.Box()).ToList();
            if (boxes.Count == 0) return new double[6];
            return new[] { boxes.Min(b => b[0]), boxes.Min(b => b[1]), boxes.Min(b => b[2]), boxes.Max(b => b[3]), boxes.Max(b => b[4]), boxes.Max(b => b[5]) };
        }
        public object GetTessTriangles(bool NoConversion) => Bodies.SelectMany(b => b.Faces).SelectMany(f => f.Mesh().Triangles()).ToArray();
        public object GetTessNorms() => Bodies.SelectMany(b => b.Faces).SelectMany(f => f.Mesh().Normals()).ToArray();
        public object CreateFeatureFromBody3(object Body, bool MakeRefSurface, int Options)
        {
            if (!(Unwrap(Body) is BodyImpl b)) return null;
            var f = new BodyFeature(this, NewName("Body-Imported"));
            f.Given.Add(b.Clone());
            Insert(f);
            return f;
        }
        public override string ToString() => Title;
    }

    public sealed class SelectDataImpl : SelectData { public int Mark { get; set; } }

    public sealed class SelectionMgrImpl : SelectionMgr
    {
        public sealed class Item { public object Obj; public int Mark; public V? At; }   // At: where it was clicked
        public readonly List<Item> Items = new List<Item>();
        readonly PartDocument doc;
        public SelectionMgrImpl(PartDocument d) { doc = d; }
        IEnumerable<Item> With(int mark) => Items.Where(i => mark == -1 || i.Mark == mark);

        /// <summary>The selection type of an object, as the add-in compares it.</summary>
        public static int TypeOf(object o) => o is EdgeImpl ? 1 : o is FaceImpl ? 2 : o is VertexImpl ? 3 : o is PlaneFeature ? 4
            : o is SketchFeature ? 9 : o is SegBase ? 10 : o is PointImpl ? 11 : o is BodyImpl b ? (b.Kind == 0 ? 76 : 75) : o is FeatureImpl ? 22 : 0;

        public int GetSelectedObjectCount2(int Mark) => With(Mark).Count();
        public object GetSelectedObject6(int Index, int Mark) => With(Mark).ElementAtOrDefault(Index - 1)?.Obj;
        public int GetSelectedObjectType3(int Index, int Mark) => TypeOf(GetSelectedObject6(Index, Mark));
        public object GetSelectionPoint2(int Index, int Mark)
        {
            // where the entity was clicked; else its middle (a face's point nearest its box centre),
            // and none for a sketch entity selected without a click
            var item = With(Mark).ElementAtOrDefault(Index - 1);
            if (item?.At is V at) return at.A;
            var o = item?.Obj;
            if (o is FaceImpl f) { var b = (double[])f.GetBox(); return f.Closest(new V((b[0] + b[3]) / 2, (b[1] + b[4]) / 2, (b[2] + b[5]) / 2)).p.A; }
            if (o is EdgeImpl e) return e.Mid.A;
            if (o is VertexImpl v) return v.P.A;
            if (o is PointImpl p) return p.P.A;
            return null;
        }
        public int DeSelect2(object IndexArray, int Mark)
        {
            var idx = (IndexArray as int[] ?? new[] { Convert.ToInt32(IndexArray) }).ToList();
            var gone = With(Mark).Where((x, i) => idx.Contains(i + 1)).ToList();
            Items.RemoveAll(gone.Contains);
            doc.Deselected();
            return gone.Count;
        }
        public SelectData CreateSelectData() => new SelectDataImpl();
    }

    public sealed class ModelViewImpl : ModelView
    {
        public bool EnableGraphicsUpdate { get; set; } = true;
        public bool DisplayZebraStripes { get; set; }
        public event DModelViewEvents_BufferSwapNotifyEventHandler BufferSwapNotify;
        /// <summary>The view redraws: whoever draws over it (the add-in's overlays) is called.</summary>
        public void Redraw() { if (EnableGraphicsUpdate) BufferSwapNotify?.Invoke(); }
    }

    public sealed class RenderMaterialImpl : RenderMaterial
    {
        public string FileName { get; set; } = "";
        public string TextureFilename { get; set; } = "";
        public string BumpTextureFilename { get; set; } = "";
        public int PrimaryColor { get; set; }
        public double Roughness { get; set; } = 0.5;
        public double Specular { get; set; } = 0.5;
        public double Reflectivity { get; set; }
        public double Transparency { get; set; }
        public double IndexOfRefraction { get; set; } = 1;
        public double Emission { get; set; }
        public double Width { get; set; } = 0.1;
        public double Height { get; set; } = 0.1;
        public double RotationAngle { get; set; }
        public int MappingType { get; set; }
        public List<object> Entities = new List<object>();
        public object GetEntities() => Entities.ToArray();
    }
}
