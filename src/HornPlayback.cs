/*
 * Postfix on the car's honk that swaps in the player's chosen horn clip, at the configured volume
 * and pitch 1, and plays it. When the choice has no clip, the game's own honk is left as it is.
 */
using Effects;
using HarmonyLib;
using Sounds.SplitScreenAudio;
using UnityEngine;

namespace MoreCustomisations;

/// <summary>Makes a chosen horn the one that sounds when the car honks.</summary>
internal static class HornPlayback
{
    [HarmonyPatch(typeof(CarEffects), nameof(CarEffects.Honk))]
    [HarmonyPostfix]
    [HarmonyPriority(Priority.High)]
    private static void OnHonk(CarEffects __instance)
    {
        // A car with no reference yet passes a null player to the lookup.
        var horn = HornChoices.Get(__instance.car != null ? __instance.car.player : null);
        var clip = Horns.Clip(horn);
        if (clip == null) return;

        SplitScreenAudioSource source = __instance.honkAudioSource;
        source.SwitchClip(clip);
        source.SetVolume(Plugin.HornVolume.Value);
        source.SetPitch(1f);
        __instance.splitScreenAudioPlayers.Play(source);
    }
}
