/*
 * Holds an Advanced Surface feature's settings: shape and quality options, one continuity setting
 * per boundary item, and references to existing constraints, all round-tripped through
 * XmlSerializer. ToXml first stamps Version with the lowest format number that holds what is set,
 * then writes. FromXml runs SettingsVersion.Check on the raw text before deserializing, and Clone
 * chains the two. MatchSegments realigns the stored per-item settings with a freshly gathered item
 * list using SameItem, and AfsConstraintRef.Same applies the same identity rule to constraints.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace AdvancedSurfaceTools
{
  /// <summary>AdvancedSurface's settings: the boundary it builds on and how it shapes the
  /// surface, written to and read from XML.</summary>
  [XmlRoot("AdvancedSurface")]
  public class AfsSettings
  {
    /// <summary>
    /// Passed to SettingsVersion.Check when reading; ToXml never stamps above 6, which equals this
    /// value.
    /// </summary>
    public const int CurrentVersion = 6;
    /// <summary>
    /// Defaults to 1 and is overwritten by every ToXml call, so a value set by hand does not
    /// survive writing.
    /// </summary>
    [XmlAttribute("version")]
    [Browsable(false)]
    public int Version { get; set; } = 1;

    public const string ShapeCat = "2 Shape";
    public const string QualityCat = "3 Quality";

    /// <summary>
    /// The Judge value from which ToXml stamps version 6; a Judge of 1 stamps version 5.
    /// </summary>
    public const int JudgeNow = 2;

    [Category(ShapeCat)]
    [DisplayName("One face"), Description("On: the fill is a single face, as SOLIDWORKS' Filled Surface makes it — where one face cannot follow the boundary it may miss the angle there (those edges are drawn red and named), and it can take a few seconds longer. Where one face would be far off its edges, several faces are built instead (said). Off: several faces wherever one face misses its targets. Flow and creases always make several faces.")]
    public bool OneFace { get; set; }

    [Browsable(false)]
    public bool PlaneTangent { get; set; }
    /// <summary>
    /// XmlSerializer calls ShouldSerialize{Name} and leaves the element out when it returns false,
    /// so an unset PlaneTangent writes nothing.
    /// </summary>
    public bool ShouldSerializePlaneTangent() { return PlaneTangent; }

    [Browsable(false)]
    public int Judge { get; set; }
    /// <summary>
    /// Likewise a Judge of 0 writes no element.
    /// </summary>
    public bool ShouldSerializeJudge() { return Judge != 0; }

    [Category(ShapeCat)]
    [DisplayName("Shape inside"), Description("Auto: a hole cut from one smooth surface comes back as that surface; else the smoothest fill. Smoothest: the fill with the least bending. Round: the curvature spread evenly — caps and large openings that would stay flat in the middle. Flow (side to side): for an opening with four corners, each side's shape carried across to the opposite side.")]
    public AfsShapeFrom ShapeFrom { get; set; }

    [Category(ShapeCat)]
    [DisplayName("Fullness (%)"), Description("−100 … 100 %: the inside pushed flatter (−) or fuller (+), as by a pressure on it; 0 = as the shape gives it. The edges keep their continuity.")]
    public double FullnessPct { get; set; }

    [Category(ShapeCat)]
    [DisplayName("Free edges"), Description("How free edges between separate surfaces are shaped. Equal legs: as a style spline with three control lines of equal length. Arc: a circle's arc where both ends allow one, else the nearest.")]
    public AfsFreeEdges FreeEdges { get; set; }

    [Category(ShapeCat)]
    [DisplayName("Leg length (%)"), Description("100 %: the free edges' control lines as the profile gives them. Less: tighter, more: fuller. Each edge's Influence scales the lines leaving that edge.")]
    public double LegPercent { get; set; } = 100.0;

    [Browsable(false)]
    [XmlIgnore]
    public AfsLegs Legs
    {
      // Computed on each read and not stored; LegPercent is clamped to 10…400, so 500 gives 400
      // and 5 gives 10, while the stored value stays as entered. Every FreeEdges value other than
      // Arc maps to the Equal profile.
      get { return new AfsLegs { Profile = FreeEdges == AfsFreeEdges.Arc ? LegProfile.Arc : LegProfile.Equal, Percent = Math.Max(10.0, Math.Min(400.0, LegPercent)) }; }
    }

    /// <summary>
    /// Stored in millimetres and labelled in µm, so the default 0.001 mm reads as 1 µm.
    /// </summary>
    [Category(QualityCat)]
    [DisplayName("Gap target (µm)"), DisplayScale(1000.0), Description("The largest allowed distance between the surface and its boundary (1 µm = 0.001 mm).")]
    public double GapTargetMm { get; set; } = 0.001;

    [Category(QualityCat)]
    [DisplayName("Angle target (°)"), Description("Tangent / Curvature edges: the largest allowed angle between the surface and the edge's face.")]
    public double AngleTargetDeg { get; set; } = 0.05;

    [Category(QualityCat)]
    [DisplayName("Curvature target (%)"), Description("Curvature edges: the largest allowed difference in curvature across the edge.")]
    public double CurvatureTargetPct { get; set; } = 2.0;

    /// <summary>
    /// One entry per boundary item, in the order of the list last passed to MatchSegments.
    /// </summary>
    [Browsable(false)]
    public List<AfsSegmentSetting> Segments { get; set; }
    = new List<AfsSegmentSetting>();

    [Browsable(false)]
    public List<AfsConstraintRef> Constraints { get; set; }
    = new List<AfsConstraintRef>();

    /// <summary>
    /// The continuity MatchSegments gives to items it has not seen before.
    /// </summary>
    [Browsable(false)]
    public AfsContinuity NewSegments { get; set; } = AfsContinuity.G1;

    public string ToXml()
    {
      // The file is stamped with the lowest version that holds what is set:
      // 6: Judge at JudgeNow or above
      // 5: Judge 1
      // 4: PlaneTangent with sketch segments or sketch constraints
      // 3: a fullness other than 0
      // 2: one face
      // 1: none of these
      Version =
        Judge >= JudgeNow ? 6 :
        Judge == 1 ? 5 :
        PlaneTangent && (Segments.Any(g => g.Item != null && g.Item.Segment) ||
          Constraints.Any(c => !c.IsEntity)) ? 4 :
        Math.Abs(FullnessPct) > 1e-9 ? 3 :
        OneFace ? 2 : 1;
      // Version is assigned before serializing, so the computed stamp is the one written. With
      // Judge 0, PlaneTangent on but no sketch segment and no sketch constraint, and FullnessPct
      // 5, the stamp is 3.
      var serializer = new XmlSerializer(typeof(AfsSettings));
      var builder = new StringBuilder();
      // No indentation and no XML declaration, so the result is a single-line fragment that starts
      // at the AdvancedSurface root element.
      using (var writer = XmlWriter.Create(builder, new XmlWriterSettings { Indent = false, OmitXmlDeclaration = true }))
        serializer.Serialize(writer, this);
      return builder.ToString();
    }

    public static AfsSettings FromXml(string xml)
    {
      // Empty or whitespace text yields a fresh default object without any version check.
      if (string.IsNullOrWhiteSpace(xml)) return new AfsSettings();
      // The version check runs on the raw text before anything is deserialized.
      SettingsVersion.Check(xml, CurrentVersion, "Advanced Surface");
      var serializer = new XmlSerializer(typeof(AfsSettings));
      using (var reader = new StringReader(xml))
        return (AfsSettings)serializer.Deserialize(reader);
    }

    public AfsSettings Clone()
    {
      // The copy comes from a full XML round trip, so it shares no lists with this instance. As a
      // side effect, ToXml restamps Version on this instance.
      return FromXml(ToXml());
    }

    /// <summary>Keeps each item's saved setting; items not seen before get the default
    /// continuity, and settings of items no longer listed are dropped.</summary>
    public void MatchSegments(IList<PathItemRef> items)
    {
      var old = Segments;
      Segments = items.Select(r =>
      {
        // Matching uses SameItem, so a model edge whose length and midpoint have each moved by
        // less than 0.001 is still treated as the same item.
        var existing = old.FirstOrDefault(s => SameItem(s.Item, r));
        // Reuses the saved setting but takes the new reference, so fresh ids or geometry are kept
        // along with Continuity, Influence and the face options.
        if (existing != null) { existing.Item = r; return existing; }
        return new AfsSegmentSetting { Item = r, Continuity = NewSegments };
      }).ToList();
    }

    internal static bool SameItem(PathItemRef a, PathItemRef b)
    {
      // A sketch segment never matches a model edge.
      if (a.Segment != b.Segment) return false;
      // A sketch segment is identified by the sketch, its type and its ids; a model edge
      // by its geometry.
      if (!a.Segment)
        return Math.Abs(a.Length - b.Length) < 1e-3
            && Math.Abs(a.MidX - b.MidX) < 1e-3
            && Math.Abs(a.MidY - b.MidY) < 1e-3
            && Math.Abs(a.MidZ - b.MidZ) < 1e-3;
      // The sketch name is compared with ordinal string equality.
      return a.Sketch == b.Sketch && a.SegType == b.SegType && a.Id0 == b.Id0 && a.Id1 == b.Id1;
    }
  }

  /// <summary>A constraint that already exists in the part, on a sketch item or on a model
  /// edge or vertex.</summary>
  public class AfsConstraintRef
  {
    public AfsConstraintKind Kind { get; set; }
    public string Sketch { get; set; } = "";
    public int SegType { get; set; }
    public int Id0 { get; set; }
    public int Id1 { get; set; }
    public double Length { get; set; }
    public double MidX { get; set; }
    public double MidY { get; set; }
    public double MidZ { get; set; }
    public AfsCurveRole Role { get; set; }

    /// <summary>
    /// Edge and Vertex kinds are model entities; every other kind is a sketch item, which ToXml
    /// counts towards version 4.
    /// </summary>
    internal bool IsEntity =>
      Kind == AfsConstraintKind.Edge || Kind == AfsConstraintKind.Vertex;

    /// <summary>
    /// Only the Crease role yields the Crease profile; every other role is Smooth.
    /// </summary>
    internal AfsProfile Profile =>
      Role == AfsCurveRole.Crease ? AfsProfile.Crease : AfsProfile.Smooth;

    /// <summary>Edges and vertices compare by geometry; sketch items by sketch, type and
    /// ids.</summary>
    internal bool Same(AfsConstraintRef o)
    {
      // A null reference or a different Kind never matches.
      if (o == null || Kind != o.Kind) return false;
      if (!IsEntity)
        return Sketch == o.Sketch && SegType == o.SegType && Id0 == o.Id0 && Id1 == o.Id1;
      // Each of length, X, Y and Z must differ by less than 0.001.
      return Math.Abs(Length - o.Length) < 1e-3
        && Math.Abs(MidX - o.MidX) < 1e-3 && Math.Abs(MidY - o.MidY) < 1e-3
        && Math.Abs(MidZ - o.MidZ) < 1e-3;
    }
  }

  public class AfsSegmentSetting
  {
    [Browsable(false)]
    public PathItemRef Item { get; set; } = new PathItemRef();
    [Category("Segment"), DisplayName("Continuity"), Description("Contact, Tangent or Curvature to the segment's reference face (a curve without one is Contact); a 2D sketch curve on a symmetry plane can be a Symmetry plane.")]
    public AfsContinuity Continuity { get; set; } = AfsContinuity.G1;
    [Category("Segment"), DisplayName("Influence"), Description("0.1 … 5: how far the tangency carries into the surface. Never changes the continuity.")]
    public double Influence { get; set; } = 1.0;
    [Category("Segment"), DisplayName("Symmetry plane"), Description("A 2D sketch curve on a symmetry plane: the surface meets the sketch's plane at 90° (mirrored, it is smooth across).")]
    public bool Mirror { get; set; }
    public bool AlternateFace { get; set; }
    [Browsable(false)]
    public string ReferenceFace { get; set; } = "";
  }
}
