/* Stand-in for the host's features and feature tree (reference planes, bodies read from a part file,
   the add-in's macro features with their data, attributes), written from the add-in's callers, not
   from the host's code. A macro feature is the add-in's own COM class, found by its ProgId; the
   part's rebuild calls its Regenerate and keeps the bodies it returns. */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swpublished;

namespace HostStandIn
{
    public class FeatureImpl : Feature
    {
        public PartDocument Doc; public int Uid; public FeatureImpl Owner;
        public bool Suppressed; public string Error;
        public List<BodyImpl> Made = new List<BodyImpl>();        // the bodies this feature gave at its last build
        protected string type;
        public FeatureImpl(PartDocument doc, string name, string typeName) { Doc = doc; Name = name; type = typeName; Uid = doc.NextUid(); }
        public string Name { get; set; }
        /// <summary>Adds this feature's result to the part's bodies.</summary>
        public virtual void Build(List<BodyImpl> bodies) { }

        public virtual object GetDefinition() => null;
        public virtual bool ModifyDefinition(object Definition, object TopDoc, object Component) { Doc.Rebuild(); return Error == null; }
        public object GetSpecificFeature2() => this;
        public string GetTypeName2() => type;
        public bool Select2(bool Append, int Mark) => Doc.Select(this, Append, new SelectDataImpl { Mark = Mark });
        public object GetNextFeature()
        {
            var top = Doc.Features.Where(f => f.Owner == null).ToList();
            int i = top.IndexOf(this);
            return i >= 0 && i + 1 < top.Count ? top[i + 1] : null;
        }
        public object GetFirstSubFeature() => Doc.Features.FirstOrDefault(f => f.Owner == this);
        public object GetNextSubFeature()
        {
            if (Owner == null) return null;
            var subs = Doc.Features.Where(f => f.Owner == Owner).ToList();
            int i = subs.IndexOf(this);
            return i + 1 < subs.Count ? subs[i + 1] : null;
        }
        public object GetOwnerFeature() => Owner;
        public virtual IEnumerable<FeatureImpl> Parents() => Doc.Features.Where(f => f.Owner == this);
        public object GetParents() { var p = Parents().Distinct().Cast<object>().ToArray(); return p.Length == 0 ? null : p; }
        public object GetChildren() { var c = Doc.Features.Where(f => f.Parents().Contains(this)).Cast<object>().ToArray(); return c.Length == 0 ? null : c; }
        public IEnumerable<FaceImpl> Faces => Doc.Bodies.SelectMany(b => b.Faces).Where(f => f.Tag != null && f.Tag.StartsWith(Uid + "."));
        public object GetFaces() { var f = Faces.Cast<object>().ToArray(); return f.Length == 0 ? null : f; }
        public int GetFaceCount() => Faces.Count();
        public bool IsRolledBack() => Doc.RolledBack(this);
        public bool IsSuppressed() => Suppressed;
        public bool MakeSubFeature(object Feature)
        {
            if (!(Feature is FeatureImpl f) || f == this || f.Doc != Doc) return false;
            f.Owner = this;
            return true;
        }
        public override string ToString() => $"{Name} ({type})";
    }

    /// <summary>A reference plane: its frame maps plane coordinates into the model.</summary>
    public sealed class PlaneFeature : FeatureImpl, RefPlane
    {
        public readonly Xf Frame;
        public PlaneFeature(PartDocument doc, string name, V origin, V x, V y) : base(doc, name, "RefPlane")
        { Frame = Xf.Frame(origin, x.Unit, y.Unit, x.Cross(y).Unit); }
        public MathTransform Transform => new MathXf(Frame);
        public V Normal => Frame.Dir(new V(0, 0, 1));
    }

    /// <summary>Bodies a part file (or CreateFeatureFromBody3) brought in as they are.</summary>
    public sealed class BodyFeature : FeatureImpl
    {
        public readonly List<BodyImpl> Given = new List<BodyImpl>();
        public BodyFeature(PartDocument doc, string name, string typeName = "BaseBody") : base(doc, name, typeName) { }
        public override void Build(List<BodyImpl> bodies)
        {
            for (int i = 0; i < Given.Count; i++)
            {
                var b = Given[i];
                b.Key = b.Key ?? Uid + "#" + i; b.Doc = Doc;
                if (string.IsNullOrEmpty(b.Name)) b.Name = Name + (Given.Count > 1 ? "[" + (i + 1) + "]" : "");
                Doc.Name(this, b);
                bodies.Add(b);
            }
            Made = Given.ToList();
        }
    }

