/*
 * Supplies dot products and scaled subtractions over double arrays, with a vector path used only
 * after a one-time self-test shows it gives exactly the plain results. The first read of Vectors
 * runs Probe, stores the outcome in _state and any reason in Why; later reads reuse it, and
 * UseVectors can still turn vectors off. Every routine keeps four lane sums, adds them as
 * (0+1)+(2+3) and then adds the tail one by one, so plain and vector results can match bit for
 * bit.
 */
namespace AdvancedSurfaceTools
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Numerics;
    using System.Runtime.CompilerServices;

    /// <summary>
    /// A dot product and an axpy over arrays of doubles, plain and — where the hardware is
    /// there and a test passed — four doubles at a time through <see cref="Vector{Double}"/>.
    /// The test checks that both ways give bit for bit the same figures.
    /// </summary>
    [SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "A name is at the spot")]
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    internal static class AfsKernel
    {
        /// <summary>The test. 0: not run yet. 1: passed. 2: failed,
        /// and <see cref="Why"/> says what.</summary>
        static int _state;
        /// <summary>
        /// Left null unless the probe has failed.
        /// </summary>
        public static string Why {get; private set;}
        /// <summary>True where the hardware is and the test passed, and vectors are wanted.</summary>
        public static bool Vectors
        {
            get
            {
                // The probe runs once; a throw, as from a vector assembly that cannot load, counts
                // as failure and keeps the exception's type and message in Why.
                if (_state == 0) {
                    bool ok;
                    try { ok = Probe(); } catch (Exception e) { ok = false; Why = e.GetType().Name + ": " + e.Message; }
                    _state = ok ? 1 : 2;
                }
                return _state == 1 && UseVectors;
            }
        }
        public static string Library { get { try { return Where(); } catch (Exception e) { return e.GetType().Name + ": " + e.Message; } } }
        
        /// <summary>
        /// Kept out of line, as are the vector routines, so a failure to load the vector type is
        /// raised when this method is compiled, inside the caller's try, and not while compiling
        /// the caller.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string Where()
        {
            return typeof(Vector<double>).Assembly.FullName + " from " + typeof(Vector<double>).Assembly.Location;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool Probe()
        {
            if (!Vector.IsHardwareAccelerated) { Why = "vector instructions are not used by this .NET runtime"; return false; }
            // The loops step by four and read lanes 0 to 3, so any other number of doubles per
            // vector is refused.
            if (Vector<double>.Count != 4) { Why = Vector<double>.Count + " doubles to a register (4 needed: AVX2)"; return false; }
            double[] a = new double[64], b = new double[64];
            for (int i = 0; i < 64; i++) { a[i] = 1.0 / (i + 3); b[i] = Math.Sqrt(i + 2); }
            // Lengths 1, 6, …, 61 cover runs shorter than a vector and tails of 0 to 3; with
            // offsets 1 and 2 the last reads, a[61] and b[62], stay within the 64 doubles.
            for (int len = 1; len <= 61; len += 5) {
                if (DotPlain(a, 1, b, 2, len) != DotVector(a, 1, b, 2, len)) { Why = "the vector sum differs from the plain one"; return false; }
                var p = (double[])b.Clone(); var q = (double[])b.Clone();
                SubtractVector(0.37, a, 1, p, 2, len);
                for (int i = 0; i < len; i++) q[2 + i] -= a[1 + i] * 0.37;
                // All 64 doubles are compared, so a write outside the run also fails the test.
                for (int i = 0; i < 64; i++) if (p[i] != q[i]) { Why = "the vector update differs from the plain one"; return false; }
                // Runs of b start at 0, 15, 30 and 45; capping the length at 15 keeps the last
                // read at b[59].
                Dot4Vector(a, 0, b, 0, 15, len > 15 ? 15 : len, out var d0, out var d1, out var d2, out var d3);
                int l = len > 15 ? 15 : len;
                if (d0 != DotPlain(a, 0, b, 0, l) || d1 != DotPlain(a, 0, b, 15, l) || d2 != DotPlain(a, 0, b, 30, l) || d3 != DotPlain(a, 0, b, 45, l))
                    { Why = "the vector sums differ from the plain ones"; return false; }
            }
            return true;
        }
        /// <summary>Two dot products of the same run of <paramref name="a"/> against two runs of
        /// <paramref name="b"/>, <paramref name="step"/> apart, with their chains interleaved;
        /// each is summed in the same order as the plain sum.</summary>
        public static void Dot2Plain(double[] a, int x, double[] b, int y, int step, int count, out double d0, out double d1)
        {
            // d0 equals DotPlain over b from y, and d1 over b from y + step, bit for bit, since
            // each chain keeps DotPlain's lanes and order.
            int z = y + step;
            double x0=0, x1=0, x2=0, x3=0, z0=0, z1=0, z2=0, z3=0;
            int i = 0;
            for (; i + 4 <= count; i += 4)
            {
                double va0 = a[x+i], vb0 = a[x+i+1], vc0 = a[x+i+2], vd0 = a[x+i+3];
                x0 += va0*b[y+i]; x1 += vb0*b[y+i+1]; x2 += vc0*b[y+i+2]; x3 += vd0*b[y+i+3];
                z0 += va0*b[z+i]; z1 += vb0*b[z+i+1]; z2 += vc0*b[z+i+2]; z3 += vd0*b[z+i+3];
            }
            double s= x0+x1+(x2+x3), t= z0+z1+(z2+z3);
            for (; i < count; i++)
            {
                double q = a[x+i]; s += q*b[y+i]; t += q*b[z+i];
            }
            d0 = s; d1 = t;
        }
        /// <summary>Four dot products of the same run of <paramref name="a"/> against four runs of
        /// <paramref name="b"/>, <paramref name="step"/> apart, through vectors; the tail is added
        /// after the accumulators, in the same order as the plain <see cref="DotPlain"/>.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Dot4Vector(double[] a, int x, double[] b, int y, int step, int count,
            out double d0, out double d1, out double d2, out double d3)
        {
            int z = y + step, w = z + step, u = w + step;
            var v0 = Vector<double>.Zero; var v1 = Vector<double>.Zero; var v2 = Vector<double>.Zero; var v3 = Vector<double>.Zero;
            int i = 0;
            for (; i + 4 <= count; i += 4)
            {
                var va = new Vector<double>(a, x + i);
                v0 += va * new Vector<double>(b, y + i); v1 += va * new Vector<double>(b, z + i);
                v2 += va * new Vector<double>(b, w + i); v3 += va * new Vector<double>(b, u + i);
            }
            double s = v0[0]+v0[1] + (v0[2]+v0[3]), t = v1[0]+v1[1] + (v1[2]+v1[3]),
                   p = v2[0]+v2[1] + (v2[2]+v2[3]), q = v3[0]+v3[1] + (v3[2]+v3[3]);
            for (; i < count; i++)
            {
                double r = a[x + i];
                s += r * b[y + i]; t += r * b[z + i]; p += r * b[w + i]; q += r * b[u + i];
            }
            d0 = s; d1 = t; d2 = p; d3 = q;
        }
        
        /// <summary>
        /// Runs shorter than eight doubles take the plain path; a count of zero or less gives 0
        /// without reading either array.
        /// </summary>
        public static double Dot(double[] a, int x, double[] b, int y, int count, bool vectors)
            => count > 0 ? (vectors && count >= 8 ? DotVector(a, x, b, y, count) : DotPlain(a, x, b, y, count)) : 0;
        
        private static double DotPlain(double[] a, int x, double[] b, int y, int count)
        {
            double s = 0, t = 0, p = 0, q = 0;
            int i = 0;
            for (; i + 4 <= count; i += 4)
            {
                s += a[x + i] * b[y + i]; t += a[x + i + 1] * b[y + i + 1];
                p += a[x + i + 2] * b[y + i + 2]; q += a[x + i + 3] * b[y + i + 3];
            }
            double r = s + t + (p + q);
            for (; i < count; i++) r += a[x + i] * b[y + i];
            return r;
        }
        /// <summary>Subtracts <paramref name="f"/>×a from <paramref name="y"/> over <paramref name="count"/>
        /// doubles; the vector form multiplies before it subtracts, as the plain one does.</summary>
        public static void Subtract(double f, double[] a, int x, double[] y, int yo, int count, bool vectors)
        { if (vectors && count >= 8) SubtractVector(f, a, x, y, yo, count); else for (int i = 0; i < count; i++) y[yo + i] -= a[x + i] * f; }
        /// <summary>
        /// Each lane multiplies and then subtracts, two roundings like the plain loop; the probe
        /// checks this gives the same figures.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SubtractVector(double f, double[] a, int x, double[] y, int yo, int count)
        {
            var v = new Vector<double>(f); int i = 0;
            for (; i + 4 <= count; i += 4)
                (new Vector<double>(y, yo + i) - new Vector<double>(a, x + i) * v).CopyTo(y, yo + i);
            for (; i < count; i++) y[yo + i] -= a[x + i] * f;
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static double DotVector(double[] a, int x, double[] b, int y, int count)
        {
            var sum = Vector<double>.Zero; int i = 0;
            // Four doubles per step while four remain, read from any offset with no alignment
            // needed.
            for (; i + 4 <= count; i += 4) sum += new Vector<double>(a, x + i) * new Vector<double>(b, y + i);
            double r = sum[0] + sum[1] + (sum[2] + sum[3]);
            for (; i < count; i++) r += a[x + i] * b[y + i];
            return r;
        }
        /// <summary>
        /// A separate switch: clearing it turns the vector path off through Vectors without running
        /// the probe again.
        /// </summary>
        public static bool UseVectors = true;
    }
}
