/*
 * Adds the projection-plane selection box to a property page and checks what was picked in it. The
 * box takes one entity, limited by ProjectionPlane.Filters, and is shown only while the settings
 * read Projection with Custom plane. Picked returns null when nothing is picked or the pick was
 * taken, and otherwise the reason it was refused.
 */
using System;
using System.Collections.Generic;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    // The selection box for a custom projection plane.
    internal static class ProjectionBox
    {
        public static object Add(PmpBuilder builder, PropertyManagerPageGroup group,
            int id, Func<IProjectionSettings> settings, List<object> held)
        {
            const int options = (int)(swAddControlOptions_e.swControlOptions_Visible | swAddControlOptions_e.swControlOptions_Enabled);
            var sel = (PropertyManagerPageSelectionbox)group.AddControl2(id,
                (short)swPropertyManagerPageControlType_e.swControlType_Selectionbox,
                "Projection plane",
                (short)swPropertyManagerPageControlLeftAlign_e.swControlAlign_LeftEdge, options,
                "Projection direction = Custom plane: pick a reference plane or a planar face; the faces are "
                + "seen along its normal (Reverse direction: from the other side). A reference plane is read "
                + "again at every rebuild.");
            sel.SingleEntityOnly = true;
            sel.Mark = 32;
            sel.Height = 20;
            sel.SetSelectionFilters(ProjectionPlane.Filters);
            builder.Place(group, sel, 24);
            // Settings is a function, so the current values are read each time the builder tests
            // whether to show the box.
            builder.ShowWhile(sel, () =>
            {
                var v = settings();
                return v.Mode == MappingMode.Projection && v.Direction == ProjectionDirection.CustomPlane;
            });
            // The control is also kept in the caller's list, besides being returned.
            held.Add(sel);
            return sel;
        }

        public static string Picked(ModelDoc2 doc, IProjectionSettings s)
        {
            var picked = ProjectionPlane.Picked(doc);
            // Null covers both an empty pick and an accepted one; only a refused plane gives text.
            return picked == null ? null
                : ProjectionPlane.Take(picked, s, out var why) ? null : why;
        }
    }
}
