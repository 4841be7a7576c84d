/*
 * The file formats Render Export writes, as the numbers RenderExportSettings.FileType stores: the
 * save dialog's 1-based filter index.
 */
namespace AdvancedSurfaceTools
{
    public static class RenderFileType
    {
        public const int Fbx = 1;
        public const int Gltf = 2;
    }
}
