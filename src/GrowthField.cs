/*
 * Supplies a scalar value per surface sample from one of two sources. GrowthField blends a
 * periodic grid of floats with a bicubic kernel and clamps the result to [0,1]. GeoExpression
 * compiles a text formula once into nested delegates and then evaluates them for each sample.
 * Compile drives a recursive-descent Parser whose methods each handle one precedence level and
 * share a single cursor and nesting counter. Eval reads variables by their index in the list given
 * to Compile, and Noise is callable both directly and from formulas through noise(x,y).
 */
using System;
using System.Linq;

// GrowthField / GeoExpression — a spatial driver for the surface-morph:
// either a precomputed grid, or a formula in x,y / u,v evaluated per sample.

namespace AdvancedSurfaceTools
{
// -------- Bicubic-sampled spatial growth field (a precomputed grid) --------
// A 2D scalar field on a grid that tiles periodically in u and v. Sampled
// smoothly so a surface morphs continuously across its faces.
public sealed class GrowthField
{
    /// <summary>
    /// Both sizes must be positive and V must hold at least Nx*Ny values; a zero size makes the
    /// integer modulo in Sample throw.
    /// </summary>
    public int Nx, Ny;                 // grid size per period; tiled in u and v
    public float[] V;                  // Ny rows (v), Nx cols (u)
    public double CellsPerFeature;

    // Bicubic (Catmull-Rom) sample at (u,v), wrapping periodically. This gives
    // a C1 field. The 4x4 kernel can overshoot the data, so the result is
    // clamped to [0,1].
    public double Sample(double u, double v)
    {
        // Grid values sit at cell centres, hence the half-cell shift. For Nx=4 and u=1.3, the
        // fraction 0.3 gives fu=0.7, so iu=0 and tu=0.7; a negative u such as -0.25 wraps to 0.75.
        double fu = (u - Math.Floor(u)) * Nx - 0.5;
        double fv = (v - Math.Floor(v)) * Ny - 0.5;
        int iu = (int)Math.Floor(fu), iv = (int)Math.Floor(fv);
        double tu = fu - iu, tv = fv - iv;
        double val = 0;
        for (int j = -1; j <= 2; j++)
        {
            // The double modulo keeps indices non-negative, so tap iv-1 = -1 reads row Ny-1; the
            // row offset is then combined with a column index wrapped the same way.
            int row = (((iv + j) % Ny) + Ny) % Ny * Nx;
            double wj = Weight(j, tv), row_acc = 0;
            for (int i = -1; i <= 2; i++)
                row_acc += Weight(i, tu) * V[row + ((((iu + i) % Nx) + Nx) % Nx)];
            val += wj * row_acc;
        }
        // At tu=tv=0 the weights are 0,1,0,0, so the sample equals the stored value at (iu,iv)
        // before clamping.
        return val < 0 ? 0 : (val > 1 ? 1 : val);
    }
    /// <summary>
    /// i selects which of the four taps (-1..2) the weight belongs to; the discard arm covers tap
    /// 2.
    /// </summary>
    static double Weight(int i, double t) => i switch
    {
        -1 => ((-t + 2) * t - 1) * t / 2,
        0 => ((3 * t - 5) * t * t + 2) / 2,
        1 => ((-3 * t + 4) * t + 1) * t / 2,
        _ => (t - 1) * t * t / 2,
    };
}

// -------- A user formula evaluated per sample --------
// The spatial driver as an alternative to data: a formula in x,y / u,v
// (a·sin(f·2πu)…, Gaussian bumps, polynomials, noise()) compiled to a small
// closure tree, so thousands of per-sample evaluations stay cheap. Grammar:
//   expr   := term (('+'|'-') term)*
//   term   := unary (('*'|'/') unary)*
//   unary  := ('-'|'+') unary | power
//   power  := primary ('^' unary)?
//   primary:= number | var | func '(' expr (',' expr)* ')' | '(' expr ')'
public sealed class GeoExpression
{
    /// <summary>
    /// Holds the text exactly as passed to Compile, so it stays null for a null input even though
    /// parsing used an empty string.
    /// </summary>
    public string Source { get; }
    /// <summary>
    /// Takes the variable values in the order of the list given to Compile.
    /// </summary>
    readonly Func<double[], double> _eval;

