/*
 * Lays a closed chain of sampled 3D edge spans out flat in one of three ways: projected onto a
 * least-spread plane, developed from step lengths and turning angles, or spaced round a circle
 * with the same perimeter. LayoutForSpike computes the plane and the arc lengths once in a Dom and
 * then picks the method. DevelopedLayout builds a polyline from the turns and then closes it. It
 * either stretches the chains between owned corners or spreads the end gap along the arc length.
 * Loop, Area and SelfCrosses work on the joined flat outline, PlaneFolds compares flat corners
 * with their 3D turns, and FourCorners picks joints by tangent angle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace AdvancedSurfaceTools{public static partial class AfsSolver{
/* A plane model can be wrong. When the outline folds back over itself the angles look fine but the part cannot be one sheet. */
static bool PlaneFolds(IList<AfsSpan> spans,Vec2[][] flat){int n=spans.Count;if(n<3||spans.Any(s=>s.Samples.Count<2))return false;
 // A clockwise flat loop has negative area, so flip negates its angles to make them comparable
 // with the 3D turns.
 Vec3 N=LoopNormal(spans);double flip=Area(Loop(flat))<0?-1:1;
 for(int k=0;k<n;k++){int j=(k+1)%n;AfsSample a=spans[k].Samples[spans[k].Samples.Count-1];AfsSample b=spans[j].Samples[0];
  // Joints whose summed up directions cancel are skipped. Only turns inside the middle band are
  // tested, so near-straight and near-reversing joints never count as folds.
  Vec3 U=UpAt(spans[k],a,N)+UpAt(spans[j],b,N);if(U.Dot(U)<1e-12)continue;double want=TurnAbout(a.Tangent,b.Tangent,U.Normalized());if(Math.Abs(want)<0.5235987755982988||Math.Abs(want)>2.6179938779914944)continue;
  Vec2[] p=flat[k],q=flat[j];Vec2 u=new Vec2(p[p.Length-1].X-p[p.Length-2].X,p[p.Length-1].Y-p[p.Length-2].Y),v=new Vec2(q[1].X-q[0].X,q[1].Y-q[0].Y);
  double lu=Math.Sqrt(u.X*u.X+u.Y*u.Y),lv=Math.Sqrt(v.X*v.X+v.Y*v.Y),g1=(spans[k].Samples[spans[k].Samples.Count-1].Point-spans[k].Samples[spans[k].Samples.Count-2].Point).Length,g2=(spans[j].Samples[1].Point-spans[j].Samples[0].Point).Length;
  // A flat end step shorter than a tenth of its 3D step counts as a fold, for example a 0.15 flat
  // step against a 2.0 step.
  if(g1<=0||g2<=0)continue;if(lu/g1<0.1||lv/g2<0.1)return true;
  // The mismatch is wrapped into 0..π. A flat turn of +100° against an expected −100° gives 200°,
  // which wraps to 160° and so counts as a fold.
  double fit=Math.Abs(flip*Math.Atan2(u.X*v.Y-u.Y*v.X,u.X*v.X+u.Y*v.Y)-want);if(fit>Math.PI)fit=2*Math.PI-fit;if(fit>75*Math.PI/180)return true;}return false;}

