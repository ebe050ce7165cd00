// Stand-in for Unity's ImageConversion module, in an assembly of that name because the mod looks
// the type up by its assembly-qualified name. LoadImage reads a PNG's size from its header and
// sizes the texture to it; no pixels are decoded.
namespace UnityEngine
{
    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            // A PNG starts with an 8-byte signature, then the IHDR chunk: length, "IHDR", width, height.
            if (tex == null || data == null || data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            int width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            int height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return tex.Reinitialize(width, height);
        }
    }
}
