/*
 * Provides the helpers behind the modifier panel's rows and menus. Two dialog-driven helpers
 * export a paint image over the picked faces' outline and turn a picture file into an ImageField
 * placed by a saved frame, by the outline or at the view centre. Pure helpers pick a row's glyph
 * and one-line summary. Reflection-based helpers read and change Name and Enabled on any row
 * object, whatever its type. Copy, MoveTo and PlaceInOwnList copy rows and work out where a
 * dragged row lands within its own list. ModifierMenuContext carries the form's callbacks that a
 * right-click menu reads.
 */
namespace AdvancedSurfaceTools;
/// <summary>The panel's own rules about modifiers: the glyph a row shows, the words it summarises itself in, the enable switch, UV paint export, and copying and moving rows.</summary>
internal static class ModifierUi
{
    /// <summary>Export a transparent PNG laid out over the picked faces' outline for painting, with a guide layer saved next to it; the saved files are reported through <paramref name="status"/>.</summary>
    public static void ExportPaintMap(FaceOutline outline, MappingMode mode,
        System.Collections.Generic.IEnumerable<Vec2[]> overlay, System.Action<string>? status)
    {
        // The check comes before the dialog, so with no outline the user is never asked for a file
        // name and only the status line changes.
        if (outline is null || outline.IsEmpty)
        {
            status?.Invoke("Pick faces first: the paint map needs their outline.");
            return;
        }
        using var dlg = new System.Windows.Forms.SaveFileDialog
        {
            Filter = "PNG image (*.png)|*.png", FileName = "paint_uv.png",
            Title = "Export paint map (paint image; the guide layer is saved next to it)",
        };
        if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
        try
        {
            var layout = new UvLayout { Outline = outline, Mode = mode };
            var frame = UvMap.Frame(layout, 0.1, 2.0);
            // The file names that ExportPaint returns are the ones listed in the status message.
            // Any failure in layout, framing or writing is reported through status and is not
            // rethrown.
            var outputs = UvMap.ExportPaint(dlg.FileName, layout, frame, overlay, 0);
            status?.Invoke($"Paint map {frame.WidthPx} × {frame.HeightPx} px at {frame.MmPerPx:0.###} mm/px: " +
                string.Join(", ", System.Linq.Enumerable.Select(outputs, System.IO.Path.GetFileName)) +
                ". Paint bright where it should act, then + Modifier → Image….");
        }
        catch (System.Exception ex) { status?.Invoke("The paint map could not be exported: " + ex.Message); }
    }

    /// <summary>Create an image modifier from a file: fitted by its UV map frame if it has one, else to the picked faces' bounds (kept in proportion), else centred on the view.</summary>
    public static ImageField? ImageFromFile(FaceOutline outline, Vec2 viewCentre, System.Action<string>? status)
    {
        using var dlg = new System.Windows.Forms.OpenFileDialog
        {
            Filter = "Images (*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff)|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff|All files|*.*",
            Title = "Image for the modifier (bright = full influence)",
        };
        // Cancelling returns null, just as a read failure does, so callers cannot tell the two
        // apart.
        if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return null;
        try
        {
            var img = new ImageField { ImagePng = HeightField.Import(dlg.FileName, 4096), ImageName = System.IO.Path.GetFileName(dlg.FileName) };
            // The placement is chosen in a fixed order: a frame found for the file wins, then the
            // picked faces' outline, then the view centre, where Width keeps its default.
            var frame = UvMap.FindFrame(dlg.FileName);
            if (frame is not null) { img.Place(frame); status?.Invoke($"'{img.ImageName}' placed by its UV map frame."); }
            else if (outline is not null && !outline.IsEmpty)
            {
                var d = HeightField.FromPng(img.ImagePng, 0, false);
                double spanX = outline.Max.X - outline.Min.X, spanY = outline.Max.Y - outline.Min.Y;
                // The width covers both spans while keeping the image's proportions. For example,
                // a 100 × 40 mm outline and an 800 × 200 px image give max(100, 40 × 800 / 200) =
                // 160. Max(1, Height) keeps a zero-height image from dividing by zero.
                img.Width = System.Math.Round(System.Math.Max(spanX, spanY * d.Width / System.Math.Max(1, d.Height)), 2);
                img.X = System.Math.Round((outline.Min.X + outline.Max.X) / 2.0, 2);
                img.Y = System.Math.Round((outline.Min.Y + outline.Max.Y) / 2.0, 2);
            }
            else { img.X = viewCentre.X; img.Y = viewCentre.Y; }
            return img;
        }
        catch (System.Exception ex) { System.Windows.Forms.MessageBox.Show("The image could not be read: " + ex.Message, "Image modifier", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning); return null; }
    }

