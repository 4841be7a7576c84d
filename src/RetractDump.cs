/*
 * Writes the inputs of a retraction run to a space-separated text file and rebuilds them from that
 * file. The file starts with OPTIONS, which holds the round flag and the step. Each FACE line
 * holds a packed surface and is followed by its optional INSIDE point and its LOOP blocks. OUTLINE
 * blocks and DIST lines come after the faces, with one distance per edge index. LOOP and OUTLINE
 * headers carry a point count, followed by that many lines of x, y, z and edge index. Read depends
 * on this order, because INSIDE and LOOP attach to the last FACE read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace AdvancedSurfaceTools
{
    public static class RetractDump
    {
        private static readonly CultureInfo C = CultureInfo.InvariantCulture;

        private static string F(double v)
        {
            return v.ToString("R", C);
        }

        /// <summary>
        /// raws and faces are matched by index, so raws[i] is the packed surface written for
        /// faces[i] and raws needs at least faces.Count entries. distance is called once for each
        /// distinct edge index in the outline.
        /// </summary>
        public static void Write(string path, IList<double[]> raws, IList<RetractOutline.FaceInput> faces, IList<RetractOutline.Boundary> outline, Func<int, double> distance, bool round, double step)
        {
            using (StreamWriter writer = new StreamWriter(path))
            {
                writer.WriteLine(string.Format("OPTIONS {0} {1}", round ? 1 : 0, F(step)));
                for (int i = 0; i < faces.Count; i++)
                {
                    writer.WriteLine("FACE " + string.Join(" ", raws[i].Select(F)));
                    Vec3? inside = faces[i].Inside;
                    if (inside.HasValue)
                        writer.WriteLine("INSIDE " + F(inside.Value.X) + " " + F(inside.Value.Y) + " " + F(inside.Value.Z));
                    foreach (RetractOutline.Boundary loop in faces[i].Loops)
                        WriteLoop(writer, "LOOP", loop);
                }

                // Only outline edges get DIST lines; edges of face loops are not gathered. The set
                // removes repeats, and sorting keeps the output order stable.
                HashSet<int> edges = new HashSet<int>();
                foreach (RetractOutline.Boundary boundary in outline)
                {
                    WriteLoop(writer, "OUTLINE", boundary);
                    foreach (int edge in boundary.Edge)
                        edges.Add(edge);
                }

                foreach (int edge in edges.OrderBy(x => x))
                    writer.WriteLine(string.Format("DIST {0} {1}", edge, F(distance(edge))));
            }
        }

        /// <summary>
        /// Each point is paired with the Edge entry at the same index, so Edge needs at least as
        /// many entries as Points.
        /// </summary>
        private static void WriteLoop(StreamWriter w, string tag, RetractOutline.Boundary b)
        {
            w.WriteLine(string.Format("{0} {1}", tag, b.Points.Count));
            for (int i = 0; i < b.Points.Count; i++)
                w.WriteLine(string.Format("{0} {1} {2} {3}", F(b.Points[i].X), F(b.Points[i].Y), F(b.Points[i].Z), b.Edge[i]));
        }

        public static (List<RetractOutline.FaceInput>, List<RetractOutline.Boundary>, Dictionary<int, double>, bool, double) Read(string path)
        {
            double D(string s)
            {
                return double.Parse(s, C);
            }

            List<RetractOutline.FaceInput> faces = new List<RetractOutline.FaceInput>();
            List<RetractOutline.Boundary> outline = new List<RetractOutline.Boundary>();
            Dictionary<int, double> distances = new Dictionary<int, double>();
            bool round = false;
            // These defaults hold when the file has no OPTIONS line.
            double step = 0.0005;

            string[] lines = File.ReadAllLines(path);
            for (int i = 0; i < lines.Length; i++)
            {
                string[] parts = lines[i].Split(' ');
                // Blank lines and unknown tags match no case and are ignored.
                switch (parts[0])
                {
                    case "OPTIONS":
                        round = parts[1] == "1";
                        step = D(parts[2]);
                        break;
                    case "FACE":
                        faces.Add(new RetractOutline.FaceInput
                        {
                            Surface = NurbsSurface.FromPacked(parts.Skip(1).Select(D).ToArray(), true),
                            Loops = new List<RetractOutline.Boundary>()
                        });
                        break;
                    case "INSIDE":
                        // An INSIDE line before any FACE throws, because the index is -1.
                        faces[faces.Count - 1].Inside = new Vec3(D(parts[1]), D(parts[2]), D(parts[3]));
                        break;
                    case "LOOP":
                    case "OUTLINE":
                        {
                            int count = int.Parse(parts[1], C);
                            RetractOutline.Boundary loop = new RetractOutline.Boundary();
                            for (int n = 0; n < count; n++)
                            {
                                // Advancing the shared index i consumes the point lines, so they
                                // are not read again as tags. A count larger than the remaining
                                // lines throws.
                                string[] point = lines[++i].Split(' ');
                                loop.Points.Add(new Vec3(D(point[0]), D(point[1]), D(point[2])));
                                loop.Edge.Add(int.Parse(point[3], C));
                            }
                            if (parts[0] == "LOOP")
                                ((List<RetractOutline.Boundary>)faces[faces.Count - 1].Loops).Add(loop);
                            else
                                outline.Add(loop);
                            break;
                        }
                    case "DIST":
                        // If an edge index repeats, the last distance wins.
                        distances[int.Parse(parts[1], C)] = D(parts[2]);
                        break;
                }
            }
            return (faces, outline, distances, round, step);
        }
    }
}
