// Stand-in for KSP's part loading and the editor's part search: PartLoader, AvailablePart,
// InternalProp, InternalModel and KSP.UI.Screens.PartCategorizer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class AvailablePart
{
    public string name, title, tags;
}

public class InternalProp { public string propName; }
public class InternalModel { public string internalName; }

public class PartLoader
{
    public static readonly List<AvailablePart> LoadedPartsList = new List<AvailablePart>();

    // Reads every .cfg under GameData but PluginData folders, as KSP does: PART nodes become AvailableParts, PROP and INTERNAL nodes
    // go through LoadInternalProp and LoadInternalSpace; then OnPartLoaderLoaded fires.
    public void StartLoad()
    {
        string gameData = Path.Combine(KSPUtil.ApplicationRootPath, "GameData");
        foreach (string file in Directory.GetFiles(gameData, "*.cfg", SearchOption.AllDirectories)
                     .Where(f => !f.Split(Path.DirectorySeparatorChar).Contains("PluginData")).OrderBy(f => f, StringComparer.Ordinal))
            foreach (ConfigNode node in ConfigNode.Load(file).nodes)
            {
                var urlConf = new UrlDir.UrlConfig { config = node };
                if (node.name == "PART")
                    LoadedPartsList.Add(new AvailablePart { name = node.GetValue("name"), title = node.GetValue("title"), tags = node.GetValue("tags") });
                else if (node.name == "PROP") LoadInternalProp(urlConf);
                else if (node.name == "INTERNAL") LoadInternalSpace(urlConf);
            }
        GameEvents.OnPartLoaderLoaded.Fire();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public InternalProp LoadInternalProp(UrlDir.UrlConfig urlConf) =>
        new InternalProp { propName = urlConf.config.GetValue("name") };

    [MethodImpl(MethodImplOptions.NoInlining)]
    public InternalModel LoadInternalSpace(UrlDir.UrlConfig urlConf) =>
        new InternalModel { internalName = urlConf.config.GetValue("name") };
}

namespace KSP.UI.Screens
{
    public class PartCategorizer : MonoBehaviour
    {
        // The search field's text: the typist sets it before the listener is called.
        public string searchFieldText = "";
        public List<AvailablePart> searchResults = new List<AvailablePart>();

        // True when every term is found, case-blind, in the part's name, title or tags.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool PartMatchesSearch(AvailablePart part, string[] terms) =>
            terms.All(term => new[] { part.name, part.title, part.tags }.Any(
                text => text != null && text.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0));

        // The search field's listener.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SearchField_OnValueChange(string s) => SearchStart();

        void SearchStart()
        {
            string[] terms = searchFieldText.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            searchResults = PartLoader.LoadedPartsList.Where(part => PartMatchesSearch(part, terms)).ToList();
            Debug.Log("Search \"" + searchFieldText + "\": " + string.Join(", ", searchResults.Select(p => p.name)));
        }
    }
}
