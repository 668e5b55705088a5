using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MoreCustomisations;

/// <summary>
///     Shared rules for one replicated choice table: a host-owned map of receiver slot -> name, rebroadcast whole on any
///     change.
/// </summary>
internal static class ChoiceTable
{
    /// <summary>
    /// Caps a decoded name's length in UTF-16 chars; a name of 0 or over 64 chars rejects the whole
    /// table.
    /// </summary>
    public const int MaxNameLength = 64;
    public const int MaxEntries = 64;
    public const int MaxBytes = 16384;

    public static byte[] Encode(IReadOnlyDictionary<ulong, string> table)
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream, Encoding.UTF8);
        // Layout is an int32 count, then per entry a uint64 key and a length-prefixed UTF-8
        // string; Decode reads it back in that order.
        writer.Write(table.Count);
        foreach (var entry in table)
        {
            writer.Write(entry.Key);
            writer.Write(entry.Value);
        }

        return stream.ToArray();
    }

    /// <summary>Rejects anything a host wouldn't have sent, so a malformed packet can't grow or alias the table.</summary>
    public static Dictionary<ulong, string> Decode(byte[] bytes)
    {
        if (bytes == null || bytes.Length > MaxBytes) return null;
        try
        {
            using var reader = new BinaryReader(new MemoryStream(bytes), Encoding.UTF8);
            var count = reader.ReadInt32();
            // Refusing a negative or oversized count before allocating keeps a hostile count from
            // sizing the dictionary.
            if (count < 0 || count > MaxEntries) return null;

            var table = new Dictionary<ulong, string>(count);
            for (var i = 0; i < count; i++)
            {
                var key = reader.ReadUInt64();
                var name = reader.ReadString();
                if (name.Length == 0 || name.Length > MaxNameLength) return null;
                // A repeated key overwrites rather than throws, so a duplicate still decodes and
                // the table just has fewer entries than count.
                table[key] = name;
            }

            // Trailing bytes mean the packet isn't one of ours, so the whole table is rejected.
            return reader.BaseStream.Position == reader.BaseStream.Length ? table : null;
        }
        catch (Exception e) when (e is EndOfStreamException or IOException or FormatException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    ///     Any entry but the given one (the car's previous pick), so it audibly changes; the only entry when there is one,
    ///     nothing when none are available.
    /// </summary>
    public static string PickRandom(IReadOnlyList<string> horns, string previous, Random rng)
    {
        if (horns.Count == 0) return null;
        if (horns.Count == 1) return horns[0];

        var previousIndex = -1;
        for (var i = 0; i < horns.Count; i++)
            if (horns[i] == previous) previousIndex = i;
        if (previousIndex < 0) return horns[rng.Next(horns.Count)];

        // Draws from Count-1 slots and skips over the previous index, so every other entry is
        // equally likely. With 4 horns and previous at 1, pick 0 gives 0 and picks 1,2 give 2,3.
        var pick = rng.Next(horns.Count - 1);
        return horns[pick >= previousIndex ? pick + 1 : pick];
    }

    /// <summary>What the sender may decide: their own receivers' choices, nothing else.</summary>
    public static Dictionary<ulong, string> OwnedBy(ulong sender, IReadOnlyDictionary<ulong, string> claimed,
        Func<ulong, ulong?> ownerOf)
    {
        var owned = new Dictionary<ulong, string>();
        foreach (var entry in claimed)
            if (ownerOf(entry.Key) == sender)
                owned[entry.Key] = entry.Value;

        return owned;
    }
}
