using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Hands a build computed for a preview over to the OK that follows it in the same session, so OK
    /// does not solve the same network again.
    ///
    /// The result is stored as the preview's body streams, together with a stamp of the document, the
    /// faces measured off, the built bodies and the settings. OK asks first and takes the bodies only
    /// when all of that still matches; anything else builds again, exactly as before.
    /// </summary>
    internal static class PreviewHandoff
    {
        /// <summary>Switches the hand-off on or off.</summary>
        public static bool Enabled = true;
        /// <summary>How often a stored build was accepted.</summary>
        public static int Taken;

        public sealed class Kept
        {
            internal List<IStream> Streams;
            internal object Result;            // the output as the tool reports it
            internal string Tool;
            internal string Doc;               // path|title of the document that built it
            internal string Settings;          // everything that shaped the body
            internal List<double[]> Faces;     // stamps of every face measured off, [area×1e6, cx×1000, cy×1000, cz×1000]
            internal List<double[]> Whole;     // stamps of the bodies measured: faces, edges, volume, area
        }

        /// <summary>Stamps the build — its settings, the document, the faces read off — and keeps its bodies as streams.</summary>
        public static Kept Keep(string tool, ModelDoc2 doc, string settingsXml,
                                IEnumerable<Face2> faces, IEnumerable<Body2> whole, IList<Body2> bodies,
                                object result)
        {
            // A null or empty body list, a null body or missing settings leaves nothing to compare
            // or restore, so no hand-off is stamped at all.
            if (!Enabled || settingsXml == null || bodies == null || bodies.Count == 0 || bodies.Any(b => b == null))
                return null;
            try
            {
                var kept = new Kept
                {
                    Tool = tool,
                    Doc = DocOf(doc),
                    Settings = settingsXml,
                    Result = result,
                    Faces = (faces ?? Enumerable.Empty<Face2>()).Select(FaceStamp).ToList(),
                    Whole = (whole ?? Enumerable.Empty<Body2>()).Where(b => b != null).Select(BodyStamp).ToList(),
                };
                // The streams are saved last, after every stamp has been measured, so a failed
                // stamp never leaves saved streams behind; null streams mean nothing is kept.
                kept.Streams = FeatureCache.SaveBodies(bodies);
                return kept.Streams == null ? null : kept;
            }
            catch (Exception ex)
            {
                // Any failure only costs the hand-off: OK falls back to building the network
                // itself.
                Log.Warn(tool, "the preview's build was not kept for OK (OK builds it again)", ex);
                return null;
            }
        }

        /// <summary>Releases what a kept build held (it was discarded or never offered).</summary>
        public static void Drop(ref Kept kept)
        {
            if (kept == null) return;
            // A build still on offer is withdrawn first, so Take can never restore streams that
            // were already released.
            if (ReferenceEquals(_offered, kept)) Withdraw();
            FeatureCache.Release(kept.Streams);
            kept.Streams = null;
            kept = null;
        }

        /// <summary>What the last preview built, waiting for the OK that follows it (null unless one did).</summary>
        private static Kept _offered;
        /// <summary>The feature the build was offered for; null when OK creates a new feature.</summary>
        private static string _feature;
        /// <summary>The feature names in the document at preview time: OK's new feature is one that was not there then.</summary>
        private static HashSet<string> _existing;

        /// <summary>
        /// Hands a build over for the OK that follows in this session, for the feature named
        /// (null = the feature OK creates, recognised as one not yet in the document).
        /// </summary>
        public static void Offer(Kept kept, ModelDoc2 doc, string feature)
        {
            // Any earlier offer is cleared before anything else, so a refused or disabled offer
            // never leaves a stale one waiting.
            Withdraw();
            if (!Enabled || kept?.Streams == null) return;
            _feature = feature;
            if (feature == null)
            {
                // the names already in the document: the feature OK creates is not among them
                _existing = new HashSet<string>();
                // If any feature name cannot be read, the baseline is partial and an existing
                // feature could pass for the new one, so the offer is abandoned.
                try { for (var f = doc?.FirstFeature() as Feature; f != null; f = f.GetNextFeature() as Feature) _existing.Add(f.Name); }
                catch (Exception) { return; }                      // the baseline is incomplete: no hand-off
            }
            _offered = kept;
            LastRefusal = null;
        }
        /// <summary>Why the last offered build was refused by Take.</summary>
        public static string LastRefusal;

        public static void Withdraw()
        {
            _offered = null;
            _feature = null;
            _existing = null;
        }

        /// <summary>
        /// Takes the offered build when the feature being generated is the one it was offered for
        /// and everything it was stamped on still matches. Returns null otherwise (the caller builds
        /// as it always has). The offer is used up either way.
        /// </summary>
        /// <param name="feature">The feature name being generated.</param>
        public static List<Body2> Take<TResult>(Modeler modeler, string tool, ModelDoc2 doc, string feature,
            Func<string> settingsXml, IEnumerable<Face2> faces, IEnumerable<Body2> whole, out TResult result)
            where TResult : class
        {
            result = null;
            var offered = _offered;
            if (offered == null || offered.Streams == null || offered.Tool != tool) return null;
            // With a named feature the names must match; otherwise the feature must be one that
            // did not exist at preview time.
            if (_feature != null ? _feature != feature
                                 : _existing == null || _existing.Contains(feature)) return null;  // not the feature it was offered for
            // Cleared before any check runs, so a refused or failed take can never be retried by a
            // later OK.
            _offered = null;                                       // offered for the next OK only
            try
            {
                // The checks run cheapest first; settingsXml is a delegate, so the settings are
                // serialized only when everything else already matches.
                var why = offered.Doc != DocOf(doc) ? "another document"
                        : !(offered.Result is TResult) ? "another kind of result"
                        : !Same(offered.Faces, (faces ?? Enumerable.Empty<Face2>()).Select(FaceStamp).ToList(), FaceMatch) ? "other faces"
                        : !Same(offered.Whole, (whole ?? Enumerable.Empty<Body2>()).Where(b => b != null).Select(BodyStamp).ToList(), BodyMatch) ? "the body changed"
                        : offered.Settings != settingsXml() ? "other settings"
                        : null;
                List<Body2> bodies = null;
                // Restoring is tried only after every stamp matched; a null restore counts as a
                // refusal like any mismatch.
                if (why == null && (bodies = FeatureCache.RestoreBodies(modeler, offered.Streams)) == null)
                    why = "its bodies could not be restored";
                if (why != null)
                {
                    LastRefusal = why;
                    FeatureCache.TraceLine(feature + ": the preview's build not taken (" + why + ")");
                    return null;
                }
                Taken++;
                FeatureCache.TraceLine($"{feature}: the preview's build taken ({bodies.Count} bod(ies))");
                result = (TResult)offered.Result;
                return bodies;
            }
            catch (Exception ex)
            {
                LastRefusal = ex.Message;
                Log.Warn(tool, $"'{feature}': the preview's build could not be taken (built again)", ex);
                result = null;
                return null;
            }
        }

        private static string DocOf(ModelDoc2 doc)
            => doc == null ? "" : doc.GetPathName() + "|" + doc.GetTitle();

        private static double[] FaceStamp(Face2 f)
        {
            // GetBox gives [xmin, ymin, zmin, xmax, ymax, zmax]; (min + max) × 500 is the box
            // centre in thousandths of the model unit, e.g. 0.01 and 0.03 give 20.
            var box = (double[])f.GetBox();
            return new[] { f.GetArea() * 1e6, (box[0] + box[3]) * 500, (box[1] + box[4]) * 500, (box[2] + box[5]) * 500 };
        }
        private static bool FaceMatch(double[] a, double[] b)
        {
            // The area tolerance is 0.1% of the stamped area, but never below 1 stamp unit (1e-6
            // of model area); e.g. a stamp of 5000 tolerates a difference of 5.
            if (Math.Abs(a[0] - b[0]) > 1e-3 * Math.Max(1, a[0])) return false;           // area ×1e6, relative
            var d = (a[1] - b[1], a[2] - b[2], a[3] - b[3]);
            var moved = Math.Sqrt(d.Item1 * d.Item1 + d.Item2 * d.Item2 + d.Item3 * d.Item3);
            // The centre may shift by a tenth of the face's side length in the same units: a stamp
            // of 1e6 allows 100, while a tiny face still allows 1.
            return moved <= Math.Max(1, 0.1 * Math.Sqrt(Math.Max(0, a[0])));             // a tenth of a sqrt(area) length, at least 1
        }
        private static double[] BodyStamp(Body2 body)
        {
            // props[3], [4] volume, area — the same body measures the same value every time,
            // which is all the comparison needs
            var props = body.GetMassProperties(1.0) as double[];
            return new[] { body.GetFaceCount(), body.GetEdgeCount(), props != null && props.Length > 4 ? props[3] : 0, props != null && props.Length > 4 ? props[4] : 0 };
        }
        private static bool BodyMatch(double[] a, double[] b)
        {
            // Counts must be equal exactly; volume and area only need to agree to one part in a
            // million, and the 1e-15 keeps two zeros equal.
            bool Near(double x, double y) => Math.Abs(x - y) <= 1e-6 * Math.Max(Math.Abs(x), Math.Abs(y)) + 1e-15;
            return a[0] == b[0] && a[1] == b[1] && Near(a[2], b[2]) && Near(a[3], b[3]);
        }

        /// <summary>
        /// Greedy one-to-one matching: each wanted stamp takes the first unused stamp that matches
        /// it, so duplicates must appear as often on both sides, and the order of faces does not
        /// matter.
        /// </summary>
        private static bool Same(List<double[]> want, List<double[]> have, Func<double[], double[], bool> match)
        {
            if (want.Count != have.Count) return false;
            var used = new bool[have.Count];
            foreach (var s in want)
            {
                int h = 0;
                while (h < have.Count && (used[h] || !match(s, have[h]))) h++;
                if (h == have.Count) return false;
                used[h] = true;
            }
            return true;
        }
    }
}
