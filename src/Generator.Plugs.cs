/*
 * Builds raised or recessed pieces for the shapes that span several faces and joins them into one
 * solid body. For each up-band shape, a prism is made from the outer boundary, and the hole prisms
 * are cut out of it. A copy of the layer over the faces the shape touches is then intersected with
 * that prism, which gives the shape's pieces. The pieces go into a copy of the target in one
 * matched boolean, with face ids marking which shape owns them. If that boolean gives nothing,
 * they go in one at a time, with retry passes that drop the shape that fails. The ok array, pieces
 * and pieceCopies are all indexed by the same shape order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    public static partial class Generator
    {
        /// <summary>
        /// The shapes that span several faces. Each shape becomes a piece of the layer over its own faces. The pieces are
        /// joined into the body in one boolean or one at a time. Shapes that do not take are handed back as remaining.
        /// </summary>
        static Body2 BuildPlugs(SldWorks app, Modeler modeler, SurfaceMapper mapper, IList<Face2> faces, Body2 target,
            List<ReliefRegion> regions, bool emboss, double h, ProgressThrottle report, CancellationToken ct, bool check,
            out List<ReliefRegion> remaining, out List<BodyPlacement> made, out List<Body2> plugTools, out string note)
        {
            // Every out value is set before the first return. plugTools stays null on each failure
            // path, and each failure hands back all regions as remaining.
            remaining = new List<ReliefRegion>(); made = new List<BodyPlacement>(); plugTools = null; note = null;
            var sw = System.Diagnostics.Stopwatch.StartNew();   // sections for the log: prisms, layers, pieces, their booleans
            if (target.GetType() != 0) { remaining = regions; return null; }  // only a single solid is handled here

            const int S1 = 0;
            const int S2 = 1;
            const int OpRemove = (int)swBodyOperationType_e.SWBODYCUT;
            const int OpAdd = (int)swBodyOperationType_e.SWBODYADD;
            const int OpIntersect = (int)swBodyOperationType_e.SWBODYINTERSECT;
            // The faces of shape j's pieces get the id FaceIdOwnerBase + j, so with three shapes
            // the ids are base, base+1 and base+2. Ids in that range are read back after the
            // single boolean.
            const int FaceIdOwnerBase = 0x20000000;
            var mu = (MathUtility)app.GetMathUtility();
            // Each prism is made k taller than the height hr of its shape.
            double k = ParallelEps;

            var layers = new Dictionary<string, Body2>();     // shared between the shapes
            int layersMade = 0;
            // Only regions in the Up band become pieces.
            var work = regions.Where(r => r.Band == BandSign.Up).ToList();
            remaining.AddRange(regions.Where(r => r.Band != BandSign.Up));

            // ---- 1. each shape its own piece: layer on its own faces cut to the shape; layers are shared between
            //         shapes over the same faces and the same height, and cut to each shape only after the copy
            var pieces = new List<(ReliefRegion Region, List<Body2> Pieces, SurfaceFrame Frame)>();
            int noPrism = 0, noLayer = 0, noPiece = 0;
            double tPrism = 0, tLayer = 0, tPiece = 0;
            var tm8 = System.Diagnostics.Stopwatch.StartNew();
            for (int i = 0; i < work.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                report.Send(emboss ? "Embossing: the shapes across faces" : "Debossing: the shapes across faces", i, work.Count);
                var r = work[i]; double hr = PerpAt(r, h);
                // the holes' prisms use the frame of the outer boundary's prism
                tm8.Restart();
                // The frame returned here is passed into every hole prism, so the holes are built
                // in the outer prism's frame.
                Body2 m0 = Prism(modeler, mu, mapper, r.Outer, hr + k, null, out var framePrism, out bool okP, out _);
                if (m0 != null)
                    foreach (var ha in r.Holes)
                    {
                        Body2 hp = Prism(modeler, mu, mapper, ha, hr + k, framePrism, out _, out bool okH, out _);
                        // Each hole prism is cut from the shape's prism. If a hole gives no prism
                        // or the cut gives no body, the whole shape is dropped.
                        object[] r1 = hp == null ? null : m0.Operations2(OpRemove, hp, out int _1) as object[];
                        // When a cut splits the prism, the body with the most faces is kept.
                        if (r1 == null || r1.Length == 0) { m0 = null; break; } else m0 = r1.Cast<Body2>().OrderByDescending(b => b.GetFaceCount()).First();
                    }
                tPrism += tm8.Elapsed.TotalSeconds;
                // A missing frame also counts as no prism, because the frame is needed for the
                // layer and for the placement.
                if (m0 == null || framePrism == null) { noPrism++; remaining.Add(r); continue; }

                // These are the indexes of the faces under the outer points, the hole points and
                // the centre. A sorted set drops duplicates and orders them, so points on faces 3,
                // 1, 3 and -1 give {1, 3}. Indexes outside the face list are skipped.
                var own = new SortedSet<int>();
                foreach (var q in r.Outer.Concat(r.Holes.SelectMany(x => x)).Concat(new[] { r.Centre }))
                { int fi = mapper.FaceAt(q); if (fi >= 0 && fi < faces.Count) own.Add(fi); }
                tm8.Restart();
                Body2 intr = own.Count == 0 ? null : LayerOverFaces(own.ToList(), hr, framePrism.Value);
                tLayer += tm8.Elapsed.TotalSeconds;
                if (intr == null) { noLayer++; remaining.Add(r); continue; }

                tm8.Restart();
                // The intersection runs on a copy, so the layer body is not consumed.
                object[] r2 = ((Body2)intr.Copy2(false)).Operations2(OpIntersect, m0, out int _2) as object[];
                tPiece += tm8.Elapsed.TotalSeconds;
                if (r2 == null || r2.Length == 0) { noPiece++; remaining.Add(r); continue; }
                // An intersection may return several bodies, and all of them are kept as pieces of
                // this shape.
                pieces.Add((r, r2.Cast<Body2>().ToList(), framePrism.Value));
            }
            if (pieces.Count == 0) { note = $"the shapes across faces: none could be made as a piece of its own faces' layer ({noPrism} without a prism, {noLayer} without a layer, {noPiece} without a piece)"; remaining = regions; return null; }

            // copies of the pieces, for the joins one by one and for the tools handed back
            var pieceCopies = pieces.Select(x => x.Pieces.Select(b => (Body2)b.Copy2(false)).ToList()).ToList();

            // ok[j] becomes true only when shape j's pieces are found in the final body.
            var ok = new bool[pieces.Count];
            Body2 acc = null;
            string plugVia = "one by one";
            var t9 = System.Diagnostics.Stopwatch.StartNew();

            // ---- 2a. every piece in one boolean: the faces of each shape's pieces carry an id of their own, and a shape
            //          whose id is still found on the result counts as taken. If nothing comes back, the pieces go
            //          one boolean at a time.
            if (PlugsOneBoolean && pieces.Count > 1)
            {
                var all = new List<Body2>();
                for (int j = 0; j < pieces.Count; j++)
                    foreach (var p in pieces[j].Pieces)
                    {
                        foreach (Face2 f in (object[])p.GetFaces()) f.SetFaceId(FaceIdOwnerBase + j);
                        all.Add(p);
                    }
                int _all = 0;
                string why = null; object rAll = null;
                // The boolean runs on a copy of the target, so the target is still unchanged for
                // the fallback and for the fault count compared in the check. Emboss adds the
                // pieces and deboss removes them.
                try { rAll = ((Body2)target.Copy2(false))
                        .MatchedBoolean4(emboss ? OpAdd : OpRemove, all.ToArray(), 0, null, null, 0, ref _all); }
                catch (Exception ex) { why = ex.Message; }
                // This path counts as a success only if at least one body comes back, and then the
                // largest body is kept.
                if (rAll is object[] rArr && rArr.OfType<Body2>().ToList() is var bl && bl.Count > 0)
                {
                    acc = BodyWriter.Largest(bl);
                    foreach (Face2 f in (object[])acc.GetFaces())
                    {
                        int id = f.GetFaceId();
                        // Any face still carrying shape j's id marks j as taken, and its id is
                        // cleared to 0. If the ids base and base+2 are found among three shapes,
                        // ok becomes {true, false, true}.
                        if (id >= FaceIdOwnerBase && id < FaceIdOwnerBase + pieces.Count) { ok[id - FaceIdOwnerBase] = true; f.SetFaceId(0); }
                    }
                    plugVia = "in one boolean";
                }
                else Log.Info("Relief", $"the shapes across faces: one boolean for {all.Count} piece(s) gave nothing ({why ?? "error " + _all}) — one by one");
            }

            // ---- 2b. the fallback: the pieces into the target one at a time, in order; a shape whose boolean does not
            //          take is put aside and the pass starts over, for at most six passes
            if (acc == null)
            {
                var bad = new HashSet<int>();
                for (int pass = 0; pass < 6; pass++)
                {
                    // Each pass starts again from a fresh copy of the target, so nothing from a
                    // failed pass carries over.
                    Body2 t = (Body2)target.Copy2(false);
                    int first = -1;
                    // The loop stops at the first shape whose piece gives no body. Every piece
                    // copy is copied again before use, so pieceCopies stays whole for the tools
                    // handed back.
                    for (int pi = 0; pi < pieces.Count && first < 0; pi++)
                    {
                        ct.ThrowIfCancellationRequested();
                        if (bad.Contains(pi)) continue;
                        foreach (Body2 pc in pieceCopies[pi])
                        {
                            Body2 nx = BodyWriter.Apply(t, (Body2)pc.Copy2(false), emboss ? OpAdd : OpRemove, out _);
                            if (nx == null) { first = pi; break; }
                            t = nx;
                        }
                    }
                    if (first < 0) { acc = t; break; }
                    // For example, if shape 1 fails in pass 0, it is put aside, and pass 1 joins
                    // every other shape. If failures still occur after six passes, acc stays null.
                    bad.Add(first);
                }
                if (acc != null) for (int pi = 0; pi < pieces.Count; pi++) ok[pi] = !bad.Contains(pi);
            }
            double tInto = t9.Elapsed.TotalSeconds;
            var t10 = System.Diagnostics.Stopwatch.StartNew();

            if (acc == null || !ok.Any(x => x)) { note = "the shapes across faces: their pieces could not be put into the body"; remaining = regions; return null; }
            if (check)
            {
                // The result is rejected only when it has faults and more faults than the target
                // itself. With a target count of 2, a result of 2 is kept and a result of 3 is
                // rejected.
                int chk = ((Body2)acc).Check2();
                if (chk > 0 && chk > ((Body2)target).Check2()) { note = $"the shapes across faces: the body check finds {chk} fault(s) after them — {FaultsAt(acc)}"; Log.Info("Relief", note); remaining = regions; return null; }
            }
            double tCheck = t10.Elapsed.TotalSeconds;
            plugTools = new List<Body2>();
            // Shapes that did not take go back as remaining. Each shape that took adds its piece
            // copies as tools and a placement built from its prism frame, with a scale of 1.
            for (int i = 0; i < pieces.Count; i++)
                if (!ok[i]) remaining.Add(pieces[i].Region);   // not taken
                else { plugTools.AddRange(pieceCopies[i]); made.Add(new BodyPlacement { Origin = pieces[i].Frame.Origin, Axis = pieces[i].Frame.Normal, X = pieces[i].Frame.X, Scale = 1 }); }
            Log.Info("Relief", $"straight walls: {made.Count} shape(s) across faces {plugVia} in {sw.Elapsed.TotalSeconds:0.0} s (prisms {tPrism:0.0}, {layersMade} layer(s) of their own faces {tLayer:0.0}, " +
                $"pieces {tPiece:0.0}, into the body {tInto:0.0}, {(check ? $"check {tCheck:0.0}" : "no check here")}; {remaining.Count} not made: {noPrism} without a prism, {noLayer} without a layer, " +
                $"{noPiece} without a piece, {ok.Count(x => !x)} that did not take)");
            note = $"straight walls: {made.Count} shape(s) in {sw.Elapsed.TotalSeconds:0.0} s";
            return acc;

            // A region's height in metres.
            double PerpAt(ReliefRegion r, double height) => r.Depth * height;
            // The layer of the target's own faces, the region's height thick, outside for an emboss
            // and inside for a deboss (the side whose box centre lies that way along the frame's
            // normal); made once per faces and height.
            Body2 LayerOverFaces(List<int> own, double height, SurfaceFrame at)
            {
                string key = string.Join(",", own) + "|" + height.ToString("R");
                if (layers.TryGetValue(key, out Body2 layer)) return layer;
                Body2 Side(int side) => modeler.CreateSheetFromFaces(own.Select(i => faces[i]).ToArray()) is Body2 sheet
                    ? modeler.ThickenSheet(sheet, height, side) as Body2 : null;
                double Up(Body2 b) => b?.GetBodyBox() is double[] box && box.Length >= 6
                    ? (new Vec3((box[0] + box[3]) / 2, (box[1] + box[4]) / 2, (box[2] + box[5]) / 2) - at.Origin).Dot(at.Normal) : double.NaN;
                Body2 one = Side(0), two = Side(1);
                double upOne = Up(one), upTwo = Up(two);
                if (double.IsNaN(upOne) || double.IsNaN(upTwo)) layer = double.IsNaN(upOne) ? two : one;
                else layer = upOne > upTwo == emboss ? one : two;
                if (layer != null) { layers[key] = layer; layersMade++; }
                return layer;
            }
        }
    }
}
