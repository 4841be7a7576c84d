using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using HostStandIn;
using Xunit;

namespace AdvancedSurfaceTools.Tests
{
    /// <summary>Render Export writes the part's bodies as a .glb with their appearances (colours and images) as materials and packed UVs.</summary>
    public class RenderExportTests
    {
        [Fact]
        public void BodiesGoOutWithTheirAppearancesAndPackedUvs()
        {
            var app = TestHost.Start("render", out _);
            new RenderExportSettings { ShowFile = false }.Save();   // the settings a new user has, without opening a file browser

            RenderExport.Run(app);   // nothing picked: every body
            var glb = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".glb");
            TestHost.InDialog(() =>
            {
                app.Page.Ok();
                for (int i = 0; i < 500 && !app.Messages.Any(); i++) { Application.DoEvents(); Thread.Sleep(10); }
            }, form =>
            {
                TestHost.All(form).OfType<ComboBox>().Single(c => c.Text == "render.fbx").Text = glb;
                TestHost.All(form).OfType<Button>().Single(b => b.Text == "Save").PerformClick();
            });
            Assert.StartsWith("Render Export: " + Path.GetFileName(glb) + " written", Assert.Single(app.Messages));

            var bytes = File.ReadAllBytes(glb);
            File.Delete(glb);
            Assert.Equal("glTF", Encoding.ASCII.GetString(bytes, 0, 4));
            Assert.Equal(bytes.Length, BitConverter.ToInt32(bytes, 8));
            int jsonLength = BitConverter.ToInt32(bytes, 12);
            var gltf = (Dictionary<string, object>)MiniJson.Parse(Encoding.UTF8.GetString(bytes, 20, jsonLength));
            int binStart = 20 + jsonLength + 8;
            List<object> L(object o, string name) => (List<object>)((Dictionary<string, object>)o)[name];
            object At(object o, string name) => ((Dictionary<string, object>)o)[name];

            // the materials are the appearances in use, each body's mesh takes its own: the block red, the post blue
            var materials = L(gltf, "materials");
            Assert.Equal(new[] { new[] { 200, 30, 30 }, new[] { 40, 60, 220 } }, materials.Select(m => L(At(m, "pbrMetallicRoughness"), "baseColorFactor")
                .Take(3).Select(c => (int)Math.Round((double)c * 255)).ToArray()));
            Assert.Equal(new object[] { 0.0, 1.0 }, L(gltf, "meshes").Select(m => At(L(m, "primitives").Single(), "material")));
            // the post's appearance image goes into the file as it is
            int I(object o, string name) => (int)(double)At(o, name);
            var texture = L(gltf, "textures")[I(At(At(materials[1], "pbrMetallicRoughness"), "baseColorTexture"), "index")];
            var image = L(gltf, "bufferViews")[I(L(gltf, "images")[I(texture, "source")], "bufferView")];
            Assert.Equal(File.ReadAllBytes(Path.Combine(TestHost.Root(), "src", "Brand", "icon-suite.png")), bytes.Skip(binStart + I(image, "byteOffset")).Take(I(image, "byteLength")));

            float[] Uvs(object primitive, string set)
            {
                var accessor = L(gltf, "accessors")[(int)(double)At(At(primitive, "attributes"), set)];
                var view = L(gltf, "bufferViews")[(int)(double)At(accessor, "bufferView")];
                var f = new float[2 * (int)(double)At(accessor, "count")];
                Buffer.BlockCopy(bytes, binStart + (int)(double)At(view, "byteOffset"), f, 0, 4 * f.Length);
                return f;
            }
            foreach (var mesh in L(gltf, "meshes"))
                Assert.All(Uvs(L(mesh, "primitives").Single(), "TEXCOORD_0"), uv => Assert.InRange(uv, 0f, 1f));
            // the true-size set: 100 mm to a repeat, so the block's 100 mm side spans one
            var block = Uvs(L(L(gltf, "meshes")[0], "primitives").Single(), "TEXCOORD_1");
            var us = block.Where((_, i) => i % 2 == 0).ToArray();
            Assert.Equal(1.0, us.Max() - us.Min(), 3);
        }
    }
}
