// Stand-in for the game's Player Customization menu and lobby: unlockable content, tabs, the
// content grids with their tiles and info panel, the customisation selector and a racer's lobby box.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Player;
using TMPro;
using UI.UnlockableContentGrid;
using UI.VectorGraphics;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Utils;

namespace Utils
{
    [Serializable]
    public struct SerializableGuid
    {
        public Guid Guid;
        public SerializableGuid(Guid guid) => Guid = guid;
    }
}

namespace Game.UnlockableContent
{
    public abstract class UnlockableContent : ScriptableObject
    {
        public enum UnlockableContentType { None, Skin, PlayerModel, CarAccessory, CosmeticSpray }

        public SerializableGuid id;
        public bool unlockedByDefault;
        public Texture2D preview;

        public abstract UnlockableContentType Type();
    }

    // The game's own content of one type, such as its car accessories.
    public sealed class GameContent : UnlockableContent
    {
        public UnlockableContentType type;
        public override UnlockableContentType Type() => type;
    }

    public static class UnlockableContentManager
    {
        public static readonly List<UnlockableContent> Catalogue = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool HasUnlockedContent(UnlockableContent content) => content.unlockedByDefault;
    }
}

namespace UI.TabsSystem.Tabs
{
    [Serializable]
    public class Tab
    {
        public string title;
        public Image container;
        public HorizontalLayoutGroup containerLayout;
        public TextMeshProUGUI headerLabel;
        public SVGImage iconHolder;
        public GameObject root;
        public Sprite icon;
        public UnityEvent onSelect = new();
        public UnityEvent onDeselect = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Init()
        {
            headerLabel.text = title;
            if (iconHolder != null) iconHolder.sprite = icon;
        }
    }

    [Serializable]
    public class TabSystem
    {
        public Tab[] tabs = Array.Empty<Tab>();
        public int CurrentTabIndex { get; private set; }

        public void Init()
        {
            foreach (var tab in tabs) tab.Init();
        }

        public void Select(int index)
        {
            tabs[CurrentTabIndex].onDeselect.Invoke();
            CurrentTabIndex = index;
            tabs[index].onSelect.Invoke();
        }
    }
}

namespace UI.UnlockableContentGrid
{
    using Game.UnlockableContent;
    using UI.TabsSystem.Tabs;
    using ContentType = Game.UnlockableContent.UnlockableContent.UnlockableContentType;

    public class GridUI : MonoBehaviour { }

    public class UnlockableContentGridElementUi : MonoBehaviour
    {
        internal UnlockableContent _unlockableContent;
        public TextMeshProUGUI indexLabel;
        public bool locked;

        public UnlockableContent Content => _unlockableContent;
    }

    public class UnlockableContentInfoDisplay : MonoBehaviour
    {
        public TextMeshProUGUI unlockInfosLabel;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateInfos(UnlockableContent content, UnlockableContentGridElementUi element) =>
            unlockInfosLabel.text = content.name;
    }

    public class UnlockableContentGridUi : GridUI
    {
        public ContentType type;
        public Transform elementContainer;
        public UnityEvent<UnlockableContent, UnlockableContentGridElementUi> onSelected = new();
        public UnityEvent<UnlockableContent, UnlockableContentGridElementUi> onHovered = new();
        private int _selected, _hovered;
        private bool _locked;

        public UnlockableContentGridElementUi[] Elements => elementContainer.GetComponentsInChildren<UnlockableContentGridElementUi>(true);
        public int SelectedIndex => _selected;
        public UnlockableContent HoveredContent => Elements.ElementAtOrDefault(_hovered)?.Content;

        // The game's own grids draw the content of their type.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Init(ContentType contentType)
        {
            var list = UnlockableContentManager.Catalogue.Where(c => c.Type() == contentType).ToList();
            Init(list, list.FirstOrDefault(), 0);
        }

