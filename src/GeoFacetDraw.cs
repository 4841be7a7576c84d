/*
 * Turns a list of facets into screen polygons with a shade each, plus border crease lines, and
 * then paints them. Shapes and Some warp each facet, split it into k×k cells and tone each cell
 * from a normal lit by the fixed light. When the caller passes tag lists, each shape and line gets
 * one tag byte, so those lists stay the same length as the shape and line lists. Fill reads those
 * tags to draw faint outside the face, full inside it, and clipped where a facet lies across the
 * edge.
 */
namespace AdvancedSurfaceTools {
	using System;
	using System.Collections.Generic;
	using System.Drawing;
	using System.Drawing.Drawing2D;
	using System.Linq;

	/// <summary>Builds and fills the shaded facet shapes of the preview.</summary>
	static class GeoFacetDraw {

		// The heights are exaggerated 3x.
		const double Exaggerate = 3.0;

		// Where a facet lies against the face outline.
		public const int Inside = 0,Across = 1,Outside = 2;

		// The fixed light direction.
		static readonly Vec3 Light = new Vec3(-0.45,0.55,0.7).Normalized();

		public static bool Grid = true;
		public static bool Parallel = true;

		// Fill grouped by tone, pass by pass, instead of shape by shape.
		public static bool Grouped = true;

		static System.Drawing.Color Tone(Vec3 n) {
			// Flips downward normals so that winding order never decides the shade.
			if(n.Z < 0) n = -n;
			// The brightness is rounded to 1/64 steps, which keeps the number of distinct colours
			// small for the per-tone grouping in Fill. For example, a normal along Light gives L=1
			// and the colour (220,230,250); a normal at right angles gives round(22.4)/64=22/64
			// and the colour (121,138,164).
			double L = Math.Round((0.35+0.65*Math.Max(0,n.Dot(Light)))*64)/64;
			return Color.FromArgb((int)(70+150*L),(int)(90+140*L),(int)(120+130*L));
		}

		public static void Shapes(GeoLayout layout,GeoSettings s,IList<GeoFacet> facets,Func<Vec2,PointF> toScreen,RectangleF visible,
			int kAll,List<(PointF[] pts,System.Drawing.Color c)> shapes,List<PointF[]> creaseLines,
			FaceOutline outline = null,List<byte> where = null,List<byte> lineWhere = null) {
			// The work is split across cores only for plain heights and at least 2000 facets, and
			// never into more than 16 pieces.
			int stretches = Parallel && layout.PlainHeights && facets.Count >= 2000
				? Math.Min(Environment.ProcessorCount,16) : 1;
			if(stretches>1) {
				// Each stretch fills its own lists over a block of facets, and
				// appending them in order keeps the facet order.
				var parts = new (List<(PointF[],System.Drawing.Color)> s,List<PointF[]> l,List<byte> w,List<byte> lw)[stretches];
				System.Threading.Tasks.Parallel.For(0,stretches,q => {
					// The cast to long keeps Count*q from overflowing. For example, 5000 facets in
					// 4 stretches gives stretch 1 the range 1250..2500.
					int a = (int)((long)facets.Count*q/stretches);
					int e = (int)((long)facets.Count*(q+1)/stretches);
					var part = (new List<(PointF[],System.Drawing.Color)>(),new List<PointF[]>(),
						where!=null?new List<byte>():null,lineWhere!=null?new List<byte>():null);
					Some(layout,s,facets,a,e,toScreen,visible,kAll,part.Item1,part.Item2,outline,part.Item3,part.Item4);
					parts[q] = part;
				});
				foreach(var part in parts) {
					shapes.AddRange(part.s);
					creaseLines.AddRange(part.l);
					if(where!=null) where.AddRange(part.w);
					if(lineWhere!=null) lineWhere.AddRange(part.lw);
				}
				return;
			}
			Some(layout,s,facets,0,facets.Count,toScreen,visible,kAll,shapes,creaseLines,outline,where,lineWhere);
		}