    public const int MaxLength = 4000;   // a formula is a few dozen chars
    /// <summary>
    /// Only Unary counts depth, but every parenthesised group and unary sign passes through it, so
    /// this bounds the parser's recursion.
    /// </summary>
    public const int MaxDepth = 200;     // recursion bound ("((((…" blows the stack)

    GeoExpression(string source, Func<double[], double> eval)
    { Source = source; _eval = eval; }

    /// <summary>
    /// vars must be at least as long as the variable list used at compile time. Division by zero,
    /// ln(0) and similar non-finite results come back as 0.
    /// </summary>
    public double Eval(double[] vars)
    {
        double v = _eval(vars);
        return double.IsNaN(v) || double.IsInfinity(v) ? 0 : v;
    }

    public static GeoExpression Compile(string source, System.Collections.Generic.IList<string> variables)
    {
        if ((source ?? "").Length > MaxLength)
            throw new FormatException($"The formula is too long ({source.Length} characters; at most {MaxLength}).");
        // A null source parses as empty text, which fails with "Unexpected end".
        var p = new Parser(source ?? "", variables);
        var f = p.Expression();
        // Requires the whole input to be consumed, so "x y" fails at y instead of silently
        // ignoring it.
        p.Expect('\0');
        return new GeoExpression(source, f);
    }

    // Smooth value noise in [0,1]: hashed lattice values bilinearly blended.
    public static double Noise(double x, double y)
    {
        if (double.IsNaN(x) || double.IsNaN(y) || double.IsInfinity(x) || double.IsInfinity(y)) return 0;
        // Large coordinates are reduced modulo 1e9 so the int casts below stay in range.
        if (Math.Abs(x) >= 1e9) x %= 1e9;
        if (Math.Abs(y) >= 1e9) y %= 1e9;
        int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
        double tx = x - x0, ty = y - y0;
        // The smoothstep fade gives the blend zero slope at lattice lines. At an integer point the
        // result is exactly Hash(x0,y0), and since all four corners lie in [0,1], so does the
        // blend.
        tx = tx * tx * (3 - 2 * tx);
        ty = ty * ty * (3 - 2 * ty);
        double a = Hash(x0, y0), b = Hash(x0 + 1, y0), c = Hash(x0, y0 + 1), d = Hash(x0 + 1, y0 + 1);
        return a + (b - a) * tx + (c - a) * ty + (a - b - c + d) * tx * ty;
    }

    static double Hash(int x, int y)
    {
        unchecked
        {
            // Products wrap on overflow inside unchecked, so any int pair hashes without throwing
            // and always to the same value.
            uint h = (uint)(x * 374761393 + y * 668265263 + 1274126177);
            h = (h ^ (h >> 13)) * 1274126177u;
            h ^= h >> 16;
            // Keeps the low 24 bits and divides by 2^24, giving a value in [0,1).
            return (h & 0xFFFFFF) / 16777216.0;
        }
    }

    sealed class Parser
    {
        public const char End = '\0';
        readonly string _s;
        readonly System.Collections.Generic.IList<string> _vars;
        /// <summary>
        /// _pos is the read cursor that every parsing method advances; _depth counts the Unary
        /// calls currently active.
        /// </summary>
        int _pos, _depth;
        public Parser(string s, System.Collections.Generic.IList<string> vars) { _s = s; _vars = vars; }

        /// <summary>
        /// Moves _pos past whitespace, so callers can test the returned character and then step
        /// over it with _pos++; '\0' signals the end of input.
        /// </summary>
        char Peek() { while (_pos < _s.Length && char.IsWhiteSpace(_s[_pos])) _pos++; return _pos < _s.Length ? _s[_pos] : '\0'; }
        /// <summary>
        /// Positions are reported 1-based.
        /// </summary>
        FormatException Error(string what) => new FormatException($"{what} at position {_pos + 1} in \"{_s}\"");

        public void Expect(char c)
        {
            if (Peek() != c) throw Error(c == '\0' ? $"Unexpected '{Peek()}'" : $"Expected '{c}'");
            // Reaching the end marker never advances the cursor.
            if (c != '\0') _pos++;
        }

        public Func<double[], double> Expression()
        {
            var left = Term();
            while (true)
            {
                char op = Peek();
                if (op != '+' && op != '-') return left;
                _pos++;
                var right = Term();
                // left is reassigned below; closing over it directly would make the new delegate
                // call itself forever, so a copy is captured. The loop makes operators
                // left-associative: "1-2-3" gives (1-2)-3 = -4.
                var l = left;
                left = op == '+' ? v => l(v) + right(v) : v => l(v) - right(v);
            }
        }

