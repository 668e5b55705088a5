using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Unity.Mono;
using UnityEngine;

namespace Example;

// Loads plugins as BepInEx does: every DLL under GAME/BepInEx/plugins that holds a [BepInPlugin]
// class gets that class added to a GameObject, so its Awake runs; config goes to GAME/BepInEx/config.
public static class Loader
{
    public static void LoadAll(string gameDir)
    {
        Paths.ConfigPath = Path.Combine(gameDir, "BepInEx", "config");
        var plugins = Path.Combine(gameDir, "BepInEx", "plugins");
        if (!Directory.Exists(plugins)) return;
        foreach (var dll in Directory.GetFiles(plugins, "*.dll", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            foreach (var type in Assembly.LoadFrom(dll).GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null))
                Start(type);
    }

    public static BaseUnityPlugin Start(Type plugin) =>
        (BaseUnityPlugin)new GameObject(plugin.Name).AddComponent(plugin);
}