		static void Some(GeoLayout layout,GeoSettings s,IList<GeoFacet> facets,int first,int end,Func<Vec2,PointF> toScreen,RectangleF visible,
			int kAll,List<(PointF[] pts,System.Drawing.Color c)> shapes,List<PointF[]> creaseLines,
			FaceOutline outline,List<byte> where,List<byte> lineWhere) {
			for(int index = first;index<end;index++) {
				GeoFacet f = facets[index];
				if(f.Wall) continue;
				// A facet with Of set is split into at least 4 cells per side.
				int k = f.Of != null ? Math.Max(kAll,4) : kAll;
				Vec2 a = layout.Warp(f.P00),b = layout.Warp(f.P10),c = layout.Warp(f.P11),d = layout.Warp(f.P01);
				PointF[] corners = {toScreen(a),toScreen(b),toScreen(c),toScreen(d)};
				// Skips a facet only when no corner is visible and its bounding box misses the
				// visible rectangle.
				if(!(corners.Any(visible.Contains) || visible.IntersectsWith(BoundsOf(corners)))) continue;
				// Whatever is added to these lists from here on belongs to this facet.
				int first1 = shapes.Count,firstLine = creaseLines.Count;
				try {
				// With k==1 the facet is one shape whose crease is its closed outline. The
				// continue still runs the finally block, so the tags are added.
				if(k==1) {
					shapes.Add((corners,CellColor(0,0,1,1)));
					creaseLines.Add(new[]{corners[0],corners[1],corners[2],corners[3],corners[0]});
					continue;
				}
				if(Grid) {
					// Heights and screen points are read once per lattice corner
					// and shared by the cells around it.
					int edge = k+1;
					// The lattice holds (k+1)² points, indexed j*edge+i. For k=2 that is 9 points,
					// and cell (1,1) uses p=4, q=5, r1=7, r2=8.
					Vec3[] heights = new Vec3[edge*edge];
					PointF[] syms = new PointF[edge*edge];
					for(int j = 0;j<edge;j++)
					for(int i = 0;i<edge;i++) {
						double u = (double)i/k,v = (double)j/k;
						Vec2 P = f.At(u,v);
						Vec2 G = layout.Warp(P);
						heights[j*edge+i] = new Vec3(G.X,G.Y,layout.HeightAt(f,u,v,P,G,s)*Exaggerate);
						syms[j*edge+i] = toScreen(G);
					}
					PointF[] Row(int start,int step) {
						var line = new PointF[edge];
						for(int e = 0;e<edge;e++) line[e] = syms[start+e*step];
						return line;
					}
					for(int i = 0;i<k;i++)
					for(int j = 0;j<k;j++) {
						int p = j*edge+i,q = p+1,r2 = p+edge+1,r1 = p+edge;
						// The normal is the cross product of the cell's two diagonals. A near-zero
						// normal, from a collapsed cell, is shaded as if it faced straight up.
						Vec3 nrm = (heights[r2]-heights[p]).Cross(heights[r1]-heights[q]);
						shapes.Add((new[]{syms[p],syms[q],syms[r2],syms[r1]},
						    Tone(nrm.Length>1e-12 ? nrm.Normalized() : new Vec3(0,0,1))));
					}
					// The rows starting at 0 and k*edge are the v=0 and v=1 borders. The columns
					// starting at 0 and k, with step edge, are the u=0 and u=1 borders. Strip
					// tiles skip the columns.
					creaseLines.Add(Row(0,1));
					creaseLines.Add(Row(k*edge,1));
					if(!f.Tile.Strip) {
						creaseLines.Add(Row(0,edge));
						creaseLines.Add(Row(k,edge));
					}
				} else {
					// Each cell is toned from heights sampled inside it.
					for(int i = 0;i<k;i++)
					for(int j = 0;j<k;j++) {
						// In this branch the cell corners are warped again through PtAt instead of
						// being shared, so each cell costs more than in the lattice branch.
						double u0 = (double)i/k,v0 = (double)j/k;
						double du = 1.0/k;
						shapes.Add((new[]{PtAt(u0,v0),PtAt(u0+du,v0),PtAt(u0+du,v0+du),PtAt(u0,v0+du)},
						    CellColor(u0,v0,du,du*1)));
					}
					creaseLines.Add(LineAt(u => f.At(u,0)));
					creaseLines.Add(LineAt(u => f.At(u,1)));
					if(!f.Tile.Strip) {
						creaseLines.Add(LineAt(v => f.At(0,v)));
						creaseLines.Add(LineAt(v => f.At(1,v)));
					}
				}
				} finally {
				// Every shape and line of the facet is tagged with where it lies
				// against the outline: inside, outside, or across when unsure.
				if(where!=null) {
					// The default tag is Across. A facet is tagged Inside or Outside only if the
					// outline's edge lies at least twice the largest corner-to-centre distance
					// away from the centre, which puts the whole facet clear of the edge.
					byte half = 1;
					if(outline!=null && !outline.IsEmpty) {
						Vec2 centre = (a+b+c+d)*0.25;
						double reach = 2*Math.Max(Math.Max((a-centre).Length,(b-centre).Length),Math.Max((c-centre).Length,(d-centre).Length))+1e-6;
						if(outline.DistanceToEdge(centre,reach)>=reach) half = outline.Contains(centre) ? (byte)0 : (byte)2;
					}
					for(int n = first1;n<shapes.Count;n++) where.Add(half);
					if(lineWhere!=null)
						for(int n = firstLine;n<creaseLines.Count;n++) lineWhere.Add(half);
				}
				}

				// Screen point of any lattice position in the facet.
				PointF PtAt(double u,double v) {
					Vec2 P = f.At(u,v);
					return toScreen(layout.Warp(P));
				}

				// Tone of the cell between u0..u0+du, v0..v0+dv, from three
				// heights sampled inside it.
				System.Drawing.Color CellColor(double u0,double v0,double du,double dv) {
					Vec3 H(double u,double v) {
						Vec2 P = f.At(u,v);
						Vec2 Ground = layout.Warp(P);
						return new Vec3(Ground.X,Ground.Y,layout.HeightAt(f,u,v,P,Ground,s)*Exaggerate);
					}
					// The three samples sit at fractions (0.25,0.2), (0.75,0.2) and (0.5,0.7) of
					// the cell. The normal of that triangle stands for the cell.
					Vec3 A = H(u0+du*0.25,v0+dv*0.2);
					Vec3 dU = H(u0+du*0.75,v0+dv*0.2)-A;
					Vec3 n = dU.Cross(H(u0+du*0.5,v0+dv*0.7)-A);
					return Tone(n.Normalized());
				}

				// A panel line, sampled in k segments.
				PointF[] LineAt(Func<double,Vec2> at) =>
					Enumerable.Range(0,k+1).Select(q => toScreen(layout.Warp(at((double)q/k)))).ToArray();
			}
		}

