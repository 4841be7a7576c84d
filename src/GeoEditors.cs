/*
 * Wraps the settings objects as property-grid views for the wave, displacement-edge and
 * geometry-edge groups. Every shown property reads and writes the wrapped S directly, so a grid
 * edit changes the settings at once and the view keeps no state of its own. The attributes give
 * each row its group, label, order and help text. Hidden boolean properties serve as the
 * conditions that ShowWhen names, and each view's hidden Summary gives a one-line text of its
 * current values.
 */
using System;
using System.ComponentModel;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>The Wave group of the displacement grid: amplitude, wavelength and direction,
    /// with the optional phase and morph. A presentation-only view over the settings object.
    /// Set directly, [Browsable(false)] keeps a property off the grids.</summary>
    public sealed class GeoWaveView
    {
        /// <summary>
        /// The settings object every property passes through to; it is hidden so that it is not a
        /// row itself.
        /// </summary>
        [Browsable(false)] public GeoSettings S { get; }
        public GeoWaveView(GeoSettings s) { S = s; }

        [Category("Wave")]
        [DisplayName("Amplitude (mm)")]
        [EditorRow(10)]
        [Description("The points move across the wave direction by up to this much: every lattice line becomes a curve and stays a sharp crease.")]
        public double Amplitude { get => S.WarpAmplitude; set => S.WarpAmplitude = value; }

        /// <summary>
        /// The wavelength is passed through as entered, with no check against the amplitude.
        /// </summary>
        [Category("Wave")]
        [DisplayName("Wavelength (mm)")]
        [EditorRow(11)]
        [Description("Length of one wave (fitted so a whole number goes around a closed surface). Keep it above about 6 × Amplitude, or the cells fold.")]
        public double Wavelength { get => S.WarpWavelength; set => S.WarpWavelength = value; }

        [Category("Wave")]
        [DisplayName("Direction (°)")]
        [EditorRow(12)]
        [Description("Direction the wave runs along, against the lattice's X: 0 = the lattice's X lines become waves; 90 = its Y lines.")]
        public double Direction { get => S.WarpAngle; set => S.WarpAngle = value; }

        [Category("Wave")]
        [DisplayName("Phase (°)")]
        [EditorRow(13)]
        [Description("Shifts the wave along its direction.")]
        public double Phase { get => S.WarpPhase; set => S.WarpPhase = value; }

        [Category("Wave")]
        [DisplayName("Morph across")]
        [EditorRow(20)]
        [Description("The wave changes across the faces: from Amplitude / Phase on one side to End amplitude / End phase on the other.")]
        public bool Morph { get => S.WarpMorph; set => S.WarpMorph = value; }

        /// <summary>
        /// End amplitude and End phase show only when Morph is true; they are the far ends of the
        /// morph that starts from Amplitude and Phase.
        /// </summary>
        [Category("Wave")]
        [DisplayName("End amplitude (mm)")]
        [EditorRow(21)]
        [ShowWhen(nameof(Morph), true)]
        public double EndAmplitude { get => S.WarpAmplitudeEnd; set => S.WarpAmplitudeEnd = value; }

        [Category("Wave")]
        [DisplayName("End phase (°)")]
        [EditorRow(22)]
        [ShowWhen(nameof(Morph), true)]
        public double EndPhase { get => S.WarpPhaseEnd; set => S.WarpPhaseEnd = value; }

        /// <summary>
        /// Amplitude and wavelength are formatted by ObjectEditor.Format, with ", morphing" added
        /// only when Morph is on.
        /// </summary>
        [Browsable(false)]
        public string Summary => ObjectEditor.Format(S.WarpAmplitude) + " mm, every " + ObjectEditor.Format(S.WarpWavelength) + " mm" + (S.WarpMorph ? ", morphing" : "");
    }

    /// <summary>The Edges group of the displacement grid: the fade curve, the
    /// sharp-edge filter and its outer-boundary fade. A presentation-only view over the settings
    /// object. Set directly, [Browsable(false)] keeps a property off the grids.</summary>
    public sealed class DisplaceEdgesView
    {
        [Browsable(false)] public DisplaceSettings S { get; }
        public DisplaceEdgesView(DisplaceSettings s) { S = s; }

        /// <summary>
        /// A read-only copy of AcrossFaces that the sharp-edge rows name in ShowWhen.
        /// </summary>
        [Browsable(false)]
        public bool AcrossFaces => S.AcrossFaces;   // gates the sharp-edge filter rows

        /// <summary>
        /// HideValues names the FalloffCurve value Area, which this row keeps off its list.
        /// </summary>
        [Category("Edges")]
        [DisplayName("Fade curve")]
        [EditorRow(10)]
        [HideValues("Area")]
        [Description("How the displacement grows from the edge over the Edge fade (on the page): Linear; Smooth (S-curve — flat at the edge and inside, keeps the faces tangent to their neighbours); Ease in; Ease out.")]
        public FalloffCurve FadeCurve { get => S.FadeCurve; set => S.FadeCurve = value; }

        /// <summary>
        /// The angle is stored as entered, with no clamping.
        /// </summary>
        [Category("Edges")]
        [DisplayName("Sharp edge angle (°)")]
        [EditorRow(11)]
        [ShowWhen(nameof(AcrossFaces))]
        [Description("Surface body / Solid: edges between selected faces that bend more than this fade to zero. Smoother edges are crossed continuously.")]
        public double SharpAngle { get => S.SharpAngle; set => S.SharpAngle = value; }

        [Category("Edges")]
        [DisplayName("Fade at the outer boundary")]
        [EditorRow(12)]
        [ShowWhen(nameof(AcrossFaces))]
        [Description("Surface body / Solid: fade to zero at the outer boundary, so the surface meets the solid's edges again (needed to close into the solid, or for Replace Face / Knit). Off: the boundary moves with the displacement.")]
        public bool FadeOuter { get => S.FadeOuter; set => S.FadeOuter = value; }

        /// <summary>
        /// Without AcrossFaces only the lower-cased curve name follows "fade". With it the sharp
        /// angle follows, and ", outer boundary moves" is added only when FadeOuter is off.
        /// </summary>
        [Browsable(false)]
        public string Summary => "fade " + EnumText.Of(S.FadeCurve).ToLowerInvariant() + (S.AcrossFaces ? ", sharp from " + ObjectEditor.Format(S.SharpAngle) + "°" + (S.FadeOuter ? "" : ", outer boundary moves") : "");
    }

    /// <summary>The Edge fade group of the geometry grid:
    /// the fade curve and the keep-out fade, each row gated by its condition.
    /// A presentation-only view over the settings object.</summary>
    public sealed class GeoEdgesView
    {
        [Browsable(false)] public GeoSettings S { get; }
        public GeoEdgesView(GeoSettings s) { S = s; }

        /// <summary>
        /// The gates come straight from the settings, so the view decides nothing itself; HasRows
        /// is true when at least one of the two rows would show.
        /// </summary>
        [Browsable(false)] public bool ShowsFadeCurve => S.ShowsFadeCurve;  // gate the rows
        [Browsable(false)] public bool ShowsLockFade => S.ShowsLockFade;
        [Browsable(false)] public bool HasRows => ShowsFadeCurve || ShowsLockFade;

        [Category("Edges")]
        [DisplayName("Fade curve")]
        [EditorRow(10)]
        [ShowWhen(nameof(ShowsFadeCurve))]
        [HideValues("Area")]
        [Description("Shape of the Edge fade (on the page): Linear, Smooth (S-curve), Ease in, Ease out.")]
        public FalloffCurve FadeCurve { get => S.FadeCurve; set => S.FadeCurve = value; }

        /// <summary>
        /// The setter clamps at zero, so entering −2 stores 0.
        /// </summary>
        [Category("Edges")]
        [DisplayName("Keep-out fade (mm)")]
        [EditorRow(11)]
        [ShowWhen(nameof(ShowsLockFade))]
        [Description("With At the border = Fade: over this distance from a keep-out the cells beside it get lower, each as a whole. The cells that reach into a keep-out are left out; there the faces keep their own surface.")]
        public double LockFade { get => S.LockFade; set => S.LockFade = Math.Max(0, value); }

        /// <summary>
        /// Joins only the parts whose rows show; with neither row shown the result is an empty
        /// string.
        /// </summary>
        [Browsable(false)]
        public string Summary => string.Join(", ", new[]
        {
            ShowsFadeCurve ? "fade " + EnumText.Of(S.FadeCurve).ToLowerInvariant() : null,
            ShowsLockFade ? "keep-out fade " + ObjectEditor.Format(S.LockFade) + " mm" : null
        }.Where(x => x != null));
    }
}
