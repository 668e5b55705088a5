/*
 * Defines horn cosmetic items and helpers for tables that map ulong keys to horn names. Create
 * builds each item with a GUID hashed from its name and a preview texture, falling back to a
 * shared icon. HornTable encodes a table as a count followed by key/name pairs. Decode returns
 * null instead of throwing on bad input. PickRandom avoids repeating the previous horn, and
 * OwnedBy keeps only the entries that ownerOf maps to the sender.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Game.UnlockableContent;
using UnityEngine;
using Utils;

namespace MoreCustomisations;

public class HornContent : UnlockableContent
{
    /// <summary>
    /// Shared by all instances and loaded on first use, so Art.Load runs at most once per icon.
    /// </summary>
    static Texture2D _defaultIcon, _randomIcon;

    public string HornName;

    public override UnlockableContentType Type() => UnlockableContentType.CosmeticSpray;

    public static HornContent Create(string hornName)
    {
        var c = ScriptableObject.CreateInstance<HornContent>();
        c.name = "MoreCustomisations_Horn_" + hornName;
        c.hideFlags = HideFlags.DontUnloadUnusedAsset;
        c.HornName = hornName;
        c.unlockedByDefault = true;

        // deterministic per-name GUID so server and all clients agree without
        // syncing over the wire
        using var h = MD5.Create();
        // MD5 yields exactly 16 bytes, the length the Guid(byte[]) constructor requires.
        c.id = new SerializableGuid(new Guid(h.ComputeHash(Encoding.UTF8.GetBytes("MoreCustomisations.Horn." + hornName))));
        var ic = Sounds.Texture(hornName) ??
                 (hornName == "Random"
                     ? _randomIcon ?? (_randomIcon = Art.Load("Random.png"))
                     : _defaultIcon ?? (_defaultIcon = Art.Load("Horn.png")));
        c.preview = ic;
        return c;
    }
}

// binary codec for player-to-horn tables, UTF-8 strings
static class HornTable
{
    public const int MaxNameLength = 64;
    public const int MaxEntries = 64;
    public const int MaxBytes = 16384;

    public static byte[] Encode(IReadOnlyDictionary<ulong, string> table)
    {
        using var m = new System.IO.MemoryStream();
        using (var w = new System.IO.BinaryWriter(m, Encoding.UTF8))
        {
            // The layout is an Int32 count, then for each entry a UInt64 key and a length-prefixed
            // UTF-8 string.
            w.Write(table.Count);
            foreach (var kv in table)
            {
                w.Write(kv.Key);
                w.Write(kv.Value);
            }
        }
        return m.ToArray();
    }

    // null on any malformed payload
    public static Dictionary<ulong, string> Decode(byte[] bytes)
    {
        if (bytes == null || bytes.Length > MaxBytes)
            return null;
        try
        {
            using var r = new System.IO.BinaryReader(new System.IO.MemoryStream(bytes), Encoding.UTF8);
            var n = r.ReadInt32();
            // The count is capped before it is used as the dictionary capacity.
            if (n < 0 || n > MaxEntries)
                return null;
            var d = new Dictionary<ulong, string>(n);
            for (var i = 0; i < n; i++)
            {
                var k = r.ReadUInt64();
                var v = r.ReadString();
                // Length counts UTF-16 chars, not encoded bytes.
                if (v.Length == 0 || v.Length > MaxNameLength)
                    return null;
                // A duplicate key overwrites the earlier one, so the result can hold fewer than n
                // entries.
                d[k] = v;
            }
            // Trailing bytes after the last entry make the whole payload invalid.
            return r.BaseStream.Position == r.BaseStream.Length ? d : null;
        }
        catch (Exception e) when (e is System.IO.EndOfStreamException or System.IO.IOException
                                       or FormatException or ArgumentException)
        {
            return null;
        }
    }

    // any horn but the previous one where possible; null when the list is empty
    public static string PickRandom(IReadOnlyList<string> horns, string previous, System.Random rng)
    {
        if (horns.Count == 0)
            return null;
        if (horns.Count == 1)
            return horns[0];
        var j = -1;
        for (var i = 0; i < horns.Count; i++)
        {
            if (horns[i] == previous)
                j = i;
        }
        // When previous is absent or null, every horn is equally likely.
        if (j < 0)
            return horns[rng.Next(horns.Count)];
        // Example: with 4 horns and previous at j=1, k is drawn from 0–2 and mapped to 0, 2 or 3,
        // so index 1 is never returned.
        var k = rng.Next(horns.Count - 1);
        return horns[k >= j ? k + 1 : k];
    }

    // entries whose owner is the sender
    public static Dictionary<ulong, string> OwnedBy(ulong sender, IReadOnlyDictionary<ulong, string> claimed, Func<ulong, ulong?> ownerOf)
    {
        var d = new Dictionary<ulong, string>();
        foreach (var kv in claimed)
        {
            // A null owner never equals sender, so unowned keys are dropped.
            if (ownerOf(kv.Key) == sender)
                d[kv.Key] = kv.Value;
        }
        return d;
    }
}
