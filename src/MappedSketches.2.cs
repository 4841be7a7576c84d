/*
 * Keeps the runs of a pattern, and the settings that regenerate them, as one XML string in a
 * SOLIDWORKS attribute attached to a 3D sketch feature. Load walks every feature and sub-feature
 * to find that attribute and parses it. Save creates the attribute on first use from a definition
 * registered once, then overwrites the string. Put is a load, replace and save of one run, and
 * Selected maps the current selection back to a sketch and one of its stored runs.
 */
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System;
using System.Collections.Generic;
using System.Linq;
using Attribute = SolidWorks.Interop.sldworks.Attribute;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// A pattern records its runs, and the settings that regenerate
    /// them, in one attribute on the mapped sketch itself.
    /// </summary>
    public static class MappedSketches
    {
        /// <summary>
        /// Each attribute instance gets this name plus a random suffix, so lookups match by prefix
        /// rather than by exact name.
        /// </summary>
        const string AttributeName = "AdvancedSurfaceTools_Mapped";
        const string Parameter = "xml";

        /// <summary>
        /// Cached after the first registration, so later calls reuse it and ignore the app they are
        /// given.
        /// </summary>
        static AttributeDef _def;

        static AttributeDef Definition(SldWorks app)
        {
            if (_def != null)
            {
                return _def;
            }
            var a = (AttributeDef)app.DefineAttribute(AttributeName);
            a.AddParameter(Parameter, (int)swParamType_e.swParamTypeString, 0, 0);
            a.Register();
            _def = a;
            return a;
        }

        /// <summary>
        /// Yields each top-level feature followed by its direct sub-features, one level deep only.
        /// </summary>
        static IEnumerable<Feature> AllFeatures(ModelDoc2 doc)
        {
            Feature f = (Feature)doc.FirstFeature();
            while (f != null)
            {
                yield return f;
                Feature sub = (Feature)f.GetFirstSubFeature();
                while (sub != null)
                {
                    yield return sub;
                    sub = (Feature)sub.GetNextSubFeature();
                }
                f = (Feature)f.GetNextFeature();
            }
        }

        static Attribute FindAttribute(ModelDoc2 doc, Feature sketch)
        {
            foreach (var f in AllFeatures(doc))
            {
                if (f.GetTypeName2() != "Attribute")
                {
                    continue;
                }
                if (!(f.GetSpecificFeature2() is Attribute a)
                    || !a.GetName().StartsWith(AttributeName))
                {
                    continue;
                }
                // The owning sketch is matched by feature name; if several attributes match, the
                // first one met in feature order wins.
                if (a.GetEntity() is Feature e && e.Name == sketch.Name)
                {
                    return a;
                }
            }
            return null;
        }

        /// <summary>
        /// What the sketch was made with. A sketch without a stored pattern, or one
        /// whose pattern cannot be read, loads to an empty store.
        /// </summary>
        public static MappedStore Load(ModelDoc2 doc, Feature sketch)
        {
            try
            {
                // A missing attribute or parameter falls through to the empty store below, just as
                // a read failure does.
                if (FindAttribute(doc, sketch)?.GetParameter(Parameter) is Parameter p)
                {
                    return MappedStore.FromXml(p.GetStringValue());
                }
            }
            catch (Exception e)
            {
                // Lookup and parse errors are logged and swallowed, so callers always get a store,
                // never an exception.
                Log.Warn("Pattern Mapper", "the runs of '" + sketch.Name + "' could not be read", e);
            }
            return new MappedStore();
        }

        /// <summary>Whether the sketch was kept. <paramref name="why"/> states it when not.</summary>
        public static bool Save(SldWorks app, ModelDoc2 doc,
                                Feature sketch, MappedStore store, out string why)
        {
            why = null;
            Attribute a = FindAttribute(doc, sketch);
            if (a == null)
            {
                var d = Definition(app);
                // The suffix is the first 8 hex digits of a new GUID, so the name looks like the
                // prefix, an underscore and eight hex digits.
                a = d.CreateInstance5(doc, sketch, AttributeName + "_" + Guid.NewGuid().ToString("N").Substring(0, 8),
                    0,
                    (int)swInConfigurationOpts_e.swAllConfiguration);
                if (a == null)
                {
                    why = "SOLIDWORKS did not create the attribute that keeps the pattern editable";
                    return false;
                }
            }
            // The whole store is written at once, for every configuration, replacing whatever XML
            // was there.
            if (!(a.GetParameter(Parameter) is Parameter p) || !p.SetStringValue2(store.ToXml(), (int)swInConfigurationOpts_e.swAllConfiguration, ""))
            {
                why = "SOLIDWORKS did not store the pattern's settings";
                return false;
            }
            return true;
        }

        /// <summary>The pattern the selection belongs to: sketch and run.</summary>
        public static (Feature sketch, MappedRun run)? Selected(ModelDoc2 doc)
        {
            SelectionMgr sel = (SelectionMgr)doc.SelectionManager;
            // Selection indices are 1-based, and -1 counts objects with any mark.
            for (int i = 1; i <= sel.GetSelectedObjectCount2(-1); i++)
            {
                object obj = sel.GetSelectedObject6(i, -1);
                // A selected sketch feature, segment or point all resolve to the sketch they
                // belong to; anything else gives null and is skipped.
                Sketch sk = (obj as Feature)?.GetSpecificFeature2() as Sketch
                            ?? (obj as SketchSegment)?.GetSketch()
                            ?? (obj as SketchPoint)?.GetSketch();
                if (sk == null || !sk.Is3D())
                {
                    continue;
                }
                Feature sketch = (Feature)sk;
                MappedStore store = Load(doc, sketch);
                // Sketches with no stored runs are skipped, so selecting an ordinary 3D sketch
                // finds nothing.
                if (store.Runs.Count == 0)
                {
                    continue;
                }
                MappedRun run;
                if (obj is SketchSegment seg)
                {
                    (int p1, int p2, int at) = SketchWriter.Id(seg);
                    // A segment is owned by the run that lists both its end point ids together
                    // with its position id.
                    run = store.Runs.FirstOrDefault(r => r.Owns(p1, p2, at));
                }
                else if (obj is SketchPoint pt)
                {
                    (int p, int at) = SketchWriter.Id(pt);
                    run = store.Runs.FirstOrDefault(r => r.OwnsPoint(p, at));
                }
                else
                {
                    // Selecting the whole sketch picks the most recently recorded run.
                    run = store.Runs.Last();
                }
                // If no run owns the selected segment or point, the search moves on to the next
                // selected object.
                if (run != null)
                {
                    return (sketch, run);
                }
            }
            return null;
        }

        /// <summary>Records a run, replacing the one with the same id.</summary>
        public static bool Put(SldWorks app, ModelDoc2 doc, Feature sketch,
                               MappedRun run, out string why)
        {
            MappedStore store = Load(doc, sketch);
            // Removing before adding keeps run ids unique; the replaced run moves to the end, so
            // it becomes the one a whole-sketch selection returns.
            store.Runs.RemoveAll(r => r.Id == run.Id);
            store.Runs.Add(run);
            return Save(app, doc, sketch, store, out why);
        }
    }
}