    // ----------------------------- The row's glyph -----------------------------

    public static PanelGlyph GlyphOf(Modifier m) => m switch
    {
        PointAttractor p when !(p.Core > 0) => PanelGlyph.SourcePoint,
        PointAttractor => PanelGlyph.SourceCircle,
        RectRegion => PanelGlyph.SourceRect,
        PolygonRegion => PanelGlyph.SourcePolygon,
        LineAttractor => PanelGlyph.SourceLine,
        DrawnCurve => PanelGlyph.SourceCurve,
        LinearGradient => PanelGlyph.SourceGradient,
        EdgeDistance => PanelGlyph.SourceEdge,
        NoiseField => PanelGlyph.SourceNoise,
        ImageField => PanelGlyph.Image,
        FormulaField or LayerFormula => PanelGlyph.SourceFormula,
        SurfaceField => PanelGlyph.SourcePart,
        CurveDistance => PanelGlyph.SourceGenCurves,
        _ => PanelGlyph.Modifier,
    };

    /// <summary>The words a row shows in place of a formula: a plain summary of its combination and its effects.</summary>
    public static string Summary(Modifier m, EditorScope scope)
    {
        // The checks run in order, so a LayerFormula or a mask-only row is summarised before
        // keep-out or effects are looked at.
        if (m is LayerFormula) return "layer, mm by its formula";
        if (m.Combine == ModifierCombine.MaskOnly) return "mask";
        if (m.KeepsOut(scope))
            return m.ExactZone is null ? "Keep out (where it covers half)" : "Keep out";
        var e = EnumText.Of(scope switch
        {
            EditorScope.Geo => m.GeoEffect,
            EditorScope.Displace => m.Effect,
            _ => m.Target,
        });
        // Only the bare effect name is kept: a leading "Position: " and anything from the first "
        // (" onward are cut. A parenthesis at index 0 is kept, because paren must be above zero.
        if (e.StartsWith("Position: ", System.StringComparison.Ordinal)) e = e.Substring("Position: ".Length);
        int paren = e.IndexOf(" (", System.StringComparison.Ordinal);
        if (paren > 0) e = e.Substring(0, paren);
        string unit = m.UnitFor(scope);
        // Degrees are written straight after the number, and every other unit after a space.
        string U(double v) => ObjectEditor.Format(v) + (unit == "°" ? "°" : " " + unit);
        // A row with a non-default position shows one value, "effect near". Otherwise it shows the
        // range "effect near → far", and only the far value carries the unit.
        return m.PositionIn(scope) != default(PositionKind)
            ? e + " " + U(m.NearValue)
            : e + " " + ObjectEditor.Format(m.NearValue) + " → " + U(m.FarValue);
    }

    // -------------------------- Wherever an object is ----------------------------

    /// <summary>The row's name, found by property name (or the object's ToString) however the object is typed.</summary>
    public static string NameOf(object? item) => item?.GetType().GetProperty("Name")?.GetValue(item) as string ?? item?.ToString() ?? "";

    /// <summary>
    /// The result is null when the object is null, has no Enabled property, or its value is not a
    /// bool.
    /// </summary>
    public static bool? EnabledOf(object? item) => item?.GetType().GetProperty("Enabled")?.GetValue(item) as bool?;

    /// <summary>
    /// Only a string-typed Name property counts, so Copy renames only such rows.
    /// </summary>
    public static bool HasName(object? item) => item?.GetType().GetProperty("Name")?.PropertyType == typeof(string);

