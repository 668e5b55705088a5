/*
 * These tests check the state the plugin builds at start-up, as seen through the shared World
 * fixture: the captured start log, the config file, the Harmony patch on the car honk, the custom
 * tabs, the horn and car lists, and the car file decoder. Most tests only read the World's
 * `StartOutput` and loaded lists. The bundle test reloads sounds from disk, so it puts the
 * bundle's bytes back in a finally block. The decoder test alters one valid car at a time and
 * expects a specific reason for each rejection.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;
using static MoreCustomisations.Tests.World;

namespace MoreCustomisations.Tests;

public class StartTests
{
    [Fact]
    public void StartBindsTheVolumeLoadsContentPatchesAndLogs()
    {
        Assert.Contains("[Info   :MoreCustomisations] MoreCustomisations loaded.", StartOutput);
        Assert.Contains("Volume = 1", File.ReadAllText(ConfigFile));
        // The plugin's GUID must be among the owners of a patch on the honk method, which shows
        // its Harmony instance applied that patch.
        Assert.Contains(MyPluginInfo.PLUGIN_GUID,
            Harmony.GetPatchInfo(typeof(Effects.CarEffects).GetMethod("Honk")).Owners);
        Assert.Equal(2, CustomTab.All.Count);
    }

    [Fact]
    public void HornListIsStockRandomThenClipsWithoutTheirNamesakes()
    {
        Assert.Contains("Horns loaded: Beep, Random, Stock, Toot (1 icon(s))", StartOutput);
        // The choice list starts with Stock and Random and then the clips. The start log lists all
        // four clip names alphabetically, so clips named Random and Stock do not get entries of
        // their own.
        Assert.Equal(new[] { "Stock", "Random", "Beep", "Toot" }, Horns.All.Select(h => h.ChoiceName));
        // Preview names for Random, Beep and Toot; Beep's has no file extension, unlike the other
        // two.
        Assert.Equal(new[] { "Random.png", "Beep", "Horn.png" }, Horns.All.Skip(1).Take(3).Select(h => h.preview.name));
    }

    [Fact]
    public void AMissingOrUnreadableBundleIsLoggedAndKeepsTheClips()
    {
        var path = Path.Combine(Dir, "morecustomisations.bundle");
        var bundle = File.ReadAllBytes(path);
        try
        {
            // Overwriting the bundle with text gives a file that exists but can't be read, so the
            // load must warn rather than fail.
            File.WriteAllText(path, "not a zip");
            Sounds.Load();
            Assert.Contains("[Warning:MoreCustomisations] Sound bundle failed to load", Take());
            File.Delete(path);
            Sounds.Load();
            Assert.Contains("No sound bundle next to the DLL; only the stock horn is available.", Take());
            // After both failed loads there are still four clips, so a failed reload keeps the
            // clips that were loaded before.
            Assert.Equal(4, Sounds.Clips.Length);
        }
        finally
        {
            // The original bundle goes back even when an assertion fails, because the other tests
            // read the same file.
            File.WriteAllBytes(path, bundle);
        }
    }

    [Fact]
    public void CarListIsStockThenFilesInOrdinalOrderWithIcons()
    {
        Assert.Equal(new[] { "Stock", "Racer", "Truck" }, Cars.All.Select(c => c.ChoiceName));
        // Racer shows the same TabCar.png as Stock, while Truck has an icon of its own.
        Assert.Equal(new[] { "TabCar.png", "TabCar.png", "Truck.png" }, Cars.All.Select(c => c.preview.name));
        Assert.Contains("Cars loaded: Racer, Truck", StartOutput);
        // Encoding then decoding Racer checks that the piece order, the first slot's red value and
        // the Hatch triangles survive a round trip.
        var racer = CarFile.Decode(CarFile.Encode(Cars.Get("Racer")), out _);
        Assert.Equal(new[] { "Body", "WheelFL", "WheelFR", "WheelBL", "WheelBR", "Hood", "Hatch" }, racer.Pieces.Select(p => p.Name));
        Assert.Equal(0.8f, racer.Slots[0].R);
        Assert.Equal(new[] { 0, 1, 2 }, racer.Pieces[6].Meshes[0].Triangles);
    }

    [Fact]
    public void CarsSkipABadFileATakenNameAndStock()
    {
        // c.car cannot be read; d.car repeats the name of the Racer loaded before it; e.car uses
        // the reserved name Stock.
        Assert.Contains("[Warning:MoreCustomisations] Skipped car c.car: truncated or malformed", StartOutput);
        Assert.Contains("Skipped car d.car: the name 'Racer' is taken.", StartOutput);
        Assert.Contains("Skipped car e.car: the name 'Stock' is taken.", StartOutput);
    }

    [Fact]
    public void DecodeRefusesWhatIsNotASafeCar()
    {
        byte[] Bytes(CarData car) => CarFile.Encode(car);
        CarData With(System.Action<CarData> change)
        {
            var car = Car("Test");
            change(car);
            return car;
        }

        var good = Bytes(Car("Test"));
        // Each case pairs bytes with the start of the error they must produce. Byte 0 is part of
        // the file marker and byte 5 holds the version, as the "not a car file" and "version 2"
        // cases show.
        var cases = new (byte[] Bytes, string Why)[]
        {
            (null, "missing or over 4 MB"),
            (new byte[4 * 1024 * 1024 + 1], "missing or over 4 MB"),
            (good.Select((b, i) => i == 0 ? (byte)'X' : b).ToArray(), "not a car file"),
            (good.Select((b, i) => i == 5 ? (byte)2 : b).ToArray(), "version 2, expected 1"),
            (good.Take(good.Length - 1).ToArray(), "truncated or malformed"),
            (good.Append((byte)0).ToArray(), "bytes left over"),
            (Bytes(With(c => c.Name = "")), "name must be 1 to 64 characters"),
            (Bytes(With(c => c.Slots[0].Name = "")), "a slot has no name"),
            (Bytes(With(c => c.Pieces[0].Name = "Wing")), "unknown piece 'Wing'"),
            (Bytes(With(c => c.Pieces[1].Name = "Body")), "piece 'Body' appears twice"),
            (Bytes(With(c => c.Pieces.RemoveAt(4))), "missing required piece 'WheelBR'"),
            (Bytes(With(c => c.Pieces[0].Meshes[0].Slot = 2)), "Body: slot 2 out of range"),
            (Bytes(With(c => c.Pieces[0].Meshes[0].Triangles[2] = 3)), "Body: index 3 out of range"),
            (Bytes(With(c => c.Pieces[0].Meshes[0].Triangles = new[] { 0, 1 })), "2 indices in Body, expected 3"),
            (Bytes(With(c => c.Pieces[0].Meshes[0].Triangles = new[] { 0, 1, 2, 0 })), "Body: 4 indices isn't whole triangles"),
            (Bytes(With(c => c.Pieces[0].Meshes[0].Positions[0] = float.NaN)), "non-finite number"),
            (Bytes(With(c => c.Pieces[0].Meshes = new[] { c.Pieces[0].Meshes[0], c.Pieces[0].Meshes[0] }
                .Select(m => new CarMesh { Positions = m.Positions, Normals = m.Normals, Triangles = new int[36000] }).ToList())), "over 20000 triangles"),
        };
        foreach (var (bytes, why) in cases)
        {
            Assert.Null(CarFile.Decode(bytes, out var error));
            // StartsWith allows the decoder to add detail after the expected reason.
            Assert.StartsWith(why, error);
        }
    }
}
