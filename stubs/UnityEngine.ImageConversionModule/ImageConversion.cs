// Stand-in for Unity's ImageConversion module, in its own assembly as in the engine: decodes PNG (and the other
// formats StbImageSharp reads) into a Texture2D's pixels, rows bottom first as the engine holds them.
using StbImageSharp;

namespace UnityEngine
{
    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            ImageResult img;
            try { img = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch { return false; }
            if (img == null || img.Width <= 0 || img.Height <= 0) return false;
            tex.Reinitialize(img.Width, img.Height, TextureFormat.RGBA32, true);
            var px = new Color32[img.Width * img.Height];
            for (int y = 0; y < img.Height; y++)
                for (int x = 0; x < img.Width; x++)
                {
                    int s = ((img.Height - 1 - y) * img.Width + x) * 4;
                    px[y * img.Width + x] = new Color32(img.Data[s], img.Data[s + 1], img.Data[s + 2], img.Data[s + 3]);
                }
            tex.SetPixels32(px);
            tex.Apply(true, markNonReadable);
            return true;
        }
    }
}
