/*
 * Draws a shaded preview mesh and coloured line sets into the host model's viewport, using raw
 * OpenGL through opengl32 and extension functions resolved at run time. The drawing happens in the
 * viewport's per-frame BufferSwap notification. Show and ShowLines pin the caller's arrays once
 * and request a redraw. OnSwap then reads those pinned pointers every frame until Clear,
 * ClearLines or Dispose frees them. Each frame saves the host's program, VAO, buffer bindings and
 * pushable attribute state, and turns off the host's generic arrays. It then draws an optional
 * stencil reveal, the lit mesh and the lines, and restores everything in reverse. Any OpenGL error
 * or exception sets a static flag that stops drawing in every instance for the rest of the
 * session.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
namespace AdvancedSurfaceTools
{
// =========================================================
// Draws the preview as a shaded mesh, in the model's own render
// event.
//
// Why: GraphicsRedraw does not paint an overlay into the
// viewport at all. Its own overlay samples show as coloured
// rectangles in the command manager and a text window - none in
// the viewport. So a mesh cannot ride an overlay; it has to be
// drawn where the model is drawn, from the event that fires once
// per frame.
//
// ModelViewNotifyEvents.BufferSwap fires after the model is
// drawn and before the buffers swap, i.e. in the middle of the
// frame, with a good OpenGL context current. That is the place
// to draw - and it is the reason this is native interop rather
// than the 2012-era CLR class, which needs an OpenGL context
// that the host is not guaranteed to provide.
// =========================================================
public sealed class OverlayMesh : IDisposable
{
    readonly ModelDoc2 _doc;
    /// <summary>
    /// Views whose BufferSwapNotify carries _handler. Dispose unhooks the handler from each of them
    /// and then empties the list.
    /// </summary>
    readonly List<ModelView> _views = new List<ModelView>();
    readonly DModelViewEvents_BufferSwapNotifyEventHandler _handler;

    // Swapped in and out, never shared - the mesh and its
    // replacement are both plain float[]s, so the event's pinned
    // pointers stay valid for its whole duration.
    Pinned _mesh;
    /// <summary>
    /// Mesh of the surface the proposal replaces. It is pinned only when it has triangles, and
    /// OnSwap runs the reveal passes with it only when the framebuffer also has stencil bits.
    /// </summary>
    Pinned _replaced;
    /// <summary>
    /// Mesh colour as 0..1 floats, unpacked by Show from the low three bytes of an int, with red in
    /// the lowest byte.
    /// </summary>
    float _r, _g, _b;
    /// <summary>
    /// Set once by Dispose. After that, Show and ShowLines return at once, so nothing is pinned
    /// again once the handler has been unhooked.
    /// </summary>
    bool _disposed;

    // Lines - the named selections in their own colours - are a
    // second queue, drawn in the same event. Unlike the mesh they
    // are not transient: the queue replaces itself every time the
    // viewport changes, so what is set here stays set until it is
    // replaced, and a run of it runs through many frames.
    readonly Dictionary<long, LineSet> _lineSets = new Dictionary<long, LineSet>();

    /// <summary>
    /// One pinned array of segment endpoints in one colour. Points holds xyz floats, two vertices
    /// per piece. Vertices is Points.Length / 3, and Runs counts the input runs that had at least
    /// two points.
    /// </summary>
    sealed class LineSet
    {
        public float[] Points;
        /// <summary>
        /// Pinned in ShowLines and freed only in ReleaseLines, so the address OnSwap passes to
        /// glVertexPointer stays fixed across every frame in between.
        /// </summary>
        public GCHandle Handle;
        public int Vertices;
        public int Runs;
        public float R, G, B;
    }
    public float LineWidth = 1.5f; // the width every line set is drawn with

    /// <summary>Hooks the frame event of the document's active view; Dispose unhooks it.</summary>
    public OverlayMesh(ModelDoc2 doc)
    {
        _doc = doc;
        _handler = OnSwap;
        if (doc?.ActiveView is ModelView view)
        {
            view.BufferSwapNotify += _handler;
            _views.Add(view);
        }
    }
    /// <summary>
    /// Log-once flags. They are static, so the first instance to draw logs for the whole session.
    /// </summary>
    static bool _genericLogged;
    static bool _stateLogged;
    /// <summary>
    /// Pins a mesh's position, normal and index arrays so their addresses can go straight to the
    /// fixed-function pointer calls. The addresses stay fixed until Free.
    /// </summary>
    sealed class Pinned
    {
        GCHandle _p, _n, _t;
        public readonly int Count;
        public Pinned(PreviewMesh m)
        {
            _p = GCHandle.Alloc(m.Positions, GCHandleType.Pinned);
            _n = GCHandle.Alloc(m.Normals, GCHandleType.Pinned);
            _t = GCHandle.Alloc(m.Indices, GCHandleType.Pinned);
            // This is the index count, not the triangle count: glDrawElements draws Count / 3
            // triangles from it, e.g. 36 indices for 12 triangles.
            Count = m.Indices.Length;
        }
        public IntPtr P { get { return _p.AddrOfPinnedObject(); } }
        public IntPtr N { get { return _n.AddrOfPinnedObject(); } }
        public IntPtr T { get { return _t.AddrOfPinnedObject(); } }
        /// <summary>
        /// Each handle is checked before it is freed, so calling Free a second time does nothing.
        /// </summary>
        public void Free()
        {
            if (_p.IsAllocated) _p.Free();
            if (_n.IsAllocated) _n.Free();
            if (_t.IsAllocated) _t.Free();
        }
    }

    // Mid-event failures abort SOLIDWORKS rather than throwing, so
    // a bad draw must be refused up front, once.
    public static bool Unusable { get; private set; }

    // The default framebuffer's GL_STENCIL_BITS as last read,
    // or -1 if it has not been read yet.
    public static int StencilBits { get; private set; } = -1;
    /// <summary>
    /// Draws counts frames finished without an OpenGL error. LastDrawMs is the time the last such
    /// frame spent in OnSwap, from the context check to the restored state.
    /// </summary>
    public int Draws { get; private set; }
    public double LastDrawMs { get; private set; }
    public bool Showing { get { return _mesh != null; } }
    /// <summary>
    /// Totals across every set. LineRuns sums each set's runs. LinePieces halves each set's vertex
    /// count, since every piece has two endpoints.
    /// </summary>
    public int LineRuns { get { int n = 0; foreach (var s in _lineSets.Values) n += s.Runs; return n; } }
    public int LinePieces { get { int n = 0; foreach (var s in _lineSets.Values) n += s.Vertices / 2; return n; } }

    /// <summary>
    /// The model's own silhouette lines are drawn at natural depth,
    /// so any line that follows a silhouette edge lands at exactly
    /// the same depth and the GPU's Z-test drops it on or off
    /// around small floating-point differences — producing the
    /// "interrupted / repeating" lines.  This pulls every submitted
    /// line toward the camera by a small NDC amount, so it always
    /// passes the LEQUAL depth test and draws consistently.
    /// </summary>
    public static double LineDepthBias = 0.0005;
    /// <summary>
    /// When true, the host's element-buffer binding is put back after the draw. When false, the
    /// binding left is whatever rebinding the host's VAO brings back.
    /// </summary>
    internal static bool RestoreElementBuffer = true;

    // =====================================================
    // The draw, and the bindings it leans on.
    //
    // Everything here was learned by measuring, not reading the
    // spec:
    //
    //  - SW 2025 draws its own geometry through GENERIC vertex
    //    arrays. Caught live, it had sixteen enabled and pointed
    //    at its own memory at the BufferSwap event - after this
    //    one had pushed client state, after it had pinned its
    //    arrays. Because they were pointed at SOLIDWORKS' memory,
    //    disabling them let the fixed-function pipeline read that
    //    memory as vertices: the mesh appeared, and then
    //    SOLIDWORKS closed. So every generic array is saved and
    //    switched off here, and switched back on after - the
    //    event's pointers are plain floats and would be read as
    //    attributes otherwise.
    //
    //  - the program, the VAO and both buffer bindings are saved
    //    and restored too: GL_CURRENT_PROGRAM and
    //    GL_VERTEX_ARRAY_BINDING are not covered by GL_ALL_ATTRIB_BITS.
    //
    //  - a GL_STENCIL_BITS of 0 means the default framebuffer has
    //    no stencil at all (measured on an ATI Radeon HD 8570), so
    //    the reveal - and the path that depends on it - are only
    //    taken when there is a stencil buffer to write.
    // =====================================================
    const uint GL_DEPTH_TEST = 0x0B71;
    const uint GL_LEQUAL = 0x0203;
    const uint GL_ALWAYS = 0x0207;
    const uint GL_EQUAL = 0x0202;
    const uint GL_KEEP = 0x1E00;
    const uint GL_REPLACE = 0x1E01;
    const uint GL_ZERO = 0;
    const uint GL_STENCIL_TEST = 0x0B90;
    const uint GL_STENCIL_BITS = 0x0D57;
    const uint GL_LIGHTING = 0x0B50;
    const uint GL_LIGHT0 = 0x4000;
    const uint GL_TEXTURE_2D = 0x0DE1;
    const uint GL_BLEND = 0x0BE2;
    const uint GL_CULL_FACE = 0x0B44;
    const uint GL_NORMALIZE = 0x0BA1;
    const uint GL_COLOR_MATERIAL = 0x0B57;
    const uint GL_POLYGON_OFFSET_FILL = 0x8037;
    const uint GL_SMOOTH = 0x1D01;
    const uint GL_LIGHT_MODEL_TWO_SIDE = 0x0B52;
    const uint GL_LIGHT_MODEL_AMBIENT = 0x0B53;
    const uint GL_POSITION = 0x1203;
    const uint GL_DIFFUSE = 0x1201;
    const uint GL_SPECULAR = 0x1202;
    const uint GL_SHININESS = 0x1601;
    const uint GL_FRONT_AND_BACK = 0x0408;
    const uint GL_AMBIENT_AND_DIFFUSE = 0x1602;
    const uint GL_VERTEX_ARRAY = 0x8074;
    const uint GL_NORMAL_ARRAY = 0x8075;
    const uint GL_LINES = 0x0001;
    const uint GL_TRIANGLES = 0x0004;
    const uint GL_QUADS = 0x0007;
    const uint GL_FLOAT = 0x1406;
    const uint GL_UNSIGNED_INT = 0x1405;
    const uint GL_PROJECTION_MATRIX = 0x0BA7;
    const uint GL_PROJECTION = 0x1701;
    const uint GL_MODELVIEW = 0x1700;
    const uint GL_ALL_ATTRIB_BITS = 0x000FFFFF;
    const uint GL_CLIENT_ALL_ATTRIB_BITS = 0xFFFFFFFF;
    const uint GL_CURRENT_PROGRAM = 0x8B8D;
    const uint GL_VERTEX_ARRAY_BINDING = 0x85B5;
    const uint GL_ARRAY_BUFFER = 0x8892;
    const uint GL_ELEMENT_ARRAY_BUFFER = 0x8893;
    const uint GL_ARRAY_BUFFER_BINDING = 0x8894;
    const uint GL_ELEMENT_ARRAY_BUFFER_BINDING = 0x8895;
    const uint GL_VERSION = 0x1F02;
    const uint GL_RENDERER = 0x1F01;
    const uint GL_MAX_VERTEX_ATTRIBS = 0x8869;
    const uint GL_VERTEX_ATTRIB_ARRAY_ENABLED = 0x8622;
    const uint GL_COLOR_ARRAY = 0x8076;
    const uint GL_INDEX_ARRAY = 0x8077;
    const uint GL_TEXTURE_COORD_ARRAY = 0x8078;
    const uint GL_EDGE_FLAG_ARRAY = 0x8079;
    const uint GL_FOG_COORD_ARRAY = 0x8457;
    const uint GL_SECONDARY_COLOR_ARRAY = 0x845E;
    const uint GL_FILL = 0x1B02;

    /// <summary>
    /// Plain opengl32 exports. They act on whichever context is current on the calling thread,
    /// which is why OnSwap checks for one before any of them runs.
    /// </summary>
    [DllImport("opengl32.dll")] static extern IntPtr wglGetCurrentContext();
    [DllImport("opengl32.dll")] static extern IntPtr wglGetProcAddress(string name);
    [DllImport("opengl32.dll")] static extern uint glGetError();
    [DllImport("opengl32.dll")] static extern IntPtr glGetString(uint name);
    [DllImport("opengl32.dll")] static extern void glGetIntegerv(uint pname, int[] p);
    [DllImport("opengl32.dll")] static extern void glGetDoublev(uint pname, double[] p);
    [DllImport("opengl32.dll")] static extern void glPushAttrib(uint mask);
    [DllImport("opengl32.dll")] static extern void glPopAttrib();
    [DllImport("opengl32.dll")] static extern void glPushClientAttrib(uint mask);
    [DllImport("opengl32.dll")] static extern void glPopClientAttrib();
    [DllImport("opengl32.dll")] static extern void glEnable(uint cap);
    [DllImport("opengl32.dll")] static extern void glDisable(uint cap);
    [DllImport("opengl32.dll")] static extern void glDepthMask(byte flag);
    [DllImport("opengl32.dll")] static extern void glDepthFunc(uint func);
    [DllImport("opengl32.dll")] static extern void glDepthRange(double near, double far);
    [DllImport("opengl32.dll")] static extern void glColorMask(byte r, byte g, byte b, byte a);
    [DllImport("opengl32.dll")] static extern void glStencilMask(uint mask);
    [DllImport("opengl32.dll")] static extern void glStencilFunc(uint func, int reference, uint mask);
    [DllImport("opengl32.dll")] static extern void glStencilOp(uint sfail, uint dpfail, uint dppass);
    [DllImport("opengl32.dll")] static extern void glMatrixMode(uint mode);
    [DllImport("opengl32.dll")] static extern void glPushMatrix();
    [DllImport("opengl32.dll")] static extern void glPopMatrix();
    [DllImport("opengl32.dll")] static extern void glLoadIdentity();
    [DllImport("opengl32.dll")] static extern void glBegin(uint mode);
    [DllImport("opengl32.dll")] static extern void glEnd();
    [DllImport("opengl32.dll")] static extern void glVertex3d(double x, double y, double z);
    [DllImport("opengl32.dll")] static extern void glPolygonOffset(float factor, float units);
    [DllImport("opengl32.dll")] static extern void glShadeModel(uint mode);
    [DllImport("opengl32.dll")] static extern void glLightModeli(uint pname, int param);
    [DllImport("opengl32.dll")] static extern void glLightModelfv(uint pname, float[] p);
    [DllImport("opengl32.dll")] static extern void glLightfv(uint light, uint pname, float[] p);
    [DllImport("opengl32.dll")] static extern void glMaterialfv(uint face, uint pname, float[] p);
    [DllImport("opengl32.dll")] static extern void glMaterialf(uint face, uint pname, float p);
    [DllImport("opengl32.dll")] static extern void glColorMaterial(uint face, uint mode);
    [DllImport("opengl32.dll")] static extern void glColor3f(float r, float g, float b);
    [DllImport("opengl32.dll")] static extern void glEnableClientState(uint array);
    [DllImport("opengl32.dll")] static extern void glVertexPointer(int size, uint type, int stride, IntPtr p);
    [DllImport("opengl32.dll")] static extern void glNormalPointer(uint type, int stride, IntPtr p);
    [DllImport("opengl32.dll")] static extern void glDrawElements(uint mode, int count, uint type, IntPtr indices);
    [DllImport("opengl32.dll")] static extern void glDrawArrays(uint mode, int first, int count);
    [DllImport("opengl32.dll")] static extern void glLineWidth(float width);
    [DllImport("opengl32.dll")] static extern void glDisableClientState(uint array);
    [DllImport("opengl32.dll")] static extern void glPolygonMode(uint face, uint mode);

    // The bindings are fetched once each, by name - they are not
    // plain opengl32 exports.
    static class Ext
    {
        /// <summary>
        /// Resolves a function through wglGetProcAddress and wraps it as a delegate of type T. It
        /// returns null when the driver gives no address for that name.
        /// </summary>
        static T Get<T>(string name) where T : class
        {
            IntPtr p = wglGetProcAddress(name);
            return p == IntPtr.Zero ? null : Marshal.GetDelegateForFunctionPointer(p, typeof(T)) as T;
        }

        delegate void U1(uint a);
        delegate void U2(uint a, uint b);

        static U1 _use;
        /// <summary>
        /// Each wrapper resolves its function on first use and caches the delegate. While
        /// resolution fails, the field stays null: the lookup is tried again on the next call, and
        /// the call itself is skipped.
        /// </summary>
        public static void UseProgram(uint p) { var f = _use != null ? _use : (_use = Get<U1>("glUseProgram")); if (f != null) f(p); }

        static U1 _vao;
        public static void BindVertexArray(uint v) { var f = _vao != null ? _vao : (_vao = Get<U1>("glBindVertexArray")); if (f != null) f(v); }

        static U1 _attribOff, _attribOn;
        public static void DisableVertexAttribArray(uint a) { var f = _attribOff != null ? _attribOff : (_attribOff = Get<U1>("glDisableVertexAttribArray")); if (f != null) f(a); }
        public static void EnableVertexAttribArray(uint a) { var f = _attribOn != null ? _attribOn : (_attribOn = Get<U1>("glEnableVertexAttribArray")); if (f != null) f(a); }

        delegate void GetAttrib(uint index, uint pname, [Out] int[] p);
        static GetAttrib _getAttrib;

        // Returns false if the binding could not be resolved, so the
        // caller can refuse rather than guess.
        public static bool GetVertexAttribiv(uint index, uint pname, int[] p)
        {
            var f = _getAttrib != null ? _getAttrib : (_getAttrib = Get<GetAttrib>("glGetVertexAttribiv"));
            // Unlike the other wrappers, this one reports a failed lookup. EnabledGenericArrays
            // must then stop rather than trust a value the driver never wrote.
            if (f == null) return false;
            f(index, pname, p);
            return true;
        }

        static U2 _buf;
        public static void BindBuffer(uint target, uint b) { var f = _buf != null ? _buf : (_buf = Get<U2>("glBindBuffer")); if (f != null) f(target, b); }
    }

    /// <summary>Several runs of points in one colour, one call. Each run is drawn as straight
    /// pieces between its own points and, when closed, back round to its start. For named
    /// lines, which are already an exact set of points in the model's own space — so,
    /// unlike the mesh, they need no tessellation and no tolerance to go with it.</summary>
    public void ShowLines(IEnumerable<(IList<Vec3> Pts, bool Closed)> runs, int colour, bool redraw = true, long set = 0)
    {
        if (_disposed) return;
        ReleaseLines(set); // this run's own set; other runs stay

        // A flat float list: each piece adds six floats, its start point and its end point.
        var pts = new List<float>();
        int n = 0;
        foreach (var (line, closed) in runs)
        {
            int m = line.Count;
            // A run with fewer than two points gives no piece and is not counted in Runs.
            if (m < 2) continue;
            n++;
            // A chain of 4 gives 3 pieces, or 4 with a closing piece back to the start.
            for (int i = 0; i + 1 < m || (closed && i < m); i++)
            {
                var p = line[i];
                // The modulo only matters for the closing piece: with m = 4 and closed, i = 3
                // pairs line[3] with line[0].
                var q = line[(i + 1) % m];
                // Model coordinates are narrowed to float to match the GL_FLOAT pointer that
                // OnSwap sets.
                pts.Add((float)p.X); pts.Add((float)p.Y); pts.Add((float)p.Z);
                pts.Add((float)q.X); pts.Add((float)q.Y); pts.Add((float)q.Z);
            }
        }
        // If every run was too short, nothing is stored, so the ReleaseLines above leaves this set
        // removed. Passing no usable runs therefore clears the set.
        if (pts.Count > 0)
        {
            // Example: colour 0x0080FF gives R = 1, G = 128/255 (about 0.5) and B = 0.
            var s = new LineSet
            {
                Points = pts.ToArray(),
                Runs = n,
                R = (colour & 0xff) / 255f,
                G = ((colour >> 8) & 0xff) / 255f,
                B = ((colour >> 16) & 0xff) / 255f
            };
            s.Handle = GCHandle.Alloc(s.Points, GCHandleType.Pinned); // pinned once, not once a frame
            s.Vertices = s.Points.Length / 3;
            // Keyed by set, so a later call with the same key replaces this set and leaves other
            // keys untouched.
            _lineSets[set] = s;
        }
        // Unlike in ClearLines, this redraw is not wrapped, so an exception from GraphicsRedraw2
        // reaches the caller.
        if (redraw) ((IModelDoc2)_doc).GraphicsRedraw2();
    }

    /// <summary>Remove one set's lines (or every set), and request a redraw so the viewport stops showing them.
    /// ShowLines only ever adds or replaces a set, never removes one — so a caller that drops a set
    /// (with nothing to draw in its place, e.g. a selection-filtered run finding no faces) has no way to
    /// clear what it was last showing until the next time something redraws and the overlay disposes. This
    /// is that way: also guards a re-entrant overlay (e.g. during document shutdown) rather than throwing.</summary>
    public void ClearLines(bool redraw = true, long? set = null)
    {
        // Returns without a redraw when there is nothing to remove: either no sets exist, or the
        // named set is absent. A null set means every set.
        if (_lineSets.Count == 0 || (set.HasValue && !_lineSets.ContainsKey(set.Value))) return;
        ReleaseLines(set);
        if (redraw) { try { ((IModelDoc2)_doc).GraphicsRedraw2(); } catch (Exception) { } }
    }
 
    void ReleaseLines(long? set = null)
    {
        // The keys are copied first because entries are removed while the loop runs.
        foreach (var key in new List<long>(_lineSets.Keys))
            if (!set.HasValue || key == set.Value)
            {
                var ls = _lineSets[key];
                if (ls.Handle.IsAllocated) ls.Handle.Free();
                _lineSets.Remove(key);
            }
    }
 
    public void Show(PreviewMesh mesh, int colour, PreviewMesh replaced = null)
    {
        // The previous mesh and replaced mesh are freed first, so at most one pair is pinned at a
        // time.
        if (_disposed) return;
        Release();
        // A null or empty mesh still triggers a redraw, so the previous preview leaves the
        // viewport.
        if (mesh == null || mesh.TriangleCount == 0) { ((IModelDoc2)_doc).GraphicsRedraw2(); return; }
        _mesh = new Pinned(mesh);
        // A replaced mesh with no triangles is treated as absent, which switches the reveal passes
        // off.
        _replaced = replaced != null && replaced.TriangleCount > 0 ? new Pinned(replaced) : null;
        _r = (colour & 0xff) / 255f;
        _g = ((colour >> 8) & 0xff) / 255f;
        _b = ((colour >> 16) & 0xff) / 255f;
        ((IModelDoc2)_doc).GraphicsRedraw2();
    }

    public void Clear()
    {
        // Only the mesh is cleared; line sets stay. With no mesh showing, the method returns
        // without a redraw.
        if (_mesh == null) return;
        Release();
        try { ((IModelDoc2)_doc).GraphicsRedraw2(); } catch (Exception) { }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Read before anything is released, so the redraw below happens only when something was on
        // screen.
        bool drew = _mesh != null || _lineSets.Count > 0;
        Release();
        ReleaseLines();
        // Every view is unhooked even if one throws, because each failure is swallowed on its own.
        foreach (var v in _views) { try { v.BufferSwapNotify -= _handler; } catch (Exception) { } }
        _views.Clear();
        // Lines the dialog left behind are removed from the screen,
        // not merely from our own list - otherwise they are drawn
        // again the moment the viewport next redraws.
        if (drew) { try { ((IModelDoc2)_doc).GraphicsRedraw2(); } catch (Exception) { } }
    }

    void Release()
    {
        // Nulling the fields is what makes Showing false and makes OnSwap skip the mesh pass.
        _mesh?.Free(); _mesh = null;
        _replaced?.Free(); _replaced = null;
    }

    // ---------------------------------------------------------
    // One frame. The context is SOLIDWORKS' own, current on this
    // thread for the duration of the event.
    // ---------------------------------------------------------
    int OnSwap()
    {
        var mesh = _mesh;
        // Every path returns 0. With nothing to draw, or after a refusal, no OpenGL call is made
        // at all.
        if ((mesh == null && _lineSets.Count == 0) || Unusable) return 0;
        var sw = Stopwatch.StartNew();
        try
        {
            if (wglGetCurrentContext() == IntPtr.Zero)
            {
                // BufferSwap is documented as firing with the context
                // current; when it does not here, drawing is refused
                // - silently drawing nothing would look like a bug.
                Refuse("no OpenGL context in the render event");
                return 0;
            }
            glGetError(); // discard stale errors so the check below means something

            // The program, VAO and buffer bindings are saved: they
            // are not covered by GL_ALL_ATTRIB_BITS, and SOLIDWORKS
            // neither rebinds nor restores them between its draws.
            var iv = new int[1];
            // Reads a single integer state value into the shared one-element buffer.
            Func<uint, int> Get = n => { glGetIntegerv(n, iv); return iv[0]; };
            int program = Get(GL_CURRENT_PROGRAM);
            int vao = Get(GL_VERTEX_ARRAY_BINDING);
            int arrayBuf = Get(GL_ARRAY_BUFFER_BINDING);
            int elementBuf = Get(GL_ELEMENT_ARRAY_BUFFER_BINDING);
            if (!_stateLogged)
            {
                _stateLogged = true;
                // What SOLIDWORKS had bound when the model first drew,
                // against what this card says: a mismatch is the
                // difference between working and not.
                Log.Info("Preview", string.Format(
                    "overlay drawn with OpenGL {0} on {1}: program {2}, vertex array {3}, ",
                    GlString(GL_VERSION), GlString(GL_RENDERER), program, vao) +
                    string.Format("array buffer {0}, element buffer {1}", arrayBuf, elementBuf));
            }
            // With program 0 the fixed-function pipeline applies. With no array or element buffer
            // bound, the pointers given to glVertexPointer and glDrawElements are read as client
            // memory addresses, not as buffer offsets. The VAO is unbound before the buffers so
            // that clearing the element binding does not change the host's VAO.
            if (program != 0) Ext.UseProgram(0);
            if (vao != 0) Ext.BindVertexArray(0);
            Ext.BindBuffer(GL_ARRAY_BUFFER, 0);
            Ext.BindBuffer(GL_ELEMENT_ARRAY_BUFFER, 0);

            // The reveal is only a pass at all when there is a
            // stencil buffer to write - without one it would be
            // drawn for nothing, and all the machinery behind it.
            if (_replaced != null) StencilBits = Get(GL_STENCIL_BITS);
            bool reveal = _replaced != null && StencilBits > 0;

            // The screen-space basis comes from the projection
            // matrix rather than the model view: SOLIDWORKS
            // pre-transforms that itself, so reading it gives
            // componentN = eye direction along SOLIDWORKS' axis N.
            var pm = new double[16];
            glGetDoublev(GL_PROJECTION_MATRIX, pm);
            var eyeZ = new Vec3(-pm[2], -pm[6], -pm[10]).Normalized();  // away from the viewer
            var screenRight = new Vec3(pm[0], pm[4], pm[8]).Normalized();  // on screen, left to right
            var screenUp = new Vec3(pm[1], pm[5], pm[9]).Normalized();  // on screen, bottom to top
            // The light comes from over the viewer's shoulder.
            var eyeDir = (eyeZ + screenRight * 0.5 + screenUp * 0.3).Normalized();

            // Pushed after the bindings are read and before any state changes. The pops near the
            // end then put back the host's enables, depth, stencil, lighting, polygon and
            // client-array state.
            glPushAttrib(GL_ALL_ATTRIB_BITS);
            glPushClientAttrib(GL_CLIENT_ALL_ATTRIB_BITS);
            // The same list is used to re-enable these arrays after the pops, so exactly the
            // arrays found on are switched back on.
            var genericEnabled = EnabledGenericArrays();
            foreach (uint a in genericEnabled) Ext.DisableVertexAttribArray(a);
            // The other built-in client arrays are switched off too.
            glDisableClientState(GL_COLOR_ARRAY);
            glDisableClientState(GL_SECONDARY_COLOR_ARRAY);
            glDisableClientState(GL_INDEX_ARRAY);
            glDisableClientState(GL_TEXTURE_COORD_ARRAY);
            glDisableClientState(GL_EDGE_FLAG_ARRAY);
            glDisableClientState(GL_FOG_COORD_ARRAY);
            glPolygonMode(GL_FRONT_AND_BACK, GL_FILL); // filled, whatever mode SOLIDWORKS left set

            if (!_genericLogged && genericEnabled.Count > 0)
            {
                _genericLogged = true;
                // The finding that decided to catch them all: they
                // were SOLIDWORKS' own geometry, not the host's.
                Log.Info("Preview", "SOLIDWORKS left generic vertex arrays enabled at the overlay's draw: " +
                    string.Join(", ", genericEnabled) + " (switched off for it)");
            }

            glDisable(GL_TEXTURE_2D);
            glDisable(GL_BLEND);
            glDisable(GL_CULL_FACE);
            glDisable(GL_LIGHTING);
            glEnableClientState(GL_VERTEX_ARRAY);
            glEnable(GL_DEPTH_TEST);
            glDepthFunc(GL_LEQUAL);
            glEnable(GL_POLYGON_OFFSET_FILL);
            glPolygonOffset(-1f, -4f); // closer to the eye: between the model's own surface and the xray

            if (reveal)
            {
                // Two passes. The first runs OUTSIDE the loop - the
                // model is already in the depth buffer by now - and
                // writes the stencil: 1 wherever the replaced shape
                // is not hidden. The second runs UNDER the loop, so
                // a closer occluder is still hidden by it as usual,
                // and draws the proposal wherever the first drew.
                glColorMask(0, 0, 0, 0);
                glDepthMask(0);
                glEnable(GL_STENCIL_TEST);
                // Only the top stencil bit is written and tested (mask and reference 128), so any
                // other bits the host keeps in the stencil are left alone.
                glStencilMask(128);
                glStencilFunc(GL_ALWAYS, 128, 128);
                // Colour and depth writes are off, so this draw changes only the stencil. Where
                // the replaced shape passes the depth test against the model, the bit becomes 128;
                // where it is hidden, the bit keeps its value.
                glStencilOp(GL_KEEP, GL_KEEP, GL_REPLACE);
                glVertexPointer(3, GL_FLOAT, 0, _replaced.P);
                glDrawElements(GL_TRIANGLES, _replaced.Count, GL_UNSIGNED_INT, _replaced.T);
                glDisable(GL_POLYGON_OFFSET_FILL); // polygon offset offsets the STENCIL BUFFER's depth too

                // A pass that changes the colour buffer and not the
                // depth buffer draws at the depth of whatever is
                // already there - the model's own surfaces - not at
                // its near plane as it was assumed to. So this one
                // draws a plane pinned at depth 1.0 and restores the
                // mapping afterwards.
                glDepthMask(1);
                glDepthFunc(GL_ALWAYS);
                glDepthRange(1, 1);
                // With colour writes still off, the full-screen quad changes only depth and
                // stencil. Wherever bit 128 is set, it writes depth 1.0, so the proposal can pass
                // LEQUAL where the replaced surface had been. GL_ZERO then clears that bit again.
                glStencilFunc(GL_EQUAL, 128, 128);
                glStencilOp(GL_KEEP, GL_KEEP, GL_ZERO);
                // Identity projection and modelview make the quad's corners, (-1,-1) to (1,1),
                // cover the whole viewport in normalised device coordinates.
                glMatrixMode(GL_PROJECTION);
                glPushMatrix();
                glLoadIdentity();
                glMatrixMode(GL_MODELVIEW);
                glPushMatrix();
                glLoadIdentity();
                glBegin(GL_QUADS);
                glVertex3d(-1, -1, 0);
                glVertex3d(1, -1, 0);
                glVertex3d(1, 1, 0);
                glVertex3d(-1, 1, 0);
                glEnd();
                // Each stack is popped in its own matrix mode, and modelview is left current for
                // the mesh and line passes.
                glMatrixMode(GL_MODELVIEW);
                glPopMatrix();
                glMatrixMode(GL_PROJECTION);
                glPopMatrix();
                glMatrixMode(GL_MODELVIEW);

                // State is set back to what the mesh pass expects: no stencil test, the full depth
                // range, LEQUAL, colour writes on and polygon offset on again.
                glDisable(GL_STENCIL_TEST);
                glStencilMask(255);
                glDepthRange(0, 1);
                glDepthFunc(GL_LEQUAL);
                glColorMask(1, 1, 1, 1);
                glEnable(GL_POLYGON_OFFSET_FILL);
            }

            if (mesh != null)
            {
                // Depth writes are on, so the mesh hides any line drawn after it that falls behind
                // it.
                glDepthMask(1);
                glEnable(GL_LIGHTING);
                glEnable(GL_LIGHT0);
                glEnable(GL_NORMALIZE);
                glShadeModel(GL_SMOOTH);
                // Two-sided lighting lights back faces too. Culling is off, so both sides of the
                // surface can show.
                glLightModeli(GL_LIGHT_MODEL_TWO_SIDE, 1);
                glLightModelfv(GL_LIGHT_MODEL_AMBIENT, new float[] { 0.25f, 0.25f, 0.25f, 1f });
                // A w of 0 makes LIGHT0 a directional light along eyeDir. The direction is taken
                // through the modelview matrix that is current at this call.
                glLightfv(GL_LIGHT0, GL_POSITION, new float[] { (float)eyeDir.X, (float)eyeDir.Y, (float)eyeDir.Z, 0f });
                glLightfv(GL_LIGHT0, GL_DIFFUSE, new float[] { 0.8f, 0.8f, 0.8f, 1f });
                glLightfv(GL_LIGHT0, GL_SPECULAR, new float[] { 0.3f, 0.3f, 0.3f, 1f });
                // With colour material on, glColor3f below sets ambient and diffuse, so _r, _g, _b
                // become the surface colour. Specular and shininess stay fixed.
                glEnable(GL_COLOR_MATERIAL);
                glColorMaterial(GL_FRONT_AND_BACK, GL_AMBIENT_AND_DIFFUSE);
                glMaterialfv(GL_FRONT_AND_BACK, GL_SPECULAR, new float[] { 0.3f, 0.3f, 0.3f, 1f });
                glMaterialf(GL_FRONT_AND_BACK, GL_SHININESS, 30f);
                glColor3f(_r, _g, _b);
                glEnableClientState(GL_NORMAL_ARRAY);
                // Positions and normals are read as three tightly packed floats per vertex, and
                // indices as 32-bit unsigned integers.
                glVertexPointer(3, GL_FLOAT, 0, mesh.P);
                glNormalPointer(GL_FLOAT, 0, mesh.N);
                glDrawElements(GL_TRIANGLES, mesh.Count, GL_UNSIGNED_INT, mesh.T);
            }

            // Named lines, drawn with the model and removed with it. They are model-space points
            // already, so they go through the normal MVP and reproject on rotate/zoom like the mesh.
            if (_lineSets.Count > 0)
            {
                // Lines use flat colour, so lighting, offset, stencil and normals are off. Depth
                // writes are off so lines never hide each other, but the LEQUAL test still hides
                // them behind nearer geometry.
                glDisable(GL_LIGHTING);
                glDisable(GL_POLYGON_OFFSET_FILL);
                glDisable(GL_STENCIL_TEST);
                glDisableClientState(GL_NORMAL_ARRAY);
                glColorMask(1, 1, 1, 1);
                glDepthMask(0);
                glDepthFunc(GL_LEQUAL);
                // Squeezing the depth range moves each line toward the viewer in proportion to its
                // depth. With a bias of 0.0005, a fragment at 0.5 lands at 0.49975 and one at 1.0
                // lands at 0.9995, so a line lying on a model edge wins the LEQUAL test.
                glDepthRange(0d, 1d - LineDepthBias);
                glLineWidth(LineWidth);
                foreach (var s in _lineSets.Values)
                {
                    glColor3f(s.R, s.G, s.B);
                    glVertexPointer(3, GL_FLOAT, 0, s.Handle.AddrOfPinnedObject());
                    glDrawArrays(GL_LINES, 0, s.Vertices);
                }
                glDepthRange(0d, 1d);
                glDepthMask(1);
            }

            // Pops run in reverse order of the pushes: client state first, then attributes.
            glPopClientAttrib();
            glPopAttrib();
            // The host's generic arrays, bindings and program come back after the pops. The VAO is
            // rebound before the element buffer, because that binding is stored in whichever VAO
            // is bound at the time.
            foreach (uint a in genericEnabled) Ext.EnableVertexAttribArray(a);
            if (vao != 0) Ext.BindVertexArray((uint)vao);
            if (RestoreElementBuffer) Ext.BindBuffer(GL_ELEMENT_ARRAY_BUFFER, (uint)elementBuf);
            Ext.BindBuffer(GL_ARRAY_BUFFER, (uint)arrayBuf);
            if (program != 0) Ext.UseProgram((uint)program);
            // Any error raised since the stale errors were discarded, including during the
            // restore, turns the overlay off. Draws and LastDrawMs are not updated for that frame.
            var err = glGetError();
            if (err != 0) { Refuse(string.Format("OpenGL error 0x{0:X} drawing the mesh", err)); return 0; }
            Draws++;
            LastDrawMs = sw.Elapsed.TotalMilliseconds;
        }
        catch (Exception e) { Refuse(e.GetType().Name + " " + e.Message); }
        return 0;
    }

    /// <summary>The overlay's own verdict on itself for this session: off, and why.</summary>
    static void Refuse(string why)
    {
        // Unusable is static, so the first refusal from any instance wins and later reasons are
        // never logged.
        if (Unusable) return;
        Unusable = true;
        // Once.
        Log.Warn("Preview", "the mesh preview (OpenGL) is off for this session: " + why);
    }

    /// <summary>
    /// The generic vertex arrays that are switched on right now, so
    /// they can be put back after the overlay has drawn. glVertexPointer
    /// and glDrawElements are fixed-function calls, and SOLIDWORKS was
    /// observed with its own generic arrays active across the
    /// BufferSwap: read as attributes, its vertex data was read as
    /// geometry - and caught live, the result was that SOLIDWORKS
    /// closed. GL_MAX_VERTEX_ATTRIBS is asked for rather than assumed.
    /// </summary>
    static List<uint> EnabledGenericArrays()
    {
        var found = new List<uint>();
        var n = new int[1];
        glGetIntegerv(GL_MAX_VERTEX_ATTRIBS, n);
        // The reported count is clamped to 0..32. A driver that reports 16 gives indices 0 to 15,
        // and a negative value gives none.
        int count = Math.Min(Math.Max(n[0], 0), 32);
        for (uint i = 0; i < count; i++)
        {
            // Cleared before each query so that a stale value cannot pass as enabled.
            n[0] = 0;
            // If glGetVertexAttribiv cannot be resolved, the loop stops at once and returns what
            // it found so far, which at the first index is nothing.
            if (!Ext.GetVertexAttribiv(i, GL_VERTEX_ATTRIB_ARRAY_ENABLED, n)) break;
            if (n[0] != 0) found.Add(i);
        }
        return found;
    }

    static string GlString(uint name)
    {
        try
        {
            var p = glGetString(name);
            // A null pointer or any exception reads as "?", so the one-off log line can never fail
            // the draw.
            return p == IntPtr.Zero ? "?" : Marshal.PtrToStringAnsi(p);
        }
        catch (Exception) { return "?"; }
    }
}
}