        Func<double[], double> Term()
        {
            var left = Unary();
            while (true)
            {
                char op = Peek();
                if (op != '*' && op != '/') return left;
                _pos++;
                var right = Unary();
                // Same copy as in Expression, for * and /.
                var l = left;
                left = op == '*' ? v => l(v) * right(v) : v => l(v) / right(v);
            }
        }

        Func<double[], double> Unary()
        {
            // Decrementing in finally restores the count even when parsing throws.
            if (++_depth > GeoExpression.MaxDepth) throw Error("The formula is nested too deeply");
            try
            {
                // Signs nest, so "--x" yields x and a leading '+' is dropped.
                if (Peek() == '-') { _pos++; var u = Unary(); return v => -u(v); }
                if (Peek() == '+') { _pos++; return Unary(); }
                return Power();
            }
            finally { _depth--; }
        }

        Func<double[], double> Power()
        {
            var b = Primary();
            if (Peek() != '^') return b;   // not left-recursive: ^ is right-assoc and tighter than unary minus
            _pos++;
            // Parsing the exponent through Unary makes ^ right-associative and allows a signed
            // exponent. "2^3^2" is 2^9 = 512 and "2^-1" is 0.5, while "-2^2" is -4 because Unary
            // takes the minus before Power runs.
            var e = Unary();
            return v => Math.Pow(b(v), e(v));
        }

        Func<double[], double> Primary()
        {
            char c = Peek();
            if (c == '(')
            {
                _pos++;
                var e = Expression();
                Expect(')');
                return e;
            }
            if (char.IsDigit(c) || c == '.')
            {
                // Digits and dots are scanned greedily, so "1.2.3" reaches TryParse and fails as a
                // bad number.
                int start = _pos;
                while (_pos < _s.Length && (char.IsDigit(_s[_pos]) || _s[_pos] == '.')) _pos++;
                // An e or E counts as an exponent only when a digit, or a sign and then a digit,
                // follows it. "2e" therefore stops after 2, and the leftover e fails later.
                if (_pos < _s.Length && (_s[_pos] == 'e' || _s[_pos] == 'E') &&
                    _pos + 1 < _s.Length && (char.IsDigit(_s[_pos + 1]) || ((_s[_pos + 1] == '-' || _s[_pos + 1] == '+') &&
                    _pos + 2 < _s.Length && char.IsDigit(_s[_pos + 2]))))
                {
                    _pos += 2;
                    while (_pos < _s.Length && char.IsDigit(_s[_pos])) _pos++;
                }
                double num;
                // Invariant culture keeps '.' as the decimal point whatever the machine's locale.
                if (!double.TryParse(_s.Substring(start, _pos - start),
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out num))
                    throw Error("Bad number");
                return v => num;
            }
            if (char.IsLetter(c) || c == '_')
            {
                int start = _pos;
                while (_pos < _s.Length && (char.IsLetterOrDigit(_s[_pos]) || _s[_pos] == '_')) _pos++;
                string id = _s.Substring(start, _pos - start);
                // Function names are case-insensitive. Without a following '(', a name like sin is
                // looked up as a variable and fails.
                if (Peek() == '(') return Call(id.ToLowerInvariant());
                // Variable names match case-sensitively and take precedence over the constants pi
                // and e, which match in any case.
                int i = _vars.IndexOf(id);
                if (i >= 0) return v => v[i];
                switch (id.ToLowerInvariant())
                {
                    case "pi": return v => Math.PI;
                    case "e":  return v => Math.E;
                }
                throw Error($"Unknown variable '{id}' (available: {string.Join(", ", _vars)}, pi, e)");
            }
            throw Error(c == '\0' ? "Unexpected end" : $"Unexpected '{c}'");
        }

