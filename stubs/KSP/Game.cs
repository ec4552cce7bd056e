// Stand-in for Kerbal Space Program (Assembly-CSharp): the addon loader, the game folder, events,
// screen messages and the texture database. Only what LoadFix and its host call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup { Instantly, MainMenu, SpaceCentre }

    public Startup startup;
    public bool once;
    public KSPAddon(Startup startup, bool once) { this.startup = startup; this.once = once; }
}

// The game's addon loader: when a scene starts, creates each [KSPAddon] class of that scene
// found in the loaded assemblies, a once-only class only the first time.
public static class AddonLoader
{
    static readonly HashSet<Type> Started = new HashSet<Type>();

    public static void StartAddons(KSPAddon.Startup scene)
    {
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            foreach (Type type in assembly.GetTypes())
            {
                var addon = type.GetCustomAttribute<KSPAddon>();
                if (addon == null || addon.startup != scene || (addon.once && !Started.Add(type))) continue;
                new GameObject(type.Name).AddComponent(type);
            }
    }
}

public static class KSPUtil
{
    // The game folder, ending in a separator; the host sets it.
    public static string ApplicationRootPath = "";
}

public class EventVoid
{
    readonly List<Action> handlers = new List<Action>();
    public void Add(Action evt) => handlers.Add(evt);
    public void Remove(Action evt) => handlers.Remove(evt);
    public void Fire() { foreach (Action handler in handlers.ToArray()) handler(); }
}

public static class GameEvents
{
    public static readonly EventVoid OnPartLoaderLoaded = new EventVoid();
}

public enum ScreenMessageStyle { UPPER_CENTER }

public class ScreenMessage
{
    public string message;
}

// A posted message is printed, as it would show on screen.
public static class ScreenMessages
{
    public static ScreenMessage PostScreenMessage(string message, float duration, ScreenMessageStyle style)
    {
        Debug.Log(message);
        return new ScreenMessage { message = message };
    }

    public static void RemoveMessage(ScreenMessage message) { }
}

public class UrlDir
{
    public class UrlFile { public string fullPath; }
    public class UrlConfig { public ConfigNode config; }
}

public class GameDatabase
{
    public static readonly GameDatabase Instance = new GameDatabase();
    public readonly List<TextureInfo> databaseTexture = new List<TextureInfo>();

    public class TextureInfo
    {
        public UrlDir.UrlFile file;
        public Texture2D texture;
    }
}
