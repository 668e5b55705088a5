using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Player;
using Unity.Collections;
using Unity.Netcode;

namespace MoreCustomisations;

// One per-racer choice that every racer in the lobby sees: a livery, a car body, or anything
// else that's chosen per racer.
//
// The server keeps the table, keyed by the racer's player object, and broadcasts it whenever
// it changes. A client's entries only count for player objects that client owns, so a client
// naming someone else's racer changes nothing. Setting the option again just overwrites it.
internal sealed class Choices
{
    private readonly string _kind;       // what it's called in a sentence
    private readonly string _section;    // config section
    private readonly string _default;    // what a racer gets when nothing is known or saved
    private readonly string _messageName;
    private readonly Func<PlayerData, string, string> _resolve;

    private readonly Dictionary<ulong, string> _table = new(); // player object -> choice
    private readonly Dictionary<int, ConfigEntry<string>> _saved = new(); // local player -> saved choice
    private readonly Dictionary<int, PlayerData> _localPlayers = new(); // local player -> object, once it's spawned
    private CustomMessagingManager _registeredOn;
    private bool _toldAboutHost;

    // Fires whenever the table changes, with nothing in it that says what changed.
    public event Action Changed;

    // resolve turns the saved choice into what is sent; by default it's the saved value as it is.
    public Choices(string kind, string section, string defaultValue,
                   Func<PlayerData, string, string> resolve = null)
    {
        _kind = kind;
        _section = section;
        _default = defaultValue;
        _messageName = "MoreCustomisations." + section;
        _resolve = resolve ?? ((_, saved) => saved);
    }

    // The local racers that have announced a choice since the current network session began.
    public IReadOnlyCollection<PlayerData> LocalPlayers => _localPlayers.Values;

    // The choice the table holds for a racer; the default when there is none.
    public string Get(PlayerData player) =>
        player != null && _table.TryGetValue(player.NetworkObjectId, out var choice) ? choice : _default;

    // This machine's configured choice for one of its local racers.
    public string Saved(PlayerData player)
    {
        return Entry(player).Value;
    }

    public void SetLocal(PlayerData player, string value)
    {
        Entry(player).Value = value;
        Announce(player);
    }

    // Tells the host which choice a local racer has; the host re-sends its table to everyone.
    // Hosting, the choice is merged straight into the table and broadcast.
    public void Announce(PlayerData player)
    {
        var nm = NetworkManager.Singleton;
        if (nm == null || !nm.IsListening || player == null || !player.IsSpawned) return;

        // Remembered so LocalPlayers can list this racer; the key is the local index, so a
        // respawned racer replaces its old object.
        _localPlayers[player.LocalIndex] = player;

        // A one-entry table keyed by the racer's network object id, holding the resolved value
        // rather than the raw saved one.
        var entry = new Dictionary<ulong, string> { [player.NetworkObjectId] = _resolve(player, Entry(player).Value) };

        if (nm.IsServer)
        {
            // The host is its own server, so it skips the message and changes the table directly.
            Merge(entry);
            Broadcast();
            return;
        }

        Send(ChoiceTable.Encode(entry), NetworkManager.ServerClientId);

        // The notice is logged once per network session; Tick clears the flag when a new session
        // starts.
        if (_toldAboutHost) return;
        _toldAboutHost = true;
        Plugin.Log.LogInfo($"Sent {_kind.ToLowerInvariant()} choice to the host. If the host doesn't have MoreCustomisations, everyone gets stock.");
    }

    public void Tick()
    {
        // Each new network session comes with its own messaging manager: register the handler
        // on it and start over with an empty table.
        var nm = NetworkManager.Singleton;
        var messaging = nm != null ? nm.CustomMessagingManager : null;
        // Unchanged manager means the same session, so nothing is re-registered or cleared; a null
        // manager still counts as a change and empties the table.
        if (ReferenceEquals(messaging, _registeredOn)) return;
        _registeredOn = messaging;

        // Choices from an earlier session name object ids that no longer mean the same racers.
        _table.Clear(); _localPlayers.Clear(); _toldAboutHost = false;
        messaging?.RegisterNamedMessageHandler(_messageName, OnMessage);
    }