        Func<double[], double> Call(string name)
        {
            Expect('(');
            var args = new System.Collections.Generic.List<Func<double[], double>>();
            // An empty argument list is accepted here and left to the arity checks below.
            if (Peek() != ')')
            {
                args.Add(Expression());
                while (Peek() == ',') { _pos++; args.Add(Expression()); }
            }
            Expect(')');

            Func<double[], double> N(int i) => args[i];
            void Arity(int n)
            {
                if (args.Count != n)
                    throw Error($"{name}() takes {n} argument{(n == 1 ? "" : "s")}");
            }
            switch (name)
            {
                case "sin": Arity(1); { var a = N(0); return v => Math.Sin(a(v)); }
                case "cos": Arity(1); { var a = N(0); return v => Math.Cos(a(v)); }
                case "tan": Arity(1); { var a = N(0); return v => Math.Tan(a(v)); }
                // The argument is clamped to [-1,1], so a value slightly outside the domain gives
                // the boundary angle instead of NaN.
                case "asin": Arity(1); { var a = N(0); return v => Math.Asin(Math.Max(-1, Math.Min(1, a(v)))); }
                case "acos": Arity(1); { var a = N(0); return v => Math.Acos(Math.Max(-1, Math.Min(1, a(v)))); }
                case "atan": Arity(1); { var a = N(0); return v => Math.Atan(a(v)); }
                case "atan2": Arity(2); { Func<double[], double> a = N(0), b = N(1); return v => Math.Atan2(a(v), b(v)); }
                // Negative arguments are treated as 0, so sqrt(-4) is 0 instead of NaN.
                case "sqrt": Arity(1); { var a = N(0); return v => Math.Sqrt(Math.Max(0, a(v))); }
                case "abs": Arity(1); { var a = N(0); return v => Math.Abs(a(v)); }
                case "exp": Arity(1); { var a = N(0); return v => Math.Exp(a(v)); }
                case "ln": Arity(1); { var a = N(0); return v => Math.Log(a(v)); }
                case "log10": Arity(1); { var a = N(0); return v => Math.Log10(a(v)); }
                case "floor": Arity(1); { var a = N(0); return v => Math.Floor(a(v)); }
                case "ceil": Arity(1); { var a = N(0); return v => Math.Ceiling(a(v)); }
                case "frac": Arity(1); { var a = N(0); return v => { double x = a(v); return x - Math.Floor(x); }; }
                case "sign": Arity(1); { var a = N(0); return v => { double x = a(v); return double.IsNaN(x) ? 0 : Math.Sign(x); }; }
                case "min":
                    if (args.Count < 2) throw Error("min() takes at least 2 arguments");
                    // min and max accept two or more arguments and evaluate every one on each
                    // call.
                    return v => args.Min(f => f(v));
                case "max":
                    if (args.Count < 2) throw Error("max() takes at least 2 arguments");
                    return v => args.Max(f => f(v));
                case "pow": Arity(2); { Func<double[], double> a = N(0), b = N(1); return v => Math.Pow(a(v), b(v)); }
                // Floored modulo, so the result takes the divisor's sign: mod(-1,3) is -1 -
                // 3*floor(-1/3) = 2. A zero divisor gives 0.
                case "mod": Arity(2); { Func<double[], double> a = N(0), b = N(1); return v => { double d = b(v), n = a(v); return d == 0 ? 0 : n - d * Math.Floor(n / d); }; }
                case "clamp": Arity(3); { Func<double[], double> a = N(0), lo = N(1), hi = N(2); return v => Math.Max(lo(v), Math.Min(hi(v), a(v))); }
                case "lerp": Arity(3); { Func<double[], double> a = N(0), b = N(1), t = N(2); return v => { double x = a(v); return x + (b(v) - x) * t(v); }; }
                // Returns 1 when x equals the edge and 0 only below it.
                case "step": Arity(2); { Func<double[], double> e = N(0), x = N(1); return v => x(v) < e(v) ? 0 : 1; }
                case "smoothstep":
                    Arity(3); { Func<double[], double> e0 = N(0), e1 = N(1), x = N(2);
                    return v =>
                    {
                        double a = e0(v), b = e1(v);
                        // Equal edges collapse to a hard step at that edge instead of dividing by
                        // zero; otherwise t is clamped to [0,1] before the cubic ease.
                        double t = b == a ? (x(v) < a ? 0 : 1) : Math.Max(0, Math.Min(1, (x(v) - a) / (b - a)));
                        return t * t * (3 - 2 * t);
                    }; }
                case "noise": Arity(2); { Func<double[], double> a = N(0), b = N(1); return v => GeoExpression.Noise(a(v), b(v)); }
            }
            throw Error($"Unknown function '{name}'");
        }
    }
}
}
