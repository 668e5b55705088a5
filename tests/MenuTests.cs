/*
 * Tests for the lobby customisation menu. Each test drives World's scripted commands (menu, tab,
 * hover, pick, ready) and checks what comes back: printed tile rows, sound lines and lobby-car
 * listings, the info label, the config file and the saved choices. The tests share one Local racer
 * and one Host menu, so a test that changes a saved choice puts Stock back before it ends. Racers
 * and lobby boxes that a test makes itself are destroyed at its end.
 */
using System.IO;
using System.Linq;
using Player;
using UI.UnlockableContentGrid;
using Xunit;
using static MoreCustomisations.Tests.World;
using Object = UnityEngine.Object;

namespace MoreCustomisations.Tests;

public class MenuTests
{
    [Fact]
    public void HornTabPreviewsAHoverAndSavesAndAnnouncesAPick()
    {
        // Tile rows number tiles from 1. The later pick shows that 3 is Beep and 4 is Toot, so
        // hovering 3 plays Beep through the preview source at volume 1, pitch 1, and puts its name
        // in the info label.
        Assert.Contains("Tiles: 1:Stock", Run("menu", "tab Horn"));
        var hover = Run("hover 3");
        Assert.Contains("♪ MoreCustomisations_HornPreview: Beep (volume 1, pitch 1)", hover);
        Assert.Contains("Info: Beep", hover);
        Assert.Contains("♪ MoreCustomisations_HornPreview: stopped", Run("tab Car"));
        // The preview is started again here because the stub's AudioSource prints "stopped" only
        // while a clip is playing. Without this, the ready/unready check would see no stop line.
        Run("tab Horn", "hover 3");
        Assert.Contains("♪ MoreCustomisations_HornPreview: stopped", Run("ready", "unready"));

        // The asterisk marks the picked tile. A pick is written to the config file as Player1Horn
        // and also stored in HornChoices.
        Assert.Contains("Tiles: 1:Stock  2:Random  3:Beep  4:Toot*", Run("pick 4"));
        Assert.Contains("Player1Horn = Toot", File.ReadAllText(ConfigFile));
        Assert.Equal("Toot", HornChoices.Get(Local));
    }

    [Fact]
    public void CarTabShowsTheHoveredCarThenTheSavedOneAndStockBringsBackTheStockCar()
    {
        Run("menu", "tab Car", "pick 3");
        Run("hover 2");
        var hovered = LobbyCar();
        // The colours come from the stub Color.ToString, which prints at most two decimals, so 0.8
        // and not 0.80.
        Assert.Contains("pieces: Hood (0.8, 0.1, 0.1), Body (0.8, 0.1, 0.1), Hatch (0.8, 0.1, 0.1), WheelFL (0.1, 0.1, 0.1)", hovered);
        // The trailing newline proves that Boost is the only stock part left shown, not just the
        // first one.
        Assert.Contains("stock shown: Boost\n", hovered);

        Run("tab Horn");
        // Leaving the Car tab brings back the saved car, tile 3, whose piece list goes from Body
        // straight to WheelFL with no Hatch.
        Assert.Contains("pieces: Body (0.8, 0.1, 0.1), WheelFL", LobbyCar());
        Run("tab Car", "pick 1");
        // Picking Stock removes every added piece and hides no stock part, and the choice is saved
        // under the name "Stock".
        Assert.DoesNotContain("pieces", LobbyCar());
        Assert.Contains("stock hidden: none", LobbyCar());
        Assert.Equal("Stock", Cars.Choices.Get(Local));
    }

    [Fact]
    public void OpeningTheMenuAgainAddsNoTabTwice()
    {
        // The brackets mark the current tab, which stays Car after the second open. The array
        // length shows that no tab was added again.
        Assert.Contains("Tabs: Accessory  Horn  [Car]", Run("menu", "tab Car", "menu"));
        Assert.Equal(3, Host.Menu.tabs.tabs.Length);
    }

    [Fact]
    public void AHoverFromATabThatIsNotShownDoesNothing()
    {
        Run("menu", "tab Car", "pick 1", "tab Horn");
        var info = Host.Menu.GetComponentInChildren<UnlockableContentInfoDisplay>().unlockInfosLabel;
        var before = info.text;
        // The car grid is found by its name under the menu. Hovering it while the Horn tab is
        // shown must change neither the info label nor the lobby car.
        Host.Menu.transform.Find("MoreCustomisations_CarGrid").GetComponentInChildren<UnlockableContentGridUi>().Hover(1);
        Assert.Equal(before, info.text);
        Assert.DoesNotContain("pieces", LobbyCar());
    }

    [Fact]
    public void ARacerThatIsNotLocalGetsNoTabs()
    {
        var racer = Example.Game.Racer().GetComponent<PlayerData>();
        racer.type = PlayerData.PlayerType.Online;
        var box = Example.Game.LobbyBox(racer);
        box.customizationSelector.Init(racer);
        // Only the game's own tab is left, because for an Online racer the mod adds no Horn or Car
        // tab.
        Assert.Single(box.customizationSelector.tabs.tabs);
        // These objects sit in GameObject.All, where FindObjectsOfType and RunFrame would still
        // reach them in later tests.
        Object.Destroy(box.gameObject);
        Object.Destroy(racer.gameObject);
    }

    [Fact]
    public void ASavedNameThatNoTileHasSelectsTheFirstTile()
    {
        HornChoices.SetLocal(Local, "Gone");
        // "Gone" matches no tile, so the first tile, Stock, is marked. The saved choice is then
        // set back to Stock for the other tests.
        Assert.Contains("Tiles: 1:Stock*  2:Random", Run("menu", "tab Horn"));
        HornChoices.SetLocal(Local, "Stock");
    }

    [Fact]
    public void AFailingTabBuildIsLoggedAndTheMenuStillOpens()
    {
        var racer = Example.Game.Racer().GetComponent<PlayerData>();
        var box = Example.Game.LobbyBox(racer);
        var accessory = box.customizationSelector.tabs.tabs[0];
        // The stub's Destroy takes effect at once, so the Accessory grid is already gone when Init
        // builds the Horn tab, and that build fails.
        Object.Destroy(accessory.root.GetComponentInChildren<UnlockableContentGridUi>().gameObject);
        // Take is called here to clear earlier output, so the Take after Init holds only what Init
        // logged.
        Take();
        box.customizationSelector.Init(racer);
        Assert.Contains("[Error  :MoreCustomisations] Couldn't add the Horn tab; saved choices still apply.", Take());
        Assert.Single(box.customizationSelector.tabs.tabs);
        Assert.Equal("Accessory", accessory.headerLabel.text);
        // After the failed build the Accessory tab is untouched, and its container's parent holds
        // a single child, with nothing left over from the failed tab.
        Assert.Equal(1, accessory.container.transform.parent.childCount);
        Object.Destroy(box.gameObject);
        Object.Destroy(racer.gameObject);
    }
}
