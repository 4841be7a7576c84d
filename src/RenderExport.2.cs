/*
 * Exports the active part's solid and sheet bodies as an FBX or binary glTF file with a material
 * palette and optional UVs. Run asks for the settings and the target path, then runs Export
 * through SwProgress, which receives the progress callback and the cancellation token. Export
 * first has Appearances fill the shared palette and a map from (body index, face index) to palette
 * index. It then meshes each body, either from the display mesh at a temporarily changed
 * tessellation quality or through Tessellate, and gives each body a unique name. Finally it
 * optionally collapses the materials, merges the bodies and unwraps UVs before handing everything
 * to the writer that matches the file extension.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using SWC = SolidWorks.Interop.swconst;
using SolidWorks.Interop.sldworks;

namespace AdvancedSurfaceTools
{
    // ===================== Render Export: FBX / glTF with appearances and UVs ============
    //
    // The bodies are meshed into triangles (converted from metres to mm), welded, given normals and optionally unwrapped
    // with UVs. The appearances come from the RenderMaterial list of the document (IModelDocExtension.GetRenderMaterials2):
    // each entry is applied to the faces, features or bodies it names, or to all faces otherwise. They are merged into a
    // palette with a diffuse colour and, if the texture is a file, the path to it.

    public static class RenderExport
    {
        /// <summary>
        /// Written only by Tessellate when a body falls back, and read by Export for its summary.
        /// Because it is static, it holds only the most recent failure across all bodies and calls.
        /// </summary>
        public static string LastTessError;
        /// <summary>
        /// When true, Export meshes every body with DisplayMesh at the settings' tessellation
        /// quality; when false, it uses Tessellate, which can still fall back to DisplayMesh body
        /// by body.
        /// </summary>
        internal static bool UseDisplayMesh = true;

        public static void Run(SldWorks app)
        {
            // With no active document, or one that is not a part, part is null and the
            // InvalidOperationException below is shown to the user by the general catch.
            ModelDoc2 model = app.ActiveDoc as ModelDoc2;
            try
            {
                PartDoc part = model as PartDoc;
                if (part == null) throw new InvalidOperationException("Open a part to export.");
                RenderExportSettings settings = RenderExportSettings.Load();
                // Cancelling the settings dialog returns before anything is saved or written.
                using (SettingsDialog dlg = new SettingsDialog(settings, "Render Export (FBX / glTF with appearances and UVs)")) if (dlg.ShowDialog() != DialogResult.OK) return;
                settings.Save();

                string docTitle = model.GetTitle();
                // An unsaved document has no path, so the dialog starts on the Desktop.
                string targetDir = string.IsNullOrEmpty(model.GetPathName())
                    ? Environment.GetFolderPath(Environment.SpecialFolder.Desktop) : Path.GetDirectoryName(model.GetPathName());
                // FileType 2 selects the glb filter; any other value falls back to the FBX filter,
                // index 1.
                int wanted = settings.FileType == 2 ? 2 : 1;
                string path;
                using (SaveFileDialog dialog = new SaveFileDialog { Filter = "FBX (Cinema 4D, Blender, 3ds Max)|*.fbx|glTF binary (Blender, Cinema 4D, three.js, Unreal)|*.glb", FilterIndex = wanted })
                {
                    dialog.FileName = Path.GetFileNameWithoutExtension(docTitle) + (wanted == 2 ? ".glb" : ".fbx");
                    dialog.InitialDirectory = targetDir;
                    dialog.AddExtension = true;
                    if (dialog.ShowDialog() != DialogResult.OK) return;
                    path = dialog.FileName;
                    // Remembers the filter actually picked so the next run starts on it. The
                    // writer is chosen later from the file extension, not from this value.
                    settings.FileType = dialog.FilterIndex == 2 ? 2 : 1;
                    settings.Save();
                }

                Stopwatch timing = Stopwatch.StartNew();
                // The string that Export returns becomes the counts line in the final message.
                string counts = SwProgress.Run(app, "Render Export", p => Export(app, part, settings, path, p.Report, p.Token), true);
                // A failure to open Explorer is only logged, so it never hides the success
                // message.
                if (settings.ShowFile) try { Process.Start("explorer.exe", "/select,\"" + path + "\""); }
                    catch (Exception zExplorer) { Log.Warn("Render Export", "the folder could not be opened", zExplorer); }
                app.SendMsgToUser2("Render Export: " + Path.GetFileName(path) + " written in " + timing.Elapsed.TotalSeconds.ToString("0.0") + " s.\n" + counts,
                    (int)SWC.swMessageBoxIcon_e.swMbInformation, (int)SWC.swMessageBoxBtn_e.swMbOk);
            }
            catch (OperationCanceledException) { app.SendMsgToUser2("Render Export cancelled (Esc): no file was written.", (int)SWC.swMessageBoxIcon_e.swMbInformation, (int)SWC.swMessageBoxBtn_e.swMbOk); }
            catch (Exception zError) { app.SendMsgToUser2("Render Export: " + zError.Message, (int)SWC.swMessageBoxIcon_e.swMbWarning, (int)SWC.swMessageBoxBtn_e.swMbOk); }
        }

        /// <summary>
        /// Returns the summary text. The order of its steps matters: appearances before meshing,
        /// material collapse and merging before unwrapping, and unwrapping before writing.
        /// </summary>
        public static string Export(SldWorks app, PartDoc part, RenderExportSettings s, string path,
            Action<string, int, int> report = null, System.Threading.CancellationToken ct = default)
        {
            ModelDoc2 doc = (ModelDoc2)part;
            // The second argument is true when hidden bodies are to be left out.
            IEnumerable<object> raw = part.GetBodies2((int)SWC.swBodyType_e.swAllBodies, !s.IncludeHidden) as object[];
            // Only solid and sheet bodies are kept. A null result becomes an empty list, which
            // leads to the exception below.
            List<Body2> bodies = (raw ?? new object[0]).Cast<Body2>().Where(b => b.GetType() == (int)SWC.swBodyType_e.swSolidBody
                || b.GetType() == (int)SWC.swBodyType_e.swSheetBody).ToList();
            if (bodies.Count == 0) throw new InvalidOperationException("The part has no (visible) bodies.");
            List<RenderMaterialDef> materials = new List<RenderMaterialDef>();
            Dictionary<string, int> keys = new Dictionary<string, int>();
            report?.Invoke("Reading appearances", 0, 0);
            // Fills materials and keys in place. The document base colour is added first, so
            // palette index 0 is always that base entry, which is why unmapped faces fall back to
            // 0.
            Dictionary<(int, int), int> faceMaterial = Appearances(app, doc, bodies, materials, keys);
            List<RenderBody> rbodies = new List<RenderBody>();
            HashSet<string> names = new HashSet<string>();
            int fallback = 0;
            // Saved so that the finally block can restore the user's tessellation quality.
            int tessGroup = doc.GetTessellationQuality();
            if (UseDisplayMesh) { doc.SetTessellationQuality(s.TessellationQuality); doc.GraphicsRedraw2(); }
            try
            {
                // The face index in faceMaterial keys is a position in these lists. It lines up
                // with Appearances only as long as GetFaces returns the faces of a body in the
                // same order both times.
                List<List<Face2>> allFaces = bodies.Select(b => (b.GetFaces() as object[] ?? new object[0]).Cast<Face2>().ToList()).ToList();
                int faceTotal = allFaces.Sum(f => f.Count);
                int faceDone = 0;
                for (int i = 0; i < bodies.Count; i++)
                {
                    Body2 body = bodies[i];
                    int bodyIndex = i;
                    List<Face2> faces = allFaces[i];
                    ct.ThrowIfCancellationRequested();
                    // Captured per body so that the per-face callback reports progress across all
                    // bodies, not within one.
                    int first = faceDone;
                    RenderBody rb = UseDisplayMesh
                        ? DisplayMesh(faces, f => faceMaterial.TryGetValue((bodyIndex, f), out int m) ? m : 0,
                            f => { ct.ThrowIfCancellationRequested(); report?.Invoke("Meshing faces", first + f, faceTotal); })
                        : Tessellate(body, i, s.Quality, faceMaterial, ref fallback);
                    faceDone += faces.Count;
                    report?.Invoke("Meshing faces", faceDone, faceTotal);
                    string bodyName = string.IsNullOrEmpty(body.Name) ? "Body" : body.Name;
                    string unique = bodyName;
                    int suffix = 2;
                    // Two bodies named "Boss" become "Boss" and "Boss 2"; if a body named "Boss 2"
                    // already exists, the suffix keeps counting to "Boss 3".
                    while (!names.Add(unique)) { unique = $"{bodyName} {suffix}"; suffix++; }
                    rb.Name = unique;
                    rbodies.Add(rb);
                }
            }
            finally
            {
                // Runs even on cancellation or failure, so the document's tessellation quality is
                // always put back.
                if (UseDisplayMesh) { doc.SetTessellationQuality(tessGroup); doc.GraphicsRedraw2(); }
            }
            if (s.OneMaterial)
            {
                // Replaces the palette with a single Default entry and points every triangle at
                // index 0.
                materials = new List<RenderMaterialDef> { new RenderMaterialDef { Name = "Default" } };
                foreach (RenderBody b in rbodies) for (int t = 0; t < b.TriMaterial.Count; t++) b.TriMaterial[t] = 0;
            }
            // The merged body takes the output file name, for example "Bracket" for Bracket.fbx.
            if (s.MergeBodies && rbodies.Count > 1)
                rbodies = new List<RenderBody> { RenderBody.Merge(rbodies, Path.GetFileNameWithoutExtension(path)) };

            string uvText = s.UnwrapUvs
                ? RenderUnwrap.Run(rbodies, materials.Count, s.SplitAngle, Math.Max(0, s.Padding) / 100.0, report, ct)
                : "no UVs";
            ct.ThrowIfCancellationRequested();
            // The extension decides the format, case-insensitively, so "part.GLB" is written as
            // glTF.
            bool glb = string.Equals(Path.GetExtension(path), ".glb", StringComparison.OrdinalIgnoreCase);
            report?.Invoke(glb ? "Writing the glTF" : "Writing the FBX", 0, 0);
            if (glb)
                GltfWriter.Write(path, rbodies, materials, s.UnwrapUvs);
            else
                FbxWriter.Write(path, rbodies, materials, new FbxOptions { Uvs = s.UnwrapUvs, MmPerUnit = s.MmPerUnit });
            int tris = rbodies.Sum(b => b.TriangleCount);
            // For example "1 body, 12,345 triangles, 2 material(s): Default, Red; " followed by
            // the UV text. The group separator in N0 follows the current culture.
            return rbodies.Count + " bod" + (rbodies.Count == 1 ? "y" : "ies") + ", " + tris.ToString("N0") + " triangles, " + materials.Count + " material(s): "
                + string.Join(", ", materials.Select(m => m.Name))
                + "; " + uvText + (fallback > 0 ? "; " + fallback + " bod" + (fallback == 1 ? "y" : "ies") + " with the display mesh (tessellation failed: " + LastTessError + ")" : "");
        }

        // ---------------- Appearances: face (priority) > feature > body > document base colour ----------------

        private static Dictionary<(int, int), int> Appearances(SldWorks app, ModelDoc2 model, List<Body2> bodies,
            List<RenderMaterialDef> materials, Dictionary<string, int> keys)
        {
            // Builds the (body, face) to palette index map by starting every face on the base
            // colour and then applying each render-material entity in ascending priority, so later
            // assignments overwrite earlier ones.
            List<List<Face2>> faces = bodies.Select(b => (b.GetFaces() as object[] ?? new object[0]).Cast<Face2>().ToList()).ToList();
            Dictionary<(int, int), int> result = new Dictionary<(int, int), int>();
            List<RenderMaterial> entries = (model.Extension.GetRenderMaterials2((int)SWC.swDisplayStateOpts_e.swThisDisplayState, null) as object[] ?? new object[0])
                .Cast<RenderMaterial>().ToList();
            double[] current = model.MaterialPropertyValues as double[];
            // Uses the first three MaterialPropertyValues as RGB, or 0.8 grey when fewer than
            // three are available. Being the first entry, it always receives palette index 0.
            int baseId = MaterialIndex(materials, keys, "Default", current != null && current.Length >= 3 ? current[0] : 0.8,
                current != null && current.Length >= 3 ? current[1] : 0.8, current != null && current.Length >= 3 ? current[2] : 0.8, null);
            for (int b = 0; b < faces.Count; b++) for (int f = 0; f < faces[b].Count; f++) result[(b, f)] = baseId;

            // Faces bucketed by area, so that a face is found without comparing it against all faces of all bodies.
            Dictionary<long, List<(int body, int face)>> byArea = new Dictionary<long, List<(int body, int face)>>();
            for (int b = 0; b < faces.Count; b++) for (int f = 0; f < faces[b].Count; f++)
            {
                // Faces of equal area land in the same bucket; MapFace then confirms identity with
                // IsSame.
                long k = AreaKey(faces[b][f]);
                if (!byArea.TryGetValue(k, out List<(int body, int face)> v)) byArea[k] = v = new List<(int body, int face)>();
                v.Add((b, f));
            }
            List<(int order, RenderMaterial rm, object entity)> ordered = new List<(int, RenderMaterial, object)>();
            foreach (RenderMaterial rm in entries)
                foreach (object entity in (rm.GetEntities() as object[] ?? new object[0]))
                    ordered.Add((entity is Face2 ? 3 : entity is Feature ? 2 : entity is Body2 ? 1 : 0, rm, entity));
            foreach (var item in ordered.OrderBy(x => x.order))
            {
                // The palette entry is created even if the entity later maps to no exported face.
                int id = FromRenderMaterial(item.rm, materials, keys);
                switch (item.entity)
                {
                    case Face2 face:
                        (int body, int idx)? hit = MapFace(face);
                        // A face that belongs to no exported body, for example one on a hidden
                        // body, is ignored.
                        if (hit.HasValue) { result[hit.Value] = id; }
                        break;
                    case Feature feature:
                        foreach (Face2 face in (feature.GetFaces() as object[] ?? new object[0]).Cast<Face2>())
                        {
                            (int body, int idx)? featureHit = MapFace(face);
                            if (featureHit.HasValue) result[featureHit.Value] = id;
                        }
                        break;
                    case Body2 target:
                        for (int b = 0; b < bodies.Count; b++) if (Same(bodies[b], target))
                                for (int f = 0; f < faces[b].Count; f++) result[(b, f)] = id;
                        break;
                    default:
                        // An entity of any other type recolours every face. As rank 0 it runs
                        // first, so face, feature and body entries still override it.
                        foreach ((int body, int face) k in result.Keys.ToList()) result[k] = id;
                        break;
                }
            }
            return result;

            // Two COM references to the same face or body can be different objects, so identity is
            // tested through IsSame rather than reference equality.
            bool Same(object a, object c) => app.IsSame(a, c) == (int)SWC.swObjectEquality.swObjectSame;
            (int, int)? MapFace(Face2 face)
            {
                long key = AreaKey(face);
                // Checking the neighbouring keys covers areas that round to adjacent buckets. For
                // example, an area of 1.2345e-4 m² gives key 123450, and the face could also sit
                // in bucket 123449 or 123451.
                for (long d = -1; d <= 1; d++)
                    if (byArea.TryGetValue(key + d, out List<(int body, int face)> list))
                        foreach ((int body, int face) k in list)
                            if (Same(faces[k.body][k.face], face)) return k;
                // When no bucket matches, all faces of all bodies are scanned with IsSame.
                for (int b = 0; b < faces.Count; b++)
                {
                    int f = faces[b].FindIndex(x => Same(x, face));
                    if (f >= 0) return (b, f);
                }
                return null;
            }
        }

        private static int FromRenderMaterial(RenderMaterial rm, List<RenderMaterialDef> materials, Dictionary<string, int> keys)
        {
            int color = rm.PrimaryColor;
            // The colour is read with red in the low byte, so 0x0000FF gives r = 1, g = 0, b = 0.
            double r = (color & 0xFF) / 255.0, g = ((color >> 8) & 0xFF) / 255.0, b = ((color >> 16) & 0xFF) / 255.0;
            string file = rm.FileName ?? "";
            // The palette name comes from the appearance file name, or "Appearance" when there is
            // none.
            string name = string.IsNullOrEmpty(file) ? "Appearance" : Path.GetFileNameWithoutExtension(file);
            string texture = rm.TextureFilename;
            // A texture path is kept only if the file exists on disk; otherwise the entry carries
            // only the colour.
            if (!string.IsNullOrEmpty(texture) && !File.Exists(texture)) texture = null;
            return MaterialIndex(materials, keys, name, r, g, b, texture);
        }

        private static int MaterialIndex(List<RenderMaterialDef> materials, Dictionary<string, int> keys, string name,
            double r, double g, double b, string tex)
        {
            // Each channel becomes two hex digits; r = 1, g = 0.5, b = 0 gives "FF8000", because
            // Math.Round(127.5) rounds to the even value 128.
            string colour = ((int)Math.Round(r * 255)).ToString("X2") + ((int)Math.Round(g * 255)).ToString("X2") + ((int)Math.Round(b * 255)).ToString("X2");
            // Name, colour and texture together identify an entry, so repeated appearances reuse
            // one palette index.
            string key = name + "|" + colour + "|" + tex;
            if (keys.TryGetValue(key, out int id)) return id;
            // When a different entry already has this name, the colour is appended, as in "Steel
            // #FF8000", to keep the names distinct.
            string unique = materials.Any(m => m.Name == name) ? name + " #" + colour : name;
            materials.Add(new RenderMaterialDef { Name = unique, R = r, G = g, B = b, Texture = tex });
            keys[key] = materials.Count - 1;
            return materials.Count - 1;
        }

        // The tessellator's chord tolerance is a fraction of the body box diagonal, the angle tolerance a fixed value per quality.
        // If the tessellation fails, the body falls back to the display mesh.
        private static RenderBody Tessellate(Body2 body, int bodyIndex, RenderQuality q, Dictionary<(int, int), int> faceMaterial, ref int fallback)
        {
            List<Face2> faces = (body.GetFaces() as object[] ?? new object[0]).Cast<Face2>().ToList();
            RenderBody rb = new RenderBody();
            double[] bb = (double[])body.GetBodyBox();
            // The body box holds the minimum corner followed by the maximum corner, in metres.
            double diagonal = Math.Sqrt(Math.Pow(bb[3] - bb[0], 2) + Math.Pow(bb[4] - bb[1], 2) + Math.Pow(bb[5] - bb[2], 2));
            // A 0.1 m diagonal at Medium quality gives a chord tolerance of 0.00012 m, with an
            // angle tolerance of 10° (about 0.1745 rad).
            double chord = diagonal * (q == RenderQuality.Coarse ? 0.004 : (q == RenderQuality.Medium ? 0.0012 : 0.0004));
            double angle = (q == RenderQuality.Coarse ? 20 : (q == RenderQuality.Medium ? 10 : 5)) * Math.PI / 180.0;
            // Tracks the stage reached, so LastTessError names the step that threw.
            string step = "GetTessellation";
            try
            {
                Tessellation t = (Tessellation)body.GetTessellation(null);
                step = "options";
                t.NeedFaceFacetMap = true; t.NeedVertexNormal = true; t.ImprovedQuality = true;
                t.CurveChordTolerance = chord; t.CurveChordAngleTolerance = angle;
                t.SurfacePlaneTolerance = chord; t.SurfacePlaneAngleTolerance = angle;
                t.MatchType = 0;
                step = "Tessellate";
                if (!t.Tessellate()) throw new InvalidOperationException("tessellation failed");
                step = "vertices";
                int vertexCount = t.GetVertexCount();
                for (int i = 0; i < vertexCount; i++)
                {
                    double[] p = (double[])t.GetVertexPoint(i);
                    double[] n = t.GetVertexNormal(i) as double[];
                    // Points are converted from metres to millimetres, matching DisplayMesh.
                    rb.Points.Add(new Vec3(p[0], p[1], p[2]) * 1000.0);   // m -> mm
                    // A vertex without a normal gets +Z instead of failing the body.
                    rb.Normals.Add(n != null ? new Vec3(n[0], n[1], n[2]).Normalized() : new Vec3(0, 0, 1));
                }
                step = "facets";
                for (int f = 0; f < faces.Count; f++)
                {
                    // Faces missing from the map use palette index 0, the base colour.
                    int material = faceMaterial.TryGetValue((bodyIndex, f), out int m) ? m : 0;
                    foreach (int facetId in t.GetFaceFacets(faces[f]) as int[] ?? new int[0])
                    {
                        int[] fins = (int[])t.GetFacetFins(facetId);
                        if (fins == null || fins.Length < 3) continue;
                        // A triangle is built from the first vertex of each of the facet's first
                        // three fins; facets with fewer fins are skipped.
                        foreach (int fin in fins.Take(3))
                        {
                            int[] fv = (int[])t.GetFinVertices(fin);
                            rb.Tris.Add(fv[0]);
                        }
                        rb.TriFace.Add(f);
                        rb.TriMaterial.Add(material);
                    }
                }
                // An empty result is treated as a failure, so the body falls back to the display
                // mesh.
                if (rb.Tris.Count == 0) throw new InvalidOperationException("no facets");
                return rb;
            }
            catch (Exception zTess)
            {
                LastTessError = step + ": " + zTess.GetType().Name + ": " + zTess.Message;
                fallback++;
                // The fallback reuses the same face list and material lookup but reports no
                // per-face progress.
                return DisplayMesh(faces, f => faceMaterial.TryGetValue((bodyIndex, f), out int m) ? m : 0);
            }
        }

        // The per-face cached display mesh: IFace2.GetTessTriangles + GetTessNorms, metres to mm, welded per (point, normal).
        internal static RenderBody DisplayMesh(List<Face2> faces, Func<int, int> materialOf, Action<int> faceDone = null)
        {
            RenderBody rb = new RenderBody();
            // Welding key: position rounded to 0.0001 mm and normal components to 0.001. Points on
            // a crease with different normals therefore stay separate vertices.
            Dictionary<(long, long, long, long, long, long), int> shared = new Dictionary<(long, long, long, long, long, long), int>();
            int Vertex(Vec3 p, Vec3 n)
            {
                var key = ((long)Math.Round(p.X * 10000), (long)Math.Round(p.Y * 10000), (long)Math.Round(p.Z * 10000),
                    (long)Math.Round(n.X * 1000), (long)Math.Round(n.Y * 1000), (long)Math.Round(n.Z * 1000));
                if (shared.TryGetValue(key, out int id)) return id;
                rb.Points.Add(p); rb.Normals.Add(n);
                return shared[key] = rb.Points.Count - 1;
            }
            for (int f = 0; f < faces.Count; f++)
            {
                faceDone?.Invoke(f);
                // Nine floats per triangle (three points of x, y, z), in metres.
                float[] tri = faces[f].GetTessTriangles(true) as float[];
                float[] normals = faces[f].GetTessNorms() as float[];
                // A face without a cached mesh is skipped, though it has already been counted in
                // the progress.
                if (tri == null) continue;
                int material = materialOf(f);
                // The loop condition drops a trailing run of fewer than nine floats.
                for (int t = 0; t + 8 < tri.Length; t += 9)
                {
                    for (int k = 0; k < 3; k++)
                    {
                        int i = t + 3 * k;
                        // Normals are used only when their count matches the triangle data one to
                        // one; otherwise +Z is used.
                        Vec3 n = normals != null && normals.Length == tri.Length ? new Vec3(normals[i], normals[i + 1], normals[i + 2]).Normalized() : new Vec3(0, 0, 1);
                        rb.Tris.Add(Vertex(new Vec3(tri[i], tri[i + 1], tri[i + 2]) * 1000.0, n));
                    }
                    rb.TriFace.Add(f);
                    rb.TriMaterial.Add(material);
                }
            }
            return rb;
        }

        /// <summary>
        /// The area in m² is scaled by 1e9, so one bucket spans 1e-9 m², which is 0.001 mm².
        /// </summary>
        internal static long AreaKey(Face2 f) => (long)Math.Round(f.GetArea() * 1e9);
    }

    /// <summary>An entry of the material palette of the export, with the diffuse colour and the path to the texture (if any).</summary>
    public sealed class RenderMaterialDef { public string Name = "Default"; public double R = 0.8, G = 0.8, B = 0.8; public string Texture; }
}
