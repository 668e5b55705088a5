using System;
using System.Globalization;

namespace Example;

// Starts the game with its plugins, then reads commands from stdin, a line each, running a frame
// after each, until "quit" or the end of input.
// Settings: [--game DIR] [--host PORT | --join ADDRESS PORT]; without them the game runs alone, as host.
public static class Program
{
    public static void Main(string[] args)
    {
        var gameDir = AppContext.BaseDirectory;
        int? hostPort = null, joinPort = null;
        string joinAddress = null;
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--game": gameDir = args[++i]; break;
                case "--host": hostPort = int.Parse(args[++i], CultureInfo.InvariantCulture); break;
                case "--join": joinAddress = args[++i]; joinPort = int.Parse(args[++i], CultureInfo.InvariantCulture); break;
                default: Console.WriteLine($"Unknown setting {args[i]}; settings: [--game DIR] [--host PORT | --join ADDRESS PORT]"); return;
            }
        }

        var game = new Game();
        Loader.LoadAll(gameDir);
        game.Connect(hostPort, joinAddress, joinPort);
        string line;
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            game.Run(line);
    }
}
