/*
 * Keeps blends in sync with their source curves while the user edits a sketch. Attach hooks the
 * sketch-solve event of each part that becomes active; OnSolve records the latest solved sketch
 * and restarts a 300 ms timer, and Tick runs Update only once the left mouse button is up. Update
 * compares a hash of each blend's sources with the stored one, builds replacement geometry for all
 * changed blends first, then rewrites them inside one undo record. The static _updating flag stops
 * the solves caused by these writes from scheduling another update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Rebuilds blends when their source geometry changes after a sketch solve.
    /// </summary>
    internal static class BlendLive
    {
        /// <summary>
        /// Parts already subscribed, so a part made active again is not hooked twice.
        /// </summary>
        private static readonly HashSet<PartDoc> Hooked = new HashSet<PartDoc>();
        private static SldWorks _app;
        private static System.Windows.Forms.Timer _timer;
        /// <summary>
        /// Only the most recent solve is kept; earlier pending requests are overwritten.
        /// </summary>
        private static (ModelDoc2 Doc, string Sketch)? _pending;
        private static bool _updating;

        /// <summary>
        /// Running counts of solves received and updates attempted; LastUpdate describes the
        /// outcome of the latest attempt.
        /// </summary>
        internal static int Solves;
        internal static int Updates;
        internal static string LastUpdate { get; private set; }

        /// <summary>
        /// Follows the sketch solves of the active part and of every part made active later.
        /// </summary>
        internal static void Attach(SldWorks app)
        {
            _app = app;
            app.ActiveModelDocChangeNotify += OnActiveDoc;
            // Hooks the part that is already active, since the change event fires only on later
            // switches.
            OnActiveDoc();
        }

        internal static void Detach()
        {
            if (_app != null)
                try { _app.ActiveModelDocChangeNotify -= OnActiveDoc; } catch (Exception) { }
            foreach (PartDoc part in Hooked)
                try { part.SketchSolveNotify -= OnSolve; } catch (Exception) { }
            Hooked.Clear();
            _timer?.Stop();
            _timer?.Dispose();
            _timer = null;
            _pending = null;
            _app = null;
        }

        private static int OnActiveDoc()
        {
            try
            {
                // Hooked.Add returns false for a known part, which skips a duplicate subscription.
                if (_app?.ActiveDoc is PartDoc part && Hooked.Add(part))
                    part.SketchSolveNotify += OnSolve;
            }
            catch (Exception ex) { Log.Warn("Blend", "live blend", ex); }
            return 0;
        }

        private static int OnSolve(string featName)
        {
            Solves++;
            // Ignores solves caused by this class's own rewrite and solves while a BlendPage is
            // open.
            if (_updating || BlendPage.Current != null) return 0;
            try
            {
                ModelDoc2 doc = _app?.ActiveDoc as ModelDoc2;
                if (doc == null) return 0;
                _pending = (doc, featName);
                if (_timer == null)
                {
                    _timer = new System.Windows.Forms.Timer { Interval = 300 };
                    _timer.Tick += (_, __) => Tick();
                }
                // Restarting on every solve means Tick fires only after 300 ms without a new
                // solve.
                _timer.Stop();
                _timer.Start();
            }
            catch (Exception ex) { Log.Warn("Blend", "live blend", ex); }
            return 0;
        }

        /// <summary>
        /// Waits until the left mouse button is released, so the sketch is read where a drag
        /// finished rather than where it passed.
        /// </summary>
        private static void Tick()
        {
            // Returning without stopping the timer makes it tick again 300 ms later, until the
            // button is released.
            if ((System.Windows.Forms.Control.MouseButtons & System.Windows.Forms.MouseButtons.Left) != 0)
                return;
            _timer.Stop();
            var job = _pending;
            // The job is taken and cleared before Update, so a solve during it queues a fresh one.
            _pending = null;
            if (job == null) return;
            try { Update(job.Value.Doc, job.Value.Sketch); }
            catch (COMException ex) when (ex.HResult == -2147417848) { LastUpdate = "the part was closed before its update"; }
            catch (Exception ex)
            {
                Log.Warn("Blend", "updating blends failed", ex);
                LastUpdate = "failed: " + ex.Message;
            }
        }

        /// <summary>
        /// Rewrites any blend whose source geometry has changed.
        /// </summary>
        internal static void Update(ModelDoc2 doc, string sketchName)
        {
            Updates++;
            Sketch sketch = doc.SketchManager.ActiveSketch;
            Feature sf = sketch as Feature;
            // Updates only when the solved sketch is still the open one, matched by feature name.
            if (sketch == null || sf == null || sf.Name != sketchName)
            {
                LastUpdate = "'" + sketchName + "' is not the open sketch";
                return;
            }
            BlendStore store = BlendSketch.Load(_app, doc, sf);
            if (store.Blends.Count == 0)
            {
                LastUpdate = "'" + sketchName + "': no blends";
                return;
            }
            var by = BlendSketch.Index(sketch);
            var plans = new List<(BlendDefinition B, List<List<BlendEntity>> W, string Src)>();
            bool dirty = false;
            int refused = 0;
            int failed = 0;
            // Iterates over a copy because blends can be removed from the store inside the loop.
            foreach (BlendDefinition b in store.Blends.ToList())
            {
                var outputs = BlendSketch.Outputs(by, b);
                // A blend whose output was changed or partly deleted is skipped; if it never had
                // an output hash recorded it is dropped from the store.
                if (outputs != BlendSketch.OutputState.Intact) { refused++; if (b.OutputHash == null) { store.Blends.Remove(b); dirty = true; } continue; }
                // The first intact reading of an output records its hash as the baseline.
                if (b.OutputHash == null) { b.OutputHash = BlendSketch.OutputHash(BlendSketch.Find(by, b.Output)); dirty = true; }
                var A = BlendSketch.Find(by, b.Start);
                var Z = BlendSketch.Find(by, b.End);
                // Skips quietly when any source segment can no longer be found.
                if (A.Count != b.Start.Count || Z.Count != b.End.Count) continue;
                string hash = Hash(A.Concat(Z));
                // The first time a blend is seen its current sources become the baseline and
                // nothing is rebuilt.
                if (b.SourceHash == null) { b.SourceHash = hash; dirty = true; continue; }
                if (hash == b.SourceHash) continue;
                try
                {
                    // Every replacement is built before any is written, so a failing build leaves
                    // the sketch untouched for that blend.
                    List<List<BlendEntity>> want = SketchBlend.Build(BlendSketch.Chains(A), BlendSketch.Chains(Z), b.Settings);
                    plans.Add((b, want, hash));
                }
                catch (Exception ex)
                {
                    Log.Warn("Blend", "a blend in '" + sketchName + "' could not follow its sources", ex);
                    failed++;
                }
            }
            string withheld = refused == 0 ? "" : string.Format(", {0} let go (an in-between deleted or changed)", refused);
            if (failed > 0) withheld += string.Format(", {0} could not follow changed sources", failed);

            if (plans.Count == 0)
            {
                // Baselines or removals recorded above are still saved even when nothing is
                // rewritten.
                if (dirty) BlendSketch.Save(_app, doc, sf, store, out _);
                LastUpdate = "'" + sketchName + (failed == 0 ? "': sources unchanged" : "': no blend updated") + withheld;
                return;
            }
            // Set before writing so solves raised by Delete and Write are ignored by OnSolve.
            _updating = true;
            ModelDocExtension ext = doc.Extension;
            // Groups every rewrite and the store save into one undo step named "Blend update".
            ext.StartRecordingUndoObject();
            try
            {
                foreach (var (b, want, src) in plans)
                {
                    // Old output is removed before the new one is written, and both hashes are
                    // stored so the next solve sees no change.
                    BlendSketch.Delete(doc, sketch, b.Output);
                    b.Output = BlendSketch.Write(doc, want, b.Settings, out string outHash);
                    b.OutputHash = outHash;
                    b.SourceHash = src;
                }
                BlendSketch.Save(_app, doc, sf, store, out _);
                LastUpdate = string.Format("'{0}': {1} blend(s) updated{2}", sketchName, plans.Count, withheld);
            }
            finally
            {
                try { ext.FinishRecordingUndoObject2("Blend update", false); doc.ClearSelection2(true); doc.GraphicsRedraw2(); }
                catch (Exception ex) { Log.Warn("Blend", "finishing a live update failed", ex); }
                finally { _updating = false; }
            }
        }

        /// <summary>
        /// Builds a text form of each segment in order and returns its SHA-1 in Base64; any change
        /// in kind, point, fit point, count or order changes the result. Unreadable segments
        /// contribute "?;".
        /// </summary>
        internal static string Hash(IEnumerable<SketchSegment> segments)
        {
            StringBuilder sb = new StringBuilder();
            foreach (SketchSegment seg in segments)
            {
                BlendSegment g = BlendSketch.Read(seg);
                if (g == null) { sb.Append("?;"); continue; }
                sb.Append((int)g.Kind).Append(':');
                foreach (Vec2 p in g.Points ?? new Vec2[0])
                    sb.Append(p.X.ToString("F6", System.Globalization.CultureInfo.InvariantCulture)).Append(',').Append(p.Y.ToString("F6", System.Globalization.CultureInfo.InvariantCulture)).Append(' ');
                if (g.Fit != null) foreach (Vec2 p in g.Fit)
                    sb.Append('f').Append(p.X.ToString("F6", System.Globalization.CultureInfo.InvariantCulture)).Append(',').Append(p.Y.ToString("F6", System.Globalization.CultureInfo.InvariantCulture));
                sb.Append(';');
            }
            using (var sha = System.Security.Cryptography.SHA1.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString())));
        }
    }
}
