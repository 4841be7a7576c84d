using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    // The catalogue, and nothing else. Which tools belong to which module, and which product unlocks
    // which module, lives here — together nowhere else. Moving a tool between modules, or adding a
    // module, touches this file and nothing in the tools.
    //
    // `Suite` is the product whose one key opens every module; each module is also sold on its own.
    public static class LicenseCatalog
    {
        public const string SuiteName = "VelleRel Suite";

        // The suite's identity: the saved licence file marks its keys with this id.
        public const string SuiteId = "SUITE_PRODUCT_ID";
        private const string Pricing = "https://store.example/pricing";

        public static readonly LicenseProduct Suite = new LicenseProduct
        {
            Id = SuiteId,
            Name = SuiteName,
            BuyUrl = Pricing,
            Modules = null,
        };

        /// <summary>
        /// `Product` and `ProductOf` search in this order; a product with `Modules` left null is
        /// taken as the suite wherever the rules look for one.
        /// </summary>
        public static readonly LicenseProduct[] Products = new[]
        {
            Suite,

            new LicenseProduct { Id = "PATTERNS_PRODUCT_ID", Name = "Advanced Patterns",
                BuyUrl = Pricing + "#patterns", Modules = new[] { LicenseModule.Patterns } },
            new LicenseProduct { Id = "SURFACING_PRODUCT_ID", Name = "Advanced Surfacing",
                BuyUrl = Pricing + "#surfacing", Modules = new[] { LicenseModule.Surfacing } },
            new LicenseProduct { Id = "SKETCHING_PRODUCT_ID", Name = "Advanced Sketching",
                BuyUrl = Pricing + "#sketching", Modules = new[] { LicenseModule.Sketching } },
        };

        // Every module there is, for the checks that go over all of them.
        public static readonly LicenseModule[] Modules = new[]
        {
            LicenseModule.Patterns, LicenseModule.Surfacing, LicenseModule.Sketching,
        };

        // The product a key was bought for.
        public static LicenseProduct Product(string id)
        {
            return string.IsNullOrEmpty(id) ? null
                : Products.FirstOrDefault(p => p.Id == id);
        }

        // The product that sells exactly this one module.
        public static LicenseProduct ProductOf(LicenseModule m)
        {
            // Throws when no product sells exactly this module alone, so every value in `Modules`
            // needs a one-module product in `Products`.
            return Products.First(p => p.Modules != null && p.Modules.Length == 1 && p.Modules[0] == m);
        }

        public static string ModuleName(LicenseModule m)
        {
            return ProductOf(m).Name;
        }

        // Every tool asks for its module. Which tool belongs to which lives here and only here.
        // A tool mapped to `null` needs no module.
        private static readonly Dictionary<string, LicenseModule?> Tools
            = new Dictionary<string, LicenseModule?>(System.StringComparer.OrdinalIgnoreCase)
        {
            { "Pattern Mapper",        LicenseModule.Patterns },
            { "Surface Displace",      LicenseModule.Patterns },
            { "Geometric Surface",     LicenseModule.Patterns },
            { "Advanced Surface",      LicenseModule.Surfacing },
            { "Unwrap",                LicenseModule.Surfacing },
            { "Surface Wrap",          LicenseModule.Surfacing },
            { "Split Body",            LicenseModule.Surfacing },
            { "Retract Surface",       LicenseModule.Surfacing },
            { "Continuity Check",      LicenseModule.Surfacing },
            { "Sketch Blend",          LicenseModule.Sketching },
            { "Arc Polygon",           LicenseModule.Sketching },
            { "Clean DXF Import",      LicenseModule.Sketching },
            { "Clean Sketch",          LicenseModule.Sketching },
            { "Render Export",         null },
        };

        public static bool TryModule(string tool, out LicenseModule? module)
        {
            // A null tool name is looked up as "" and so is not found; found or not is the only
            // answer, and a tool mapped to null is found with a null module.
            return Tools.TryGetValue(tool ?? "", out module);
        }

        public static IEnumerable<string> ToolsOf(LicenseModule? m)
        {
            // Passing null lists the tools that need no module; matching ignores case only in
            // lookup, not here.
            return Tools.Where(p => p.Value == m).Select(p => p.Key);
        }
    }
}
