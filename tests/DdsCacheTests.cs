/*
 * Launches the host twice over a new game folder holding one PNG and one TGA. The first launch
 * must log its progress and write a DXT5 .dds beside each texture; the second must find the cache
 * warm and leave the .dds files untouched. DdsUtil.Read is checked both against the written bytes
 * and against a file that is not a DDS.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace LoadFix.Tests
{
    public class DdsCacheTests
    {
        // An 8×4 PNG with transparent pixels.
        const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAgAAAAECAYAAACzzX7wAAAAGklEQVR42mP4z8DAgIxRef8hCBmjcf9TrgAAxGg3yZ/Ixv8AAAAASUVORK5CYII=";

        // A 4×8 uncompressed 32-bit TGA, rows top-down.
        static byte[] Tga() =>
            new byte[] { 0, 0, 2, 0, 0, 0, 0, 0, 0, 0, 0, 0, 4, 0, 8, 0, 32, 0x28 }
                .Concat(Enumerable.Range(0, 32).SelectMany(i => new byte[] { (byte)(i * 8), 90, 200, (byte)(i % 2 * 255) })).ToArray();

        [Fact]
        public void MainMenuWritesADxt5DdsBesideEachTextureThenFindsTheCacheWarm()
        {
            string root = Game.NewFolder();
            string png = Path.Combine(Directory.CreateDirectory(Path.Combine(root, "GameData", "Mod")).FullName, "decal.png");
            File.WriteAllBytes(png, Convert.FromBase64String(Png));
            File.WriteAllBytes(Path.Combine(root, "GameData", "Mod", "skin.tga"), Tga());

            // Each launch is a new example.exe process, so LoadFix starts fresh, as at a new game
            // start.
            string first = Game.Launch(root);
            Assert.Contains("[LoadFix] Building DDS cache: 0 / 2", first);
            Assert.Contains("[LoadFix] 2 textures cached. Next launch will load faster.", first);
            Assert.Contains("DDS cache done: 2 written, 0 skipped.", first);
            foreach (var (name, width, height) in new[] { ("decal", 8, 4), ("skin", 4, 8) })
            {
                string dds = Path.Combine(root, "GameData", "Mod", name + ".dds");
                byte[] bytes = File.ReadAllBytes(dds);
                // In the DDS layout the magic sits at offset 0, height at 12, width at 16 and the
                // pixel format's four-character code at 84.
                Assert.Equal("DDS ", System.Text.Encoding.ASCII.GetString(bytes, 0, 4));
                Assert.Equal("DXT5", System.Text.Encoding.ASCII.GetString(bytes, 84, 4));
                Assert.Equal(height, BitConverter.ToInt32(bytes, 12));
                Assert.Equal(width, BitConverter.ToInt32(bytes, 16));
                // A 128-byte header, then one 16-byte block per 4×4 texel block and no mipmaps:
                // decal, 8×4, gives 2 × 1 blocks, so 128 + 32 = 160 bytes.
                Assert.Equal(128 + width / 4 * (height / 4) * 16, bytes.Length);
                Texture2D texture = DdsUtil.Read(dds);
                Assert.Equal((width, height, TextureFormat.DXT5), (texture.width, texture.height, texture.format));
                // The loaded texture's raw data must equal everything after the 128-byte header.
                Assert.Equal(bytes.Skip(128), texture.GetRawTextureData());
            }

            // The .dds write time is kept so the next asserts can show the second launch did not
            // rewrite it.
            DateTime written = File.GetLastWriteTimeUtc(Path.ChangeExtension(png, ".dds"));
            string second = Game.Launch(root);
            Assert.Contains("[LoadFix] Texture cache warm — next launch will be faster.", second);
            Assert.DoesNotContain("DDS cache done", second);
            Assert.Equal(written, File.GetLastWriteTimeUtc(Path.ChangeExtension(png, ".dds")));
        }

        [Fact]
        public void ReadAnswersNullForAFileThatIsNotADds()
        {
            // Text saved under a .dds name must give null, not a texture or an exception.
            Assert.Null(DdsUtil.Read(Game.Write(Game.NewFolder(), "fake.dds", "not a texture")));
        }
    }
}
