/* Stand-in for the host's model document extension (persistent references, multi-selection, select
   by name, deleting, undo records, reordering, appearances), written from the add-in's callers, not
   from the host's code. A persistent reference names an entity by what stays across rebuilds: the
   feature, the body's name in the part and the face's or edge's name within it. */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swpublished;

namespace HostStandIn
{
    public sealed class ExtensionImpl : ModelDocExtension
    {
        readonly PartDocument doc;
        public ExtensionImpl(PartDocument d) { doc = d; }

        public byte[] Reference(object o)
        {
            o = PartDocument.Unwrap(o);
            string s = null;
            switch (o)
            {
                case FeatureImpl f: s = "T|" + f.Uid; break;
                case BodyImpl b when b.Key != null: s = "B|" + b.Key; break;
                case FaceImpl f when f.Body?.Key != null && f.Tag != null: s = "F|" + f.Body.Key + "|" + f.Tag; break;
                case EdgeImpl e when e.Body?.Key != null && e.Tag != null: s = "E|" + e.Body.Key + "|" + e.Tag; break;
                case VertexImpl v when v.Body?.Key != null:
                    var by = v.Edges.FirstOrDefault(e => e.Tag != null);
                    if (by != null) s = "V|" + v.Body.Key + "|" + by.Tag + "|" + (by.A == v ? 0 : 1);
                    break;
                case SegBase g: s = "S|" + g.Owner.Uid + "|" + g.Id; break;
                case PointImpl p: s = "P|" + p.Owner.Uid + "|" + p.Id; break;
            }
            return s == null ? null : Encoding.UTF8.GetBytes(s);
        }

        /// <summary>The entity a reference names in the part as it is now; error 0 when found, 1 when it is gone.</summary>
        public object Find(object reference, out int error)
        {
            error = 1;
            var bytes = reference as byte[] ?? (reference as object[])?.Select(Convert.ToByte).ToArray();
            if (bytes == null) return null;
            var p = Encoding.UTF8.GetString(bytes).Split('|');
            object r = null;
            BodyImpl Body(string key) => doc.Bodies.FirstOrDefault(b => b.Key == key);
            EdgeImpl EdgeOf(string key, string tag) => Body(key)?.Edges.FirstOrDefault(e => e.Tag == tag) ?? doc.Bodies.SelectMany(b => b.Edges).FirstOrDefault(e => e.Tag == tag);
            SketchFeature Sketch(string uid) => doc.Features.OfType<SketchFeature>().FirstOrDefault(f => f.Uid.ToString() == uid);
            switch (p[0])
            {
                case "T": r = doc.Features.FirstOrDefault(f => f.Uid.ToString() == p[1]); break;
                case "B": r = Body(p[1]); break;
                // a face or edge is looked for in its body first, then in the body it went to
                case "F": r = Body(p[1])?.Faces.FirstOrDefault(f => f.Tag == p[2]) ?? doc.Bodies.SelectMany(b => b.Faces).FirstOrDefault(f => f.Tag == p[2]); break;
                case "E": r = EdgeOf(p[1], p[2]); break;
                case "V": var e1 = EdgeOf(p[1], p[2]); r = e1 == null ? null : p[3] == "0" ? e1.A : e1.B; break;
                case "S": r = Sketch(p[1])?.Segs.FirstOrDefault(s => s.Id.ToString() == p[2]); break;
                case "P": r = Sketch(p[1])?.Points.FirstOrDefault(s => s.Id.ToString() == p[2]); break;
            }
            if (r != null) error = 0;
            return r;
        }

        public object GetPersistReference3(object Dispatch) => Reference(Dispatch);
        public object GetObjectByPersistReference3(object PersistId, out int ErrorCode) => Find(PersistId, out ErrorCode);

        public int MultiSelect2(object Objects, bool AppendFlag, SelectData Data)
        {
            if (!AppendFlag) doc.ClearSelection2(true);
            int n = 0;
            foreach (var o in Objects as object[] ?? new[] { Objects })
                if (doc.Select(o, true, Data)) n++;
            return n;
        }

