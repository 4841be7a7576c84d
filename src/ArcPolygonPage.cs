/*
 * The Arc Polygon PropertyManager page, opened in an open 2D part sketch. The page sets an
 * ArcPolygon: how many sides, straight or curved out or in, the side length and radius, the corner
 * rounding and the turn; a sketch point clicked into the Centre box places it (else the sketch
 * origin). The outline is previewed as overlay lines while the values change, and OK writes it
 * through ArcPolygonSketch.Write as one undo step, the centre made coincident with the clicked point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;

namespace AdvancedSurfaceTools
{
    [ComVisible(true)]
    public class ArcPolygonPage : IPropertyManagerPage2Handler9
    {
        /// <summary>
        /// Control ids. Each caption label placed above a number box uses that box's id plus 10 (13
        /// to 17), which keeps the labels clear of the group, selection and checkbox ids 20 to 23.
        /// </summary>
        internal const int GShape = 1;
        internal const int CbSide = 2;
        internal const int NbSides = 3;
        internal const int NbLength = 4;
        internal const int NbRadius = 5;
        internal const int NbCorner = 6;
        internal const int NbTurn = 7;
        internal const int GPlace = 20;
        internal const int SelCenter = 21;
        internal const int CbDimensions = 22;
        internal const int CbHorizontal = 23;
        /// <summary>
        /// The selection mark given to the Centre box. Update reads the selection back by this
        /// mark, so only a point picked into that box counts as the centre.
        /// </summary>
        private const int MarkCenter = 2;
        // Preview colour (COLORREF blue, green, red): yellow, as the Blend preview.
        private const int PreviewColor = 0x00FFFF;
        // The side choices in the combo's order.
        private static readonly ArcSide[] SideOrder = { ArcSide.Straight, ArcSide.Outward, ArcSide.Inward };

        /// <summary>
        /// The page now showing. Open abandons any earlier page before showing a new one.
        /// AfterCloseCore clears this only while it still refers to the page being closed.
        /// </summary>
        internal static ArcPolygonPage Current { get; private set; }
        /// <summary>
        /// Summary of the latest write, or "failed: " followed by the exception message. It is
        /// static, so it is still readable after the page is gone.
        /// </summary>
        internal static string LastResult { get; private set; }
        internal string Message { get; private set; }
        /// <summary>
        /// Polygon holds millimetres and degrees while the number boxes work in metres and radians.
        /// ShowSettings divides on the way into the controls, and the change handlers multiply on
        /// the way back.
        /// </summary>
        internal readonly ArcPolygon Polygon = new ArcPolygon();
        internal bool Dimensions = true, Horizontal = true;

        private readonly SldWorks _app;
        private readonly ModelDoc2 _doc;
        private readonly Sketch _sketch;
        private readonly PageMessage _message = new PageMessage();
        private OverlayLines _lines;
        internal PropertyManagerPage2 Page;
        private PropertyManagerPageSelectionbox _center;
        private PropertyManagerPageCombobox _side;
        private PropertyManagerPageNumberbox _sides, _length, _radius, _corner, _turn;
        private PropertyManagerPageCheckbox _dimensions, _horizontal;
        private SketchPoint _centerPoint;
        /// <summary>
        /// _writing is true only while ShowSettings fills the controls, so change callbacks fired
        /// by that filling are ignored. _ok is set in OnClose and read in AfterCloseCore. _released
        /// stops Update and a second AfterClose once the page is let go.
        /// </summary>
        private bool _ok, _writing, _released;

        private ArcPolygonPage(SldWorks app, ModelDoc2 doc, Sketch sketch)
        {
            _app = app; _doc = doc; _sketch = sketch;
        }

        public static void Open(SldWorks app)
        {
            var doc = app.ActiveDoc as ModelDoc2;
            Sketch sketch = doc == null ? null : doc.SketchManager.ActiveSketch as Sketch;
            // Polygon works with Vec2 points, so a 3D sketch, or no open sketch at all, is turned
            // away with a message.
            if (sketch == null || sketch.Is3D())
            {
                app.SendMsgToUser2("Arc Polygon works inside an open 2D sketch: edit a sketch and click Arc Polygon.",
                    (int)swMessageBoxIcon_e.swMbWarning, (int)swMessageBoxBtn_e.swMbOk);
                return;
            }
            if (Current != null)
            {
                // The old page is taken out of Current before it is abandoned. Its own
                // AfterCloseCore then no longer finds itself in Current.
                var closing = Current; Current = null;
                PmpBuilder.Abandon(closing, "Arc Polygon");
            }
            var page = new ArcPolygonPage(app, doc, sketch);
            page.Create();
            // Clearing the selection before showing the page leaves the Centre box empty. The
            // first Update therefore centres the polygon on the sketch origin until a point is
            // picked.
            doc.ClearSelection2(true);
            Current = page;
            // If SOLIDWORKS does not show the page, it is dropped again and Current goes back to
            // null.
            if (page.Page.Show2(0) != (int)swPropertyManagerPageStatus_e.swPropertyManagerPageStatus_Okay)
            {
                Current = null;
                PmpBuilder.Abandon(page, "Arc Polygon");
                return;
            }
            // Focus goes to the Centre box so that the next click on a sketch point lands in it.
            // Update then draws the first preview.
            page._center.SetSelectionFocus();
            page.Update();
        }

        private void Create()
        {
            int err = 0;
            var page = (PropertyManagerPage2)_app.CreatePropertyManagerPage("Arc Polygon",
                (int)(swPropertyManagerPageOptions_e.swPropertyManagerOptions_OkayButton
                      | swPropertyManagerPageOptions_e.swPropertyManagerOptions_CancelButton),
                this, ref err);
            // CreatePropertyManagerPage reports its reason through err. The exception carries it,
            // so Open ends without setting Current.
            if (page == null) throw new InvalidOperationException(string.Format("SOLIDWORKS did not create the Arc Polygon page (error {0}).", err));
            Page = page;
            PmpBuilder.TitleIcon(Page, 13);

            short group = (short)(swAddGroupBoxOptions_e.swGroupBoxOptions_Visible | swAddGroupBoxOptions_e.swGroupBoxOptions_Expanded);
            short label = (short)swControlAlign_e.swControlAlign_LeftEdge;
            // Every control on the page is created both visible and enabled with these option
            // bits.
            short five = (short)(swControlOptions_e.swControlOptions_Visible | swControlOptions_e.swControlOptions_Enabled);
            short number = (short)swPropertyManagerPageControlType_e.swControlType_Numberbox;
            short check = (short)swPropertyManagerPageControlType_e.swControlType_Checkbox;

            var g = (PropertyManagerPageGroup)page.AddGroupBox(GShape, "Shape", group);
            _side = (PropertyManagerPageCombobox)g.AddControl2(CbSide, (short)swPropertyManagerPageControlType_e.swControlType_Combobox, "Sides", label, five,
                "Straight sides, or arcs that bulge out or dip in");
            _side.AddItems(new[] { "Straight", "Curved outward", "Curved inward" });
            // A separate label carries the caption above each number box, using the box's id plus
            // 10.
            g.AddControl2(NbSides + 10, (short)swPropertyManagerPageControlType_e.swControlType_Label, "Number of sides", label, five, "");
            _sides = (PropertyManagerPageNumberbox)g.AddControl2(NbSides, number, "Number of sides", label, five, "2 (a lens) to " + ArcPolygon.MaxSides);
            // Sides is a unitless integer box from 2 up to ArcPolygon.MaxSides, stepping by 1.
            _sides.SetRange2((int)swNumberboxUnitType_e.swNumberBox_UnitlessInteger, 2, ArcPolygon.MaxSides, true, 1, 1, 1);
            g.AddControl2(NbLength + 10, (short)swPropertyManagerPageControlType_e.swControlType_Label, "Side length", label, five, "");
            _length = (PropertyManagerPageNumberbox)g.AddControl2(NbLength, number, "Side length", label, five, "Corner to corner");
            // Length ranges are in metres: 0.000001 m (0.001 mm) up to 10 m. The steps are 1 mm,
            // 10 mm when fast and 0.1 mm when slow.
            _length.SetRange2((int)swNumberboxUnitType_e.swNumberBox_Length, 0.000001, 10, true, 0.001, 0.01, 0.0001);
            g.AddControl2(NbRadius + 10, (short)swPropertyManagerPageControlType_e.swControlType_Label, "Side radius", label, five, "");
            _radius = (PropertyManagerPageNumberbox)g.AddControl2(NbRadius, number, "Side radius", label, five, "The radius of a curved side: at least half the side length");
            _radius.SetRange2((int)swNumberboxUnitType_e.swNumberBox_Length, 0.000001, 100, true, 0.001, 0.01, 0.0001);
            g.AddControl2(NbCorner + 10, (short)swPropertyManagerPageControlType_e.swControlType_Label, "Corner radius", label, five, "");
            _corner = (PropertyManagerPageNumberbox)g.AddControl2(NbCorner, number, "Corner radius", label, five, "Rounds the corners; 0 leaves them sharp");
            // The corner minimum is 0, so a radius of exactly 0 stays allowed for sharp corners.
            _corner.SetRange2((int)swNumberboxUnitType_e.swNumberBox_Length, 0, 10, true, 0.0005, 0.005, 0.0001);
            g.AddControl2(NbTurn + 10, (short)swPropertyManagerPageControlType_e.swControlType_Label, "Rotation", label, five, "");
            _turn = (PropertyManagerPageNumberbox)g.AddControl2(NbTurn, number, "Rotation", label, five, "Turns the polygon about its centre");
            // Rotation is in radians, limited to ±360°. It steps by π/36 = 5°, by π/4 = 45° when
            // fast and by π/180 = 1° when slow.
            _turn.SetRange2((int)swNumberboxUnitType_e.swNumberBox_Angle, -2 * Math.PI, 2 * Math.PI, true, Math.PI / 36, Math.PI / 4, Math.PI / 180);

            g = (PropertyManagerPageGroup)page.AddGroupBox(GPlace, "Placement", group);
            _center = (PropertyManagerPageSelectionbox)g.AddControl2(SelCenter, (short)swPropertyManagerPageControlType_e.swControlType_Selectionbox, "Centre", label, five,
                "Click a sketch point to place the centre on it (else the sketch origin)");
            // Together with the filter, the box holds at most one sketch point.
            _center.SingleEntityOnly = true;
            _center.Mark = MarkCenter;
            _center.SetSelectionFilters(new[] { (int)swSelectType_e.swSelSKETCHPOINTS });
            _dimensions = (PropertyManagerPageCheckbox)g.AddControl2(CbDimensions, check, "Dimensions", label, five, "Adds driving dimensions for the sizes");
            _horizontal = (PropertyManagerPageCheckbox)g.AddControl2(CbHorizontal, check, "Bottom side horizontal", label, five, "Holds the bottom side level when the polygon is not turned");
            // Loads Polygon's starting values and the two check flags into the new controls.
            ShowSettings();
        }

        private void ShowSettings()
        {
            _writing = true;
            try
            {
                // Each control is set inside its own Set call, so one failing COM call does not
                // stop the rest. If Polygon.Side is missing from SideOrder, Array.IndexOf gives
                // -1.
                Set(() => _side.CurrentSelection = (short)Array.IndexOf(SideOrder, Polygon.Side));
                Set(() => _sides.Value = Polygon.Sides);
                // Millimetres to metres: a side length of 25 mm shows as 0.025 m.
                Set(() => _length.Value = Polygon.SideLength / 1000);
                Set(() => _radius.Value = Polygon.SideRadius / 1000);
                Set(() => _corner.Value = Polygon.CornerRadius / 1000);
                // Degrees to radians: 30° shows as about 0.5236.
                Set(() => _turn.Value = Polygon.RotationDeg * Math.PI / 180);
                Set(() => _dimensions.Checked = Dimensions);
                Set(() => _horizontal.Checked = Horizontal);
            }
            finally { _writing = false; }
        }

        /// <summary>
        /// Only a COMException is logged and passed over; any other exception still reaches the
        /// caller.
        /// </summary>
        private static void Set(Action a)
        {
            try { a(); }
            catch (COMException ex) { Log.Warn("Arc Polygon", "a page control could not be updated", ex); }
        }

        // The centre from the clicked point, the outline previewed, and the page told what is wrong.
        internal void Update()
        {
            // After AfterClose has released the page, its controls and document are no longer
            // touched.
            if (_released) return;
            var selMgr = (SelectionMgr)_doc.SelectionManager;
            // Only the first object under the centre mark is read. Anything that is not a
            // SketchPoint leaves the centre unset.
            _centerPoint = selMgr.GetSelectedObjectCount2(MarkCenter) > 0 ? selMgr.GetSelectedObject6(1, MarkCenter) as SketchPoint : null;
            // Point coordinates in metres become millimetres: a point at (0.012, -0.005) gives a
            // centre of (12, -5).
            Polygon.Center = _centerPoint == null ? Vec2.Zero : new Vec2(_centerPoint.X * 1000, _centerPoint.Y * 1000);
            string problem = Polygon.Problem();
            // An invalid polygon clears any earlier preview and shows the problem as a warning.
            // OnClose also refuses OK while a problem remains.
            if (problem != null)
            {
                _lines?.Clear();
                Message = _message.Say(Page, "Arc Polygon", problem, true);
                return;
            }
            // When overlays cannot be used, the preview is skipped, but the size message below is
            // still shown.
            if (!OverlayLines.Unusable)
            {
                if (_lines == null) _lines = new OverlayLines(_doc);
                // The outline is built in sketch-plane coordinates, and toModel carries each point
                // into model space for the overlay.
                var toModel = BlendSketch.ToModel(_sketch);
                var run = Polygon.Polyline().Select(toModel).ToList();
                // Repeating the first point closes the drawn loop; the Count check keeps an empty
                // outline from failing on run[0].
                if (run.Count > 0) run.Add(run[0]);
                _lines.Show(new[] { (IList<Vec3>)run }, PreviewColor);
            }
            // Size is formatted to at most three decimals, so a width of 12.34567 reads "12.346".
            Vec2 size = Polygon.Size();
            Message = _message.Say(Page, "Arc Polygon", string.Format("{0} sides, {1:0.###} × {2:0.###} mm{3}", Polygon.Sides, size.X, size.Y,
                _centerPoint == null ? ", centred on the sketch origin" : ""), false);
        }

        public void OnClose(int Reason)
        {
            // The outline is written only when the page closes with OK and the polygon is still
            // valid. Cancel, or any other close reason, leaves the sketch unchanged.
            _ok = Reason == (int)swPropertyManagerPageCloseReasons_e.swPropertyManagerPageClose_Okay && Polygon.Problem() == null;
        }

        public void AfterClose()
        {
            // Guards against a second call; the finally block below releases the page even if
            // AfterCloseCore throws.
            if (_released) return;
            try { AfterCloseCore(); }
            finally { _released = true; PmpBuilder.DisposeHelpers(this); PmpBuilder.ReleasePage(this); }
        }

        private void AfterCloseCore()
        {
            if (ReferenceEquals(Current, this)) Current = null;
            // The preview overlay is removed before anything is written, on every path.
            _lines?.Dispose(); _lines = null;
            // Without OK, a redraw is enough to clear the removed preview from the view.
            if (!_ok) { _doc.GraphicsRedraw2(); return; }
            var ext = _doc.Extension;
            // Everything Write adds is recorded as one undo object. It is finished in the finally
            // block, so the recording is closed even when Write throws.
            ext.StartRecordingUndoObject();
            try
            {
                SketchPoint point = _centerPoint;
                var w = ArcPolygonSketch.Write(_app, _doc, Polygon, Horizontal, Dimensions,
                    point == null ? (Func<bool>)null : () => point.Select4(true, null));
                LastResult = string.Format("{0} sides, {1} roundings, {2} relations{3}", w.Sides.Count, w.Roundings.Count, w.Relations,
                    w.Note == null ? "" : " (" + w.Note + ")");
            }
            catch (Exception ex)
            {
                // A failure is recorded three ways: in LastResult, in the log and as a stop
                // message to the user.
                LastResult = "failed: " + ex.Message;
                Log.Error("Arc Polygon", "writing failed", ex);
                _app.SendMsgToUser2("Arc Polygon failed: " + ex.Message, (int)swMessageBoxIcon_e.swMbStop, (int)swMessageBoxBtn_e.swMbOk);
            }
            finally
            {
                ext.FinishRecordingUndoObject2("Arc Polygon", false);
                // Clears the selection left by the write, including the reselected centre point.
                _doc.ClearSelection2(true);
                _doc.GraphicsRedraw2();
            }
        }

        public void OnNumberboxChanged(int Id, double Value)
        {
            // Ignores the callbacks fired while ShowSettings fills the boxes, so those values are
            // not written back into Polygon.
            if (_writing) return;
            switch (Id)
            {
                // The sides value is rounded to the nearest whole number: 5.6 becomes 6.
                case NbSides: Polygon.Sides = (int)Math.Round(Value); break;
                // Metres back to millimetres: 0.025 becomes 25.
                case NbLength: Polygon.SideLength = Value * 1000; break;
                case NbRadius: Polygon.SideRadius = Value * 1000; break;
                case NbCorner: Polygon.CornerRadius = Value * 1000; break;
                // Radians back to degrees: π/4 becomes 45.
                case NbTurn: Polygon.RotationDeg = Value * 180 / Math.PI; break;
            }
            Update();
        }
        public void OnComboboxSelectionChanged(int Id, int Item)
        {
            if (_writing || Id != CbSide) return;
            // The item index is clamped into SideOrder's range, so -1 picks Straight and 5 picks
            // Inward.
            Polygon.Side = SideOrder[Math.Max(0, Math.Min(SideOrder.Length - 1, Item))];
            Update();
        }
        public void OnCheckboxCheck(int Id, bool Checked)
        {
            if (_writing) return;
            // These two flags only matter at write time, so no Update is needed.
            if (Id == CbDimensions) Dimensions = Checked;
            else if (Id == CbHorizontal) Horizontal = Checked;
        }
        /// <summary>
        /// A change in the Centre box re-reads the clicked point and moves the preview.
        /// </summary>
        public void OnSelectionboxListChanged(int Id, int Count) { if (!_writing) Update(); }

        public void OnNumberBoxTrackingCompleted(int Id, double Value) { }
        /// <summary>
        /// Every selection is accepted here; the sketch-point filter set in Create already limits
        /// what the Centre box takes.
        /// </summary>
        public bool OnSubmitSelection(int Id, object Selection, int SelType, ref string ItemText) { return true; }
        public void AfterActivation() { }
        /// <summary>
        /// A failure to open the documentation is only logged, and true is still returned.
        /// </summary>
        public bool OnHelp() { try { SupportLinks.OpenDocs("arc-polygon"); } catch (Exception ex) { Log.Warn("Help", "opening the documentation failed", ex); } return true; }
        public bool OnPreviousPage() { return false; }
        public bool OnNextPage() { return false; }
        public bool OnPreview() { return true; }
        public void OnWhatsNew() { }
        public void OnUndo() { }
        public void OnRedo() { }
        public bool OnTabClicked(int Id) { return true; }
        public void OnGroupExpand(int Id, bool Expanded) { }
        public void OnGroupCheck(int Id, bool Checked) { }
        public void OnButtonPress(int Id) { }
        public void OnTextboxChanged(int Id, string Text) { }
        public void OnOptionCheck(int Id) { }
        public void OnComboboxEditChanged(int Id, string Text) { }
        public void OnListboxSelectionChanged(int Id, int Item) { }
        public void OnSelectionboxFocusChanged(int Id) { }
        public void OnSelectionboxCalloutCreated(int Id) { }
        public void OnSelectionboxCalloutDestroyed(int Id) { }
        public int OnActiveXControlCreated(int Id, bool Status) { return 0; }
        public void OnSliderPositionChanged(int Id, double Value) { }
        public void OnSliderTrackingCompleted(int Id, double Value) { }
        public bool OnKeystroke(int Wparam, int Message, int Lparam, int Id) { return false; }
        public void OnPopupMenuItem(int Id) { }
        public void OnPopupMenuItemUpdate(int Id, ref int retval) { }
        public void OnGainedFocus(int Id) { }
        public void OnLostFocus(int Id) { }
        public int OnWindowFromHandleControlCreated(int Id, bool Status) { return 0; }
        public void OnListboxRMBUp(int Id, int PosX, int PosY) { }
    }
}
