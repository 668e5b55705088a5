/*
 * Tests for what the saved choices do in a race. A honk always plays the stock honk and then any
 * chosen custom horn at Plugin.HornVolume and pitch 1. Random rolls a new custom horn each round,
 * and the chosen car is dressed onto the race car with its hatch following the door. Shared state
 * (HornVolume, Horns' private _customs and the Local choices) is put back in finally blocks or at
 * the end of each test.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Player;
using Xunit;
using static MoreCustomisations.Tests.World;
using Object = UnityEngine.Object;

namespace MoreCustomisations.Tests;

public class RaceTests
{
    /// <summary>
    /// The game's own horn line, which comes first on every honk, at volume 0.8 and pitch 1.2, in
    /// the stub Speaker's format.
    /// </summary>
    private const string StockHonk = "♪ Racer 1 horn: Stock honk (volume 0.8, pitch 1.2)";

    [Fact]
    public void AHonkPlaysTheChosenHornAtTheVolumeAndPitchOneAndStockLeavesTheStockHonk()
    {
        Run("menu", "tab Horn", "pick 3", "race");
        Plugin.HornVolume.Value = 0.5f;
        try
        {
            // Carriage returns are removed so the two lines compare the same on any platform. The
            // custom Beep follows at HornVolume, 0.5, printed in invariant culture.
            Assert.Equal(StockHonk + "\n♪ Racer 1 horn: Beep (volume 0.5, pitch 1)", Run("honk").Replace("\r", "").Trim());
        }
        finally
        {
            // Reset in finally so that a failed assert still leaves volume 1 for the tests that
            // expect it.
            Plugin.HornVolume.Value = 1f;
        }
        Run("pick 1");
        Assert.Equal(StockHonk, Run("honk").Trim());
    }

    [Fact]
    public void RandomRollsACustomHornEachRoundButNotTheLastOne()
    {
        // Picking Random saves a rolled custom name right away, not the word Random, as the next
        // asserts check.
        Run("menu", "tab Horn", "pick 2");
        var last = HornChoices.Get(Local);
        Assert.Contains(last, Horns.Customs);
        // Each race re-rolls the horn and never repeats the last one. This loop can only pass
        // while there are at least two custom horns.
        for (var round = 0; round < 4; round++)
        {
            Run("race");
            var roll = HornChoices.Get(Local);
            Assert.Contains(roll, Horns.Customs);
            Assert.NotEqual(last, roll);
            Assert.Contains($"♪ Racer 1 horn: {roll} (volume 1, pitch 1)", Run("honk"));
            last = roll;
        }
        Run("pick 1");
    }

    [Fact]
    public void RandomWithNoCustomHornsFallsBackToStock()
    {
        // The private static list is swapped through reflection for an empty one, and the loaded
        // list goes back in the finally block.
        var customs = typeof(Horns).GetField("_customs", BindingFlags.NonPublic | BindingFlags.Static);
        var loaded = customs.GetValue(null);
        customs.SetValue(null, new List<string>());
        try
        {
            // With no custom horns, Random is stored as Stock, so the race honks with the stock
            // sound alone.
            HornChoices.SetLocal(Local, Horns.Random);
            Assert.Equal(Horns.Stock, HornChoices.Get(Local));
            Run("race");
            Assert.Equal(StockHonk, Run("honk").Trim());
        }
        finally
        {
            customs.SetValue(null, loaded);
            HornChoices.SetLocal(Local, Horns.Stock);
        }
    }

    [Fact]
    public void TheChosenCarDressesTheRaceCarItsHatchLiftsWithTheDoorAndAHatIsHiddenAgain()
    {
        // Car 2 is picked, the race starts and the back door opens to 40. The hatch lift below is
        // the 22 degrees that follow from that.
        Run("menu", "tab Car", "pick 2", "race", "door 40");
        var car = Shown("Race car of Racer 1");
        Assert.Contains("pieces: Hood (0.8, 0.1, 0.1), Body (0.8, 0.1, 0.1), Hatch (0.8, 0.1, 0.1), WheelFL (0.1, 0.1, 0.1)", car);
        Assert.Contains("stock shown: Boost\n", car);
        Assert.Contains("hatch lift: 22 degrees", car);
        // The lid hangs from the hinge at the hatch's top edge (y 1), not its lowest.
        Assert.Equal(-1f, Example.Game.RaceCar(Local).GetComponentsInChildren<UnityEngine.Transform>(true).First(t => t.name == "MoreCustomisations_Car_HatchLid").localPosition.y);
        Run("hat");
        // After the hat command, Boost is still the only stock part shown, so the hat was hidden
        // again.
        Assert.Contains("stock shown: Boost\n", Shown("Race car of Racer 1"));
        Run("pick 1", "door 0");
        // Picking Stock during the race takes every added piece off, and once the door is shut no
        // stock part is hidden.
        Assert.Contains("stock hidden: none", Shown("Race car of Racer 1"));
    }

    [Fact]
    public void ACarPieceWithNoPartToCarryItIsSkippedWithAWarning()
    {
        var racer = Example.Game.Racer().GetComponent<PlayerData>();
        var effects = Example.Game.RaceCar(racer);
        // Without doorBack the Hatch piece has nothing to hang from. Take then clears the earlier
        // output so only Show's output is checked.
        effects.doorBack = null;
        Take();
        CarView.ForRace(effects, racer).Show("Racer");
        Assert.Contains("[Warning:MoreCustomisations] Racer: this car has no Hatch part to carry it; skipped.", Take());
        // Only the Hatch is skipped; the other pieces, such as the Body, are still added to the
        // car.
        Assert.Contains(effects.GetComponentsInChildren<UnityEngine.MeshRenderer>(), r => r.name == "MoreCustomisations_Car_Body");
        Object.Destroy(racer.gameObject);
    }
}
