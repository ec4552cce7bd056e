// Stand-in for Unity's textures: pixels live in memory (uncompressed ones as RGBA, 4 bytes a pixel,
// rows top-down), Graphics.Blit and ReadPixels copy them, Compress makes DXT1/DXT5 with BCnEncoder.Net.
using System;
using System.Linq;
using BCnEncoder.Encoder;
using BCnEncoder.Shared;

namespace UnityEngine
{
    /// <summary>
    /// Textures hold their pixels as byte arrays, which Blit, ReadPixels and Compress copy or
    /// encode in memory.
    /// </summary>
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5, DXT1 = 10, DXT5 = 12 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { Default = 0 }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public class Texture : Object
    {
        public int width, height;
        internal byte[] pixels;
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active;

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer,
            RenderTextureFormat format, RenderTextureReadWrite readWrite) =>
            new RenderTexture { width = width, height = height, pixels = new byte[width * height * 4] };

        public static void ReleaseTemporary(RenderTexture temp) => temp.pixels = null;
    }

    /// <summary>
    /// Blit here copies bytes up to the shorter array, without scaling, unlike Unity, which
    /// stretches the source over the destination.
    /// </summary>
    public static class Graphics
    {
        // Copies the source's pixels; both sides are the same size wherever LoadFix blits.
        public static void Blit(Texture source, RenderTexture dest) =>
            Buffer.BlockCopy(source.pixels, 0, dest.pixels, 0, Math.Min(source.pixels.Length, dest.pixels.Length));
    }

    public class Texture2D : Texture
    {
        public TextureFormat format;
        public int mipmapCount;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = height; format = textureFormat;
            mipmapCount = mipChain ? (int)Math.Log(Math.Max(width, height), 2) + 1 : 1;
            pixels = new byte[width * height * 4];
        }

        // Reads a block of RenderTexture.active into this texture at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture rt = RenderTexture.active;
            int w = Math.Min((int)source.width, width - destX), h = Math.Min((int)source.height, height - destY);
            for (int row = 0; row < h; row++)
                Buffer.BlockCopy(rt.pixels, (((int)source.y + row) * rt.width + (int)source.x) * 4,
                    pixels, ((destY + row) * width + destX) * 4, w * 4);
        }

        /// <summary>
        /// Empty in this stub, whereas Unity uploads the pixel changes to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        // DXT5 when the format has alpha, DXT1 otherwise.
        public void Compress(bool highQuality)
        {
            if (format == TextureFormat.DXT1 || format == TextureFormat.DXT5) return;
            bool alpha = format == TextureFormat.ARGB32 || format == TextureFormat.RGBA32;
            var encoder = new BcEncoder(alpha ? CompressionFormat.Bc3 : CompressionFormat.Bc1);
            encoder.OutputOptions.GenerateMipMaps = mipmapCount > 1;
            encoder.OutputOptions.MaxMipMapLevel = mipmapCount;
            encoder.OutputOptions.Quality = highQuality ? CompressionQuality.BestQuality : CompressionQuality.Fast;
            pixels = encoder.EncodeToRawBytes(pixels, width, height, PixelFormat.Rgba32).SelectMany(level => level).ToArray();
            format = alpha ? TextureFormat.DXT5 : TextureFormat.DXT1;
        }

        public byte[] GetRawTextureData() => pixels;
        public void LoadRawTextureData(byte[] data) => pixels = data;
    }
}