        /// <summary>Selects by name (planes, sketches, features, bodies) or, for sketch segments, faces and edges, by the point given.</summary>
        public bool SelectByID2(string Name, string Type, double X, double Y, double Z, bool Append, int Mark, object Callout, int SelectOption)
        {
            var data = new SelectDataImpl { Mark = Mark };
            var at = new V(X, Y, Z);
            object hit = null;
            switch ((Type ?? "").ToUpperInvariant())
            {
                case "PLANE": case "SKETCH": case "BODYFEATURE": case "3DSKETCH":
                    hit = doc.Features.FirstOrDefault(f => f.Name == Name); break;
                case "SOLIDBODY": case "SURFACEBODY":
                    hit = doc.Bodies.FirstOrDefault(b => b.Name == Name); break;
                case "SKETCHSEGMENT":
                    var sk = doc.Sm.Active ?? doc.Features.OfType<SketchFeature>().FirstOrDefault(f => f.Name == Name);
                    if (sk != null && sk.Segs.Count > 0)
                    {
                        var local = sk.Frame.Inverse().Point(at);
                        hit = sk.Segs.OrderBy(s => { var c = s.Curve; return (c.P(c.Param(local)) - local).Len; }).First();
                    }
                    break;
                case "FACE":
                    hit = doc.Bodies.SelectMany(b => b.Faces).OrderBy(f => (f.Closest(at).p - at).Len).FirstOrDefault(); break;
                case "EDGE":
                    hit = doc.Bodies.SelectMany(b => b.Edges).OrderBy(e => (e.C.P(e.C.Param(at)) - at).Len).FirstOrDefault(); break;
            }
            if (hit == null || !doc.Select(hit, Append, data)) return false;
            // a segment, face or edge is picked at the point given
            if (!(hit is FeatureImpl || hit is BodyImpl)) doc.Selection.Items.First(i => i.Obj == hit).At = at;
            return true;
        }

        /// <summary>Deletes the selected features (2: with their sub-features) or, in an open sketch, the selected sketch entities.</summary>
        public bool DeleteSelection2(int Options)
        {
            // Only bit 2 of Options is read in this stub, and it removes the deleted feature's
            // sub-features, while bit 1 is ignored; in the host, 1 asks for absorbed features and
            // 2 for child features to be deleted too.
            var items = doc.Selection.Items.Select(i => i.Obj).ToList();
            if (items.Count == 0) return false;
            foreach (var o in items.Where(o => o is SegBase || o is PointImpl))
            {
                var s = o is SegBase g ? g.Owner : ((PointImpl)o).Owner;
                s.Remove(o);
                if (o is SegBase seg) doc.Changed(() => s.Segs.Add(seg));
                doc.Solved(s);
            }
            var features = items.OfType<FeatureImpl>().ToList();
            foreach (var f in features)
            {
                doc.Features.Remove(f);
                foreach (var sub in doc.Features.Where(x => x.Owner == f).ToList())
                    if ((Options & 2) != 0) doc.Features.Remove(sub); else sub.Owner = null;
                if (doc.Sm.Active == f) doc.Sm.Active = null;
            }
            doc.ClearSelection2(true);
            if (features.Count > 0) doc.Rebuild();
            return true;
        }

        public void StartRecordingUndoObject() => doc.StartRecording();
        /// <summary>
        /// Hidden is ignored in this stub, so every recorded undo object is kept alike; in the host
        /// it hides the object from the undo list.
        /// </summary>
        public bool FinishRecordingUndoObject2(string Name, bool Hidden) => doc.FinishRecording(Name);
        public bool SetApiUndoObject(object Handler, string Name)
        {
            if (!(Handler is ISwUndoAPIHandler h)) return false;
            doc.PushUndo(Name, h.DoUndo);
            return true;
        }
        public object GetRenderMaterials2(int DisplayStateOption, object DisplayStateNames)
            => doc.Appearances.Count == 0 ? null : doc.Appearances.Cast<object>().ToArray();
        public bool ReorderFeature(string FeatureToMove, string MoveLocationFeature, int MoveLocation) => ReorderFeature2(FeatureToMove, MoveLocationFeature, MoveLocation);
        /// <summary>Moves a feature before (1) or after the other in the tree and rebuilds.</summary>
        public bool ReorderFeature2(string FeatureToMove, string MoveLocationFeature, int MoveLocation)
        {
            var f = doc.Features.FirstOrDefault(x => x.Name == FeatureToMove);
            var at = doc.Features.FirstOrDefault(x => x.Name == MoveLocationFeature);
            if (f == null || at == null || f == at) return false;
            doc.Features.Remove(f);
            int i = doc.Features.IndexOf(at) + (MoveLocation == 1 ? 0 : 1);
            doc.Features.Insert(i, f);
            doc.Rebuild();
            return true;
        }
    }
}
