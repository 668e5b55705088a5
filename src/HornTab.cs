/*
 * Builds the "Horn" customisation tab from Horns.All, saving a pick through HornChoices.SetLocal
 * and previewing a clicked horn on one 2D AudioSource that is created on first use and kept across
 * scene loads. The tab's last callback stops that preview.
 */
using System;
using UI.UnlockableContentGrid;
using UnityEngine;

namespace MoreCustomisations;

internal static class HornTab
{
    private static AudioSource _preview;

    public static CustomTab Create() => new("Horn", "TabHorn.png",
        HornChoices.Choices, () => Horns.All, HornChoices.SetLocal,
        (_, _, horn) => Preview(horn),
        (_, _) => StopPreview());

    // Clicking a horn plays it. "Random" gets its own roll,
    // so the preview may differ from what the next honk picks.
    private static void Preview(string hornName)
    {
        if (hornName == Horns.Random)
        {
            // Rolls only among the bundle's custom clips, using this class's own generator.
            hornName = ChoiceTable.PickRandom(Horns.Customs, null, PreviewRng);
        }
        var clip = Horns.Clip(hornName);
        // Stock, and any name with no loaded clip, has nothing to preview.
        if (clip == null)
        {
            return;
        }
        if (_preview == null)
        {
            var go = new GameObject("MoreCustomisations_HornPreview");
            UnityEngine.Object.DontDestroyOnLoad(go);
            _preview = go.AddComponent<AudioSource>();
            _preview.spatialBlend = 0f;
        }
        // Stopping first keeps rapid clicks from stacking sounds on the shared source.
        _preview.Stop();
        _preview.PlayOneShot(clip, Plugin.HornVolume.Value);
    }

    private static void StopPreview()
    {
        if (_preview != null)
        {
            _preview.Stop();
        }
    }

    private static readonly System.Random PreviewRng = new();
}
