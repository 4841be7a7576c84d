/*
 * Writes the render bodies as one binary glTF 2.0 file (.glb): a JSON chunk describing the scene and
 * a binary chunk holding the vertex data and the embedded images. Every triangle corner is its own
 * vertex (positions in metres, the corner's normal, its UV sets), so the per-corner normals and UVs
 * need no welding; each body is one node and mesh, with one primitive per material it uses.
 * Only the materials some triangle uses are written, metallic-roughness with the base colour,
 * opacity, emission, the albedo image and the normal map. UVs are written with V flipped, since
 * glTF's image origin is the top left.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace AdvancedSurfaceTools
{
    public static class GltfWriter
    {
        /// <summary>
        /// Builds the file in one pass: each body's vertex arrays and every image go into an
        /// in-memory binary chunk, while the JSON for views, accessors, images, textures,
        /// materials, meshes and nodes is collected as strings, since each item is referred to by
        /// its index in its list; the header and both chunks are written at the end.
        /// </summary>
        public static void Write(string path, IList<RenderBody> bodies, IList<RenderMaterialDef> materials, bool uvs)
        {
            var bin = new MemoryStream();
            var views = new List<string>();
            var accessors = new List<string>();
            var images = new List<string>();
            var textures = new List<string>();
            // Maps an image path to its texture index, so a file used by several materials, or as
            // both albedo and normal map, is embedded once.
            var imageOf = new Dictionary<string, int>();

            // A block of the binary chunk, 4-byte aligned; returns its buffer view's index.
            int View(byte[] data, string extra)
            {
                while (bin.Length % 4 != 0) bin.WriteByte(0);
                // The offset is the stream length after the zero padding, so every block starts on
                // a 4-byte boundary.
                views.Add($"{{\"buffer\":0,\"byteOffset\":{bin.Length},\"byteLength\":{data.Length}{extra}}}");
                bin.Write(data, 0, data.Length);
                return views.Count - 1;
            }
            // Copies the floats into the binary chunk and adds an accessor of count v.Length /
            // width; for example, 12 floats of width 3 give a count of 4.
            int Floats(float[] v, int width, bool bounds)
            {
                var bytes = new byte[v.Length * 4];
                Buffer.BlockCopy(v, 0, bytes, 0, bytes.Length);
                int view = View(bytes, ",\"target\":34962");
                string range = "";
                if (bounds)
                {
                    var min = new float[width]; var max = new float[width];
                    for (int k = 0; k < width; k++)
                    {
                        min[k] = float.MaxValue; max[k] = float.MinValue;
                        // Walks component k with a stride of width; with width 3 and six floats, k
                        // = 0 reads v[0] and v[3]. Only the position accessors ask for these
                        // bounds.
                        for (int i = k; i < v.Length; i += width) { min[k] = Math.Min(min[k], v[i]); max[k] = Math.Max(max[k], v[i]); }
                    }
                    range = $",\"min\":[{string.Join(",", min.Select(x => Num(x)))}],\"max\":[{string.Join(",", max.Select(x => Num(x)))}]";
                }
                accessors.Add($"{{\"bufferView\":{view},\"componentType\":5126,\"count\":{v.Length / width},\"type\":\"VEC{width}\"{range}}}");
                return accessors.Count - 1;
            }
            // The image file embedded once per path; glTF takes PNG and JPEG, others are converted to PNG.
            int Texture(string file)
            {
                if (!imageOf.TryGetValue(file, out int t))
                {
                    string ext = Path.GetExtension(file).ToLowerInvariant();
                    bool jpeg = ext == ".jpg" || ext == ".jpeg";
                    byte[] data;
                    // PNG and JPEG bytes are copied as they are; any other format is loaded as a
                    // Bitmap and re-encoded as PNG, and the MIME type follows from the extension.
                    if (ext == ".png" || jpeg) data = File.ReadAllBytes(file);
                    else using (var bmp = new Bitmap(file)) using (var ms = new MemoryStream()) { bmp.Save(ms, ImageFormat.Png); data = ms.ToArray(); }
                    // View runs inside the interpolation, so the image's bytes are already in the
                    // binary chunk when its entry is added.
                    images.Add($"{{\"bufferView\":{View(data, "")},\"mimeType\":\"{(jpeg ? "image/jpeg" : "image/png")}\"}}");
                    textures.Add($"{{\"source\":{images.Count - 1}}}");
                    // Images and textures grow together, so the new texture's index also names its
                    // image.
                    imageOf[file] = t = textures.Count - 1;
                }
                return t;
            }

            // the indices of the materials some body's triangles use, ascending; unused ones are left out
            var usedMats = Enumerable.Range(0, materials.Count)
                .Where(m => bodies.Any(b => b.TriMaterial.Contains(m))).ToList();
            var mats = new List<string>();
            foreach (int m in usedMats)
            {
                var d = materials[m];
                // Transparency is clamped to 0..1 and inverted: 0.3 gives alpha 0.7, and 1.5 gives
                // 0.
                double alpha = 1.0 - Math.Max(0, Math.Min(1, d.Transparency));
                var pbr = $"\"baseColorFactor\":[{Num(d.R)},{Num(d.G)},{Num(d.B)},{Num(alpha)}],\"metallicFactor\":{Num(d.Metallic)},\"roughnessFactor\":{Num(d.Roughness)}";
                // The albedo image is written only with UVs on and an existing file; without UVs
                // it could not be mapped.
                if (uvs && !string.IsNullOrEmpty(d.Texture) && File.Exists(d.Texture)) pbr += $",\"baseColorTexture\":{{\"index\":{Texture(d.Texture)}}}";
                var mat = $"{{\"name\":{Str(d.Name)},\"pbrMetallicRoughness\":{{{pbr}}}";
                if (uvs && !string.IsNullOrEmpty(d.NormalMap) && File.Exists(d.NormalMap)) mat += $",\"normalTexture\":{{\"index\":{Texture(d.NormalMap)}}}";
                // Emission scales the base colour, and each channel is capped at 1: R 0.8 with
                // emission 2 gives 1.6, written as 1.
                if (d.Emission > 0) mat += $",\"emissiveFactor\":[{Num(Math.Min(1, d.R * d.Emission))},{Num(Math.Min(1, d.G * d.Emission))},{Num(Math.Min(1, d.B * d.Emission))}]";
                // Only alpha below 0.99 switches to blending, so 0.995 stays opaque.
                if (alpha < 0.99) mat += ",\"alphaMode\":\"BLEND\"";
                // A sheet has no inside: it is seen from both sides.
                if (bodies.Any(b => b.Sheet && b.TriMaterial.Contains(m))) mat += ",\"doubleSided\":true";
                mats.Add(mat + "}");
            }

            var meshes = new List<string>();
            var nodes = new List<string>();
            foreach (var b in bodies)
            {
                // Bodies without triangles get neither a mesh nor a node, so node and mesh indices
                // stay in step.
                if (b.TriangleCount == 0) continue;
                // Two UV values are needed per corner: 10 triangles have 30 corners and need at
                // least 60 values, or that UV set is left out.
                bool uv0 = uvs && b.CornerUV != null && b.CornerUV.Length >= b.Tris.Count * 2;
                bool uv1 = uvs && b.CornerUV2 != null && b.CornerUV2.Length >= b.Tris.Count * 2;
                var prims = new List<string>();
                // One primitive per material the body uses, in ascending material order.
                foreach (int m in b.TriMaterial.Distinct().OrderBy(k => k))
                {
                    // Corner indices 3t, 3t+1 and 3t+2 of every triangle with this material; each
                    // becomes its own vertex, so no index buffer is written.
                    var corners = Enumerable.Range(0, b.TriangleCount).Where(t => b.TriMaterial[t] == m)
                        .SelectMany(t => new[] { 3 * t, 3 * t + 1, 3 * t + 2 }).ToList();
                    var pos = new float[corners.Count * 3]; var nor = new float[corners.Count * 3];
                    var t0 = uv0 ? new float[corners.Count * 2] : null; var t1 = uv1 ? new float[corners.Count * 2] : null;
                    for (int i = 0; i < corners.Count; i++)
                    {
                        int c = corners[i];
                        // Coordinates are scaled by 0.001, so 1500 becomes 1.5; the normal is that
                        // corner's own normal, made unit length.
                        Vec3 p = b.Points[b.Tris[c]] * 0.001, n = b.NormalAt(c).Normalized();
                        pos[3 * i] = (float)p.X; pos[3 * i + 1] = (float)p.Y; pos[3 * i + 2] = (float)p.Z;
                        nor[3 * i] = (float)n.X; nor[3 * i + 1] = (float)n.Y; nor[3 * i + 2] = (float)n.Z;
                        // V is written as 1 − V: a source V of 0.25 becomes 0.75.
                        if (uv0) { t0[2 * i] = (float)b.CornerUV[2 * c]; t0[2 * i + 1] = (float)(1 - b.CornerUV[2 * c + 1]); }
                        if (uv1) { t1[2 * i] = (float)b.CornerUV2[2 * c]; t1[2 * i + 1] = (float)(1 - b.CornerUV2[2 * c + 1]); }
                    }
                    var attr = $"\"POSITION\":{Floats(pos, 3, true)},\"NORMAL\":{Floats(nor, 3, false)}";
                    if (uv0) attr += $",\"TEXCOORD_0\":{Floats(t0, 2, false)}";
                    if (uv1) attr += $",\"TEXCOORD_1\":{Floats(t1, 2, false)}";
                    // A material index outside the materials list is not in usedMats, so that
                    // primitive gets no material; otherwise its index is its position among the
                    // used materials.
                    prims.Add($"{{\"attributes\":{{{attr}}},\"mode\":4" + (usedMats.Contains(m) ? $",\"material\":{usedMats.IndexOf(m)}" : "") + "}");
                }
                meshes.Add($"{{\"name\":{Str(b.Name)},\"primitives\":[{string.Join(",", prims)}]}}");
                nodes.Add($"{{\"name\":{Str(b.Name)},\"mesh\":{meshes.Count - 1}}}");
            }
            while (bin.Length % 4 != 0) bin.WriteByte(0);

            var json = new StringBuilder("{\"asset\":{\"version\":\"2.0\",\"generator\":\"VelleRel Render Export\"},\"scene\":0,");
            json.Append($"\"scenes\":[{{\"nodes\":[{string.Join(",", Enumerable.Range(0, nodes.Count))}]}}],");
            json.Append($"\"nodes\":[{string.Join(",", nodes)}],\"meshes\":[{string.Join(",", meshes)}],");
            if (mats.Count > 0) json.Append($"\"materials\":[{string.Join(",", mats)}],");
            if (images.Count > 0) json.Append($"\"images\":[{string.Join(",", images)}],\"textures\":[{string.Join(",", textures)}],");
            if (views.Count > 0) json.Append($"\"accessors\":[{string.Join(",", accessors)}],\"bufferViews\":[{string.Join(",", views)}],");
            json.Append($"\"buffers\":[{{\"byteLength\":{bin.Length}}}]}}");
            var head = Encoding.UTF8.GetBytes(json.ToString());
            // Pads the JSON to a multiple of 4 bytes: 13 bytes give 3 spaces.
            int pad = (4 - head.Length % 4) % 4;

            using (var w = new BinaryWriter(File.Create(path)))
            {
                // The 12-byte header carries the magic value, version 2 and the total file length,
                // which counts both 8-byte chunk headers and the padded JSON.
                w.Write(0x46546C67); w.Write(2); w.Write(12 + 8 + head.Length + pad + 8 + (int)bin.Length);
                // The JSON chunk is its padded length, its type code, the text, then spaces as
                // padding.
                w.Write(head.Length + pad); w.Write(0x4E4F534A); w.Write(head); for (int i = 0; i < pad; i++) w.Write((byte)' ');
                // The binary chunk is already aligned to 4 bytes by the loop after the meshes, so
                // its length needs no more padding.
                w.Write((int)bin.Length); w.Write(0x004E4942); bin.WriteTo(w.BaseStream);
            }
        }

        /// <summary>
        /// NaN and infinities are written as 0, which JSON can represent; the round-trip format
        /// with the invariant culture keeps a dot as the decimal separator.
        /// </summary>
        static string Num(double v) => (double.IsNaN(v) || double.IsInfinity(v) ? 0 : v).ToString("R", CultureInfo.InvariantCulture);
        static string Num(float v) => (float.IsNaN(v) || float.IsInfinity(v) ? 0f : v).ToString("R", CultureInfo.InvariantCulture);

        static string Str(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (char c in s ?? "")
                sb.Append(c == '"' ? "\\\"" : c == '\\' ? "\\\\" : c < ' ' ? $"\\u{(int)c:x4}" : c.ToString());
            return sb.Append('"').ToString();
        }
    }
}
