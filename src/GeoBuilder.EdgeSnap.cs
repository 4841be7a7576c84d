/*
 * Moves points onto model edges. Each edge is cached as a sampled polyline with its bounding-box
 * corners. Snap and Nearest skip edges whose box, grown by Reach, misses the point, then take the
 * closest point on any segment within a squared-distance threshold. Snap also asks the edge's
 * curve for a refined point and updates the Snapped, Missed and MaxMove counters that StatsText
 * reports.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
namespace AdvancedSurfaceTools
{
 public static partial class GeoBuilder
 {
  /// <summary>
  /// Exact-edge snapping for an adopted mesh's boundary nodes:
  /// nodes that lie ON a real model edge are MOVED onto that real edge's
  /// own geometry (the curve's closest point). Points off every edge stay put.
  /// </summary>
  internal sealed partial class EdgeSnap
  {
   private readonly List<(SolidWorks.Interop.sldworks.Edge Edge, Vec3[] Pts, Vec3 Lo, Vec3 Hi)> _edges =
        new List<(SolidWorks.Interop.sldworks.Edge, Vec3[], Vec3, Vec3)>();

   public Vec3? Snap(Vec3 p)
   {
    // nearest edge (by bounding-box-gated polyline distance, then refined
    // through the curve's own closest point)
    double eps = 1e-6;
    int best = -1; Vec3 bestP = default(Vec3);
    for (int i = 0; i < _edges.Count; i++)
    {
     var e = _edges[i];
     // Cheap box rejection before the per-segment loop, so only edges within Reach on every axis
     // are measured.
     if (p.X < e.Lo.X - Reach || p.X > e.Hi.X + Reach || p.Y < e.Lo.Y - Reach || p.Y > e.Hi.Y + Reach ||
         p.Z < e.Lo.Z - Reach || p.Z > e.Hi.Z + Reach) continue;
     var P = e.Pts;
     for (int k = 0; k + 1 < P.Length; k++)
     {
      var d = P[k + 1] - P[k]; double d2 = d.Dot(d);
      // Projects p onto the segment and clamps t to [0,1], so a projection at t = 1.3 lands on the
      // end point; a zero-length segment uses its start point.
      double t = d2 < 1e-24 ? 0 : Math.Max(0, Math.Min(1, (p - P[k]).Dot(d) / d2));
      var c = P[k] + d * t; double dd = (p - c).Dot(p - c);
      // eps is a squared distance that shrinks to the best hit, so 1e-6 admits points within 1e-3
      // units; the strict less-than keeps the first of equal hits.
      if (dd < eps) { eps = dd; best = i; bestP = c; }
     }
    }
    // A null return tells the caller to leave the point where it is.
    if (best < 0) { Missed++; return null; }
    // exact: ask the curve for its true closest point (arc vs polyline chord)
    var gcp = _edges[best].Edge.GetClosestPointOn(p.X, p.Y, p.Z) as double[];
    if (gcp != null && gcp.Length >= 3)
    {
     var q = new Vec3(gcp[0], gcp[1], gcp[2]);
     // The curve's point is taken when it lies within the same 1e-3 search radius of p; otherwise the
     // polyline point stands.
     if ((q - p).Dot(q - p) < 1e-6) bestP = q; // true point on the edge
    }
    Snapped++; MaxMove = Math.Max(MaxMove, (bestP - p).Length);
    return bestP;
   }

   /// <summary>For a break point lying a hair off its edge: the nearest point
   /// ON the nearest edge (search radius caps the move).</summary>
   public Vec3? Nearest(Vec3 p, out SolidWorks.Interop.sldworks.Edge edge)
   {
    // Same search as Snap, but with no curve refinement and no counters; the matching edge comes
    // back through the out parameter.
    double eps = 1e-6; Vec3? bestP = null; edge = null;
    foreach (var ed in _edges)
    {
     var e = ed.Edge;
     var P = ed.Pts;
     if (p.X < ed.Lo.X - Reach || p.X > ed.Hi.X + Reach || p.Y < ed.Lo.Y - Reach || p.Y > ed.Hi.Y + Reach ||
         p.Z < ed.Lo.Z - Reach || p.Z > ed.Hi.Z + Reach) continue;
     for (int k = 0; k + 1 < P.Length; k++)
     {
      var d = P[k + 1] - P[k]; double d2 = d.Dot(d);
      double t = d2 < 1e-24 ? 0 : Math.Max(0, Math.Min(1, (p - P[k]).Dot(d) / d2));
      var c = P[k] + d * t; double dd = (p - c).Dot(p - c);
      if (dd < eps) { eps = dd; bestP = c; edge = e; }
     }
    }
    return bestP;
   }

   public string StatsText()
   {
    // MaxMove is scaled by 1e6 to print as µm and Reach by 1e3 to print as mm.
    return string.Format("exact edges: {0:N0} point(s) put onto {1} edge(s), moved up to {2:0.#} µm",
             Snapped, _edges.Count, MaxMove * 1e6)
           + (Missed > 0 ? string.Format(", {0} left (no edge within {1:0.#} mm)", Missed, Reach * 1e3) : "");
   }
  }
 }
}
