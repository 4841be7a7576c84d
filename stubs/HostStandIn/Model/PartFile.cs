/* Stand-in for the host's part files: the reader of the stand-in's own plain-text format
   (stubs/parts/*.part), not the host's. One primitive a line:
     units mm|m                                   lengths that follow (default m)
     box NAME x y z dx dy dz                      a solid block from its corner
     cylinder NAME x y z ax ay az r h             a solid cylinder on its base centre
     sheet NAME x y z ux uy uz vx vy vz           a flat rectangular surface body: corner, two sides
     bspline NAME nu nv x y z ...                 a bicubic surface body, nu x nv points u fastest (may run on)
     sketch NAME [Front|Top|Right] ... end        a 2D sketch; inside: line x1 y1 x2 y2 | arc cx cy x1 y1 x2 y2 dir
                                                  | circle cx cy r | spline x1 y1 x2 y2 ... | point x y
     sketch3d NAME ... end                        a 3D sketch; the same entries with x y z points
     sew NAME                                     the bodies read so far sewn into one body
     appearance r g b [texture]                   a colour (0-255) and an image (from the part file's folder) for the body before it
   '#' starts a comment. */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace HostStandIn
{
    public sealed partial class PartDocument
    {
        public static PartDocument Load(App app, string path)
        {
            var doc = new PartDocument(app, Path.GetFileNameWithoutExtension(path)) { PathName = Path.GetFullPath(path) };
            var lines = File.ReadAllLines(path).Select(l => l.Split('#')[0].Trim()).ToList();
            double unit = 1;
            BodyImpl last = null;
            for (int n = 0; n < lines.Count; n++)
            {
                var w = lines[n].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 0) continue;
                double[] Nums(int from) => w.Skip(from).Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
                V At(double[] a, int i) => new V(a[i], a[i + 1], a[i + 2]) * unit;
                try
                {
                    switch (w[0])
                    {
                        case "units": unit = w[1] == "mm" ? 0.001 : 1; break;
                        case "box":
                        {
                            var a = Nums(2);
                            last = Topo.Box(At(a, 0), new V(a[3] * unit, 0, 0), new V(0, a[4] * unit, 0), new V(0, 0, a[5] * unit));
                            doc.AddBody(w[1], last);
                            break;
                        }
                        case "cylinder":
                        {
                            var a = Nums(2);
                            last = Topo.Cone(At(a, 0), new V(a[3], a[4], a[5]), a[6] * unit, a[6] * unit, a[7] * unit);
                            doc.AddBody(w[1], last);
                            break;
                        }
                        case "sheet":
                        {
                            var a = Nums(2);
                            last = BodyImpl.Build(1, new[] { Topo.Quad(At(a, 0), At(a, 3), At(a, 6)) });
                            doc.AddBody(w[1], last);
                            break;
                        }
                        case "bspline":
                        {
                            int nu = int.Parse(w[2]), nv = int.Parse(w[3]);
                            var vals = Nums(4).ToList();
                            while (vals.Count < nu * nv * 3 && n + 1 < lines.Count)
                                vals.AddRange(lines[++n].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).Select(x => double.Parse(x, CultureInfo.InvariantCulture)));
                            var net = Enumerable.Range(0, nu * nv).Select(i => new V(vals[3 * i], vals[3 * i + 1], vals[3 * i + 2]) * unit).ToArray();
                            int ou = Math.Min(4, nu), ov = Math.Min(4, nv);
                            var s = new BSurf(ou, ov, Nurbs.Clamped(nu, ou), Nurbs.Clamped(nv, ov), nu, nv, net, null);
                            last = BodyImpl.Build(1, new[] { Topo.Rect(s, new[] { 0, 1.0, 0, 1 }, true) });
                            doc.AddBody(w[1], last);
                            break;
                        }
                        case "sketch": case "sketch3d":
                        {
                            bool is3d = w[0] == "sketch3d";
                            var plane = is3d ? null : doc.Features.OfType<PlaneFeature>().First(p => p.Name == (w.Length > 2 ? w[2] : "Front") + " Plane");
                            var sk = new SketchFeature(doc, w[1], is3d, plane?.Frame, plane);
                            int d = is3d ? 3 : 2;
                            for (n++; n < lines.Count && lines[n] != "end"; n++)
                            {
                                var e = lines[n].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                                if (e.Length == 0) continue;
                                var a = e.Skip(1).Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
                                V Pt(int i) => (d == 3 ? new V(a[i], a[i + 1], a[i + 2]) : new V(a[i], a[i + 1], 0)) * unit;
                                PointImpl P(int i) => sk.Point(Pt(i), true);
                                switch (e[0])
                                {
                                    case "line": sk.Segs.Add(new SegLine(sk, P(0), P(d))); break;
                                    case "arc":
                                        V c = Pt(0), s0 = Pt(d), s1 = Pt(2 * d);
                                        var normal = is3d ? (s0 - c).Cross(s1 - c) : new V(0, 0, 1);
                                        sk.Segs.Add(new SegArc(sk, P(0), P(d), P(2 * d), normal, is3d ? 1 : (int)a[2 * d + d]));
                                        break;
                                    case "circle":
                                        var cp = P(0); var on = sk.Point(cp.P + new V(a[d] * unit, 0, 0), false);
                                        sk.Segs.Add(new SegArc(sk, cp, on, on, new V(0, 0, 1), 1));
                                        break;
                                    case "spline": sk.Segs.Add(new SegSpline(sk, Enumerable.Range(0, a.Length / d).Select(i => P(i * d)).ToList(), null)); break;
                                    case "point": P(0); break;
                                    default: throw new FormatException("unknown sketch entry '" + e[0] + "'");
                                }
                            }
                            doc.Features.Add(sk);
                            break;
                        }
                        case "sew":
                        {
                            var given = doc.Features.OfType<BodyFeature>().ToList();
                            last = Topo.Sew(given.SelectMany(f => f.Given).SelectMany(b => b.Faces).Select(f => BodyImpl.SpecOf(f)).ToList(), 1e-7);
                            last.Kind = last.Edges.All(x => x.Co.Count == 2) ? 0 : 1;
                            foreach (var f in given) doc.Features.Remove(f);
                            doc.AddBody(w[1], last);
                            break;
                        }
                        case "appearance":
                        {
                            var a = w.Skip(1).Take(3).Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
                            var m = new RenderMaterialImpl { PrimaryColor = (int)a[0] | (int)a[1] << 8 | (int)a[2] << 16, TextureFilename = w.Length > 4 ? Path.Combine(Path.GetDirectoryName(doc.PathName), w[4]) : "" };
                            if (last != null) m.Entities.Add(last);
                            doc.Appearances.Add(m);
                            break;
                        }
                        default: throw new FormatException("unknown entry '" + w[0] + "'");
                    }
                }
                catch (Exception e) when (!(e is FormatException && e.Message.StartsWith("line")))
                {
                    throw new FormatException($"line {n + 1} of {path}: {e.Message}", e);
                }
            }
            doc.Rebuild();
            return doc;
        }

        void AddBody(string name, BodyImpl b)
        {
            var f = new BodyFeature(this, name);
            b.Name = name;
            f.Given.Add(b);
            Features.Add(f);
        }
    }
}
