using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools;

/// The Custom-plane projection pick's selection box.
internal static class ProjectionBox
{
    /// Takes the picked plane into the settings; the note is returned
    /// when it could not be taken, else null.
    public static string? Picked(SolidWorks.Interop.sldworks.ModelDoc2 doc,
        IProjectionSettings s) =>
        ProjectionPlane.Picked(doc) is { } plane &&
        !ProjectionPlane.Take(plane, s, out var note) ? note : null;

    /// Adds the pick box, shown while the settings ask for a custom
    /// projection plane.
    public static object Add(PmpBuilder builder,
        SolidWorks.Interop.sldworks.PropertyManagerPageGroup group,
        int id, System.Func<IProjectionSettings> settings, List<object> held)
    {
        const int opts = 3; // visible and enabled
        // The mark 32 set below keeps this box's picks apart from those of other boxes on the
        // page.
        var plane = (SolidWorks.Interop.sldworks.PropertyManagerPageSelectionbox)group.AddControl2(id,
            (short)swPropertyManagerPageControlType_e.swControlType_Selectionbox,
            "Projection plane", 1, opts,
            "Projection direction = Custom plane: pick a reference plane or"
            + " a planar face; the faces are seen along its normal (Reverse"
            + " direction: from the other side). A reference plane is read"
            + " again at every rebuild.");
        // Only one plane is kept; a new pick replaces the last.
        plane.SingleEntityOnly = true;
        plane.Mark = 32;
        plane.Height = 20;
        plane.SetSelectionFilters(ProjectionPlane.Filters);
        builder.Place(group, plane, 24);
        // Evaluated each time visibility is checked, so it follows settings changed after the page
        // is built.
        builder.ShowWhile(plane, () =>
        {
            var s = settings();
            return s.Mode == MappingMode.Projection
                && s.Direction == ProjectionDirection.CustomPlane;
        });
        // Kept in the held list for as long as the page is open.
        held.Add(plane);
        return plane;
    }
}
