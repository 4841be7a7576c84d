/*
 * Reads a part's bodies as triangle meshes with one material index per triangle, taken from the
 * document's appearances, and hands them to an FBX or glTF writer. Prepare first tries the whole
 * part mesh in one call (PartMesh). That call tells bodies apart by matching the boxes of the
 * mesh's connected pieces to the bodies' boxes, and tells faces apart by joining triangles across
 * edges. When it gives null, Prepare reads face by face through Appearances and DisplayMesh or
 * Tessellate instead. Both paths fill one shared materials list and key dictionary through
 * FromRenderMaterial and MaterialIndex, so an identical look always gets the same index. After
 * meshing, Prepare names the bodies uniquely, may merge them, unfolds UVs, smooths round shapes
 * within a triangle budget and gathers notes, and Write then picks the writer from the file
 * extension. The static lists and strings are reset or set during each Prepare and hold that
 * export's results until the next one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Render Export: writes a part (or its picked bodies) as FBX or glTF for rendering —
    /// KeyShot, V-Ray, Cinema 4D, Blender or a game engine — with the appearances of the
    /// SOLIDWORKS document taken along (colour, texture, roughness, metallic, coating, glass).
    /// </summary>
    public static class RenderExport
    {
        // the appearance images that are not on disk, to be told along with the export
        private static readonly List<string> MissingImages = new List<string>();
        // the sizes of the appearance images of the last export, as put on the part
        internal static readonly List<string> LastImageSizes = new List<string>();

        /// <summary>
        /// Why the read-once path (PartDoc.GetTessTriangles) could not be used, or null when it
        /// was — or when it was not asked for. Shown among the notes of the export.
        /// </summary>
        public static string WhyNotPartMesh;
        /// <summary>
        /// The data folder found next to the SOLIDWORKS executable during Prepare, or null when it
        /// could not be found; FromRenderMaterial joins relative bump image paths from .p2m files
        /// onto it.
        /// </summary>
        internal static string SwData;
        /// <summary>
        /// Set by Tessellate when a body fails: the step that failed, plus the exception's type and
        /// message, before the body falls back to DisplayMesh.
        /// </summary>
        public static string LastTessError;
        /// <summary>
        /// When true, Prepare raises the document's image quality and reads the display mesh (the
        /// part mesh, or DisplayMesh per face); when false, every body goes through Tessellate with
        /// its own chord and angle tolerances.
        /// </summary>
        internal static bool UseDisplayMesh = true;

        /// <summary>
        /// Only opens the Render Export page for the running application; nothing is exported here.
        /// </summary>
        public static void Run(SolidWorks.Interop.sldworks.SldWorks app)
        {
            RenderPage.Open(app);
        }

        /// <summary>
        /// Asks for the target file, runs the export under a progress window and reports the time
        /// and summary to the user. Returns the written path, or null when the dialog is cancelled,
        /// Esc stops the export or anything throws. A non-null `ready` is written as is; otherwise
        /// Prepare runs inside the progress window over `only` (the picked bodies, or all when null
        /// or empty).
        /// </summary>
        internal static string ExportWithDialog(SolidWorks.Interop.sldworks.SldWorks app, PartDoc part,
            RenderExportSettings s, List<Body2> only, RenderData ready)
        {
            ModelDoc2 m = (ModelDoc2)part;
            string path;
            try
            {
                // The settings are saved before the dialog, so the chosen options are kept even
                // when the user cancels the file dialog.
                s.Save();
                string doc = m.GetTitle();
                // A part that was never saved has no path name, so the dialog then opens on the
                // Desktop.
                string folder = string.IsNullOrEmpty(m.GetPathName())
                    ? Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
                    : Path.GetDirectoryName(m.GetPathName());
                // FilterIndex is 1-based: 1 = FBX, 2 = glTF
                int filter = s.FileType == RenderFileType.Gltf ? 2 : 1;

                // The file type stored in the settings preselects the filter and the extension of
                // the suggested name, e.g. "Bracket.SLDPRT" with glTF set suggests "Bracket.glb".
                using (SaveFileDialog dlg = new SaveFileDialog
                {
                    Filter = "FBX (Cinema 4D, Blender, 3ds Max)|*.fbx|glTF binary (Blender, Cinema 4D, three.js, Unreal)|*.glb",
                    FilterIndex = filter,
                    FileName = Path.GetFileNameWithoutExtension(doc) + (filter == 2 ? ".glb" : ".fbx"),
                    InitialDirectory = folder,
                    AddExtension = true
                })
                {
                    // Cancelling here returns before anything is prepared or written.
                    if (dlg.ShowDialog() != DialogResult.OK)
                        return null;
                    path = dlg.FileName;
                    // The filter the user left selected becomes the stored file type and is saved,
                    // so the next dialog opens on it; Write still chooses its writer from the
                    // path's extension, not from this setting.
                    s.FileType = dlg.FilterIndex == 2 ? RenderFileType.Gltf : RenderFileType.Fbx;
                    s.Save();
                }

                Stopwatch sw = Stopwatch.StartNew();
                // Prepare (only when no prepared data was passed) and Write run inside the
                // progress window; p.Report feeds its stages and p.Token lets Esc cancel Prepare.
                // The file name without extension becomes the name of a merged body, and the
                // returned summary is Write's.
                string summary = SwProgress.Run(app, "Render Export",
                    p => Write(ready ?? Prepare(app, part, s, only,
                        Path.GetFileNameWithoutExtension(path), p.Report, p.Token), s, path, p.Report),
                    true);
                if (s.ShowFile)
                {
                    // Explorer's /select switch opens the folder with the new file highlighted; a
                    // failure here is only logged, because the file is already written.
                    try { Process.Start("explorer.exe", string.Format("/select,\"{0}\"", path)); }
                    catch (Exception ex) { Log.Warn("Render Export", "the folder could not be opened", ex); }
                }
                app.SendMsgToUser2(string.Format("Render Export: {0} written in {1:0.0} s.\n{2}",
                    Path.GetFileName(path), sw.Elapsed.TotalSeconds, summary), 2, 2);
                return path;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is only checked inside Prepare, before Write starts, so a cancelled
                // export never leaves a partly written file from this call.
                app.SendMsgToUser2("Render Export cancelled (Esc): no file was written.", 2, 2);
            }
            catch (Exception ex)
            {
                // Every other failure, including a part with no bodies, is logged and its message
                // shown to the user, and the method returns null.
                Log.Error("Render Export", "export", ex);
                app.SendMsgToUser2("Render Export: " + ex.Message, 1, 2);
            }
            return null;
        }

        /// <summary>
        /// The whole export, dialog-free and reusable. `report` reports progress per stage and
        /// inside the long loops; `ct` can stop it between faces and between bodies.
        /// </summary>
        public static string Export(SolidWorks.Interop.sldworks.SldWorks app, PartDoc part,
            RenderExportSettings s, string path, Action<string, int, int> report = null,
            System.Threading.CancellationToken ct = default)
        {
            // The same pipeline as ExportWithDialog without any UI: always every listed body (no
            // picked subset), with the target file's name used as the merged body's name.
            return Write(Prepare(app, part, s, null, Path.GetFileNameWithoutExtension(path),
                report, ct), s, path, report);
        }

        /// <summary>
        /// Reads everything the part is, as the writers' settings say: the bodies with their
        /// appearances, the UVs and their repairs. Dialog-free.
        /// </summary>
        public static RenderData Prepare(SolidWorks.Interop.sldworks.SldWorks app, PartDoc part,
            RenderExportSettings s, List<Body2> only = null, string mergedName = null,
            Action<string, int, int> report = null,
            System.Threading.CancellationToken ct = default)
        {
            ModelDoc2 model = (ModelDoc2)part;
            // The settings' MeshKey travels with the data; the Notes list collects every warning
            // shown with the summary.
            RenderData data = new RenderData { Key = s.MeshKey };
            Stopwatch stage = Stopwatch.StartNew();
            // the picked bodies, or every visible one
            List<Body2> bodies = (only != null && only.Count > 0
                ? only
                : ((object[])part.GetBodies2((int)swBodyType_e.swAllBodies, !s.IncludeHidden) ?? new object[0]).Cast<Body2>())
                .Where(b => b.GetType() == (int)swBodyType_e.swSolidBody ||
                            b.GetType() == (int)swBodyType_e.swSheetBody).ToList();
            // Only solid and sheet bodies are kept. Without a pick, GetBodies2 lists every body,
            // leaving out hidden ones unless IncludeHidden is set, and a null result counts as
            // empty. An empty list throws, so nothing further runs.
            if (bodies.Count == 0)
                throw new InvalidOperationException("The part has no (visible) bodies.");

            // MaterialIndex fills both: keys maps a look's text key to its index in materials, so
            // two appearances with an identical look share one material.
            List<RenderMaterialDef> materials = new List<RenderMaterialDef>();
            Dictionary<string, int> keys = new Dictionary<string, int>();
            if (RenderUnwrap.Trace != null)
                RenderUnwrap.Trace(string.Format("bodies listed: {0:0.0} s", stage.Elapsed.TotalSeconds));
            if (report != null)
                report("Reading appearances", 0, 0);
            // Both lists are static and collect per export, so they are emptied before the
            // appearances are read again.
            MissingImages.Clear();
            LastImageSizes.Clear();
            try
            {
                // The data folder is taken inside the executable path when that exists, otherwise
                // beside it in the parent directory; any failure leaves SwData null, and bump
                // images given relative to it are then left out.
                string exe = app.GetExecutablePath();
                SwData = Directory.Exists(Path.Combine(exe, "data"))
                    ? Path.Combine(exe, "data")
                    : Path.Combine(Path.GetDirectoryName(exe) ?? "", "data");
            }
            catch (Exception) { SwData = null; }
            List<RenderBody> render = new List<RenderBody>();
            HashSet<string> usedNames = new HashSet<string>();
            int fallback = 0;
            // The current quality is kept so the finally below can restore it even when meshing
            // throws or is cancelled.
            int oldQuality = model.GetTessellationQuality();
            // the display mesh at the settings' image quality; the old quality comes back afterwards
            if (UseDisplayMesh)
            {
                Stopwatch tq = Stopwatch.StartNew();
                // The quality is set and the view redrawn before any GetTessTriangles call, so
                // every mesh read below is at the settings' quality and not at whatever the view
                // last drew.
                model.SetTessellationQuality(s.TessellationQuality);
                model.GraphicsRedraw2();     // the solids' assembled mesh is the display mesh
                if (RenderUnwrap.Trace != null)
                    RenderUnwrap.Trace(string.Format("image quality {0} -> {1} and redraw: {2:0.0} s",
                        oldQuality, s.TessellationQuality, tq.Elapsed.TotalSeconds));
            }
            // Whatever happens inside, the finally restores the document's own image quality.
            try
            {
                // the part's own mesh in one call first; the faces one by one when it does not
                // fit the document's bodies
                List<RenderBody> part1 = null;
                if (UseDisplayMesh)
                {
                    if (report != null)
                        report("Reading the mesh", 0, 0);
                    try
                    {
                        // PartMesh adds its own entries to materials and keys. It returns null
                        // with its reason in WhyNotPartMesh, or throws a COMException whose
                        // message becomes that reason; either way the face-by-face path takes
                        // over.
                        part1 = RenderExport.PartMesh(app, model, part, bodies,
                            only != null && only.Count > 0, materials, keys);
                    }
                    catch (COMException ex)
                    {
                        RenderExport.WhyNotPartMesh = ex.Message;
                        part1 = null;
                    }
                    if (RenderUnwrap.Trace != null)
                        RenderUnwrap.Trace(part1 != null
                            ? string.Format("the part's mesh in one call: {0:0.0} s ({1} triangles)",
                                stage.Elapsed.TotalSeconds,
                                part1.Sum(r => r.TriangleCount))
                            : "the part's mesh in one call not used (" + RenderExport.WhyNotPartMesh
                                + "): the faces one by one");
                }
                // The one-call mesh already carries names, sheet flags, face ids and materials, so
                // it is used as it is.
                if (part1 != null)
                    render = part1;
                else
                {
                    // The note only appears when the faster path was tried and refused; with
                    // UseDisplayMesh off the face path is the normal one.
                    if (UseDisplayMesh)
                        data.Notes.Add("The mesh was read face by face, which is slower ("
                            + RenderExport.WhyNotPartMesh + ")");
                    // The face path starts materials, keys and missing images afresh, because
                    // PartMesh may have added entries before giving up; otherwise the list would
                    // hold materials no triangle uses, and images could be reported twice.
                    materials.Clear();
                    keys.Clear();
                    MissingImages.Clear();
                    // Keys are (index in bodies, index in that body's GetFaces list); faceLists,
                    // DisplayMesh's face index and Tessellate all use that same order, so the
                    // lookups line up.
                    Dictionary<(int, int), int> faceMaterial = Appearances(app, model, bodies, materials, keys);
                    if (RenderUnwrap.Trace != null)
                        RenderUnwrap.Trace(string.Format("appearances: {0:0.0} s ({1} materials)",
                            stage.Elapsed.TotalSeconds, materials.Count));
                    List<List<Face2>> faceLists = bodies.Select(b =>
                        ((object[])b.GetFaces() ?? new object[0]).Cast<Face2>().ToList()).ToList();
                    // Progress counts faces over all bodies. `first` is the number done before
                    // this body, so with three bodies of ten faces each, the fifth face of the
                    // second body reports 14 of 30 (first 10 plus f 4).
                    int faceTotal = faceLists.Sum(f => f.Count);
                    int facesDone = 0;
                    for (int bi = 0; bi < bodies.Count; bi++)
                    {
                        Body2 body = bodies[bi];
                        // The lambda below captures this per-iteration copy of the body index.
                        int index = bi;
                        List<Face2> faces = faceLists[bi];
                        // Cancellation is checked before every body and, through the face
                        // callback, before every face of DisplayMesh.
                        ct.ThrowIfCancellationRequested();
                        int first = facesDone;
                        // DisplayMesh reads the faces' own mesh and shares vertices by position
                        // and normal; Tessellate builds the body's mesh with its own tolerances
                        // and counts each body that fell back to DisplayMesh in `fallback`.
                        RenderBody rb = UseDisplayMesh
                            ? DisplayMesh(faces,
                                f => faceMaterial.TryGetValue((index, f), out int m) ? m : 0,
                                f =>
                                {
                                    ct.ThrowIfCancellationRequested();
                                    if (report != null)
                                        report("Meshing faces", first + f, faceTotal);
                                })
                            : Tessellate(body, bi, s.Quality, faceMaterial, ref fallback);
                        facesDone += faces.Count;
                        if (report != null)
                            report("Meshing faces", facesDone, faceTotal);
                        // The sheet flag and the body's name are set the same way for every body
                        // on this path; PartMesh sets its own.
                        rb.Sheet = body.GetType() == (int)swBodyType_e.swSheetBody;
                        rb.Name = body.Name;
                        render.Add(rb);
                    }
                }
                // every body has a name of its own: imported solids often share one
                foreach (RenderBody rb in render)
                {
                    // Names are made unique in list order: an empty name becomes "Body", and a
                    // name already taken gets a number from 2 upward, so three bodies named "Boss"
                    // become "Boss", "Boss 2" and "Boss 3".
                    string baseName = string.IsNullOrEmpty(rb.Name) ? "Body" : rb.Name;
                    string name = baseName;
                    for (int n = 2; !usedNames.Add(name); n++)
                        name = string.Format("{0} {1}", baseName, n);
                    rb.Name = name;
                    // Connect runs on every body after naming and before any merge, UV unfolding
                    // or smoothing, which all work on the connected bodies.
                    RenderRefine.Connect(rb);     // the boundaries, for the round shapes
                }
            }
            finally
            {
                if (UseDisplayMesh)
                {
                    // The old quality and a redraw come back here, after both mesh paths, whether
                    // they succeeded or threw.
                    model.SetTessellationQuality(oldQuality);
                    model.GraphicsRedraw2();      // the display mesh is not kept expensive for long
                }
            }
            // Distinct, because several appearances can name the same missing image.
            foreach (string m in MissingImages.Distinct())
                data.Notes.Add("⚠ An appearance's image was not found and is left out: " + m);
            // OneMaterial replaces the list with a single "Default" and sets every triangle's
            // index to 0, so the materials read above are dropped along with their images.
            if (s.OneMaterial)
            {
                // one material for every triangle
                materials = new List<RenderMaterialDef> { new RenderMaterialDef { Name = "Default" } };
                foreach (RenderBody rb in render)
                    for (int t = 0; t < rb.TriMaterial.Count; t++)
                        rb.TriMaterial[t] = 0;
            }
            // Merging happens only with more than one body; the merged body takes the file's name,
            // or "Part" when none was given.
            if (s.MergeBodies && render.Count > 1)
                render = new List<RenderBody> { RenderBody.Merge(render,
                    string.IsNullOrEmpty(mergedName) ? "Part" : mergedName) };
            if (RenderUnwrap.Trace != null)
                RenderUnwrap.Trace(string.Format("appearances + meshing: {0:0.0} s ({1} triangles)",
                    stage.Elapsed.TotalSeconds,
                    render.Sum(r => r.TriangleCount)));
            // MeshSeconds covers everything since the start of Prepare: listing the bodies, the
            // appearances and the meshing.
            data.MeshSeconds = stage.Elapsed.TotalSeconds;
            stage.Restart();
            // the map size for the tiled appearance images
            bool hasTiles = s.UnwrapUvs && materials.Any(m => m.Tiled);
            double mapSize = Math.Max(0.001, s.TileSize);
            // Padding is a percentage turned into a share, with negatives clamped to 0 (2 gives
            // 0.02). The map size is passed only for true-size UVs or tiled images, else 0.0. The
            // returned text is kept as the UV description and is searched below for "projected
            // flat".
            data.Uv = s.UnwrapUvs
                ? RenderUnwrap.Run(render, materials.Count, s.SplitAngle,
                    Math.Max(0.0, s.Padding) / 100.0, report, ct,
                    s.TrueSizeUvs || hasTiles ? mapSize : 0.0, (int)s.Grain)
                : "no UVs";
            data.UvSeconds = stage.Elapsed.TotalSeconds;
            stage.Restart();
            // A cancel between stages stops here, before the smoothing starts.
            ct.ThrowIfCancellationRequested();
            // A CurveStep of zero or less skips the smoothing entirely, and SmoothSeconds then
            // stays near zero.
            if (s.CurveStep > 0)
            {
                if (report != null)
                    report("Smoothing round shapes", 0, 0);
                // the tolerance is a share of the part's own size: done in millimetres, a tiny
                // part would swallow its whole roundness, a big one would be left unsmoothed
                double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
                double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
                foreach (RenderBody b in render)
                    foreach (Vec3 v in b.Points)
                    {
                        minX = Math.Min(minX, v.X); minY = Math.Min(minY, v.Y); minZ = Math.Min(minZ, v.Z);
                        maxX = Math.Max(maxX, v.X); maxY = Math.Max(maxY, v.Y); maxZ = Math.Max(maxZ, v.Z);
                    }
                // The diagonal of the box around every body's points, in millimetres because the
                // points were scaled by 1000. The tolerance is this diagonal times CurveTolerance,
                // e.g. a 200 mm diagonal with 0.001 gives 0.2 mm.
                double diag = Math.Sqrt((maxX - minX) * (maxX - minX) + (maxY - minY) * (maxY - minY)
                                        + (maxZ - minZ) * (maxZ - minZ));
                // One triangle budget for all bodies. Each body may grow to the larger of its own
                // count and what is left, so a body is never refused its existing triangles; its
                // count after smoothing is then taken off the budget, e.g. 4,000,000 less a body
                // ending at 1,500,000 leaves 2,500,000 for the next.
                const int capTotal = 4000000;
                int budget = capTotal;
                foreach (RenderBody b in render)
                {
                    data.Added += RenderRefine.Run(b, s.CurveStep, diag * s.CurveTolerance, Math.Max(b.TriangleCount, budget),
                        ct.ThrowIfCancellationRequested);
                    // Capped is read from RenderRefine after each body, and the OR keeps it set
                    // once any body reached its cap.
                    data.Capped |= RenderRefine.Capped;
                    budget = Math.Max(0, budget - b.TriangleCount);
                }
            }
            data.SmoothSeconds = stage.Elapsed.TotalSeconds;
            // With tiled images, ImageUvs lays those materials' UVs so the image repeats at its
            // SOLIDWORKS size in millimetres; the note lists each tiled material's size and
            // appears only when at least one triangle was changed.
            if (hasTiles)
            {
                // the textured faces repeat at the size the image has in SOLIDWORKS
                if (RenderLook.ImageUvs(render, materials, mapSize) > 0)
                    data.Notes.Add("Appearance images repeat at their size in SOLIDWORKS ("
                        + string.Join(", ", materials.Where(m => m.Tiled)
                            .Select(m => string.Format("{0} {1:0.#} x {2:0.#} mm", m.Name,
                                m.TexWidthMm, m.TexHeightMm)))
                        + ")");
                // Without true-size UVs, the second UV set only served the tiling above and is
                // removed, so the file carries a single set.
                if (!s.TrueSizeUvs)
                    foreach (RenderBody b in render)      // the second UV set goes
                        b.CornerUV2 = null;
            }
            ct.ThrowIfCancellationRequested();
            data.Bodies = render;
            data.Materials = materials;
            data.Fallback = fallback;
            if (data.Capped)
                data.Notes.Add("⚠ Round shapes: stopped at 4 million triangles — a coarser quality keeps the outlines even");
            // With unwrapping off the text is "no UVs", so this warning only comes from a real
            // unwrap.
            if (data.Uv.Contains("projected flat"))
                data.Notes.Add("⚠ Some faces could not be unfolded and are projected flat in the map (stretched there)");
            // Images still travel with their materials when UVs are off, so the user is warned
            // that they cannot be placed.
            if (!s.UnwrapUvs && materials.Any(m => !string.IsNullOrEmpty(m.Texture)))
                data.Notes.Add("⚠ An appearance has an image, but Unwrap UVs is off: the file has no UVs for it");
            return data;
        }

        /// <summary>
        /// Writes the prepared bodies: as glTF for a .glb path, as FBX otherwise.
        /// Returns the same summary <see cref="RenderExport.Export"/> does.
        /// </summary>
        public static string Write(RenderData data, RenderExportSettings s, string path,
            Action<string, int, int> report = null)
        {
            // Write reads only the prepared data and the settings, so one Prepare can be written
            // more than once; CopyTextures, however, rewrites the materials' image paths in place.
            List<RenderBody> render = data.Bodies;
            List<RenderMaterialDef> materials = data.Materials;
            // The writer is chosen from the extension, case-insensitively, so "PART.GLB" is
            // written as glTF too.
            bool gltf = string.Equals(Path.GetExtension(path), ".glb", StringComparison.OrdinalIgnoreCase);
            if (report != null)
                report(gltf ? "Writing the glTF" : "Writing the FBX", 0, 0);
            // The glTF branch never copies textures.
            if (gltf)
                GltfWriter.Write(path, render, materials, s.UnwrapUvs);
            else
            {
                // The copy must come before FbxWriter, because it replaces the materials' image
                // paths with the copies, and the FBX then points at those.
                if (s.CopyTextures)
                    CopyTextures(path, render, materials);
                // The UV flag, the millimetres per unit and the file's folder (as BaseDir) go to
                // the FBX writer.
                FbxWriter.Write(path, render, materials, new FbxOptions
                {
                    Uvs = s.UnwrapUvs, MmPerUnit = s.MmPerUnit,
                    BaseDir = Path.GetDirectoryName(path)
                });
            }
            return data.Summary();
        }

        /// <summary>
        /// The images and normal maps the bodies use are copied to a textures folder beside the
        /// file, and the file written afterwards points there.
        /// </summary>
        private static void CopyTextures(string path, List<RenderBody> render, List<RenderMaterialDef> materials)
        {
            // The images go into a "textures" folder beside the written file, created on the first
            // copy; materials that no triangle uses are skipped.
            string dir = Path.Combine(Path.GetDirectoryName(path), "textures");
            for (int m = 0; m < materials.Count; m++)
            {
                if (!render.Any(b => b.TriMaterial.Contains(m)))
                    continue;
                // A normal map is copied over any file of the same name already in the folder, and
                // the material then points at the copy; on failure it keeps its original path and
                // only a warning is logged.
                string src = materials[m].NormalMap;
                if (!string.IsNullOrEmpty(src) && File.Exists(src))
                {
                    try
                    {
                        Directory.CreateDirectory(dir);
                        string n = Path.Combine(dir, Path.GetFileName(src));
                        File.Copy(src, n, true);
                        materials[m].NormalMap = n;
                    }
                    catch (Exception ex)
                    {
                        Log.Warn("Render Export", "a normal map could not be copied: " + src, ex);
                    }
                }
                // A texture that is missing or not set is left alone, and so is the rest of this
                // material.
                string f = materials[m].Texture;
                if (string.IsNullOrEmpty(f) || !File.Exists(f))
                    continue;
                try
                {
                    Directory.CreateDirectory(dir);
                    string n = Path.Combine(dir, Path.GetFileName(f));
                    // When the image already lies in the target folder, source and target are the
                    // same file and copying it onto itself would throw, so only the path is set.
                    if (!string.Equals(Path.GetFullPath(n), Path.GetFullPath(f), StringComparison.OrdinalIgnoreCase))
                        File.Copy(f, n, true);
                    materials[m].Texture = n;
                }
                catch (Exception ex)
                {
                    Log.Warn("Render Export", "a texture could not be copied: " + f, ex);
                }
            }
        }

        /// <summary>
        /// The part mesh read once: every facet with its body through the boxes of the mesh's
        /// connected pieces, its colour through the appearances' entities, its face through the
        /// shared edges whose normals agree. Null when the result does not match the document's
        /// own bodies and colours, and the faces one by one then take over.
        /// </summary>
        private static List<RenderBody> PartMesh(SolidWorks.Interop.sldworks.SldWorks app, ModelDoc2 model, PartDoc part,
            List<Body2> bodies, bool picked, List<RenderMaterialDef> materials, Dictionary<string, int> keys)
        {
            // Every refusal goes through No, so the reason lands in WhyNotPartMesh, which Prepare
            // puts in the notes.
            List<RenderBody> No(string why) { WhyNotPartMesh = why; return null; }
            WhyNotPartMesh = null;
            // The part's mesh comes as nine floats per triangle (three corners of x, y, z) and one
            // normal per corner; the two arrays must have the same length, and at least one
            // triangle is needed.
            float[] tri = part.GetTessTriangles(true) as float[];
            float[] nrm = part.GetTessNorms() as float[];
            if (tri == null || tri.Length < 9 || nrm == null || nrm.Length != tri.Length)
                return No("the part gave no mesh");
            int nt = tri.Length / 9;
            // the corners with the same position are one vertex; the union-find joins the
            // triangles that share vertices into connected pieces
            Dictionary<(long, long, long), int> keyOf = new Dictionary<(long, long, long), int>();
            int[] corner = new int[nt * 3];
            for (int i = 0; i < nt * 3; i++)
            {
                // Corner positions are rounded to 1e-7 units per axis, so corners at the same
                // position get one id, in order of first appearance; e.g. 0.0123456 becomes
                // 123456.
                var k = ((long)Math.Round(tri[3 * i] * 1e7), (long)Math.Round(tri[3 * i + 1] * 1e7),
                         (long)Math.Round(tri[3 * i + 2] * 1e7));
                if (!keyOf.TryGetValue(k, out int id))
                    keyOf[k] = id = keyOf.Count;
                corner[i] = id;
            }
            // Union-find with path halving. Each triangle hangs the roots of its second and third
            // corners under its first corner's root, so triangles that share a vertex end in one
            // connected piece.
            int[] parent = Enumerable.Range(0, keyOf.Count).ToArray();
            int Find(int x) { while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; } return x; }
            for (int t = 0; t < nt; t++)
            {
                int r = Find(corner[3 * t]);
                parent[Find(corner[3 * t + 1])] = r;
                parent[Find(corner[3 * t + 2])] = r;
            }
            // one group per piece; box of x y z min, x y z max
            Dictionary<int, int> rootOf = new Dictionary<int, int>();
            int[] groupOf = new int[nt];
            List<double[]> boxes = new List<double[]>();
            // Groups are numbered in the order their first triangle appears; each box is grown by
            // the corners of every triangle in the group.
            for (int t = 0; t < nt; t++)
            {
                int root = Find(corner[3 * t]);
                if (!rootOf.TryGetValue(root, out int g))
                {
                    rootOf[root] = g = boxes.Count;
                    boxes.Add(new[] { double.MaxValue, double.MaxValue, double.MaxValue,
                                      double.MinValue, double.MinValue, double.MinValue });
                }
                groupOf[t] = g;
                double[] b = boxes[g];
                for (int k = 9 * t; k < 9 * t + 9; k += 3)
                    for (int i = 0; i < 3; i++)
                    {
                        b[i] = Math.Min(b[i], tri[k + i]);
                        b[3 + i] = Math.Max(b[3 + i], tri[k + i]);
                    }
            }
            // which group's box is each body's box — exactly one group per body
            int[] bodyOfGroup = Enumerable.Repeat(-1, boxes.Count).ToArray();
            for (int b = 0; b < bodies.Count; b++)
            {
                double[] box = bodies[b].GetBodyBox() as double[];
                if (box == null || box.Length < 6)
                    return No("a body without a box");
                double size = Math.Sqrt(Math.Pow(box[3] - box[0], 2) + Math.Pow(box[4] - box[1], 2)
                    + Math.Pow(box[5] - box[2], 2));
                double tol = Math.Max(0.0001, 0.02 * size);
                int hit = -1, n = 0;
                for (int g = 0; g < boxes.Count; g++)
                {
                    double diff = 0.0;
                    for (int i = 0; i < 6; i++)
                        diff = Math.Max(diff, Math.Abs(boxes[g][i] - box[i]));
                    if (diff <= tol) { n++; hit = g; }
                }
                if (n != 1)
                    return No(n == 0
                        ? "no piece of the mesh has the box of body " + bodies[b].Name
                        : string.Format("{0} pieces of the mesh have the box of body {1}", n, bodies[b].Name));
                if (bodyOfGroup[hit] >= 0)
                    return No("two bodies with the same box");
                bodyOfGroup[hit] = b;
            }
            // When every body is exported, every piece must belong to a body. With a pick, pieces
            // of other bodies stay without a body and their triangles are simply not collected
            // below.
            if (!picked && bodyOfGroup.Any(x => x < 0))
                return No(string.Format("{0} pieces of mesh for {1} bodies", boxes.Count, bodies.Count));
            // the colours: the part's own first, then every appearance's entities
            System.Func<object, object, bool> Same = (x, z) => app.IsSame(x, z) == (int)swObjectEquality_e.swObjectSame;
            // The part's own colour is the first three property values, or 0.8 for each channel
            // when fewer than three come back; PartLook reads the rest of the look from the same
            // array.
            double[] v = model.MaterialPropertyValues as double[];
            int defaultMaterial = MaterialIndex(materials, keys, "Default",
                v != null && v.Length >= 3 ? v[0] : 0.8, v != null && v.Length >= 3 ? v[1] : 0.8,
                v != null && v.Length >= 3 ? v[2] : 0.8, null, PartLook(v));
            // Every triangle starts with the part's own material; the appearances below overwrite
            // it.
            int[] triMaterial = Enumerable.Repeat(defaultMaterial, nt).ToArray();
            // a facet belongs to the face whose own facet has the same midpoint, to 1e-6 and
            // the neighbouring steps
            Dictionary<(long, long, long), List<int>> byMiddle = null;        // the midpoints, built on first use
            (long, long, long) Middle(float[] f, int o) =>
                ((long)Math.Round((f[o] + f[o + 3] + f[o + 6]) / 3.0 * 1e6),
                 (long)Math.Round((f[o + 1] + f[o + 4] + f[o + 7]) / 3.0 * 1e6),
                 (long)Math.Round((f[o + 2] + f[o + 5] + f[o + 8]) / 3.0 * 1e6));
            // facesAsked counts the faces whose triangles were fetched, for the trace only.
            int facesAsked = 0;
            // Paints every part facet whose midpoint matches one of the face's own facets.
            // Midpoints are rounded to 1e-6, and all 27 neighbouring keys are tried, because two
            // nearly equal midpoints can round to adjacent steps (0.00000049 and 0.00000051 give 0
            // and 1).
            bool Paint(Face2 face, int idx)
            {
                // The midpoint index is built on the first Paint only, so parts without face or
                // feature appearances never build it.
                if (byMiddle == null)
                {
                    byMiddle = new Dictionary<(long, long, long), List<int>>();
                    for (int t = 0; t < nt; t++)
                    {
                        var k = Middle(tri, 9 * t);
                        if (!byMiddle.TryGetValue(k, out List<int> l))
                            byMiddle[k] = l = new List<int>();
                        l.Add(t);
                    }
                }
                facesAsked++;
                float[] f = face.GetTessTriangles(true) as float[];
                // A face without any triangles of its own counts as found and paints nothing.
                if (f == null || f.Length < 9)
                    return true;
                int hits = 0, total = f.Length / 9;
                for (int k = 0; k + 8 < f.Length; k += 9)
                {
                    var key = Middle(f, k);
                    bool hit = false;
                    for (long di = -1; di <= 1 && !hit; di++)
                        for (long dj = -1; dj <= 1 && !hit; dj++)
                            for (long dk = -1; dk <= 1 && !hit; dk++)
                                if (byMiddle.TryGetValue((key.Item1 + di, key.Item2 + dj, key.Item3 + dk),
                                    out List<int> hitFacets))
                                {
                                    foreach (int h in hitFacets)
                                        triMaterial[h] = idx;
                                    hit = true;
                                }
                    if (hit)
                        hits++;
                }
                // The face counts as found when at least nine in ten of its facets hit: 20 facets
                // need 18 hits (180 >= 180), and 17 would refuse the whole mesh.
                return hits * 10 >= total * 9;            // nine in ten of the face's facets found
            }
            // every appearance's entities, ordered by kind so the faces come last and win;
            // one pass over the document's entities, not one pass per appearance
            object[] rmArr = model.Extension.GetRenderMaterials2(
                (int)swDisplayStateOpts_e.swThisDisplayState, null) as object[];
            // A null from GetRenderMaterials2 counts as no appearances, leaving every triangle on
            // the part's colour.
            List<RenderMaterial> rms = rmArr != null ? rmArr.Cast<RenderMaterial>().ToList() : null;
            if (rms == null) rms = new List<RenderMaterial>();
            byMiddle = null;
            facesAsked = 0;
            // Kinds: 0 for anything else (the whole part), 1 for a body, 2 for a feature, 3 for a
            // face. OrderBy is stable, so within a kind the appearances keep their listed order
            // and later ones overwrite earlier ones.
            var entitys = new List<(int Kind, RenderMaterial Rm, object Ent)>();
            foreach (var rm in rms)
            {
                object[] ents = rm.GetEntities() as object[] ?? new object[0];
                foreach (object ent in ents)
                    entitys.Add((ent is Face2 ? 3 : ent is Feature ? 2 : ent is Body2 ? 1 : 0, rm, ent));
            }
            foreach (var e in entitys.OrderBy(x => x.Kind))
            {
                // FromRenderMaterial runs once per entity, but MaterialIndex returns the existing
                // index for an identical look, so repeats add no materials.
                int ri = FromRenderMaterial(e.Rm, materials, keys);
                if (e.Ent is Face2 face)
                {
                    // One face the mesh cannot place refuses the whole part mesh, since its
                    // triangles would otherwise keep a wrong colour.
                    if (!Paint(face, ri))
                        return No("an appearance's face was not found in the part's mesh");
                }
                else if (e.Ent is Feature feature)
                {
                    // a feature that holds every face of the only body colours the whole mesh
                    if (bodies.Count == 1 && !picked && feature.GetFaceCount() == bodies[0].GetFaceCount())
                    {
                        for (int t = 0; t < nt; t++)
                            triMaterial[t] = ri;
                    }
                    else
                    {
                        foreach (Face2 featureFace in (feature.GetFaces() as object[] ?? new object[0]).Cast<Face2>())
                            if (!Paint(featureFace, ri))
                                return No("a face of an appearance's feature was not found in the part's mesh");
                    }
                }
                else if (e.Ent is Body2 body)
                {
                    // A body appearance paints the triangles of the piece matched to that body;
                    // bodies outside the exported list match nothing and are skipped.
                    for (int bi = 0; bi < bodies.Count; bi++)
                        if (Same(bodies[bi], body))
                        {
                            int g = Array.IndexOf(bodyOfGroup, bi);
                            for (int t = 0; t < nt; t++)
                                if (groupOf[t] == g)
                                    triMaterial[t] = ri;
                        }
                }
                else                                      // the whole part: every body
                    for (int t = 0; t < nt; t++)
                        triMaterial[t] = ri;
            }
            // Two corner normals agree when their dot product exceeds 0.99939, the cosine of about
            // 2 degrees, so a crease sharper than that separates faces.
            bool Agree(int c1, int c2) => nrm[3 * c1] * nrm[3 * c2] + nrm[3 * c1 + 1] * nrm[3 * c2 + 1]
                + nrm[3 * c1 + 2] * nrm[3 * c2 + 2] > 0.99939;     // 2 degrees
            if (facesAsked > 0 && RenderUnwrap.Trace != null)
                RenderUnwrap.Trace(string.Format("  {0} face(s) with an appearance of their own asked for their triangles",
                    facesAsked));
            // the faces: the mesh's shared edges with the same material on both sides and the
            // normals agreeing across them
            int[] faceOf = Enumerable.Range(0, nt).ToArray();
            // An edge's key puts the lower corner id in the high 32 bits, e.g. ids 5 and 9 give (5
            // << 32) | 9. ea and eb are the triangle's corners at the lower and the higher id, so
            // the normals compared across the edge belong to the same position on both sides. Only
            // the first two triangles on an edge are compared; Taken keeps any further ones out.
            var pending = new Dictionary<long, (int T, int A, int B, bool Taken)>(SurfaceLattice.Keys);
            for (int t = 0; t < nt; t++)
                for (int k = 0; k < 3; k++)
                {
                    int a0 = 3 * t + k, b0 = 3 * t + (k + 1) % 3;
                    int ca = corner[a0], cb = corner[b0];
                    // An edge whose two corners share a position has no length and joins nothing.
                    if (ca == cb)
                        continue;
                    long key = ca < cb ? ((long)ca << 32) | (uint)cb : ((long)cb << 32) | (uint)ca;
                    int ea = ca < cb ? a0 : b0, eb = ca < cb ? b0 : a0;
                    if (!pending.TryGetValue(key, out var p))
                        pending[key] = (t, ea, eb, false);
                    else if (!p.Taken)
                    {
                        pending[key] = (p.T, p.A, p.B, true);
                        // Two triangles join one face only when their materials are equal and both
                        // corner pairs agree, so a colour change or a sharp edge always stays a
                        // face boundary.
                        if (triMaterial[t] == triMaterial[p.T] && Agree(ea, p.A) && Agree(eb, p.B))
                            faceOf[Face(t)] = Face(p.T);
                    }
                }
            // the bodies, triangles in the mesh's own order; the vertices come as the
            // triangles use them
            List<RenderBody> render = new List<RenderBody>();
            // Bodies come out in the order of `bodies`. Every triangle adds three vertices of its
            // own, so each corner keeps its own normal, and positions are scaled by 1000 into
            // millimetres.
            for (int bi = 0; bi < bodies.Count; bi++)
            {
                int g = Array.IndexOf(bodyOfGroup, bi);
                RenderBody rb = new RenderBody
                {
                    Name = bodies[bi].Name,
                    Sheet = bodies[bi].GetType() == (int)swBodyType_e.swSheetBody
                };
                for (int t = 0; t < nt; t++)
                {
                    if (groupOf[t] != g)
                        continue;
                    for (int k = 9 * t; k < 9 * t + 9; k += 3)
                    {
                        rb.Tris.Add(rb.Points.Count);
                        rb.Points.Add(new Vec3(tri[k], tri[k + 1], tri[k + 2]) * 1000.0);
                        rb.Normals.Add(new Vec3(nrm[k], nrm[k + 1], nrm[k + 2]).Normalized());
                    }
                    // The face id is the root of its triangle in faceOf, i.e. the number of one
                    // triangle of that face, not a SOLIDWORKS face index.
                    rb.TriFace.Add(Face(t));
                    rb.TriMaterial.Add(triMaterial[t]);
                }
                // A body without triangles refuses the whole part mesh, so no empty body is ever
                // written.
                if (rb.Tris.Count == 0)
                    return No("body " + bodies[bi].Name + " has no triangles");
                render.Add(rb);
            }
            return render;
            // Find in faceOf with path halving; being a local function, it is usable by the joins
            // above even though it is declared after the return.
            int Face(int x)
            {
                while (faceOf[x] != x) { faceOf[x] = faceOf[faceOf[x]]; x = faceOf[x]; }
                return x;
            }
        }

        /// <summary>
        /// The appearance of every face of the bodies: the part's own colour, then the
        /// appearances' entities listed by kind, faces last so they override the rest — a face
        /// with two appearances keeps the one listed later.
        /// </summary>
        private static Dictionary<(int Body, int Face), int> Appearances(SolidWorks.Interop.sldworks.SldWorks app,
            ModelDoc2 model, List<Body2> bodies, List<RenderMaterialDef> materials, Dictionary<string, int> keys)
        {
            // The faces are listed once per body, in GetFaces order, and the returned keys are
            // (body index, face index) in those lists.
            Stopwatch sw = Stopwatch.StartNew();
            List<List<Face2>> faces = bodies.Select(b =>
                ((object[])b.GetFaces() ?? new object[0]).Cast<Face2>().ToList()).ToList();
            if (RenderUnwrap.Trace != null)
                RenderUnwrap.Trace(string.Format("  the bodies' faces listed: {0:0.0} s", sw.Elapsed.TotalSeconds));
            sw.Restart();
            // Equality of SOLIDWORKS objects goes through IsSame, not reference comparison.
            System.Func<object, object, bool> Same = (x, y) => app.IsSame(x, y) == (int)SolidWorks.Interop.swconst.swObjectEquality_e.swObjectSame;
            Dictionary<(int Body, int Face), int> faceMaterial = new Dictionary<(int, int), int>();
            object[] rmArr = model.Extension.GetRenderMaterials2(
                (int)SolidWorks.Interop.swconst.swDisplayStateOpts_e.swThisDisplayState, null) as object[];
            List<RenderMaterial> rms = rmArr != null ? rmArr.Cast<RenderMaterial>().ToList() : null;
            if (rms == null)
                rms = new List<RenderMaterial>();
            if (RenderUnwrap.Trace != null)
                RenderUnwrap.Trace(string.Format("  GetRenderMaterials2: {0:0.0} s", sw.Elapsed.TotalSeconds));
            sw.Restart();
            double[] pm = model.MaterialPropertyValues as double[];
            // The part's own colour is the first three property values, or 0.8 per channel when
            // fewer are given, with PartLook supplying the rest of its look.
            int defaultMat = MaterialIndex(materials, keys, "Default",
                pm != null && pm.Length >= 3 ? pm[0] : 0.8, pm != null && pm.Length >= 3 ? pm[1] : 0.8,
                pm != null && pm.Length >= 3 ? pm[2] : 0.8, null, PartLook(pm));
            // Every face of every body starts with the part's own material, so each body and face
            // has an entry even without any appearance.
            for (int b = 0; b < faces.Count; b++)
                for (int f = 0; f < faces[b].Count; f++)
                    faceMaterial[(b, f)] = defaultMat;
            // The boxes of all faces are read only when the first face is looked up, since parts
            // without face or feature appearances never need them.
            Dictionary<(long, long, long, long, long, long), List<(int, int)>> byBox = null;   // the faces' boxes, read once
            int finds = 0;
            Stopwatch findClock = new Stopwatch();
            if (RenderUnwrap.Trace != null)
                RenderUnwrap.Trace(string.Format("  the part's colour: {0:0.0} s", sw.Elapsed.TotalSeconds));
            sw.Restart();
            // the entities listed by kind: faces last, so they override the rest
            var entitys = new List<(int Kind, RenderMaterial Rm, object Ent)>();
            foreach (RenderMaterial rm in rms)
            {
                object[] ents = rm.GetEntities() as object[] ?? new object[0];
                foreach (object ent in ents)
                {
                    int kind = ent is Face2 ? 3 : ent is Feature ? 2 : ent is Body2 ? 1 : 0;
                    entitys.Add((kind, rm, ent));
                }
            }
            if (RenderUnwrap.Trace != null)
                RenderUnwrap.Trace(string.Format("  GetEntities: {0:0.0} s ({1})", sw.Elapsed.TotalSeconds,
                    entitys.Count));
            sw.Restart();
            // Kinds run from the whole part, through bodies and features, to faces. The sort is
            // stable, so a face under two appearances keeps the one listed later.
            foreach (var e in entitys.OrderBy(x => x.Kind))
            {
                int ri = FromRenderMaterial(e.Rm, materials, keys);
                if (e.Ent is Face2 face)
                {
                    (int Body, int Face)? f = Find(face);
                    // A face that is not in the exported bodies, such as one of a hidden or
                    // unpicked body, is skipped.
                    if (f is null)
                        continue;
                    faceMaterial[f.Value] = ri;
                }
                else if (e.Ent is Feature feature)
                {
                    foreach (Face2 featureFace in (feature.GetFaces() as object[] ?? new object[0]).Cast<Face2>())
                    {
                        (int Body, int Face)? f = Find(featureFace);
                        if (f != null)
                            faceMaterial[f.Value] = ri;
                    }
                }
                else if (e.Ent is Body2 body)
                {
                    for (int b = 0; b < bodies.Count; b++)
                        if (Same(bodies[b], body))
                            for (int f = 0; f < faces[b].Count; f++)
                                faceMaterial[(b, f)] = ri;
                }
                else                                      // the whole part: every body
                {
                    // The keys are copied first, because on this framework setting a dictionary
                    // value while enumerating its Keys throws.
                    foreach ((int, int) k in faceMaterial.Keys.ToList())
                        faceMaterial[k] = ri;
                }
            }
            if (RenderUnwrap.Trace != null)
                RenderUnwrap.Trace(string.Format("  entities applied: {0:0.0} s", sw.Elapsed.TotalSeconds));
            if (RenderUnwrap.Trace != null)
                RenderUnwrap.Trace(string.Format("  appearances: {0} on {1} faces, {2} face(s) looked up in {3:0.0} s",
                    rms.Count, faces.Sum(f => f.Count), finds, findClock.Elapsed.TotalSeconds));
            return faceMaterial;

            // a face's place in the bodies' lists: among the faces with the same box first,
            // IsSame deciding; every face searched when the box finds none
            (int Body, int Face)? Find(Face2 face)
            {
                // finds and findClock feed the trace only; the clock times the box index and the
                // box lookup, not the full search that follows it.
                finds++;
                findClock.Start();
                try
                {
                    if (byBox == null)
                    {
                        byBox = new Dictionary<(long, long, long, long, long, long), List<(int, int)>>();
                        for (int b = 0; b < faces.Count; b++)
                            for (int f = 0; f < faces[b].Count; f++)
                            {
                                var key = KeyOf(faces[b][f]);
                                if (!byBox.TryGetValue(key, out var col))
                                    byBox[key] = col = new List<(int, int)>();
                                col.Add((b, f));
                            }
                    }
                    // Only faces with the same rounded box are tested with IsSame; when none of
                    // them matches, the loop below tries every face of every body.
                    if (byBox.TryGetValue(KeyOf(face), out List<(int, int)> same))
                        foreach (var (b, f) in same)
                            if (Same(faces[b][f], face))
                                return (b, f);
                }
                finally
                {
                    findClock.Stop();
                }
                for (int b = 0; b < faces.Count; b++)
                {
                    int i = faces[b].FindIndex(x => Same(x, face));
                    if (i >= 0)
                        return (b, i);
                }
                return null;
            }
        }

        // the face's bounding box, every value rounded to the nanometre: identical boxes
        // have the same key
        internal static (long, long, long, long, long, long) KeyOf(Face2 x)
        {
            // A face without a box gets the all-zero key, so all such faces share one bucket and
            // are told apart by IsSame.
            double[] b = x.GetBox() as double[];
            if (b is null || b.Length < 6)
                return (0, 0, 0, 0, 0, 0);
            // Each bound is scaled by 1e9 and rounded, e.g. 0.0123456789 gives 12345679, so boxes
            // equal to that step give equal keys.
            const double q = 1e9;
            return ((long)Math.Round(b[0] * q), (long)Math.Round(b[1] * q), (long)Math.Round(b[2] * q),
                    (long)Math.Round(b[3] * q), (long)Math.Round(b[4] * q), (long)Math.Round(b[5] * q));
        }

        private static int FromRenderMaterial(RenderMaterial rm, List<RenderMaterialDef> materials, Dictionary<string, int> keys)
        {
            // The lowest byte is red, the next green and the next blue, each scaled to 0..1, e.g.
            // 0x0000FF gives r 1, g 0, b 0.
            int c = rm.PrimaryColor;                 // BGR ints
            double r = (c & 0xFF) / 255.0, g = ((c >> 8) & 0xFF) / 255.0, b = ((c >> 16) & 0xFF) / 255.0;
            string path = rm.FileName ?? "";
            // The material is named after the appearance's file, or "Appearance" when it has none.
            string name = string.IsNullOrEmpty(path) ? "Appearance" : Path.GetFileNameWithoutExtension(path);
            string tex = rm.TextureFilename;
            // A texture that is named but absent is recorded for the notes and dropped, so the
            // material never points at a missing file.
            if (!string.IsNullOrEmpty(tex) && !File.Exists(tex))
            {
                MissingImages.Add(tex);
                tex = null;
            }
            // the look: the interface's values, the appearance's own .p2m file where they are missing
            RenderMaterialDef look = new RenderMaterialDef();
            // The parsed .p2m is cached by path, so an appearance used by many entities is read
            // only once.
            Dictionary<string, string> fromFile = AppearanceFile(path);
            // the interface's value — a property it cannot give is read from the file, or keeps
            // the fallback
            double That(Func<double> get, string key, double otherwise)
            {
                try { double v = get(); if (!double.IsNaN(v)) return v; }
                catch (COMException) { }
                catch (NotImplementedException) { }
                return fromFile != null && fromFile.TryGetValue(key, out string s0)
                    && double.TryParse(s0.Split(' ')[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double v2)
                        ? v2 : otherwise;
            }
            // The shader name and the blurry-reflections switch come only from the file; null when
            // it lacks them.
            string shader = fromFile != null && fromFile.TryGetValue("sw_shader", out string sw) ? sw : null;
            // the appearance's own blurry-reflections switch — null for an appearance that
            // carries no switch of its own
            bool? blurry = fromFile != null && fromFile.TryGetValue("blurryReflections", out string blur)
                ? (bool?)(blur.Trim() == "on") : null;
            // The order of arguments is roughness, specular, reflectivity, transparency, index of
            // refraction, emission, blurry; the fallbacks (0.6, 0.5, 0.05, 0.0, 1.0, 0.0) apply
            // when neither the interface nor the file gives a value.
            RenderLook.Apply(look, shader, path,
                That(() => rm.Roughness, "roughness", 0.6),
                That(() => rm.Specular, "specular_factor", 0.5),
                That(() => rm.Reflectivity, "reflectivity", 0.05),
                That(() => rm.Transparency, "transparency", 0.0),
                That(() => rm.IndexOfRefraction, "mtl_ior", 1.0),
                That(() => rm.Emission, "luminousIntensity", 0.0), blurry);
            // the normal/bump image, turned into a normal map PNG; the flag follows the
            // file's bumpIsNormalMap, or the image's name
            string bump = null;
            try { bump = rm.BumpTextureFilename; }
            catch (COMException) { }
            if (string.IsNullOrEmpty(bump) || !File.Exists(bump))
            {
                // the .p2m itself names the file, next to the data's appearance textures
                if (fromFile != null && fromFile.TryGetValue("bumpTexture", out string bt))
                {
                    // The file's bumpTexture loses its quotes and gets backslashes; a rooted path
                    // is used as it is, a relative one is joined to SwData, and when SwData is
                    // unknown the bump is left out.
                    bt = bt.Trim().Trim('"').Replace('/', '\\');
                    bump = bt.Length == 0 ? null
                        : Path.IsPathRooted(bt) ? bt
                        : SwData == null ? null : Path.Combine(SwData, bt);
                }
            }
            if (!string.IsNullOrEmpty(bump) && File.Exists(bump))
            {
                // The file's bumpIsNormalMap decides when present; otherwise the image counts as a
                // normal map when its path contains "normal" in any case.
                bool isNormal = fromFile != null && fromFile.TryGetValue("bumpIsNormalMap", out string bn)
                    ? bn.Trim() == "on" : bump.IndexOf("normal", StringComparison.OrdinalIgnoreCase) >= 0;
                // The converted PNG goes to the render-maps folder under AppPaths.Local; a null
                // result means the image could not be read, and it is recorded as missing.
                look.NormalMap = RenderMaps.ToNormalPng(bump, isNormal,
                    Path.Combine(AppPaths.Local, "render-maps"), 4.0);
                if (look.NormalMap == null)
                    MissingImages.Add(bump + " (bump, not readable)");
            }
            // Sizes and the angle are only read for materials that carry an image or a normal map.
            if (tex != null || look.NormalMap != null)
            {
                // the size of the image as SOLIDWORKS puts it on the part: the interface's
                // values first, the file's when they are out of range
                double w = That(() => rm.Width, "initTextureWidth", 0.0);
                double h = That(() => rm.Height, "initTextureHeight", 0.0);
                if (!(w > 0 && w < 100)) w = That(() => double.NaN, "initTextureWidth", 0.0);
                if (!(h > 0 && h < 100)) h = That(() => double.NaN, "initTextureHeight", 0.0);
                look.TexWidthMm = w * 1000.0;
                look.TexHeightMm = h * 1000.0;
                double angle = 0.0;
                try { angle = rm.RotationAngle; } catch (COMException) { }
                // The rotation comes in radians and is kept in degrees; a NaN or failing read
                // counts as 0.
                look.TexAngleDeg = double.IsNaN(angle) ? 0.0 : angle * 180.0 / Math.PI;
                // The line records the final size and angle, next to the document's raw values,
                // which SafeD and SafeI show as "?" when a property throws.
                LastImageSizes.Add(string.Format("{0}: {1:0.##} x {2:0.##} mm, turned {3:0.#} deg "
                    + "(document {4} / {5} / {6}, mapping {7})",
                    name, look.TexWidthMm, look.TexHeightMm, look.TexAngleDeg,
                    SafeD(() => rm.Width), SafeD(() => rm.Height), SafeD(() => rm.RotationAngle),
                    SafeI(() => rm.MappingType)));
            }
            // The look's image size, angle and normal map are part of the key, so the same colour
            // with a different image size becomes a material of its own.
            return MaterialIndex(materials, keys, name, r, g, b, tex, look);
        }

        /// <summary>
        /// The raw values print with up to five decimals in the invariant culture, so they read the
        /// same on every system.
        /// </summary>
        private static string SafeD(Func<double> f) { try { return f().ToString("0.#####", CultureInfo.InvariantCulture); } catch (Exception) { return "?"; } }
        private static string SafeI(Func<int> f) { try { return f().ToString(); } catch (Exception) { return "?"; } }

        // the .p2m files' values by path; null for a file with none or one that is gone
        private static readonly Dictionary<string, Dictionary<string, string>> AppearanceFiles =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Results are cached per path, case-insensitively, including nulls, so a missing or
        /// unreadable file is not tried again; the lock guards the shared static cache.
        /// </summary>
        private static Dictionary<string, string> AppearanceFile(string path)
        {
            if (string.IsNullOrEmpty(path))
                return null;
            lock (AppearanceFiles)
            {
                if (AppearanceFiles.TryGetValue(path, out Dictionary<string, string> got))
                    return got;
                Dictionary<string, string> props = null;
                try
                {
                    // Files of 2,000,000 bytes or more are not read and give null.
                    if (File.Exists(path) && new FileInfo(path).Length < 2000000)
                    {
                        props = new Dictionary<string, string>();
                        foreach (string line in File.ReadAllLines(path))
                            if (line.Length >= 3 && line[0] == '"')
                            {
                                int q = line.IndexOf('"', 1);
                                if (q > 1)
                                    props[line.Substring(1, q - 1)] = line.Substring(q + 1).Trim();
                            }
                        if (props.Count == 0)
                            props = null;
                    }
                }
                catch (IOException) { props = null; }
                catch (UnauthorizedAccessException) { props = null; }
                return AppearanceFiles[path] = props;
            }
        }

        // the look of the part's own colour: the part's material properties
        private static RenderMaterialDef PartLook(double[] v)
        {
            // With fewer than nine values the part's look stays at the defaults of a new
            // RenderMaterialDef.
            RenderMaterialDef l = new RenderMaterialDef();
            // The values go into Apply in the same order as in FromRenderMaterial: roughness is 1
            // minus the seventh value, specular the sixth, reflectivity fixed at 0.05,
            // transparency the eighth, index of refraction 1.0 and emission the ninth, and blurry
            // reflections are on when the seventh is below 0.5.
            if (v != null && v.Length >= 9)
                RenderLook.Apply(l, null, null, 1.0 - v[6], v[5], 0.05, v[7], 1.0, v[8],
                    (bool?)(v[6] < 0.5));
            return l;
        }

        private static int MaterialIndex(List<RenderMaterialDef> materials, Dictionary<string, int> keys,
            string name, double r, double g, double b, string tex, RenderMaterialDef look = null)
        {
            // The stamp is the colour as three hex bytes, each channel rounded to 0..255, e.g. 0.8
            // gives 204, so grey 0.8 is "CCCCCC"; the key adds the name, the texture and the
            // look's description, size, angle and normal map.
            string stamp = string.Format("{0:X2}{1:X2}{2:X2}", (int)Math.Round(r * 255), (int)Math.Round(g * 255), (int)Math.Round(b * 255));
            string key = name + "|" + stamp + "|" + tex + "|" + (look == null ? ""
                : RenderLook.Describe(look) + string.Format("|{0:0.###}x{1:0.###}@{2:0.##}|{3}",
                    look.TexWidthMm, look.TexHeightMm, look.TexAngleDeg, look.NormalMap));
            // An identical key returns the index already given, so equal looks share one material.
            if (keys.TryGetValue(key, out int idx))
                return idx;
            // A different look under a name already used gets " #" and its colour stamp, e.g. a
            // second "Default" in grey 0.8 becomes "Default #CCCCCC".
            string unique = materials.Any(m => m.Name == name) ? name + " #" + stamp : name;
            RenderMaterialDef def = new RenderMaterialDef { Name = unique, R = r, G = g, B = b, Texture = tex };
            if (look != null)
            {
                def.Metallic = look.Metallic; def.Roughness = look.Roughness;
                def.Transparency = look.Transparency; def.Ior = look.Ior;
                def.Emission = look.Emission;
                def.TexWidthMm = look.TexWidthMm; def.TexHeightMm = look.TexHeightMm;
                def.TexAngleDeg = look.TexAngleDeg; def.NormalMap = look.NormalMap;
            }
            // Indices are positions in the list and are never removed, so every index handed out
            // stays valid for this export.
            materials.Add(def);
            keys[key] = materials.Count - 1;
            return materials.Count - 1;
        }

        /// <summary>
        /// Tolerances are shares of the body's box diagonal: the chord is 0.4%, 0.12% or 0.04% for
        /// Coarse, Medium and otherwise, with angles of 20, 10 or 5 degrees. A 0.1 diagonal at
        /// Medium, for example, gives a chord of 0.00012 and 10 degrees. `step` names the stage
        /// that was running, for LastTessError.
        /// </summary>
        private static RenderBody Tessellate(Body2 body, int bodyIndex, RenderQuality q, Dictionary<(int, int), int> faceMaterial,
            ref int fallback)
        {
            List<Face2> faces = ((object[])body.GetFaces() ?? new object[0]).Cast<Face2>().ToList();
            RenderBody rb = new RenderBody();
            double[] bodyBox = (double[])body.GetBodyBox();
            double size = Math.Sqrt(Math.Pow(bodyBox[3] - bodyBox[0], 2) + Math.Pow(bodyBox[4] - bodyBox[1], 2) + Math.Pow(bodyBox[5] - bodyBox[2], 2));
            double chord = size * (q == RenderQuality.Coarse ? 0.004 : q == RenderQuality.Medium ? 0.0012 : 0.0004);
            int degrees = q == RenderQuality.Coarse ? 20 : q == RenderQuality.Medium ? 10 : 5;
            double angle = degrees * Math.PI / 180.0;
            string step = "GetTessellation";
            try
            {
                // Every option must be set before Tessellate; the face-facet map is needed for
                // GetFaceFacets and the vertex normals for GetVertexNormal below.
                Tessellation tess = (Tessellation)body.GetTessellation(null);
                step = "options";
                tess.NeedFaceFacetMap = true;
                tess.NeedVertexNormal = true;
                tess.ImprovedQuality = true;
                tess.CurveChordTolerance = chord;
                tess.CurveChordAngleTolerance = angle;
                tess.SurfacePlaneTolerance = chord;
                tess.SurfacePlaneAngleTolerance = angle;
                tess.MatchType = (int)swTessellationMatchType_e.swTesselationDoNotMatch;
                step = "Tessellate";
                if (!tess.Tessellate())
                    throw new InvalidOperationException("tessellation failed");
                step = "vertices";
                // The vertex list is shared by all faces, so triangles index into it directly;
                // points become millimetres, and a missing normal becomes (0, 0, 1).
                int vCount = tess.GetVertexCount();
                for (int i = 0; i < vCount; i++)
                {
                    double[] p = (double[])tess.GetVertexPoint(i);
                    double[] n = tess.GetVertexNormal(i) as double[];
                    rb.Points.Add(new Vec3(p[0], p[1], p[2]) * 1000.0);
                    rb.Normals.Add(n != null ? new Vec3(n[0], n[1], n[2]).Normalized() : new Vec3(0, 0, 1));
                }
                step = "facets";
                for (int f = 0; f < faces.Count; f++)
                {
                    int mat = MaterialOf(f);
                    int[] facets = tess.GetFaceFacets(faces[f]) as int[] ?? new int[0];
                    foreach (int facetId in facets)
                    {
                        // A facet gives its fins; the first vertex of each of the first three fins
                        // is a triangle corner in fin order, and a facet with fewer than three
                        // fins is skipped.
                        int[] fins = (int[])tess.GetFacetFins(facetId);
                        if (fins == null || fins.Length < 3)
                            continue;
                        foreach (int fin in fins.Take(3))
                        {
                            int[] vi = (int[])tess.GetFinVertices(fin);
                            rb.Tris.Add(vi[0]);
                        }
                        rb.TriFace.Add(f);
                        rb.TriMaterial.Add(mat);
                    }
                }
                // A body that yields no facets is treated like a failure and takes the fallback
                // below.
                if (rb.Tris.Count == 0)
                    throw new InvalidOperationException("no facets");
                return rb;
            }
            catch (Exception ex)
            {
                // the body could not be tessellated: the faces' own display mesh instead
                LastTessError = step + ": " + ex.GetType().Name + ": " + ex.Message;
                fallback++;
                return DisplayMesh(faces, MaterialOf);
            }

            // A face without an entry gets material 0.
            int MaterialOf(int f) => faceMaterial.TryGetValue((bodyIndex, f), out int m) ? m : 0;
        }

        /// <summary>
        /// The one-call display mesh of a set of faces — the faces' own tessellation at the
        /// image quality, no options to ask for and nothing to refuse: what the part draws is
        /// what the export writes.
        /// </summary>
        internal static RenderBody DisplayMesh(List<Face2> faces, Func<int, int> materialOf, Action<int> faceDone = null)
        {
            // Vertices are shared through `shared`, keyed by rounded position and normal, so the
            // triangles within one face reuse their corners, while corners at a crease keep one
            // vertex per normal.
            RenderBody rb = new RenderBody();
            Dictionary<(long, long, long, long, long, long), int> shared = new Dictionary<(long, long, long, long, long, long), int>();
            int Vertex(Vec3 p, Vec3 n)
            {
                // one vertex per position (to 1e-4 mm) and normal (to 1e-3): the faces that
                // meet at a seam keep their own vertices where their normals differ
                var key = ((long)Math.Round(p.X * 1e4), (long)Math.Round(p.Y * 1e4), (long)Math.Round(p.Z * 1e4),
                           (long)Math.Round(n.X * 1e3), (long)Math.Round(n.Y * 1e3), (long)Math.Round(n.Z * 1e3));
                if (shared.TryGetValue(key, out int existing))
                    return existing;
                rb.Points.Add(p);
                rb.Normals.Add(n);
                return shared[key] = rb.Points.Count - 1;
            }
            for (int f = 0; f < faces.Count; f++)
            {
                // The callback runs before each face is read, so a cancellation it throws stops
                // the meshing between faces.
                if (faceDone != null)
                    faceDone(f);
                float[] tris = faces[f].GetTessTriangles(true) as float[];
                float[] norms = faces[f].GetTessNorms() as float[];
                // A face without triangles adds nothing, and the faces after it keep their own
                // indices.
                if (tris == null)
                    continue;
                int mat = materialOf(f);
                for (int k = 0; k + 8 < tris.Length; k += 9)
                {
                    for (int i = 0; i < 3; i++)
                    {
                        int o = k + 3 * i;
                        // Normals are used only when there is one per corner (the same length as
                        // the triangles); otherwise every corner gets (0, 0, 1).
                        Vec3 normal = norms != null && norms.Length == tris.Length
                            ? new Vec3(norms[o], norms[o + 1], norms[o + 2]).Normalized()
                            : new Vec3(0, 0, 1);
                        rb.Tris.Add(Vertex(new Vec3(tris[o], tris[o + 1], tris[o + 2]) * 1000.0, normal));
                    }
                    // Each triangle records the face's index in the given list and that face's
                    // material, as materialOf returns it.
                    rb.TriFace.Add(f);
                    rb.TriMaterial.Add(mat);
                }
            }
            return rb;
        }
    }
}
