using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// One boundary for the COM entry points of a surface feature. Each feature's worker is
    /// wrapped here, so an exception becomes that feature's message instead of unwinding
    /// through COM into SOLIDWORKS.
    /// </summary>
    internal static class FeatureChecks
    {
        internal static Action<IList<Body2>> DevOnResult;

        /// <summary>
        /// What's Wrong message: the provider text SOLIDWORKS shows for the feature.
        /// </summary>
        internal const string ProviderMessage = "VelleRel at www.vellerel.com. This feature was made with the VelleRel add-in for SOLIDWORKS: install it to rebuild or edit the feature (rebuilding needs no licence)";

        /// <param name="rebuild">true: the result is a Body2 or a Body2 array that the
        /// feature returns from Rebuild/RebuildBodies; false: one of our menu commands,
        /// which gets a message box rather than a return value.</param>
        public static object Callback(string what, bool rebuild, Func<object> body, object app = null)
        {
            try
            {
                object result = body();
                // Development only: hand the feature's bodies to the hook when one is set.
                if (rebuild && DevOnResult != null)
                {
                    // A single Body2 and an object array both become one list. Any other result,
                    // such as a message string, gives no bodies and no hook call.
                    IList<Body2> bodies = result as Body2 != null
                        ? (IList<Body2>)new System.Collections.Generic.List<Body2> { (Body2)result }
                        : (result as object[])?.OfType<Body2>().ToList();
                    if (bodies != null && bodies.Count > 0)
                    {
                        // A failing hook is only logged, so it cannot turn a good rebuild into a
                        // failure.
                        try { DevOnResult(bodies); }
                        catch (Exception ex) { Log.Error("Feature", "DevOnResult failed", ex); }
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                Log.Error("Feature", what + " failed outside its own handling", ex);
                // On rebuild the message string is the return value, which SOLIDWORKS shows as the
                // feature's error. Menu commands have no such return and get a message box
                // instead.
                if (rebuild)
                    return "VelleRel Suite: " + ex.Message;
                // A failure to show the box is swallowed, so nothing escapes into COM. Without an
                // app, nothing is shown.
                try { (app as SldWorks)?.SendMsgToUser2("VelleRel Suite: " + ex.Message, (int)swMessageBoxIcon_e.swMbStop, (int)swMessageBoxBtn_e.swMbOk); }
                catch (Exception) { }
                return null;
            }
        }

        /// <summary>
        /// Take the profile sketches that serve only this feature under it, so they appear as
        /// its children in the FeatureManager design tree instead of at model root.
        /// Best effort: a sketch that cannot be moved stays where it was.
        /// </summary>
        public static void AbsorbSketches(ModelDoc2 model, string featureName)
        {
            AbsorbSketchesCore(model, featureName);
        }

        /// <summary>The names of the sketches among the feature's parents.</summary>
        public static HashSet<string> SketchParents(ModelDoc2 model, string featureName)
        {
            var names = new HashSet<string>();
            var mine = ((PartDoc)model).FeatureByName(featureName) as Feature;
            if (mine == null) return names;
            foreach (var parent in (mine.GetParents() as object[] ?? new object[0]).OfType<Feature>())
            {
                try
                {
                    // A parent that throws on GetSpecificFeature2 is skipped, so the other parents
                    // are still collected.
                    if (parent.GetSpecificFeature2() is Sketch) names.Add(parent.Name);
                }
                catch (COMException) { }
            }
            return names;
        }

        private static void AbsorbSketchesCore(ModelDoc2 model, string featureName)
        {
            var mine = ((PartDoc)model).FeatureByName(featureName) as Feature;
            if (mine == null) return;
            // The parent list is copied with ToList first, because MakeSubFeature changes the tree
            // while the loop runs.
            foreach (var parent in (mine.GetParents() as object[] ?? new object[0]).OfType<Feature>().ToList())
            {
                try
                {
                    if (!(parent.GetSpecificFeature2() is Sketch)) continue;
                    // A sketch that already has an owner is left alone, so it is never taken from
                    // another feature.
                    if (parent.GetOwnerFeature() != null) continue; // already a child of something
                    // Only a sketch that serves this feature alone.
                    var sibs = (parent.GetChildren() as object[] ?? new object[0]).OfType<Feature>().ToList();
                    // Only a sketch whose one child is this feature is moved. A sketch shared with
                    // other features stays at root, so the others keep their parent where it was.
                    if (sibs.Count != 1 || sibs[0].Name != featureName) continue;
                    if (!mine.MakeSubFeature(parent))
                        Log.Warn("Features", "'" + featureName + "': SOLIDWORKS did not take '" + parent.Name +
                            "' under it", null);
                }
                catch (COMException ex) { Log.Warn("Features", "'" + featureName + "': a sketch not taken under it", ex); }
            }
        }

        /// <summary>
        /// Modifies the feature's definition, opening its selections first unless the caller
        /// already did.
        /// </summary>
        public static bool Modify(Feature feat, MacroFeatureData data, ModelDoc2 model, bool accessed = false)
        {
            // With accessed set, the caller has already opened the selections, and opening them
            // twice is not attempted.
            if (!accessed && !data.AccessSelections(model, null))
                throw new InvalidOperationException("Cannot open the selections of '" + feat.Name + "'.");
            // The provider message is set before ModifyDefinition, so it goes into the definition
            // being written.
            MarkProvider(data);
            return feat.ModifyDefinition(data, model, null);
        }

        /// <summary>
        /// Sets the provider message. It is only written when it differs, so a rebuild
        /// does not dirty the model.
        /// </summary>
        public static void MarkProvider(MacroFeatureData data)
        {
            // Failing to set the message is only logged, so a feature never fails to build over
            // it.
            try { if (data != null && data.Provider != ProviderMessage) data.Provider = ProviderMessage; }
            catch (Exception ex) { Log.Warn("Provider", "the What's Wrong message was not set", ex); }
        }

        /// <summary>Rebuild path: sets the provider message when ProviderInRebuild is on.</summary>
        public static void MarkProviderInRebuild(MacroFeatureData data)
        {
            if (ProviderInRebuild) MarkProvider(data);
        }

        /// <summary>Whether MarkProviderInRebuild sets the provider message.</summary>
        public static bool ProviderInRebuild = true;

        public static bool Consume = true;

        /// <summary>
        /// Whether Resolve looks for the faces among the part's bodies before it looks on the
        /// edit body.
        /// </summary>
        public static bool PreferPartBodies = true;

        /// <param name="sig">the faces' fingerprint, "area;x;y;z|area;x;y;z", or empty.
        /// Faces are matched by area and position, because ids do not survive a rebuild.</param>
        public static List<Face2> Resolve(List<Face2> faces, string sig, Body2 edit, ModelDoc2 model)
        {
            var want = Parse(sig);
            if (faces == null) return faces;
            // Duplicates are removed before the count check, so a face handed back twice cannot
            // pass as two of the fingerprints.
            faces = Distinct(faces);
            // With no fingerprint there is nothing to match against, so the faces stand as given.
            if (want.Count == 0) return faces;

            // The faces still match their fingerprints: nothing more to do.
            if (faces.Count == want.Count && want.All(w => faces.Any(f => Matches(f, w))))
                return faces;

            var onEdit = edit != null ? ((object[])edit.GetFaces() ?? new object[0]).Cast<Face2>().ToList() : new List<Face2>();
            List<Face2> inPart = null;
            // The order of search is part bodies first when PreferPartBodies is set, then the edit
            // body, then the part bodies as a last try when the switch is off. Each pool must hold
            // every fingerprint on its own.
            if (PreferPartBodies && model is PartDoc pd)
                inPart = Pick(((object[])pd.GetBodies2((int)swBodyType_e.swAllBodies, false) ?? new object[0])
                    .Cast<Body2>().SelectMany(b => ((object[])b.GetFaces() ?? new object[0]).Cast<Face2>()).ToList(), want);
            if (inPart == null) inPart = Pick(onEdit, want);
            if (inPart == null && model is PartDoc p2)
                inPart = Pick(((object[])p2.GetBodies2((int)swBodyType_e.swAllBodies, false) ?? new object[0])
                    .Cast<Body2>().SelectMany(b => ((object[])b.GetFaces() ?? new object[0]).Cast<Face2>()).ToList(), want);
            if (inPart == null)
            {
                // The log lists, for each fingerprint, the two edit-body faces closest in area, to
                // show how far the rebuild moved them.
                var within = onEdit;
                Log.Warn("Faces", "fingerprint not found (" + sig + "); the edit body's " + within.Count +
                    " faces nearest by area: " + string.Join(" / ", want.Select(w =>
                        string.Join(" | ", within.OrderBy(x => Math.Abs(x.GetArea() * 1e6 - w[0])).Take(2)
                            .Select(x => Signature(new[] { x }))))), null);
            }
            // When nothing matches, the caller gets the de-duplicated faces it passed in, not an
            // empty list.
            return inPart ?? faces;
        }

        /// <summary>
        /// Keeps the first of any faces SOLIDWORKS has handed back twice. IsSame is the
        /// identity test; signature equality would also merge two genuinely different faces.
        /// </summary>
        public static List<Face2> Distinct(List<Face2> faces)
        {
            var kept = new List<Face2>();
            foreach (var f in faces)
                if (f != null && !kept.Any(k => k.IsSame((object)f))) kept.Add(f);
            return kept;
        }

        /// <summary>One face for each fingerprint, or nothing at all when one is missing.</summary>
        private static List<Face2> Pick(List<Face2> pool, List<double[]> want)
        {
            var found = new List<Face2>();
            var left = new List<Face2>(pool);
            foreach (var w in want)
            {
                // Take the nearest face within tolerance from those not yet taken. Two
                // fingerprints with the same area and position then still get two different faces.
                var f = left.Select(x => new { x, d = Distance(x, w) })
                            .Where(t => t.d <= Tolerance(w))
                            .OrderBy(t => t.d).Select(t => t.x).FirstOrDefault();
                // If any fingerprint is missing, the whole pick fails. A partial list is never
                // returned, so the caller moves on to the next pool.
                if (f == null) return null;
                found.Add(f);
                // Removing the taken face keeps it from being picked for a later fingerprint.
                left.Remove(f);
            }
            return found;
        }

        /// <summary>
        /// Entries that do not have exactly four numbers are dropped. Numbers are read with the
        /// invariant culture to match Signature, which writes '.' as the decimal point.
        /// </summary>
        private static List<double[]> Parse(string sig)
        {
            var inv = CultureInfo.InvariantCulture;
            return (sig ?? "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(e => e.Split(';').Select(x => double.Parse(x, inv)).ToArray())
                .Where(v => v.Length == 4).ToList();
        }

        private static double Distance(Face2 f, double[] s)
        {
            double am = f.GetArea() * 1e6;
            // Areas are compared in mm² because GetArea is in m². The allowed gap is 0.1% of the
            // stored area, and never below 0.001 mm². For example, 2500 mm² allows 2.5 mm², and
            // 0.2 mm² allows 0.001 mm². A face outside that gap gets MaxValue, so no tolerance can
            // ever accept it.
            if (Math.Abs(am - s[0]) > 0.001 * Math.Max(1, s[0])) return double.MaxValue;
            var a = (double[])f.GetBox();
            // The box centre in mm is (min + max) / 2 * 1000, written as * 500. For example, x
            // from 0.01 m to 0.03 m gives a centre of 20 mm, to compare with the stored x.
            double dx = (a[0] + a[3]) * 500 - s[1], dy = (a[1] + a[4]) * 500 - s[2], dz = (a[2] + a[5]) * 500 - s[3];
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>
        /// 1mm, or a tenth of the face's size (the square root of its area), whichever is larger.
        /// </summary>
        private static double Tolerance(double[] s) { return Math.Max(1, 0.1 * Math.Sqrt(Math.Max(0, s[0]))); }
        /// <summary>
        /// Matching follows the same rule as Pick: first the area gate, then a centre within
        /// Tolerance. For example, a 400 mm² face allows max(1, 0.1 * 20) = 2 mm.
        /// </summary>
        private static bool Matches(Face2 f, double[] s) { return Distance(f, s) <= Tolerance(s); }

        /// <summary>
        /// Whether the faces a stored signature names, and no others, are present in the
        /// selections.
        /// </summary>
        public static bool FacesHold(ModelDoc2 model, MacroFeatureData data, string sig)
        {
            var want = Parse(sig);
            if (want.Count == 0) return true;
            // If the selections cannot be opened, the faces count as holding rather than as
            // changed.
            if (!data.AccessSelections(model, null)) return true;
            try
            {
                data.GetSelections3(out var fo, out var bo, out var an, out var dl, out var sk);
                var faces = (fo as object[] ?? new object[0]).OfType<Face2>().ToList();
                return faces.Count == want.Count && want.All(w => faces.Any(f => Matches(f, w)));
            }
            finally { data.ReleaseSelectionAccess(); }
        }

        public static string EditBodyMismatch(SldWorks app, Body2 edit, IList<Face2> faces)
        {
            if (edit == null || faces == null || faces.Count == 0) return null;
            var faceBody = faces[0].GetBody() as Body2;
            // Only the first face's body is compared with the edit body. When the faces have no
            // body, no mismatch is reported.
            if (faceBody != null && app.IsSame(edit, faceBody) != (int)swObjectEquality.swObjectSame)
                return "its body is not the body of its faces (SOLIDWORKS matched it anew). Building it would replace the wrong body, so it is left out. Use Edit Feature and pick its faces again, or delete it and insert it again.";
            return null;
        }

        public static string Signature(IEnumerable<Face2> faces)
        {
            return string.Join("|", faces.Select(f =>
            {
                var b = (double[])f.GetBox();
                // The format matches what Parse reads: area in mm², then the box centre in mm,
                // with up to three decimals, invariant culture.
                return string.Format(CultureInfo.InvariantCulture, "{0:0.###};{1:0.###};{2:0.###};{3:0.###}",
                    f.GetArea() * 1e6, (b[0] + b[3]) * 500, (b[1] + b[4]) * 500, (b[2] + b[5]) * 500);
            }));
        }

        public static List<Face2> FindBySignature(ModelDoc2 model, string sig)
        {
            var want = Parse(sig);
            var all = ((object[])((PartDoc)model).GetBodies2((int)swBodyType_e.swAllBodies, true) ?? new object[0])
                .Cast<Body2>().SelectMany(b => ((object[])b.GetFaces() ?? new object[0]).Cast<Face2>()).ToList();
            var found = new List<Face2>();
            foreach (var w in want)
            {
                // Faces already found are excluded, so each fingerprint gets its own face.
                var f = all.Where(x => !found.Contains(x)).Select(x => new { x, d = Distance(x, w) })
                    .Where(t => t.d <= Tolerance(w)).OrderBy(t => t.d).Select(t => t.x).FirstOrDefault();
                if (f == null)
                {
                    var near = all.OrderBy(x => Math.Abs(x.GetArea() * 1e6 - w[0])).Take(3)
                        .Select(x => Signature(new[] { x })).ToList();
                    Log.Warn("Faces", string.Format("fingerprint {0} not found among {1} faces; nearest by area: {2}",
                        string.Join(";", w), all.Count, string.Join(" | ", near)), null);
                    // Any missing fingerprint gives an empty list, never a partial one.
                    return new List<Face2>();
                }
                found.Add(f);
            }
            return found;
        }

        /// <summary>One line per Rebuild: which face the feature came back with and which body it is on.
        /// Goes to rebuild-trace.log, behind this switch, so it costs nothing by default.</summary>
        public static bool Trace = false;

        private static string BoxText(double[] b)
        {
            // Only the y span is shown, in whole mm. A missing box prints "?".
            return b == null ? "?" : string.Format("y {0:0}…{1:0}", b[1] * 1000, b[4] * 1000);
        }

        public static void TraceRebuild(string feature, Body2 edit, System.Collections.Generic.IList<Face2> faces)
        {
            if (!Trace) return;
            try
            {
                // The body of the first face is traced next to the edit body, to show whether they
                // differ.
                var os = faces != null && faces.Count > 0 ? faces[0].GetBody() as Body2 : null;
                // Any failure writing the trace is ignored, so tracing can never break a rebuild.
                System.IO.File.AppendAllLines(System.IO.Path.Combine(AppPaths.Local, "rebuild-trace.log"), new[]
                {
                    string.Format("{0:HH:mm:ss.f} {1}: {2} face(s), first face {3} on a body {4}; ", DateTime.Now,
                        feature, faces != null ? faces.Count : 0, BoxText(faces != null && faces.Count > 0 ? (double[])faces[0].GetBox() : null), BoxText(os != null ? (double[])os.GetBodyBox() : null)) +
                        "edit body " + BoxText(edit != null ? (double[])edit.GetBodyBox() : null)
                });
            }
            catch { }
        }
    }
}
