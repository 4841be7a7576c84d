using System.IO;
using System.Linq;
using HostStandIn;
using Xunit;

namespace AdvancedSurfaceTools.Tests
{
    /// <summary>The add-in loads into the host and unloads again.</summary>
    public class AddInTests
    {
        [Fact]
        public void ConnectAddsTheCommandsAndDisconnectTakesThemAway()
        {
            var app = new App();
            var addin = new AddIn();
            Assert.True(addin.ConnectToSW(app, 7));

            var group = app.Commands.Group(47110);
            Assert.NotNull(group);
            // Items whose MenuTBOption is 0 are not counted as tools. The group must hold exactly
            // 17 tools plus a zero-option item whose callback is "NoCommand".
            var tools = group.Items.Where(i => i.MenuTBOption != 0).ToList();
            Assert.Equal(17, tools.Count);
            Assert.Contains(group.Items, i => i.MenuTBOption == 0 && i.Callback == "NoCommand");
            // the host calls each callback by its name on the add-in
            Assert.All(group.Items.SelectMany(i => new[] { i.Callback, i.Enable }),
                name => Assert.NotNull(typeof(AddIn).GetMethod(name, System.Type.EmptyTypes)));
            // Each icon path must exist on disk. The path is the failure message, so a missing
            // file is named.
            Assert.All((string[])group.IconList, file => Assert.True(File.Exists(file), file));

            var tab = Assert.Single(app.Commands.Tabs);
            // The four tab boxes hold 3, 7, 4 and 3 ids, which is 17 in all. The next check
            // confirms that they are exactly the tools' ids, compared after sorting.
            Assert.Equal(new[] { 3, 7, 4, 3 }, tab.Boxes.Select(b => b.Ids.Length));
            Assert.Equal(tools.Select(i => i.CommandId).OrderBy(x => x), tab.Boxes.SelectMany(b => b.Ids).OrderBy(x => x));
            Assert.Equal(new[] { "OpenBlend", "DissolveBlend" }, app.PopupItems.Select(p => p.Callback));
            Assert.All(new[] { 0, 1, 2, 3, 4, 9, 10, 11 }, index => Assert.True(
                File.Exists(Path.Combine(AppPaths.FeatureIcons, "feature" + index + "_regular.bmp")), "feature icon " + index));

            Assert.True(addin.DisconnectFromSW());
            Assert.Empty(app.Commands.Groups);
            Assert.Empty(app.Commands.Tabs);
            Assert.Empty(app.PopupItems);
        }
    }
}
