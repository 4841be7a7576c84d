/*
 * Serialises a set of triangle-mesh bodies and their materials into a binary FBX 7.4 file. The
 * public Write builds an in-memory tree of Node objects first: header, global settings, one
 * Material per used material (plus Texture and Video when a texture path is set), a Geometry and
 * Model per non-empty body, Definitions with object counts, and Connections linking them. A single
 * binary pass then writes the tree through WriteNode and WriteProp. WriteNode seeks back to patch
 * each record header, so the target stream must be seekable. The path overload wraps the stream
 * version with a temporary file so the destination is only replaced after a complete write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;


namespace AdvancedSurfaceTools
{
    /// <summary>Writes a render scene to a binary Autodesk FBX file (version 7.4).</summary>
    public static class FbxWriter
    {
        private static readonly byte[] FileId = { 0x28, 0xB3, 0x2A, 0xEB, 0xB6, 0x24, 0xCC, 0xC2, 0xBF, 0xC8, 0xB0, 0x2A, 0xA9, 0x2B, 0xFC, 0xF1 };
        private static readonly byte[] FootId = { 0xFA, 0xBC, 0xAB, 0x09, 0xD0, 0xC8, 0xD4, 0x66, 0xB1, 0x76, 0xFB, 0x83, 0x1C, 0xF7, 0x26, 0x7E };
        private static readonly byte[] FootMagic = { 0xF8, 0x5A, 0x8C, 0x6A, 0xDE, 0xF5, 0xD9, 0x7E, 0xEC, 0xE9, 0x0C, 0xE3, 0x75, 0x8F, 0x29, 0x0B };
        private const string CreationTime = "1970-01-01 10:00:00:000";
        private const int Version = 7400;

        // ---------------------------------------------------------------- document tree

        private sealed class Node
        {
            public string Name;
            public readonly List<object> Props = new List<object>();
            public readonly List<Node> Children = new List<Node>();
            public Node(string name, params object[] props) { Name = name; Props.AddRange(props); }
            /// <summary>
            /// Creates the child, appends it in order and returns it, so callers can keep a handle
            /// and add grandchildren.
            /// </summary>
            public Node Add(string name, params object[] props)
            {
                Node n = new Node(name, props);
                Children.Add(n);
                return n;
            }
            public Node Add(Node n) { Children.Add(n); return n; }
        }

        /// <summary>Raw byte payload written verbatim as a raw property (file id bytes).</summary>
        private sealed class Raw { public byte[] Bytes; public Raw(byte[] b) { Bytes = b; } }
        /// <summary>16-bit integer property ('Y').</summary>
        private sealed class Short { public short Value; public Short(short v) { Value = v; } }

        /// <summary>
        /// Builds a Properties70 "P" entry whose first four properties are the name, type, label
        /// and flags strings, followed by the value properties, e.g. a colour adds three doubles.
        /// </summary>
        private static Node P(string name, string type, string label, string flags, params object[] values)
        {
            Node n = new Node("P", name, type, label, flags);
            n.Props.AddRange(values);
            return n;
        }

        /// <summary>
        /// Writes the scene. Bodies are assumed to be in millimetres; the file declares a
        /// unit of <paramref name="options"/>.<see cref="FbxOptions.MmPerUnit"/> so the
        /// coordinates are emitted scaled accordingly.
        /// </summary>
        public static void Write(string path, IList<RenderBody> bodies, IList<RenderMaterialDef> materials, FbxOptions options = null)
        {
            // Atomic write: stream to sibling .tmp, then move into place, so a failure
            // mid-write never leaves a corrupt file behind.
            string tmp = path + ".tmp";
            try
            {
                // The temporary file is closed by the using block before it is moved; moving a
                // file still open here would fail.
                using (FileStream fs = File.Create(tmp))
                {
                    Write(fs, bodies, materials, options);
                }
                // The two-argument File.Move throws when the destination exists, so any old file
                // is removed first.
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                File.Move(tmp, path);
            }
            catch
            {
                // Cleanup errors are swallowed so the bare throw rethrows the original write
                // failure with its stack intact.
                try { File.Delete(tmp); } catch (Exception) { }
                throw;
            }
        }

        public static void Write(Stream stream, IList<RenderBody> bodies, IList<RenderMaterialDef> materials, FbxOptions options = null)
        {
            options = options ?? new FbxOptions();
            // A MmPerUnit of zero or less falls back to 1, which also keeps the coordinate
            // division below from dividing by zero.
            double unit = options.MmPerUnit > 0 ? options.MmPerUnit : 1.0;

            // Object ids come from one counter captured by the delegate, so each call returns a
            // new value (1000000, 1000001, …) unique within this file; 0 is kept for the scene
            // root used in connections.
            long nextId = 1000000;
            Func<long> id = delegate { return nextId++; };

            // ---- document tree -------------------------------------------------
            List<Node> doc = new List<Node>();

            Node header = new Node("FBXHeaderExtension");
            header.Add("FBXHeaderVersion", 1003);
            header.Add("FBXVersion", Version);
            header.Add("EncryptionType", 0);
            Node ct = header.Add("CreationTimeStamp");
            ct.Add("Version", 1000);
            ct.Add("Year", 1970); ct.Add("Month", 1); ct.Add("Day", 1);
            ct.Add("Hour", 10); ct.Add("Minute", 0); ct.Add("Second", 0); ct.Add("Millisecond", 0);
            header.Add("Creator", "VelleRel Render Export");
            doc.Add(header);

            doc.Add(new Node("FileId", new Raw(FileId)));
            doc.Add(new Node("CreationTime", CreationTime));
            doc.Add(new Node("Creator", "VelleRel Render Export"));

            Node gs = new Node("GlobalSettings");
            gs.Add("Version", 1000);
            Node gProps = gs.Add("Properties70");
            // FBX axis indices 0, 1 and 2 mean X, Y and Z, so these entries declare Y up, Z front
            // and X as the coordinate axis, all with positive sign.
            gProps.Add(P("UpAxis", "int", "Integer", "", 1));
            gProps.Add(P("UpAxisSign", "int", "Integer", "", 1));
            gProps.Add(P("FrontAxis", "int", "Integer", "", 2));
            gProps.Add(P("FrontAxisSign", "int", "Integer", "", 1));
            gProps.Add(P("CoordAxis", "int", "Integer", "", 0));
            gProps.Add(P("CoordAxisSign", "int", "Integer", "", 1));
            gProps.Add(P("OriginalUpAxis", "int", "Integer", "", 1));
            gProps.Add(P("OriginalUpAxisSign", "int", "Integer", "", 1));
            // The FBX unit scale is given in centimetres per unit, and a millimetre is 0.1 cm.
            // With MmPerUnit 10 the factor becomes 1.0, so the file declares centimetres, matching
            // the coordinates divided by 10 below.
            gProps.Add(P("UnitScaleFactor", "double", "Number", "", 0.1 * unit));
            gProps.Add(P("OriginalUnitScaleFactor", "double", "Number", "", 0.1 * unit));
            doc.Add(gs);

            Node documents = new Node("Documents");
            documents.Add("Count", 1);
            Node doc0 = documents.Add("Document", id(), "Scene", "Scene");
            doc0.Add("Properties70");
            doc0.Add("RootNode", 0L);
            doc.Add(documents);

            doc.Add(new Node("References"));

            // ---- objects -------------------------------------------------------
            Node objects = new Node("Objects");
            Node connections = new Node("Connections");

            // Emit only the materials that are actually used by some body.
            List<int> usedMats = Enumerable.Range(0, materials.Count)
                .Where(delegate(int m) { return bodies.Any(delegate(RenderBody b) { return b.TriMaterial.Contains(m); }); })
                .ToList();
            // Maps a material's list index to its FBX object id, which the per-body connections
            // look up later.
            Dictionary<int, long> matIds = new Dictionary<int, long>();
            int texturedCount = 0;
            foreach (int mi in usedMats)
            {
                RenderMaterialDef m = materials[mi];
                long mid = id();
                matIds[mi] = mid;

                // Object names are written as the name, a NUL and a 0x01 byte, then the class.
                // Clean strips those two characters from user names so they cannot break that
                // split.
                Node mat = objects.Add("Material", mid, Clean(m.Name) + "\0\u0001Material", "");
                mat.Add("Version", 102);
                mat.Add("ShadingModel", "phong");
                mat.Add("MultiLayer", 0);
                Node mp = mat.Add("Properties70");
                mp.Add(P("DiffuseColor", "Color", "", "A", m.R, m.G, m.B));
                mp.Add(P("DiffuseFactor", "Number", "", "A", 1.0));
                mp.Add(P("Diffuse", "Vector3D", "Vector", "", m.R, m.G, m.B));
                mp.Add(P("SpecularColor", "Color", "", "A", 0.2, 0.2, 0.2));
                mp.Add(P("Shininess", "Number", "", "A", 20.0));

                // A texture adds two objects: a Video holding the file path and a Texture
                // referring to it. texturedCount tracks them for the Definitions totals.
                if (!string.IsNullOrEmpty(m.Texture))
                {
                    long tid = id();
                    long vid = id();
                    string fn = m.Texture;
                    // The file's relative name is the bare file name of the texture path, while
                    // the absolute path goes in Filename.
                    string rel = Path.GetFileName(m.Texture);

                    Node video = objects.Add("Video", vid, Clean(m.Name) + "_image\0\u0001Video", "Clip");
                    video.Add("Type", "Clip");
                    video.Add("Properties70").Add(P("Path", "KString", "XRefUrl", "", fn));
                    video.Add("UseMipMap", 0);
                    video.Add("Filename", fn);
                    video.Add("RelativeFilename", rel);

                    Node tex = objects.Add("Texture", tid, Clean(m.Name) + "_texture\0\u0001Texture", "");
                    tex.Add("Type", "TextureVideoClip");
                    tex.Add("Version", 202);
                    tex.Add("TextureName", Clean(m.Name) + "_texture\0\u0001Texture");
                    Node tp = tex.Add("Properties70");
                    tp.Add(P("UVSet", "KString", "", "", "UVMap"));
                    tp.Add(P("UseMaterial", "bool", "", "", 1));
                    tex.Add("Media", Clean(m.Name) + "_image\0\u0001Video");
                    tex.Add("FileName", fn);
                    tex.Add("RelativeFilename", rel);
                    tex.Add("ModelUVTranslation", 0.0, 0.0);
                    tex.Add("ModelUVScaling", 1.0, 1.0);
                    tex.Add("Texture_Alpha_Source", "None");
                    tex.Add("Cropping", 0, 0, 0, 0);

                    // Chain for a textured material: the Video connects to the Texture
                    // object-to-object, and the Texture connects to the material's DiffuseColor
                    // property object-to-property.
                    connections.Add("C", "OO", vid, tid);
                    connections.Add("C", "OP", tid, mid, "DiffuseColor");
                    texturedCount++;
                }
            }

            foreach (RenderBody body in bodies)
            {
                // Bodies without triangles produce no Geometry or Model. The modelCount in
                // Definitions uses the same test, so the counts agree.
                if (body.TriangleCount == 0)
                {
                    continue;
                }

                long gid = id();
                long mid = id();

                Node geom = objects.Add("Geometry", gid, Clean(body.Name) + "\0\u0001Geometry", "Mesh");
                geom.Add("Properties70");
                geom.Add("GeometryVersion", 124);
                // Flattens points to x,y,z triples and converts millimetres to file units. With
                // MmPerUnit 10, a point at X = 25 mm is written as 2.5.
                geom.Add("Vertices", body.Points.SelectMany(delegate(Vec3 p) { return new double[] { p.X / unit, p.Y / unit, p.Z / unit }; }).ToArray());

                int[] poly = new int[body.Tris.Count];
                for (int c = 0; c < poly.Length; c++)
                {
                    // FBX marks the last corner of each polygon by storing the bitwise complement
                    // of its index. Every third corner is such an end here, so triangle indices 4,
                    // 5, 6 become 4, 5, -7.
                    poly[c] = (c % 3 == 2) ? ~body.Tris[c] : body.Tris[c];
                }
                geom.Add("PolygonVertexIndex", poly);

                // Per-polygon-vertex layers: every polygon here is exactly one triangle,
                // so the direct arrays stay aligned with the polygon vertices.
                Node normals = geom.Add("LayerElementNormal", 0);
                normals.Add("Version", 101);
                normals.Add("Name", "");
                normals.Add("MappingInformationType", "ByPolygonVertex");
                normals.Add("ReferenceInformationType", "Direct");
                // Looks up the normal of each corner's vertex, giving 3 × Tris.Count doubles, one
                // normal per polygon vertex.
                normals.Add("Normals", body.Tris.SelectMany(delegate(int v)
                {
                    Vec3 n = body.Normals[v];
                    return new double[] { n.X, n.Y, n.Z };
                }).ToArray());

                if (options.Uvs)
                {
                    Node uv = geom.Add("LayerElementUV", 0);
                    uv.Add("Version", 101);
                    uv.Add("Name", "UVMap");
                    uv.Add("MappingInformationType", "ByPolygonVertex");
                    uv.Add("ReferenceInformationType", "IndexToDirect");
                    // Without CornerUV a zero-filled array with two values per corner is written,
                    // so the layer stays aligned with the corners.
                    uv.Add("UV", body.CornerUV ?? new double[body.Tris.Count * 2]);
                    // The index array is simply 0, 1, 2, … per corner, so the IndexToDirect layer
                    // reads the UV array in corner order.
                    uv.Add("UVIndex", Enumerable.Range(0, body.Tris.Count).ToArray());
                }

                // Distinct material indices of this body in ascending order. Both the per-triangle
                // indices and the material connections below use this same order.
                List<int> bodyMats = body.TriMaterial.Distinct().OrderBy(delegate(int m) { return m; }).ToList();
                bool single = bodyMats.Count == 1;
                Node matLayer = geom.Add("LayerElementMaterial", 0);
                matLayer.Add("Version", 101);
                matLayer.Add("Name", "");
                matLayer.Add("MappingInformationType", single ? "AllSame" : "ByPolygon");
                matLayer.Add("ReferenceInformationType", "IndexToDirect");
                // With a single material, AllSame needs one index, 0. Otherwise each triangle gets
                // its position in bodyMats: TriMaterial [5, 2, 5] gives bodyMats [2, 5] and writes
                // [1, 0, 1].
                matLayer.Add("Materials", single ? new int[] { 0 } : body.TriMaterial.Select(delegate(int m) { return bodyMats.IndexOf(m); }).ToArray());

                Node layer = geom.Add("Layer", 0);
                layer.Add("Version", 100);
                // Lists the layer elements that make up layer 0. The UV element is listed only
                // when it was emitted above.
                foreach (string type in options.Uvs ? new[] { "LayerElementNormal", "LayerElementMaterial", "LayerElementUV" } : new[] { "LayerElementNormal", "LayerElementMaterial" })
                {
                    Node le = layer.Add("LayerElement");
                    le.Add("Type", type);
                    le.Add("TypedIndex", 0);
                }

                Node model = objects.Add("Model", mid, Clean(body.Name) + "\0\u0001Model", "Mesh");
                model.Add("Version", 232);
                Node mMod = model.Add("Properties70");
                mMod.Add(P("DefaultAttributeIndex", "int", "Integer", "", 0));
                mMod.Add(P("Lcl Translation", "Lcl Translation", "", "A", 0.0, 0.0, 0.0));
                mMod.Add(P("Lcl Rotation", "Lcl Rotation", "", "A", 0.0, 0.0, 0.0));
                mMod.Add(P("Lcl Scaling", "Lcl Scaling", "", "A", 1.0, 1.0, 1.0));
                model.Add("Shading", true);
                model.Add("Culling", "CullingOff");

                // The Model hangs off the scene root (id 0), the Geometry off the Model, and each
                // material of the body off the Model in bodyMats order.
                connections.Add("C", "OO", mid, 0L);
                connections.Add("C", "OO", gid, mid);
                foreach (int mi2 in bodyMats)
                {
                    connections.Add("C", "OO", matIds[mi2], mid);
                }
            }

            // Definitions is built after the object loops because it needs their counts. It is
            // still added to the document ahead of Objects and Connections.
            Node defs = new Node("Definitions");
            defs.Add("Version", 100);
            int modelCount = bodies.Count(delegate(RenderBody b) { return b.TriangleCount > 0; });
            // Totals every object type listed below. For example, 2 non-empty bodies, 3 used
            // materials and 1 texture give 1 + 4 + 3 + 2 = 10.
            defs.Add("Count", 1 + 2 * modelCount + usedMats.Count + 2 * texturedCount);
            defs.Add("ObjectType", "GlobalSettings").Add("Count", 1);
            defs.Add("ObjectType", "Model").Add("Count", modelCount);
            defs.Add("ObjectType", "Geometry").Add("Count", modelCount);
            defs.Add("ObjectType", "Material").Add("Count", usedMats.Count);
            if (texturedCount > 0)
            {
                defs.Add("ObjectType", "Texture").Add("Count", texturedCount);
                defs.Add("ObjectType", "Video").Add("Count", texturedCount);
            }
            doc.Add(defs);

            doc.Add(objects);
            doc.Add(connections);

            // ---- binary ---------------------------------------------------------
            BinaryWriter w = new BinaryWriter(stream, Encoding.ASCII, true);
            // File magic: the ASCII signature, the three bytes after it and the version number
            // make up a fixed 27-byte header.
            w.Write(Encoding.ASCII.GetBytes("Kaydara FBX Binary  "));
            w.Write((byte)0x00);
            w.Write((byte)0x1A);
            w.Write((byte)0x00);
            w.Write(Version);

            foreach (Node n in doc)
            {
                WriteNode(w, n);
            }
            // Top-level list terminator.
            w.Write(new byte[13]);

            w.Write(FootId);
            w.Write(new byte[4]);
            long pos = stream.Position;
            // Rounds the position up to the next multiple of 16 and always writes at least one
            // block. For example, position 1000 gets 8 bytes of padding, and position 1008,
            // already aligned, gets a full 16.
            int pad = (int)(((pos + 15) & ~(long)15) - pos);
            if (pad == 0)
            {
                pad = 16;
            }
            w.Write(new byte[pad]);
            w.Write(Version);
            // After padding come the version, 120 zero bytes and the closing magic bytes.
            w.Write(new byte[120]);
            w.Write(FootMagic);
            w.Flush();
        }

        /// <summary>
        /// Null or empty names become "Unnamed"; NUL and 0x01 are removed because the object name
        /// format uses them as separators.
        /// </summary>
        private static string Clean(string name)
        {
            return string.IsNullOrEmpty(name) ? "Unnamed" : name.Replace("\0", "").Replace("\u0001", "");
        }

        /// <summary>
        /// Record layout: end offset, property count and property byte length (each 32-bit), then a
        /// one-byte name length and the ASCII name. The first and third fields are unknown until
        /// the content is written, so zeros are written and patched afterwards.
        /// </summary>
        private static void WriteNode(BinaryWriter w, Node n)
        {
            long start = w.BaseStream.Position;
            w.Write(0u);
            w.Write((uint)n.Props.Count);
            w.Write(0u);
            byte[] name = Encoding.ASCII.GetBytes(n.Name);
            w.Write((byte)name.Length);
            w.Write(name);

            long propsStart = w.BaseStream.Position;
            foreach (object p in n.Props)
            {
                WriteProp(w, p);
            }

            long childStart = w.BaseStream.Position;
            foreach (Node c in n.Children)
            {
                WriteNode(w, c);
            }
            // Only records with children get the 13-byte null terminator; leaf records end right
            // after their properties.
            if (n.Children.Count > 0)
            {
                w.Write(new byte[13]); // nested null record (empty name + terminator)
            }

            long end = w.BaseStream.Position;
            // Seeks back to the header, writes the absolute end offset and the property section's
            // byte length, then returns to the end so the next record follows.
            w.BaseStream.Position = start;
            w.Write((uint)end);
            w.Write((uint)n.Props.Count);
            w.Write((uint)(childStart - propsStart));
            w.BaseStream.Position = end;
        }

        /// <summary>
        /// Each property is a one-character type code followed by its payload. Boxed values are
        /// matched by exact type, so an int boxed as long is written as 'L'. Null or any other type
        /// throws ArgumentException.
        /// </summary>
        private static void WriteProp(BinaryWriter w, object p)
        {
            if (p is bool)
            {
                w.Write((byte)'C');
                w.Write((byte)(((bool)p) ? 1 : 0));
            }
            else if (p is Short)
            {
                w.Write((byte)'Y');
                w.Write(((Short)p).Value);
            }
            else if (p is int)
            {
                w.Write((byte)'I');
                w.Write((int)p);
            }
            else if (p is long)
            {
                w.Write((byte)'L');
                w.Write((long)p);
            }
            else if (p is float)
            {
                w.Write((byte)'F');
                w.Write((float)p);
            }
            else if (p is double)
            {
                w.Write((byte)'D');
                w.Write((double)p);
            }
            else if (p is string)
            {
                // Strings are UTF-8 with a 32-bit byte length, unlike node names, which are ASCII.
                byte[] bytes = Encoding.UTF8.GetBytes((string)p);
                w.Write((byte)'S');
                w.Write((uint)bytes.Length);
                w.Write(bytes);
            }
            else if (p is Raw)
            {
                byte[] bytes = ((Raw)p).Bytes;
                w.Write((byte)'R');
                w.Write((uint)bytes.Length);
                w.Write(bytes);
            }
            else if (p is double[])
            {
                // Array properties write the element count, an encoding of 0 (uncompressed) and
                // the byte length before the elements; 3 doubles give count 3 and length 24.
                double[] a = (double[])p;
                w.Write((byte)'d');
                w.Write((uint)a.Length);
                w.Write(0u);
                w.Write((uint)(a.Length * 8));
                foreach (double v in a) { w.Write(v); }
            }
            else if (p is int[])
            {
                int[] a = (int[])p;
                w.Write((byte)'i');
                w.Write((uint)a.Length);
                w.Write(0u);
                w.Write((uint)(a.Length * 4));
                foreach (int v in a) { w.Write(v); }
            }
            else if (p is long[])
            {
                long[] a = (long[])p;
                w.Write((byte)'l');
                w.Write((uint)a.Length);
                w.Write(0u);
                w.Write((uint)(a.Length * 8));
                foreach (long v in a) { w.Write(v); }
            }
            else if (p is float[])
            {
                float[] a = (float[])p;
                w.Write((byte)'f');
                w.Write((uint)a.Length);
                w.Write(0u);
                w.Write((uint)(a.Length * 4));
                foreach (float v in a) { w.Write(v); }
            }
            else
            {
                throw new ArgumentException("FBX property type not supported: " + (p == null ? "" : p.GetType().ToString()));
            }
        }
    }

    /// <summary>
    /// Passing null for the options to Write uses a default instance: UVs on, millimetre units.
    /// </summary>
    public sealed class FbxOptions
    {
        /// <summary>Include per-polygon-vertex UVs and the UVMap layer (needed for textures).</summary>
        public bool Uvs = true;

        /// <summary>
        /// Millimetres per FBX unit. Coordinates are divided by this value and the file's
        /// unit scale factor is set to match.
        /// </summary>
        public double MmPerUnit = 1.0;
    }
}
