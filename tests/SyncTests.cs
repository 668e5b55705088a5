/*
 * These tests check how horn choices sync: extra NetworkManagers in the same process act as other
 * machines. Each one joins the plugin's host, or one of its own, over loopback and spawns a racer.
 * A horn table travels as a named message holding an int length and then the encoded bytes.
 * `Watch` records what a client decodes, so it must be registered before the send it is meant to
 * catch. Every test ends by shutting its machines down and setting the local choice back to Stock,
 * so later tests start from the same state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Player;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using static MoreCustomisations.Tests.World;

namespace MoreCustomisations.Tests;

// Other machines in this process: managers of their own beside the plugin's, over loopback TCP.
public class SyncTests
{
    /// <summary>
    /// Both `Send` and the handler in `Watch` use this name, so test traffic goes through the same
    /// channel as the host's horn tables.
    /// </summary>
    private const string HornMessage = "MoreCustomisations.Horns";

    private static NetworkManager Machine(string name)
    {
        var machine = new GameObject(name).AddComponent<NetworkManager>();
        // Using the game's Racer prefab as the player prefab means that joining spawns a racer
        // owned by that machine.
        machine.PlayerPrefab = Example.Game.Racer;
        return machine;
    }

    private static NetworkManager Join(NetworkManager client, int port)
    {
        client.StartClient("127.0.0.1", port);
        // Waits until the client sees a spawned object it owns, its own racer, so `RacerOf` can be
        // called as soon as `Join` returns.
        Until(() => client.SpawnManager.SpawnedObjects.Values.Any(o => o.OwnerClientId == client.LocalClientId));
        return client;
    }

    private static ulong RacerOf(NetworkManager machine) =>
        machine.SpawnManager.SpawnedObjects.Values.First(o => o.OwnerClientId == machine.LocalClientId).NetworkObjectId;

    private static PlayerData Racer(NetworkManager machine, ulong id) => machine.SpawnManager.SpawnedObjects[id].GetComponent<PlayerData>();

    /// <summary>
    /// The length is passed separately from the bytes so that tests can send a prefix that does not
    /// match the payload. The writer holds the bytes plus 4 for the int; for example, length 100
    /// with 3 bytes claims more than it carries.
    /// </summary>
    private static void Send(NetworkManager from, ulong to, int length, byte[] bytes)
    {
        using var writer = new FastBufferWriter(bytes.Length + 4, Allocator.Temp);
        writer.WriteValueSafe(length);
        writer.WriteBytesSafe(bytes);
        from.CustomMessagingManager.SendNamedMessage(HornMessage, to, writer);
    }

    private static void Send(NetworkManager from, ulong to, Dictionary<ulong, string> table)
    {
        var bytes = ChoiceTable.Encode(table);
        Send(from, to, bytes.Length, bytes);
    }

    // The last horn table the client decoded; null until one arrives, or when it doesn't decode.
    private static Func<Dictionary<ulong, string>> Watch(NetworkManager client)
    {
        Dictionary<ulong, string> seen = null;
        client.CustomMessagingManager.RegisterNamedMessageHandler(HornMessage, (sender, reader) =>
        {
            // The handler reads the prefix and then that many bytes, the same layout `Send`
            // writes.
            reader.ReadValueSafe(out int length);
            var bytes = new byte[length];
            reader.ReadBytesSafe(ref bytes, length);
            seen = ChoiceTable.Decode(bytes);
        });
        return () => seen;
    }

    private static void Leave(params NetworkManager[] machines)
    {
        foreach (var machine in machines)
        {
            // The machine is shut down before its object is destroyed. `Host.Frame` then lets the
            // host handle the disconnects.
            machine.Shutdown();
            UnityEngine.Object.Destroy(machine.gameObject);
        }
        Host.Frame();
    }

    [Fact]
    public void AClientsPickForItsRacerIsMergedAndTheWholeTableGoesToEveryClient()
    {
        HornChoices.SetLocal(Local, "Beep");
        var a = Join(Machine("A"), Port);
        var b = Join(Machine("B"), Port);
        try
        {
            var seen = Watch(b);
            var racer = RacerOf(a);
            // Client A sends a table to the server that holds only an entry for its own racer.
            Send(a, NetworkManager.ServerClientId, new Dictionary<ulong, string> { [racer] = "Toot" });
            // Waits until B's copy contains A's racer, which shows the host merged the pick and
            // broadcast the whole table.
            Until(() => seen() != null && seen().ContainsKey(racer));
            Assert.Equal("Toot", HornChoices.Get(Racer(NetworkManager.Singleton, racer)));
            Assert.Equal("Beep", seen()[Local.NetworkObjectId]);
            Assert.Contains($"♪ Racer {racer} horn: Toot (volume 1, pitch 1)", Run("race", "honk 2"));
        }
        finally
        {
            Leave(a, b);
            HornChoices.SetLocal(Local, "Stock");
        }
    }

    [Fact]
    public void RacersThatLeftAreDroppedSoTheTableStillDecodesAfterManyComeAndGo()
    {
        // This runs MaxEntries + 1 times, so more racers come and go than one table can hold.
        // Decoding only keeps working if departed racers are dropped.
        for (var i = 0; i <= ChoiceTable.MaxEntries; i++)
        {
            var gone = Join(Machine("Gone"), Port);
            var racer = RacerOf(gone);
            Send(gone, NetworkManager.ServerClientId, new Dictionary<ulong, string> { [racer] = "Toot" });
            // The host must record each pick before the racer leaves, so every departed racer
            // really had an entry.
            Until(() => HornChoices.Get(Racer(NetworkManager.Singleton, racer)) == "Toot");
            Leave(gone);
        }
        var b = Join(Machine("B"), Port);
        try
        {
            var seen = Watch(b);
            // Changing the host's own choice after `Watch` is set up sends a fresh table to B.
            HornChoices.SetLocal(Local, "Beep");
            Until(() => seen() != null);
            Assert.Equal("Beep", seen()[Local.NetworkObjectId]);
        }
        finally
        {
            Leave(b);
            HornChoices.SetLocal(Local, "Stock");
        }
    }

    [Fact]
    public void AnEntryForAnotherMachinesRacerAndMalformedMessagesChangeNothing()
    {
        HornChoices.SetLocal(Local, "Beep");
        var a = Join(Machine("A"), Port);
        try
        {
            var racer = RacerOf(a);
            // Clears the log so the assertions below only see warnings from these sends.
            Take();
            Send(a, NetworkManager.ServerClientId, new Dictionary<ulong, string> { [Local.NetworkObjectId] = "Toot", [racer] = "Beep" });
            // Claims 100 bytes but carries 3. The two sends after it give a negative length and 3
            // bytes that are not a valid table.
            Send(a, NetworkManager.ServerClientId, 100, new byte[3]);
            Send(a, NetworkManager.ServerClientId, -1, Array.Empty<byte>());
            Send(a, NetworkManager.ServerClientId, 3, new byte[] { 1, 2, 3 });
            Send(a, NetworkManager.ServerClientId, new Dictionary<ulong, string> { [racer] = "Toot" });
            // The valid message is sent last, so once it takes effect the earlier messages have
            // been handled.
            Until(() => HornChoices.Get(Racer(NetworkManager.Singleton, racer)) == "Toot");
            // A's entry for the host's racer was ignored; a client can only set its own racer.
            Assert.Equal("Beep", HornChoices.Get(Local));
            var log = Take();
            Assert.Contains($"[Warning:MoreCustomisations] Ignored a malformed horn message from client {a.LocalClientId}: Reading past the end of the buffer", log);
            Assert.Contains($"Ignored a malformed horn message from client {a.LocalClientId}: length -1", log);
            Assert.Contains($"Ignored a malformed horn message from client {a.LocalClientId}.", log);
        }
        finally
        {
            Leave(a);
            HornChoices.SetLocal(Local, "Stock");
        }
    }

    [Fact]
    public void ANewSessionStartsEmptyAndAClientTakesTheHostsTableAsItStands()
    {
        var ours = Local;
        var plugins = NetworkManager.Singleton;
        HornChoices.SetLocal(ours, "Beep");
        var other = Machine("OtherHost");
        // Port 0 lets StartHost choose a free port, which it returns for the client to join.
        var port = other.StartHost(0);
        var client = Machine("Client");
        // The client becomes the singleton, so the plugin now acts on the client's side of a
        // session it is joining.
        client.SetSingleton();
        try
        {
            Join(client, port);
            // Our racer from the previous session reads Stock, because the new session starts with
            // an empty table.
            Assert.Equal("Stock", HornChoices.Get(ours));
            var (theirs, mine) = (Racer(client, 1), Racer(client, RacerOf(client)));
            Send(other, client.LocalClientId, new Dictionary<ulong, string> { [1] = "Beep", [mine.NetworkObjectId] = "Toot" });
            Until(() => HornChoices.Get(mine) == "Toot");
            // This table has no entry for mine, and mine goes back to Stock, so the client
            // replaces its table with the host's rather than merging.
            Send(other, client.LocalClientId, new Dictionary<ulong, string> { [1] = "Toot" });
            Until(() => HornChoices.Get(theirs) == "Toot");
            Assert.Equal("Stock", HornChoices.Get(mine));
        }
        finally
        {
            // The plugin's manager becomes the singleton again before shutdown, so later tests run
            // against the plugin's host.
            plugins.SetSingleton();
            Leave(client, other);
            HornChoices.SetLocal(Local, "Stock");
        }
    }
}
