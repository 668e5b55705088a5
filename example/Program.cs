using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Sockets;
using System.Threading;

namespace Example;

// Starts the game with its plugins, then runs its frames all the time, about fifty a second, as the
// game does; commands are read from stdin apart from them, a line each, and each runs between two
// frames, until "quit" or the end of input.
// Settings: [--game DIR] [--host PORT | --join ADDRESS PORT]; without them the game runs alone, as host.
public static class Program
{
    public static void Main(string[] args)
    {
        var gameDir = AppContext.BaseDirectory;
        int? hostPort = null, joinPort = null;
        string joinAddress = null;
        bool Number(int i, out int value) =>
            int.TryParse(i < args.Length ? args[i] : null, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);

        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--game": gameDir = args[++i]; break;
                case "--host" when Number(i + 1, out var host): hostPort = host; i++; break;
                case "--join" when Number(i + 2, out var join): joinAddress = args[i + 1]; joinPort = join; i += 2; break;
                default: Console.WriteLine($"Unknown setting {args[i]}; settings: [--game DIR] [--host PORT | --join ADDRESS PORT]"); return;
            }
        }

        var game = new Game();
        Loader.LoadAll(gameDir);
        try
        {
            game.Connect(hostPort, joinAddress, joinPort);
        }
        catch (SocketException) when (joinAddress != null) { }
        if (game.Lobby == null)
        {
            Console.WriteLine($"No game answers at {joinAddress}:{joinPort}.");
            return;
        }

        var lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                lines.Add(line);
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();
        while (!lines.IsCompleted)
        {
            if (lines.TryTake(out var line, 20)) game.Run(line);
            else game.Frame();
        }
    }
}
