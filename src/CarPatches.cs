/*
 * Connects the custom cars to the game. CreateTab builds the "Car" tab over Cars.Choices. Harmony
 * postfixes ask a car's CarView to refresh after the game builds a race or lobby car, and to
 * rehide parts after a hat is attached. Lobby maps a customisation selector to its PlayerInLobby
 * and caches the result in Lobbies. Every patch body runs through Safely, so an exception is
 * logged instead of escaping into the game method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UI.UnlockableContentGrid;
using UnityEngine;
using Menus.UI;

namespace MoreCustomisations
{
    internal static class CarPatches
    {
        // A player's lobby box, so the selector swapping the car can reach the
        // preview built from it.
        private static readonly Dictionary<UnlockablePlayerCustomizationSelector, PlayerInLobby> Lobbies =
            new Dictionary<UnlockablePlayerCustomizationSelector, PlayerInLobby>();

        public static CustomTab CreateTab()
        {
            // Each call adds another subscription, so this should run only once.
            Cars.Choices.Changed += CarView.RefreshAll;

            return new CustomTab(
                "Car", "TabCar.png",
                Cars.Choices,
                () => Cars.All,
                (player, car) => Cars.Choices.SetLocal(player, car),
                (selector, player, car) => Lobby(selector)?.Show(car),
                (selector, player) => Lobby(selector)?.Refresh());
        }

        private static CarView Lobby(UnlockablePlayerCustomizationSelector selector)
        {
            // A cached box whose Unity object has been destroyed compares equal to null, which
            // also triggers a new search.
            if (!Lobbies.TryGetValue(selector, out var box) || box == null)
            {
                // Scans every PlayerInLobby in the scene; if several match, the last one found is
                // cached.
                foreach (var b in UnityEngine.Object.FindObjectsOfType<PlayerInLobby>())
                    if (b.customizationSelector == selector)
                        Lobbies[selector] = box = b;
            }
            // With no matching box this is null, and the tab's ?. calls then do nothing.
            return box == null ? null : CarView.ForLobby(box);
        }

        // -- dressing a car -------------------------------------------------
        //
        // These run after the game has built the car. If they fail, the error
        // is logged and the car stays as it was.

        [HarmonyPatch(typeof(Effects.CarEffects), nameof(Effects.CarEffects.SetAllContent), new[] { typeof(Player.PlayerData) })]
        [HarmonyPostfix]
        private static void DressRaceCar(Effects.CarEffects __instance, Player.PlayerData playerData)
        {
            // ForRace may return null, and then nothing is refreshed.
            Safely(() => CarView.ForRace(__instance, playerData)?.Refresh());
        }

        [HarmonyPatch(typeof(PlayerInLobby), nameof(PlayerInLobby.SetAllContent))]
        [HarmonyPostfix]
        private static void DressLobbyCar(PlayerInLobby __instance)
        {
            Safely(() => CarView.ForLobby(__instance)?.Refresh());
        }

        // -- putting the hat back on ----------------------------------------
        //
        // After the game attaches a hat (CarSkin.Add), the car's view hides
        // again what it keeps hidden.

        [HarmonyPatch(typeof(Player.CarSkin), nameof(Player.CarSkin.Add), new[] { typeof(Effects.CarEffects), typeof(int) })]
        [HarmonyPostfix]
        private static void HatOnRaceCar(Player.CarSkin __instance)
        {
            // CarSkin.Add has one overload for race cars and one for lobby cars, and both are
            // patched to the same rehide.
            Rehide(__instance);
        }

        [HarmonyPatch(typeof(Player.CarSkin), nameof(Player.CarSkin.Add), new[] { typeof(Player.CarSkinPartsReferences), typeof(int) })]
        [HarmonyPostfix]
        private static void HatOnLobbyCar(Player.CarSkin __instance)
        {
            Rehide(__instance);
        }

        private static void Rehide(Player.CarSkin hat)
        {
            Safely(() =>
            {
                if (hat == null) return;
                // Searches up the hierarchy from the hat, so only hats placed under a car with a
                // CarView are affected.
                hat.GetComponentInParent<CarView>()?.Rehide();
            });
        }

        /// <summary>
        /// Catches every exception, so a failed swap never breaks the game method it was patched
        /// onto.
        /// </summary>
        private static void Safely(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Car swap failed; the car stays as it was. " + e);
            }
        }
    }
}