    public sealed class MacroFeature : FeatureImpl
    {
        public readonly MacroData Data; public object Com;
        public MacroFeature(PartDocument doc, string name, MacroData data, object com) : base(doc, name, "MacroFeature") { Data = data; Com = com; data.Feature = this; }
        public override object GetDefinition() => Data;
        public override IEnumerable<FeatureImpl> Parents() => base.Parents().Concat(Data.Resolve().Select(o => Doc.FeatureOf(o)).Where(f => f != null && f != this));

        public override void Build(List<BodyImpl> bodies)
        {
            var edits = Data.EditKeys.Select(k => bodies.FirstOrDefault(b => b.Key == k)).Where(b => b != null).ToList();
            Data.Editing = edits; Data.InRegen = true; Error = null;
            object r;
            try { r = ((ISwComFeature)Com).Regenerate(Doc.App, Doc, this); }
            catch (Exception e) { r = e.Message; }
            finally { Data.InRegen = false; }
            var made = r as BodyImpl != null ? new List<BodyImpl> { (BodyImpl)r } : (r as object[])?.OfType<BodyImpl>().ToList();
            if (r is string s) { Error = s; Made = new List<BodyImpl>(); return; }
            if (made == null) { Made = new List<BodyImpl>(); return; }
            // the results take the place of the bodies they edit; the first keeps the first edit body's name
            int at = edits.Count > 0 ? bodies.IndexOf(edits[0]) : bodies.Count;
            foreach (var e in edits) bodies.Remove(e);
            at = Math.Min(at, bodies.Count);
            for (int i = 0; i < made.Count; i++)
            {
                var b = made[i];
                b.Key = i == 0 && edits.Count > 0 ? edits[0].Key : Uid + "#" + i;
                b.Name = i == 0 && edits.Count > 0 ? edits[0].Name : Name + (made.Count > 1 ? "[" + (i + 1) + "]" : "");
                b.Doc = Doc;
                Doc.Name(this, b);
                bodies.Insert(at + i, b);
            }
            Made = made;
        }

        /// <summary>The user edits the feature: the add-in's Edit opens its page.</summary>
        public object Edit() => ((ISwComFeature)Com).Edit(Doc.App, Doc, this);