        // A tile per entry, then the given entry selected.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Init(List<UnlockableContent> contents, UnlockableContent selected, int index)
        {
            foreach (var old in Elements) Destroy(old.gameObject);
            for (var i = 0; i < contents.Count; i++)
            {
                var tile = new GameObject("Element" + (i + 1)).AddComponent<UnlockableContentGridElementUi>();
                tile.transform.SetParent(elementContainer, false);
                tile._unlockableContent = contents[i];
                tile.locked = !UnlockableContentManager.HasUnlockedContent(contents[i]);
                var label = new GameObject("Index");
                label.transform.SetParent(tile.transform, false);
                tile.indexLabel = label.AddComponent<TextMeshProUGUI>();
                tile.indexLabel.text = (i + 1).ToString();
            }
            _selected = _hovered = Math.Max(0, contents.IndexOf(selected));
            if (contents.Count > 0) onSelected.Invoke(contents[_selected], Elements[_selected]);
        }

        public void HoverSelected()
        {
            _hovered = _selected;
            Fire(onHovered, _hovered);
        }

        // The cursor moves onto a tile.
        public void Hover(int index)
        {
            if (_locked || index < 0 || index >= Elements.Length) return;
            _hovered = index;
            Fire(onHovered, index);
        }

        // The tile under the cursor is picked.
        public void Pick(int index)
        {
            Hover(index);
            if (_locked || index != _hovered || Elements[index].locked) return;
            _selected = index;
            Fire(onSelected, index);
        }

        private void Fire(UnityEvent<UnlockableContent, UnlockableContentGridElementUi> e, int index)
        {
            var tile = Elements.ElementAtOrDefault(index);
            if (tile != null) e.Invoke(tile.Content, tile);
        }

        public void Lock() => _locked = true;
        public void Unlock() => _locked = false;
    }

    public class UnlockablePlayerCustomizationSelector : MonoBehaviour
    {
        public TabSystem tabs = new();
        public int carAccessoryGridTabIndex;

        private UnlockableContentGridUi GridOf(Tab tab) => tab.root.GetComponentInChildren<UnlockableContentGridUi>(true);

        // Opens the menu for a racer: the tabs, then the game's grids.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Init(PlayerData playerData)
        {
            tabs.Init();
            foreach (var grid in tabs.tabs.Select(GridOf).Where(g => g != null)) grid.Init(grid.type);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public GridUI GetGridFromTab() =>
            tabs.CurrentTabIndex == carAccessoryGridTabIndex ? GridOf(tabs.tabs[carAccessoryGridTabIndex]) : null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public (UnlockableContent.UnlockableContentType, object) UpdateGridHoveredView()
        {
            if (GetGridFromTab() is not UnlockableContentGridUi grid) return (ContentType.None, null);
            grid.HoverSelected();
            return (grid.type, grid.HoveredContent);
        }

        public void SwitchTab(int index)
        {
            tabs.Select(index);
            UpdateGridHoveredView();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LockView()
        {
            GridOf(tabs.tabs[carAccessoryGridTabIndex]).Lock();
            UpdateGridHoveredView();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Unlock() => GridOf(tabs.tabs[carAccessoryGridTabIndex]).Unlock();
    }
}

namespace Menus.UI
{
    public class PlayerInLobby : MonoBehaviour
    {
        public UnlockablePlayerCustomizationSelector customizationSelector;
        public GameObject carBody;
        public CarSkinPartsReferences carRendererAccessoryHolder;
        private PlayerData _player;

        public PlayerData Player => _player;

        // The racer enters the lobby: its car is dressed.
        public void Enter(PlayerData player)
        {
            _player = player;
            SetAllContent();
        }

        // Dresses the lobby car with the racer's own content, which shows all its parts.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetAllContent()
        {
            foreach (var r in carRendererAccessoryHolder.GetComponentsInChildren<MeshRenderer>(true)) r.enabled = true;
        }
    }
}
