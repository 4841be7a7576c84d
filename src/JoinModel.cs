/*
 * Holds the thresholds for grading how two surfaces meet and the measured result, which Describe
 * turns into a one-line summary according to its class.
 */
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools {
public sealed class JoinTolerances {
	public double GapM        = 1e-6;
	public double AngleDeg    = 0.05;
	public double CurvatureShare = 0.02;
	public double SharpDeg    = 5;
	public double FlatPerM    = 0.05;
}

public sealed class JoinResult {
	public int Samples;
	public double MaxGap;
	public double MaxAngleDeg;
	public double MeanAngleDeg;
	/// <summary>Largest curvature gap between the edges, in 1/m.</summary>
	public double MaxJump;
	/// <summary>Largest relative curvature mismatch.</summary>
	public double MaxShare;
	public double MeanShare;
	public int Worst = -1;
	public JoinClass Class = JoinClass.Unmeasured;

	/// <summary>
	/// MaxGap is taken as metres and shown in millimetres; the share values are shown as
	/// percentages. Any class without a case, including Unmeasured, reads as "not measured".
	/// </summary>
	public string Describe() {
		switch (Class) {
		case JoinClass.Gap:
			return $"gap {MaxGap * 1000:0.#####} mm";
		case JoinClass.Sharp:
			return $"sharp, {MaxAngleDeg:0.#}°";
		case JoinClass.G0:
			return $"G0, kink {MaxAngleDeg:0.###}°";
		case JoinClass.G1:
			return $"G1, curvature jump {MaxJump:0.###} 1/m ({100 * MaxShare:0.#} %), angle {MaxAngleDeg:0.####}°";
		case JoinClass.G2:
			return $"G2, curvature within {100 * MaxShare:0.##} %, angle {MaxAngleDeg:0.####}°";
		}
		return "not measured";
	}
}
}
