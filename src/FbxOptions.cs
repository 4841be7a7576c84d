/*
 * Settings for FbxWriter.Write: base folder for relative texture paths, UV output, unit size.
 */
namespace AdvancedSurfaceTools
{
    public sealed class FbxOptions
    {
        public string BaseDir;             // folder texture file paths are made relative to
        public bool Uvs = true;
        public double MmPerUnit = 1.0;     // geometry unit scaling
    }
}
