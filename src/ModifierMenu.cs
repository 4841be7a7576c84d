/*
 * Builds the list of modifier entries for one editor scope, and turns that list into a drop-down
 * with plain sources at the top level and recipes in a sub-menu. Entries builds the list, with
 * each entry's factory and applies test closed over the scope. Build adds one menu item per entry
 * and returns an update action that re-runs every applies test against the context; the drop-down
 * also runs it each time it opens. Clicking an item calls Create, which makes the modifier (or
 * reads an image), gives it a default name and hands it to the context's Add callback. Find looks
 * up an entry again from a saved label.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// The Modifiers menu, one list behind the three editors (pattern, geo
    /// pattern and displacement). Each editor filters it to the kinds that
    /// mean something there.
    /// </summary>
    internal static class ModifierMenu
    {
        /// <summary>
        /// What the menu offers an editor.
        /// </summary>
        internal sealed class Entry
        {
            /// <summary>
            /// Shown as the menu text and matched by Find, so entries in one scope should keep
            /// distinct labels.
            /// </summary>
            public string Label;
            /// <summary>
            /// Prefix of the default name Create gives, e.g. "Noise 3".
            /// </summary>
            public string Kind;
            public PanelGlyph Glyph;
            /// <summary>
            /// Set only through the recipe helper; Build puts such entries in the Recipes sub-menu
            /// and not at the top level.
            /// </summary>
            public bool Recipe;
            /// <summary>
            /// Only the image entry sets this; its Make is null, so Create must take the file
            /// branch for it.
            /// </summary>
            public bool FromFile;
            // Builds the modifier with its defaults; unused for an entry
            // whose modifier comes from a file.
            public Func<ModifierMenuContext, Modifier> Make;
            // Whether the entry is offered in the current context.
            public Func<ModifierMenuContext, bool> Applies = _ => true;
        }

        /// <summary>
        /// Builds a new list on every call; list order is menu order and is also the order Find
        /// searches in.
        /// </summary>
        internal static List<Entry> Entries(EditorScope scope)
        {
            var pattern = scope == EditorScope.Pattern;
            var geo = scope == EditorScope.Geo;
            // Default near value: 40 under a pattern and 0 in the other two editors, paired with a
            // far value of 100.
            var near0 = pattern ? 40 : 0;
            const double far0 = 100;
            var displace = scope == EditorScope.Displace;
            var list = new List<Entry>();
            // Flat gates the sources placed at the view centre; anySource also admits a model
            // context, for sources that need no drawn position.
            Func<ModifierMenuContext, bool> flat = c => c.Flat();
            Func<ModifierMenuContext, bool> anySource = c => c.Flat() || c.Model();
            // Makes an entry, adds it to the list and returns it, so a caller can set further
            // fields such as FromFile; a null applies keeps the default that always offers the
            // entry.
            Entry o(string label, string kind, PanelGlyph glyph,
                Func<ModifierMenuContext, Modifier> make,
                Func<ModifierMenuContext, bool> applies = null)
            {
                var e = new Entry { Label = label, Kind = kind, Glyph = glyph, Make = make };
                if (applies != null) e.Applies = applies;
                list.Add(e);
                return e;
            }
            Modifier point(ModifierMenuContext c)
            {
                // Under a pattern the near value is 30, not near0, so a point source runs 30 to
                // 100 there and 0 to 100 elsewhere.
                var p = c.Centre();
                return new PointAttractor
                {
                    X = p.X, Y = p.Y, Radius = 30,
                    NearValue = pattern ? 30 : near0, FarValue = far0
                };
            }
            Modifier rect(ModifierMenuContext c)
            {
                var p = c.Centre();
                // A 30 by 20 box centred on the view: with the centre at (50, 50) it spans (35,
                // 40) to (65, 60). Only a displacement gets a feather of 3. KeepOut then marks it
                // as an exclusion for this scope.
                return KeepOut(new RectRegion
                {
                    X1 = p.X - 15, Y1 = p.Y - 10, X2 = p.X + 15, Y2 = p.Y + 10,
                    Feather = displace ? 3 : 0
                }, scope);
            }
            Modifier polygon(ModifierMenuContext c)
            {
                var m = PolygonRegion.Start(c.Centre(), 30);
                m.Feather = displace ? 3 : 0;
                return KeepOut(m, scope);
            }
            Modifier line(ModifierMenuContext c)
            {
                // A 60-long line from the centre; outside a pattern the distance is set to 10,
                // under a pattern it keeps what DrawnCurve.Line gives.
                var m = DrawnCurve.Line(c.Centre(), 60);
                if (!pattern) m.Distance = 10;
                m.NearValue = near0; m.FarValue = far0;
                return m;
            }
            Modifier gradient(ModifierMenuContext c)
            {
                var p = c.Centre();
                // A horizontal gradient 80 wide, centre ± 40. A pattern runs it from 100 down to
                // 30; the other editors run it from 30 up to 100.
                return new LinearGradient
                {
                    X1 = p.X - 40, Y1 = p.Y, X2 = p.X + 40, Y2 = p.Y,
                    NearValue = pattern ? 100 : 30, FarValue = pattern ? 30 : 100
                };
            }
            Modifier edge(ModifierMenuContext c) => new EdgeDistance
            {
                Distance = 10, NearValue = near0, FarValue = far0,
                MeasuredFrom = EdgeMeasure.Margin
            };
            Modifier noise(ModifierMenuContext c)
            {
                // A pattern keeps the noise's default scale and runs 110 to 40; the other editors
                // use scale 20 and run 130 to 30.
                return pattern
                    ? (Modifier)new NoiseField { NearValue = 110, FarValue = 40 }
                    : new NoiseField { Scale = 20, NearValue = 130, FarValue = 30 };
            }
            Modifier formula(ModifierMenuContext c) => new FormulaField
            {
                NearValue = 100, FarValue = pattern ? 40 : 0
            };

            o("Point / circle", "Point", PanelGlyph.SourcePoint, point, flat);
            o("Rectangle", "Rectangle", PanelGlyph.SourceRect, rect, flat);
            o("Polygon", "Polygon", PanelGlyph.SourcePolygon, polygon, flat);
            o("Line / curve", "Curve", PanelGlyph.SourceCurve, line, flat);
            o("Gradient", "Gradient", PanelGlyph.SourceGradient, gradient, flat);
            o("Edge distance", "Edge distance", PanelGlyph.SourceEdge, edge, anySource);
            o("Noise", "Noise", PanelGlyph.SourceNoise, noise);
            // No factory here: Create reads the image from a file when the item is clicked.
            o("Image…", "Image", PanelGlyph.Image, null, flat).FromFile = true;
            o("Formula", "Formula", PanelGlyph.SourceFormula, formula, anySource);
            // A field read off the part's geometry; not offered for a
            // displacement.
            if (!displace)
            o("Part geometry (curvature, draft, height)", "Part",
                PanelGlyph.SourcePart, c => new SurfaceField
                {
                    Quantity = SurfaceQuantity.Curvature,
                    From = 0, To = 20, NearValue = pattern ? 40 : 20, FarValue = 100
                });
            // Offered only when the context reports generator curves, since it takes the first of
            // them as its generator.
            if (pattern)
                o("Distance to generator curves", "Curve distance",
                    PanelGlyph.SourceGenCurves, c => new CurveDistance
                    {
                        Generator = c.FirstGenerator(), Distance = 10,
                        NearValue = 40, FarValue = 100
                    }, c => c.Generative());

            // Recipes: a source with what it affects and its values already
            // set, listed after the sources.
            Entry recipe(string label, string kind, PanelGlyph glyph,
                Func<ModifierMenuContext, Modifier> make,
                Func<ModifierMenuContext, bool> applies = null)
            {
                // Same as o, but the entry is flagged as a recipe, so it lands in the sub-menu
                // after all the sources.
                var e = o(label, kind, glyph, make, applies);
                e.Recipe = true;
                return e;
            }
            // The applies test reads as (neither pattern nor geo) or the context offers KeepOut,
            // and in every case the context must be flat. So a displacement offers it whenever the
            // context is flat; the other two also need KeepOut to be an offered target. Radius is
            // 3 for a displacement and 0 otherwise.
            recipe("Keep out a circle", "Keep-out", PanelGlyph.SourceCircle,
                c =>
                {
                    var p = c.Centre();
                    return KeepOut(new PointAttractor
                    {
                        X = p.X, Y = p.Y, Core = 10, Radius = displace ? 3 : 0
                    }, scope);
                },
                c => (!pattern && !geo || c.Offers(pattern ? ModifierTarget.KeepOut : (object)GeoTarget.KeepOut)) && c.Flat());
            // Recipes that move, twist, space or hide the pattern's shapes.
            if (pattern)
            {
                // Each pattern recipe below is shown only when the context offers its target,
                // except the draft recipe, which has no applies test and is always shown under a
                // pattern.
                recipe("Pull toward a point (moves the shapes)", "Pull",
                    PanelGlyph.SourcePoint, c =>
                    {
                        var p = c.Centre();
                        // A negative near value (-3) fading to 0 at radius 30 is the setting this
                        // recipe uses to move shapes toward the point.
                        return new PointAttractor()
                        {
                            X = p.X, Y = p.Y, Radius = 30,
                            Target = ModifierTarget.Push, NearValue = -3, FarValue = 0
                        };
                    }, c => c.Offers(ModifierTarget.Push));
                recipe("Twist about a point", "Twist", PanelGlyph.SourcePoint, c =>
                {
                    var p = c.Centre();
                    return new PointAttractor()
                    {
                        X = p.X, Y = p.Y, Radius = 30,
                        Target = ModifierTarget.Twist, NearValue = 30, FarValue = 0
                    };
                }, c => c.Offers(ModifierTarget.Twist));
                recipe("Rows follow a curve", "Follow", PanelGlyph.SourceCurve, c =>
                {
                    // Distance 30 and near 100 to far 0 set how far from the drawn curve the rows
                    // are steered.
                    var m = DrawnCurve.Start(c.Centre(), 80);
                    m.Target = ModifierTarget.Follow;
                    m.NearValue = 100; m.FarValue = 0; m.Distance = 30;
                    return m;
                }, c => c.Offers(ModifierTarget.Follow));
                recipe("Denser at a point (spacing)", "Denser", PanelGlyph.SourcePoint,
                    c =>
                    {
                        var p = c.Centre();
                        // No radius is set here; spacing runs from 40 near the point to 120 away
                        // from it.
                        return new PointAttractor()
                        {
                            X = p.X, Y = p.Y,
                            Target = ModifierTarget.Spacing, NearValue = 40, FarValue = 120
                        };
                    }, c => c.Offers(ModifierTarget.Spacing));
                // No shapes where the wall is steep: a draft field along +Y,
                // from 10° down to 0°, driving visibility.
                recipe("No shapes on steep walls (draft, pull +Y)", "Draft",
                    PanelGlyph.SourcePart, c => new SurfaceField
                    {
                        Quantity = SurfaceQuantity.Draft,
                        Axis = ModelAxis.Y, From = 10, To = 0,
                        NearValue = 0, FarValue = 100, Target = ModifierTarget.Visibility
                    });
            }
            else if (geo)
            {
                // The two "Grow" recipes never show together: this one needs a flat context, the
                // next one needs a non-flat model.
                recipe("Grow across the faces (gradient → height)", "Grow",
                    PanelGlyph.SourceGradient, c =>
                    {
                        var p = c.Centre();
                        return new LinearGradient
                        {
                            X1 = p.X - 40, Y1 = p.Y, X2 = p.X + 40, Y2 = p.Y,
                            NearValue = 0, FarValue = 100, GeoEffect = GeoTarget.Height
                        };
                    }, flat);
                // Height along Y from -30 to 30 maps to 100 down to 0.
                recipe("Grow along an axis (position → height)", "Grow",
                    PanelGlyph.SourcePart, c => new SurfaceField
                    {
                        Quantity = SurfaceQuantity.Height, Axis = ModelAxis.Y,
                        From = -30, To = 30, NearValue = 100, FarValue = 0,
                        GeoEffect = GeoTarget.Height
                    }, c => !c.Flat() && c.Model());
                // Offered only when ApexX is an offered effect and the context is flat, because
                // the point sits at the view centre.
                recipe("Lean towards a point (apex shift)", "Lean",
                    PanelGlyph.SourcePoint, c =>
                    {
                        var p = c.Centre();
                        return new PointAttractor()
                        {
                            X = p.X, Y = p.Y, Radius = 40,
                            NearValue = 30, FarValue = 0, GeoEffect = GeoTarget.ApexX
                        };
                    }, c => c.Offers(GeoTarget.ApexX) && c.Flat());
                recipe("Thin out (noise → visibility)", "Thin out", PanelGlyph.SourceNoise,
                    c => new NoiseField
                    {
                        Scale = 20, NearValue = 100, FarValue = 30,
                        GeoEffect = GeoTarget.Visibility
                    }, c => c.Offers(GeoTarget.Visibility));
                // Same push settings as the pattern's Pull, set through GeoEffect instead of
                // Target.
                recipe("Pull toward a point (moves the cells)", "Pull",
                    PanelGlyph.SourcePoint, c =>
                    {
                        var p = c.Centre();
                        return new PointAttractor()
                        {
                            X = p.X, Y = p.Y, Radius = 30,
                            NearValue = -3, FarValue = 0, GeoEffect = GeoTarget.Push
                        };
                    }, c => c.Offers(GeoTarget.Push));
                // A signed height in mm, given by a formula of the position.
                recipe("Layer formula (mm added at every point)", "Layer",
                    PanelGlyph.SourceFormula, c => new LayerFormula
                    {
                        Formula = "0.3 * sin(2*pi*x/20)"
                    }, c => c.Offers(GeoTarget.Layer));
            }
            else
            {
                // Displacement recipes: amplitude, added height, push and twist.
                recipe("Fade in / out (gradient → amplitude)", "Fade",
                    PanelGlyph.SourceGradient, c =>
                    {
                        // A displacement's recipes have no applies test, so in this scope they are
                        // always shown and the Recipes sub-menu never hides.
                        var p = c.Centre();
                        return new LinearGradient
                        {
                            X1 = p.X - 40, Y1 = p.Y, X2 = p.X + 40, Y2 = p.Y,
                            NearValue = 0, FarValue = 100
                        };
                    });
                recipe("Bulge (point → added height +1 mm)", "Bulge", PanelGlyph.SourcePoint,
                    c =>
                    {
                        var p = c.Centre();
                        // Near value 1 at the point fading to 0 at radius 20, as the label's +1
                        // mm.
                        return new PointAttractor()
                        {
                            X = p.X, Y = p.Y, Radius = 20,
                            Effect = DisplaceTarget.Height, NearValue = 1, FarValue = 0
                        };
                    });
                recipe("Pull toward a point (moves the image)", "Pull", PanelGlyph.SourcePoint,
                    c =>
                    {
                        var p = c.Centre();
                        return new PointAttractor()
                        {
                            X = p.X, Y = p.Y, Radius = 30,
                            Effect = DisplaceTarget.Push, NearValue = -3, FarValue = 0
                        };
                    });
                recipe("Twist about a point", "Twist", PanelGlyph.SourcePoint, c =>
                {
                    var p = c.Centre();
                    return new PointAttractor()
                    {
                        X = p.X, Y = p.Y, Radius = 30,
                        Effect = DisplaceTarget.Twist, NearValue = 30, FarValue = 0
                    };
                });
            }
            // The list holds the shared sources in fixed order, the scope-only sources, then the
            // recipes.
            return list;
        }

        /// <summary>
        /// The exclusion apply, whichever editor it came from — under a
        /// pattern KeepOut is a target, under a geo pattern and a
        /// displacement it is the effect.
        /// </summary>
        internal static Modifier KeepOut(Modifier m, EditorScope scope)
        {
            // Changes the passed modifier in place and returns that same instance; pattern is the
            // fallback for any scope that is neither displacement nor geo.
            if (scope == EditorScope.Displace) m.Effect = DisplaceTarget.KeepOut;
            else if (scope == EditorScope.Geo) m.GeoEffect = GeoTarget.KeepOut;
            else m.Target = ModifierTarget.KeepOut;
            return m;
        }

        /// <summary>
        /// Fills the button's drop-down. The returned action updates which
        /// entries are shown; it also runs each time the drop-down opens,
        /// since which entries apply depends on the current context.
        /// </summary>
        public static System.Action Build(ToolStripDropDownButton menu, ModifierMenuContext ctx)
        {
            // Entries is read once here, so items and their factories are fixed for the life of
            // this menu; only their visibility changes later.
            var entries = Entries(ctx.Scope);
            int iconSize = PanelChrome.IconSize(menu.Font);
            var recipes = new ToolStripMenuItem("Recipes")
            {
                Image = PanelChrome.Glyph(PanelGlyph.Recipe, iconSize),
                ToolTipText = "Ready-made uses: a source with what it affects and its values set"
            };
            // Pairs each item with its entry so the update action can re-test it without searching
            // the menu.
            var shown = new List<(ToolStripItem Item, Entry Entry)>();
            foreach (var e in entries)
            {
                // Each pass of the foreach captures its own e, so every item creates its own
                // entry's modifier when clicked.
                var item = new ToolStripMenuItem(e.Label, PanelChrome.Glyph(e.Glyph, iconSize),
                    (_, __) => Create(e, ctx, add: true));
                if (e.Recipe) recipes.DropDownItems.Add(item);
                else menu.DropDownItems.Add(item);
                shown.Add((item, e));
            }
            // The separator and Recipes sub-menu go after all source items, so recipes always come
            // last.
            menu.DropDownItems.Add(new ToolStripSeparator());
            menu.DropDownItems.Add(recipes);
            // The applies filter — content may change after the panel is
            // built, so it runs when the drop-down opens, and the recipes
            // sub-menu hides when none of its entries applies.
            System.Action update = () =>
            {
                foreach (var t in shown) t.Item.Visible = t.Entry.Applies(ctx);
                // The sub-menu is hidden only when every recipe fails its applies test.
                recipes.Visible = shown.Any(x => x.Entry.Recipe && x.Entry.Applies(ctx));
            };
            // Running on each opening picks up context changes after the panel was built; the
            // returned action lets the caller refresh at other times too.
            menu.DropDownOpening += (_, __) => update();
            return update;
        }

        /// <summary>
        /// Creates the entry's modifier, names it if it has no name, and
        /// adds it when asked. Null when no image was read from a file.
        /// </summary>
        internal static Modifier Create(Entry e, ModifierMenuContext ctx, bool add)
        {
            Modifier m;
            if (e.FromFile)
            {
                // The file read gets the outline, view centre and status callback from the
                // context; a null image means nothing was read, so nothing is named or added.
                var img = ModifierUi.ImageFromFile(ctx.Outline(), ctx.Centre(), ctx.Status);
                if (img == null) return null;
                // Image defaults: near 100, far 30 under a pattern and 0 otherwise.
                img.NearValue = 100; img.FarValue = ctx.Scope == EditorScope.Pattern ? 30 : 0;
                m = img;
            }
            else m = e.Make(ctx);
            // A name set by the factory is kept; otherwise the name uses the current count, e.g.
            // two existing modifiers give "Formula 3".
            if (string.IsNullOrEmpty(m.Name))
                m.Name = $"{e.Kind} {ctx.Count() + 1}";
            // With add false, or no Add callback on the context, the modifier is only built and
            // returned.
            if (add) ctx.Add?.Invoke(m);
            return m;
        }

        /// <summary>
        /// The entry a saved label names — an exact match first, otherwise
        /// the first entry whose label starts with it.
        /// </summary>
        internal static Entry Find(EditorScope scope, string label)
            => Entries(scope).FirstOrDefault(e => e.Label == label)
               ?? Entries(scope).FirstOrDefault(e => e.Label.StartsWith(label, StringComparison.Ordinal));
    }
}
