/*
 * Maps sellable products to the modules they unlock and each tool name to the module it needs. A
 * product with a null module list covers every module, while a tool mapped to null needs none.
 * Products are found by exact id, a module is named through the product that sells it alone, and
 * tool lookups ignore case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;

namespace AdvancedSurfaceTools
{
    /// <summary>What the suite sells, with the ids the VelleRel server signs
    /// its answers with. Matched on the id inside the token, never on the
    /// product's display name, which is text a vendor may reword.</summary>
    public sealed class LicenseProduct
    {
        public string Id, Name, BuyUrl;
        public LicenseModule[] Modules;     // null for the suite: entitles every module
        /// <summary>
        /// A null list also covers modules added later; otherwise the array is searched linearly.
        /// </summary>
        public bool Covers(LicenseModule m) { return Modules == null || Array.IndexOf(Modules, m) >= 0; }
    }

    public static class LicenseCatalog
    {
        public const string SuiteName = "VelleRel Suite";
        public const string SuiteId = "<SUITE_PRODUCT_ID>";
        const string Pricing = "https://www.vellerel.example/pricing";

        public static readonly LicenseProduct Suite = new LicenseProduct
        { Id = SuiteId, Name = SuiteName, BuyUrl = Pricing, Modules = null };

        /// <summary>
        /// The suite comes first, so Product(id) checks it first, and ProductOf always skips it
        /// because its Modules is null.
        /// </summary>
        public static readonly LicenseProduct[] Products = new[]
        {
            Suite,
            new LicenseProduct { Id = "<PATTERNS_PRODUCT_ID>",  Name = "Advanced Patterns",  BuyUrl = Pricing + "#patterns",  Modules = new[] { LicenseModule.Patterns } },
            new LicenseProduct { Id = "<SURFACING_PRODUCT_ID>", Name = "Advanced Surfacing", BuyUrl = Pricing + "#surfacing", Modules = new[] { LicenseModule.Surfacing } },
            new LicenseProduct { Id = "<SKETCHING_PRODUCT_ID>", Name = "Advanced Sketching", BuyUrl = Pricing + "#sketching", Modules = new[] { LicenseModule.Sketching } },
        };

        public static readonly LicenseModule[] Modules = { LicenseModule.Patterns, LicenseModule.Surfacing, LicenseModule.Sketching };

        /// <summary>Every tool, and the module it waits on. Null is free.</summary>
        static readonly Dictionary<string, LicenseModule?> Tools = new Dictionary<string, LicenseModule?>(StringComparer.OrdinalIgnoreCase)
        {
            { "Pattern Mapper", LicenseModule.Patterns }, { "Surface Displace", LicenseModule.Patterns }, { "Geometric Surface", LicenseModule.Patterns },
            { "Advanced Surface", LicenseModule.Surfacing }, { "Unwrap", LicenseModule.Surfacing }, { "Surface Wrap", LicenseModule.Surfacing },
            { "Split Body", LicenseModule.Surfacing }, { "Retract Surface", LicenseModule.Surfacing }, { "Continuity Check", LicenseModule.Surfacing },
            { "Sketch Blend", LicenseModule.Sketching }, { "Arc Polygon", LicenseModule.Sketching }, { "Clean DXF Import", LicenseModule.Sketching }, { "Clean Sketch", LicenseModule.Sketching },
            { "Blend Curves", LicenseModule.Surfacing },
            { "Render Export", null },
        };

        /// <summary>
        /// A null or empty id returns null without searching; ids compare ordinally and
        /// case-sensitively, so an unknown id also gives null.
        /// </summary>
        public static LicenseProduct Product(string id)
            => string.IsNullOrEmpty(id) ? null : Products.FirstOrDefault(p => p.Id == id);
        /// <summary>
        /// Throws InvalidOperationException when no product lists exactly this one module, and
        /// never returns a product that bundles two.
        /// </summary>
        public static LicenseProduct ProductOf(LicenseModule m)
            => Products.First(p => p.Modules != null && p.Modules.Length == 1 && p.Modules[0] == m);
        public static string ModuleName(LicenseModule m) => ProductOf(m).Name;

        /// <summary>The module a tool waits on, or false for a tool the catalog does not
        /// name — which is gated, so a forgotten entry fails closed rather than open.</summary>
        public static bool TryModule(string tool, out LicenseModule? module) => Tools.TryGetValue(tool ?? "", out module);
        /// <summary>
        /// TryModule returns false for an unlisted tool and true with a null module for a free one,
        /// while ToolsOf(null) lists the free tools; the query runs again each time it is
        /// enumerated.
        /// </summary>
        public static IEnumerable<string> ToolsOf(LicenseModule? m) => Tools.Where(p => p.Value == m).Select(p => p.Key);
    }
}