		// Fills the shapes and draws the crease lines, faint outside the face
		// and full inside it.
		public static void Fill(Graphics g,List<(PointF[] p,System.Drawing.Color c)> shapes,List<PointF[]> creaseLines,
			List<byte> where,List<byte> lineWhere,GraphicsPath face,bool creases) {
			// Saving and restoring the state undoes the SetClip calls whatever path returns.
			GraphicsState st = g.Save();
			try {
			// Without matching tags every shape is drawn on its own: faint
			// first, then again clipped to the face.
			if(!Grouped || where==null || where.Count!=shapes.Count) {
				for(int layer = 0;layer<2;layer++) {
					if(layer==1) {
						if(face==null) break;
						g.SetClip(face,CombineMode.Replace);
					}
					// Layer 0 draws everything faint (alpha 60) when a face exists, and in full
					// when there is none, in which case layer 1 is skipped. The pen alpha is two
					// thirds of this value: 40 or 170.
					int alpha = layer==0 && face!=null ? 60 : 255;
					using(var pen = new Pen(Color.FromArgb(alpha*2/3,40,50,70),1)) {
						foreach(var sh in shapes)
							using(var fill = new SolidBrush(Color.FromArgb(alpha,sh.c))) g.FillPolygon(fill,sh.p);
						if(creases) foreach(PointF[] c in creaseLines) g.DrawLines(pen,c);
					}
				}
				return;
			}
			// Shapes are gathered into one path per tone: faint outside the
			// face, full inside it, and clipped to it where they lie across.
			int pass = 0;
			// Pass 0 draws everything not Inside faintly, pass 1 draws Inside in full, and pass 2
			// draws Across in full clipped to the face. Without a face only pass 1 runs, and it
			// takes every shape.
			bool Takes(byte at) => face==null ? true : pass==0 ? at!=0 : pass==1 ? at==0 : at==(byte)1;
			while(pass<3) {
				if(face==null && pass!=1) { pass++; continue; }
				if(pass==2) g.SetClip(face,CombineMode.Replace);
				int alpha = pass==0 ? 60 : 255;
				var byTone = new Dictionary<int,GraphicsPath>();
				for(int n = 0;n<shapes.Count;n++) {
					if(!Takes(where[n])) continue;
					int key = shapes[n].c.ToArgb();
					GraphicsPath path;
					if(!byTone.TryGetValue(key,out path))
						byTone[key] = path = new GraphicsPath(FillMode.Winding);
					path.AddPolygon(shapes[n].p);
				}
				foreach(var kv in byTone) {
					using(var fill = new SolidBrush(Color.FromArgb(alpha,Color.FromArgb(kv.Key)))) g.FillPath(fill,kv.Value);
					kv.Value.Dispose();
				}
				if(creases) using(var pen = new Pen(Color.FromArgb(alpha*2/3,40,50,70),1))
				using(var path = new GraphicsPath()) {
					bool any = false;
					for(int n = 0;n<creaseLines.Count;n++) {
						// Lines without a tag are treated as Across.
						if(!Takes(lineWhere!=null && n<lineWhere.Count ? lineWhere[n] : (byte)1)) continue;
						path.StartFigure();
						path.AddLines(creaseLines[n]);
						any = true;
					}
					if(any) g.DrawPath(pen,path);
				}
				pass++;
			}
			} finally { g.Restore(st); }
		}

		public static RectangleF BoundsOf(PointF[] pts) {
			// The array must be non-empty, because Min and Max throw on an empty sequence.
			float l = pts.Min(q => q.X),r = pts.Max(q => q.X),t = pts.Min(q => q.Y),bm = pts.Max(q => q.Y);
			return RectangleF.FromLTRB(l,t,r,bm);
		}

		/// <summary>
		/// How many pieces the fill is split into, by warp, lattice type and
		/// facet count.
		/// </summary>
		public static int Pieces(GeoLayout layout,GeoSettings s,int facets) {
			// Neither warped nor strips gives 1. Draft non-strips give 2 up to 3000 facets.
			// Everything else gives 4 up to 8000 facets and 2 above that.
			if(!layout.Warped && s.Lattice!=GeoLatticeType.Strips) return 1;
			if(EdgeFlow.Draft && s.Lattice!=GeoLatticeType.Strips) return facets<=3000 ? 2 : 1;
			if(facets<=8000) return 4;
			return 2;
		}
	}
}
