/* The start: does what the host program does to start the add-in, on the host stand-in. It opens
   the part file named on the command line, connects the add-in and shows one window: the command
   group's items as buttons (a click calls the named callback, the enable callback greys it) and the
   host's Rebuild, Undo and Exit Sketch (while a sketch is open), the part's bodies, faces, edges and
   sketches to select (the open sketch marked; double-click: edit a sketch; right-click: the add-in's
   popup items; a click on what the page's focused box holds takes it out), and the feature tree with
   each feature's bodies (right-click a macro feature: Edit Feature). Pages and task panes open as
   their own windows; closing the window disconnects the add-in. */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using HostStandIn;
using SolidWorks.Interop.sldworks;

namespace Host
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            var app = new App { ShowWindows = true };
            // the host's answer codes: 3 No, 4 OK, 6 Yes; buttons 5 Yes/No; icons 1 warning, 3 question, 4 stop
            app.Answer = (text, icon, buttons) => MessageBox.Show(text, "Host",
                buttons == 5 ? MessageBoxButtons.YesNo : MessageBoxButtons.OK,
                icon == 4 ? MessageBoxIcon.Error : icon == 1 ? MessageBoxIcon.Warning
                    : icon == 3 ? MessageBoxIcon.Question : MessageBoxIcon.Information) switch
            {
                DialogResult.Yes => 6,
                DialogResult.No => 3,
                _ => 4
            };
            if (args.Length > 0) app.Open(args[0]);
            var addin = new AdvancedSurfaceTools.AddIn();
            addin.ConnectToSW(app, 1);
            var window = new HostWindow(app);
            window.FormClosed += (s, e) => { app.Page?.Cancel(); addin.DisconnectFromSW(); };
            Application.Run(window);
        }
    }

    class HostWindow : Form
    {
        readonly App _app;
        readonly Dictionary<Button, CmdItem> _buttons = new Dictionary<Button, CmdItem>();
        readonly ListBox _entities = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        readonly TreeView _tree = new TreeView { Dock = DockStyle.Right, Width = 380 };
        readonly List<object> _shown = new List<object>();
        readonly Button _rebuild = new Button { Text = "Rebuild", Width = 180 }, _undo = new Button { Text = "Undo", Width = 180 },
            _exit = new Button { Text = "Exit Sketch", Width = 180 };
        string _signature;

        public HostWindow(App app)
        {
            _app = app;
            Text = "Host stand-in";
            Size = new Size(1100, 700);
            var commands = new FlowLayoutPanel { Dock = DockStyle.Left, Width = 200, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
            var tips = new ToolTip();
            foreach (var item in app.Commands.Groups.SelectMany(g => g.Items).Where(i => i.MenuTBOption != 0))
            {
                var button = new Button { Text = item.Name, Width = 180 };
                tips.SetToolTip(button, item.Hint);
                button.Click += (s, e) => Run(() => app.Call(item.Callback));
                commands.Controls.Add(button);
                _buttons[button] = item;
            }
            _rebuild.Click += (s, e) => Run(() => ((PartDocument)_app.ActiveDoc).Rebuild());
            _undo.Click += (s, e) => Run(() => ((PartDocument)_app.ActiveDoc).Undo());
            // the host leaves a sketch through the command that opened it
            _exit.Click += (s, e) => Run(() =>
            {
                var sketches = ((ModelDoc2)_app.ActiveDoc).SketchManager;
                if (sketches.ActiveSketch.Is3D()) sketches.Insert3DSketch(true); else sketches.InsertSketch(true);
            });
            commands.Controls.AddRange(new Control[] { _rebuild, _undo, _exit });
            _entities.SelectedIndexChanged += (s, e) => { if (_entities.SelectedIndex >= 0) Run(() => Select(_shown[_entities.SelectedIndex])); };
            // a sketch double-clicked opens for editing
            _entities.DoubleClick += (s, e) => { if (_entities.SelectedIndex >= 0 && _shown[_entities.SelectedIndex] is Feature) Run(((ModelDoc2)_app.ActiveDoc).EditSketch); };
            _entities.ContextMenuStrip = new ContextMenuStrip();
            _entities.ContextMenuStrip.Opening += (s, e) => e.Cancel = Popup(_entities.ContextMenuStrip) == 0;
            // a macro feature right-clicked in the tree: the host's Edit Feature calls its edit
            _tree.ContextMenuStrip = new ContextMenuStrip();
            _tree.ContextMenuStrip.Opening += (s, e) =>
            {
                _tree.ContextMenuStrip.Items.Clear();
                if (_tree.GetNodeAt(_tree.PointToClient(Cursor.Position))?.Tag is MacroFeature f)
                    _tree.ContextMenuStrip.Items.Add("Edit Feature", null, (s2, e2) => Run(() => f.Edit()));
                e.Cancel = _tree.ContextMenuStrip.Items.Count == 0;
            };
            Controls.Add(_entities);
            Controls.Add(_tree);
            Controls.Add(commands);
            var timer = new Timer { Interval = 1000 };
            timer.Tick += (s, e) => Tick();
            timer.Start();
            Tick();
        }

        void Run(Action action)
        {
            try { action(); }
            catch (Exception e) { MessageBox.Show(e.ToString(), "Host: the add-in failed"); }
            Tick();
        }

        // the add-in's callbacks answer 1 enabled, 0 disabled, 4 hidden
        int State(string callback)
        {
            try { return Convert.ToInt32(_app.Call(callback)); }
            catch (Exception) { return 0; }
        }

        void Tick()
        {
            foreach (var pair in _buttons) pair.Key.Enabled = State(pair.Value.Enable) == 1;
            var doc = _app.ActiveDoc as ModelDoc2;
            _rebuild.Enabled = _undo.Enabled = doc != null;
            _exit.Enabled = doc?.SketchManager.ActiveSketch != null;
            var features = Features(doc).ToList();
            // the bodies themselves too: a rebuild makes them anew, and the list must hold the part's own
            string signature = doc?.GetTitle() + "|" + string.Join("|", features.Select(f => f.Name + ":" + f.GetFaceCount() + ":" + All((f.GetSpecificFeature2() as Sketch)?.GetSketchSegments()).Length))
                + "|" + string.Join(",", All((doc as PartDoc)?.GetBodies2(-1, false)).Select(b => b.GetHashCode())) + "|" + doc?.SketchManager.ActiveSketch?.GetHashCode();
            if (signature == _signature) return;
            _signature = signature;
            Text = "Host stand-in: " + (doc?.GetTitle() ?? "no part");
            ShowEntities(doc, features);
            ShowTree(features);
        }

        static IEnumerable<Feature> Features(ModelDoc2 doc)
        {
            for (var f = doc?.FirstFeature() as Feature; f != null; f = f.GetNextFeature() as Feature) yield return f;
        }

        static object[] All(object o) => o as object[] ?? new object[0];

        void ShowEntities(ModelDoc2 doc, List<Feature> features)
        {
            _shown.Clear();
            _entities.Items.Clear();
            void Add(object entity, string text) { _shown.Add(entity); _entities.Items.Add(text); }
            var bodies = All((doc as PartDoc)?.GetBodies2(-1, false)).Cast<Body2>().ToList();
            foreach (var (body, b) in bodies.Select((x, i) => (x, i + 1)))
            {
                Add(body, $"body {b}: {body.Name}");
                foreach (var (face, i) in All(body.GetFaces()).Cast<Face2>().Select((x, i) => (x, i + 1)))
                    Add(face, $"body {b} face {i}: area {face.GetArea():G4}");
                foreach (var (edge, i) in All(body.GetEdges()).Select((x, i) => (x, i + 1)))
                    Add(edge, $"body {b} edge {i}");
            }
            foreach (var f in features)
                if (f.GetSpecificFeature2() is Sketch sketch)
                {
                    Add(f, "sketch " + f.Name + (sketch == doc.SketchManager.ActiveSketch ? " (open)" : ""));
                    foreach (var (segment, i) in All(sketch.GetSketchSegments()).Cast<SketchSegment>().Select((x, i) => (x, i + 1)))
                        Add(segment, $"  {f.Name} segment {i}: length {segment.GetLength():G4}");
                }
        }

        void ShowTree(List<Feature> features)
        {
            _tree.BeginUpdate();
            _tree.Nodes.Clear();
            foreach (var f in features)
            {
                var node = _tree.Nodes.Add(f.Name + " (" + f.GetTypeName2() + ")");
                node.Tag = f;
                var faces = All(f.GetFaces()).Cast<Face2>().ToList();
                var bodies = new List<Body2>();
                foreach (var face in faces)
                    if (!bodies.Any(b => _app.IsSame(b, face.GetBody()) == 1)) bodies.Add(face.GetBody());
                foreach (var body in bodies)
                {
                    var mine = faces.Where(x => _app.IsSame(x.GetBody(), body) == 1).ToList();
                    var box = (double[])body.GetBodyBox();
                    node.Nodes.Add($"{body.Name}: {mine.Count} faces, area {mine.Sum(x => x.GetArea()):G4}, box " +
                        string.Join(" ", box.Select(v => v.ToString("G4"))));
                }
            }
            _tree.ExpandAll();
            _tree.EndUpdate();
        }

        /// <summary>A user's pick: into the page's focused selection box (out of it when it is there), or else into the selection (added to it with Ctrl).</summary>
        void Select(object entity)
        {
            var page = _app.Page;
            if (page?.FocusedBox != null) { page.Pick(page.FocusedBox.Id, entity); return; }
            var doc = (ModelDoc2)_app.ActiveDoc;
            doc.Extension.MultiSelect2(new[] { entity }, (ModifierKeys & Keys.Control) != 0, ((SelectionMgr)doc.SelectionManager).CreateSelectData());
        }

        // the popup items registered for the picked entity's kind: sketch segments 10
        int Popup(ContextMenuStrip menu)
        {
            menu.Items.Clear();
            int type = _entities.SelectedIndex >= 0 && _shown[_entities.SelectedIndex] is SketchSegment ? 10 : -1;
            foreach (var p in _app.PopupItems.Where(p => p.SelectType == type))
            {
                int state = State(p.Update);
                if (state == 4) continue;
                menu.Items.Add(p.Item, null, (s, e) => Run(() => _app.Call(p.Callback))).Enabled = state == 1;
            }
            return menu.Items.Count;
        }
    }
}
