using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Example;
using Player;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MoreCustomisations.Tests;

// The plugin, started once as the example starts it, with a bundle and cars written beside the DLL
// first, since it reads them only once. The console, where the log and the sound device write, is kept.
internal static class World
{
    public static readonly string Dir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
    public static readonly string ConfigFile = Path.Combine(Path.GetTempPath(), "mc-tests-" + Environment.ProcessId, "syteza.morecustomisations.cfg");
    private static readonly StringWriter Output = new();
    private static int _read;
    public static readonly Example.Game Host;
    public static readonly string StartOutput;
    public static readonly int Port;

    static World()
    {
        File.Delete(Path.Combine(Dir, "morecustomisations.bundle"));
        using (var zip = ZipFile.Open(Path.Combine(Dir, "morecustomisations.bundle"), ZipArchiveMode.Create))
            foreach (var entry in new[] { "Toot.ogg", "Beep.wav", "Stock.wav", "Random.ogg", "Beep.png" })
                using (var s = zip.CreateEntry(entry).Open())
                    s.Write(Png);
        var cars = Path.Combine(Dir, "cars");
        if (Directory.Exists(cars)) Directory.Delete(cars, true);
        Directory.CreateDirectory(cars);
        File.WriteAllBytes(Path.Combine(cars, "a.car"), CarFile.Encode(Car("Racer", "Hood", "Hatch")));
        File.WriteAllBytes(Path.Combine(cars, "b.car"), CarFile.Encode(Car("Truck")));
        File.WriteAllBytes(Path.Combine(cars, "c.car"), CarFile.Encode(Car("Wheelless")).Take(40).ToArray());
        File.WriteAllBytes(Path.Combine(cars, "d.car"), CarFile.Encode(Car("Racer")));
        File.WriteAllBytes(Path.Combine(cars, "e.car"), CarFile.Encode(Car("Stock")));
        File.WriteAllBytes(Path.Combine(cars, "Truck.png"), Png);

        Console.SetOut(TextWriter.Synchronized(Output));
        Host = new Example.Game();
        BepInEx.Paths.ConfigPath = Path.GetDirectoryName(ConfigFile);
        Loader.Start(typeof(Plugin));
        Port = Host.Connect(0, null, null);
        StartOutput = Take();
    }

    private static byte[] Png
    {
        get
        {
            using var art = new MemoryStream();
            typeof(Plugin).Assembly.GetManifestResourceStream("TabCar.png").CopyTo(art);
            return art.ToArray();
        }
    }

    public static PlayerData Local => Host.Lobby.Player;

    // What was printed since the last call.
    public static string Take()
    {
        var all = Output.ToString();
        var since = all.Substring(_read);
        _read = all.Length;
        return since;
    }

    public static string Run(params string[] commands)
    {
        Take();
        foreach (var command in commands) Host.Run(command);
        return Take();
    }

    // What `show` prints of one car, such as "Race car of Racer 1".
    public static string Shown(string car)
    {
        var lines = Run("show").Replace("\r", "").Split('\n');
        return string.Join("\n", lines.SkipWhile(l => l != car + ":").Skip(1).TakeWhile(l => l.StartsWith("  ")));
    }

    public static string LobbyCar() => Shown("Lobby car of Racer 1");

    // Runs frames until the condition holds, for five seconds at most.
    public static void Until(Func<bool> done)
    {
        for (var i = 0; i < 500 && !done(); i++)
        {
            Thread.Sleep(10);
            Host.Frame();
        }
        Assert.True(done());
    }

    // A car with the required pieces and the given extra ones: one triangle each, wheels in slot 1.
    public static CarData Car(string name, params string[] extra) => new()
    {
        Name = name,
        Slots = new List<CarSlot> { new() { Name = "Paint", R = 0.8f, G = 0.1f, B = 0.1f }, new() { Name = "Rubber", R = 0.1f, G = 0.1f, B = 0.1f } },
        Pieces = CarFile.Required.Concat(extra).Select(p => new CarPiece
        {
            Name = p,
            Meshes = new List<CarMesh>
            {
                new()
                {
                    Slot = p.StartsWith("Wheel") ? 1 : 0,
                    Positions = new[] { 0f, 0, 0, 1, 0, 0, 0, 1, 1 },
                    Normals = new[] { 0f, 1, 0, 0, 1, 0, 0, 1, 0 },
                    Triangles = new[] { 0, 1, 2 },
                },
            },
        }).ToList(),
    };
}
