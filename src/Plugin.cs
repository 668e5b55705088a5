/*
 * BepInEx entry point. Awake puts the logger, config and horn volume in statics for other classes,
 * loads the sound bundle, registers both tabs, then applies Harmony patches one class at a time.
 * Update ticks the horn and car choices every frame.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.Mono;
using Cars;
using HarmonyLib;
using UI.UnlockableContentGrid;
using UnityEngine;

namespace MoreCustomisations;

[BepInPlugin(MyPluginInfo.PLUGIN_GUID, MyPluginInfo.PLUGIN_NAME, MyPluginInfo.PLUGIN_VERSION)]
public class Plugin : BaseUnityPlugin
{
    internal static ManualLogSource Log;
    internal static ConfigFile Cfg;
    internal static ConfigEntry<float> HornVolume;
    private static Harmony _harmony;

    private void Awake()
    {
        Log = Logger;
        Cfg = Config;
        HornVolume = Config.Bind("Horns", "Volume", 1f, "Volume of custom horn sounds, 0 to 1.");
        _harmony = new Harmony(MyPluginInfo.PLUGIN_GUID);
        // Must run before anything reads Horns, whose lists are built once and cached.
        Sounds.Load();

        // Reads Cars.Loaded only to run its getter, and discards the value.
        _ = Cars.Loaded;
        _harmony.CreateClassProcessor(typeof(HornPlayback)).Patch();
        // Both tabs go into CustomTab.All before the CustomTab patches are applied.
        CustomTab.All.Add(HornTab.Create());
        CustomTab.All.Add(CarPatches.CreateTab());
        _harmony.CreateClassProcessor(typeof(CustomTab)).Patch(); // injects the tabs into the customisation menu
        _harmony.CreateClassProcessor(typeof(CarPatches)).Patch();

        Log.LogInfo($"{MyPluginInfo.PLUGIN_NAME} loaded.");
    }

    private void Update()
    {
        HornChoices.Tick();
        Cars.Choices.Tick();
    }
}
