/*
 * Decides which horn each local player's car sounds, storing picks through a Choices instance
 * whose resolver turns a saved "Random" into a rolled custom horn. Rolls are kept per local player
 * index and rolled again when the player picks Random and whenever a game reaches GameReady. Tick
 * must be called regularly: it hooks the current GameManager's state changes and then ticks
 * Choices.
 */
using System;
using System.Collections.Generic;
using Effects;
using Game;
using HarmonyLib;
using Player;
using UnityEngine;

namespace MoreCustomisations;

/// <summary>Which horn each player's car sounds: the player's saved pick, with "Random" re-rolling each round.</summary>
internal static class HornChoices
{
    public static readonly Choices Choices = new("Horn", "Horns", Horns.Stock, Resolved);

    /// <summary>
    /// Current roll for each local player index whose saved horn is Random.
    /// </summary>
    private static readonly Dictionary<int, string> Rolls = new();

    private static readonly System.Random Rng = new();

    /// <summary>
    /// The GameManager whose state changes are hooked, so each instance gets its listener once and
    /// a new instance is hooked when it appears.
    /// </summary>
    private static GameManager _roundsHookedTo;

    public static string Get(Player.PlayerData player)
    {
        return Choices.Get(player);
    }

    /// <summary>Saves a player's horn, rolling a "Random" pick right away.</summary>
    public static void SetLocal(Player.PlayerData player, string horn)
    {
        if (horn == Horns.Random) Reroll(player);
        Choices.SetLocal(player, horn);
    }

    private static string Resolved(Player.PlayerData player, string saved)
    {
        if (saved != Horns.Random) return saved;

        var index = player.LocalIndex;
        // The first lookup for a player rolls on demand, so a Random pick always resolves to a
        // horn.
        if (!Rolls.ContainsKey(index)) Reroll(player);
        return Rolls[index];
    }

    private static void Reroll(Player.PlayerData player)
    {
        var index = player.LocalIndex;
        Rolls.TryGetValue(index, out var previous);
        // Avoids repeating the previous roll; when no custom horns exist, the stock horn is used.
        Rolls[index] = ChoiceTable.PickRandom(Horns.Customs, previous, Rng) ?? Horns.Stock;
    }

    private static void OnStateChange(GameManager.GameState state)
    {
        if (state != GameManager.GameState.GameReady) return;
        // Iterates a snapshot of the local players, then announces each new roll.
        foreach (var player in new List<Player.PlayerData>(Choices.LocalPlayers))
        {
            if (player == null || Choices.Saved(player) != Horns.Random) continue;
            Reroll(player);
            Choices.Announce(player);
        }
    }

    public static void Tick()
    {
        var game = GameManager.instance;
        if (game != null && game != _roundsHookedTo)
        {
            _roundsHookedTo = game;
            game.onStateChange.AddListener(OnStateChange);
        }

        Choices.Tick();
    }
}
