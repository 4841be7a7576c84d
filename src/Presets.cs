/*
 * Supplies the starting patterns a user can pick from and lists the patterns they have saved.
 * BuiltIn pairs each display name with a factory, so a new PatternSettings is built each time one
 * is chosen, and TriangleHalftone is both one of those entries and callable on its own. User scans
 * the presets folder under AppPaths.Roaming for pattern files and hands back each file's name and
 * full path, sorted for display, or nothing when the folder does not exist yet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Built-in examples to start from, and your own saved patterns. A preset is a complete description
    /// of a pattern — layout, shape, spacing and every modifier — in a readable text file.
    /// </summary>
    public static class Presets
    {
        /// <summary>
        /// Uses the "description|wildcard" pair form of Windows file dialog filters; its wildcard
        /// must stay in step with Extension.
        /// </summary>
        public const string FileFilter = "Pattern (*.swpattern)|*.swpattern";
        /// <summary>
        /// User() searches with its own literal "*.swpattern" rather than this constant, so
        /// changing the extension here alone would stop saved files from being listed.
        /// </summary>
        public const string Extension = ".swpattern";

        /// <summary>
        /// Recomputed on every read, and User() reads it twice: once for the existence check and
        /// once for the search.
        /// </summary>
        public static string UserFolder { get { return AppPaths.Roaming("Presets"); } }

        /// <summary>
        /// The name is what the picker shows and Make builds the settings. Because every entry is a
        /// lambda calling new, two picks of the same preset give two independent objects, and
        /// editing one leaves the preset and the other untouched.
        /// </summary>
        public static IEnumerable<(string Name, Func<PatternSettings> Make)> BuiltIn
        {
            // The array is rebuilt on every read, so callers get the entries in the same fixed
            // order each time but never share an array.
            get
            {
                // Generators = { ... } and Modifiers = { ... } are collection initializers: they
                // call Add on the lists PatternSettings already holds, so those lists must be
                // created by its constructor or these entries throw. Entries marked Kind =
                // PatternKind.Body are the 3D ones and use Body, BodyOffset and BodyHeight in
                // place of a 2D shape.
                return new (string, Func<PatternSettings>)[]
                {
                    ("Hex perforation", () => new PatternSettings { Layout = PatternLayout.HexGrid, Pitch = 6, Shape = ShapeType.Circle, Size = 4, Margin = 3 }),
                    ("Generative: edge rows + filled gaps", () => new PatternSettings { Layout = PatternLayout.Generative, Shape = ShapeType.Circle, Size = 4,
                        Margin = 2, Overlap = OverlapRule.Shrink, Clearance = 0.8, MinShrink = 35,
                        Generators = { new GenOffsets { Name = "Edge rows", RowSpacing = 5, Count = 2, Spacing = 5 },
                                       new GenFill { Name = "Fill", Spacing = 4.5, SizePercent = 90 } } }),
                    ("Generative: slots along waves", () => new PatternSettings { Layout = PatternLayout.Generative, Shape = ShapeType.Slot, Size = 6, SlotWidth = 1.6,
                        Margin = 2, Overlap = OverlapRule.Remove, Clearance = 0.6,
                        Generators = { new GenLines { Name = "Waves", LineSpacing = 6, Spacing = 7.5, Amplitude = 3, Wavelength = 40, Stagger = true } } }),
                    ("Square vent slots", () => new PatternSettings { Layout = PatternLayout.SquareGrid, Pitch = 8, Shape = ShapeType.Slot, Size = 6, SlotWidth = 2, Margin = 3 }),
                    ("Attractor bloom", () => new PatternSettings { Layout = PatternLayout.HexGrid, Pitch = 5, Shape = ShapeType.Circle, Size = 4, Margin = 2,
                        Modifiers = { new PointAttractor { Name = "Centre bloom", Radius = 40, NearValue = 100, FarValue = 25 } } }),
                    ("Edge fade", () => new PatternSettings { Layout = PatternLayout.HexGrid, Pitch = 5, Shape = ShapeType.Circle, Size = 4, Margin = 2,
                        Modifiers = { new EdgeDistance { Name = "Fade at edges", Distance = 15, NearValue = 20, FarValue = 100, MeasuredFrom = EdgeMeasure.Margin } } }),

                    ("Graded cells (spacing)", () => new PatternSettings { Layout = PatternLayout.Voronoi, Pitch = 7, Shape = ShapeType.Cell,
                        WebWidth = 1.0, CornerRadius = 0.5, Margin = 2, AtBorder = BorderMode.Trim,
                        Modifiers = { new LinearGradient { Name = "Smaller to the left", Target = ModifierTarget.Spacing, X1 = -40, X2 = 40, NearValue = 45, FarValue = 150, Falloff = FalloffCurve.Linear } } }),
                    ("Split squares (spacing)", () => new PatternSettings { Layout = PatternLayout.SquareGrid, Pitch = 10, Shape = ShapeType.Cell,
                        WebWidth = 0.8, CornerRadius = 0.3, Margin = 2, AtBorder = BorderMode.Trim,
                        Modifiers = { new PointAttractor { Name = "Finer at a point", Target = ModifierTarget.Spacing, Radius = 35, NearValue = 20, FarValue = 100 } } }),
                    ("Circles into squares (morph)", () => new PatternSettings { Layout = PatternLayout.SquareGrid, Pitch = 7, Shape = ShapeType.Circle, Size = 5, Margin = 2,
                        SecondShape = SecondShapeType.Polygon, SecondSides = 4, SecondSize = 7, SecondRotation = 45, ShapeMixing = ShapeMix.Morph,
                        Modifiers = { new LinearGradient { Name = "Square to the right", Target = ModifierTarget.Mix, X1 = 40, X2 = -40, NearValue = 100, FarValue = 0, Falloff = FalloffCurve.Linear } } }),
                    ("Gradient dither", () => new PatternSettings { Layout = PatternLayout.HexGrid, Pitch = 4, Shape = ShapeType.Circle, Size = 3, Margin = 2,
                        Modifiers = { new LinearGradient { Name = "Thin out to the right", Target = ModifierTarget.Visibility, X1 = -50, X2 = 50, NearValue = 100, FarValue = 0, Falloff = FalloffCurve.Linear } } }),
                    ("Twisted slots", () => new PatternSettings { Layout = PatternLayout.HexGrid, Pitch = 7, Shape = ShapeType.Slot, Size = 6, SlotWidth = 1.5, Margin = 2,
                        Modifiers = { new LinearGradient { Name = "Twist", Target = ModifierTarget.Rotation, X1 = -50, X2 = 50, NearValue = 0, FarValue = 90, Falloff = FalloffCurve.Linear } } }),

                    // 3D — grip profiles and textured surfaces
                    ("Grip bumps (spheres)", () => new PatternSettings { Kind = PatternKind.Body, Layout = PatternLayout.HexGrid, Pitch = 4,
                        Body = BodyType.Sphere, Size = 2.5, BodyOffset = -0.5, Margin = 2 }),
                    ("Generative bumps: edge rows + packed fill", () => new PatternSettings { Kind = PatternKind.Body, Layout = PatternLayout.Generative,
                        Body = BodyType.Sphere, Size = 3, BodyOffset = -0.5, Margin = 1.5, Overlap = OverlapRule.Shrink, Clearance = 0.4, MinShrink = 40,
                        Generators = { new GenOffsets { Name = "Edge rows", RowSpacing = 3.5, Count = 2, Spacing = 3.5, SizePercent = 110 },
                                       new GenFill { Name = "Fill", Spacing = 3.2, SizePercent = 100 } } }),
                    ("Dimples (sphere cuts)", () => new PatternSettings { Kind = PatternKind.Body, Layout = PatternLayout.HexGrid, Pitch = 5,
                        Body = BodyType.Sphere, Size = 3.5, BodyOffset = 0.8, Combine = BodyCombine.Cut, Margin = 2 }),
                    ("Pyramid studs", () => new PatternSettings { Kind = PatternKind.Body, Layout = PatternLayout.SquareGrid, Pitch = 5,
                        Body = BodyType.Pyramid, PolygonSides = 4, Size = 4, BodyHeight = 1.5, BodyTopSize = 1, ShapeRotation = 45, Margin = 2 }),
                    ("Growing cones", () => new PatternSettings { Kind = PatternKind.Body, Layout = PatternLayout.HexGrid, Pitch = 6,
                        Body = BodyType.Cone, Size = 4, BodyHeight = 3, Margin = 3,
                        Modifiers = { new LinearGradient { Name = "Grow to the right", X1 = -50, X2 = 50, NearValue = 40, FarValue = 120, Falloff = FalloffCurve.Linear } } }),

                    ("Sunflower dots", () => new PatternSettings { Layout = PatternLayout.Spiral, Pitch = 4, Shape = ShapeType.Circle, Size = 2.5, Margin = 2,
                        Modifiers = { new PointAttractor { Name = "Larger in the middle", Radius = 40, NearValue = 130, FarValue = 60 } } }),
                    ("Random speckle", () => new PatternSettings { Layout = PatternLayout.Random, Pitch = 3.5, Seed = 1, Shape = ShapeType.Circle, Size = 2, Margin = 2,
                        Modifiers = { new NoiseField { Name = "Size noise", Scale = 15, NearValue = 130, FarValue = 60 } } }),
                    ("Organic noise", () => new PatternSettings { Layout = PatternLayout.HexGrid, Pitch = 4, Shape = ShapeType.Circle, Size = 3.2, Margin = 2,
                        Modifiers = { new NoiseField { Name = "Noise size", Scale = 25, NearValue = 110, FarValue = 30 } } }),
                    ("Triangle halftone", () => TriangleHalftone()),
                    ("Ring triangles", () => new PatternSettings { Layout = PatternLayout.RingGrid, RingPattern = GeoRingPattern.Triangles,
                        Pitch = 5, Shape = ShapeType.Cell, WebWidth = 0.6, CornerRadius = 0.2, Margin = 1.5 }),
                };
            }
        }

        /// <summary>
        /// Kept as its own method so it can be built outside the BuiltIn list; BuiltIn's "Triangle
        /// halftone" entry simply calls it.
        /// </summary>
        public static PatternSettings TriangleHalftone()
        {
            // Each call returns a new object with two modifiers, added in this order: the
            // area-falloff attractor centred at (10, 5) first, then the noise field, both on a
            // triangle grid of cells with square corners (CornerRadius 0).
            return new PatternSettings
            {
                Layout = PatternLayout.TriangleGrid, Pitch = 6, Shape = ShapeType.Cell,
                WebWidth = 0.8, CornerRadius = 0, Margin = 2, HideBelow = 15,
                Modifiers = {
                    new PointAttractor { Name = "Halftone", X = 10, Y = 5, Radius = 45,
                        NearValue = 100, FarValue = 0, Falloff = FalloffCurve.Area },
                    new NoiseField { Name = "Ragged edge", Scale = 12, NearValue = 115, FarValue = 85 } }
            };
        }

        /// <summary>
        /// The name is the file name without its extension, for example "Fins.swpattern" lists as
        /// "Fins", and the path is the full file path, ready to be opened.
        /// </summary>
        public static IEnumerable<(string Name, string Path)> User()
        {
            // A missing folder yields an empty list rather than an error, and the folder is not
            // created here.
            if (!Directory.Exists(UserFolder)) return Enumerable.Empty<(string, string)>();
            // GetFiles runs at once and searches only the top folder, not subfolders, but the sort
            // is deferred until the result is enumerated. Names are compared ignoring case under
            // the current culture, so "alpha" and "Beta" list in alphabetical order.
            return Directory.GetFiles(UserFolder, "*.swpattern")
                .Select(p => (Name: Path.GetFileNameWithoutExtension(p), Path: p))
                .OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase);
        }
    }
}
