using Game.UnlockableContent;
using NetStandardGuid = System.Guid;
using RfGuid = Utils.SerializableGuid;
using System;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace MoreCustomisations;

// An unlockable that stands for one of our choices, so the game's own menus can list it.
public class ChoiceContent : UnlockableContent
{
    // Which choice this is one of, and the option inside it.
    public string Kind;
    public string ChoiceName;

    public override UnlockableContentType Type() => UnlockableContentType.Skin;

    // Unlocked by default, with an id derived from the kind and name so it's the same on every machine.
    public static ChoiceContent Create(string kind, string choiceName, Texture2D preview)
    {
        var c = ScriptableObject.CreateInstance<ChoiceContent>();

        // The name also tells these assets apart from stock ones in logs and the editor.
        c.name = "MoreCustomisations_" + kind + "_" + choiceName;
        // Keeps the instance from being unloaded while it's referenced only through code.
        c.hideFlags = HideFlags.DontUnloadUnusedAsset;
        c.Kind = kind;
        c.ChoiceName = choiceName;

        c.unlockedByDefault = true;
        using (var md5 = MD5.Create())
            c.id = new RfGuid(new NetStandardGuid(md5.ComputeHash(Encoding.UTF8.GetBytes("MoreCustomisations." + kind + "." + choiceName))));

        c.preview = preview;
        return c;
    }
}