        /// <summary>The add-in's class that carries this ProgId, from the loaded assemblies.</summary>
        public static Type ComType(string progId)
            => AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a => { try { return a.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } })
                .FirstOrDefault(t => t.GetCustomAttributes(typeof(ProgIdAttribute), false).OfType<ProgIdAttribute>().Any(p => p.Value == progId));
    }

    /// <summary>A macro feature's definition: its parameters, selections (kept as persistent references) and edit bodies.</summary>
    public sealed class MacroData : MacroFeatureData
    {
        public PartDocument Doc; public MacroFeature Feature; public string ProgId;
        public List<string> Names = new List<string>(), Values = new List<string>(); public List<int> Types = new List<int>();
        public List<byte[]> Refs = new List<byte[]>(); public List<int> Marks = new List<int>();
        public List<string> EditKeys = new List<string>();
        public List<BodyImpl> Editing = new List<BodyImpl>(); public bool InRegen;
        public object Icons, DimTypes, DimValues; public int Options;

        public List<object> Resolve()
        {
            var r = new List<object>();
            foreach (var k in Refs) r.Add(Doc.Ext.Find(k, out _));
            return r;
        }
        string Own => Feature.Uid + ".";

        public Body2 EditBody => EditList().FirstOrDefault();
        List<BodyImpl> EditList() => InRegen ? Editing : EditKeys.Select(k => Doc.Bodies.FirstOrDefault(b => b.Key == k)).Where(b => b != null).ToList();
        public object EditBodies { get { var l = EditList(); return l.Count == 0 ? null : l.Cast<object>().ToArray(); } }
        public bool EnableMultiBodyConsume { get; set; }
        public object Provider { get; set; }
        public string GetProgId() => ProgId;
        public void GetParameters(out object ParamNames, out object ParamTypes, out object ParamValues)
        { ParamNames = Names.ToArray(); ParamTypes = Types.ToArray(); ParamValues = Values.ToArray(); }
        public void GetStringByName(string Name, out string Value) { int i = Names.IndexOf(Name); Value = i >= 0 ? Values[i] : null; }
        public void SetStringByName(string Name, string Value)
        {
            int i = Names.IndexOf(Name);
            if (i >= 0) Values[i] = Value; else { Names.Add(Name); Types.Add(0); Values.Add(Value); }
        }
        /// <summary>
        /// In this stub this always returns true and changes nothing about the part; in the host it
        /// is the call that opens access to the feature's selections while it is edited, and
        /// ReleaseSelectionAccess ends that.
        /// </summary>
        public bool AccessSelections(object TopDoc, object Component) => true;
        public void ReleaseSelectionAccess() { }
        public void GetSelections3(out object Objects, out object ObjectTypes, out object SelectionMarks, out object DrViews, out object ComponentXForms)
        {
            var objs = new List<object>(); var marks = new List<int>();
            for (int i = 0; i < Refs.Count; i++)
            {
                var o = Doc.Ext.Find(Refs[i], out _);
                if (o == null) continue;
                objs.Add(o); marks.Add(Marks[i]);
            }
            Objects = objs.Count == 0 ? null : objs.ToArray();
            ObjectTypes = objs.Select(SelectionMgrImpl.TypeOf).ToArray();
            SelectionMarks = marks.ToArray();
            DrViews = null; ComponentXForms = null;
        }
        public void SetSelections2(object Objects, object SelectionMarks, object DrViews)
        {
            var objs = (Objects as object[] ?? new object[0]).Select(PartDocument.Unwrap).ToList();
            var marks = SelectionMarks as int[] ?? new int[objs.Count];
            Refs.Clear(); Marks.Clear();
            for (int i = 0; i < objs.Count; i++)
            {
                var r = Doc.Ext.Reference(objs[i]);
                if (r == null) continue;
                Refs.Add(r); Marks.Add(i < marks.Length ? marks[i] : 0);
            }
        }
        public bool SetFaceUserId(object Face, int UserId1, int UserId2)
        {
            if (!(Face is FaceImpl f)) return false;
            f.User1 = UserId1; f.User2 = UserId2; f.Tag = Own + "u" + UserId1 + "." + UserId2;
            return true;
        }
        public void GetFaceUserId(object Face, ref int UserId1, ref int UserId2)
        {
            var f = Face as FaceImpl;
            bool mine = f?.Tag != null && f.Tag.StartsWith(Own + "u");
            UserId1 = mine ? f.User1 : 0; UserId2 = mine ? f.User2 : 0;
        }
        public bool SetEdgeUserId(object Edge, int UserId1, int UserId2)
        {
            if (!(Edge is EdgeImpl e)) return false;
            e.User1 = UserId1; e.User2 = UserId2; e.Tag = Own + "u" + UserId1 + "." + UserId2;
            return true;
        }
        /// <summary>0: no name yet, 1: named by this feature, 2: named before, by an earlier feature.</summary>
        int IdType(string tag) => tag == null ? 0 : tag.StartsWith(Own) ? (tag.StartsWith(Own + "u") ? 1 : 0) : 2;
        public int GetFaceIdType(object Face) => IdType((Face as FaceImpl)?.Tag);
        public int GetEdgeIdType(object Edge) => IdType((Edge as EdgeImpl)?.Tag);
    }

    public sealed class FeatureManagerImpl : FeatureManager
    {
        readonly PartDocument doc;
        public FeatureManagerImpl(PartDocument d) { doc = d; }
        public bool EnableFeatureTree { get; set; } = true;
        public bool EnableFeatureTreeWindow { get; set; } = true;

        public Feature InsertMacroFeature3(string BaseName, string ProgId, object MacroMethods, object ParamNames, object ParamTypes,
            object ParamValues, object DimTypes, object DimValues, object EditBodies, object IconFiles, int Options)
        {
            var type = MacroFeature.ComType(ProgId);
            // MacroMethods is ignored in this stub, so a ProgId that no loaded class carries,
            // including an empty one, gives null; in the host an empty ProgId makes the feature
            // run the macro methods named in MacroMethods instead.
            if (type == null) return null;
            var data = new MacroData
            {
                Doc = doc, ProgId = ProgId, Icons = IconFiles, DimTypes = DimTypes, DimValues = DimValues, Options = Options,
                Names = (ParamNames as string[] ?? new string[0]).ToList(),
                Types = (ParamTypes as int[] ?? new int[0]).ToList(),
                Values = (ParamValues as object[] ?? ParamValues as string[] ?? new object[0]).Select(v => v?.ToString()).ToList()
            };
            // the selections are the part's current selection, each with its mark
            var sel = doc.Selection;
            var feature = new MacroFeature(doc, doc.NewName(BaseName), data, Activator.CreateInstance(type));
            foreach (var s in sel.Items)
            {
                var r = doc.Ext.Reference(s.Obj);
                if (r != null) { data.Refs.Add(r); data.Marks.Add(s.Mark); }
            }
            data.EditKeys = (EditBodies as object[] ?? new object[0]).Select(PartDocument.Unwrap).OfType<BodyImpl>().Where(b => b.Key != null).Select(b => b.Key).ToList();
            doc.Insert(feature);
            return feature;
        }
        public bool EditRollback(int Position, string FeatureName) => doc.Rollback(Position, FeatureName);
        /// <summary>The stand-in reads no DWG or DXF files: it makes no sketch, and the caller says so.</summary>
        public object InsertDwgOrDxfFile2(string FileName, object ImportData) => null;
    }

    /// <summary>An attribute instance, a feature of its own that carries named parameters for an entity.</summary>
    public sealed class AttributeFeature : FeatureImpl, SolidWorks.Interop.sldworks.Attribute
    {
        public readonly object Entity; public readonly Dictionary<string, ParameterImpl> Params;
        public AttributeFeature(PartDocument doc, string name, object entity, AttributeDefinition def) : base(doc, name, "Attribute")
        { Entity = entity; Params = def.Params.ToDictionary(p => p, p => new ParameterImpl(doc)); }
        public string GetName() => Name;
        public object GetEntity() => Entity;
        public object GetParameter(string NameIn) => Params.TryGetValue(NameIn, out var p) ? p : null;
        public override IEnumerable<FeatureImpl> Parents() => base.Parents().Concat(new[] { Doc.FeatureOf(Entity) }.Where(f => f != null));
    }

    public sealed class ParameterImpl : Parameter
    {
        readonly PartDocument doc; string value = "";
        public ParameterImpl(PartDocument d) { doc = d; }
        public string GetStringValue() => value;
        /// <summary>
        /// ConfigurationOption and ConfigurationName are ignored in this stub, so one value serves
        /// every configuration; in the host they choose which configurations get the value.
        /// </summary>
        public bool SetStringValue2(string StringValue, int ConfigurationOption, string ConfigurationName) { value = StringValue ?? ""; return true; }
    }

    /// <summary>An attribute definition (App.DefineAttribute): its parameter names; instances go into a part's tree.</summary>
    public sealed class AttributeDefinition : AttributeDef
    {
        public readonly string Name; public readonly List<string> Params = new List<string>(); bool registered;
        public AttributeDefinition(App app, string name) { Name = name; }
        /// <summary>
        /// Type, DefaultValue and Options are ignored in this stub, so every parameter starts as an
        /// empty string; in the host the parameter gets that type and starts with that default
        /// value.
        /// </summary>
        public bool AddParameter(string NameIn, int Type, double DefaultValue, int Options) { if (registered || Params.Contains(NameIn)) return false; Params.Add(NameIn); return true; }
        public bool Register() { registered = true; return true; }
        public SolidWorks.Interop.sldworks.Attribute CreateInstance5(object OwnerDoc, object OwnerObj, string NameIn, int Options, int ConfigurationOption)
        {
            // Options and ConfigurationOption are ignored in this stub; the instance is added as a
            // feature at the end of the tree, and a name already used by any feature in the part
            // gives null.
            if (!registered || !(OwnerDoc is PartDocument doc) || doc.Features.Any(f => f.Name == NameIn)) return null;
            var a = new AttributeFeature(doc, NameIn, PartDocument.Unwrap(OwnerObj), this);
            doc.Features.Add(a);
            return a;
        }
    }
}