/* Along the outline the metal is still one curve. Lay that curve out with the signed turning angles, then close it, scaling each part's gap to its length. No big gap is opened at one place. */
static Vec2[][] DevelopedLayout(IList<AfsSpan> spans,Dom d){int n=spans.Count;if(n==0||spans.Any(s=>s.Samples.Count<2||s.Loop!=0))return null;
 Vec3 N=LoopNormal(spans);
 // turning at every sample step, and at every corner
 double[][] turn=new double[n][];double[]join=new double[n];double total=0;
 for(int s=0;s<n;s++){int m=spans[s].Samples.Count;turn[s]=new double[m-1];
  // Each step's turn uses the summed up directions at its two samples. total adds every step turn
  // and corner turn.
  for(int k=0;k+1<m;k++){AfsSample a=spans[s].Samples[k],b=spans[s].Samples[k+1];Vec3 U=UpAt(spans[s],a,N)+UpAt(spans[s],b,N);turn[s][k]=U.Dot(U)<1e-12?0:TurnAbout(a.Tangent,b.Tangent,U.Normalized());total+=turn[s][k];}
  AfsSample p=spans[s].Samples[m-1],q=spans[(s+1)%n].Samples[0];Vec3 W=UpAt(spans[s],p,N)+UpAt(spans[(s+1)%n],q,N);join[s]=W.Dot(W)<1e-12?0:TurnAbout(p.Tangent,q.Tangent,W.Normalized());total+=join[s];}
 // A simple loop turns about 2π in total, so totals outside 0.8π–5π are refused.
 if(total<0.8*Math.PI||total>5*Math.PI)return null;
 // develop each span with its true length
 double a0=2*Math.PI/total;
 var oc=spans.Select(s=>new Vec2[s.Samples.Count]).ToArray();
 double ang=0,x=0,y=0;for(int s=0;s<n;s++){int m=spans[s].Samples.Count;
  oc[s][0]=new Vec2(x,y);
  // Each step is walked at the heading halfway through its own turn, which follows an arc more
  // closely than the starting heading would.
  for(int k=0;k+1<m;k++){double l=(spans[s].Samples[k+1].Point-spans[s].Samples[k].Point).Length;double t=ang+a0*turn[s][k]/2;
   x+=l*Math.Cos(t);y+=l*Math.Sin(t);ang+=a0*turn[s][k];oc[s][k+1]=new Vec2(x,y);}
  // After the last span, (x,y) is the gap that is left open.
  ang+=a0*join[s];}
 // A span owns a corner when the joint after it turns; its run starts and ends where its
 // developed samples do.
 bool OwnsCorner(int s)=>join[s]!=0;Vec2 SpanStart(int s)=>oc[s][0];Vec2 SpanEnd(int s)=>oc[s][oc[s].Length-1];
 var own=Enumerable.Range(0,n).Where(OwnsCorner).ToList();int nc=own.Count;
 if(nc>=3){
  var chain=new List<int>[nc];var far=new Vec2[nc];
  // Chain c runs from just after the previous owned span through own[c], so every span lies in
  // exactly one chain.
  for(int c=0;c<nc;c++){chain[c]=new List<int>();int s=(own[(c+nc-1)%nc]+1)%n;while(true){chain[c].Add(s);if(s==own[c])break;s=(s+1)%n;}}
  for(int c=0;c<nc;c++){double dx2=0,dy2=0;foreach(int s in chain[c]){dx2+=SpanEnd(s).X-SpanStart(s).X;dy2+=SpanEnd(s).Y-SpanStart(s).Y;}far[c]=new Vec2(dx2,dy2);}
  // stretch each chain a little so the loop closes
  double a=0,b=0,cc=0,px=0,py=0;
  foreach(var fa in far){a+=fa.X*fa.X;b+=fa.X*fa.Y;cc+=fa.Y*fa.Y;px-=fa.X;py-=fa.Y;}
  // The system M·s = −Σfar is solved by Cramer's rule, where M sums far·farᵀ. Stretches ex_c =
  // far_c·s then make Σfar_c(1+ex_c) zero with the smallest squared stretches. All-parallel chains
  // make det vanish, and those loops are refused.
  double det=a*cc-b*b;if(Math.Abs(det)<1e-24)return null;double sx=(px*cc-py*b)/det,sy=(a*py-b*px)/det;
  var exx=new double[n];
  // Factors 1+ex outside 0.4–2.5 are refused.
  for(int c=0;c<nc;c++){double ex=far[c].X*sx+far[c].Y*sy;if(ex<-0.6||ex>1.5)return null;foreach(int s in chain[c])exx[s]=1+ex;}
  var set=spans.Select(s=>new Vec2[s.Samples.Count]).ToArray();
  int s0=chain[0][0];double qx=0,qy=0;
  // The loop is rebuilt from the origin at chain[0][0], with every step of a span scaled by its
  // chain's factor.
  for(int s=0;s<n;s++){int s2=(s0+s)%n;set[s2][0]=new Vec2(qx,qy);
   for(int k=0;k+1<oc[s2].Length;k++){qx+=(oc[s2][k+1].X-oc[s2][k].X)*exx[s2];qy+=(oc[s2][k+1].Y-oc[s2][k].Y)*exx[s2];set[s2][k+1]=new Vec2(qx,qy);}}
  oc=set;
 }
 else{
  // the loop does not quite close: spread the gap along its length
  double scale=d.LoopLength>0?d.LoopLength:1;double sum=0;
  // f is the fraction of the loop length reached at a sample. Shifting by −f·(x,y) keeps the start
  // fixed and pulls the end onto it. With a gap of (2,0), a sample at the halfway point moves by
  // (−1,0).
  for(int s=0;s<n;s++){for(int k=0;k<oc[s].Length;k++){double f=(sum+d.Arc[s][k])/scale;oc[s][k]=new Vec2(oc[s][k].X-f*x,oc[s][k].Y-f*y);}sum+=d.Length[s];}
  // Gaps longer than 0.35 of the loop length are refused.
  if(Math.Sqrt(x*x+y*y)>0.35*scale)return null;}
 return SelfCrosses(Loop(oc))?null:oc;}