    private ConfigEntry<string> Entry(PlayerData player)
    {
        // LocalIndex 0 is saved under "Player1...", so index is the key number and not the racer's
        // slot.
        var index = player.LocalIndex + 1; // Config keys are 1-based.
        if (!_saved.TryGetValue(index, out var entry))
            _saved[index] = entry = Plugin.Cfg.Bind(_section, $"Player{index}{_kind}", _default,
                $"{_kind} used by local player {index}.");
        return entry;
    }

    private void OnMessage(ulong sender, FastBufferReader reader)
    {
        Dictionary<ulong, string> entries;
        try
        {
            // A message shorter than it claims throws OverflowException, and so does a length out of range.
            reader.ReadValueSafe(out int length);
            // Caps the allocation at 16384 bytes, so a bad length can't request a huge array.
            if (length < 0 || length > ChoiceTable.MaxBytes) throw new OverflowException("length " + length);

            var bytes = new byte[length];
            reader.ReadBytesSafe(ref bytes, length);
            entries = ChoiceTable.Decode(bytes);
        }
        catch (OverflowException e)
        {
            Plugin.Log.LogWarning($"Ignored a malformed {_kind.ToLowerInvariant()} message from client {sender}: {e.Message}");
            return;
        }

        // Decode gives null for bytes it can't parse, and such a message is dropped like a short
        // one.
        if (entries == null)
        {
            Plugin.Log.LogWarning($"Ignored a malformed {_kind.ToLowerInvariant()} message from client {sender}.");
            return;
        }

        if (NetworkManager.Singleton.IsServer)
        {
            // Keeps only entries for objects the sender owns, so a client can't set another
            // machine's racer.
            Merge(ChoiceTable.OwnedBy(sender, entries, OwnerOf));
            Broadcast();
        }
        else if (sender == NetworkManager.ServerClientId)
        {
            // The host's table replaces what this client knew.
            _table.Clear();
            Merge(entries);
        }
    }

    /// <summary>
    /// Null when the id isn't spawned or isn't a racer, so such entries never match any owner.
    /// </summary>
    private static ulong? OwnerOf(ulong playerObjectId) =>
        NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(playerObjectId, out var o) && o.GetComponent<PlayerData>() != null
            ? o.OwnerClientId
            : null;

    private void Merge(IReadOnlyDictionary<ulong, string> entries)
    {
        foreach (var entry in entries) _table[entry.Key] = entry.Value;
        // The host drops racers that are gone, so players who leave or respawn can't grow the
        // table past what clients decode.
        if (NetworkManager.Singleton.IsServer)
            foreach (var id in new List<ulong>(_table.Keys)) if (OwnerOf(id) == null) _table.Remove(id);

        // A failing listener is logged and swallowed so one broken handler can't stop the table
        // from being applied or broadcast.
        try { Changed?.Invoke(); }
        catch (Exception e) { Plugin.Log.LogError($"Applying {_kind.ToLowerInvariant()} choices failed: {e}"); }
    }

    private void Broadcast()
    {
        var bytes = ChoiceTable.Encode(_table);
        // The whole table goes to every client, so one newcomer's announcement also brings
        // everyone else up to date.
        foreach (var id in NetworkManager.Singleton.ConnectedClientsIds)
            if (id != NetworkManager.ServerClientId) Send(bytes, id);
    }

    private void Send(byte[] bytes, ulong to)
    {
        // Four extra bytes hold the int length prefix that OnMessage reads first.
        using var writer = new FastBufferWriter(bytes.Length + 4, Allocator.Temp);
        writer.WriteValueSafe(bytes.Length);
        writer.WriteBytesSafe(bytes);
        NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(_messageName, to, writer,
            NetworkDelivery.ReliableSequenced);
    }
}
