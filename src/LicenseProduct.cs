using System;

namespace AdvancedSurfaceTools
{
    // One product: its licence id, its name for dialogs, where to buy it, and which modules are in it.
    public sealed class LicenseProduct
    {
        public string Id;                  // the licence id
        public string Name;                // shown in dialogs
        public string BuyUrl;              // the product's page
        /// <summary>
        /// The module list is compared by value with IndexOf; an empty array covers nothing, unlike
        /// null, which covers everything.
        /// </summary>
        public LicenseModule[] Modules;   // null = everything (a FULL licence); otherwise exactly these

        // whether a licence for this product has the module
        public bool Covers(LicenseModule m) { return Modules == null || Array.IndexOf(Modules, m) >= 0; }
    }
}
