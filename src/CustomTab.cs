/*
 * Adds one extra tab per registered CustomTab to each local player's customization selector by
 * cloning the Accessory tab's header and grid, then steers the selector's own methods to it
 * through Harmony patches. BeforeInit builds the tabs and keeps them per selector in States, and
 * AfterInit fills each grid from the live entries with the saved pick selected. The grid-lookup,
 * hover and lock patches hand the game our grid whenever one of our tabs is current. Picks and
 * hovers go back out through the delegates given to the constructor, and the Initialising flag
 * keeps grid events raised by our own setup calls from counting as the player's actions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using Game.UnlockableContent;
using HarmonyLib;
using Player;
using TMPro;
using UI.TabsSystem.Tabs;
using UI.UnlockableContentGrid;
using UI.VectorGraphics;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Tab = UI.TabsSystem.Tabs.Tab;

namespace MoreCustomisations;

/// <summary>
///     A tab of picked choices in the Player Customization menu: the Accessory tab's grid, but carrying our contents.
///     Entries are read live.
/// </summary>
internal sealed class CustomTab
{
    /// <summary>
    /// Every tab listed here is built for each local player's selector in BeforeInit.
    /// </summary>
    public static readonly List<CustomTab> All = new();

    /// <summary>
    /// One State per built tab, per selector; several local players each have their own selector
    /// and list.
    /// </summary>
    private static readonly Dictionary<UnlockablePlayerCustomizationSelector, List<State>> States = new();

    /// <summary>
    /// Our cloned Tab objects mapped to their titles, so LabelOurTab can tell them apart from the
    /// game's tabs.
    /// </summary>
    private static readonly Dictionary<Tab, string> OurTabs = new();

    private readonly Action<Player.PlayerData, string> _select;
    private readonly Action<UnlockablePlayerCustomizationSelector, Player.PlayerData, string> _hover;
    private readonly Action<UnlockablePlayerCustomizationSelector, Player.PlayerData> _leave;
    private readonly Func<IReadOnlyList<ChoiceContent>> _entries;
    private readonly string _iconFile;
    private readonly string _title;
    private Sprite _icon;

    public CustomTab(string title, string iconFile, Choices choices, Func<IReadOnlyList<ChoiceContent>> entries,
        Action<Player.PlayerData, string> select, Action<UnlockablePlayerCustomizationSelector,
            Player.PlayerData, string> hover, Action<UnlockablePlayerCustomizationSelector, Player.PlayerData> leave)
    {
        _title = title;
        _iconFile = iconFile;
        _choices = choices;
        _entries = entries;
        _select = select;
        _hover = hover;
        _leave = leave;
    }

    /// <summary>
    /// Falls back to the first entry when the saved name isn't among the current entries, so the
    /// entries list must not be empty.
    /// </summary>
    private ChoiceContent Find(string name)
    {
        var all = _entries();
        return all.FirstOrDefault(e => e.ChoiceName == name) ?? all[0];
    }

    private readonly Choices _choices;

    /// <summary>
    /// TabIndex is this tab's position in selector.tabs.tabs. Initialising is set while we drive
    /// the grid ourselves, so its events don't reach the select and hover delegates.
    /// </summary>
    private class State
    {
        public CustomTab Tab;
        public int TabIndex;
        public UnlockableContentGridUi Grid;
        public Player.PlayerData Player;
        public bool Initialising;
    }

    /// <summary>
    /// Returns a fresh, unstored list when the selector has no tabs, so callers can iterate without
    /// a null check.
    /// </summary>
    private static List<State> StatesOf(UnlockablePlayerCustomizationSelector selector)
    {
        return States.TryGetValue(selector, out var list) ? list : new List<State>();
    }

    /// <summary>
    /// The state whose tab is currently shown, or null when a game tab is current, which sends the
    /// patches below back to the game's own code.
    /// </summary>
    private static State Active(UnlockablePlayerCustomizationSelector selector)
    {
        return StatesOf(selector)
            .FirstOrDefault(s => s.Grid != null && selector.tabs.CurrentTabIndex == s.TabIndex);
    }

    [HarmonyPatch(typeof(UnlockablePlayerCustomizationSelector), nameof(UnlockablePlayerCustomizationSelector.Init))]
    [HarmonyPrefix]
    private static void BeforeInit(UnlockablePlayerCustomizationSelector __instance, Player.PlayerData playerData)
    {
        // Only local players get extra tabs.
        if (playerData == null || playerData.type != Player.PlayerData.PlayerType.Local) return;
        if (!States.TryGetValue(__instance, out var states)) States[__instance] = states = new List<State>();

        foreach (var tab in All)
        {
            // A state whose Grid is still there is reused, with only its player updated, so a
            // repeated Init doesn't append a second copy of the tab; a grid that Unity has
            // destroyed compares equal to null, and then the tab is built again.
            var state = states.FirstOrDefault(s => s.Tab == tab && s.Grid != null);
            if (state != null)
            {
                state.Player = playerData;
                continue;
            }

            try
            {
                // A tab that fails to build is logged and skipped, and the other tabs are still
                // added.
                states.Add(tab.Build(__instance, playerData));
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Couldn't add the " + tab._title + " tab; saved choices still apply. " + e);
            }
        }
    }

    [HarmonyPatch(typeof(UnlockablePlayerCustomizationSelector), nameof(UnlockablePlayerCustomizationSelector.Init))]
    [HarmonyPostfix]
    private static void AfterInit(UnlockablePlayerCustomizationSelector __instance, Player.PlayerData playerData)
    {
        if (playerData == null || playerData.type != Player.PlayerData.PlayerType.Local) return;

        // Announce runs for every tab, whether or not its grid was built.
        foreach (var tab in All) tab._choices.Announce(playerData);

        foreach (var state in StatesOf(__instance).Where(s => s.Grid != null))
        {
            // Grid.Init raises the grid's select and hover events; the flag keeps them from saving
            // a pick or starting a preview.
            state.Initialising = true;
            try
            {
                state.Grid.Init(state.Tab._entries().Cast<UnlockableContent>().ToList(),
                    state.Tab.Find(state.Tab._choices.Saved(playerData)), 0);
                // Tiles exist only after Init, so labelling has to come after it.
                LabelTiles(state.Grid);
            }
            finally
            {
                state.Initialising = false;
            }
        }
    }

    private State Build(UnlockablePlayerCustomizationSelector selector, Player.PlayerData player)
    {
        // The header clone is taken from containerLayout when container sits inside it, so the
        // clone holds the whole header. Twin later follows child paths from this same object.
        var accessory = selector.tabs.tabs[selector.carAccessoryGridTabIndex];
        var headerSource = accessory.container.transform.IsChildOf(accessory.containerLayout.transform)
            ? accessory.containerLayout.gameObject
            : accessory.container.gameObject;
        var header = Object.Instantiate(headerSource, headerSource.transform.parent);
        header.name = "MoreCustomisations_" + _title + "Tab";
        var root = Object.Instantiate(accessory.root, accessory.root.transform.parent);
        root.name = "MoreCustomisations_" + _title + "Grid";
        try
        {
            return Wire(selector, player, accessory, headerSource, header, root);
        }
        catch
        {
            // Removes the half-built clones before the error reaches BeforeInit.
            Object.Destroy(header);
            Object.Destroy(root);
            throw;
        }
    }

    private State Wire(UnlockablePlayerCustomizationSelector selector, Player.PlayerData player, Tab source,
        GameObject headerSource, GameObject header, GameObject root)
    {
        var grid = root.GetComponentInChildren<UnlockableContentGridUi>(true);
        if (grid == null)
            throw new InvalidOperationException("no grid under the Accessory tab's root");

        var tab = new Tab();
        // Copies every public field of the Accessory tab first, then the lines below replace each
        // reference that must point into our clones instead of the originals.
        foreach (var field in typeof(Tab).GetFields(BindingFlags.Public | BindingFlags.Instance))
            field.SetValue(tab, field.GetValue(source));
        tab.container = Twin(source.container, headerSource, header);
        tab.containerLayout = Twin(source.containerLayout, headerSource, header);
        tab.headerLabel = Twin(source.headerLabel, headerSource, header);
        tab.iconHolder = Twin(source.iconHolder, headerSource, header);
        tab.root = root;
        tab.icon = Icon();
        // Fresh events, so the Accessory tab's select and deselect handlers aren't carried over by
        // the field copy.
        tab.onSelect = new UnityEvent();
        tab.onDeselect = new UnityEvent();
        OurTabs[tab] = _title;

        // The tab is appended, so its index is the array's last one; the State below records it.
        selector.tabs.tabs = selector.tabs.tabs.Append(tab).ToArray();

        grid.type = UnlockableContent.UnlockableContentType.PlayerModel; // unused: our clones aren't rebuilt
        // Fresh events drop any listeners the cloned grid brought along, so only the two added
        // below react to it.
        grid.onSelected = new UnityEvent<UnlockableContent, UnlockableContentGridElementUi>();
        grid.onHovered = new UnityEvent<UnlockableContent, UnlockableContentGridElementUi>();

        var info = Nearest<UnlockableContentInfoDisplay>(grid.transform);
        var state = new State { Tab = this, TabIndex = selector.tabs.tabs.Length - 1, Grid = grid, Player = player };
        // Only a ChoiceContent picked by the player, outside our own setup calls, is saved through
        // the select delegate.
        grid.onSelected.AddListener((content, _) =>
        {
            if (!state.Initialising && content is ChoiceContent choice) _select(state.Player, choice.ChoiceName);
        });
        grid.onHovered.AddListener((content, element) =>
        {
            // The cloned grid can raise hover while another tab is shown; those events are ignored
            // so they don't overwrite the info panel.
            if (selector.tabs.CurrentTabIndex != state.TabIndex || content is not ChoiceContent choice) return;
            if (info != null) info.UpdateInfos(content, element);
            if (!state.Initialising) _hover(selector, state.Player, choice.ChoiceName);
        });

        Plugin.Log.LogInfo(_title + " tab added for local player " + (player.LocalIndex + 1) +
                           " (" + _entries().Count + " entries, info panel " +
                           (info != null ? "found" : "not found") + ").");
        return state;
    }

    /// <summary>Finds the clone for <paramref name="original"/> by following its child path from the tab's header.</summary>
    private static T Twin<T>(T original, GameObject sourceRoot, GameObject cloneRoot) where T : Component
    {
        if (original == null) return null;
        var path = new List<int>();
        // Records sibling indices from the original up to the header, root-first. For example, an
        // original at the header's child 2 and then its child 0 gives the path [2, 0], which is
        // replayed on the clone, whose hierarchy Instantiate copied in the same order.
        for (var t = original.transform; t != sourceRoot.transform; t = t.parent)
        {
            if (t == null)
                throw new InvalidOperationException(original.name + " isn't under the tab header " + sourceRoot.name);
            path.Insert(0, t.GetSiblingIndex());
        }

        var twin = cloneRoot.transform;
        foreach (var i in path) twin = twin.GetChild(i);
        return twin.GetComponent<T>();
    }

    /// <summary>Overlapped tiles are unreadable, so label each tile with its own name.</summary>
    private static void LabelTiles(UnlockableContentGridUi grid)
    {
        foreach (var element in grid.elementContainer.GetComponentsInChildren<UnlockableContentGridElementUi>(true))
        {
            // The grid element keeps its content in a private field, read here by reflection;
            // tiles holding anything else are left alone.
            if (Traverse.Create(element).Field("_unlockableContent").GetValue() is not ChoiceContent choice) continue;
            element.indexLabel.text = choice.ChoiceName;
            element.indexLabel.enableAutoSizing = true;
            element.indexLabel.fontSizeMin = 8f;
            // Auto-sizing shrinks long names down to 8 points at least and never enlarges past the
            // label's current size, or 8 if that is smaller.
            element.indexLabel.fontSizeMax = Mathf.Max(element.indexLabel.fontSize, 8f);
        }
    }

    /// <summary>The tab's icon, loaded once from its file.</summary>
    private Sprite Icon()
    {
        if (_icon != null) return _icon;
        var texture = Art.Load(_iconFile);
        // A missing texture isn't cached, so the next call tries loading the file again.
        if (texture == null) return null;

        _icon = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
        _icon.name = "MoreCustomisations_Tab" + _title;
        return _icon;
    }

    /// <summary>
    /// Searches each ancestor's whole subtree, inactive objects included, starting at the given
    /// transform, so the match closest up the hierarchy wins.
    /// </summary>
    private static T Nearest<T>(Transform from) where T : Component
    {
        for (var t = from; t != null; t = t.parent)
        {
            var found = t.GetComponentInChildren<T>(true);
            if (found != null) return found;
        }

        return null;
    }

    private static void Leave(UnlockablePlayerCustomizationSelector selector)
    {
        foreach (var state in StatesOf(selector).Where(s => s.Grid != null))
            try
            {
                // Each tab's leave delegate runs on its own, so a failure in one is logged and the
                // rest still run.
                state.Tab._leave(selector, state.Player);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Leaving the " + state.Tab._title + " tab failed: " + e);
            }
    }

    [HarmonyPatch(typeof(Tab), nameof(Tab.Init))]
    [HarmonyPostfix]
    private static void LabelOurTab(Tab __instance)
    {
        // Tab.Init would show the label copied from the Accessory header; our tabs get their own
        // title instead.
        if (OurTabs.TryGetValue(__instance, out var title)) __instance.headerLabel.text = title;
    }

    [HarmonyPatch(typeof(UnlockablePlayerCustomizationSelector), nameof(UnlockablePlayerCustomizationSelector.GetGridFromTab))]
    [HarmonyPrefix]
    private static bool GridFromTab(UnlockablePlayerCustomizationSelector __instance, ref GridUI __result)
    {
        // Hands the game our grid while one of our tabs is current; otherwise the original method
        // runs.
        var state = Active(__instance);
        if (state == null) return true;
        __result = state.Grid;
        return false;
    }

    [HarmonyPatch(typeof(UnlockablePlayerCustomizationSelector), nameof(UnlockablePlayerCustomizationSelector.UpdateGridHoveredView))]
    [HarmonyPrefix]
    private static bool HoveredView(UnlockablePlayerCustomizationSelector __instance,
        ref (UnlockableContent.UnlockableContentType, object) __result)
    {
        // Leave runs for every built tab, the current one included, before any hover is redrawn.
        Leave(__instance);
        var state = Active(__instance);
        if (state == null) return true;

        // HoverSelected raises the hover event; the flag lets the info panel update while the
        // hover delegate is skipped.
        state.Initialising = true;
        try
        {
            state.Grid.HoverSelected();
        }
        finally
        {
            state.Initialising = false;
        }

        // The None type together with our hovered content is what the caller receives in place of
        // the game's own result.
        __result = (UnlockableContent.UnlockableContentType.None, state.Grid.HoveredContent);
        return false;
    }

    [HarmonyPatch(typeof(UnlockablePlayerCustomizationSelector), nameof(UnlockablePlayerCustomizationSelector.LockView))]
    [HarmonyPostfix]
    private static void Lock(UnlockablePlayerCustomizationSelector __instance)
    {
        // Our grids follow the selector's lock state, and locking also ends any preview through
        // Leave.
        foreach (var state in StatesOf(__instance).Where(s => s.Grid != null)) state.Grid.Lock();
        Leave(__instance);
    }

    [HarmonyPatch(typeof(UnlockablePlayerCustomizationSelector), nameof(UnlockablePlayerCustomizationSelector.Unlock))]
    [HarmonyPostfix]
    private static void Unlock(UnlockablePlayerCustomizationSelector __instance)
    {
        foreach (var state in StatesOf(__instance).Where(s => s.Grid != null)) state.Grid.Unlock();
    }

    [HarmonyPatch(typeof(UnlockableContentGridUi), nameof(UnlockableContentGridUi.Init),
        typeof(UnlockableContent.UnlockableContentType))]
    [HarmonyPrefix]
    private static bool SkipSelfInit(UnlockableContentGridUi __instance)
    {
        // our Init(List,UnlockableContent) is what draws us
        return !States.Values.Any(states => states.Any(s => s.Grid == __instance));
    }

    [HarmonyPatch(typeof(UnlockableContentManager), nameof(UnlockableContentManager.HasUnlockedContent))]
    [HarmonyPostfix]
    private static void ChoicesAreUnlocked(UnlockableContent content, ref bool __result)
    {
        // Every ChoiceContent counts as unlocked, so none of the tiles shows as locked.
        if (content is ChoiceContent) __result = true;
    }

    [HarmonyPatch(typeof(UnlockableContentInfoDisplay), nameof(UnlockableContentInfoDisplay.UpdateInfos))]
    [HarmonyPostfix]
    private static void ShowChoiceName(UnlockableContentInfoDisplay __instance, UnlockableContent content)
    {
        // The info panel's unlock line shows the choice's name in place of the game's text.
        if (content is ChoiceContent choice) __instance.unlockInfosLabel.text = choice.ChoiceName;
    }
}
