/*
 * Builds a small headless copy of the game's lobby and race scenes and drives it through typed
 * text commands. The constructor seeds the static unlockable-content catalogue and creates the
 * game and network managers, and it hands the network manager Racer as the factory for every
 * spawned player. Connect starts networking, and Frame runs one frame, names the spawned racers
 * and builds a lobby box once this machine's racer appears. Run parses one command, acts on the
 * lobby menu, the lobby car or the race cars, prints the result and ends with a frame. Racer and
 * LobbyBox both build their cars through StockCar, so both cars have the same part names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Cars;
using Effects;
using Game;
using Game.UnlockableContent;
using Menus.UI;
using Player;
using Sounds.SplitScreenAudio;
using TMPro;
using UI.TabsSystem.Tabs;
using UI.UnlockableContentGrid;
using UI.VectorGraphics;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using ContentType = Game.UnlockableContent.UnlockableContent.UnlockableContentType;

namespace Example;

// The game's objects and the typed commands: racers with their race cars, the local racer's lobby
// box with its Player Customization menu, and the game manager. Each command prints what a player
// would see, then a frame runs.
public sealed class Game
{
    /// <summary>
    /// One material object is shared by every painted part of every car built here, since StockCar
    /// assigns it as sharedMaterial, so a colour change on it shows on all cars at once.
    /// </summary>
    private static readonly Material Paint = new(Shader.Find("Toon/Car"), "_Color", "_RampTint") { name = "CarPaint" };
    private static readonly Material Flame = new(Shader.Find("Particles/Flame"), "_Color") { name = "BoostFlame" };

    public readonly GameManager Manager;
    public readonly NetworkManager Network;
    /// <summary>
    /// Lobby is null until Frame finds this machine's racer, and Menu and most commands dereference
    /// it.
    /// </summary>
    public PlayerInLobby Lobby { get; private set; }

    public Game()
    {
        // Three accessory entries are all unlocked by default, so the accessory grid draws three
        // tiles and HasUnlockedContent leaves none of them locked.
        foreach (var hat in new[] { "No hat", "Cap", "Crown" })
        {
            var content = ScriptableObject.CreateInstance<GameContent>();
            content.name = hat;
            content.type = ContentType.CarAccessory;
            content.unlockedByDefault = true;
            UnlockableContentManager.Catalogue.Add(content);
        }
        Manager = new GameObject("GameManager").AddComponent<GameManager>();
        Network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        // Racer is passed as a method group, so each spawn, local or announced by the host, calls
        // it and builds a fresh racer object.
        Network.PlayerPrefab = Racer;
    }

    // Plays alone as host, hosts on a port, or joins a host and runs frames, for ten seconds at most,
    // until this machine's racer has spawned and its lobby is there.
    public int Connect(int? hostPort, string joinAddress, int? joinPort)
    {
        // A joiner returns the port it joined, and a host returns the port StartHost reports;
        // hosting alone with hostPort null gives 0.
        var port = joinPort ?? 0;
        if (joinAddress != null)
        {
            Network.StartClient(joinAddress, joinPort.Value);
            // A joiner's racer is spawned only when the host's Welcome and Spawn messages are
            // handled in NetworkManager's Update, so frames must run before Lobby can be set. If
            // the ten seconds run out, nothing is printed and Lobby stays null.
            Frames(500, () => Lobby != null);
            if (Lobby != null) Console.WriteLine($"Joined {joinAddress}:{joinPort}.");
        }
        else
        {
            // StartHost spawns the host's own racer at once, so no waiting is needed. With
            // hostPort 0 the listener takes a free port, for example 50123, and that number is
            // printed and returned.
            port = Network.StartHost(hostPort);
            if (hostPort != null) Console.WriteLine($"Hosting on port {port}.");
        }
        Frame();
        return port;
    }

    /// <summary>
    /// Racers are ordered by NetworkObjectId, which the host hands out from 1 in spawn order, so
    /// every machine lists them alike. The host's racer comes first and the first joiner's second,
    /// and the 1-based numbers in honk follow this order.
    /// </summary>
    public IReadOnlyList<PlayerData> Racers => NetworkManager.Singleton.SpawnManager.SpawnedObjects.Values
        .OrderBy(o => o.NetworkObjectId).Select(o => o.GetComponent<PlayerData>()).ToList();

    public UnlockablePlayerCustomizationSelector Menu => Lobby.customizationSelector;

    public void Frame()
    {
        MonoBehaviour.RunFrame();
        foreach (var racer in Racers)
        {
            // Names are set again every frame because each spawn builds an object named just
            // "Racer". An id of 2 gives "Racer 2" and "Racer 2 horn".
            racer.name = "Racer " + racer.NetworkObjectId;
            racer.GetComponentInChildren<SplitScreenAudioSource>().name = racer.name + " horn";
            // A new lobby box is built when the local racer first appears or when it is not the
            // lobby's current player, and Enter then dresses the lobby car.
            if (racer.type == PlayerData.PlayerType.Local && (Lobby == null || Lobby.Player != racer))
            {
                Lobby = LobbyBox(racer);
                Lobby.Enter(racer);
            }
        }
    }

    // Runs frames 20 ms apart, at most count of them, until done.
    private void Frames(int count, Func<bool> done)
    {
        // done is checked before each frame, so nothing runs when it already holds. Wait's
        // never-true check runs all 25 frames, about half a second.
        for (var i = 0; i < count && !done(); i++)
        {
            Thread.Sleep(20);
            Frame();
        }
    }

    public void Run(string line)
    {
        // Empty entries are dropped, so "pick  2" still gives the words pick and 2. A blank line
        // does nothing and runs no frame.
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        // number is the second word read as an invariant-culture integer: "door 30" gives 30, and
        // "door x" or a missing word gives null.
        var number = words.Length > 1 && int.TryParse(words[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : (int?)null;
        // grid is non-null only once a lobby exists and while the accessory tab is current, since
        // GetGridFromTab returns null for any other tab.
        var grid = Lobby == null ? null : Menu.GetGridFromTab() as UnlockableContentGridUi;
        switch (words[0])
        {
            case "menu":
                Menu.Init(Lobby.Player);
                PrintMenu();
                break;
            case "tab":
                // Header labels get their text from the tab titles in Tab.Init, which the menu
                // command runs, so "tab Accessory" finds its tab only after menu.
                var index = Array.FindIndex(Menu.tabs.tabs, t => t.headerLabel.text == (words.Length > 1 ? words[1] : ""));
                if (index < 0) Console.WriteLine("No such tab.");
                else Menu.SwitchTab(index);
                PrintMenu();
                break;
            // Without a number or a shown grid, hover and pick fall through to the help line. The
            // typed number is 1-based: "hover 2" hovers tile index 1, and Hover ignores an index
            // out of range.
            case "hover" when number != null && grid != null:
                grid.Hover(number.Value - 1);
                PrintInfo();
                break;
            // Pick hovers first and selects only if that hover took and the tile is unlocked, so
            // picking after ready changes nothing.
            case "pick" when number != null && grid != null:
                grid.Pick(number.Value - 1);
                PrintMenu();
                break;
            case "ready":
                // LockView locks the accessory grid and hovers its selected tile again, so hover
                // and pick are ignored until unready.
                Menu.LockView();
                Console.WriteLine("Ready.");
                break;
            case "unready":
                Menu.Unlock();
                Console.WriteLine("Not ready.");
                break;
            case "race":
                foreach (var racer in Racers) RaceCar(racer).SetAllContent(racer);
                Manager.SetState(GameManager.GameState.Loading);
                Manager.SetState(GameManager.GameState.GameReady);
                Console.WriteLine("Round ready.");
                break;
            case "honk":
                // Without a number the local racer honks. Otherwise the number is a 1-based
                // position in Racers, and a position past the end, such as 3 with two racers,
                // gives null and the message.
                var honker = number == null ? Lobby.Player : Racers.ElementAtOrDefault(number.Value - 1);
                if (honker == null) Console.WriteLine("No such racer.");
                else RaceCar(honker).Honk();
                break;
            case "door" when number != null:
                // The rotation replaces the door's previous one, so "door 30" leaves every back
                // door at -30 degrees about its local X axis.
                foreach (var racer in Racers) RaceCar(racer).doorBack.localRotation = Quaternion.Euler(-number.Value, 0, 0);
                Console.WriteLine($"Back doors swung {number} degrees.");
                break;
            case "hat":
                foreach (var racer in Racers) RaceCar(racer).body.GetComponent<CarSkin>().Add(RaceCar(racer), 1);
                Lobby.carBody.GetComponent<CarSkin>().Add(Lobby.carRendererAccessoryHolder, 1);
                Console.WriteLine("Hats on.");
                break;
            case "show":
                PrintCar("Lobby car of " + Lobby.Player.name, Lobby.carRendererAccessoryHolder.transform);
                foreach (var racer in Racers) PrintCar("Race car of " + racer.name, RaceCar(racer).transform);
                break;
            case "wait":
                Frames(25, () => false);
                break;
            default:
                Console.WriteLine("Commands: menu, tab NAME, hover I, pick I, ready, unready, race, honk [racer], door DEGREES, hat, show, wait, quit.");
                break;
        }
        // A frame runs after every command, the help line included.
        Frame();
    }

    public static CarEffects RaceCar(PlayerData racer) => racer.GetComponentInChildren<CarEffects>();

    private void PrintMenu()
    {
        var tabs = Menu.tabs;
        Console.WriteLine("Tabs: " + string.Join("  ", tabs.tabs.Select((t, i) => i == tabs.CurrentTabIndex ? $"[{t.headerLabel.text}]" : t.headerLabel.text)));
        if (Menu.GetGridFromTab() is UnlockableContentGridUi grid)
            Console.WriteLine("Tiles: " + string.Join("  ", grid.Elements.Select((e, i) => $"{i + 1}:{e.indexLabel.text}" + (i == grid.SelectedIndex ? "*" : ""))));
        PrintInfo();
    }

    /// <summary>
    /// The label holds the name of the last hovered content, which the onHovered listener wired in
    /// LobbyBox writes through UpdateInfos.
    /// </summary>
    private void PrintInfo() => Console.WriteLine("Info: " + Menu.GetComponentInChildren<UnlockableContentInfoDisplay>().unlockInfosLabel.text);

    private static void PrintCar(string title, Transform car)
    {
        const string prefix = "MoreCustomisations_Car_";
        var renderers = car.GetComponentsInChildren<MeshRenderer>(true);
        string Names(IEnumerable<MeshRenderer> rs) => rs.Any() ? string.Join(", ", rs.Select(r => r.name)) : "none";
        Console.WriteLine(title + ":");
        // Renderers named with the prefix are the pieces, printed with the prefix cut off and
        // their material's _Color.
        var pieces = renderers.Where(r => r.name.StartsWith(prefix)).ToList();
        if (pieces.Count > 0)
            Console.WriteLine("  pieces: " + string.Join(", ", pieces.Select(r => r.name.Substring(prefix.Length) + " " + r.sharedMaterial.GetColor("_Color"))));
        // Stock shown leaves the pieces out, but stock hidden lists every disabled renderer,
        // pieces among them.
        Console.WriteLine("  stock shown: " + Names(renderers.Where(r => r.enabled && !pieces.Contains(r))));
        Console.WriteLine("  stock hidden: " + Names(renderers.Where(r => !r.enabled)));
        // Quaternion.Angle against identity gives the hinge's whole turn whatever its axis, so a
        // hinge turned -30 degrees about X prints 30.
        var hinge = car.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == prefix + "HatchHinge");
        if (hinge != null)
            Console.WriteLine($"  hatch lift: {Quaternion.Angle(Quaternion.identity, hinge.localRotation):0} degrees");
    }

    // A racer: its network object, its PlayerData and its race car.
    public static GameObject Racer()
    {
        var racer = new GameObject("Racer");
        racer.AddComponent<NetworkObject>();
        racer.AddComponent<PlayerData>();
        // StockCar renames the car root to RaceCar but keeps it in parts under the key Car.
        var parts = StockCar("RaceCar", racer.transform);
        var effects = parts["Car"].gameObject.AddComponent<CarEffects>();
        effects.car = parts["Car"].gameObject.AddComponent<Car>();
        (effects.body, effects.hood, effects.doorLeft, effects.doorRight, effects.doorBack) =
            (parts["Body"], parts["Hood"], parts["DoorLeft"], parts["DoorRight"], parts["DoorBack"]);
        (effects.wheelFL, effects.wheelFR, effects.wheelBL, effects.wheelBR) =
            (parts["WheelFL"], parts["WheelFR"], parts["WheelBL"], parts["WheelBR"]);
        // The horn is a child of the car, which Frame's GetComponentInChildren finds to rename it.
        var horn = new GameObject("Horn");
        horn.transform.SetParent(parts["Car"], false);
        effects.honkAudioSource = horn.AddComponent<SplitScreenAudioSource>();
        effects.honkClip = new AudioClip { name = "Stock honk" };
        return racer;
    }

    // The stock car: a body carrying the hood and doors, four wheels and the boost flame.
    private static Dictionary<string, Transform> StockCar(string name, Transform parent)
    {
        var parts = new Dictionary<string, Transform>();
        // Part records every part under the name it was made with, so a later rename keeps the
        // key. A part given no material gets no renderer, so the car root has none.
        Transform Part(string partName, Transform under, Material material)
        {
            var go = new GameObject(partName);
            go.transform.SetParent(under, false);
            if (material != null) go.AddComponent<MeshRenderer>().sharedMaterial = material;
            return parts[partName] = go.transform;
        }

        var car = Part("Car", parent, null);
        car.name = name;
        var body = Part("Body", car, Paint);
        // Only the body carries a CarSkin, which the hat command looks up.
        body.gameObject.AddComponent<CarSkin>();
        foreach (var part in new[] { "Hood", "DoorLeft", "DoorRight", "DoorBack" }) Part(part, body, Paint);
        foreach (var wheel in new[] { "WheelFL", "WheelFR", "WheelBL", "WheelBR" }) Part(wheel, car, Paint);
        Part("Boost", car, Flame);
        return parts;
    }

    // A local racer's lobby box: its menu, with the Accessory tab and the info panel, and its lobby car.
    public static PlayerInLobby LobbyBox(PlayerData racer)
    {
        GameObject Node(string name, Transform parent)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            return go;
        }

        var box = new GameObject("LobbyBox").AddComponent<PlayerInLobby>();
        var menu = Node("Menu", box.transform).AddComponent<UnlockablePlayerCustomizationSelector>();
        var header = Node("Header", menu.transform);
        var tabGo = Node("AccessoryTab", header.transform);
        var layout = Node("Layout", tabGo.transform);
        // The tab's root is the AccessoryGrid node, where the selector searches for this tab's
        // grid.
        var tab = new Tab
        {
            title = "Accessory",
            container = tabGo.AddComponent<Image>(),
            containerLayout = layout.AddComponent<HorizontalLayoutGroup>(),
            headerLabel = Node("Label", layout.transform).AddComponent<TextMeshProUGUI>(),
            iconHolder = Node("Icon", layout.transform).AddComponent<SVGImage>(),
            root = Node("AccessoryGrid", menu.transform),
            icon = Sprite.Create(new Texture2D(2, 2, TextureFormat.RGBA32, false), new Rect(0, 0, 2, 2), new Vector2(0.5f, 0.5f)),
        };
        var grid = Node("Grid", tab.root.transform).AddComponent<UnlockableContentGridUi>();
        // CarAccessory makes the selector's Init fill this grid with the three hats from the
        // catalogue.
        grid.type = ContentType.CarAccessory;
        grid.elementContainer = Node("Elements", grid.transform).transform;
        var info = Node("Info", menu.transform).AddComponent<UnlockableContentInfoDisplay>();
        info.unlockInfosLabel = Node("Text", info.transform).AddComponent<TextMeshProUGUI>();
        // Hovering a tile writes its content's name into the info label that PrintInfo prints.
        grid.onHovered.AddListener(info.UpdateInfos);
        menu.tabs.tabs = new[] { tab };
        // With the one tab at index 0, GetGridFromTab returns this grid whenever that tab is
        // current.
        menu.carAccessoryGridTabIndex = 0;

        var parts = StockCar("LobbyCar", box.transform);
        var references = parts["Car"].gameObject.AddComponent<CarSkinPartsReferences>();
        (references.hood, references.doorLeft, references.doorRight, references.doorBack) =
            (parts["Hood"], parts["DoorLeft"], parts["DoorRight"], parts["DoorBack"]);
        (references.wheelFL, references.wheelFR, references.wheelBL, references.wheelBR) =
            (parts["WheelFL"], parts["WheelFR"], parts["WheelBL"], parts["WheelBR"]);
        // PlayerInLobby.SetAllContent enables every renderer under this holder, so the lobby car
        // shows all its parts once the racer enters.
        box.carRendererAccessoryHolder = references;
        box.carBody = parts["Body"].gameObject;
        box.customizationSelector = menu;
        return box;
    }

}
