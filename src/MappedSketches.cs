/*
 * Keeps a sketch's mapped runs as XML in one string parameter of an attribute attached to that
 * sketch feature. Put is the write path: it loads the current store, replaces the run that has the
 * same Id, and saves. Save creates the attribute on first use from a definition that is registered
 * once and cached. Lookups walk the feature tree for the attribute whose entity is the sketch.
 * Selected maps a picked sketch, segment or point back to its sketch and run.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Everything a mapped pattern sketch needs in order to be redrawn later, kept where the sketch is.
    /// </summary>
    /// <remarks>
    /// The runs are stored as XML in an attribute attached to the sketch.
    /// </remarks>
    public static class MappedSketches
    {
        private const string AttributeName = "AdvancedSurfaceTools_Mapped";
        private const string Parameter = "xml";

        /// <summary>
        /// Cached statically, so the definition is registered only on the first call; later calls
        /// reuse it whichever app is passed.
        /// </summary>
        private static AttributeDef _def;

        private static AttributeDef Definition(SldWorks app)
        {
            if (_def != null) return _def;
            AttributeDef def = (AttributeDef)app.DefineAttribute(AttributeName);
            def.AddParameter(Parameter, (int)swParamType_e.swParamTypeString, 0.0, 0);
            def.Register();
            _def = def;
            return def;
        }

        private static IEnumerable<Feature> AllFeatures(ModelDoc2 doc)
        {
            // Yields each top-level feature, then its direct subfeatures; deeper levels are not
            // visited.
            for (Feature f = (Feature)doc.FirstFeature(); f != null; f = (Feature)f.GetNextFeature())
            {
                yield return f;
                for (Feature sub = (Feature)f.GetFirstSubFeature(); sub != null; sub = (Feature)sub.GetNextSubFeature())
                    yield return sub;
            }
        }

        /// <summary>
        /// The attribute that belongs to this sketch, found by walking the tree.
        /// </summary>
        private static SolidWorks.Interop.sldworks.Attribute FindAttribute(ModelDoc2 doc, Feature sketch)
        {
            foreach (Feature f in AllFeatures(doc))
            {
                if (f.GetTypeName2() != "Attribute") continue;
                if (!(f.GetSpecificFeature2() is SolidWorks.Interop.sldworks.Attribute att)) continue;
                // A prefix match is needed because each instance is named with a random suffix
                // after the base name.
                if (!att.GetName().StartsWith(AttributeName)) continue;
                // The owner is compared by feature name, and the first attribute whose entity has
                // the sketch's name wins.
                if (!(att.GetEntity() is Feature entity) || entity.Name != sketch.Name) continue;
                return att;
            }
            return null;
        }

        public static MappedStore Load(ModelDoc2 doc, Feature sketch)
        {
            try
            {
                Parameter p = FindAttribute(doc, sketch)?.GetParameter(Parameter) as Parameter;
                // A missing attribute or parameter gives an empty store, and so does a logged read
                // or parse failure, so callers never get null.
                return p != null ? MappedStore.FromXml(p.GetStringValue()) : new MappedStore();
            }
            catch (System.Exception ex)
            {
                Log.Warn("Pattern Mapper", "the runs of '" + sketch.Name + "' could not be read", ex);
                return new MappedStore();
            }
        }

        public static bool Save(SldWorks app, ModelDoc2 doc, Feature sketch, MappedStore store, out string why)
        {
            why = null;
            var att = FindAttribute(doc, sketch);
            if (att == null)
            {
                // The name is the base name plus the first 8 hex digits of a new GUID, so
                // FindAttribute's prefix test still matches it.
                att = (SolidWorks.Interop.sldworks.Attribute)Definition(app)
                    .CreateInstance5(doc, sketch, "AdvancedSurfaceTools_Mapped_" + System.Guid.NewGuid().ToString("N").Substring(0, 8),
                        0, (int)swInConfigurationOpts_e.swAllConfiguration);
                if (att == null) { why = "SOLIDWORKS did not create the attribute that keeps the pattern editable"; return false; }
            }
            Parameter p = att.GetParameter(Parameter) as Parameter;
            // The whole store is rewritten as one string for all configurations; a missing
            // parameter or a refused write returns false with a reason.
            if (p == null || !p.SetStringValue2(store.ToXml(), (int)swInConfigurationOpts_e.swAllConfiguration, ""))
            { why = "SOLIDWORKS did not store the pattern's settings"; return false; }
            return true;
        }

        /// <summary>
        /// The mapped sketch whose drawing was picked, with the run to rebuild; null if none was.
        /// </summary>
        /// <remarks>
        /// A picked segment or point belongs only to the run that made it; a picked sketch gives its last run.
        /// </remarks>
        public static (Feature Feature, MappedRun Run)? Selected(ModelDoc2 doc)
        {
            SelectionMgr sel = (SelectionMgr)doc.SelectionManager;
            for (int i = 1; i <= sel.GetSelectedObjectCount2(-1); i++)
            {
                object o = sel.GetSelectedObject6(i, -1);
                Sketch sk = (o as Feature)?.GetSpecificFeature2() as Sketch
                    ?? (o as SketchSegment)?.GetSketch()
                    ?? (o as SketchPoint)?.GetSketch();
                // Only 3D sketches are considered; other picks and 2D sketches are skipped.
                if (sk == null || !sk.Is3D()) continue;
                Feature f = (Feature)sk;
                MappedStore store = Load(doc, f);
                if (store.Runs.Count == 0) continue;
                // A segment or point takes the first run that recorded its id. A sketch feature
                // takes the last run, the one Put added most recently.
                MappedRun std = null;
                if (o is SketchSegment s)
                {
                    var t = SketchWriter.Id(s);
                    std = store.Runs.FirstOrDefault(r => r.Owns(t.Item1, t.Item2, t.Item3));
                }
                else if (o is SketchPoint p)
                {
                    var t = SketchWriter.Id(p);
                    std = store.Runs.FirstOrDefault(r => r.OwnsPoint(t.Item1, t.Item2));
                }
                else std = store.Runs.Last();
                // If no run owns the picked segment or point, the loop moves on to the next
                // selection; the first match wins.
                if (std != null) return (f, std);
            }
            return null;
        }

        /// <summary>
        /// Record one run, replacing any earlier one so the same command picked again redraws rather than
        /// piling up.
        /// </summary>
        public static bool Put(SldWorks app, ModelDoc2 doc, Feature sketch, MappedRun run, out string why)
        {
            MappedStore store = Load(doc, sketch);
            // Removing by Id first makes a re-stored run replace its old copy and move to the end,
            // where Selected takes it for a picked sketch.
            store.Runs.RemoveAll(r => r.Id == run.Id);
            store.Runs.Add(run);
            return Save(app, doc, sketch, store, out why);
        }
    }

    /// <summary>
    /// All the mapped runs one sketch holds. A picked sketch can carry more than one.
    /// </summary>
    public class MappedStore
    {
        /// <summary>
        /// Built once and shared; it writes Runs and each run's public properties.
        /// </summary>
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(MappedStore));
        public List<MappedRun> Runs { get; set; } = new List<MappedRun>();

        public string ToXml()
        {
            using var sw = new StringWriter();
            Serializer.Serialize(sw, this);
            return sw.ToString();
        }
        public static MappedStore FromXml(string xml)
        {
            using var sr = new StringReader(xml);
            return (MappedStore)Serializer.Deserialize(sr);
        }
    }
}
