/*
 * Rebuilds one stretch of a face's boundary loop: Notched finds a crossed edge's shared cubic that
 * one of the face's edges lies along, cuts that cubic into new curve pieces at the face's notches,
 * and appends the pieces and the notch loops to the ring in the face edge's direction. The
 * remaining helpers stand alone. SavedBytes saves bodies to streams, totals their size and always
 * releases the streams. TagsKept checks how many faces carry an id and clears the ids on a
 * mismatch. OutlineGap returns the smallest distance between two closed polygons, or zero where
 * their sides cross.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.IO; using System.Linq; using System.Runtime.InteropServices; using System.Runtime.InteropServices.ComTypes; using System.Windows.Forms; using SolidWorks.Interop.sldworks; using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    internal static partial class SkinBuilder
    {
        // Lays a face's edge that runs along a crossed edge's shared cubic as pieces of that cubic,
        // broken by the face's notches, and adds them with the notches' own edges to the ring.
        private static bool Notched(Modeler modeler, Picked pf, Edge edge, double[] s, double[] e, double bodyTol, bool coAlongEdge,
            Dictionary<(long, long, long), V> vertexAt, Dictionary<string, E> edgeAt, List<V> vertices, List<E> edges, List<(E, int)> ring)
        {
            Vec3 start = new Vec3(s[0], s[1], s[2]);
            Vec3 end = new Vec3(e[0], e[1], e[2]);
            foreach (SharedFit shared in pf.Notches.Select(x => x.Item1.Edge).Distinct())
            {
                // The match distance is twice the larger of the cubic's and body's tolerance, with
                // a floor of 2e-05. For example, tolerances of 1e-06 and 1e-05 give 2e-05.
                double near = Math.Max(2e-05, 2d * Math.Max(shared.Tol, bodyTol));
                double ts = shared.ParamOf(start, out double offS);
                double te = shared.ParamOf(end, out double offE);
                if (AcrossTrace && (offS <= 100d * near || offE <= 100d * near))
                {
                    Log.Info("Relief", string.Format("skin dump: a face's edge against a crossed edge's cubic ({0:0.###} mm): its ends at {1:0.######} ({2:0.#} nm off) and {3:0.######} ({4:0.#} nm off), may be {5:0} nm off",
                        (shared.S - shared.E).Length * 1000d, ts, offS * 1e+09, te, offE * 1e+09, near * 1e+09));
                }
                // The cubic is skipped if either end of the face's edge is off it, or if both ends
                // project to one parameter and so span nothing.
                if (offS > near || offE > near || Math.Abs(te - ts) < 1e-09)
                    continue;

                // The parameters are ordered so the pieces always run the cubic's own way,
                // whichever way the face's edge runs.
                double t0 = Math.Min(ts, te);
                double t1 = Math.Max(ts, te);
                // Both ends can sit on the cubic while the edge leaves it in between. Checking the
                // cubic's midpoint against the edge rejects that case, and a missing result counts
                // as off.
                Vec3 mid = shared.At((t0 + t1) / 2d);
                double[] onEdge = ((IEdge)edge).GetClosestPointOn(mid.X, mid.Y, mid.Z) as double[];
                double midOff = onEdge != null && onEdge.Length >= 3 ? (new Vec3(onEdge[0], onEdge[1], onEdge[2]) - mid).Length : double.MaxValue;
                if (AcrossTrace && midOff > near)
                {
                    Log.Info("Relief", string.Format("skin dump: … the cubic's point half-way between lies {0:0.###} µm off the edge: not this edge", midOff * 1e+06));
                }
                if (midOff > near)
                    continue;

                // Only notches lying wholly within the span are kept, with 1e-09 slack, sorted by
                // start so that gaps and notches alternate.
                List<(Across, bool)> inside = pf.Notches
                    .Where(x => x.Item1.Edge == shared && x.Item1.SLow >= t0 - 1e-09 && x.Item1.SHigh <= t1 + 1e-09)
                    .OrderBy(x => x.Item1.SLow)
                    .ToList();
                if (AcrossTrace)
                {
                    Log.Info("Relief", string.Format("skin dump: an edge of a face with notches lies on a crossed edge's cubic from {0:0.######} to {1:0.######} ({2:0.###} mm): {3} notch(es) in it; ",
                        t0, t1, (shared.At(t0) - shared.At(t1)).Length * 1000d, inside.Count)
                        + "the face's notches on that cubic: "
                        + string.Join(", ", pf.Notches.Where(x => x.Item1.Edge == shared)
                            .Select(x => string.Format("{0:0.######} … {1:0.######}{2}", x.Item1.SLow, x.Item1.SHigh, x.Item2 ? " (stands here)" : ""))));
                }
                if (inside.Count == 0)
                    continue;

                // These sets are copied before any piece is added, so the sets passed to NotchRing
                // hold only edges and vertices that existed beforehand.
                HashSet<E> known = new HashSet<E>(edges);
                HashSet<V> knownV = new HashSet<V>(vertices);
                List<E> pieces = new List<E>();
                // End vertex tolerances as they were before any piece raised them.
                Dictionary<V, double> tolWas = new Dictionary<V, double>();
                // The first piece starts at whichever end of the face's edge has the lower
                // parameter.
                V from = VertexFor(vertexAt, vertices, ts < te ? s : e);
                double fromT = t0;
                // The loop runs once more than there are notches, making one piece per gap. With
                // t0 = 0.1, t1 = 0.9 and notches at 0.2–0.3 and 0.6–0.7, the pieces are 0.1–0.2,
                // 0.3–0.6 and 0.7–0.9.
                for (int v = 0; v <= inside.Count; v++)
                {
                    double upTo = v < inside.Count ? inside[v].Item1.SLow : t1;
                    V to = v < inside.Count ? inside[v].Item1.VLow : VertexFor(vertexAt, vertices, ts < te ? e : s);
                    E piece = null;
                    // A span of 1e-09 or less, or a failed sub-curve, leaves the piece null. That
                    // makes the whole cubic be passed over below.
                    if (upTo - fromT > 1e-09 && shared.Sub(fromT, upTo, out var controls, out var knots))
                    {
                        double stray = 0d;
                        if (pf.Ns != null)
                        {
                            // Nine evenly spaced points of the piece, at parameters 0, 1/8, …, 1,
                            // are projected onto the face's surface. The largest distance found is
                            // how far the piece strays from the face.
                            Vec3[] samples = new Vec3[9];
                            for (int i = 0; i < 9; i++)
                                samples[i] = SkinMath.CubicPoint(controls, knots, i / 8d);
                            var uv = pf.Ns.ProjectRun(samples);
                            for (int i = 0; i < 9; i++)
                                stray = Math.Max(stray, (pf.Ns.Point(uv[i].Item1, uv[i].Item2) - samples[i]).Length);
                        }
                        stray = Math.Max(stray, shared.FitOff);
                        // The piece's tolerance is raised only when it strays more than 3e-09, to
                        // twice the stray plus 5e-09. For example, a stray of 1e-06 gives
                        // 2.005e-06; otherwise -1 never wins.
                        double tol = Math.Max(Math.Max(shared.Tol, bodyTol), stray > 3e-09 ? 2d * stray + 5e-09 : -1d);
                        piece = new E
                        {
                            Curve = () => Cubic(modeler, controls, knots),
                            A = from,
                            B = to,
                            Tol = tol,
                            Along = true,
                            Uses = 1,
                            What = string.Format("a piece of the edge between two faces, {0} control points", controls.Length)
                        };
                        // Each end vertex's tolerance is only ever raised. It grows to the piece's
                        // tolerance and to cover any gap between the vertex and the piece's end
                        // control point.
                        foreach (var (vertex, at) in new (V, Vec3)[] { (from, controls[0]), (to, controls[controls.Length - 1]) })
                        {
                            double gap = (vertex.P - at).Length;
                            if (!tolWas.ContainsKey(vertex))
                                tolWas[vertex] = vertex.Tol;
                            if (tol > 0d)
                                vertex.Tol = Math.Max(vertex.Tol, tol);
                            if (gap > 3e-09)
                                vertex.Tol = Math.Max(vertex.Tol, 2d * gap + 5e-09);
                        }
                        edges.Add(piece);
                        // The key joins both end positions of the face's edge with the piece's
                        // index, so each piece is stored under its own key.
                        edgeAt[string.Format("notch|{0}|{1}|{2}", Key(s), Key(e), v)] = piece;
                    }
                    pieces.Add(piece);
                    // The next piece starts where this notch ends, at its high vertex and
                    // parameter.
                    if (v < inside.Count)
                    {
                        from = inside[v].Item1.VHigh;
                        fromT = inside[v].Item1.SHigh;
                    }
                }
                if (pieces.Any(x => x == null))
                {
                    // Pieces already added for this cubic are taken back out, and the end
                    // vertices get their earlier tolerances again.
                    for (int k = 0; k < pieces.Count; k++)
                    {
                        if (pieces[k] == null)
                            continue;
                        edges.Remove(pieces[k]);
                        string pieceKey = string.Format("notch|{0}|{1}|{2}", Key(s), Key(e), k);
                        if (edgeAt.TryGetValue(pieceKey, out E stored) && stored == pieces[k])
                            edgeAt.Remove(pieceKey);
                    }
                    foreach (KeyValuePair<V, double> was in tolWas)
                        was.Key.Tol = was.Value;
                    continue;
                }

                // When the face's edge runs the cubic's way, the pieces are added forward with
                // sense 1 and each notch is entered at its low vertex. Otherwise they are added
                // backward with sense -1 and each notch is entered at its high vertex.
                if (coAlongEdge == ts < te)
                {
                    for (int i = 0; i <= inside.Count; i++)
                    {
                        ring.Add((pieces[i], 1));
                        if (i < inside.Count)
                            ring.AddRange(NotchRing(inside[i].Item1, inside[i].Item2, inside[i].Item1.VLow, shared, known, knownV, modeler, vertexAt, vertices, edges));
                    }
                }
                else
                {
                    for (int i = inside.Count; i >= 0; i--)
                    {
                        ring.Add((pieces[i], -1));
                        if (i > 0)
                            ring.AddRange(NotchRing(inside[i - 1].Item1, inside[i - 1].Item2, inside[i - 1].Item1.VHigh, shared, known, knownV, modeler, vertexAt, vertices, edges));
                    }
                }
                // Only the first cubic that yields a full set of pieces is used; false means none
                // did.
                return true;
            }
            return false;
        }

        /// <summary>The vertex at p: points whose Key matches share one V, new ones are added to the list too.</summary>
        private static V VertexFor(Dictionary<(long, long, long), V> vertexAt, List<V> vertices, double[] p)
        {
            if (!vertexAt.TryGetValue(Key(p), out V v)) { vertexAt[Key(p)] = v = new V { P = new Vec3(p[0], p[1], p[2]) }; vertices.Add(v); }
            return v;
        }

        /// <summary>
        /// The rim of one side of an overlap: its edges and vertices are recorded once (known and
        /// knownV hold those seen before), the side is marked done, and the edges come back in
        /// order from vin, each with its walk direction.
        /// </summary>
        private static List<(E, int)> NotchRing(Across over, bool onA, V vin, SharedFit shared, HashSet<E> known, HashSet<V> knownV,
            Modeler modeler, Dictionary<(long, long, long), V> vertexAt, List<V> vertices, List<E> edges)
        {
            var rim = onA ? over.RimA : over.RimB;
            foreach (var q in rim)
            {
                if (known.Add(q.Item1)) edges.Add(q.Item1);
                if (knownV.Add(q.Item2)) vertices.Add(q.Item2);
                if (knownV.Add(q.Item3)) vertices.Add(q.Item3);
            }
            if (onA) over.DoneA = true; else over.DoneB = true;
            return rim[0].Item2 == vin ? rim.Select(x => (x.Item1, 1)).ToList()
                                       : rim.AsEnumerable().Reverse().Select(x => (x.Item1, -1)).ToList();
        }

        private static long SavedBytes(IEnumerable<Body2> bodies)
        {
            // Null bodies are dropped, and a null result from saving counts as zero bytes.
            List<IStream> streams = FeatureCache.SaveBodies(bodies.Where(b => b != null).ToList());
            if (streams == null)
                return 0L;
            try
            {
                return FeatureCache.SavedSize(streams);
            }
            finally
            {
                // The streams are released even if measuring their size throws.
                FeatureCache.Release(streams);
            }
        }

        private static bool TagsKept(Body2 solid, int tagged)
        {
            // A null face list is treated as no faces.
            List<Face2> faces = ((object[])((IBody2)solid).GetFaces() ?? new object[0]).Cast<Face2>().ToList();
            // Only positive ids count as tags. If their count differs, every nonzero id, negative
            // ones too, is cleared and false is returned.
            if (faces.Count(f => ((IFace2)f).GetFaceId() > 0) == tagged)
                return true;
            foreach (Face2 face in faces)
            {
                if (((IFace2)face).GetFaceId() != 0)
                    ((IFace2)face).SetFaceId(0);
            }
            return false;
        }

        /// <summary>
        /// Null is never added, nothing is kept when _held is null, and the argument is returned so
        /// the call can wrap an expression.
        /// </summary>
        private static T Hold<T>(T o) where T : class
        {
            if (o != null)
                _held?.Add(o);
            return o;
        }

        private static double OutlineGap(Vec2[] a, Vec2[] b)
        {
            // Gives the distance from r to segment pq by clamping the projection to the segment. A
            // segment shorter than 1e-12 is treated as its start point p.
            double Seg(Vec2 p, Vec2 q, Vec2 r)
            {
                Vec2 d = q - p;
                double len2 = d.X * d.X + d.Y * d.Y;
                double t = len2 < 1e-24 ? 0d : Math.Max(0d, Math.Min(1d, ((r.X - p.X) * d.X + (r.Y - p.Y) * d.Y) / len2));
                double dx = p.X + t * d.X - r.X;
                double dy = p.Y + t * d.Y - r.Y;
                return Math.Sqrt(dx * dx + dy * dy);
            }
            // The sign tells which side of line pq the point r lies on, and zero means r is on the
            // line.
            double Side(Vec2 p, Vec2 q, Vec2 r)
            {
                return (q.X - p.X) * (r.Y - p.Y) - (q.Y - p.Y) * (r.X - p.X);
            }

            double best = double.MaxValue;
            for (int i = 0; i < a.Length; i++)
            {
                Vec2 a0 = a[i];
                // The modulo wraps the last point back to the first, so each outline is closed.
                Vec2 a1 = a[(i + 1) % a.Length];
                for (int j = 0; j < b.Length; j++)
                {
                    Vec2 b0 = b[j];
                    Vec2 b1 = b[(j + 1) % b.Length];
                    // Only a strict crossing returns at once. Touching or collinear sides fall
                    // through, and the endpoint distances then give zero.
                    if (Side(a0, a1, b0) * Side(a0, a1, b1) < 0d && Side(b0, b1, a0) * Side(b0, b1, a1) < 0d)
                        return 0d;
                    // For sides that do not cross, the nearest approach always involves an
                    // endpoint, so four point-to-segment distances suffice.
                    best = Math.Min(best, Math.Min(Math.Min(Seg(a0, a1, b0), Seg(a0, a1, b1)), Math.Min(Seg(b0, b1, a0), Seg(b0, b1, a1))));
                }
            }
            // If either outline is empty, no pairs are compared and double.MaxValue is returned.
            return best;
        }
    }
}
