/*
 * Keeps the list of cars on offer: the stock car plus each valid .car file in a cars folder beside
 * the DLL. The files are read once, on the first access to Loaded. All builds the menu entries
 * from them, taking icons from matching PNGs. Both results are cached in static fields and never
 * rebuilt, so files added later aren't picked up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace MoreCustomisations
{
    internal static class Cars
    {
        public const string Stock = "Stock";

        private static string Folder
        {
            // Assembly.Location is the DLL's own path, so the folder sits beside it.
            get { return Path.Combine(Path.GetDirectoryName(typeof(Cars).Assembly.Location), "cars"); }
        }

        private static List<CarData> _loaded;
        private static List<ChoiceContent> _all;
        private static Texture2D _defaultIcon;

        public static IReadOnlyList<CarData> Loaded
        {
            get { return _loaded ?? (_loaded = Load()); }
        }

        public static IReadOnlyList<ChoiceContent> All
        {
            get
            {
                // Stock always comes first, followed by the loaded cars in file order.
                return _all ?? (_all = new[] { Stock }.Concat(Loaded.Select(c => c.Name))
                                                      .Select(n => ChoiceContent.Create("Car", n, Icon(n)))
                                                      .ToList());
            }
        }

        public static CarData Get(string name)
        {
            // Returns null for Stock or any unknown name, because Load never adds a car named
            // Stock.
            return Loaded.FirstOrDefault(c => c.Name == name);
        }

        private static Texture2D Icon(string name)
        {
            // A loaded car uses its own PNG, so "Rally" maps to cars/Rally.png. Stock, or a car
            // without a readable PNG, falls back to the embedded TabCar.png, which is loaded once
            // and then reused.
            return (name == Stock ? null : Art.LoadFile(Path.Combine(Folder, name + ".png")))
                   ?? _defaultIcon ?? (_defaultIcon = Art.Load("TabCar.png"));
        }

        private static List<CarData> Load()
        {
            var loaded = new List<CarData>();
            if (!Directory.Exists(Folder))
            {
                Plugin.Log.LogInfo("No cars folder next to the DLL; only the stock car is available.");
                return loaded;
            }

            // Sorting ordinally makes the load order, and so which file keeps a duplicate name,
            // the same on every machine.
            foreach (var file in Directory.GetFiles(Folder, "*.car").OrderBy(f => f, StringComparer.Ordinal))
            {
                CarData car;
                string why;
                // Decode handles malformed content, so this catch only covers failures reading the
                // file itself.
                try { car = CarFile.Decode(File.ReadAllBytes(file), out why); }
                catch (IOException e) { car = null; why = e.Message; }
                if (car == null)
                    Plugin.Log.LogWarning($"Skipped car {Path.GetFileName(file)}: {why}");
                else if (car.Name == Stock || loaded.Any(c => c.Name == car.Name))
                    Plugin.Log.LogWarning($"Skipped car {Path.GetFileName(file)}: the name '{car.Name}' is taken.");
                else
                    loaded.Add(car);
            }

            Plugin.Log.LogInfo("Cars loaded: " + (loaded.Count > 0 ? string.Join(", ", loaded.Select(c => c.Name)) : "none"));
            return loaded;
        }

        public static readonly Choices Choices = new Choices("Car", "Cars", Stock, null);
    }
}
