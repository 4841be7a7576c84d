/*
 * Evaluates and edits clamped cubic B-spline curves and surfaces, and rewrites binary streams with
 * new control-point values. SkinMath covers offset points, Newton projection onto a line, curve
 * evaluation, splitting, knot insertion, refinement, interpolation at Greville sites, and swapping
 * u and v in a packed surface array. FacetShape merges coincident control points of a set of nets
 * into shared ids and converts between the nets and one flat coordinate array, so two nets can be
 * compared and rewritten. StreamTemplate locates those numbers and per-face labels as big-endian
 * bytes in a stream. Values pass through Distinct before Find, and With then writes replacements
 * into a copy.
 */
using System; using System.Collections.Generic; using System.Linq;using System.Security.Cryptography;using System.Text; using System.IO;
namespace AdvancedSurfaceTools
{
  public static class SkinMath
  {
    public static Vec3 Offset(NurbsSurface s,double u,double v,double d)
    {
      if (d!=0) return s.Point(u,v)+s.Normal(u,v)*d;
      return s.Point(u,v);
    }
     /// <summary>
     /// Newton's method on (u,v) until t−p has no component along ex or ey. The Jacobian uses only
     /// the base surface's su and sv, also when d is nonzero. u and v are starting guesses and are
     /// overwritten only on success.
     /// </summary>
     public static bool OnLine(NurbsSurface s,double d,Vec3 p,Vec3 ex,Vec3 ey,ref double u,ref double v,out Vec3 hit)
    {
      hit=new Vec3();
      double a=u,b=v; int stuck=0;
      for(int it=0;it<60;it++)
      {
        Vec3 su=new Vec3(),sv=new Vec3();
        Vec3 t;
        if (d==0)t=s.Point(a,b);
        else{s.Derivatives(a,b,out su,out sv);t=s.Point(a,b)+(su.Cross(sv).Normalized())*d;}
        double m1=(t-p).Dot(ex),m2=(t-p).Dot(ey);
        if (m1*m1+m2*m2<1e-26){hit=t;u=a;v=b;return true;}
        // With d zero the derivatives are fetched after the convergence test, so a converged step
        // skips them; with d nonzero they were already needed for the normal.
        if (d==0)s.Derivatives(a,b,out su,out sv);
        double J11=su.Dot(ex),J12=sv.Dot(ex),J21=su.Dot(ey),J22=sv.Dot(ey);
        double det=J11*J22-J12*J21;
        if (Math.Abs(det)<1e-30)return false;
        // Solves J·Δ=(m1,m2) by Cramer's rule and steps against Δ.
        double na=a-(m1*J22-m2*J12)/det;
        double nb=b-(-m1*J21+m2*J11)/det;
        // A step leaving the parameter box is clamped onto its edge; stuck counts such steps over
        // the whole run, not in a row, so the fourth one ends the search.
        if (na<s.UMin||na>s.UMax||nb<s.VMin||nb>s.VMax)
        {
          if(++stuck>3)return false;
          na=Math.Max(s.UMin,Math.Min(s.UMax,na));
          nb=Math.Max(s.VMin,Math.Min(s.VMax,nb));
        }
        a=na;b=nb;
      }
      // After 60 steps the residual is rechecked with Offset, which uses s.Normal, against the
      // looser bound 1e-22.
      Vec3 q=Offset(s,a,b,d);
      double r=(q-p).Dot(ex),w=(q-p).Dot(ey);
      if(r*r+w*w>1e-22)return false;
      hit=q;u=a;v=b;
      return true;
    }
    public static Vec3 CurvePoint(Vec3[] cp,double t)
    {
      // Short arrays lower the degree: two points give p=1, three give p=2. The linear scan leaves
      // t=1 in the last span n-1.
      int n=cp.Length,p=Math.Min(3,n-1);
      if(n==1)return cp[0];
      double[] k=BsplineFit.Knots(n,p);
      t=Math.Max(0,Math.Min(1,t));
      int span=p;
      while(span<n-1&&t>=k[span+1])span++;
      double x=0,y=0,z=0;
      for(int i=span-p;i<=span;i++)
      {
        double b=BsplineFit.N(i,p,t,k,n);
        x+=b*cp[i].X;y+=b*cp[i].Y;z+=b*cp[i].Z;
      }
      return new Vec3(x,y,z);
    }
    // a curve stated with an arbitrary open knot vector (for clamped open ones; Knots() is the uniform case)
    public static Vec3 CurvePoint(Vec3[] cp,double[] knots,double t)
    {
      // The degree follows from the counts: 8 knots and 4 points give p=8-4-1=3.
      int n=cp.Length,p=knots.Length-n-1;
      t=Math.Max(0,Math.Min(1,t));
      int span=p;
      while(span<n-1&&t>=knots[span+1])span++;
      double x=0,y=0,z=0;
      for(int i=span-p;i<=span;i++)
      {
        double b=BsplineFit.N(i,p,t,knots,n);
        x+=b*cp[i].X;y+=b*cp[i].Y;z+=b*cp[i].Z;
      }
      return new Vec3(x,y,z);
    }
    // cut a clamped cubic curve in two at t
    public static void SplitCurve(Vec3[] cp,double t,out Vec3[] left,out double[] leftKnots,
      out Vec3[] right,out double[] rightKnots)
    {
      // Uses uniform knots from BsplineFit.Knots, and t must lie strictly inside (0,1), since the
      // halves' knots are divided by t and 1−t. Example: four Bezier points split at 0.5 get 0.5
      // inserted three times, giving seven points and knots 0,0,0,0,.5,.5,.5,1,1,1,1; left takes
      // points 0–3, right points 3–6, and both get knots 0,0,0,0,1,1,1,1.
      var pts=new List<Vec3>(cp);
      var k=new List<double>(BsplineFit.Knots(cp.Length,3));
      int mult=0;
      foreach(double x in k)if(Math.Abs(x-t)<1e-12)mult++;
      for(int c=mult;c<3;c++)   // raise t up to multiplicity 3 with knot insertion
      {
        int sp=3;
        // sp is the last i with k[i]<=t<k[i+1], so an existing copy of t puts the span after it.
        for(int i=0;i+1<k.Count;i++)if(k[i]<=t&&t<k[i+1])sp=i;
        var np=new List<Vec3>(pts.Count+1);
        for(int i=0;i<=pts.Count;i++)
        {
          // Boehm insertion: points up to sp-3 are kept, points after sp shift up by one, and the
          // three between blend neighbours with ratio f.
          if(i<=sp-3)np.Add(pts[i]);
          else if(i>sp)np.Add(pts[i-1]);
          else {double f=(t-k[i])/(k[i+3]-k[i]);np.Add(pts[i-1]*(1-f)+pts[i]*f);}
        }
        pts=np;k.Insert(sp+1,t);
      }
      // p is the first copy of t; at multiplicity 3 the point p-1 lies on the curve at t, and both
      // halves share it.
      int p=0;
      while(Math.Abs(k[p]-t)>1e-12)p++;
      left=new Vec3[p];pts.CopyTo(0,left,0,p);
      right=new Vec3[pts.Count-p+1];pts.CopyTo(p-1,right,0,right.Length);
      leftKnots=new double[p+3+1];
      // Scaled by 1/t; the three copies of t and the extra end slot are then set exactly to 1.
      for(int i=0;i<p+3;i++)leftKnots[i]=k[i]/t;
      leftKnots[p+3]=1;for(int i=p;i<p+3;i++)leftKnots[i]=1;
      rightKnots=new double[right.Length+3+1];
      rightKnots[0]=0;
      // After one leading 0, the three copies of t map to 0 and the end knots to 1; Math.Max keeps
      // rounding from going below 0.
      for(int i=p;i<k.Count;i++)rightKnots[1+i-p]=Math.Max(0,(k[i]-t)/(1-t));
    }
    /// <summary>
    /// Greville sites of a cubic, one per control point: for 0,0,0,0,1,1,1,1 they are 0, 1/3, 2/3,
    /// 1.
    /// </summary>
    public static double[] Sites(double[] knots)
    {
      int n=knots.Length-4;double[] s=new double[n];
      for(int i=0;i<n;i++)s[i]=(knots[i+1]+knots[i+2]+knots[i+3])/3.0;
      return s;
    }
    // Find the knot span the basis functions in[span-3..span] for t
    static int Span(double[] k,int n,double t)
    {
      // n is the coefficient count; outside k[3]..k[n] the first or last span is returned, inside
      // the binary search keeps k[lo]<=t<k[hi].
      if(t>=k[n])return n-1;
      if(t<=k[3])return 3;
      int lo=3,hi=n;
      while(hi-lo>1){int m=(lo+hi)/2;if(t<k[m])hi=m;else lo=m;}
      return lo;
    }
    // The Cox - de Boor recursion in[span-3..span]
    static void Basis(double[] k,int span,double t,double[] w)
    {
      // d1–d3 are distances left of t, d4–d6 right of t; each stage raises the degree by one in
      // place. Needs k[span]<k[span+1], and the four results sum to 1.
      double d1=t-k[span],d2=t-k[span-1],d3=t-k[span-2];
      double d4=k[span+1]-t,d5=k[span+2]-t,d6=k[span+3]-t;
      w[0]=1.0;
      double inv=w[0]/(d4+d1);w[0]=d4*inv;w[1]=d1*inv;
      inv=w[0]/(d4+d2);double hold=d2*inv;w[0]=d4*inv;
      inv=w[1]/(d5+d1);w[1]=hold+d5*inv;w[2]=d1*inv;
      inv=w[0]/(d4+d3);hold=d3*inv;w[0]=d4*inv;
      inv=w[1]/(d5+d2);w[1]=hold+d5*inv;hold=d2*inv;
      inv=w[2]/(d6+d1);w[2]=hold+d6*inv;w[3]=d1*inv;
    }
    // The value of a clamped cubic spline with coefficients till t
    public static double SplineValue(double[] coef,double[] knots,double t)
    {
      t=Math.Max(0,Math.Min(1,t));
      int k=Span(knots,coef.Length,t);
      double[] w=new double[4];
      Basis(knots,k,t,w);
      return w[0]*coef[k-3]+w[1]*coef[k-2]+w[2]*coef[k-1]+w[3]*coef[k];
    }
    // The 3d value of a clamped cubic curve with control points till t
    public static Vec3 CubicPoint(Vec3[] cp,double[] knots,double t)
    {
      t=Math.Max(0,Math.Min(1,t));
      int k=Span(knots,cp.Length,t);
      double[] w=new double[4];
      Basis(knots,k,t,w);
      return cp[k-3]*w[0]+cp[k-2]*w[1]+cp[k-1]*w[2]+cp[k]*w[3];
    }
    // The clamped cubic splines with the same knots that take a number of values
    // at the curve's own sites
    public static double[][] SplinesThrough(double[] knots,params double[][] values)
    {
      // Row i holds the basis functions at site i, column c stored at q=c−i+3, so the diagonal is
      // slot 3. A nonzero value outside the band makes the method return null.
      int n=knots.Length-4;
      if(n<4)return null;
      double[] s=Sites(knots);
      var a=new double[n,7];  // the basis values on the sites, in a band
      var w=new double[4];
      for(int i=0;i<n;i++)
      {
        int k=Span(knots,n,s[i]);
        Basis(knots,k,s[i],w);
        for(int j=0;j<4;j++)
        {
          int q=k-3+j-i+3;
          if(q<0||q>6){if(Math.Abs(w[j])>1e-14)return null;continue;}
          a[i,q]=w[j];
        }
      }
      // Each right-hand side must have n values; clones are solved in place, leaving callers'
      // arrays unchanged.
      var c=new double[values.Length][];
      for(int m=0;m<values.Length;m++)
      {
        if(values[m].Length!=n)return null;
        c[m]=(double[])values[m].Clone();
      }
      // elimination without pivoting on a totally positive band
      for(int i=0;i<n;i++)
      {
        double d=a[i,3];
        if(Math.Abs(d)<1e-12)return null;
        // Each pivot clears at most the next three rows below it, and the same multipliers are
        // applied to every right-hand side, so several splines share one elimination.
        for(int r=i+1;r<=Math.Min(n-1,i+3);r++)
        {
          double m=a[r,i-r+3]/d;
          if(m==0)continue;
          for(int x=i;x<=Math.Min(n-1,i+3);x++)a[r,x-r+3]-=m*a[i,x-i+3];
          foreach(var e in c)e[r]-=m*e[i];
        }
      }
      // Back substitution over columns i+1..i+3, then division by the diagonal.
      for(int i=n-1;i>=0;i--)
        foreach(var e in c)
        {
          double v=e[i];
          for(int x=i+1;x<=Math.Min(n-1,i+3);x++)v-=a[i,x-i+3]*e[x];
          e[i]=v/a[i,3];
        }
      return c;
    }
    /// <summary>
    /// The same Boehm step as in SplitCurve, done in place: pts gains one point and t goes into k
    /// right after span.
    /// </summary>
    static void InsertKnot(List<Vec3> pts,List<double> k,double t)
    {
      int span=3;
      for(int i=0;i+1<k.Count;i++)if(k[i]<=t&&t<k[i+1])span=i;
      var np=new List<Vec3>(pts.Count+1);
      for(int i=0;i<=pts.Count;i++)
      {
        if(i<=span-3){np.Add(pts[i]);continue;}
        if(i>span){np.Add(pts[i-1]);continue;}
        double f=(t-k[i])/(k[i+3]-k[i]);
        np.Add(pts[i-1]*(1-f)+pts[i]*f);
      }
      pts.Clear();pts.AddRange(np);k.Insert(span+1,t);
    }
    // Every interior knot span halved once: the same curve with more points
    public static void Refine(Vec3[] cp,double[] knots,out Vec3[] finer,out double[] finerKnots)
    {
      var pts=new List<Vec3>(cp);var k=new List<double>(knots);
      var mids=new List<double>();
      // Midpoints come from the original knots, only for spans of nonzero length; a single Bezier
      // segment gets 0.5 and grows from 4 to 5 points.
      for(int i=3;i<cp.Length;i++)
        if(knots[i+1]>knots[i])mids.Add((knots[i]+knots[i+1])/2);
      foreach(double m in mids)InsertKnot(pts,k,m);
      finer=pts.ToArray();finerKnots=k.ToArray();
    }
    // a straight line between two points, stretched as an open clamped B-spline
    public static void LineCurve(Vec3 a,Vec3 b,int n,out Vec3[] cp,out double[] knots)
    {
      n=Math.Max(4,n);
      knots=new double[n+4];
      // Four 0s, four 1s, interior knots (i−3)/(n−3); n=5 gives 0,0,0,0,.5,1,1,1,1.
      for(int i=0;i<n+4;i++)knots[i]=i<4?0.0:(i>=n?1.0:(i-3)/(double)(n-3));
      double[] s=Sites(knots);
      cp=new Vec3[n];
      // Control points at the Greville sites make the curve point at t equal a+(b−a)·t; the ends
      // are then set exactly.
      for(int i=0;i<n;i++)cp[i]=a+(b-a)*s[i];
      cp[0]=a;cp[n-1]=b;
    }
    // a stated polyline written as a cubic clamped spline
    public static void AsCubic(Vec3[] pts,int linePoints,out Vec3[] cp,out double[] knots)
    {
      if(pts.Length<=2){LineCurve(pts[0],pts[pts.Length-1],linePoints,out cp,out knots);return;}
      if(pts.Length==3)   // a quadratic Bezier, then
      {
        // Raises the quadratic to cubic: the inner points lie two thirds of the way from each end
        // toward pts[1].
        cp=new[]{pts[0],pts[0]*(1.0/3)+pts[1]*(2.0/3),pts[1]*(2.0/3)+pts[2]*(1.0/3),pts[2]};
        knots=new[]{0,0,0,0,1,1,1,1.0};return;
      }
      cp=(Vec3[])pts.Clone();knots=BsplineFit.Knots(pts.Length,3);
    }
    // the same packed numbers with u and v swapped
    public static double[] SwappedPacked(double[] raw)
    {
      // Layout read here: four header doubles, a run of uk+du numbers, a run of vk+dv numbers,
      // then uk·vk entries of dim numbers with u fastest. Header fields swap pairwise (0↔1, 2↔3,
      // 4↔5); 6 and 7 stay.
      int[] h=NurbsSurface.Header(raw);
      int du=h[0],dv=h[1],uk=h[2],vk=h[3],dim=h[6];
      int su=uk+du,sv=vk+dv;
      var o=new double[raw.Length];
      var hd=new[]{dv,du,vk,uk,h[5],h[4],dim,h[7]};
      for(int i=0;i<4;i++)
      {
        var b=new byte[8];
        // Each header double carries two 32-bit ints in its bytes, in BitConverter's native byte
        // order.
        BitConverter.GetBytes(hd[2*i]).CopyTo(b,0);BitConverter.GetBytes(hd[2*i+1]).CopyTo(b,4);
        o[i]=BitConverter.ToDouble(b,0);
      }
      Array.Copy(raw,4+su,o,4,sv);
      Array.Copy(raw,4,o,4+sv,su);
      int j=4+su+sv;
      // Entry (u,v) moves from u+uk·v to v+vk·u, a transpose that makes v the fast index.
      for(int u=0;u<uk;u++)for(int v=0;v<vk;v++)
        Array.Copy(raw,j+dim*(u+uk*v),o,j+dim*(v+vk*u),dim);
      return o;
    }
  }
  // The shape of a set of control nets: every point listed once,
  // by id. Two sets of nets share a shape when their points are shared the same way.
  public sealed class FacetShape
  {
    /// <summary>
    /// Ids has one id per control point, net by net, i then j; Dims holds each net's two sizes in
    /// pairs.
    /// </summary>
    public int[] Ids; public int Points; public int[] Dims;
    public ulong Hash1,Hash2;
    public static FacetShape Of(IList<double[,,]> nets)
    {
      var keys=new Dictionary<(long,long,long),List<int>>();
      var pts=new List<double>();
      var ids=new List<int>(nets.Sum(n=>n.GetLength(0)*n.GetLength(1)));
      var dims=new int[2*nets.Count];
      for(int s=0;s<nets.Count;s++)
      {
        var cp=nets[s];
        int du=cp.GetLength(0),dv=cp.GetLength(1);
        dims[2*s]=du;dims[2*s+1]=dv;
        for(int i=0;i<du;i++)for(int j=0;j<dv;j++)
        {
          double px=cp[i,j,0],py=cp[i,j,1],pz=cp[i,j,2];
          const double t=1e-7;   // the cell size of the lookup grid
          // A match needs every coordinate within 2e-9, far below the cell size, so the 27
          // surrounding cells hold any match, even across a cell border.
          var k=((long)Math.Floor(px/t),(long)Math.Floor(py/t),(long)Math.Floor(pz/t));
          int depth=-1;
          for(long a=k.Item1-1;a<=k.Item1+1&&depth<0;a++)
          for(long b=k.Item2-1;b<=k.Item2+1&&depth<0;b++)
          for(long c=k.Item3-1;c<=k.Item3+1&&depth<0;c++)
          {
            if(!keys.TryGetValue((a,b,c),out var l))continue;
            foreach(int q in l)
              if(Math.Abs(pts[3*q]-px)<2e-9&&Math.Abs(pts[3*q+1]-py)<2e-9&&Math.Abs(pts[3*q+2]-pz)<2e-9)
                {depth=q;break;}
          }
          if(depth<0)
          {
            depth=pts.Count/3;
            pts.Add(px);pts.Add(py);pts.Add(pz);
            if(!keys.TryGetValue(k,out var l))keys[k]=l=new List<int>();
            l.Add(depth);
          }
          ids.Add(depth);
        }
      }
      var f=new FacetShape{Ids=ids.ToArray(),Points=pts.Count/3,Dims=dims};
      ulong h1=14695981039346656037UL,h2=11400714819323198485UL;   // two independent hashes
      // The first mix uses the FNV-1a constants on whole 32-bit values; the second multiplies then
      // xor-shifts. Both cover net count, sizes and every id.
      void x(ulong v){h1=unchecked((h1^v)*1099511628211UL);h2=unchecked((h2+v)*18397679294719823053UL);h2^=h2>>29;}
      x((uint)nets.Count);foreach(int v in dims)x((uint)v);
      foreach(int v in f.Ids)x((uint)v);
      f.Hash1=h1;f.Hash2=h2;
      return f;
    }
    // True when the net has no area, or when some cell's normal points against the sum of
    // all cell normals. The threshold is relative to the net, not to the model nor
    // to absolute millimetres.
    public static bool Folded(double[,,] cp)
    {
      int du=cp.GetLength(0),dv=cp.GetLength(1);
      var est=new double[(du-1)*(dv-1)*3];   // unnormalized cell normals, u then v
      double sx=0,sy=0,sz=0,span2=0;
      int k=0;
      for(int a=0;a+1<du;a++)for(int b=0;b+1<dv;b++)
      {
        // The cross product of a cell's two diagonals; for a unit square in the xy plane it is
        // (0,0,2).
        double dux=cp[a+1,b+1,0]-cp[a,b,0],duy=cp[a+1,b+1,1]-cp[a,b,1],duz=cp[a+1,b+1,2]-cp[a,b,2];
        double dvx=cp[a,b+1,0]-cp[a+1,b,0],dvy=cp[a,b+1,1]-cp[a+1,b,1],dvz=cp[a,b+1,2]-cp[a+1,b,2];
        double nx=duy*dvz-duz*dvy,ny=duz*dvx-dux*dvz,nz=dux*dvy-duy*dvx;
        est[k++]=nx;est[k++]=ny;est[k++]=nz;
        sx+=nx;sy+=ny;sz+=nz;
        span2=Math.Max(span2,nx*nx+ny*ny+nz*nz);
      }
      // A net with a single row or column has no cells and counts as folded.
      if(span2==0)return true;
      // Example: three cells (0,0,2) and one (0,0,−2) sum to (0,0,4), eps=2·1e-6·4=8e-6, and the
      // reversed cell's dot is −8, so the net is folded.
      double eps=Math.Sqrt(span2)*1e-6*Math.Sqrt(sx*sx+sy*sy+sz*sz);
      for(k=0;k<est.Length;k+=3)
        if(est[k]*sx+est[k+1]*sy+est[k+2]*sz<-eps)return true;
      return false;
    }
    public bool Same(FacetShape o)
    {
      // Hashes and counts reject most mismatches cheaply; equal hashes still fall through to a
      // full comparison.
      return o!=null&&o.Points==Points&&o.Hash1==Hash1&&o.Hash2==Hash2
        &&o.Dims.SequenceEqual(Dims)&&o.Ids.SequenceEqual(Ids);
    }
    /// <summary>
    /// nets must match the sizes and order given to Of; each shared point is read from its first
    /// occurrence, so Nets(Numbers(nets)) snaps later copies to it.
    /// </summary>
    public double[] Numbers(IList<double[,,]> nets)
    {
      var n=new double[3*Points];
      var done=new bool[Points];
      int idx=0;
      foreach(var cp in nets)
        for(int i=0;i<cp.GetLength(0);i++)for(int j=0;j<cp.GetLength(1);j++)
        {
          int d=Ids[idx++];if(done[d])continue;done[d]=true;
          n[3*d]=cp[i,j,0];n[3*d+1]=cp[i,j,1];n[3*d+2]=cp[i,j,2];
        }
      return n;
    }
    public List<double[,,]> Nets(double[] numbers)
    {
      var r=new List<double[,,]>(Dims.Length/2);
      int idx=0;
      for(int s=0;s<Dims.Length/2;s++)
      {
        var cp=new double[Dims[2*s],Dims[2*s+1],3];
        for(int i=0;i<cp.GetLength(0);i++)for(int j=0;j<cp.GetLength(1);j++)
        {
          int d=Ids[idx++];
          cp[i,j,0]=numbers[3*d];cp[i,j,1]=numbers[3*d+1];cp[i,j,2]=numbers[3*d+2];
        }
        r.Add(cp);
      }
      return r;
    }
  }
  /// <summary>
  /// Holds the stream plus, per number, every offset of its eight big-endian bytes, and optionally
  /// one label offset per face.
  /// </summary>
  public sealed class StreamTemplate
  {
    byte[] _bytes;int[][] _places;
    int[] _labels;   // where the faces' 32-bit labels stand, or nothing
    public string LabelWhy;
    public int Numbers=>_places.Length;
    public int Faces=>_labels?.Length??0;
    public int Bytes=>_bytes.Length;
    public int Places{get;private set;}
    public static int LabelA(int k)
    {
      // Top byte 0x5B, low 24 bits (k+1)·2654435761 mod 2^24; the factor is odd, so labels of
      // faces below 2^20 are pairwise different.
      return (int)(0x5B000000U|(unchecked((uint)(k+1))*2654435761u)&0xFFFFFF);
    }
    // every face's label where it stands, or the reason there is none recognized
    public bool FindLabels(int faces)
    {
      LabelWhy=null;
      if(faces<=0||faces>=1<<20){LabelWhy="too many faces";return false;}
      var at=new int[faces];for(int i=0;i<faces;i++)at[i]=-1;
      var want=new Dictionary<uint,int>(faces);
      for(int k=0;k<faces;k++)want[unchecked((uint)LabelA(k))]=k;
      uint v=0;
      for(int i=0;i<_bytes.Length;i++)
      {
        // A rolling 32-bit window, most significant byte first; from i=3 on it holds bytes i−3..i.
        v=v<<8|_bytes[i];
        if(i<3||(v&0xFF000000U)!=0x5B000000U)continue;
        if(!want.TryGetValue(v,out int k))continue;
        if(at[k]>=0){LabelWhy=$"the label of face {k} stands twice (at {at[k]} and {i-3})";return false;}
        at[k]=i-3;
      }
      // _labels changes only when every face is found exactly once.
      if(at.Any(x=>x<0)){LabelWhy=$"{at.Count(x=>x<0)} of {faces} labels not found";return false;}
      _labels=at;
      return true;
    }
    // The values made pairwise different, each moved by its own small amount.
    // Null when two of them still come out the same.
    public static double[] Distinct(double[] numbers)
    {
      var o=new double[numbers.Length];
      var seen=new HashSet<long>();
      // The total shift stays below 9e-8: 1000 values give step 1e-12, 1e6 values give 9e-14. Near
      // 1e5 doubles are about 1.5e-11 apart, so such a shift may leave a value unchanged and equal
      // inputs then give null.
      double step=Math.Min(1e-12,9e-8/Math.Max(1,numbers.Length));
      for(int i=0;i<numbers.Length;i++)
        {o[i]=numbers[i]+(i+1)*step;if(!seen.Add(BitConverter.DoubleToInt64Bits(o[i])))return null;}
      return o;
    }
    // the places of these values' double representations in the file
    public static StreamTemplate Find(byte[] stream,double[] distinct)
    {
      // Each value claims its own bit pattern and four on either side, so a copy up to four units
      // in the last place off still maps to it; overlapping neighbourhoods give null.
      var want=new Dictionary<ulong,int>(distinct.Length*9);
      for(int i=0;i<distinct.Length;i++)
      {
        ulong b=(ulong)BitConverter.DoubleToInt64Bits(distinct[i]);
        if(want.TryGetValue(b,out int was)&&was!=i)return null;
        for(int d=-4;d<=4;d++)   // and the ones next to it
        {
          ulong n=b+(ulong)d;
          if(want.TryGetValue(n,out int other)&&other!=i)return null;
          want[n]=i;
        }
      }
      var at=new List<int>[distinct.Length];
      ulong v=0;int placed=0;
      for(int i=0;i<stream.Length;i++)
      {
        v=v<<8|stream[i];
        // Matches are doubles stored big-endian; the recorded offset is the first byte, i−7.
        if(i<7||!want.TryGetValue(v,out int number))continue;
        (at[number]??=new List<int>(2)).Add(i-7);placed++;
      }
      // Each value must appear at least once; every further appearance is kept and rewritten too.
      if(at.Any(p=>p==null))return null;
      return new StreamTemplate{_bytes=stream,_places=at.Select(p=>p.ToArray()).ToArray(),Places=placed};
    }
    public byte[] With(double[] numbers,IList<int> labels=null)
    {
      if(numbers.Length!=_places.Length)
        throw new ArgumentException("another count of numbers than the template's");
      if(labels!=null&&(_labels==null||labels.Count!=_labels.Length))
        throw new ArgumentException("another count of labels than the template's faces");
      var o=(byte[])_bytes.Clone();
      // Labels go in first, so where a label and a number overlap, the number's bytes win.
      if(labels!=null)for(int i=0;i<labels.Count;i++)
        for(int b=0;b<4;b++)o[_labels[i]+b]=(byte)(labels[i]>>(24-8*b));
      for(int i=0;i<numbers.Length;i++)
      {
        // Written big-endian to every place, matching how Find read them.
        long v=BitConverter.DoubleToInt64Bits(numbers[i]);
        foreach(int p in _places[i])
          for(int b=0;b<8;b++)o[p+b]=(byte)(v>>(56-8*b));
      }
      return o;
    }
  }
}