/* Flat outline of the spans for the spike: projected on the best-fit plane, developed, or laid round a circle. */
internal static Vec2[][] LayoutForSpike(IList<AfsSpan> spans,string kind){
 var pts=spans.SelectMany(s=>s.Samples.Select(x=>x.Point)).ToList();
 Vec3 o=new Vec3(pts.Average(p=>p.X),pts.Average(p=>p.Y),pts.Average(p=>p.Z));Vec3 e1,e2;PlaneAxes(pts,o,out e1,out e2);
 Dom d=new Dom{Centre=o,E1=e1,E2=e2};
 // total length and cumulative distance along each span, for the developed layout
 d.Arc=spans.Select(s=>{var a=new double[s.Samples.Count];for(int i=1;i<a.Length;i++)a[i]=a[i-1]+(s.Samples[i].Point-s.Samples[i-1].Point).Length;return a;}).ToArray();
 d.Length=d.Arc.Select(a=>a.Length==0?0.0:a[a.Length-1]).ToArray();d.LoopLength=d.Length.Sum();
 // Plane coordinates are the offsets from the centroid along e1 and e2.
 if(kind=="plane")return spans.Select(s=>s.Samples.Select(x=>new Vec2((x.Point-o).Dot(e1),(x.Point-o).Dot(e2))).ToArray()).ToArray();
 if(kind=="developed")return DevelopedLayout(spans,d);
 double total=0;var len=new List<double>();Vec3? pr=null;foreach(AfsSpan s in spans)foreach(AfsSample x in s.Samples){if(pr!=null)total+=(x.Point-pr.Value).Length;len.Add(total);pr=x.Point;}
 // Adding the closing segment keeps the last sample off the first. The radius total/2π makes the
 // circumference equal the loop length.
 total+=(pts[0]-pts[pts.Count-1]).Length;double r=total/(2*Math.PI);int i2=0;
 // i2 walks len in the same order the samples were measured.
 return spans.Select(s=>s.Samples.Select(_=>{double a=2*Math.PI*len[i2++]/total;return new Vec2(r*Math.Cos(a),r*Math.Sin(a));}).ToArray()).ToArray();
}
/* The joints where the tangent turns by more than cornerDeg; null unless there are exactly four. */
internal static int[] FourCorners(IList<AfsSpan> spans,double cornerDeg){var r=new List<int>();
 for(int k=0;k<spans.Count;k++){AfsSpan a=spans[k],b=spans[(k+1)%spans.Count];if(a.Samples.Count==0||b.Samples.Count==0)return null;
  // The dot product is clamped to [−1,1] so that rounding cannot make Acos return NaN.
  double jn=-1,jf=1;AfsSample p=a.Samples[a.Samples.Count-1];if(Math.Acos(Math.Max(jn,Math.Min(jf,p.Tangent.Dot(b.Samples[0].Tangent))))*180/Math.PI>cornerDeg)r.Add(k);}
 if(r.Count!=4)return null;return r.ToArray();}

