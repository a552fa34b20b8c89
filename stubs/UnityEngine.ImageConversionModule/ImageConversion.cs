// Stand-in for Unity's ImageConversion module: PNG and JPEG decoding handed on to the StbImageSharp package.
using System;
using System.Linq;
using StbImageSharp;

namespace UnityEngine
{
    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            ImageResult image;
            try
            {
                image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            tex.Reinitialize(image.Width, image.Height);
            // Unity's row 0 is the bottom of the image; the decoder's is the top.
            var pixels = Enumerable.Range(0, image.Width * image.Height).Select(i =>
            {
                var offset = ((image.Height - 1 - i / image.Width) * image.Width + i % image.Width) * 4;
                return new Color32(image.Data[offset], image.Data[offset + 1], image.Data[offset + 2], image.Data[offset + 3]);
            }).ToArray();
            tex.SetPixels32(pixels);
            return true;
        }
    }
}
