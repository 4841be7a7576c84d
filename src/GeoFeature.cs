using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swpublished;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools {

    /// <summary>
    /// The "Geometric Surface" custom feature: a relief mapped onto selected faces of a body,
    /// optionally linked to a sketch whose curves it uses.
    /// </summary>
    [ComVisible(true), Guid("210538C0-6F92-4FFF-9D11-DEE4CE4805EC"), ProgId(ProgIdName)]
    public class GeoFeature : ISwComFeature {

        public const string ProgIdName = "AdvancedSurfaceTools.GeometricSurface";
        internal const string BaseName = "Geometric Surface";
        private const string SettingsParam = "Settings";

        // ---- build state: these exist only while SOLIDWORKS builds this feature ----

        /// <summary>Progress of the build, forwarded to the task pane.</summary>
        private static Action<string, int, int> _report;
        /// <summary>Cancellation of the build, forwarded to the threads that work on it.</summary>
        private static System.Threading.CancellationToken _ct;
        /// <summary>
        /// The one feature whose build these options serve. When two exist, SOLIDWORKS may ask for a
        /// rebuild of either of them while the other one's build is running, and that runs through
        /// the same callback - but with the other feature, whose options these are not.
        /// </summary>
        private static string _target;
        private static readonly Dictionary<string, GeoResult> _results = new Dictionary<string, GeoResult>();
        private static readonly Dictionary<string, string> _errors = new Dictionary<string, string>();
        private static string _lastError;

        /// <summary>The optional parameter that keeps the feature's face name table.</summary>
        private const string NamesParam = "Names";
        internal static bool DevNoNamesParam;
        private const string ReliefEntry = "#relief";
        private const int FaceMark = 0;
        private const int SketchMark = 2;
        private static int _regens;
        private static double _regenSeconds;
        private static double _nameSeconds;

        public static GeoSettings SettingsOf(ModelDoc2 model, string featureName) {
            var data = (((PartDoc)model).FeatureByName(featureName) as Feature)?.GetDefinition() as MacroFeatureData;
            if (data == null) return null;
            data.GetStringByName(SettingsParam, out string xml);
            return xml == null ? null : GeoSettings.FromXml(xml);
        }

        /// <summary>The result of the last build of the named feature, if there is one.</summary>
        internal static GeoResult LastResult(string name) =>
            _results.TryGetValue(name, out var r) ? r : null;

        /// <summary>The faces the feature is built from, with its full settings. No geometry is built.</summary>
        public static GeoResult Analyse(SldWorks app, ModelDoc2 model,
                                        IList<Face2> faces, GeoSettings s)
        {
            if (s.OnModel) {
                var det = GeoBuilder.AnalyseOnModel(faces, s);
                det.Label = $"{faces.Count} face(s), on the model";
                return det;
            }
            var fa = Generator.Analyse(app, model, faces, GeoBuilder.MapperSettings(s));
            return new GeoResult {
                Outline = fa.Outline, Min = fa.ExtentMin, Max = fa.ExtentMax,
                Mode = fa.Mode, Label = fa.Label, Info = fa.MapperInfo,
                Faces = faces.Count, Mapper = fa.Mapper
            };
        }

        /// <summary>
        /// The outline of one existing feature, by its name, with the given settings. It reads the
        /// faces the feature already has, so nothing is re-selected and no geometry is built.
        /// </summary>
        public static GeoResult AnalyseFeature(SldWorks app, ModelDoc2 model,
                                               string featureName, GeoSettings s)
        {
            var feat = Find(model, featureName) ?? throw new InvalidOperationException(
                $"'{featureName}' no longer exists.");
            var data = (MacroFeatureData)feat.GetDefinition();
            // without the selections there is nothing to analyse - and the error below would say
            // "lost its faces" when in fact SOLIDWORKS simply did not give them to us
            if (!data.AccessSelections(model, null))
                throw new InvalidOperationException($"Cannot read the faces of '{feat.Name}'.");
            try {
                data.GetSelections3(out var sels, out _, out _, out _, out _);
                var faces = (sels as object[])?.OfType<Face2>().ToList();
                if (faces == null || faces.Count == 0) throw new InvalidOperationException(
                    $"'{feat.Name}' has lost its faces.");
                faces = FeatureChecks.Resolve(faces, s.FaceSignature, data.EditBody
                                                   ?? (data.EditBodies as object[])?.OfType<Body2>()
                                                                                   .FirstOrDefault(), model);
                var det = Analyse(app, model, faces, s);
                det.Feature = feat.Name;
                ReadSketch(sels as object[], det);
                return det;
            } finally { data.ReleaseSelectionAccess(); }
        }

        private static string ErrorOf(string name) => name != null && _errors.TryGetValue(name, out var e) ? e : null;

        private static Feature Find(ModelDoc2 model, string name) =>
            name == null ? null : ((PartDoc)model).FeatureByName(name) as Feature;

        /// <summary>
        /// Inserts the geometric surface as a custom feature, or - if a feature with that name is
        /// already there - updates it in place. The faces and their body are the current selection.
        /// <paramref name="create"/> says that a missing feature is to be made; a live update passes
        /// false, since it must not make one in the middle of dragging a slider.
        /// </summary>
        public static GeoResult InsertOrUpdate(SldWorks app, ModelDoc2 model, IList<Face2> faces,
                                               GeoSettings s, string featureName, bool create,
                                               Action<string, int, int> report,
                                               System.Threading.CancellationToken ct,
                                               Feature sketch = null) {
            string sketchNote = null;
            Feature feat = Find(model, featureName);
            if (feat == null && !create) throw new NoOpenSketchException(
                "Live update waits for a Geometric Surface feature. Click Generate to create it.");

            // The signature is taken only when the feature is created; an update keeps the one
            // stored in its settings, so faces are later resolved against what the feature was
            // first made from.
            if (feat == null && faces != null && faces.Count > 0)
                s.FaceSignature = FeatureChecks.Signature(faces);

            // Whether this feature keeps the face names in its parameter 'Names'; an existing
            // feature keeps what it was made with.
            bool keepNames = feat != null ? KeepsNames(feat) : !DevNoNamesParam;
            var xml = s.ToXml();
            var watch = Stopwatch.StartNew();
            _regens = 0; _regenSeconds = 0; _nameSeconds = 0;
            _report = report; _ct = ct;
            // Null for a new feature, since its name is not known until it is inserted; then every
            // regeneration counts as this build's.
            _target = feat?.Name;
            // Results and errors are keyed by feature name and filled by Regenerate during the
            // insert or modify below; clearing them first means anything read afterwards comes
            // from this build only.
            _results.Clear(); _errors.Clear(); _lastError = null;
            try {
                if (feat != null) {
                    var data = (MacroFeatureData)feat.GetDefinition();
                    // A feature inserted without an edit body cannot later take one over, so
                    // changing it to output into the part would leave the solid untouched.
                    if (s.IntoPart && !HasEditBody(model, data))
                        throw new InvalidOperationException(
                            $"'{feat.Name}' was inserted with Output = Surface body: it cannot change " +
                            "the solid. Delete it and insert it again with Output = Solid.");
                    bool linked = false;
                    if (sketch != null) {
                        // A sketch placed after the feature cannot be one of its selections
                        // without a circular dependency, so only its curves are copied into the
                        // settings.
                        if (!Before(model, sketch, feat))
                            sketchNote = $"'{sketch.Name}' comes after '{feat.Name}' in the tree: its curves are used " +
                                         "as a copy (drag the sketch above the feature and pick it again to link it)";
                        else {
                            if (!data.AccessSelections(model, null))
                                throw new InvalidOperationException(
                                    $"Cannot change the selections of '{feat.Name}'.");
                            try {
                                data.GetSelections3(out object sels, out _, out _, out _, out _);
                                var faces2 = (sels as object[])?.OfType<Face2>().Cast<object>().ToList()
                                             ?? new List<object>();
                                // Selections are written whole: the existing faces are kept,
                                // marked FaceMark, and the sketch is appended with SketchMark so
                                // it can be told apart later.
                                data.SetSelections2(
                                    faces2.Concat(new object[] { sketch }).ToArray(),
                                    faces2.Select(_ => FaceMark).Concat(new[] { SketchMark }).ToArray(),
                                    null);
                                linked = true;
                            } catch { data.ReleaseSelectionAccess(); throw; }
                        }
                    }
                    data.SetStringByName(SettingsParam, xml);
                    if (!FeatureChecks.Modify(feat, data, model, linked))
                        throw new InvalidOperationException(
                            ErrorOf(feat.Name) ?? "Could not update '" + feat.Name + "'.");
                } else {
                    var body = (Body2)faces[0].GetBody();
                    int t = body?.GetType() ?? -1;
                    if (t != (int)swBodyType_e.swSolidBody && t != (int)swBodyType_e.swSheetBody)
                        throw new InvalidOperationException("Select faces of a solid or surface body.");
                    if (faces.Skip(1).Any(f => app.IsSame(f.GetBody(), body) != (int)swObjectEquality.swObjectSame))
                        throw new InvalidOperationException("All faces must belong to the same body.");

                    // InsertMacroFeature3 takes its selections from the current selection set, so
                    // the faces, and then the sketch, must be the only things selected.
                    model.ClearSelection2(true);
                    // MultiSelect2 returns the number selected; fewer than the faces given means
                    // some were not selected and the feature would be built from a partial set.
                    if (model.Extension.MultiSelect2(
                            faces.Select(f => new DispatchWrapper(f)).ToArray(), false, null) < faces.Count)
                        throw new InvalidOperationException("Could not select the faces for the feature.");
                    if (sketch != null && !sketch.Select2(true, SketchMark))
                        sketchNote = $"'{sketch.Name}' could not be linked: its curves are used as a copy";

                    // Only a solid body is handed over as an edit body; for a sheet body the
                    // relief is returned as separate bodies.
                    var body2 = s.IntoPart && t == (int)swBodyType_e.swSolidBody;
                    int zero = 0;
                    // The parameter names, types and values arrays must have the same length,
                    // hence the two parallel layouts; Names starts empty and is filled by the
                    // first rebuild.
                    feat = (Feature)model.FeatureManager.InsertMacroFeature3(
                        BaseName, ProgIdName, null,
                        keepNames ? new[] { SettingsParam, NamesParam } : new[] { SettingsParam },
                        keepNames ? new[] { zero, zero } : new[] { zero },
                        keepNames ? new[] { xml, "" } : new[] { xml },
                        null, null,
                        body2 ? new[] { body } : null, AddIn.FeatureIcons(2), 0);
                    // A null feature usually means Regenerate failed on the first build, and its
                    // message in _lastError is more useful than the generic one.
                    if (feat == null) throw new InvalidOperationException(
                        _lastError ?? "SOLIDWORKS did not create the Geometric Surface feature " +
                        "(is the add-in registered? run Register-AddIn.cmd as administrator).");
                }
            } finally {
                // Cleared in finally so that a later rebuild started by SOLIDWORKS itself, outside
                // InsertOrUpdate, never reports to a closed pane or sees a cancelled token.
                _report = null; _ct = default; _target = null;
                model.ClearSelection2(true);
            }

            // Modify or InsertMacroFeature3 can succeed while Regenerate still failed: the failure
            // only shows up in _errors, so it is checked here even when no exception was thrown.
            var err = ErrorOf(feat.Name);
            if (err != null) throw new InvalidOperationException($"'{feat.Name}': {err}");
            FeatureChecks.AbsorbSketches(model, feat.Name);
            var result = _results.TryGetValue(feat.Name, out var r) ? r : new GeoResult();
            result.FeatureSeconds = watch.Elapsed.TotalSeconds;
            result.Regenerations = _regens;
            result.RegenerateSeconds = _regenSeconds;
            result.NameSeconds = _nameSeconds;
            result.Feature = feat.Name;
            if (sketchNote != null) result.SketchNote = sketchNote;
            return result;
        }

        internal static bool KeepsNames(Feature feat) {
            try {
                var data = (MacroFeatureData)feat.GetDefinition();
                data.GetParameters(out object names, out _, out _);
                return (names as string[] ?? new string[0]).Contains(NamesParam);
            } catch { return false; }
        }

        /// <summary>Whether the feature's definition stores its face names in the macro data ('Names').</summary>
        internal static bool KeepsNames(ModelDoc2 model, string featureName) {
            if (featureName != null) {
                var feat = Find(model, featureName);
                return feat != null && KeepsNames(feat);
            }
            // a feature that does not exist yet
            return !DevNoNamesParam;
        }

        /// <summary>
        /// The settings as they travel with the handoff - with no <see cref="GeoSettings.FaceSignature"/>.
        /// </summary>
        internal static string HandoffXml(GeoSettings s) {
            // The signature is cleared so that a preview made from a fresh selection matches the
            // feature's settings, which carry a stored signature.
            var t = s.Clone(); t.FaceSignature = "";
            return t.ToXml();
        }

        /// <summary>
        /// Walks the tree from the top; whichever of the two appears first decides. If neither is
        /// found the sketch is treated as not before.
        /// </summary>
        private static bool Before(ModelDoc2 model, Feature a, Feature b) {
            for (var f = (Feature)model.FirstFeature(); f != null; f = (Feature)f.GetNextFeature()) {
                if (f.Name == a.Name) return true;    // reached the sketch first
                if (f.Name == b.Name) return false;   // reached the feature first
            }
            return false;
        }

        /// <summary>
        /// The curves of a linked sketch, as <see cref="SketchShape"/> reads them. <paramref name="r"/>
        /// is updated with what is actually in use.
        /// </summary>
        private static void ReadSketch(object[] selections, GeoResult r) {
            var sel = selections?.OfType<Feature>().FirstOrDefault(f =>
                f.GetSpecificFeature2() is Sketch);
            // A missing sketch is not an error: the curves already copied into the settings are
            // used.
            if (sel == null) return;           // not linked any more: the curves it was built with are used
            try {
                var (curves, name) = SketchShape.Read((Sketch)sel.GetSpecificFeature2());
                r.SketchCurves = curves; r.SketchName = name;
            } catch (InvalidOperationException e) {
                r.SketchNote = $"'{sel.Name}': {e.Message} (the copy from before is used)";
            }
        }

        // ---- ISwComFeature ----

        public object Regenerate(object app, object modelDoc, object feature) =>
            FeatureChecks.Callback("Regenerate", true, () => RegenerateGuarded(app, modelDoc, feature));

        private object RegenerateGuarded(object app, object modelDoc, object feature) {
            var timed = Stopwatch.StartNew();
            try {
                return RegenerateCore(app, feature, modelDoc as ModelDoc2);
            } finally {
                _regens++; _regenSeconds += timed.Elapsed.TotalSeconds;
                FeatureCache.TraceLine($"regenerate {timed.Elapsed.TotalSeconds:0.00} s");
            }
        }

        private object RegenerateCore(object app, object feature, ModelDoc2 model) {
            var feat = (Feature)feature;
            var name = feat.Name;
            // When two features exist, SOLIDWORKS can regenerate the other one during this build;
            // only the targeted feature (or any, when no target is set) gets the progress and
            // cancellation, so the other one's build cannot report into or be cancelled by this
            // pane.
            bool mine = _target == null || _target == name;     // not when the tree regenerates another feature
            var data = (MacroFeatureData)feat.GetDefinition();
            FeatureChecks.MarkProviderInRebuild(data);
            var result = new GeoResult();
            Body2 editBody = null;
            try {
                data.GetStringByName(SettingsParam, out string xml);
                var s = GeoSettings.FromXml(xml);

                // the face name table, where the feature has a 'Names' parameter
                string names = null;
                try {
                    data.GetParameters(out object pn, out _, out object pp);
                    int nk = Array.IndexOf(pn as string[] ?? new string[0], NamesParam);
                    // An empty string means the parameter exists but no table has been stored yet;
                    // null means the feature has no Names parameter at all.
                    if (nk >= 0) names = (pp as string[] ?? new string[0]).ElementAtOrDefault(nk) ?? "";
                } catch (Exception ex) { Log.Info("Geo", "'" + name + "': its parameters could not be read (" + ex.Message + ")"); }
                bool keepNames = names != null;
                result.NamesKept = keepNames;

                ProjectionPlane.Refresh(model, s);
                if (s.PullOn) PullPlanes.Refresh(model, s.Pulls);

                // the faces it was built from
                data.GetSelections3(out object sel, out _, out _, out _, out _);
                var faces = (sel as object[])?.OfType<Face2>().ToList();
                // Fail returns a string, which SOLIDWORKS shows as the rebuild error instead of a
                // body.
                if (faces == null || faces.Count == 0) return Fail(name, "its faces are missing.");

                ReadSketch(sel as object[], result);                    // what SOLIDWORKS gave us is what is linked
                if (result.SketchCurves != null) {
                    s.SketchCurves = result.SketchCurves;
                    s.SketchName = result.SketchName;
                }

                // the body the feature works on
                Body2 edit = data.EditBody;
                if (edit == null) edit = (data.EditBodies as object[])?.OfType<Body2>().FirstOrDefault();
                editBody = edit;
                faces = FeatureChecks.Resolve(faces, s.FaceSignature, editBody, model);
                FeatureChecks.TraceRebuild(name, editBody, faces);
                var mismatch = FeatureChecks.EditBodyMismatch((SldWorks)app, editBody, faces);
                if (mismatch != null) {
                    editBody = null;
                    return Fail(name, mismatch);
                }
                // With no edit body there is nothing to merge into, so Solid output falls back to
                // a separate surface body.
                if (editBody == null && s.Output == GeoOutput.Solid) s.Output = GeoOutput.SurfaceBody;
                var output = s.IntoPart || s.PullOn ? new[] { editBody ?? (Body2)faces[0].GetBody() } : null;
                // The cache key covers the settings after the sketch curves were merged in, so a
                // changed sketch misses the cache.
                var key = FeatureCache.Key(model, name, s.ToXml(), faces, output);
                var modeler = (Modeler)((SldWorks)app).GetModeler();
                // Keeps the sketch that this rebuild read, since a cached or handed-over result
                // would otherwise carry the sketch of the build it came from.
                var sketchRead = result;

                List<Body2> bodies = FeatureCache.Get<GeoResult>(modeler, key, out var kept);
                if (bodies != null) { result = kept; result.FromCache = true; }
                else if ((bodies = PreviewHandoff.Take<GeoResult>(
                             modeler, BaseName, model, name,
                             () => HandoffXml(s), faces, output, out var handed)) != null) {
                    // the live preview of these very settings, taken over instead of built again;
                    // the sketch is the one this rebuild read
                    result = handed;
                    result.FromPreview = true;
                    result.SketchCurves = sketchRead.SketchCurves;
                    result.SketchName = sketchRead.SketchName;
                    result.SketchNote = sketchRead.SketchNote;
                    // The handed-over bodies go into the cache and a copy is returned, so a later
                    // rebuild with the same key can reuse them.
                    bodies = FeatureCache.PutAndTake(modeler, key, bodies, result, false);
                } else {
                    // the relief of an earlier build is turned into the solid again instead of
                    // being rebuilt from the faces
                    string reliefKey = s.IntoPart ? FeatureCache.Key(model, name + ReliefEntry,
                                                                     s.ToXml(), faces, s.PullOn ? output : null)
                                                  : null;
                    List<Body2> surfaces = FeatureCache.Get<GeoResult>(modeler, reliefKey, out var stored);
                    if (surfaces != null) {
                        result = stored; result.ReliefFromCache = true;
                        result.SketchCurves = sketchRead.SketchCurves;
                        result.SketchName = sketchRead.SketchName;
                        result.SketchNote = sketchRead.SketchNote;
                        CrashTrail.Mark($"Geometric Surface '{name}': the last build's relief into the solid again");
                        bodies = GeoBuilder.IntoSolidAgain((SldWorks)app, faces, surfaces, result);
                    } else {
                        // Checked before the new Mark overwrites the trail of the previous build.
                        CrashTrail.Check();     // a crash of the previous build is reported before this one adds to it
                        CrashTrail.Mark($"Geometric Surface '{name}': build, {faces.Count} face(s), Output {s.Output}, edit body {editBody != null}");
                        var building = result;
                        bodies = GeoBuilder.Build((SldWorks)app, faces, s, result,
                                                  mine ? _report : null,
                                                  mine ? _ct : default(System.Threading.CancellationToken),
                                                  reliefKey == null ? (Action<List<Body2>>)null
                                                                    : sheets => FeatureCache.Put(reliefKey, sheets, building, false));
                        CrashTrail.Mark($"built: {bodies.Count} bodies; into the cache");
                    }
                    // A cancelled result is stored flagged, so it is not served later as a
                    // complete build.
                    bodies = FeatureCache.PutAndTake(modeler, key, bodies, result, result.Cancelled);
                }
                _results[name] = result;

                var naming = Stopwatch.StartNew();
                CrashTrail.Mark("naming the faces");
                if (keepNames) {
                    // Naming from the table needs exactly one closed solid to map back onto the
                    // edit body's faces.
                    if (editBody != null && result.SolidClosed && bodies.Count == 1) {
                        Generator.TagFromTable(bodies[0], editBody, faces, model, (SldWorks)app,
                                               model?.GetPathName() + "|" + name, names);
                        if (Generator.NamesToStore != null) {
                            try {
                                data.SetStringByName(NamesParam, Generator.NamesToStore);
                            } catch (Exception ex) {
                                Log.Info("Geo", "'" + name + "': its name table could not be kept (" + ex.Message + ")");
                            }
                        }
                        FeatureCache.TraceLine("names: " + Generator.TagNote);
                    }
                    NameByLabel(data, bodies);
                    // Tied edges are named only when the cache is not round-tripping bodies.
                    if (editBody != null && result.SolidClosed && bodies.Count == 1
                        && (!FeatureCache.Enabled || !FeatureCache.RoundTrip))
                        BodyWriter.NameTiedEdges(data, bodies[0]);
                } else {
                    Name(data, bodies);
                }
                CrashTrail.Mark("named; back to SOLIDWORKS");
                _nameSeconds += naming.Elapsed.TotalSeconds;
                FeatureCache.TraceLine($"naming {naming.Elapsed.TotalSeconds:0.00} s");

                // Without an edit body the feature returns new bodies only and consumes nothing.
                if (editBody == null) return bodies.ToArray();

                if (FeatureChecks.Consume) data.EnableMultiBodyConsume = true;

                // the relief closed into the solid becomes the feature's body
                if (result.SolidClosed) return bodies[0];
                // Output into the part was asked for but the relief did not close; the solid is
                // left as it was rather than adding stray bodies.
                if (s.IntoPart) return Fail(name, NotClosed(result.SolidNote));
                data.EnableMultiBodyConsume = true;
                // The edit body is copied and kept alongside the relief bodies, and consume is
                // enabled so the original is replaced by the copy.
                return new[] { (Body2)editBody.Copy2(false) }.Concat(bodies).ToArray();
            } catch (OperationCanceledException) {
                result.Cancelled = true;
                _results[name] = result;
                // On cancel the untouched edit body is returned so the model keeps its solid
                // instead of showing an error.
                return editBody?.Copy2(false) ?? Fail(name, "cancelled.");
            } catch (Exception ex) {
                return Fail(name, ex.Message, ex);
            }
        }

        /// <summary>
        /// Whether the feature has a body it takes over. EditBodies is read as object[], which is
        /// what the interop returns.
        /// </summary>
        private static bool HasEditBody(ModelDoc2 model, MacroFeatureData data) {
            // When selections cannot be read this returns true, so the Output check does not
            // reject the feature.
            if (!data.AccessSelections(model, null)) return true;   // unknown: this one takes over bodies
            try { return data.EditBody != null
                     || (data.EditBodies as object[])?.Length > 0;
            } finally { data.ReleaseSelectionAccess(); }
        }

        /// <summary>
        /// Gives the faces of each body a user id made of the body's number and a running count, and
        /// the edges of non-solid bodies that lie on a single face one of their own.
        /// </summary>
        private static void Name(MacroFeatureData data, IEnumerable<Body2> bodies) {
            int number = 0;
            foreach (Body2 b in bodies) {
                number++;
                int faceCount = 0, edgeCount = 0;
                foreach (Face2 face in (object[])b.GetFaces()) {
                    // faces already carrying a real naming id keep it: only unnamed ones get our mark
                    if (data.GetFaceIdType(face) != 2)
                        data.SetFaceUserId(face, number, ++faceCount);
                }
                if (b.GetType() == (int)swBodyType_e.swSolidBody) continue;
                foreach (Edge edge in b.GetEdges() as object[] ?? new object[0]) {
                    var twoFaces = edge.GetTwoAdjacentFaces2() as object[];
                    // Only edges bordering exactly one face, the open boundary of a sheet body,
                    // are named; 1000 plus the body number keeps their ids apart from face ids.
                    if (twoFaces?.Count(f => f != null) != 1) continue;
                    data.SetEdgeUserId(edge, 1000 + number, ++edgeCount);
                }
            }
        }

        /// <summary>
        /// Gives the faces of the bodies user ids from their own face ids: faces that share one are
        /// numbered in the order of their positions, unnumbered ones get a running count. Edges of
        /// non-solid bodies that lie on a single face are numbered per face, in the order of their
        /// midpoints.
        /// </summary>
        internal static void NameByLabel(MacroFeatureData data, IEnumerable<Body2> bodies) {
            int named = 2;
            var idsUsed = new Dictionary<int, List<Face2>>();
            int taken = 0;
            foreach (var b in bodies)
                foreach (Face2 f in (object[])b.GetFaces() ?? new object[0]) {
                    var id = f.GetFaceId();
                    // Faces without a face id get id 0 and a running count, skipping those already
                    // named.
                    if (id <= 0) { if (data.GetFaceIdType(f) != named)
                                       data.SetFaceUserId(f, 0, ++taken); }
                    else { if (!idsUsed.TryGetValue(id, out var one))
                               idsUsed[id] = one = new List<Face2>(1);
                           one.Add(f); }
                }
            foreach (var kv in idsUsed) {
                // A face id held by one face is used as is with count 0; shared ids are ordered by
                // box centre so the numbering repeats between rebuilds.
                if (kv.Value.Count == 1) data.SetFaceUserId(kv.Value[0], kv.Key, 0);
                else {
                    int seq = 0;
                    foreach (var face in kv.Value.Select(x => (face: x, at: BoxCentre(x)))
                                                 .OrderBy(x => x.at.Item1)
                                                 .ThenBy(x => x.at.Item2)
                                                 .ThenBy(x => x.at.Item3)
                                                 .Select(x => x.face))
                        data.SetFaceUserId(face, kv.Key, seq++);
                }
            }
            foreach (var b in bodies) {
                if (b.GetType() == (int)swBodyType_e.swSolidBody) continue;
                var byFace = new Dictionary<int, List<(Edge edge, double midx, double midy, double midz)>>();
                foreach (Edge e in b.GetEdges() as object[] ?? new object[0]) {
                    var twoFaces = (e.GetTwoAdjacentFaces2() as object[])?.OfType<Face2>().ToList();
                    if (twoFaces == null || twoFaces.Count != 1) continue;
                    // Negative face ids are folded into 0 so such edges group together.
                    var faceId = Math.Max(0, twoFaces[0].GetFaceId());
                    var p1 = (e.GetStartVertex() as Vertex)?.GetPoint() as double[];
                    var p2 = (e.GetEndVertex() as Vertex)?.GetPoint() as double[];
                    if (!byFace.TryGetValue(faceId, out var list))
                        byFace[faceId] = list = new List<(Edge edge, double midx, double midy, double midz)>(2);
                    // Midpoints are kept as rounded coordinate sums; for example ends at x 0.001
                    // and 0.003 give RoundedMicro(0.004) = 4000. Missing vertices sort as 0.
                    list.Add((e, p1 == null || p2 == null ? 0 : RoundedMicro(p1[0] + p2[0]),
                                 p1 == null || p2 == null ? 0 : RoundedMicro(p1[1] + p2[1]),
                                 p1 == null || p2 == null ? 0 : RoundedMicro(p1[2] + p2[2])));
                }
                foreach (var group in byFace) {
                    int edgeSeq = 0;
                    foreach (var item in group.Value.OrderBy(v => v.midx).ThenBy(v => v.midy).ThenBy(v => v.midz))
                        data.SetEdgeUserId(item.edge, group.Key, edgeSeq++);
                }
            }
        }

        /// <summary>
        /// Why a relief could not close an open body into the solid - in the context it goes into
        /// ("the solid is unchanged; ..."), with whatever SOLIDWORKS said about the closing
        /// operation at the end, so that the user does not search somewhere else for the cause.
        /// </summary>
        internal static string NotClosed(string note) {
            var because = string.IsNullOrWhiteSpace(note)
                ? "not closed into the solid"
                : note.Trim().TrimEnd('.');
            return because + ". The solid is unchanged; Output = Surface body shows the relief as " +
                   "a separate body.";
        }

        private static string Fail(string name, string message, Exception ex = null) {
            Log.Warn(BaseName, "'" + name + "': " + message, ex);
            _errors[name] = message;
            _lastError = message;
            return BaseName + ": " + message;
        }

        public object Edit(object app, object modelDoc, object feature) =>
            FeatureChecks.Callback("Edit", false, () => EditGuarded(app, modelDoc, feature), app);

        private object EditGuarded(object app, object modelDoc, object feature) {
            var feat = (Feature)feature;
            ((MacroFeatureData)feat.GetDefinition()).GetStringByName(SettingsParam, out string xml);
            // the task pane, with the parameters of this instance
            if (AddIn.Instance == null)
                ((SldWorks)app).SendMsgToUser2(
                    "Turn on the VelleRel Suite add-in (Tools > Add-Ins) to edit this feature.",
                    (int)swMessageBoxIcon_e.swMbInformation, (int)swMessageBoxBtn_e.swMbOk);
            else AddIn.Instance.EditGeo(((ModelDoc2)modelDoc).GetTitle(), feat.Name, xml);
            return null;
        }

        public object Security(object app, object modelDoc, object feature) => null;

        /// <summary>A coordinate sum, rounded to a millionth, for ordering.</summary>
        internal static double RoundedMicro(double v) => Math.Round(v * 1e6);

        /// <summary>The rounded centre of a face's box, for ordering.</summary>
        internal static (double, double, double) BoxCentre(Face2 f) {
            var box = f.GetBox() as double[];
            if (box != null)
                return (RoundedMicro((box[0] + box[3]) / 2), RoundedMicro((box[1] + box[4]) / 2), RoundedMicro((box[2] + box[5]) / 2));
            return (0, 0, 0);
        }
    }
}