/* All points of the spans in order, without repeats and without the closing point. */
static List<Vec2> Loop(Vec2[][] spans){var r=new List<Vec2>();
 // Points within 1e-12 of the previous one are dropped, so shared span ends appear once.
 foreach(Vec2[] s in spans)foreach(Vec2 v in s){if(r.Count!=0&&!((r[r.Count-1]-v).Length>1e-12))continue;r.Add(v);}
 if(r.Count>1&&(r[0]-r[r.Count-1]).Length<1e-12)r.RemoveAt(r.Count-1);return r;}
/// <summary>
/// Shoelace sum, positive for counter-clockwise loops.
/// </summary>
static double Area(List<Vec2> l){double a=0;for(int k=0;k<l.Count;k++){Vec2 p=l[k],q=l[(k+1)%l.Count];a+=p.X*q.Y-q.X*p.Y;}return a/2;}
static bool SelfCrosses(List<Vec2> l){int n=l.Count;
 // Edges that share a vertex, including the last and first edges, are skipped.
 for(int i=0;i<n;i++)for(int j=i+2;j<n;j++){if(i==0&&j==n-1)continue;if(Cross(l[i],l[(i+1)%n],l[j],l[(j+1)%n]))return true;}return false;}
static bool Cross(Vec2 a,Vec2 b,Vec2 c,Vec2 d){double Side(Vec2 p,Vec2 q,Vec2 r)=>(q.X-p.X)*(r.Y-p.Y)-(q.Y-p.Y)*(r.X-p.X);
 // Strict sign tests mean touching or collinear edges do not count as crossings.
 double ac=Side(a,b,c),ad=Side(a,b,d),ca=Side(c,d,a),cb=Side(c,d,b);return ac*ad<0&&ca*cb<0;}
/* Best-fit plane through the points: the normal is the axis of least spread. */
static void PlaneAxes(List<Vec3> pts,Vec3 c,out Vec3 e1,out Vec3 e2){double xx=0,xy=0,xz=0,yy=0,yz=0,zz=0;
 Vec3 M(Vec3 v)=>new Vec3(xx*v.X+xy*v.Y+xz*v.Z,xy*v.X+yy*v.Y+yz*v.Z,xz*v.X+yz*v.Y+zz*v.Z);
 foreach(Vec3 p in pts){Vec3 g=p-c;xx+=g.X*g.X;xy+=g.X*g.Y;xz+=g.X*g.Z;yy+=g.Y*g.Y;yz+=g.Y*g.Z;zz+=g.Z*g.Z;}
 double trace=xx+yy+zz;Vec3 normal=new Vec3(0.3,0.5,0.81).Normalized();
 // Iterating with trace·I − M converges to the eigenvector of the scatter matrix with the smallest
 // eigenvalue.
 for(int i=0;i<200;i++)normal=(normal*trace-M(normal)).Normalized();
 Vec3 seed=Math.Abs(normal.X)<0.9?Vec3.UnitX:Vec3.UnitY;e1=seed.Cross(normal).Normalized();
 // Power iteration on M, projected off the normal, turns e1 toward the in-plane direction of
 // largest spread.
 for(int i=0;i<100;i++){Vec3 k=M(e1);e1=(k-normal*k.Dot(normal)).Normalized();}
 e2=normal.Cross(e1).Normalized();}
}}
