using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools {
    // The projection direction's custom plane: a reference plane or any
    // planar face. A reference plane is REMEMBERED BY NAME on purpose: every
    // rebuild re-reads its current normal, so the projection follows the
    // plane when it is changed. A planar face is remembered by normal only.
    // Shared by base and operation settings.

    public static class ProjectionPlane {
        public const int Mark = 32;   // free selection mark
        public const string FaceNote = "a planar face (its direction is stored)";
        public const string BoxTip = "Projection direction = Custom plane: pick a " +
            "reference plane or a planar face; the faces are seen along its " +
            "normal (Reverse direction: from the other side). A reference " +
            "plane is read again at every rebuild.";
        public static readonly int[] Filters = {
            (int)swSelectType_e.swSelDATUMPLANES, (int)swSelectType_e.swSelFACES };

        // The view direction for the projection, or null (not a projection
        // with an axis direction). A zero custom normal cannot be a
        // direction: null too.
        public static Vec3? ViewDirection(IProjectionSettings s) {
            Vec3 d;
            switch (s.Direction) {
            case ProjectionDirection.ModelX: d = Vec3.UnitX; break;
            case ProjectionDirection.ModelY: d = Vec3.UnitY; break;
            case ProjectionDirection.ModelZ: d = Vec3.UnitZ; break;
            case ProjectionDirection.CustomPlane:
                d = new Vec3(s.PlaneNormalX, s.PlaneNormalY, s.PlaneNormalZ);
                // A zero normal means no plane was ever stored.
                if (d.Length < 1e-9) return null;   // stale settings
                d = d.Normalized();
                break;
            default: return null;
            }
            return s.ReverseDirection ? -d : d;
        }

        // True when the projection asks for a custom plane that was never
        // picked.
        public static bool Missing(IProjectionSettings s) {
            return s.Mode == MappingMode.Projection &&
                   s.Direction == ProjectionDirection.CustomPlane &&
                   new Vec3(s.PlaneNormalX, s.PlaneNormalY,
                            s.PlaneNormalZ).Length < 1e-9;
        }

        // The complete picked direction (direction, reverse, plane name
        // and normal in one go).
        public static void CopyTo(IProjectionSettings from,
                                  IProjectionSettings to) {
            to.Direction = from.Direction;
            to.ReverseDirection = from.ReverseDirection;
            to.PlaneName = from.PlaneName;
            to.PlaneNormalX = from.PlaneNormalX;
            to.PlaneNormalY = from.PlaneNormalY;
            to.PlaneNormalZ = from.PlaneNormalZ;
        }

        // Identity key for the settings-change dirty checks: the projection
        // inputs that change the result, tuple equality; null when the
        // setting does not project. PlaneName is not part of the key.
        public static object Key(IProjectionSettings s) {
            return s.Mode != MappingMode.Projection ? null
                : (object)(s.Direction, s.ReverseDirection,
                           s.PlaneNormalX, s.PlaneNormalY, s.PlaneNormalZ);
        }

        // Stores what the user selected as the projection plane. Returns
        // false (and why) for anything that is not a plane / planar face.
        public static bool Take(object picked, IProjectionSettings s,
                                out string why) {
            why = null;
            Feature f = picked as Feature;
            if (f != null) {
                RefPlane rp = f.GetSpecificFeature2() as RefPlane;
                if (rp != null && Normal(rp, out Vec3 n2)) {
                    // The feature name is stored so Refresh can look the plane up again.
                    Set(s, n2, f.Name);
                    return true;
                }
            }
            Face2 face = picked as Face2;
            if (face != null) {
                Surface surf = face.GetSurface() as Surface;
                if (surf != null && surf.IsPlane()) {
                    double[] nd = face.Normal as double[];
                    if (nd != null && nd.Length >= 3) {
                        // FaceNote stands in for the name, and Refresh skips names equal to it.
                        Set(s, new Vec3(nd[0], nd[1], nd[2]), FaceNote);
                        return true;
                    }
                }
            }
            why = "Pick a reference plane or a planar face: its normal is the " +
                  "projection direction.";
            return false;
        }

        private static void Set(IProjectionSettings s, Vec3 n, string name) {
            n = n.Normalized();
            s.Direction = ProjectionDirection.CustomPlane;
            s.PlaneName = name;
            s.PlaneNormalX = n.X; s.PlaneNormalY = n.Y; s.PlaneNormalZ = n.Z;
        }

        // z axis of the reference plane's own transform, taken from the
        // last rotation row (m[6], m[7], m[8]).
        public static bool Normal(RefPlane plane, out Vec3 normal) {
            normal = default(Vec3);
            // The normal is read from the rotation part of the transform, so only nine or more
            // values are accepted.
            double[] m = plane.Transform?.ArrayData as double[];
            if (m == null || m.Length < 9) return false;
            normal = new Vec3(m[6], m[7], m[8]);
            if (normal.Length < 1e-9) return false;
            normal = normal.Normalized();
            return true;
        }

        // Re-reads the remembered reference plane's current normal so the
        // projection follows it (a face's normal stays as stored).
        public static void Refresh(ModelDoc2 doc, IProjectionSettings s) {
            // Only part documents are refreshed, because FeatureByName is called on PartDoc.
            if (s.Mode != MappingMode.Projection ||
                s.Direction != ProjectionDirection.CustomPlane ||
                string.IsNullOrEmpty(s.PlaneName) || s.PlaneName == FaceNote ||
                !(doc is PartDoc)) return;
            try {
                Feature f = ((PartDoc)doc).FeatureByName(s.PlaneName)
                    as Feature;
                if (f == null) return;   // deleted: keep the stored normal
                RefPlane rp = f.GetSpecificFeature2() as RefPlane;
                if (rp != null && Normal(rp, out Vec3 n)) {
                    s.PlaneNormalX = n.X;
                    s.PlaneNormalY = n.Y;
                    s.PlaneNormalZ = n.Z;
                }
            } catch (COMException) {   // keep the stored normal
            }
        }

        // The last object selected with the free mark, or null when nothing
        // is selected.
        public static object Picked(ModelDoc2 doc) {
            SelectionMgr sel = (SelectionMgr)doc.SelectionManager;
            int n = sel.GetSelectedObjectCount2(Mark);
            // Selection indices start at 1, so index n is the most recent object with this mark.
            return n > 0 ? sel.GetSelectedObject6(n, Mark) : null;
        }
    }
}
