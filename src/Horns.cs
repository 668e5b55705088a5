using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MoreCustomisations;

// The horn choice pool: "Stock", "Random", and every clip found in the sound bundle.
internal static class Horns
{
    /// <summary>
    /// Choice names are matched by exact string, so renaming these breaks saved selections.
    /// </summary>
    public const string Stock = "Stock";
    public const string Random = "Random";

    private static List<ChoiceContent> _all;
    private static List<string> _customs;

    /// <summary>
    /// Built once on first read and cached, so clips loaded after that never appear; order is
    /// Stock, Random, then customs sorted by name.
    /// </summary>
    public static IReadOnlyList<ChoiceContent> All => _all ??= new[]
    {
        Stock, Random,
    }.Concat(Customs).Select(n => ChoiceContent.Create("Horn", n, Icon(n))).ToList();

    // A horn with no matching texture in the bundle uses a bundled icon:
    // "Random" its own, every other horn the default one.
    private static Texture2D _defaultIcon;
    private static Texture2D _randomIcon;

    private static Texture2D Icon(string name) =>
        Sounds.Texture(name) ?? (name == Random ? (_randomIcon ??= Art.Load("Random.png")) : _defaultIcon ??= Art.Load("Horn.png"));

    /// <summary>
    /// Clips named "Stock" or "Random" are dropped so they cannot shadow the two built-in choices.
    /// </summary>
    public static IReadOnlyList<string> Customs => _customs ??=
        Sounds.Clips.Select(c => c.name).Where(n => n != Stock && n != Random).ToList();

    // The clip a horn choice plays, or null for the game's built-in one.
    public static AudioClip Clip(string name) => name == Stock || name == Random
        ? null
        : Sounds.Clips.FirstOrDefault(c => c.name == name);
}
