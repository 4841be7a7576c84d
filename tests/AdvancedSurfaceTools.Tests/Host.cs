using System.IO;
using System.Runtime.CompilerServices;
using HostStandIn;

namespace AdvancedSurfaceTools.Tests
{
    /// <summary>The host as a test starts it: the stand-in app, a part from stubs/parts, the add-in connected.</summary>
    static class TestHost
    {
        /// <summary>The repository's root, found from this file's own path.</summary>
        public static string Root([CallerFilePath] string here = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here), "..", ".."));

        public static App Start(string part, out PartDocument doc)
        {
            var app = new App();
            doc = app.Open(Path.Combine(Root(), "stubs", "parts", part + ".part"));
            new AddIn().ConnectToSW(app, 1);
            return app;
        }
    }
}
