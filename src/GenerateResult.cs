/*
 * GenerateResult adds to the face findings the counts, times and body output of one generation
 * run, and ToString turns them into a summary for a sketch run or a bodies run. Through
 * ICacheText, a whole bodies result becomes line-based text stored under CacheKindWhole.
 * RegisterCacheReader installs the parser that reads such text back. The text holds a header of 13
 * fields split by '|', then three encoded strings, a placement count, and one line of 11 numbers
 * for each placement. The writer and the reader must keep exactly this order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>Where a generation has got to.</summary>
    public class GenerateProgress
    {
        public string Phase;
        public int Done, Total;
    }

    /// <summary>
    /// What a generation made: its counts and times, and for a bodies run the feature,
    /// the solid counts and every placement. A whole bodies result can be kept as cache
    /// text and read back.
    /// </summary>
    public class GenerateResult : FaceAnalysis, FeatureCache.ICacheText
    {
        /// <summary>The kind a whole result's cache text is stored under.</summary>
        internal const string CacheKindWhole = "pattern-whole-1";

        /// <summary>
        /// ToCacheText writes nothing unless this is set, and a result read back from text leaves
        /// it false.
        /// </summary>
        internal bool DiskWhole;

        public int ShapesDrawn;
        public int ShapesMissed;
        public string MissedWhy;
        public ComposeStats Stats;
        public int SketchEntities;
        public string SketchName;
        public SketchOutput Output;

        /// <summary>True when the run stopped at the 'Max shapes' limit.</summary>
        public bool HitLimit;
        public bool Cancelled;
        public double Seconds, MapSeconds, WriteSeconds;
        /// <summary>
        /// How many times the surface was queried during the run.
        /// </summary>
        public int SurfaceQueries;

        /// <summary>What the bodies build made; null when the output was the sketch.</summary>
        public BodyOutput Feature;
        public BodyStats Bodies;
        public List<BodyPlacement> Placements;
        public PullResult Pull;

        string FeatureCache.ICacheText.CacheKind
        {
            get { return CacheKindWhole; }
        }

        public GenerateResult()
            : base() { }

        /// <summary>Cache text: the counters, the words and every placement of a whole
        /// bodies result; null when the result is not one to keep.</summary>
        string FeatureCache.ICacheText.ToCacheText()
        {
            // Results that carry a pull, or that have no body stats or placements, are not kept.
            if (!DiskWhole || Pull != null || Bodies == null || Placements == null) return null;
            // Invariant culture keeps the '.' decimal point and leaves out group separators, so
            // the reader, which parses with the same culture, gets the numbers back unchanged.
            var c = System.Globalization.CultureInfo.InvariantCulture;
            var text = new System.Text.StringBuilder();
            // The 13 header fields, in order, map to head[0] through head[12] in the reader. Flags
            // are written as "1" or "0".
            text.Append(string.Join("|", new[] { ShapesDrawn.ToString(c), ShapesMissed.ToString(c),
                    HitLimit ? "1" : "0", F(Seconds), F(MapSeconds), F(WriteSeconds),
                    SurfaceQueries.ToString(c), SkinBuilt ? "1" : "0", NamesKept ? "1" : "0",
                    NamedByTable ? "1" : "0",
                    Bodies.Placed.ToString(c), Bodies.Failed.ToString(c), Bodies.Disjoint.ToString(c)}))
                .Append('\n');
            // Free text is base64-encoded, which keeps newlines and '|' inside it from breaking
            // the line layout.
            text.Append(B(BodiesWord)).Append('\n').Append(B(MissedWhy)).Append('\n')
                .Append(B(MapperInfo)).Append('\n');
            text.Append(Placements.Count.ToString(c)).Append('\n');
            foreach (var p in Placements)
            {
                // Eleven numbers per placement: origin, axis and X as three each, then scale and
                // skirt.
                text.Append(string.Join(" ", new[] { p.Origin.X, p.Origin.Y, p.Origin.Z,
                        p.Axis.X, p.Axis.Y, p.Axis.Z, p.X.X, p.X.Y, p.X.Z, p.Scale, p.Skirt }
                    .Select(F))).Append('\n');
            }
            return text.ToString();

            // The "R" format writes each double so that it parses back to the same value.
            string F(double v) { return v.ToString("R", c); }
            string B(string t) // base64 behind '=', or '-' for none
            {
                return t == null ? "-" : "=" + Convert.ToBase64String(
                    System.Text.Encoding.UTF8.GetBytes(t));
            }
        }

        internal static void RegisterCacheReader()
        {
            // Registers the reader only once, so later calls leave the existing one in place.
            if (FeatureCache.DiskReaders.ContainsKey(CacheKindWhole)) return;
            FeatureCache.DiskReaders[CacheKindWhole] = text =>
            {
                var c = System.Globalization.CultureInfo.InvariantCulture;
                var lines = text.Split('\n');
                var head = lines[0].Split('|');
                // A header of the wrong length yields null, and a field that does not parse
                // throws.
                if (head.Length != 13) return null;
                var result = new GenerateResult
                {
                    ShapesDrawn = int.Parse(head[0], c), ShapesMissed = int.Parse(head[1], c),
                    HitLimit = head[2] == "1",
                    Seconds = double.Parse(head[3], c), MapSeconds = double.Parse(head[4], c),
                    WriteSeconds = double.Parse(head[5], c), SurfaceQueries = int.Parse(head[6], c),
                    SkinBuilt = head[7] == "1", NamesKept = head[8] == "1",
                    NamedByTable = head[9] == "1",
                    Bodies = new BodyStats { Placed = int.Parse(head[10], c),
                        Failed = int.Parse(head[11], c), Disjoint = int.Parse(head[12], c) },
                    BodiesWord = DecodeText(lines[1]) ?? "bodies",
                    MissedWhy = DecodeText(lines[2]),
                    MapperInfo = DecodeText(lines[3]),
                    Placements = new List<BodyPlacement>()
                };
                int n = int.Parse(lines[4], c);
                for (int i = 0; i < n; i++)
                {
                    var v = lines[5 + i].Split(' ')
                        .Select(x => double.Parse(x, c)).ToArray();
                    if (v.Length != 11) return null;
                    result.Placements.Add(new BodyPlacement
                    {
                        Origin = new Vec3(v[0], v[1], v[2]), Axis = new Vec3(v[3], v[4], v[5]),
                        X = new Vec3(v[6], v[7], v[8]), Scale = v[9], Skirt = v[10]
                    });
                }
                return result;
            };
        }

        public override string ToString()
        {
            // Body stats mark a bodies run, and any other run gets the sketch summary.
            if (Bodies != null) return BodiesText();
            string s = string.Format("{0} shapes ({1} entities) in '{2}'",
                                     ShapesDrawn, SketchEntities, SketchName) +
                       (ShapesMissed > 0 ? string.Format(", {0} missed the face", ShapesMissed) : "") +
                       (HitLimit ? " — stopped at 'Max shapes' limit" : "") +
                       string.Format("\n{0:0.0} s: mapping {1:0.0} s ({2:N0} surface queries), sketch {3:0.0} s",
                                     Seconds, MapSeconds, SurfaceQueries, WriteSeconds) +
                       (MapperInfo != null ? "\n" + MapperInfo : "");
            // A cancelled run gets a warning line in front of its summary.
            if (!Cancelled) return s;
            return "Cancelled while writing — the sketch is incomplete.\n" + s;
        }

        private string BodiesText()
        {
            // Missed, disjoint and failed counts appear only when they are above zero, and the
            // feature name only when it is not empty.
            string text = string.Format("{0} {1}", Bodies.Placed, BodiesWord) +
                (string.IsNullOrEmpty(Feature?.FeatureName) ? "" : " in '" + Feature.FeatureName + "'") +
                (ShapesMissed > 0 ? string.Format(", {0} missed the face", ShapesMissed) : "") +
                (Bodies.Disjoint > 0
                    ? string.Format(", {0} did not touch the body", Bodies.Disjoint) : "") +
                (Bodies.Failed > 0 ? string.Format(", ⚠ {0} failed", Bodies.Failed) : "") +
                (HitLimit ? " — stopped at 'Max shapes' limit" : "") +
                string.Format("\n{0:0.0} s: placing {1:0.0} s ({2:N0} surface queries), solids {3:0.0} s",
                    Seconds, MapSeconds, SurfaceQueries, WriteSeconds) +
                (Bodies.BooleanSeconds > 0 ? " (" + Bodies.TimingText() + ")" : "") +
                (MapperInfo != null ? "\n" + MapperInfo : "");
            if (!Cancelled) return text;
            return "Cancelled — the feature has no bodies until the next update.\n" + text;
        }

        public string BodiesWord = "bodies";

        // Text stored by the cache writer: null for '-', else the base64 after its mark.
        internal static string DecodeText(string t)
        {
            // Reverses the writer's encoding: '-' gives null, and otherwise the first character is
            // dropped and the rest is decoded from base64 as UTF-8.
            if (t == "-") return null;
            return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(t.Substring(1)));
        }
    }
}
