/*
 * Reads picks off model edges, faces and vertices and writes a 3D-sketch spline between two picks,
 * with its ends held by relations. Between and Connect turn picked edges into pairs of picks,
 * built with Row, EndPick, SideEdge and Outward. ReadEnd, ReadAlong and ReadSpline turn a pick
 * into a BlendEnd (point, tangent, curvature) for planning. WriteHeld draws the spline and shapes
 * its end handles towards the plan's leg lengths. It then reads the end points again and only
 * after that adds coincident, tangency and curvature relations, through one WriteContext shared by
 * Hold and the AddEnd helpers. SketchManager.AddToDB is put back to its former value after every
 * write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    // The 3D-sketch side of Blend Curve: the picks read off edges and faces, the
    // spline written between two of them, and the relations that hold it there.
    internal static class BlendCurveSketch
    {
        // An edge that leaves a vertex within this many degrees of the picked edge's
        // own line runs on from it; only one further off is a side.
        public const double SideCornerDeg = 20;

        // How near a point has to be to lie on a curve: a hundredth of a millimetre.
        private const double OnCurve = 1e-5;

        /// <summary>
        /// Relation types given by number rather than by a named member; Hold passes them to
        /// AddRelation exactly like the named ones.
        /// </summary>
        private const swConstraintType_e EqualCurvature = (swConstraintType_e)61;
        private const swConstraintType_e TangentToFace = (swConstraintType_e)63;
        private const swConstraintType_e CurvatureToFace = (swConstraintType_e)80;

        /// <summary>
        /// Draws a spline from a to b and holds its ends; orderA and orderB are each end's
        /// continuity as the checks below read them: 0 position only, 1 tangency, 2 or more
        /// curvature. When given, plan supplies rows of control points whose end legs set the
        /// handle lengths. The result carries the spline, the count of relations taken, a Legs
        /// report and a Note; Note stays null only when nothing was recorded.
        /// </summary>
        public static BlendCurveWritten WriteHeld(ModelDoc2 doc, Sketch sketch, BlendCurvePick a, BlendCurvePick b,
            int orderA, int orderB, List<Vec3[]> plan = null)
        {
            Vec3 Pos(SketchPoint point) => new Vec3(point.X, point.Y, point.Z);
            // A handle direction is set as spherical angles: the radial angle in the XY plane is
            // atan2(y, x) and the polar angle is asin(z). z is clamped to [-1, 1] so that rounding
            // past 1 gives no NaN; for example, travel (0, 0, 1) gives radial 0 and polar π/2.
            void Aim(SplineHandle handle, Vec3 travel)
            {
                handle.TangentDriving = true;
                handle.TangentRadialDirection = Math.Atan2(travel.Y, travel.X);
                handle.TangentPolarDirection = Math.Asin(Math.Max(-1, Math.Min(1, travel.Z)));
            }
            // For example, a wanted 30 mm leg fits a 30.5 mm result at 1 degree off, because the
            // allowance is 0.6 mm, but it does not fit 31 mm.
            bool Fits(Vec3 got, Vec3 want) => Math.Abs(got.Length - want.Length) < 0.02 * want.Length && Deg(got, want) < 2;

            var w = new BlendCurveWritten();
            var notes = new List<string>();
            // The caller's AddToDB setting, kept so that every write below can switch it on and
            // put it back in a finally, even when a call throws.
            SketchManager sm = doc.SketchManager;
            bool addToDb = sm.AddToDB;

            // The ends' tangents along the curve: out of a's pick, and into b's against
            // b's own outward direction.
            Vec3? outA = orderA >= 1 ? a.Out : (Vec3?)null,
                  inB = orderB >= 1 && b.Out != null ? -b.Out.Value : (Vec3?)null;
            // The leg lengths the plan gives the two ends (an even cubic without a plan).
            double legAsked = 0, legBsked = 0;
            // Held only when both ends have a direction (order at least 1, and b with an Out) and
            // HeldLegs finds two legs longer than zero; otherwise the ends are only aimed.
            bool held = outA != null && inB != null
                && HeldLegs(a.Point, outA.Value, b.Point, inB.Value, plan, false, out legAsked, out legBsked);
            // An end's tangent is three times its leg, the same rule SplineLegs reads back: a 10
            // mm leg gives a 30 mm tangent vector.
            Vec3 toA = held ? outA.Value.Normalized() * (3 * legAsked) : new Vec3();
            Vec3 toB = held ? inB.Value.Normalized() * (3 * legBsked) : new Vec3();
            // When held, the second point lies a full tangent out from a, so the two-point spline
            // leaves a already in its wanted direction; otherwise the spline is drawn straight
            // from a to b.
            Vec3 make = held ? a.Point + toA : b.Point;

            // Drawn first from a along its leg; the far end is moved onto b afterwards.
            sm.AddToDB = true;
            try
            {
                // With AddToDB on, SOLIDWORKS takes the points as given instead of snapping them
                // to nearby geometry; the finally restores the caller's setting even when creation
                // throws.
                w.Spline = sm.CreateSpline2(new[] { a.Point.X, a.Point.Y, a.Point.Z, make.X, make.Y, make.Z }, false);
            }
            finally { sm.AddToDB = addToDb; }
            // Nothing is related when no spline came back: the note is the whole result.
            if (w.Spline == null) { w.Note = "SOLIDWORKS made no spline between the two ends"; return w; }

            // Which end of the spline is which: from the pick points, not from the
            // order the spline reports.
            var tip = ((SketchSpline)w.Spline).GetPoints2() as object[];
            // Fewer than two points means the ends cannot be told apart, so the spline is returned
            // without shaping or relations.
            if (tip == null || tip.Length < 2) { w.Note = "the spline's end points were not found"; return w; }
            var p0 = (SketchPoint)tip[0];
            var p1 = (SketchPoint)tip[tip.Length - 1];
            var q0 = new Vec3(p0.X, p0.Y, p0.Z) - a.Point;
            double d0 = q0.Length;
            q0 = new Vec3(p1.X, p1.Y, p1.Z) - a.Point;
            // flipped means the spline's own first point is at b's end; the handle list below is
            // then read from its other end so that h0 still belongs to a.
            bool flipped = d0 > q0.Length;
            if (flipped) { var swap = p0; p0 = p1; p1 = swap; }
            // A held end with a holder is written 2e-6 short of its pick, back along its tangent.
            Vec3 writtenEndB = held && b.Holder != null ? b.Point - inB.Value.Normalized() * 2e-6 : b.Point;
            sm.AddToDB = true;
            try
            {
                // A null handle array becomes an empty list, which falls through to the note about
                // missing handle directions.
                var handles = ((((SketchSpline)w.Spline).GetSplineHandles() as object[] ?? new object[0])
                    .Cast<SplineHandle>()).ToList();
                if (handles.Count >= 2)
                {
                    var h0 = flipped ? handles[handles.Count - 1] : handles[0];
                    var h1 = flipped ? handles[0] : handles[handles.Count - 1];
                    if (held)
                    {
                        // a's handle drives its tangent before the far end is moved, so dragging
                        // the far point does not turn the spline away from a.
                        h0.TangentDriving = true;
                        // Opposing legs (a U turn) are not chased with b's end.
                        Vec3 wantedAtA = toA.Normalized();
                        // A dot product below -0.998 means the two legs point within about 3.6
                        // degrees of straight against each other. With such a U turn the far-end
                        // search is skipped, and b's direction is always set through its handle
                        // below.
                        bool uTurn = wantedAtA.Dot(toB.Normalized()) < -0.998;
                        // off0 is the tangent the spline now has at a; the report gives its leg (a
                        // third of it) in millimetres and its angle from the wanted one.
                        SplineTangents(w.Spline, a.Point, out Vec3 off0, out _);
                        string report = string.Format("a's leg {0:0.###}, {1:0.###} deg off",
                            off0.Length / 3 * 1000, Deg(off0, toA));
                        if (!uTurn)
                        {
                            // The far end moved until the spline's tangent there matches b's leg.
                            Vec3 tail = a.Point + (off0 + toB) * 0.5;
                            // At most eight moves of the far point. The loop stops early when the
                            // tangent at that end is within 1e-4 of b's leg length of the wanted
                            // value, or when the tangents cannot be read.
                            for (int att = 0; att < 8; att++)
                            {
                                p1.SetCoords(tail.X, tail.Y, tail.Z);
                                if (!SplineTangents(w.Spline, a.Point, out _, out Vec3 endTo))
                                    break;
                                report += string.Format("{0} {1:0.###}", att == 0 ? "; b's leg" : ",", endTo.Length / 3 * 1000);
                                var miss = endTo - toB;
                                if (miss.Length < 1e-4 * toB.Length) break;
                                // Each move goes half the remaining miss: if the end tangent comes
                                // out 20 mm short along b's leg, the far point moves 10 mm that
                                // way before the next reading.
                                tail = tail + (toB - endTo) * 0.5;
                            }
                            // b's handle drives its tangent from here, keeping the direction the
                            // search reached while the end is dragged onto b.
                            h1.TangentDriving = true;
                        }
                        // The far end is now placed at b's written point, with both handles
                        // driving so the tangents are meant to ride along.
                        p1.SetCoords(writtenEndB.X, writtenEndB.Y, writtenEndB.Z);
                        // Whether both ends kept their tangents with b's end in place; a
                        // tangent that did not stay is set again through its handle.
                        bool tailFits = SplineTangents(w.Spline, a.Point, out Vec3 wantiA, out Vec3 wantiB)
                            && (Pos(p1) - writtenEndB).Length < 1e-9;
                        string report2 = "drawn with its tangents";
                        // a's handle is aimed again only when the end did not land on b or a's
                        // tangent drifted out of the 2 percent / 2 degree allowance.
                        if (!tailFits || !Fits(wantiA, toA))
                        {
                            Aim(h0, outA.Value.Normalized());
                            report2 = "a's tangent did not stay: its direction through the handle, b's leg in proportion to a's";
                            SplineTangents(w.Spline, a.Point, out wantiA, out wantiB);
                        }
                        // b's handle is aimed whenever the end did not land, the legs form a U
                        // turn, or b's tangent is out of its allowance.
                        if (!tailFits || uTurn || !Fits(wantiB, toB))
                        {
                            Aim(h1, inB.Value.Normalized());
                            // b's magnitude scales with what a actually got: with toA at 30 mm,
                            // a's tangent read as 24 mm and toB at 45 mm, b is set to 36 mm. When
                            // a's tangent reads as zero, toB's own length is used.
                            h1.set_TangentMagnitude(1, wantiA.Length > 1e-9 ? toB.Length * wantiA.Length / toA.Length : toB.Length);
                            report2 = uTurn
                                ? (report2.StartsWith("drawn") ? "a drawn with its tangent, b's through its handle (a U turn)" : report2 + ", b's direction through its handle")
                                : (report2.StartsWith("drawn") ? "b's tangent did not stay: through its handle" : report2 + ", b's direction through its handle");
                            SplineTangents(w.Spline, a.Point, out wantiA, out wantiB);
                        }
                        // The legs are given in millimetres as a third of each end tangent, next
                        // to the lengths asked, followed by the shaping path and the search log.
                        w.Legs = string.Format("asked {0:0.###} / {1:0.###} mm, got {2:0.###} / {3:0.###} mm, {4:0.###} / {5:0.###} deg off ({6}{7}) [{8}]",
                            legAsked * 1000, legBsked * 1000, wantiA.Length / 3 * 1000, wantiB.Length / 3 * 1000,
                            Deg(wantiA, toA), Deg(wantiB, toB), report2, flipped ? ", spline from the end" : "", report);
                    }
                    else
                    {
                        // Unheld ends get only a direction through their handles; the lengths
                        // SOLIDWORKS chose are left as they are.
                        if (outA != null) Aim(h0, outA.Value.Normalized());
                        if (inB != null) Aim(h1, inB.Value.Normalized());
                    }
                }
                else if (outA != null || inB != null)
                {
                    // A COM failure anywhere in this shaping is kept as a note, and the spline
                    // still goes on to get its relations.
                    notes.Add("the spline has no handles to give its direction: it leaves towards its other end");
                }
            }
            catch (COMException e) { notes.Add("direction of the ends: " + e.Message.Trim()); }
            finally
            {
                // The points are read again: shaping the handles can have built the
                // spline afresh, and the relations below are put on these two.
                try
                {
                    // The ends are matched to a again by distance, as before shaping; when the
                    // points cannot be read, the earlier p0 and p1 are kept.
                    if (((SketchSpline)w.Spline).GetPoints2() is object[] tip2 && tip2.Length >= 2)
                    {
                        var r0 = (SketchPoint)tip2[0];
                        var r1 = (SketchPoint)tip2[tip2.Length - 1];
                        var t0 = new Vec3(r0.X, r0.Y, r0.Z) - a.Point;
                        double e0 = t0.Length;
                        t0 = new Vec3(r1.X, r1.Y, r1.Z) - a.Point;
                        if (e0 > t0.Length) { var swap = r0; r0 = r1; r1 = swap; }
                        p0 = r0;
                        p1 = r1;
                    }
                    // b's end back where it was written.
                    var at1 = new Vec3(p1.X, p1.Y, p1.Z) - writtenEndB;
                    // b's end is moved only when it sits more than 1e-9 from where it was written.
                    if (at1.Length > 1e-9) p1.SetCoords(writtenEndB.X, writtenEndB.Y, writtenEndB.Z);
                }
                catch (COMException e) { notes.Add("the end points after shaping: " + e.Message.Trim()); }
                // Restored here as well, because the shaping above switched AddToDB on again.
                sm.AddToDB = addToDb;
            }

            // One context for all the relation helpers, passed by reference, so their notes and
            // the relation count end up in the same result.
            var c = new WriteContext { rm = sketch.RelationManager, notes = notes, w = w, sketch = sketch, doc = doc, sm = sm };
            // Positions first for both ends, so that the tangency and curvature relations act on
            // ends that are already in place.
            AddEnd(a, p0, "the start", ref c);
            AddEnd(b, p1, "the end", ref c);
            // Each end's tangency reports whether it was taken; curvature is added only on top of
            // a tangency that held.
            bool crA = AddEndOrder(a, orderA, "the start", ref c);
            bool crB = AddEndOrder(b, orderB, "the end", ref c);
            // Curvature only after the tangency it builds on was taken.
            if (crA && orderA >= 2) AddEndCurvature(a, "the start", ref c);
            if (crB && orderB >= 2) AddEndCurvature(b, "the end", ref c);
            // The spline is relaxed once whenever either end asks for curvature; a failure to
            // relax only adds a note.
            if (orderA >= 2 || orderB >= 2) Relax(ref c);

            // The name's first two letters are dropped for the note, so swOverConstrained reads as
            // OverConstrained.
            int status = sketch.GetConstrainedStatus();
            if (status == (int)swConstrainedStatus_e.swOverConstrained
                || status == (int)swConstrainedStatus_e.swNoSolution
                || status == (int)swConstrainedStatus_e.swInvalidSolution)
                c.notes.Add("the sketch is " + ((swConstrainedStatus_e)status).ToString().Substring(2) + " with these relations");

            // All notes joined with semicolons, or null when none was made.
            c.w.Note = c.notes.Count > 0 ? string.Join("; ", c.notes) : null;
            return c.w;
        }

        // Degrees between two directions.
        private static double Deg(Vec3 p, Vec3 q)
        {
            // A zero-length vector counts as 0 degrees off, so LegFits on such a vector depends on
            // the length test alone; the cosine is clamped so that rounding cannot push Acos into
            // NaN.
            if (p.Length < 1e-15 || q.Length < 1e-15) return 0;
            return Math.Acos(Math.Max(-1, Math.Min(1, p.Normalized().Dot(q.Normalized())))) * 180 / Math.PI;
        }

        // The two ends' leg lengths: from a single-segment plan's end control points,
        // else from an even cubic between the ends. False when either leg vanishes.
        private static bool HeldLegs(Vec3 pFirst, Vec3 tFirst, Vec3 pLast, Vec3 tLast,
            List<Vec3[]> plan, bool planReversed, out double legFirst, out double legLast)
        {
            legFirst = legLast = 0;
            // Ends closer than 1e-9 give no legs, so the caller draws nothing held.
            if ((pLast - pFirst).Length < 1e-9) return false;
            if (plan == null || plan.Count == 0)
            {
                // Without a plan, one is built by LegRule.Section between the two ends with unit
                // tangents.
                plan = LegRule.Section(pFirst, tFirst.Normalized(), pLast, tLast.Normalized(),
                    LegProfile.Equal, 100, out _);
            }
            else if (planReversed)
            {
                // A reversed plan has its rows in reverse order and each row's points reversed, so
                // that its first control point lies at pFirst.
                plan = plan.AsEnumerable().Reverse().Select(q => q.Reverse().ToArray()).ToList();
            }

            // A single segment of degree last = count - 1 has an end derivative of last times its
            // first chord; its leg is a third of that. For example, six points with a 6 mm first
            // chord give a degree of 5, a leg of 10 mm and a 30 mm tangent.
            if (plan.Count == 1 && plan[0].Length >= 4)
            {
                var q = plan[0];
                int last = q.Length - 1;
                legFirst = (q[1] - q[0]).Length * last / 3.0;
                legLast = (q[last] - q[last - 1]).Length * last / 3.0;
            }
            else
            {
                var a = new BlendEnd { Point = pFirst, Tangent = tFirst.Normalized() };
                var b = new BlendEnd { Point = pLast, Tangent = tLast.Normalized() };
                // Several segments, or fewer than four points, fall back to BlendCurve.Even
                // between the ends, with both arguments at 1.
                BlendCurve.Even(a, b, 1, 1, out legFirst, out legLast);
            }
            // A leg of 1e-7 m or less counts as vanished.
            return legFirst > 1e-7 && legLast > 1e-7;
        }

        /// <summary>
        /// A spline's two leg lengths: a third of its drawn tangent at each end, the
        /// first at the end nearest nearFirst. False when the tangents could not be read.
        /// </summary>
        internal static bool SplineLegs(SketchSegment spline, Vec3 nearFirst, out double first, out double last)
        {
            // When the tangents cannot be read, both vectors stay zero, so both lengths come out
            // as 0 next to a false result.
            bool ok = SplineTangents(spline, nearFirst, out var vf, out var vl);
            first = vf.Length / 3;
            last = vl.Length / 3;
            return ok;
        }

        /// <summary>
        /// The drawn tangents of a spline at its two ends, scaled by its parameter span
        /// and pointing from the end nearest nearFirst towards the other. False when an
        /// end could not be evaluated.
        /// </summary>
        internal static bool SplineTangents(SketchSegment spline, Vec3 nearFirst, out Vec3 first, out Vec3 last)
        {
            first = last = new Vec3();
            try
            {
                var curve = (Curve)spline.GetCurve();
                // The parameter span t1 - t0 scales the derivatives, so the tangents are as for a
                // curve run over 0 to 1.
                curve.GetEndParams(out double t0, out double t1, out _, out _);
                if (!(curve.Evaluate2(t0, 1) is double[] e0) || e0.Length < 6) return false;
                if (!(curve.Evaluate2(t1, 1) is double[] e1) || e1.Length < 6) return false;
                // For example, a derivative of 0.05 per unit parameter over a span of 0.6 gives a
                // 0.03 m tangent, which is a 10 mm leg.
                var d0 = new Vec3(e0[3], e0[4], e0[5]) * (t1 - t0);
                var d1 = new Vec3(e1[3], e1[4], e1[5]) * (t1 - t0);
                var atA = new Vec3(e0[0], e0[1], e0[2]) - nearFirst;
                // When the curve's end is nearer nearFirst than its start, the tangents are
                // swapped and negated, so first leaves the near end and last arrives at the far
                // one.
                bool swap = atA.Length > (new Vec3(e1[0], e1[1], e1[2]) - nearFirst).Length;
                first = swap ? -d1 : d0;
                last = swap ? -d0 : d1;
                return true;
            }
            catch (COMException) { return false; }
        }

        /// <summary>
        /// The picks at count equal shares along one edge (a single one in the
        /// middle), from the edge's start, or from its end when fromEnd.
        /// </summary>
        public static List<BlendCurvePick> Row(Edge edge, Face2 face, int count, bool fromEnd)
        {
            // Asking for fewer than one pick gives null rather than an empty row.
            if (count < 1) return null;
            // For example, count 4 gives shares 0, 1/3, 2/3 and 1, and count 1 gives only 0.5;
            // fromEnd turns each share x into 1 - x.
            var shares = Enumerable.Range(0, count)
                .Select(k => count == 1 ? 0.5 : (double)k / (count - 1))
                .Select(x => fromEnd ? 1 - x : x)
                .ToList();
            return Row(edge, face, shares);
        }

        /// <summary>
        /// The picks at the given shares along one edge, in the shares' own order.
        /// A share at 0 or 1 is the end at that vertex; one at a half is marked as the
        /// edge's middle.
        /// </summary>
        public static List<BlendCurvePick> Row(Edge edge, Face2 face, IList<double> shares)
        {
            // The edge is sampled as a polyline in millimetres (scaled to metres just below); with
            // fewer than two samples, or a vertex missing, there is no row.
            var poly = WrapBuilder.EdgePoints(edge, 0.5, 0.001);
            var v0 = (Vertex)edge.GetStartVertex();
            var v1 = (Vertex)edge.GetEndVertex();
            if (poly == null || poly.Count < 2 || v0 == null || v1 == null) return null;
            var up = poly.Select(p => p * 0.001).ToList();   // metres, the picks' own space
            double[] sp = (double[])v0.GetPoint();
            // The polyline is turned so that it starts at the start vertex, which makes share 0
            // that vertex whatever order the samples came in.
            if ((up[0] - new Vec3(sp[0], sp[1], sp[2])).Length
                > (up[up.Count - 1] - new Vec3(sp[0], sp[1], sp[2])).Length) up.Reverse();
            var prefix = new double[up.Count];
            // prefix[i] is the arc length from the start to sample i, so a share maps to a length
            // along the polyline.
            for (int i = 1; i < up.Count; i++) prefix[i] = prefix[i - 1] + (up[i] - up[i - 1]).Length;
            var row = new List<BlendCurvePick>();
            foreach (double share in shares)
            {
                double s = Math.Max(0, Math.Min(1, share));
                double target = s * prefix[up.Count - 1];
                // The first chord that reaches the share, and where on it.
                int j = 1;
                while (j < up.Count - 1 && prefix[j] < target) j++;
                // With chord lengths 4 and 6 (prefix 0, 4, 10), share 0.5 targets 5. That is on
                // the second chord at (5 - 4) / 6 = 1/6 of its length; a chord of zero length
                // takes its start.
                double along = prefix[j] > prefix[j - 1] ? (target - prefix[j - 1]) / (prefix[j] - prefix[j - 1]) : 0;
                // Shares at 0 or 1 (within 1e-9) become EndPick picks, which can lie along a side
                // edge rather than on this edge.
                if (s < 1e-9) { row.Add(EndPick(edge, face, v0)); continue; }        // the start vertex
                if (s > 1 - 1e-9) { row.Add(EndPick(edge, face, v1)); continue; }    // the end vertex
                var pick = new BlendCurvePick { Edge = edge, Face = face, Point = up[j - 1] + (up[j] - up[j - 1]) * along };
                // Only a share within 1e-9 of 0.5 is marked Middle; AddEnd then holds it with the
                // at-middle relation instead of a holder curve.
                if (Math.Abs(s - 0.5) < 1e-9) pick.Middle = true;   // the edge's middle
                // Out is null when Outward cannot tell which side of the edge leaves the face.
                pick.Out = Outward(edge, face, pick.Point);
                row.Add(pick);
            }
            return row;
        }

        /// <summary>
        /// The two rows, the second reversed when pairing its ends crosswise with the
        /// first's is shorter - the other way round when reverse. Null when an edge
        /// did not read.
        /// </summary>
        public static List<BlendCurvePick>[] Rows(Edge edgeA, Face2 faceA, Edge edgeB, Face2 faceB, int count, bool reverse)
        {
            var rowA = Row(edgeA, faceA, count, false);
            var rowB = Row(edgeB, faceB, count, false);
            if (rowA == null || rowB == null) return null;
            // Pairing A's ends with B's directly and crosswise: for example, direct 50 + 50
            // against crossed 10 + 10 makes the crossed pairing shorter.
            double direct = (rowA[0].Point - rowB[0].Point).Length + (rowA[count - 1].Point - rowB[count - 1].Point).Length;
            double crossed = (rowA[0].Point - rowB[count - 1].Point).Length + (rowA[count - 1].Point - rowB[0].Point).Length;
            // B is built again from its end when crossing is shorter, unless reverse is set; with
            // reverse set the choice is turned the other way.
            if (crossed < direct != reverse) rowB = Row(edgeB, faceB, count, true);
            return new[] { rowA, rowB };
        }

        /// <summary>
        /// Gives every pick across a face, away from a vertex and the edge's middle,
        /// its isoparametric holder - once.
        /// </summary>
        public static void Holders(ModelDoc2 doc, Sketch sketch, IEnumerable<BlendCurvePick> picks)
        {
            // Only picks across a face, away from a vertex and the middle, and without a holder
            // yet. IsoThrough may return null, which leaves AddEnd to try again when it writes.
            foreach (var pick in picks)
                if (pick.Across && pick.Vertex == null && !pick.Middle && pick.Holder == null)
                    pick.Holder = IsoThrough(doc, sketch, pick.Face, pick.Edge, pick.Point);
        }

        private static Vec3 Of(Vertex v)
        {
            double[] p = (double[])v.GetPoint();
            return new Vec3(p[0], p[1], p[2]);
        }

        /// <summary>
        /// One of the edge's faces: the first, or the second when other and there is one.
        /// Null for an edge without a face.
        /// </summary>
        public static Face2 FaceOf(Edge edge, bool other = false)
        {
            // Faces come in the order GetTwoAdjacentFaces2 gives them; asking for the other face
            // of a one-face edge gives the first.
            var faces = (edge.GetTwoAdjacentFaces2() as object[] ?? new object[0]).OfType<Face2>().ToList();
            if (faces.Count == 0) return null;
            return faces[other && faces.Count > 1 ? 1 : 0];
        }

        /// <summary>
        /// A pick at an edge's vertex that runs along the edge, with the face's other
        /// edge at that vertex as the one it crosses (not a second edge on the same
        /// two vertices that is the picked edge itself).
        /// </summary>
        public static BlendCurvePick AlongPick(Edge edge, Vertex vertex)
        {
            Vec3 at = Of(vertex);
            // Out is the edge's tangent leaving the vertex into the edge, or null when the edge's
            // end cannot be read there.
            var along = ReadAlong(edge, at, true);
            var pick = new BlendCurvePick { Edge = edge, Vertex = vertex, Point = at, Out = along?.Tangent };
            Face2 face = FaceOf(edge);
            if (face == null) return pick;
            Vec3 start = Of((Vertex)edge.GetStartVertex());
            Vec3 end = Of((Vertex)edge.GetEndVertex());
            var poly = WrapBuilder.EdgePoints(edge, 1, 0.001);
            // The edge's middle sample, in metres, marks which of two edges sharing both vertices
            // is this one; without samples, the midpoint of the vertices is used.
            Vec3 middle = poly != null && poly.Count > 0 ? poly[poly.Count / 2] * 0.001 : (start + end) * 0.5;
            foreach (Edge other in face.GetEdges() as object[] ?? new object[0])
            {
                var o0 = (Vertex)other.GetStartVertex();
                var o1 = (Vertex)other.GetEndVertex();
                if (o0 == null || o1 == null) continue;
                Vec3 p0 = Of(o0), p1 = Of(o1);
                // Only edges of the face that touch the pick's vertex are looked at.
                if ((p0 - at).Length > 1e-9 && (p1 - at).Length > 1e-9) continue;
                // An edge on the same two vertices is skipped when its middle sample is within
                // 1e-7 m of this edge's middle, being this edge itself; a differing middle makes
                // it a separate edge that can be crossed.
                bool sameEnds = (p0 - start).Length < 1e-9 && (p1 - end).Length < 1e-9
                    || (p0 - end).Length < 1e-9 && (p1 - start).Length < 1e-9;
                if (sameEnds)
                {
                    var otherPoly = WrapBuilder.EdgePoints(other, 1, 0.001);
                    if (otherPoly == null || otherPoly.Count == 0) continue;
                    if ((otherPoly[otherPoly.Count / 2] * 0.001 - middle).Length < 1e-7) continue;
                }
                // The first touching edge found in the face's edge order becomes the crossed edge;
                // when none is found, AlongFace and AlongCross stay null.
                pick.AlongFace = face;
                pick.AlongCross = other;
                break;
            }
            return pick;
        }

        // The edge's unit tangent at a point on it; null when it cannot be read.
        internal static Vec3? EdgeTangent(Edge edge, Vec3 at)
        {
            try
            {
                var curve = (Curve)edge.GetCurve();
                if (curve == null) return null;
                // When the point does not land on the curve, ReverseEvaluate's raw parameter is
                // used without that check.
                double t = ParamAt(curve, at);
                if (double.IsNaN(t)) t = curve.ReverseEvaluate(at.X, at.Y, at.Z);
                if (!(curve.Evaluate2(t, 1) is double[] d) || d.Length < 6) return null;
                var tangent = new Vec3(d[3], d[4], d[5]);
                // The direction follows the curve's own parameter, not any pick, so callers that
                // compare it with another tangent use its absolute dot product.
                return tangent.Length < 1e-300 ? (Vec3?)null : tangent.Normalized();
            }
            catch (COMException) { return null; }
        }

        // Whether two edges are the same: the same two vertices, either way round, and
        // the same middle.
        internal static bool Same(Edge a, Edge b)
        {
            var a0 = (Vertex)a.GetStartVertex();
            var a1 = (Vertex)a.GetEndVertex();
            var b0 = (Vertex)b.GetStartVertex();
            var b1 = (Vertex)b.GetEndVertex();
            if (a0 == null || a1 == null || b0 == null || b1 == null) return false;
            Vec3 pa0 = Of(a0), pa1 = Of(a1), pb0 = Of(b0), pb1 = Of(b1);
            // The vertices match within 1e-9, in either order.
            bool ends = (pa0 - pb0).Length < 1e-9 && (pa1 - pb1).Length < 1e-9
                || (pa0 - pb1).Length < 1e-9 && (pa1 - pb0).Length < 1e-9;
            if (!ends) return false;
            var polyA = WrapBuilder.EdgePoints(a, 1, 0.001);
            var polyB = WrapBuilder.EdgePoints(b, 1, 0.001);
            if (polyA == null || polyB == null || polyA.Count == 0 || polyB.Count == 0) return false;
            // The middle samples must agree within 1e-4 in the samples' own units, the same
            // tolerance AlongPick applies after scaling to metres.
            return (polyA[polyA.Count / 2] - polyB[polyB.Count / 2]).Length < 1e-4;
        }

        /// <summary>
        /// The edge of the face that leaves this vertex as a side: not the picked edge
        /// itself nor one of notThese, and more than SideCornerDeg off the picked
        /// edge's own line. Null when there is none.
        /// </summary>
        public static Edge SideEdge(Face2 face, Edge edge, Vertex vertex, IList<Edge> notThese = null)
        {
            Vec3 at = Of(vertex);
            // With no readable tangent of the picked edge at the vertex, no side can be told.
            Vec3? along = EdgeTangent(edge, at);
            if (along == null) return null;
            foreach (Edge side in face.GetEdges() as object[] ?? new object[0])
            {
                var s0 = (Vertex)side.GetStartVertex();
                var s1 = (Vertex)side.GetEndVertex();
                if (s0 == null || s1 == null) continue;
                // Only edges with a vertex at the pick's vertex are looked at, and never the
                // picked edge or an excluded one.
                if ((Of(s0) - at).Length > 1e-9 && (Of(s1) - at).Length > 1e-9) continue;
                if (Same(side, edge)) continue;
                if (notThese != null && notThese.Any(x => Same(x, side))) continue;
                Vec3? leaves = EdgeTangent(side, at);
                // cos 20° is about 0.940: an edge at 90 degrees (dot 0) is a side, while one at 10
                // or 170 degrees (|dot| 0.985) runs on along the same line. The first side in face
                // order wins.
                if (leaves != null && Math.Abs(leaves.Value.Dot(along.Value)) < Math.Cos(SideCornerDeg * Math.PI / 180))
                    return side;
            }
            return null;
        }

        // The face's unit normal at a point: evaluated there, else from the surface's
        // parameter derivatives at the nearest point on the face.
        internal static Vec3? NormalAt(Face2 face, Vec3 at)
        {
            var surface = (Surface)face.GetSurface();
            // The normal is taken only when its length is over 0.5, near unit; otherwise the
            // surface's parameter derivatives are tried.
            if (surface.EvaluateAtPoint(at.X, at.Y, at.Z) is double[] n && n.Length >= 3)
            {
                var normal = new Vec3(n[0], n[1], n[2]);
                if (normal.Length > 0.5) return normal.Normalized();
            }
            // The closest point's fourth and fifth values are read as its u and v.
            if (!(face.GetClosestPointOn(at.X, at.Y, at.Z) is double[] foot) || foot.Length < 5) return null;
            if (surface.Evaluate(foot[3], foot[4], 1, 1) is double[] d && d.Length >= 9)
            {
                // The cross product of the two first-derivative triples gives the normal; its sign
                // can be either way, which Outward does not rely on, since it finds the side by
                // stepping.
                var cross = new Vec3(d[3], d[4], d[5]).Cross(new Vec3(d[6], d[7], d[8]));
                if (cross.Length > 1e-12) return cross.Normalized();
            }
            if (surface.Evaluate(foot[3], foot[4], 0, 0) is double[] p && p.Length >= 6)
            {
                // The last three values of a plain evaluation are taken as a normal when they are
                // near unit length.
                var last = new Vec3(p[p.Length - 3], p[p.Length - 2], p[p.Length - 1]);
                if (last.Length > 0.5) return last.Normalized();
            }
            return null;
        }

        /// <summary>
        /// The way out of the face across the edge at a point: across the edge in the
        /// face's tangent plane, towards the side where a small step leaves the face.
        /// Null when neither side tells.
        /// </summary>
        public static Vec3? Outward(Edge edge, Face2 face, Vec3 at)
        {
            double Off(Vec3 q)
            {
                // The distance from a point to the face; an unreadable closest point gives
                // MaxValue, so that side looks off the face.
                if (!(face.GetClosestPointOn(q.X, q.Y, q.Z) is double[] n) || n.Length < 3) return double.MaxValue;
                return (new Vec3(n[0], n[1], n[2]) - q).Length;
            }
            try
            {
                Vec3? along = EdgeTangent(edge, at);
                if (along == null) return null;
                Vec3? normal = NormalAt(face, at);
                if (normal == null) return null;
                // normal × tangent lies in the face's tangent plane, square to the edge; its sign
                // is not yet known.
                Vec3 across = normal.Value.Cross(along.Value);
                if (across.Length < 1e-9) return null;
                across = across.Normalized();
                // A 0.1 mm step is tried first, then OnCurve's 0.01 mm, for narrow faces or sharp
                // curvature near the edge.
                foreach (double step in new[] { 1e-4, OnCurve })
                {
                    double plus = Off(at + across * step);
                    double minus = Off(at - across * step);
                    // For example, with a step of 1e-4, a plus side 1e-6 from the face and a minus
                    // side 8e-5 off it, the way out is -across.
                    if (plus < 0.3 * step && minus > 0.5 * step) return -across;
                    if (minus < 0.3 * step && plus > 0.5 * step) return across;
                }
                return null;
            }
            catch (COMException) { return null; }
        }

        /// <summary>
        /// A pick at an edge's vertex: along the face's side edge there when it has
        /// one, along the edge itself when there is no face, else out of the face.
        /// </summary>
        public static BlendCurvePick EndPick(Edge edge, Face2 face, Vertex vertex, IList<Edge> run = null)
        {
            Vec3 at = Of(vertex);
            // Excluding run stops Connect from taking another edge of the same run as the side.
            Edge side = face != null ? SideEdge(face, edge, vertex, run) : null;
            if (side != null)
                return new BlendCurvePick
                {
                    Edge = side, Vertex = vertex, Point = at, AlongFace = face, AlongCross = edge,
                    Out = ReadAlong(side, at, true)?.Tangent
                };
            if (face == null)
                return new BlendCurvePick { Edge = edge, Vertex = vertex, Point = at, Out = ReadAlong(edge, at, true)?.Tangent };
            return new BlendCurvePick { Edge = edge, Face = face, Vertex = vertex, Point = at, Out = Outward(edge, face, at) };
        }

        /// <summary>
        /// The pairs of picks between two edges: at the settings' count of equal shares
        /// (one alone at the settings' position), the second edge's shares turned when
        /// its ends pair crosswise - the other way round when reversed.
        /// </summary>
        public static List<(BlendCurvePick, BlendCurvePick)> Between(Edge edgeA, Edge edgeB, BlendCurveSettings s, out string why)
        {
            why = null;
            var a0 = (Vertex)edgeA.GetStartVertex();
            var a1 = (Vertex)edgeA.GetEndVertex();
            var b0 = (Vertex)edgeB.GetStartVertex();
            var b1 = (Vertex)edgeB.GetEndVertex();
            if (a0 == null || a1 == null || b0 == null || b1 == null)
            {
                why = "A closed edge (a full circle) has no ends: split it, or pick another edge.";
                return null;
            }
            Face2 faceA = FaceOf(edgeA), faceB = FaceOf(edgeB);
            if (faceA == null || faceB == null)
            {
                why = "An edge without a face (a wire) has nothing to run on from.";
                return null;
            }
            Vec3 pa0 = Of(a0), pa1 = Of(a1), pb0 = Of(b0), pb1 = Of(b1);
            // A count below 1 is treated as 1.
            int n = Math.Max(1, s.Count);
            List<double> shares = n == 1
                ? new List<double> { s.Position / 100.0 }
                : Enumerable.Range(0, n).Select(k => (double)k / (n - 1)).ToList();
            // The edges pair crosswise when A's start is nearer B's end, and A's end nearer B's
            // start, in total than the direct pairing.
            bool crossed = (pa0 - pb1).Length + (pa1 - pb0).Length < (pa0 - pb0).Length + (pa1 - pb1).Length;
            var rowA = Row(edgeA, faceA, shares);
            // For example, a crossed pair without Reverse turns B's share 0.25 into 0.75, so that
            // each pair lines up across the gap.
            var rowB = Row(edgeB, faceB, shares.Select(x => crossed != s.Reverse ? 1 - x : x).ToList());
            if (rowA == null || rowB == null)
            {
                why = "An edge could not be read.";
                return null;
            }
            foreach (var pick in rowA) pick.Picked = edgeA;
            foreach (var pick in rowB) pick.Picked = edgeB;
            // Pairs are matched by index: the i-th share on A goes with the i-th on B.
            return Enumerable.Range(0, n).Select(i => (rowA[i], rowB[i])).ToList();
        }

        /// <summary>
        /// The pairs of picks that connect the free ends of the picked edges: the edges
        /// chained into runs, the runs put in order, and each run's tail joined to the
        /// next run's head.
        /// </summary>
        public static List<(BlendCurvePick, BlendCurvePick)> Connect(IList<Edge> edges, out string why)
        {
            const int maxRuns = 8;
            why = null;
            // Each piece keeps its vertices and their points, so a piece can be stored turned
            // without reading the edge again.
            var pieces = new List<(Edge Edge, Vertex From, Vertex To, Vec3 Start, Vec3 End)>();
            foreach (Edge edge in edges)
            {
                var v0 = (Vertex)edge.GetStartVertex();
                var v1 = (Vertex)edge.GetEndVertex();
                if (v0 == null || v1 == null)
                {
                    why = "A closed edge (a full circle) has no ends to connect: split it first, or pick its halves.";
                    return null;
                }
                pieces.Add((edge, v0, v1, Of(v0), Of(v1)));
            }
            // Each run grows at either end by a piece that meets it, turned to follow on.
            var runs = new List<List<(Edge Edge, Vertex From, Vertex To, Vec3 Start, Vec3 End)>>();
            var left = pieces.ToList();
            while (left.Count > 0)
            {
                var run = new List<(Edge Edge, Vertex From, Vertex To, Vec3 Start, Vec3 End)> { left[0] };
                left.RemoveAt(0);
                bool grew = true;
                while (grew)
                {
                    grew = false;
                    // The scan starts again after every piece added, because the run's head and
                    // tail have changed.
                    for (int i = 0; i < left.Count && !grew; i++)
                    {
                        var piece = left[i];
                        Vec3 head = run[0].Start, end = run[run.Count - 1].End;
                        // A piece that meets the run with its wrong end is stored turned, with
                        // From/To and Start/End swapped, so the run always follows on end to
                        // start.
                        if ((piece.Start - end).Length < 1e-8) run.Add(piece);
                        else if ((piece.End - end).Length < 1e-8) run.Add((piece.Edge, piece.To, piece.From, piece.End, piece.Start));
                        else if ((piece.End - head).Length < 1e-8) run.Insert(0, piece);
                        else if ((piece.Start - head).Length < 1e-8) run.Insert(0, (piece.Edge, piece.To, piece.From, piece.End, piece.Start));
                        else continue;
                        left.RemoveAt(i);
                        grew = true;
                    }
                }
                // A run longer than one piece that closes on itself within 1e-8 has no free ends.
                if (run.Count > 1 && (run[0].Start - run[run.Count - 1].End).Length < 1e-8)
                {
                    why = "The picked edges close on themselves (a whole rim): there is no end to connect. Pick the part of it the curves should start from.";
                    return null;
                }
                runs.Add(run);
            }
            // More than eight separate runs are turned down.
            if (runs.Count > maxRuns)
            {
                why = string.Format("More than {0} separate ends: connect them in groups.", maxRuns);
                return null;
            }
            // BlendRuns.Order gives, for each place in the order, a run index and whether that run
            // is walked reversed.
            var order = BlendRuns.Order(runs.Select(r => (r[0].Start, r[r.Count - 1].End)).ToList());
            if (order == null)
            {
                why = "The ends could not be put in order.";
                return null;
            }

            // The pick at a run's head or tail, as the order turns it.
            BlendCurvePick At(int index, bool tail)
            {
                var (runIndex, reversed) = order[index];
                var run = runs[runIndex];
                // The tail of a reversed run is its first piece's From vertex, and its head is the
                // last piece's To vertex.
                bool last = tail != reversed;
                var piece = last ? run[run.Count - 1] : run[0];
                Vertex vertex = last ? piece.To : piece.From;
                // The run's own edges are passed so that the side edge chosen at the end is never
                // part of the same run.
                var pick = EndPick(piece.Edge, FaceOf(piece.Edge), vertex, run.Select(x => x.Edge).ToList());
                pick.Picked = piece.Edge;
                return pick;
            }

            var pairs = new List<(BlendCurvePick, BlendCurvePick)>();
            // Each run's tail goes to the next run's head, wrapping round at the end. With three
            // runs this gives three pairs; a single open run gives one pair joining its tail to
            // its own head.
            for (int q = 0; q < order.Count; q++)
            {
                var from = At(q, true);
                var to = At((q + 1) % order.Count, false);
                // A tail already on the next head (within 1e-8) needs no curve.
                if (!((from.Point - to.Point).Length < 1e-8)) pairs.Add((from, to));
            }
            if (pairs.Count == 0)
            {
                why = "The picked edges already close a loop: there is nothing to connect.";
                return null;
            }
            return pairs;
        }

        /// <summary>
        /// The face's surface as a NURBS, over the face's own parameter bounds; null
        /// when SOLIDWORKS gives none.
        /// </summary>
        public static NurbsSurface SurfaceOf(Face2 face)
        {
            try
            {
                var surface = (Surface)face.GetSurface();
                if (!(face.GetUVBounds() is double[] bounds)) return null;
                // Tries the tighter tolerance first and, for each tolerance, the form without
                // cubic first, taking the first packed array that comes back.
                foreach (double tolerance in new[] { 1e-9, 1e-7 })
                    foreach (bool wantCubic in new[] { false, true })
                        if (surface.GetBSurfParams2(wantCubic, false, bounds, tolerance, out _) is double[] packed)
                            return NurbsSurface.FromPacked(packed, true);
            }
            catch (COMException) { }
            return null;
        }

        /// <summary>
        /// A pick read as a blend end: a sketch segment's end, an edge's end along it,
        /// or the way across its face (flat, in the tangent plane, when the surface
        /// gives nothing further). Null when it cannot be read.
        /// </summary>
        public static BlendEnd? ReadEnd(BlendCurvePick pick, Vec3 other, bool start, Dictionary<Face2, NurbsSurface> surfaces, out bool flat)
        {
            flat = false;
            // A sketch segment is read by BlendCurveSketch2D.ReadEnd at the pick's point.
            if (pick.Segment != null) return BlendCurveSketch2D.ReadEnd(pick.Segment, pick.Point, start);
            if (!pick.Across)
            {
                var along = ReadAlong(pick.Edge, pick.Point, start);
                // ReadAlong reads the edge's nearer end, so the pick must lie on that vertex
                // within 1e-6 m. The tangent must be near unit length, a test that NaN also fails.
                if (along == null || (along.Value.Point - pick.Point).Length > 1e-6 || !(along.Value.Tangent.Length > 0.5))
                    return null;
                return along;
            }
            // Surfaces are kept per face in the caller's dictionary, a null included, so each face
            // is converted only once.
            if (!surfaces.TryGetValue(pick.Face, out NurbsSurface ns))
                surfaces[pick.Face] = ns = SurfaceOf(pick.Face);
            // Without an outward direction, the end heads straight for the other end's point.
            Vec3 toward = pick.Out ?? other - pick.Point;
            if (ns == null || toward.Length < 1e-12) return null;
            ns.Project(pick.Point, out double u, out double v);
            BlendEnd? end = null;
            double span = (other - pick.Point).Length;
            // The first step is 1% of the gap, kept between 0.1 mm and 1 mm: a 50 mm gap steps 0.5
            // mm and a 5 mm gap steps 0.1 mm. If that finds nothing, a 25 µm step follows.
            foreach (double step in new[] { Math.Max(1e-4, Math.Min(1e-3, span * 0.01)), 2.5e-5 })
            {
                end = BlendEnd.AcrossSurface((x, y) => ns.Point(x, y), u, v, toward, step, ns.UMin, ns.UMax, ns.VMin, ns.VMax);
                if (end != null) break;
            }
            // When stepping across the surface finds nothing, the direction is flattened into the
            // tangent plane at the pick and the caller is told by flat.
            if (end == null)
            {
                Vec3 normal = ns.Normal(u, v);
                Vec3 flatWay = toward - normal * toward.Dot(normal);
                if (flatWay.Length < 1e-12) return null;
                end = new BlendEnd { Point = pick.Point, Tangent = flatWay.Normalized() };
                flat = true;
            }
            BlendEnd found = end.Value;
            // The point is set back to the pick itself; an end read for the curve's far end is
            // reversed.
            found.Point = pick.Point;
            return start ? found : found.Reversed();
        }

        /// <summary>
        /// An isoparametric line of the face with an end at the pick, kept as
        /// construction: converted at the pick's place (in percent) along the parameter
        /// the picked edge mostly runs in, in one direction and then, when no line
        /// ended at the pick, in the other. The other lines the conversion made are
        /// deleted. Null when none ends at the pick.
        /// </summary>
        public static SketchSegment IsoThrough(ModelDoc2 doc, Sketch sketch, Face2 face, Edge edge, Vec3 at)
        {
            // The bounds are read as u min, u max, v min, v max, and the closest point's fourth
            // and fifth values as u and v.
            double[] uv = face.GetUVBounds() as double[];
            if (uv == null || uv.Length < 4) return null;
            double[] foot = face.GetClosestPointOn(at.X, at.Y, at.Z) as double[];
            if (foot == null || foot.Length < 5) return null;
            var v0 = (Vertex)edge.GetStartVertex();
            var v1 = (Vertex)edge.GetEndVertex();
            if (v0 == null || v1 == null) return null;
            double[] p0 = (double[])v0.GetPoint();
            double[] p1 = (double[])v1.GetPoint();
            // Each endpoint's own UV foot: which direction the edge runs along.
            double[] f0 = face.GetClosestPointOn(p0[0], p0[1], p0[2]) as double[];
            double[] f1 = face.GetClosestPointOn(p1[0], p1[1], p1[2]) as double[];
            if (f0 == null || f1 == null) return null;

            double du = uv[1] - uv[0], dv = uv[3] - uv[2];
            if (!(du > 0) || !(dv > 0)) return null;
            // Each parameter change between the edge's end feet is measured as a fraction of the
            // face's range: the edge runs along U when its U fraction is at least its V fraction.
            bool alongU = Math.Abs(f1[3] - f0[3]) / du
                >= Math.Abs(f1[4] - f0[4]) / dv;            // the edge runs mostly in U
            // For example, a foot at u 0.3 in a U range of 0 to 1.2 gives 25 percent.
            double along = 100.0 * (alongU
                ? (foot[3] - uv[0]) / du
                : (foot[4] - uv[2]) / dv);               // the pick's place, in percent
            // A line counts as ending at the pick within 1e-4 of the edge's chord length, but
            // never tighter than 1e-6 m: a 50 mm chord allows 5e-6 m.
            double edgeLen = Math.Sqrt(Math.Pow(p1[0] - p0[0], 2) + Math.Pow(p1[1] - p0[1], 2)
                                       + Math.Pow(p1[2] - p0[2], 2));

            // First one direction of conversion, then the other, with the second argument of
            // SketchConvertIsoCurves set to match; the loop returns as soon as a line ends at the
            // pick.
            foreach (bool other in new[] { false, true })
            {
                // Keys of the segments already in the sketch, so that afterwards only the lines
                // this conversion made are looked at.
                var inSketch = new HashSet<string>((sketch.GetSketchSegments() as object[] ?? new object[0])
                    .Cast<SketchSegment>().Select(SegmentKey));
                doc.ClearSelection2(true);
                if (!((Entity)face).Select4(false, null)) return null;
                doc.SketchConvertIsoCurves(along, other, true, false);
                doc.ClearSelection2(true);

                var fresh = ((sketch.GetSketchSegments() as object[] ?? new object[0])
                        .Cast<SketchSegment>().Where(x => !inSketch.Contains(SegmentKey(x))))
                    .ToList();
                // The new line with an end at the pick.
                SketchSegment through = null;
                foreach (SketchSegment seg in fresh)
                {
                    var curve = (Curve)seg.GetCurve();
                    if (curve == null || !curve.GetEndParams(out double t0, out double t1, out _, out _)) continue;
                    // Both ends of every new line are checked, with no early exit, so when several
                    // lines end at the pick the last one found is kept.
                    foreach (double t in new[] { t0, t1 })
                    {
                        if (!(curve.Evaluate2(t, 0) is double[] e)
                            || (new Vec3(e[0], e[1], e[2]) - at).Length >= Math.Max(1e-6, 1e-4 * edgeLen))
                            continue;
                        through = seg;
                    }
                }

                // The kept line becomes construction geometry and every other new line is selected
                // and deleted.
                foreach (SketchSegment seg in fresh)
                    if (seg == through) seg.ConstructionGeometry = true;   // kept as the holder
                    else
                    {
                        doc.ClearSelection2(true);
                        if (seg.Select4(false, null)) doc.EditDelete();
                    }
                doc.ClearSelection2(true);
                // When no line ended at the pick, everything made this round has been deleted
                // before the other direction is tried.
                if (through != null) return through;   // otherwise try the other direction
            }
            return null;
        }

        /// <summary>
        /// A relation of the sketch between the given entities, passed as dispatch
        /// wrappers. Null when SOLIDWORKS says no; the caller decides what that costs.
        /// </summary>
        public static SketchRelation Relate(Sketch sketch, swConstraintType_e type, params object[] entities)
        {
            try
            {
                // Each entity is wrapped in a DispatchWrapper for the COM call; a COM error gives
                // null, just as a refusal does.
                return sketch.RelationManager.AddRelation(
                    Array.ConvertAll(entities, x => new DispatchWrapper(x)), (int)type);
            }
            catch (COMException) { return null; }
        }

        /// <summary>
        /// One spline per row of control points, written exactly: a single segment of
        /// order equal to the row's length over clamped knots. Written straight to the
        /// sketch's database unless undoable; with fix, each spline is fixed in place.
        /// </summary>
        public static List<SketchSegment> WriteExact(ModelDoc2 doc, IList<Vec3[]> segments, bool fix, bool undoable = false)
        {
            var made = new List<SketchSegment>();
            SketchManager sm = doc.SketchManager;
            bool same = sm.AddToDB;
            // Undoable writes go through the normal path, and others straight to the database; the
            // caller's setting comes back in the finally.
            sm.AddToDB = !undoable;
            try
            {
                foreach (var rc in segments)
                {
                    int n = rc.Length;
                    var sp = sm.CreateSplineParamData();
                    sp.Dimension = 3;
                    // Order equal to the point count, with n zeros then n ones as knots: four
                    // points give a cubic with knots 0,0,0,0,1,1,1,1, one Bézier segment.
                    sp.Order = n;
                    sp.Periodic = 0;
                    sp.ControlPointsCount = n;
                    sp.SetKnotPoints(Enumerable.Repeat(0.0, n).Concat(Enumerable.Repeat(1.0, n)).ToArray());
                    sp.SetControlPoints(rc.SelectMany(v => new[] { v.X, v.Y, v.Z }).ToArray());
                    // A row SOLIDWORKS makes nothing from is skipped, so the list can be shorter
                    // than the rows.
                    if (!(sm.CreateSplinesByEqnParams2(sp) is object[] gs) || gs.Length == 0) continue;
                    made.Add((SketchSegment)gs[0]);
                }
            }
            finally { sm.AddToDB = same; }
            // Each spline is selected alone and held in place by the sgFIXED constraint; selection
            // is cleared after each one and once more at the end.
            if (fix)
                foreach (var s in made)
                {
                    doc.ClearSelection2(true);
                    if (s.Select4(false, null)) doc.SketchAddConstraints("sgFIXED");
                }
            doc.ClearSelection2(true);
            return made;
        }

        /// <summary>
        /// The edge's end nearer the pick as a blend end: position, tangent and
        /// curvature from the curve's own derivatives there, pointing into the edge
        /// when leaving, out of it otherwise.
        /// </summary>
        public static BlendEnd? ReadAlong(Edge edge, Vec3 at, bool leaving)
        {
            Vec3 Of(Vertex v) { double[] p = (double[])v.GetPoint(); return new Vec3(p[0], p[1], p[2]); }
            var curve = (Curve)edge.GetCurve();
            if (curve == null) return null;
            var v0 = (Vertex)edge.GetStartVertex();
            var v1 = (Vertex)edge.GetEndVertex();
            if (v0 == null || v1 == null) return null;
            // The end nearer the pick first, so the found parameter is its own.
            bool start = (Of(v0) - at).Length <= (Of(v1) - at).Length;
            Vec3 nearP = start ? Of(v0) : Of(v1), farP = start ? Of(v1) : Of(v0);
            // Both ends need a parameter on the curve: the near one for the derivatives, and the
            // far one for the direction and the difference step.
            double t = ParamAt(curve, nearP), tFar = ParamAt(curve, farP);
            if (double.IsNaN(t) || double.IsNaN(tFar)) return null;
            var d = Derivatives3(curve, t, tFar, nearP);
            if (d == null) return null;
            // When the far end has the lower parameter the curve runs against the walk.
            bool flipped = t > tFar;
            // !flipped tells FromCurve whether the curve's parameter increases into the edge from
            // the near end.
            var end = BlendEnd.FromCurve(new Vec3(d[0], d[1], d[2]), new Vec3(d[3], d[4], d[5]),
                new Vec3(d[6], d[7], d[8]), new Vec3(d[9], d[10], d[11]), !flipped);
            // The point is set onto the vertex exactly, not the evaluated position.
            end.Point = nearP;
            return leaving ? end : end.Reversed();
        }

        // The curve's parameter at a point on it: by ReverseEvaluate, else by
        // GetClosestPointOn; NaN when neither lands on the point.
        internal static double ParamAt(Curve c, Vec3 at)
        {
            // A parameter counts only when the curve evaluated there is within OnCurve, 0.01 mm,
            // of the point.
            bool Lands(double t) =>
                c.Evaluate2(t, 0) is double[] e && e.Length >= 3
                && (new Vec3(e[0], e[1], e[2]) - at).Length < OnCurve;

            // ReverseEvaluate is tried first; the closest point is used only when ReverseEvaluate
            // gives NaN or misses.
            double t = c.ReverseEvaluate(at.X, at.Y, at.Z);
            if (!double.IsNaN(t) && Lands(t)) return t;
            // The closest point itself must lie within OnCurve of the point, and its parameter,
            // the fourth value, must land there too.
            if (c.GetClosestPointOn(at.X, at.Y, at.Z) is double[] cp && cp.Length >= 4
                && (new Vec3(cp[0], cp[1], cp[2]) - at).Length < OnCurve && Lands(cp[3]))
                return cp[3];
            return double.NaN;   // the curve is not actually through the point
        }

        // Position and first, second and third derivatives at t, twelve values. Where
        // the curve gives no third derivative, it is taken as a one-sided difference of
        // the second towards tOther (zero when that cannot be read). Null when the curve
        // is not at `here` there or its tangent vanishes.
        private static double[] Derivatives3(Curve c, double t, double tOther, Vec3 here)
        {
            bool At(double[] q) => q != null && q.Length >= 3
                && (new Vec3(q[0], q[1], q[2]) - here).Length < OnCurve
                && q.All(x => !double.IsNaN(x) && !double.IsInfinity(x));
            // A full third-order evaluation is used when it reaches here, has no NaN or infinity,
            // and has a nonzero tangent.
            if (c.Evaluate2(t, 3) is double[] d && d.Length >= 12 && At(d)
                && new Vec3(d[3], d[4], d[5]).Length > 0) return d;
            // Without a valid second-order evaluation at here there is no end to read.
            if (!(c.Evaluate2(t, 2) is double[] e) || e.Length < 9 || !At(e)
                || !(new Vec3(e[3], e[4], e[5]).Length > 0)) return null;
            var d3 = new double[12];
            Array.Copy(e, d3, 9);
            // The step is 0.1% of the parameter distance towards the other end, and has its sign:
            // from t 0 towards 1 the samples are at 0.001 and 0.002, inside the edge. If either
            // sample cannot be read, the third derivative stays zero.
            double h = (tOther - t) * 1e-3;
            if (Math.Abs(h) < 1e-300) return d3;
            if (!(c.Evaluate2(t + h, 2) is double[] mid) || mid.Length < 9) return d3;
            if (!(c.Evaluate2(t + 2 * h, 2) is double[] far) || far.Length < 9) return d3;
            for (int i = 0; i < 3; i++)
            {
                // third derivative, one-sided: (-3 f''(t) + 4 f''(t+h) - f''(t+2h)) / (2h).
                double f = (-3 * e[6 + i] + 4 * mid[6 + i] - far[6 + i]) / (2 * h);
                // A non-finite difference is stored as zero instead.
                d3[9 + i] = double.IsNaN(f) || double.IsInfinity(f) ? 0 : f;
            }
            return d3;
        }

        /// <summary>
        /// Reads a 3D sketch spline's end nearer the pick as a blend end, like
        /// ReadAlong for an edge. Null when the spline's ends cannot be evaluated.
        /// </summary>
        public static BlendEnd? ReadSpline(SketchSegment spline, Vec3 at, bool leaving)
        {
            BlendEnd Of(double[] i, bool against) => BlendEnd.FromCurve(
                new Vec3(i[0], i[1], i[2]), new Vec3(i[3], i[4], i[5]), new Vec3(i[6], i[7], i[8]),
                new Vec3(i[9], i[10], i[11]), against);

            var curve = (Curve)spline.GetCurve();
            if (curve == null || !curve.GetEndParams(out double t0, out double t1, out _, out _)) return null;
            if (!(curve.Evaluate2(t0, 3) is double[] d0) || d0.Length < 12) return null;
            if (!(curve.Evaluate2(t1, 3) is double[] d1) || d1.Length < 12) return null;
            // The nearer end is taken, the start on a tie; unlike ReadAlong, at is not required to
            // lie on that end.
            bool toStart = (new Vec3(d0[0], d0[1], d0[2]) - at).Length
                <= (new Vec3(d1[0], d1[1], d1[2]) - at).Length;
            // The end at t1 is read as running against the parameter, like a flipped edge in
            // ReadAlong.
            var d = toStart ? Of(d0, false) : Of(d1, true);
            return leaving ? d : d.Reversed();
        }

        // ---- the relations ----------------------------------------------------------

        internal static Vec3 PointOf(SketchPoint q) => new Vec3(q.X, q.Y, q.Z);

        // Points a spline handle along a unit direction.
        internal static void AimHandle(SplineHandle h, Vec3 travel)
        {
            // Same spherical-angle aiming as WriteHeld's local Aim, for callers outside it.
            h.TangentDriving = true;
            h.TangentRadialDirection = Math.Atan2(travel.Y, travel.X);
            h.TangentPolarDirection = Math.Asin(Math.Max(-1, Math.Min(1, travel.Z)));
        }

        // A leg within 2 percent of its wanted length and 2 degrees of its direction.
        internal static bool LegFits(Vec3 got, Vec3 want) => Math.Abs(got.Length - want.Length) < 0.02 * want.Length && Deg(got, want) < 2;

        /// <summary>
        /// Adds one relation. A success counts towards w.Relations; a COM error or a null result
        /// becomes a note led by what, and gives false.
        /// </summary>
        private static bool Hold(swConstraintType_e type, string what, object[] ents, ref WriteContext a)
        {
            SketchRelation r = null;
            try
            {
                r = a.rm.AddRelation(Array.ConvertAll(ents, x => new DispatchWrapper(x)), (int)type);
            }
            catch (COMException e) { a.notes.Add(what + ": " + e.Message.Trim()); return false; }
            if (r == null) { a.notes.Add(what + ": refused"); return false; }
            a.w.Relations++;
            return true;
        }

        /// <summary>
        /// RelaxSpline is called on the written spline; a COM error is kept as a note and writing
        /// carries on.
        /// </summary>
        private static void Relax(ref WriteContext a)
        {
            try { ((SketchSpline)a.w.Spline).RelaxSpline(); }
            catch (COMException e) { a.notes.Add("relax: " + e.Message.Trim()); }
        }

        // A construction copy of a model edge in the sketch: the one segment the
        // conversion added.
        private static SketchSegment ConvertEdge(Edge edge, ref WriteContext a)
        {
            // Segment IDs before the conversion, so that the one segment it adds can be found
            // afterwards.
            var before = new HashSet<string>((a.sketch.GetSketchSegments() as object[] ?? new object[0])
                .Cast<SketchSegment>().Select(SegmentId));
            a.doc.ClearSelection2(true);
            ((Entity)edge).Select4(false, null);
            // Converts the selected edge into the sketch. The selection's own result is not
            // checked: if nothing new appears, the result is null.
            a.sm.SketchUseEdge3(false, false);
            a.doc.ClearSelection2(true);
            var made = (a.sketch.GetSketchSegments() as object[] ?? new object[0]).Cast<SketchSegment>()
                .FirstOrDefault(x => !before.Contains(SegmentId(x)));
            if (made != null) made.ConstructionGeometry = true;
            return made;
        }

        /// <summary>
        /// A segment's ID values joined with commas, then its GetType() result, used to tell
        /// segments apart across sketch changes.
        /// </summary>
        internal static string SegmentId(SketchSegment x) => string.Join(",", (int[])x.GetID()) + "/" + x.GetType();

        // The end point on its vertex, or on its edge - in the edge's middle, or on
        // the face's curve through the pick.
        private static void AddEnd(BlendCurvePick e, SketchPoint p, string name, ref WriteContext a)
        {
            // A vertex end is held by coincidence with the vertex alone; nothing along the edge is
            // added.
            if (e.Vertex != null) { Hold(swConstraintType_e.swConstraintType_COINCIDENT, name + " on its vertex", new object[] { p, e.Vertex }, ref a); return; }
            Hold(swConstraintType_e.swConstraintType_COINCIDENT, name + " on its edge", new object[] { p, e.Edge }, ref a);
            // A middle pick is held at the edge's middle rather than by a holder curve.
            if (e.Middle) Hold(swConstraintType_e.swConstraintType_ATMIDDLE, name + " in the edge's middle", new object[] { p, e.Edge }, ref a);
            else
            {
                // Holder made earlier, or one made now for a pick across a face. One made here is
                // not stored on the pick, and with no holder the end can slide along its edge, as
                // the note says.
                SketchSegment h = e.Holder ?? (e.Across ? IsoThrough(a.doc, a.sketch, e.Face, e.Edge, e.Point) : null);
                if (h == null || !Hold(swConstraintType_e.swConstraintType_COINCIDENT, name + " on the face's curve through its place", new object[] { p, h }, ref a))
                    a.notes.Add(name + " is held on its edge, not at a place along it");
            }
        }

        // The end's tangency: to its face across an edge, to its edge along it, or -
        // for curvature along an edge without a face to take it from - to a construction
        // copy of the edge, which becomes the end's holder. True when the tangency the
        // curvature builds on was taken.
        private static bool AddEndOrder(BlendCurvePick e, int order, string name, ref WriteContext a)
        {
            // Order 0 takes no tangency, and therefore no curvature either.
            if (order < 1) return false;
            // Order 3 and up are noted and then held as curvature, like order 2.
            if (order >= 3) a.notes.Add(name + ": G3 cannot be held by a relation in a 3D sketch — held in curvature");
            if (e.Across)
            {
                if (e.Out == null)
                {
                    a.notes.Add(name + ": the way out of its face could not be told — it leaves towards its other end");
                }
                // An across pick is held tangent to its face across the edge even when Out is
                // null; the note only records that the way out was not found.
                return Hold(TangentToFace, name + " tangent to its face", new object[] { a.w.Spline, e.Edge, e.Face }, ref a);
            }
            // Order 1, or an edge whose face and crossed edge are known, takes plain tangency to
            // the edge; curvature then comes from that face.
            if (order < 2 || (e.AlongFace != null && e.AlongCross != null))
            {
                return Hold(swConstraintType_e.swConstraintType_TANGENT, name + " tangent to its edge", new object[] { a.w.Spline, e.Edge }, ref a);
            }
            // Curvature along a faceless edge needs a sketch copy of it: the copy becomes the
            // pick's holder, and AddEndCurvature relates to it.
            var con = ConvertEdge(e.Edge, ref a);
            if (con == null)
            {
                a.notes.Add(name + ": its edge could not be converted into the sketch — held tangent only");
                Hold(swConstraintType_e.swConstraintType_TANGENT, name + " tangent to its edge", new object[] { a.w.Spline, e.Edge }, ref a);
                // Tangency to the edge alone here, reported as false so that no curvature is put
                // on it.
                return false;
            }
            e.Holder = con;
            a.notes.Add(name + ": its edge has no face to take the curvature from — after a change of the model the curvature is right after a second rebuild");
            return Hold(swConstraintType_e.swConstraintType_TANGENT, name + " tangent to its edge (converted)", new object[] { a.w.Spline, con }, ref a);
        }

        // The end's curvature: with its face, with the face of the edge it runs along,
        // or with the converted copy of its edge.
        private static void AddEndCurvature(BlendCurvePick e, string name, ref WriteContext a)
        {
            // An across pick is held in curvature with its own face across its edge.
            if (e.Across)
            {
                Hold(CurvatureToFace, name + " in curvature with its face", new object[] { a.w.Spline, e.Edge, e.Face }, ref a);
                return;
            }
            // An along pick uses the face it crosses when known, otherwise the converted copy; a
            // pick with neither gets no curvature relation and no note.
            if (e.AlongFace != null && e.AlongCross != null)
                Hold(CurvatureToFace, name + " in curvature with the edge's face", new object[] { a.w.Spline, e.AlongCross, e.AlongFace }, ref a);
            else if (e.Holder != null)
                Hold(EqualCurvature, name + " in curvature with its edge (converted)", new object[] { a.w.Spline, e.Holder }, ref a);
        }

        /// <summary>
        /// Built the same way as SegmentId: the ID values joined with commas, then the GetType()
        /// result.
        /// </summary>
        internal static string SegmentKey(SketchSegment x) => string.Join(",", (int[])x.GetID()) + "/" + x.GetType();

        /// <summary>
        /// The state every relation helper shares: the relation manager, the notes list, the
        /// result, the sketch, the document and the sketch manager.
        /// </summary>
        private struct WriteContext { public SketchRelationManager rm; public List<string> notes; public BlendCurveWritten w; public Sketch sketch; public ModelDoc2 doc; public SketchManager sm; }
    }

    internal static partial class BlendCurveSketch2D
    {
        /// <summary>
        /// The first and second end of a line, an arc or a spline as sketch points; null for a closed
        /// curve (a circle, a closed spline), which has no ends, and for other kinds of segment.
        /// </summary>
        internal static (SketchPoint, SketchPoint)? EndPoints(SketchSegment s)
        {
            SketchPoint a = null, b = null;
            switch ((swSketchSegments_e)((ISketchSegment)s).GetType())
            {
                case swSketchSegments_e.swSketchLINE:
                    a = ((SketchLine)s).GetStartPoint2() as SketchPoint; b = ((SketchLine)s).GetEndPoint2() as SketchPoint;
                    break;
                case swSketchSegments_e.swSketchARC:
                    if (((SketchArc)s).IsCircle() != 0) return null;
                    a = ((SketchArc)s).GetStartPoint2() as SketchPoint; b = ((SketchArc)s).GetEndPoint2() as SketchPoint;
                    break;
                case swSketchSegments_e.swSketchSPLINE:
                    var points = ((SketchSpline)s).GetPoints2() as object[];
                    if (points == null || points.Length < 2) return null;
                    a = points[0] as SketchPoint; b = points[points.Length - 1] as SketchPoint;
                    break;
            }
            if (a == null || b == null || (Pos(a) - Pos(b)).Length < 1e-12) return null;
            return (a, b);
        }
    }
}
