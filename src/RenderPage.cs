/*
 * Runs the Render Export property page for a part: it gathers the bodies to export, prepares them
 * for FBX or glTF on request, and previews the result on the part and in a Task Pane. Open builds
 * the page, shows it and moves any preselected bodies into its box. Check fills _data and _stats,
 * and the seams, island outline, checkerboard and face lookup are all drawn from that shared pair.
 * Any change of bodies or of mesh settings drops the pair through DropPreview. OnClose records
 * whether OK was pressed, and AfterClose tears the page down before it starts a one-shot timer
 * that writes the file, reusing the preview's data when it still matches the settings.
 */
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swpublished;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace AdvancedSurfaceTools
{
    /// <summary>The part's "Render Export" page: exports the bodies the way the settings describe, as FBX or
    /// glTF (<see cref="RenderExport"/>).
    /// Check and preview prepares that at once (Esc cancels): a Task Pane "UV map" view with each material's
    /// map (<see cref="RenderPanel"/>), the map's cuts as yellow lines on the part, a texel checkerboard,
    /// pick-a-face-to-locate in the map. OK exports; OK without Check and preview makes the same file.</summary>
    [ComVisible(true)]
    public class RenderPage : IPropertyManagerPage2Handler9
    {
        /// <summary>
        /// Control ids given to AddGroupBox and AddControl2; the page handlers compare the Id they
        /// receive against these.
        /// </summary>
        private const int GItems = 1, SelItems = 2, BtnCheck = 3, SelFace = 4;
        /// <summary>
        /// Selection marks that keep the two boxes apart: SelectedBodies reads only mark 1 and
        /// FacePicked reads only mark 2, so a picked face never counts as an export body.
        /// </summary>
        private const int MarkItems = 1, MarkFace = 2;
        private const string Title = "Render Export";

        /// <summary>
        /// The page that is open now, or null. It is set just before Show2 and cleared when Show2
        /// fails, in AfterClose, or when Open finds a stale one.
        /// </summary>
        internal static RenderPage Current { get; private set; }

        private readonly SldWorks _app;
        private readonly ModelDoc2 _doc;
        internal RenderExportSettings Settings;
        internal PropertyManagerPage2 Page;

        private PmpBuilder _builder;
        private PropertyManagerPageSelectionbox _box, _faceBox;
        /// <summary>
        /// _busy makes the change handlers ignore events that the page raises itself while it
        /// selects or refreshes controls. _released is set once, in AfterClose, and after that the
        /// drawing paths return early. _ok records whether the page closed with OK.
        /// </summary>
        private bool _busy, _released, _ok;
        /// <summary>
        /// Captured in OnClose, before AfterClose releases the page, and handed to the deferred
        /// export.
        /// </summary>
        private List<Body2> _okBodies;

        private RenderData _data;
        private RenderStats _stats;
        private RenderPanel _panel;
        private TaskPaneHost _host;
        private OverlayMesh _checkLight, _checkDark, _lineMesh;
        /// <summary>
        /// Triangles drawn by the light and dark checker meshes together; it is 0 whenever the
        /// checkerboard is off or was cleared.
        /// </summary>
        internal int CheckerTriangles { get; private set; }

        private readonly List<object> _controls = new List<object>();
        private readonly LinePreview _seams = new LinePreview();
        private readonly LinePreview _island = new LinePreview();
        private readonly PageMessage _message = new PageMessage();
        private Timer _exportTimer;

        /// <summary>
        /// Path of the last file written by the deferred export; it is set to null when that export
        /// throws.
        /// </summary>
        internal static string LastExport;
        /// <summary>Test seam: export to this path once, as if OK were pressed, then close - no dialog.</summary>
        internal static string ExportPathForTest;
        /// <summary>Test seam: skip the task pane.</summary>
        internal static bool NoPanel;

        internal string Message { get; private set; }
        internal RenderData Data { get { return _data; } }
        internal RenderStats Stats { get { return _stats; } }
        internal int SeamLines { get { return _seams.Lines; } }
        internal int IslandLines { get { return _island.Lines; } }

        private RenderPage(SldWorks app, ModelDoc2 doc, RenderExportSettings settings)
        {
            _app = app; _doc = doc; Settings = settings;
            // Both line previews get their overlay mesh from LineOverlay on demand, not when the
            // page is built.
            _seams.Use(LineOverlay); _island.Use(LineOverlay);
        }

        private OverlayMesh LineOverlay()
        {
            // Returns null after release, so the line previews can't create overlays on a closed
            // page.
            if (_released) return null;
            // Creates the line previews' own overlay, apart from the checker meshes, so clearing
            // the checkerboard leaves the lines alone.
            if (_lineMesh == null) _lineMesh = new OverlayMesh(_doc);
            return _lineMesh;
        }

        /// <summary>Start here, from a command. Bodies selected before the click say which bodies: none - the
        /// whole part.</summary>
        public static void Open(SldWorks app)
        {
            // A page left marked open is abandoned first, so Current only ever refers to one page.
            if (Current != null)
            {
                Log.Warn(Title, "an earlier page was still marked open; opening a new one");
                var abandon = Current; Current = null;
                PmpBuilder.Abandon(abandon, Title);
            }

            var doc = app.ActiveDoc as ModelDoc2;
            // Outside a part, the user gets a message and no page is created.
            if (!(doc is PartDoc)) { app.SendMsgToUser2("Render Export works in a part: open one.", (int)swMessageBoxIcon_e.swMbInformation, (int)swMessageBoxBtn_e.swMbOk); return; }

            // Only bodies count here.
            var preselected = new List<Body2>();
            var sm = doc.SelectionManager as SelectionMgr;
            // Mark -1 reads every selection whatever its mark. Only bodies are kept, so
            // preselected faces or edges are ignored.
            for (int i = 1; i <= sm.GetSelectedObjectCount2(-1); i++)
                if (sm.GetSelectedObject6(i, -1) is Body2 b) preselected.Add(b);

            var page = new RenderPage(app, doc, RenderExportSettings.Load());
            // Order matters here. The controls must exist before RefreshAll sets them, and the
            // preselection is cleared before showing. The bodies are then selected again under
            // MarkItems so that they land in the bodies box.
            page.Create();
            page.RefreshAll();
            doc.ClearSelection2(true);
            Current = page;
            // Show2 returns 0 on success. Any other code undoes Current and tells the user, and
            // the panel and hint are never set up.
            int showed = page.Page.Show2(0);
            if (showed != 0)
            {
                Current = null;
                PmpBuilder.Abandon(page, Title);
                Log.Warn(Title, "SOLIDWORKS did not show the page (Show2 returned " + showed + ")");
                app.SendMsgToUser2(Title + ": SOLIDWORKS did not show the page (code " + showed + ").",
                    (int)swMessageBoxIcon_e.swMbWarning, (int)swMessageBoxBtn_e.swMbOk);
                return;
            }
            // _busy makes OnSelectionboxListChanged ignore these selections, which the page makes
            // itself.
            page._busy = true;
            try { page.SelectInBox(preselected); } finally { page._busy = false; }
            page.ShowPanel();
            page.Hint();
        }

        private void Create()
        {
            // Only OK and Cancel are offered. OnClose tells them apart from Reason.
            int e = 0, options = (int)(swPropertyManagerPageOptions_e.swPropertyManagerOptions_OkayButton | swPropertyManagerPageOptions_e.swPropertyManagerOptions_CancelButton);
            Page = (PropertyManagerPage2)_app.CreatePropertyManagerPage(Title, options, this, ref e);
            // CreatePropertyManagerPage returns null on failure, and e carries its error code into
            // the exception.
            if (Page == null)
                throw new InvalidOperationException("SOLIDWORKS did not create the " + Title + " page (error " + e + ").");
            PmpBuilder.TitleIcon(Page, 5);

            short leading = (short)swPropertyManagerPageControlLeftAlign_e.swControlAlign_LeftEdge;
            short link = (short)(swAddControlOptions_e.swControlOptions_Enabled | swAddControlOptions_e.swControlOptions_Visible);

            _builder = new PmpBuilder(Page, 100);
            // Number boxes that are typed into are reported through OnNumberboxChanged, the same
            // handler the page uses for ordinary number edits.
            _builder.FollowTyping(_doc, OnNumberboxChanged);

            var items = (PropertyManagerPageGroup)Page.AddGroupBox(GItems, "Bodies", (int)swAddGroupBoxOptions_e.swGroupBoxOptions_Visible | (int)swAddGroupBoxOptions_e.swGroupBoxOptions_Expanded);
            _controls.Add(items);
            _box = (PropertyManagerPageSelectionbox)items.AddControl2(SelItems, (short)swPropertyManagerPageControlType_e.swControlType_Selectionbox, "Bodies", leading, link,
                "The bodies to export (solid or surface bodies). Nothing picked: every visible body of the part. The UV map of what Check and preview prepared is in the Task Pane.");
            // Several bodies at once, tagged MarkItems, limited to solid and surface bodies.
            _box.SingleEntityOnly = false;
            _box.Style = (int)swPropertyManagerPageSelectionBoxStyle_e.swPropertyManagerPageSelectionBoxStyle_MultipleItemSelect;
            _box.Mark = MarkItems;
            _box.Height = 50;
            _box.SetSelectionFilters(new int[] { (int)swSelectType_e.swSelSOLIDBODIES, (int)swSelectType_e.swSelSURFACEBODIES });
            _builder.Place(items, _box, 54);
            _controls.Add(_box);

            var check = items.AddControl2(BtnCheck, (short)swPropertyManagerPageControlType_e.swControlType_Button, "Check and preview", leading, link,
                "Prepares the part as the file will hold it, without writing: what needs a look and the numbers in the message above, each material's UV map in the Task Pane, the map's cuts as yellow lines on the part. OK then writes exactly this.");
            _builder.Place(items, check, PmpBuilder.RowButton);
            _controls.Add(check);

            _faceBox = (PropertyManagerPageSelectionbox)items.AddControl2(SelFace, (short)swPropertyManagerPageControlType_e.swControlType_Selectionbox, "Find a face in the map", leading, link,
                "After Check and preview: pick a face on the part - its island is picked in the Task Pane's map and outlined in red on the part.");
            PmpBuilder.FacePicture(_faceBox);
            // One face at a time, tagged MarkFace. OnSelectionboxListChanged starts FacePicked
            // when this box gains an entry.
            _faceBox.SingleEntityOnly = true;
            _faceBox.Mark = MarkFace;
            _faceBox.Height = 18;
            _faceBox.SetSelectionFilters(new int[] { (int)swSelectType_e.swSelFACES });
            _builder.Place(items, _faceBox, 22);
            _controls.Add(_faceBox);

            // The settings groups are built from RenderExportSettings, and their values are read
            // through a lambda that returns the page's Settings field.
            _builder.AddGroups(typeof(RenderExportSettings), () => Settings, EditorScope.All, null, "", true);
        }

        private void RefreshAll()
        {
            // Does nothing after release, because the controls no longer exist.
            if (_released) return;
            // The old _busy value is saved and restored, so a call made while already busy stays
            // busy. Control changes made by the refresh are ignored by the handlers.
            bool was = _busy; _busy = true;
            try { _builder.Refresh(); } finally { _busy = was; }
        }

        private List<Body2> SelectedBodies()
        {
            var sm = (SelectionMgr)_doc.SelectionManager;
            var result = new List<Body2>();
            // Selection indexes start at 1. Only entries under MarkItems are read, and only bodies
            // are returned.
            for (int i = 1; i <= sm.GetSelectedObjectCount2(MarkItems); i++)
                if (sm.GetSelectedObject6(i, MarkItems) is Body2 b) result.Add(b);
            return result;
        }

        private void SelectInBox(IEnumerable<Body2> bodies)
        {
            var data = ((SelectionMgr)_doc.SelectionManager).CreateSelectData();
            data.Mark = MarkItems;
            // Select2 with append true adds each body without clearing the others, under MarkItems
            // through the shared select data.
            foreach (var b in bodies) b.Select2(true, data);
        }

        private void ShowPanel()
        {
            // Without a panel, _panel and _host stay null. Every later use checks _panel for null.
            if (NoPanel) return;
            _panel = new RenderPanel();
            // Panel events go through Guard, so an exception raised in a drawing callback is
            // logged and shown instead of reaching the panel.
            _panel.IslandPicked += isl => Guard(() => ShowIsland(isl));
            _panel.CheckerChanged += (on, size) => Guard(() => ShowChecker(on, size));
            try
            {
                _host = new TaskPaneHost(_app, _panel, "Render Export — UV map", AddIn.IconFiles(5));
            }
            catch (Exception ex)
            {
                Log.Warn(Title, "the Task Pane view could not be shown", ex);
                // If the Task Pane can't be hosted, the panel is dropped and the page works
                // without it.
                _panel.Dispose(); _panel = null;
            }
        }

        private void Hint()
        {
            Show("Pick bodies, or none for the whole part." +
                 "\nCheck and preview shows the UV map and what needs a look." +
                 "\nOK asks for the file (FBX or glTF) and writes it.", false);
        }

        // -- Check and preview ------------------------------------------------------------------

        internal void Check()
        {
            if (_released) return;
            // Clears any earlier preview without a message, so a failed or cancelled run never
            // leaves stale data behind.
            DropPreview(null);
            // The bodies are read before the run. An empty list is passed on as is, and the bodies
            // box describes an empty pick as the whole part.
            var bodies = SelectedBodies();
            var clock = System.Diagnostics.Stopwatch.StartNew();
            _busy = true;
            try
            {
                // Runs the preparation under a progress window that can be cancelled. Prepare
                // receives the document title without its extension, a progress reporter and the
                // cancellation token.
                _data = SwProgress.Run(_app, Title, p => RenderExport.Prepare(_app, (PartDoc)_doc, Settings, bodies,
                    System.IO.Path.GetFileNameWithoutExtension(_doc.GetTitle()), p.Report, p.Token), cancellable: true);
            }
            catch (OperationCanceledException)
            {
                _data = null;
                Show("Cancelled (Esc).", false);
                return;
            }
            catch (InvalidOperationException ex)
            {
                _data = null;
                // An InvalidOperationException from the preparation is shown to the user as its
                // message alone.
                Show(ex.Message, true); // the reason is the whole message
                return;
            }
            finally { _busy = false; }

            _stats = RenderStats.Of(_data.Bodies, _data.Materials);
            // Face lookups are built from the triangles of one preparation, so the grid is rebuilt
            // lazily for the new data.
            _middles = null;                       // a new preparation makes new picks
            _panel?.SetData(_data, _stats);
            DrawSeams();
            // Redraws the checkerboard for the new data when the panel still has it switched on.
            if (_panel != null && _panel.CheckerOn) ShowChecker(true, _panel.TrueSizeShown);

            var lines = new List<string>(_data.Notes);
            lines.AddRange(_stats.Lines(4096));
            if (_data.Added > 0)
                lines.Add(_data.Added.ToString("N0") + " triangles added on round shapes");
            // Reports how many seams were drawn and how many were left out. For example, 500 drawn
            // and 120 left out reads "the 500 longest of 620 drawn".
            if (_seams.LeftOut > 0)
                lines.Add("Seams on the part: the " + _seams.Lines.ToString("N0") + " longest of " +
                    (_seams.Lines + _seams.LeftOut).ToString("N0") + " drawn");
            lines.Add("Times: mesh " + _data.MeshSeconds.ToString("0.0") + " s, UVs " + _data.UvSeconds.ToString("0.0") +
                " s, round shapes " + _data.SmoothSeconds.ToString("0.0") + " s");
            // A line counts as a notice when it starts with the warning sign. With two such lines,
            // the headline gets "2 to look at" and the message is marked important.
            int notices = lines.Count(l => l.StartsWith("⚠"));
            ShowResult(PageMessage.Headline("Check", notices == 0, clock.Elapsed.TotalSeconds,
                    notices == 0 ? null : notices + " to look at"),
                PageMessage.Tidy(lines), notices > 0);
        }

        /// <summary>The map's cuts drawn on the part as yellow lines, when the settings ask for them.</summary>
        private void DrawSeams()
        {
            // Always clears first, so turning ShowSeams off or having no seams leaves nothing on
            // the part.
            _seams.Clear(_doc, false);
            if (_stats != null && Settings.ShowSeams && _stats.Seams.Count > 0)
                _seams.Draw(_app, _doc, _stats.Seams.Select(r => ((IList<Vec3>)r.Select(p => p * 0.001).ToList(), false)),
                    65535, false);
            // A failed redraw is ignored because the overlays are already set.
            try { _doc.GraphicsRedraw2(); } catch (COMException) { }
        }

        // -- showing one island of the map ------------------------------------------------------

        private void ShowIsland(int island)
        {
            // A negative island, or no preparation, only clears the outline.
            _island.Clear(_doc, false);
            if (island >= 0 && _data != null && _stats != null)
            {
                // The island's outline: its edges that are not shared with another triangle of it.
                var edges = new List<(Vec3 A, Vec3 B)>();
                foreach (var x in _data.Bodies)
                {
                    if (!_stats.Island.TryGetValue(x, out var isl)) continue;
                    // Each body has its own edge table, because corner indexes are local to a
                    // body.
                    var open = new Dictionary<long, (int A, int B)>(SurfaceLattice.Keys);
                    for (int t = 0; t < x.TriangleCount; t++)
                        if (isl[t] == island)
                            for (int e = 0; e < 3; e++)
                            {
                                int a = x.Tris[3 * t + e], b = x.Tris[3 * t + (e + 1) % 3];
                                if (a == b) continue;
                                // Packs both corner indexes into one key with the smaller index in
                                // the high 32 bits, so edges a-b and b-a meet at the same key.
                                long key = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
                                // Edges toggle in and out, so only edges met an odd number of
                                // times survive. For triangles (0,1,2) and (2,1,3), edge 1-2 is
                                // added and then removed, which leaves the four outer edges.
                                if (open.ContainsKey(key)) open.Remove(key); else open[key] = (a, b);
                            }
                    foreach (var e in open.Values) edges.Add((x.Points[e.A], x.Points[e.B]));
                }
                // The boundary edges of all bodies are chained into rings, and each ring is drawn
                // as one line in metres.
                var rings = RenderStats.Chain(edges);
                if (rings.Count > 0)
                    _island.Draw(_app, _doc, rings.Select(r => ((IList<Vec3>)r.Select(p => p * 0.001).ToList(), false)),
                        255, false);
            }
            try { _doc.GraphicsRedraw2(); } catch (COMException) { }
        }

        // -- the texel checkerboard -------------------------------------------------------------

        private void ShowChecker(bool on, bool trueSize)
        {
            // Both meshes and the count are reset before anything else, so an early return never
            // leaves an old board shown.
            _checkLight?.Clear(); _checkDark?.Clear();
            CheckerTriangles = 0;
            if (!on || _data == null || _released)
            {
                try { _doc.GraphicsRedraw2(); } catch (COMException) { }
                return;
            }
            // When the overlay can't draw on this graphics setup, the user is told instead of
            // being shown an empty board.
            if (OverlayMesh.Unusable)
            {
                Show("The checkerboard cannot be drawn on this graphics setup (see the log).", true);
                return;
            }
            var (light, dark) = RenderChecker.Build(_data.Bodies, trueSize, trueSize ? 4 : 24, 250000, LiftMm());
            // No triangles means the prepared bodies carry no UVs of the requested kind, and the
            // message names the setting involved.
            if (light.TriangleCount + dark.TriangleCount == 0)
            {
                Show(trueSize ? "No true-size UVs to show (True-size UVs too is off)." : "No UVs to show (Unwrap UVs is off).", false);
                return;
            }
            // Created lazily, the first time a board is drawn.
            if (_checkLight == null) { _checkLight = new OverlayMesh(_doc); _checkDark = new OverlayMesh(_doc); }
            _checkLight.Show(light, 0xE8E8E8, null);
            _checkDark.Show(dark, 0x4A4A4A, null);
            CheckerTriangles = light.TriangleCount + dark.TriangleCount;
        }

        /// <summary>Just above the surface: 0.2 % of the model's diagonal (never less than 0.05 mm).</summary>
        private double LiftMm()
        {
            double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue, minZ = double.MaxValue, maxZ = double.MinValue;
            foreach (var b in _data.Bodies)
                foreach (var p in b.Points)
                {
                    minX = Math.Min(minX, p.X); maxX = Math.Max(maxX, p.X);
                    minY = Math.Min(minY, p.Y); maxY = Math.Max(maxY, p.Y);
                    minZ = Math.Min(minZ, p.Z); maxZ = Math.Max(maxZ, p.Z);
                }
            double d = Math.Sqrt((maxX - minX) * (maxX - minX) + (maxY - minY) * (maxY - minY) + (maxZ - minZ) * (maxZ - minZ));
            // A 100 mm cube has a 173.2 mm diagonal and is lifted 0.35 mm. A part 10 mm across,
            // with a 17.3 mm diagonal, gets 0.035 mm, which is raised to the 0.05 mm floor.
            return Math.Max(0.05, 0.002 * d);
        }

        // -- mapping the island picked on the part ------------------------------------------------

        private Dictionary<(long, long, long), List<(Vec3 P, int Island)>> _middles;
        /// <summary>
        /// Grid of triangle middles keyed by integer cell coordinates, where each cell is a cube
        /// _cell millimetres wide. It is built lazily by IslandOfFace and reset whenever the
        /// preparation changes.
        /// </summary>
        private double _cell;

        /// <summary>The island of a face picked on the part: each of its triangles is matched to the nearest
        /// middle of the preparation's triangles; the most common answer wins.</summary>
        internal int IslandOfFace(Face2 face)
        {
            if (_data == null || _stats == null || face == null) return -1;
            // Each tessellated triangle is nine floats (three corners, each x, y, z), so fewer
            // than nine means there is no triangle to match.
            if (!(face.GetTessTriangles(true) is float[] tess) || tess.Length < 9) return -1;
            if (_middles == null)
            {
                _middles = new Dictionary<(long, long, long), List<(Vec3, int)>>();
                double edge = 0; int n = 0;
                foreach (var b in _data.Bodies)
                    for (int t = 0; t < b.TriangleCount; t++)
                    {
                        edge += (b.Points[b.Tris[3 * t + 1]] - b.Points[b.Tris[3 * t]]).Length;
                        n++;
                    }
                // The cell is three times the mean length of each triangle's first edge, never
                // below 0.01 mm. A mean of 2 mm gives 6 mm cells, and a middle at (7, -1, 13)
                // falls in cell (1, -1, 2) because Floor rounds negatives down.
                _cell = Math.Max(0.01, 3 * edge / Math.Max(1, n));    // mm: a couple of edges either side
                foreach (var b in _data.Bodies)
                {
                    if (!_stats.Island.TryGetValue(b, out var isl)) continue;
                    for (int t = 0; t < b.TriangleCount; t++)
                    {
                        // Triangles without an island never go into the grid, so they can't win a
                        // vote.
                        if (isl[t] < 0) continue;
                        var m = (b.Points[b.Tris[3 * t]] + b.Points[b.Tris[3 * t + 1]] + b.Points[b.Tris[3 * t + 2]]) * (1.0 / 3.0);
                        var key = ((long)Math.Floor(m.X / _cell), (long)Math.Floor(m.Y / _cell), (long)Math.Floor(m.Z / _cell));
                        if (!_middles.TryGetValue(key, out var list)) _middles[key] = list = new List<(Vec3, int)>();
                        list.Add((m, isl[t]));
                    }
                }
            }
            var votes = new Dictionary<int, int>();
            // The bound i + 8 skips any trailing partial triangle.
            for (int i = 0; i + 8 < tess.Length; i += 9)
            {
                // Mean of the triangle's three corners, in mm: the model's unit is metres.
                var m = new Vec3((tess[i] + tess[i + 3] + tess[i + 6]) / 3.0, (tess[i + 1] + tess[i + 4] + tess[i + 7]) / 3.0,
                    (tess[i + 2] + tess[i + 5] + tess[i + 8]) / 3.0) * 1000.0;
                long kx = (long)Math.Floor(m.X / _cell), ky = (long)Math.Floor(m.Y / _cell), kz = (long)Math.Floor(m.Z / _cell);
                double best = double.MaxValue; int bestIsland = -1;
                // Searches the 27 cells around the middle's own cell. A middle with no prepared
                // triangle that close casts no vote.
                for (long dx = -1; dx <= 1; dx++)
                    for (long dy = -1; dy <= 1; dy++)
                        for (long dz = -1; dz <= 1; dz++)
                            if (_middles.TryGetValue((kx + dx, ky + dy, kz + dz), out var list))
                                foreach (var (p, isl) in list)
                                {
                                    double dist = (p - m).Length;
                                    if (dist < best) { best = dist; bestIsland = isl; }
                                }
                // Each tessellated triangle votes once for the island of its nearest prepared
                // middle.
                if (bestIsland >= 0) { votes.TryGetValue(bestIsland, out int v); votes[bestIsland] = v + 1; }
            }
            // No votes returns -1, which FacePicked reports as a face that is not in the
            // preparation.
            return votes.Count == 0 ? -1 : votes.OrderByDescending(kv => kv.Value).First().Key;
        }

        /// <summary>A face picked in the box: the island of the face it comes from is shown on the part in
        /// red and picked in the panel's map.</summary>
        private void FacePicked()
        {
            var sm = (SelectionMgr)_doc.SelectionManager;
            Face2 face = null;
            // Only the first face under MarkFace is used.
            for (int i = 1; i <= sm.GetSelectedObjectCount2(MarkFace); i++)
                if (sm.GetSelectedObject6(i, MarkFace) is Face2 f) { face = f; break; }
            if (face == null) return;
            if (_data == null)
            {
                Show("Check and preview first: then a picked face shows its island.", false);
                return;
            }
            int island = IslandOfFace(face);
            if (island < 0)
            {
                Show("That face is not in what Check and preview prepared.", false);
                return;
            }
            // The panel and the part outline are updated together, so both show the same island.
            _panel?.SelectIsland(island);
            ShowIsland(island);
        }

        // -- changes and staleness --------------------------------------------------------------

        private void DropPreview(string why)
        {
            bool had = _data != null;
            // The face grid goes together with the data and stats it was built from.
            _data = null; _stats = null; _middles = null;
            _checkLight?.Clear(); _checkDark?.Clear(); CheckerTriangles = 0;
            _island.Clear(_doc, false);
            _seams.Clear(_doc, true);
            _panel?.Clear(why ?? "Check and preview on the page shows the UV map here.");
            // The user is told only when a preview really was dropped and a reason was given.
            // Check's own reset stays silent.
            if (had && why != null) Show(why + "\nCheck and preview again, or OK to export.", false);
        }

        private void Changed()
        {
            RefreshAll();
            Settings.Save();
            // When the mesh key of the prepared data no longer matches the settings, the whole
            // preview is dropped. Otherwise only the seams are redrawn, since ShowSeams may have
            // changed.
            if (_data != null && _data.Key != Settings.MeshKey) { DropPreview("The settings changed."); return; }
            if (_data != null) DrawSeams();
        }

        private void Show(string message, bool important)
        {
            // After release no page is passed, but Message is still updated, so tests can read it.
            Message = _message.Say(_released ? null : Page, Title, message, important);
        }

        /// <summary>Shown in the page: what the run finished with, then one line each.</summary>
        private void ShowResult(string headline, IEnumerable<string> lines, bool important = false)
        {
            Message = _message.Result(_released ? null : Page, headline, lines, important);
        }

        // -- test seam ----------------------------------------------------------------------------

        internal void PickForTest(IEnumerable<Body2> bodies)
        {
            // Selects the bodies under _busy so the box handler ignores them, then drops the
            // preview as a real change of bodies would.
            _busy = true;
            try
            {
                _doc.ClearSelection2(true);
                SelectInBox(bodies.ToList());
            }
            finally { _busy = false; }
            DropPreview(null);
        }

        /// <summary>
        /// Applies a settings change in code and follows the same path as a change made on the
        /// page: refresh, save and the staleness check.
        /// </summary>
        internal void Change(Action<RenderExportSettings> change) { change(Settings); Changed(); }
        internal int ItemCount => SelectedBodies().Count;
        internal RenderPanel Panel => _panel;
        internal bool HasPanel => _host != null;
        internal PmpBuilder Builder => _builder;

        internal void PickFaceForTest(Face2 face)
        {
            var data = ((SelectionMgr)_doc.SelectionManager).CreateSelectData();
            data.Mark = MarkFace;
            ((Entity)face).Select4(true, data);
        }

        // -- IPropertyManagerPage2Handler9 --------------------------------------------------------

        public void OnClose(int Reason)
        {
            // Only an OK close records the bodies for export. Cancel leaves _ok false, and
            // AfterClose returns before exporting.
            _ok = Reason == (int)swPropertyManagerPageCloseReasons_e.swPropertyManagerPageClose_Okay;
            if (_ok) _okBodies = SelectedBodies();
        }

        public void AfterClose()
        {
            if (_released) return;
            // Prepared data is reused only when its key still matches the settings. Otherwise the
            // export prepares again.
            var data = _data != null && _data.Key == Settings.MeshKey ? _data : null; // the page's own preparation, if it is still the case
            try
            {
                Current = null;
                _checkLight?.Dispose(); _checkDark?.Dispose(); _checkLight = _checkDark = null;
                _island.Clear(_doc, false);
                _seams.Clear(_doc, true);
                _lineMesh?.Dispose(); _lineMesh = null;
                _host?.Dispose(); _host = null;
                _panel = null;
            }
            finally { _released = true; PmpBuilder.DisposeHelpers(this); PmpBuilder.ReleasePage(this); }

            if (!_ok) return;
            // Copies what the export needs into locals, because the page itself is released by
            // now.
            var app = _app; var doc = _doc; var settings = Settings; var bodies = _okBodies;
            // The export waits for a short Forms timer, so it runs after this close callback has
            // returned.
            _exportTimer = new Timer { Interval = 10 };
            _exportTimer.Tick += (_, __) =>
            {
                // Stops and disposes the timer before exporting, so the export runs once.
                _exportTimer.Stop(); _exportTimer.Dispose(); _exportTimer = null;
                try
                {
                    if (ExportPathForTest != null)
                    {
                        // The test path prepares again when the preview was missing or stale, with
                        // the file name as the base name.
                        var d = data ?? RenderExport.Prepare(app, (PartDoc)doc, settings, bodies, System.IO.Path.GetFileNameWithoutExtension(ExportPathForTest));
                        RenderExport.Write(d, settings, ExportPathForTest);
                        LastExport = ExportPathForTest;
                    }
                    else LastExport = RenderExport.ExportWithDialog(app, (PartDoc)doc, settings, bodies, data);
                }
                catch (Exception ex)
                {
                    // A failed export is logged and shown in a message box, and LastExport is
                    // cleared. Errors raised by the message box itself are ignored.
                    Log.Error(Title, "export", ex);
                    LastExport = null;
                    try { app.SendMsgToUser2((Title) + ": " + ex.Message, (int)swMessageBoxIcon_e.swMbWarning, (int)swMessageBoxBtn_e.swMbOk); }
                    catch (COMException) { }
                }
            };
            _exportTimer.Start();
        }

        public void OnSelectionboxListChanged(int Id, int Count)
        {
            Guard(() =>
            {
                // Ignores selections that the page makes itself.
                if (_busy) return;
                // Emptying the face box does nothing, and only a new pick looks up an island.
                if (Id == SelFace) { if (Count > 0) FacePicked(); return; }
                if (Id == SelItems)
                {
                    // A change of export bodies drops an existing preview with a reason.
                    if (_data != null) DropPreview("The bodies changed.");
                    return;
                }
            });
        }

        public void OnNumberboxChanged(int Id, double Value)
        {
            // Apply returns true only when the value reached the settings, and only then does
            // Changed refresh, save and check staleness.
            Guard(() => { if (!_busy && _builder.Apply(Id, Value)) Changed(); });
        }

        public void OnCheckboxCheck(int Id, bool Checked)
        {
            Guard(() => { if (!_busy && _builder.Apply(Id, Checked)) Changed(); });
        }

        public void OnTextboxChanged(int Id, string Text)
        {
            Guard(() => { if (!_busy && _builder.Apply(Id, Text)) Changed(); });
        }

        public void OnComboboxSelectionChanged(int Id, int Item)
        {
            Guard(() => { if (!_busy && _builder.Apply(Id, Item)) Changed(); });
        }

        /// <summary>
        /// Checkable groups are treated like checkboxes, so they use the same Apply path.
        /// </summary>
        public void OnGroupCheck(int Id, bool Checked) => OnCheckboxCheck(Id, Checked);

        public void OnButtonPress(int Id)
        {
            Guard(() =>
            {
                // Check and preview isn't gated by _busy. Other buttons are toggles whose new
                // value comes from Pressed.
                if (Id == BtnCheck) { Check(); return; }
                if (!_busy && _builder.Pressed(Id, out bool v) && _builder.Apply(Id, v)) Changed();
            });
        }

        private void Guard(Action a)
        {
            // Every page and panel callback runs here, so an exception is logged and shown on the
            // page instead of escaping into SOLIDWORKS.
            try { a(); }
            catch (Exception ex) { Log.Error(Title, "page", ex); Show("Unexpected error (see the log): " + ex.Message, true); }
        }

        /// <summary>
        /// Accepts every selection, so the boxes are limited only by their selection filters.
        /// </summary>
        public bool OnSubmitSelection(int Id, object Selection, int SelType, ref string ItemText) => true;
        public void OnUndo() { }
        public void OnRedo() { }
        public bool OnPreview() => true;
        public void OnListboxSelectionChanged(int Id, int Item) { }
        public void OnNumberBoxTrackingCompleted(int Id, double Value) { }
        public void AfterActivation() { }
        public bool OnHelp() { try { SupportLinks.OpenDocs("render-export"); } catch (Exception ex) { Log.Warn("Help", "opening the documentation failed", ex); } return true; }
        public bool OnPreviousPage() => false;
        public bool OnNextPage() => false;
        public void OnWhatsNew() { }
        public bool OnTabClicked(int Id) => true;
        public void OnGroupExpand(int Id, bool Expanded) { }
        public void OnOptionCheck(int Id) { }
        public void OnComboboxEditChanged(int Id, string Text) { }
        public void OnSelectionboxFocusChanged(int Id) { }
        public void OnSelectionboxCalloutCreated(int Id) { }
        public void OnSelectionboxCalloutDestroyed(int Id) { }
        public int OnActiveXControlCreated(int Id, bool Status) => 0;
        public void OnSliderPositionChanged(int Id, double Value) { }
        public void OnSliderTrackingCompleted(int Id, double Value) { }
        public bool OnKeystroke(int Wparam, int Message, int Lparam, int Id) => false;
        public void OnPopupMenuItem(int Id) { }
        public void OnPopupMenuItemUpdate(int Id, ref int retval) { }
        public void OnGainedFocus(int Id) { }
        /// <summary>
        /// Leaving a control ends any edit still in progress in the builder.
        /// </summary>
        public void OnLostFocus(int Id) => Guard(() => _builder.EndEdit(Id));
        public int OnWindowFromHandleControlCreated(int Id, bool Status) => 0;
        public void OnListboxRMBUp(int Id, int PosX, int PosY) { }
    }
}
