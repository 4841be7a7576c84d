/*
 * Lets the user choose the plane a flat lies on, and keeps that choice in the unwrap settings. A
 * single-entity selection box on the property page accepts a reference plane or a face. Picked
 * reads that box's selection by its mark and passes it to Take, which turns it into a FlatFrame
 * and stores it with SetPlane under a name: the plane feature's name, or FaceNote for a face. On
 * each rebuild, Refresh looks up a named reference plane again, reads its transform through
 * FrameOf, and calls PlaneMoved only when the place has changed. A face's frame is stored once,
 * and Refresh always skips it.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    /// <summary>"Flat on = Custom plane": the flat lies on a chosen plane — a reference plane or a planar face of the
    /// model. The frame is that plane's, seen from its front; a reference plane is re-read at every rebuild, a picked
    /// face's plane is stored.</summary>
    internal static class UnwrapPlane
    {
        /// <summary>The selection mark the page's plane box uses.</summary>
        public const int Mark = 64;

        /// <summary>What is stored for a picked planar face — the flat is modelled from the plane the PAGE stores;
        /// this name means "the stored plane".</summary>
        public const string FaceNote = "a planar face (its place is stored)";

        /// <summary>
        /// The tooltip shown on the selection box that AddBox creates.
        /// </summary>
        const string Tip = "Flat on = Custom plane: pick a reference plane or a planar face; the flat lies on it, seen from its front " +
            "(a reference plane's own X / Y are the flat's). A reference plane is read again at every rebuild: the flat moves with it.";

        /// <summary>A reference plane's frame (its place; X / Y from its transform); false on a missing or degenerate
        /// transform.</summary>
        public static bool FrameOf(RefPlane plane, out FlatFrame frame)
        {
            // The out value is assigned first, so every false return leaves a default frame.
            frame = default(FlatFrame);
            // The code reads indexes up to 11, so any shorter array is refused.
            double[] a = plane.Transform == null ? null : plane.Transform.ArrayData as double[];
            if (a == null || a.Length < 12) return false;

            // Entries 0–2 are read as the plane's X axis and entries 3–5 as its Y axis; entries
            // 9–11 are the translation.
            Vec3 x = new Vec3(a[0], a[1], a[2]), y = new Vec3(a[3], a[4], a[5]);
            // Refuses zero-length axes, and axes so close to parallel that their cross product
            // vanishes, because a frame needs two independent directions.
            if (x.Length < 1e-9 || y.Length < 1e-9 || x.Cross(y).Length < 1e-9) return false;

            // The API gives the translation in metres; multiplying by 1000 gives the millimetres
            // that the settings use. For example, 0.025 becomes 25 mm. The axes are passed on
            // unscaled.
            frame = new FlatFrame(new Vec3(a[9], a[10], a[11]) * 1000.0, x, y);
            return true;
        }

        /// <summary>The flat-plane box: a feature (the reference plane) or a planar face. Only for plane modes.</summary>
        public static object AddBox(PmpBuilder builder, PropertyManagerPageGroup group, int id, Func<UnwrapSettings> settings, List<object> held)
        {
            const int FaceFilter = (int)swSelectType_e.swSelFACES;
            const int FeatFilter = (int)swSelectType_e.swSelDATUMPLANES;

            var box = (PropertyManagerPageSelectionbox)group.AddControl2(id,
                (short)swPropertyManagerPageControlType_e.swControlType_Selectionbox,
                "Flat plane", (short)swPropertyManagerPageControlLeftAlign_e.swControlAlign_LeftEdge,
                (int)(swAddControlOptions_e.swControlOptions_Visible | swAddControlOptions_e.swControlOptions_Enabled), Tip);
            // Only one entity is allowed, so the box can never hold a plane and a face at once.
            box.SingleEntityOnly = true;
            // The same mark is used by Picked to count and fetch this box's selection, so the two
            // must match.
            box.Mark = Mark;
            box.Height = 20;
            box.SetSelectionFilters(new[] { FeatFilter, FaceFilter });
            builder.Place(group, box, 24);
            // The delegate reads the settings each time it is called, so the box shows or hides
            // with the current FlatOn value rather than the value at creation.
            builder.ShowWhile(box, () => settings().FlatOn == FlatPlane.Custom);

            // The box is added to the caller's list as well as being returned.
            held.Add(box);
            return box;
        }

        /// <summary>The picked entity as a flat plane: a feature naming a reference plane, or a planar face (its plane,
        /// stored by value). False (with a reason) otherwise.</summary>
        public static bool Take(object picked, UnwrapSettings s, out string why)
        {
            why = null;

            // A feature is tried first. If it is not a reference plane, or its transform is
            // degenerate, the code falls through to the face test, which a Feature does not pass,
            // so the refusal reason is returned.
            Feature feature = picked as Feature;
            if (feature != null)
            {
                RefPlane plane = feature.GetSpecificFeature2() as RefPlane;
                FlatFrame frame;
                if (plane != null && FrameOf(plane, out frame))
                {
                    // The feature's name is stored so that Refresh can find the plane again at
                    // every rebuild.
                    s.SetPlane(feature.Name, frame);
                    return true;
                }
            }

            Face2 face = picked as Face2;
            // The pattern test also rejects a face whose GetSurface returns null.
            if (face != null && face.GetSurface() is Surface sf && sf.IsPlane())
            {
                double[] normal = face.Normal as double[];
                if (normal != null && normal.Length >= 3)
                {
                    // a point on the face (its closest point to the middle of its box)
                    double[] b = face.GetBox() as double[];
                    if (b != null && b.Length >= 6)
                    {
                        // The middle of the bounding box may lie off the face, for example inside
                        // a ring-shaped face. Its closest point on the face is a point that is
                        // surely on the plane. A box from (0,0,0) to (10,10,0) is queried at
                        // (5,5,0).
                        object pt = face.GetClosestPointOn((b[0] + b[3]) / 2.0, (b[1] + b[4]) / 2.0, (b[2] + b[5]) / 2.0);
                        if (pt is double[] p && p.Length >= 3)
                        {
                            // The point is scaled from metres to millimetres. The FaceNote name
                            // marks this plane as stored by value, so Refresh never re-reads it.
                            s.SetPlane(FaceNote, FlatFrame.OfFace(
                                new Vec3(p[0], p[1], p[2]) * 1000.0, new Vec3(normal[0], normal[1], normal[2])));
                            return true;
                        }
                    }
                }
            }

            why = "Pick a reference plane or a planar face: the flat lies on it.";
            return false;
        }

        /// <summary>Takes the box's current selection as the flat's plane; returns null (nothing selected, or taken)
        /// or the reason a pick was refused.</summary>
        public static string Picked(ModelDoc2 doc, UnwrapSettings s)
        {
            SelectionMgr sel = (SelectionMgr)doc.SelectionManager;
            // The API's selection indexes start at 1, so index n is the last selected entity
            // carrying this mark.
            int n = sel.GetSelectedObjectCount2(Mark);
            // Returning null here means "nothing to report", the same as a successful take, so the
            // caller only shows a message when a string comes back.
            if (n == 0) return null;
            string why;
            if (Take(sel.GetSelectedObject6(n, Mark), s, out why)) return null;
            return why;
        }

        /// <summary>Re-read the flat's plane at every rebuild. Change only when its place has moved — otherwise the view
        /// would notice a change with the flat unchanged.</summary>
        public static void Refresh(ModelDoc2 doc, UnwrapSettings s)
        {
            PartDoc part = doc as PartDoc;
            // Refresh does nothing unless the mode is Custom, a plane name is stored, that name is
            // not a stored face, and the document is a part.
            if (s.FlatOn != FlatPlane.Custom || string.IsNullOrEmpty(s.FlatPlaneName)
                || s.FlatPlaneName == FaceNote || part == null) return;
            // COM errors raised while reading the plane are swallowed, so the stored frame is kept
            // as it was.
            try
            {
                RefPlane plane = part.FeatureByName(s.FlatPlaneName) is Feature f
                    ? f.GetSpecificFeature2() as RefPlane : null;
                // If the plane was deleted or renamed, or its transform is degenerate, the frame
                // from the last good read stays in use.
                if (plane == null || !FrameOf(plane, out FlatFrame frame)) return;
                FlatFrame stored = s.PlaneFrame();
                // The origin is compared in millimetres with a 1e-6 tolerance. The axes are
                // compared with a 1e-9 tolerance, directly on the transform's components.
                if ((frame.Origin - stored.Origin).Length > 1e-6 || (frame.X - stored.X).Length > 1e-9
                    || (frame.Y - stored.Y).Length > 1e-9) s.PlaneMoved(frame);
            }
            catch (COMException) { }
        }
    }
}