    public static void SetName(object item, string name) => item.GetType().GetProperty("Name")?.SetValue(item, name);

    public static void Toggle(object item)
    {
        var p = item?.GetType().GetProperty("Enabled");
        // Only a plain bool property is flipped. Objects without one, or with some other type, are
        // left alone.
        if (p is not null && p.PropertyType == typeof(bool)) p.SetValue(item, !(bool)p.GetValue(item)!);
    }

    // ---------------------------------- Copy, move ----------------------------------

    /// <summary>A deep copy made through XML serialisation. A named copy gets " copy" after the original's name.</summary>
    public static T Copy<T>(T item) where T : class
    {
        // The serializer is built from the runtime type, so a derived modifier held as its base
        // type is copied with all of its own serialised properties. The cast back to T is then
        // valid.
        var serializer = new System.Xml.Serialization.XmlSerializer(item.GetType());
        using var writer = new System.IO.StringWriter();
        serializer.Serialize(writer, item);
        using var reader = new System.IO.StringReader(writer.ToString());
        var copy = (T)serializer.Deserialize(reader)!;
        // The new name is read from the original, so copying "Hole" gives "Hole copy", and copying
        // that gives "Hole copy copy".
        if (HasName(copy)) SetName(copy, NameOf(item) + " copy");
        return copy;
    }

    public static bool MoveTo<T>(System.Collections.Generic.List<T> list, T item, int index)
    {
        int from = list.IndexOf(item);
        if (from < 0) return false;
        // The target is clamped into the list. Moving the first of three items to index 9 puts it
        // last, at index 2. The call returns false when the item is missing or would not move, so
        // callers can skip a redraw.
        index = System.Math.Max(0, System.Math.Min(list.Count - 1, index));
        if (index == from) return false;
        list.RemoveAt(from);
        list.Insert(index, item);
        return true;
    }

    /// <summary>Where dragging a source to this row leaves it, among its own kind.</summary>
    /// <param name="rows">The rows under the branch being dragged within (the rows of one kind).</param>
    /// <returns>The source's index among the others of its list, or -1 when neither row beside the gap belongs to that list.</returns>
    public static int PlaceInOwnList<T>(System.Collections.Generic.IList<object> rows, T item, int gap,
        System.Collections.Generic.IList<T> own)
    {
        // A row counts only when it is in range, is a T and is in the own list.
        bool Own(int k) => k >= 0 && k < rows.Count && rows[k] is T x && own.Contains(x);
        // -1 means the gap is not next to any row of this kind, so the drop does not belong to
        // this list.
        if (!Own(gap - 1) && !Own(gap)) return -1;
        int before = 0;
        // The dragged item itself is not counted, so its old slot does not shift the result. With
        // rows [A, B, C], all own, dragging A to gap 2 counts only B and gives index 1.
        for (int k = 0; k < gap && k < rows.Count; k++)
            if (rows[k] is T x && own.Contains(x) && !ReferenceEquals(x, item)) before++;
        return before;
    }
}

/// <summary>Everything a modifier's right-click menu needs from the form behind the editor's rows.</summary>
internal sealed class ModifierMenuContext
{
    /// <summary>
    /// Every callback has a default that does nothing or returns a neutral value, so a form only
    /// needs to set the ones it uses. Offers defaults to offering every item.
    /// </summary>
    public EditorScope Scope;
    public System.Func<FaceOutline?> Outline = () => null;
    public System.Func<Vec2> Centre = () => new Vec2(0, 0);
    public System.Action<string?> Status = _ => { };
    public System.Func<bool> Flat = () => true;
    public System.Func<bool> Model = () => false;
    public System.Func<bool> Generative = () => false;
    public System.Func<string> FirstGenerator = () => "";
    /// <summary>Whether the menu offers an item.</summary>
    public System.Func<object?, bool> Offers = _ => true;
    public System.Func<int> Count = () => 0;
    /// <summary>
    /// Add alone has no default, so callers must check it for null.
    /// </summary>
    public System.Action<Modifier>? Add;
}
