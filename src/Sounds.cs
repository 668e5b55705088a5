/*
 * Loads one asset bundle from the plugin DLL's folder, keeping its audio clips sorted by name and
 * its textures for icon lookup by name. If the file is missing or will not load, both arrays stay
 * empty and a log line explains why.
 */
using System.IO;
using System.Linq;
using UnityEngine;

namespace MoreCustomisations;

internal static class Sounds
{
    private const string BundleFile = "morecustomisations.bundle";

    /// <summary>
    /// Starts empty rather than null, so lookups work even with no bundle.
    /// </summary>
    public static AudioClip[] Clips { get; private set; } = [];
    private static Texture2D[] _textures = [];

    public static void Load()
    {
        var path = Path.Combine(Path.GetDirectoryName(typeof(Sounds).Assembly.Location), BundleFile);
        if (!File.Exists(path))
        {
            Plugin.Log.LogInfo("No sound bundle next to the DLL; only the stock horn is available.");
            return;
        }
        // Reading assetBundle on the async request blocks until the load finishes, so this path is
        // synchronous.
        var bundle = AssetBundle.LoadFromFileAsync(path).assetBundle;
        if (bundle == null)
        {
            Plugin.Log.LogWarning("Sound bundle failed to load; was it built with Unity 2022.3 for Windows?");
            return;
        }
        // Sorting by name gives the horn list a stable order between runs.
        Clips = [.. bundle.LoadAllAssetsAsync<AudioClip>().allAssets.OfType<AudioClip>().OrderBy(c => c.name)];
        _textures = [.. bundle.LoadAllAssetsAsync<Texture2D>().allAssets.OfType<Texture2D>()];
        Plugin.Log.LogInfo($"Horns loaded: {string.Join(", ", Clips.Select(c => c.name))} ({_textures.Length} icon(s))");
    }

    // The icon whose name matches a horn, or null when there is none.
    public static Texture2D Texture(string name) => _textures.FirstOrDefault(t => t.name == name);
}
