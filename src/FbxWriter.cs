/*
 * Builds an in-memory tree of FBX nodes for a scene, then serialises it in the binary FBX layout.
 * Write(path) writes into a temporary file and swaps it in. Write(stream) creates the header and
 * settings, one Material per used material with optional Texture/Video pairs, and a Geometry plus
 * Model per non-empty body, recording their links in Connections. Object ids come from a counter
 * local to each call, with 0 standing for the scene root. WriteNode and WriteProp emit the tree
 * depth-first, seeking back to patch each node's end offset and property length, so the stream
 * must be seekable. The static LookVariant is read while materials are built, so it applies to
 * every later call until changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Writes FBX 7.4 binary (version 7400) scenes with materials, diffuse and
    /// normal map textures, plus the per-corner UV sets (base and true-size).
    /// </summary>
    public static class FbxWriter
    {
        /// <summary>
        /// Fixed creation time string written as the top-level CreationTime node, so the output
        /// does not vary with the clock.
        /// </summary>
        const string CreationTime = "1970-01-01 10:00:00:000";

        // ------- node/property model -------
        sealed class Node
        {
            public string Name;
            /// <summary>
            /// Property values in order; each must be a type WriteProp handles (bool, Short, int,
            /// long, float, double, string, Raw, or a double, int, long or float array), or writing
            /// throws.
            /// </summary>
            public readonly List<object> Props = new List<object>();
            /// <summary>
            /// Child nodes; WriteNode writes them after the properties and closes a non-empty list
            /// with a 13-byte zero record.
            /// </summary>
            public readonly List<Node> Children = new List<Node>();
            /// <summary>
            /// Because props is params object[], a single double[] or int[] argument stays one
            /// array property rather than being spread.
            /// </summary>
            public Node(string name, params object[] props) { Name = name; Props.AddRange(props); }
            /// <summary>
            /// Returns the new child so callers can keep adding nested nodes to it.
            /// </summary>
            public Node Add(string name, params object[] props) { var n = new Node(name, props); Children.Add(n); return n; }
            public Node Add(Node n) { Children.Add(n); return n; }
        }
        sealed class Raw { public byte[] Bytes; public Raw(byte[] b) { Bytes = b; } }   // raw (undelimited) string
        sealed class Short { public short Value; public Short(short v) { Value = v; } }    // 16-bit signed int
        /// <summary>
        /// Fixed 16-byte blocks copied verbatim: FileId into the FileId node, FootId and FootMagic
        /// into the footer written after the root node list.
        /// </summary>
        static readonly byte[] FileId = { 0x28, 0xB3, 0x2A, 0xEB, 0xB6, 0x24, 0xCC, 0xC2,
                                          0xBF, 0xC8, 0xB0, 0x2A, 0xA9, 0x2B, 0xFC, 0xF1 };
        static readonly byte[] FootId = { 0xFA, 0xBC, 0xAB, 0x09, 0xD0, 0xC8, 0xD4, 0x66,
                                          0xB1, 0x76, 0xFB, 0x83, 0x1C, 0xF7, 0x26, 0x7E };
        static readonly byte[] FootMagic = { 0xF8, 0x5A, 0x8C, 0x6A, 0xDE, 0xF5, 0xD9, 0x7E,
                                             0xEC, 0xE9, 0x0C, 0xE3, 0x75, 0x8F, 0x29, 0x0B };
        /// <summary>
        /// Written as the FBXVersion header value and again in the binary header and footer; the
        /// 32-bit offsets in WriteNode belong to this layout.
        /// </summary>
        const int Version = 7400;
        /// <summary>Look preset: 2 and 3 use a flat specular, 1 and 3 leave out reflection,
        /// 3 also leaves out transparency and emission. Set before Write().</summary>
        internal static int LookVariant;
        /// <summary>
        /// Builds one Properties70 entry: name, type, label and flags strings followed by the
        /// values, e.g. P("Shininess","Number","","A",20.0) gives five properties.
        /// </summary>
        static Node P(string name, string type, string label, string flags, params object[] values)
        {
            var n = new Node("P", name, type, label, flags); n.Props.AddRange(values); return n;
        }
        public static void Write(string path, IList<RenderBody> bodies, IList<RenderMaterialDef> materials,
            FbxOptions options = null)
        {
            // The target is only replaced after the whole scene has been written to the temporary
            // file; on any failure the temporary file is removed if possible and the original
            // exception is rethrown.
            string tmp = path + ".tmp";
            try
            {
                // The using block closes the file before it is moved.
                using (var fs = File.Create(tmp)) Write(fs, bodies, materials, options);
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
            }
            catch { try { File.Delete(tmp); } catch { } throw; }
        }

        public static void Write(Stream stream, IList<RenderBody> bodies, IList<RenderMaterialDef> materials,
            FbxOptions options = null)
        {
            // A null options object gets the defaults: UVs on, 1 mm per unit, no base folder.
            options = options ?? new FbxOptions();
            // Zero or negative MmPerUnit falls back to 1, so the division below never hits zero or
            // flips sign.
            double unit = options.MmPerUnit > 0 ? options.MmPerUnit : 1.0;
            // Ids start high and count up per call; 0 is never issued because it stands for the
            // scene root in RootNode and the model connections.
            long nextId = 1000000;
            long Id() => nextId++;

            var root = new List<Node>();

            // Header block: format version, no encryption, a fixed timestamp and a creator string.
            var header = new Node("FBXHeaderExtension");
            header.Add("FBXHeaderVersion", 1003);
            header.Add("FBXVersion", Version);
            header.Add("EncryptionType", 0);
            var ct = header.Add("CreationTimeStamp");
            ct.Add("Version", 1000); ct.Add("Year", 1970); ct.Add("Month", 1); ct.Add("Day", 1);
            ct.Add("Hour", 10); ct.Add("Minute", 0); ct.Add("Second", 0); ct.Add("Millisecond", 0);
            header.Add("Creator", "VelleRel Render Export");
            root.Add(header);
            // FileId is a raw property; CreationTime and Creator are plain strings.
            root.Add(new Node("FileId", new Raw(FileId)));
            root.Add(new Node("CreationTime", CreationTime));
            root.Add(new Node("Creator", "VelleRel Render Export"));

            var global = new Node("GlobalSettings");
            global.Add("Version", 1000);
            var gp = global.Add("Properties70");
            // Axis indices use 0 = X, 1 = Y, 2 = Z: Y up, Z front, X as the coordinate axis, all
            // positive.
            gp.Add(P("UpAxis", "int", "Integer", "", 1));
            gp.Add(P("UpAxisSign", "int", "Integer", "", 1));
            gp.Add(P("FrontAxis", "int", "Integer", "", 2));
            gp.Add(P("FrontAxisSign", "int", "Integer", "", 1));
            gp.Add(P("CoordAxis", "int", "Integer", "", 0));
            gp.Add(P("CoordAxisSign", "int", "Integer", "", 1));
            gp.Add(P("OriginalUpAxis", "int", "Integer", "", 1));
            gp.Add(P("OriginalUpAxisSign", "int", "Integer", "", 1));
            // FBX scale factors are centimetres per unit, so a unit of MmPerUnit millimetres gives
            // 0.1 * unit: MmPerUnit 10 gives 1.0, matching vertices divided by 10 below.
            gp.Add(P("UnitScaleFactor", "double", "Number", "", 0.1 * unit));
            gp.Add(P("OriginalUnitScaleFactor", "double", "Number", "", 0.1 * unit));
            root.Add(global);

            var documents = new Node("Documents");
            documents.Add("Count", 1);
            long docId = Id();
            var doc = documents.Add("Document", docId, "Scene", "Scene");
            doc.Add("Properties70");
            // 0L forces a long ('L') property, the same type as the object ids.
            doc.Add("RootNode", 0L);
            root.Add(documents);

            root.Add(new Node("References"));

            // Objects and Connections are filled by the material and body loops and go into root
            // only after Definitions, which needs the final counts.
            var objects = new Node("Objects");
            var connections = new Node("Connections");

            // --- materials ---
            var usedMats = Enumerable.Range(0, materials.Count)
                .Where(m => bodies.Any(b => b.TriMaterial.Contains(m))).ToList();
            // usedMats holds the indices of materials referenced by any body's triangles,
            // ascending; unused materials get no object. matId maps each such index to its object
            // id for the connections below.
            var matId = new Dictionary<int, long>();
            // Counts Texture/Video pairs for the Definitions section.
            int textures = 0;
            foreach (int m in usedMats)
            {
                var def = materials[m];
                long id = Id();
                matId[m] = id;
                // Object names are the cleaned name, a NUL + 0x01 separator, then the class name;
                // every object below follows this pattern.
                var mat = objects.Add("Material", id, Clean(def.Name) + "\0\u0001Material", "");
                mat.Add("Version", 102);
                mat.Add("ShadingModel", "phong");
                mat.Add("MultiLayer", 0);
                var mp = mat.Add("Properties70");
                // Diffuse uses the material's R, G, B directly, in both the Color and the Vector3D
                // form.
                mp.Add(P("DiffuseColor", "Color", "", "A", def.R, def.G, def.B));
                mp.Add(P("DiffuseFactor", "Number", "", "A", 1.0));
                mp.Add(P("Diffuse", "Vector3D", "Vector", "", def.R, def.G, def.B));
                // Roughness is floored at 0.02 and squared, then squared again below, so hard = 2
                // / r^4 - 2 clamped to 2..2000: r 0.5 gives 2 / 0.0625 - 2 = 30, r 1 gives 0 and
                // so 2, r 0.02 hits the 2000 cap.
                double rough2 = Math.Max(0.02, def.Roughness) * Math.Max(0.02, def.Roughness);
                double hard = Math.Max(2.0, Math.Min(2000.0, 2.0 / (rough2 * rough2) - 2.0));
                double shine = 1.0 - def.Roughness;
                // Metallic above 0.5 tints specular with the base colour at factor 1; otherwise
                // specular is white and its factor grows with shine, e.g. Roughness 0.5 gives 0.15
                // + 0.35 * 0.5 = 0.325.
                double specR = def.Metallic > 0.5 ? def.R : 1.0;
                double specG = def.Metallic > 0.5 ? def.G : 1.0;
                double specB = def.Metallic > 0.5 ? def.B : 1.0;
                double specFactor = def.Metallic > 0.5 ? 1.0 : 0.15 + 0.35 * shine;
                // Reflection strength: metals get 0.25 + 0.45 * shine (0.475 at Roughness 0.5),
                // others 0.12 * shine squared (0.03 at Roughness 0.5).
                double refl = def.Metallic > 0.5 ? 0.25 + 0.45 * shine : 0.12 * shine * shine;
                // Variants 2 and 3 replace the derived specular with flat grey and shininess 20,
                // and write no SpecularFactor or ShininessExponent.
                if (LookVariant == 2 || LookVariant == 3)
                {
                    mp.Add(P("SpecularColor", "Color", "", "A", 0.2, 0.2, 0.2));
                    mp.Add(P("Shininess", "Number", "", "A", 20.0));
                }
                else
                {
                    mp.Add(P("SpecularColor", "Color", "", "A", specR, specG, specB));
                    mp.Add(P("SpecularFactor", "Number", "", "A", specFactor));
                    mp.Add(P("Shininess", "Number", "", "A", hard));
                    mp.Add(P("ShininessExponent", "Number", "", "A", hard));
                }
                // Reflection colour is the specular colour scaled by refl, so non-metals get a
                // grey reflection and metals one tinted by their colour.
                if (LookVariant != 1 && LookVariant != 3)
                {
                    mp.Add(P("ReflectionColor", "Color", "", "A", specR * refl, specG * refl, specB * refl));
                    mp.Add(P("ReflectionFactor", "Number", "", "A", refl));
                }
                // Transparency at or below 0.01 writes no transparency properties; above it,
                // opacity is 1 - Transparency, e.g. 0.3 gives 0.7.
                if (def.Transparency > 0.01 && LookVariant != 3) {
                    mp.Add(P("TransparentColor", "Color", "", "A", def.Transparency, def.Transparency, def.Transparency));
                    mp.Add(P("TransparencyFactor", "Number", "", "A", 1.0));
                    mp.Add(P("Opacity", "Number", "", "A", 1.0 - def.Transparency));
                }
                // Emission reuses the diffuse colour with Emission as its factor; zero or negative
                // Emission writes nothing.
                if (def.Emission > 0 && LookVariant != 3) {
                    mp.Add(P("EmissiveColor", "Color", "", "A", def.R, def.G, def.B));
                    mp.Add(P("EmissiveFactor", "Number", "", "A", def.Emission));
                }
                // Each texture adds a Video and a Texture object and raises the textures count by
                // one.
                if (!string.IsNullOrEmpty(def.Texture))
                {
                    Texture(def.Texture, "DiffuseColor", "");
                }
                if (!string.IsNullOrEmpty(def.NormalMap))
                {
                    mp.Add(P("BumpFactor", "Number", "", "A", 1.0));
                    // The normal map feeds the NormalMap slot with BumpFactor 1; the role suffix
                    // keeps its object names apart from the diffuse texture's.
                    Texture(def.NormalMap, "NormalMap", "_normal");
                }

                // Local function capturing def, m and the shared objects and connections nodes, so
                // it runs within the iteration of its material; matId[m] is already set by then.
                void Texture(string file, string slot, string role)
                {
                    long texId = Id(), imgId = Id();
                    // The absolute path goes into Path and Filename, the folder-relative one into
                    // RelativeFilename.
                    string rel = Relative(options.BaseDir, file);
                    var vid = objects.Add("Video", imgId, Clean(def.Name) + role + "_image\0\u0001Video", "Clip");
                    vid.Add("Type", "Clip");
                    vid.Add("Properties70").Add(P("Path", "KString", "XRefUrl", "", file));
                    vid.Add("UseMipMap", 0);
                    vid.Add("Filename", file);
                    vid.Add("RelativeFilename", rel);
                    var tex = objects.Add("Texture", texId, Clean(def.Name) + role + "_texture\0\u0001Texture", "");
                    tex.Add("Type", "TextureVideoClip");
                    tex.Add("Version", 202);
                    tex.Add("TextureName", Clean(def.Name) + role + "_texture\0\u0001Texture");
                    var tp = tex.Add("Properties70");
                    // Binds the texture to the UV set named UVMap, which is layer 0's UV name
                    // below.
                    tp.Add(P("UVSet", "KString", "", "", "UVMap"));
                    tp.Add(P("UseMaterial", "bool", "", "", 1));
                    // Media repeats the Video object's full name, separator included.
                    tex.Add("Media", Clean(def.Name) + role + "_image\0\u0001Video");
                    tex.Add("FileName", file);
                    tex.Add("RelativeFilename", rel);
                    tex.Add("ModelUVTranslation", 0.0, 0.0);
                    tex.Add("ModelUVScaling", 1.0, 1.0);
                    tex.Add("Texture_Alpha_Source", "None");
                    tex.Add("Cropping", 0, 0, 0, 0);
                    // Video to Texture is an object-object link; Texture to Material is
                    // object-property, naming the slot the texture feeds.
                    connections.Add("C", "OO", imgId, texId);
                    connections.Add("C", "OP", texId, matId[m], slot);
                    textures++;
                }
            }

            // --- geometry, model, connections ---
            foreach (var body in bodies)
            {
                // Bodies without triangles produce no objects; modelCount below applies the same
                // test so Definitions stays consistent.
                if (body.TriangleCount == 0) continue;
                long geoId = Id(), modelId = Id();

                var geo = objects.Add("Geometry", geoId, Clean(body.Name) + "\0\u0001Geometry", "Mesh");
                geo.Add("Properties70");
                geo.Add("GeometryVersion", 124);
                // Points are divided by unit to match UnitScaleFactor: MmPerUnit 10 turns X = 50
                // into 5.
                geo.Add("Vertices", body.Points.SelectMany(p => new double[]
                    { p.X / unit, p.Y / unit, p.Z / unit }).ToArray());
                // Tris holds three vertex indices per triangle; the third is stored
                // bitwise-complemented to end the polygon, so [4, 5, 6] becomes [4, 5, -7].
                var pvi = new int[body.Tris.Count];
                for (int i = 0; i < pvi.Length; i++)
                    pvi[i] = (i % 3 == 2) ? ~body.Tris[i] : body.Tris[i];   // last corner ends the polygon
                geo.Add("PolygonVertexIndex", pvi);
                // One normal per triangle corner, taken from NormalAt in corner order, hence
                // ByPolygonVertex with Direct reference.
                var ne = geo.Add("LayerElementNormal", 0);
                ne.Add("Version", 101);
                ne.Add("Name", "");
                ne.Add("MappingInformationType", "ByPolygonVertex");
                ne.Add("ReferenceInformationType", "Direct");
                ne.Add("Normals", Enumerable.Range(0, body.Tris.Count).SelectMany(c =>
                    { var n = body.NormalAt(c); return new double[] { n.X, n.Y, n.Z }; }).ToArray());
                // UV set 0 is the base; set 1 (UVTrueSize) is written when the body
                // carries a second per-corner set, one coordinate per polygon vertex.
                bool layerTrueSize = options.Uvs && body.CornerUV2 != null
                    && body.CornerUV2.Length >= body.Tris.Count * 2;
                // Layer 0's UV uses an identity index 0..n-1 over n corners and expects two values
                // per corner; a body without CornerUV gets all-zero coordinates of the right
                // length.
                if (options.Uvs)
                {
                    var uv0 = geo.Add("LayerElementUV", 0);
                    uv0.Add("Version", 101);
                    uv0.Add("Name", "UVMap");
                    uv0.Add("MappingInformationType", "ByPolygonVertex");
                    uv0.Add("ReferenceInformationType", "IndexToDirect");
                    uv0.Add("UV", body.CornerUV ?? new double[body.Tris.Count * 2]);
                    uv0.Add("UVIndex", Enumerable.Range(0, body.Tris.Count).ToArray());
                }
                // Written only when options.Uvs is on and CornerUV2 covers every corner, since
                // layerTrueSize requires both.
                if (layerTrueSize)
                {
                    var uv1 = geo.Add("LayerElementUV", 1);
                    uv1.Add("Version", 101);
                    uv1.Add("Name", "UVTrueSize");
                    uv1.Add("MappingInformationType", "ByPolygonVertex");
                    uv1.Add("ReferenceInformationType", "IndexToDirect");
                    uv1.Add("UV", body.CornerUV2);
                    uv1.Add("UVIndex", Enumerable.Range(0, body.Tris.Count).ToArray());
                }
                // Local material slots are the body's distinct material indices, ascending; the
                // connection loop at the end adds materials in this same order, which is what the
                // local indices refer to.
                var bodyMats = body.TriMaterial.Distinct().OrderBy(m => m).ToList();
                var ml = geo.Add("LayerElementMaterial", 0);
                ml.Add("Version", 101);
                ml.Add("Name", "");
                // A single material is AllSame with one index 0; otherwise each triangle gets its
                // slot, e.g. TriMaterial [3, 1, 3] gives slots [1, 3] and Materials [1, 0, 1].
                ml.Add("MappingInformationType", bodyMats.Count == 1 ? "AllSame" : "ByPolygon");
                ml.Add("ReferenceInformationType", "IndexToDirect");
                ml.Add("Materials", bodyMats.Count == 1
                    ? new[] { 0 }
                    : body.TriMaterial.Select(m => bodyMats.IndexOf(m)).ToArray());
                // Layer 0 references element 0 of normals, materials and, when UVs are on, the
                // base UV set.
                var layer = geo.Add("Layer", 0);
                layer.Add("Version", 100);
                foreach (var le in options.Uvs
                    ? new[] { "LayerElementNormal", "LayerElementMaterial", "LayerElementUV" }
                    : new[] { "LayerElementNormal", "LayerElementMaterial" })
                {
                    var e = layer.Add("LayerElement");
                    e.Add("Type", le);
                    e.Add("TypedIndex", 0);
                }
                // The true-size set goes into a separate Layer 1 holding only UV element 1.
                if (layerTrueSize)
                {
                    var layer1 = geo.Add("Layer", 1);
                    layer1.Add("Version", 100);
                    var e = layer1.Add("LayerElement");
                    e.Add("Type", "LayerElementUV");
                    e.Add("TypedIndex", 1);
                }

                // The model has an identity transform, so placement comes entirely from the
                // vertices.
                var model = objects.Add("Model", modelId, Clean(body.Name) + "\0\u0001Model", "Mesh");
                model.Add("Version", 232);
                var mprops = model.Add("Properties70");
                mprops.Add(P("DefaultAttributeIndex", "int", "Integer", "", 0));
                mprops.Add(P("Lcl Translation", "Lcl Translation", "", "A", 0.0, 0.0, 0.0));
                mprops.Add(P("Lcl Rotation", "Lcl Rotation", "", "A", 0.0, 0.0, 0.0));
                mprops.Add(P("Lcl Scaling", "Lcl Scaling", "", "A", 1.0, 1.0, 1.0));
                // true is written as a bool ('C') property.
                model.Add("Shading", true);
                model.Add("Culling", "CullingOff");

                // Model links to the root (id 0), geometry to model, then each material in
                // bodyMats order. A triangle material index outside 0..materials.Count-1 is never
                // in matId, so the lookup throws.
                connections.Add("C", "OO", modelId, 0L);
                connections.Add("C", "OO", geoId, modelId);
                foreach (int m in bodyMats)
                    connections.Add("C", "OO", matId[m], modelId);
            }

            // --- definitions ---
            var defs = new Node("Definitions");
            defs.Add("Version", 100);
            // Total: one GlobalSettings, a Model and a Geometry per non-empty body, each used
            // material, and a Texture plus Video per texture.
            int modelCount = bodies.Count(b => b.TriangleCount > 0);
            defs.Add("Count", 1 + 2 * modelCount + usedMats.Count + 2 * textures);
            defs.Add("ObjectType", "GlobalSettings").Add("Count", 1);
            defs.Add("ObjectType", "Model").Add("Count", modelCount);
            defs.Add("ObjectType", "Geometry").Add("Count", modelCount);
            defs.Add("ObjectType", "Material").Add("Count", usedMats.Count);
            // Texture and Video types are listed only when at least one texture was written.
            if (textures > 0)
            {
                defs.Add("ObjectType", "Texture").Add("Count", textures);
                defs.Add("ObjectType", "Video").Add("Count", textures);
            }
            // Section order: Definitions, then Objects, then Connections.
            root.Add(defs);
            root.Add(objects);
            root.Add(connections);

            // --- binary stream ---
            // No stream Dispose here: the caller owns the stream (disposing a
            // MemoryStream afterwards makes its ToArray throw ObjectDisposed).
            var w = new BinaryWriter(stream, System.Text.Encoding.ASCII, true);
            // Binary header: the fixed 20-character magic text, bytes 0, 0x1A, 0, then the
            // version, 27 bytes before the first node.
            w.Write(System.Text.Encoding.ASCII.GetBytes("Kaydara FBX Binary  "));
            w.Write((byte)0);
            w.Write((byte)0x1A);
            w.Write((byte)0);
            w.Write(Version);
            // WriteNode stores absolute stream positions as end offsets, so the file must start at
            // stream position 0.
            foreach (var n in root) WriteNode(w, n);
            // end of root node list
            w.Write(new byte[13]);
            // Footer: id block, four zero bytes, padding to a 16-byte boundary, version, 120 zeros
            // and the closing magic.
            w.Write(FootId);
            w.Write(new byte[4]);
            long pos = stream.Position;
            // Pads to the next multiple of 16, a full 16 when already aligned: position 1000 gives
            // 8, position 1008 gives 16.
            int pad = (int)((16 - pos % 16) % 16);
            if (pad == 0) pad = 16;
            w.Write(new byte[pad]);
            w.Write(Version);
            w.Write(new byte[120]);
            w.Write(FootMagic);
            // Flush is needed because the writer is left open and not disposed.
            w.Flush();
        }

        /// <summary>
        /// Returns file relative to baseDir when it lies inside it, compared case-insensitively
        /// after resolving both paths: base C:\out and file C:\out\tex\a.png give tex\a.png.
        /// Otherwise, or when baseDir is empty or a path cannot be resolved, only the file name is
        /// returned.
        /// </summary>
        static string Relative(string baseDir, string file)
        {
            try
            {
                if (!string.IsNullOrEmpty(baseDir))
                {
                    // Appending one separator makes the prefix test stop at a folder boundary, so
                    // C:\out does not match C:\output.
                    string dir = Path.GetFullPath(baseDir).TrimEnd('\\', '/') + "\\";
                    string p = Path.GetFullPath(file);
                    if (p.StartsWith(dir, StringComparison.OrdinalIgnoreCase))
                        return p.Substring(dir.Length);
                }
            }
            catch { }
            return Path.GetFileName(file);
        }

        /// <summary>
        /// Null or empty names become Unnamed; NUL and 0x01 are removed because they form the
        /// name/class separator.
        /// </summary>
        static string Clean(string name) =>
            string.IsNullOrEmpty(name) ? "Unnamed" : name.Replace("\0", "").Replace("\x01", "");

        /// <summary>
        /// Writes one node record: end offset, property count, property-list byte length, a
        /// one-byte name length and the ASCII name, then properties and children. The offsets are
        /// unknown until the children are written, so zeros go first and the stream seeks back to
        /// patch them, then returns to the end. Offsets are 32-bit, so positions must stay below 4
        /// GB.
        /// </summary>
        static void WriteNode(System.IO.BinaryWriter w, Node n)
        {
            long start = w.BaseStream.Position;
            w.Write((uint)0); // end offset, patched below
            w.Write((uint)n.Props.Count);
            w.Write((uint)0); // property list length, patched below
            var nameB = System.Text.Encoding.ASCII.GetBytes(n.Name);
            w.Write((byte)nameB.Length);
            w.Write(nameB);
            long propsStart = w.BaseStream.Position;
            foreach (var p in n.Props)
                WriteProp(w, p);
            long propsEnd = w.BaseStream.Position;
            foreach (var c in n.Children) WriteNode(w, c);
            // Nodes with children end with a 13-byte zero record; childless nodes end right after
            // their properties.
            if (n.Children.Count > 0) w.Write(new byte[13]); // nested list terminator
            long end = w.BaseStream.Position;
            w.BaseStream.Position = start;
            w.Write((uint)end);
            w.Write((uint)n.Props.Count);
            w.Write((uint)(propsEnd - propsStart));
            w.BaseStream.Position = end;
        }

        /// <summary>
        /// Writes a type code byte followed by the value, little-endian as BinaryWriter does.
        /// Strings are UTF-8 with a 32-bit byte-length prefix and no terminator; arrays write
        /// count, encoding 0 (uncompressed) and byte length before the elements. Null or any other
        /// type throws ArgumentException.
        /// </summary>
        static void WriteProp(System.IO.BinaryWriter w, object p)
        {
            switch (p)
            {
                case bool b:
                    w.Write((byte)'C'); w.Write((byte)(b ? 1 : 0)); break;
                case Short s:
                    w.Write((byte)'Y'); w.Write(s.Value); break;
                case int i:
                    w.Write((byte)'I'); w.Write(i); break;
                case long l:
                    w.Write((byte)'L'); w.Write(l); break;
                case float f:
                    w.Write((byte)'F'); w.Write(f); break;
                case double d:
                    w.Write((byte)'D'); w.Write(d); break;
                case string s:
                    var bytes = System.Text.Encoding.UTF8.GetBytes(s);
                    w.Write((byte)'S'); w.Write((uint)bytes.Length); w.Write(bytes); break;
                case Raw r:
                    w.Write((byte)'R'); w.Write((uint)r.Bytes.Length); w.Write(r.Bytes); break;
                case double[] da:
                    w.Write((byte)'d'); w.Write((uint)da.Length); w.Write((uint)0);
                    w.Write((uint)(da.Length * 8));
                    foreach (var v in da) w.Write(v);
                    break;
                case int[] ia:
                    w.Write((byte)'i'); w.Write((uint)ia.Length); w.Write((uint)0);
                    w.Write((uint)(ia.Length * 4));
                    foreach (var v in ia) w.Write(v);
                    break;
                case long[] la:
                    w.Write((byte)'l'); w.Write((uint)la.Length); w.Write((uint)0);
                    w.Write((uint)(la.Length * 8));
                    foreach (var v in la) w.Write(v);
                    break;
                case float[] fa:
                    w.Write((byte)'f'); w.Write((uint)fa.Length); w.Write((uint)0);
                    w.Write((uint)(fa.Length * 4));
                    foreach (var v in fa) w.Write(v);
                    break;
                default:
                    throw new ArgumentException("FBX property type not supported: " + p?.GetType());
            }
        }
    }
}
