// The host's part: plays KSP for LoadFix, scene by scene.
// Usage: example GAME_FOLDER [SEARCH_TEXT ...]
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using KSP.UI.Screens;
using StbImageSharp;
using UnityEngine;

public static class Program
{
    static void Main(string[] args)
    {
        KSPUtil.ApplicationRootPath = Path.GetFullPath(args[0]).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string gameData = Path.Combine(KSPUtil.ApplicationRootPath, "GameData");
        Assembly.Load("LoadFix"); // KSP loads GameData/LoadFix/Plugins/LoadFix.dll
        AddonLoader.StartAddons(KSPAddon.Startup.Instantly);
        RunFrames();

        // Loading screen: the texture database, then the parts.
        foreach (string file in Directory.GetFiles(gameData, "*.*", SearchOption.AllDirectories)
                     .Where(f => new[] { ".png", ".tga", ".truecolor" }.Contains(Path.GetExtension(f).ToLowerInvariant())))
        {
            ImageResult image = ImageResult.FromMemory(File.ReadAllBytes(file), ColorComponents.RedGreenBlueAlpha);
            var texture = new Texture2D(image.Width, image.Height, TextureFormat.RGBA32, false);
            texture.LoadRawTextureData(image.Data);
            GameDatabase.Instance.databaseTexture.Add(new GameDatabase.TextureInfo { file = new UrlDir.UrlFile { fullPath = file }, texture = texture });
        }
        new PartLoader().StartLoad();

        AddonLoader.StartAddons(KSPAddon.Startup.MainMenu);
        RunFrames();
        AddonLoader.StartAddons(KSPAddon.Startup.SpaceCentre);
        RunFrames();

        string saves = Path.Combine(KSPUtil.ApplicationRootPath, "saves");
        if (Directory.Exists(saves))
            foreach (string craft in Directory.GetFiles(saves, "*.craft", SearchOption.AllDirectories))
            {
                ConfigNode ship = ConfigNode.Load(craft);
                Console.WriteLine("Craft " + ship.GetValue("ship") + ": " + ship.GetNodes("PART").Length + " parts");
            }

        // Editor: each search text typed one character a frame.
        var categorizer = (PartCategorizer)new GameObject("PartCategorizer").AddComponent(typeof(PartCategorizer));
        foreach (string text in args.Skip(1)) Type(categorizer, text);

        // The running game would outlive the thread-pool work (prewarm, DDS writes): wait for it.
        ThreadPool.GetMaxThreads(out int maxWorkers, out _);
        for (int idle = 0; idle < 5; Thread.Sleep(50))
        {
            ThreadPool.GetAvailableThreads(out int available, out _);
            idle = available == maxWorkers ? idle + 1 : 0;
        }
    }

    // Types the text into the search field one character a frame, then runs frames until the search is done.
    public static void Type(PartCategorizer categorizer, string text)
    {
        for (int i = 1; i <= text.Length; i++)
        {
            categorizer.searchFieldText = text.Substring(0, i);
            categorizer.SearchField_OnValueChange(categorizer.searchFieldText);
            MonoBehaviour.RunFrame();
        }
        RunFrames();
    }

    public static void RunFrames()
    {
        while (MonoBehaviour.RunFrame() > 0) { }
    }
}
