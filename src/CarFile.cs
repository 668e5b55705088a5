/*
 * Defines an in-memory car (named colour slots, and pieces made of meshes that each paint with one
 * slot) and a versioned binary format for it. Encode writes the model out without checking it.
 * Decode reads it back through Read, which enforces structural limits as it goes, and then through
 * Problem, which checks names against the fixed piece lists. Read and its helpers signal bad input
 * by throwing InvalidDataException, and Decode turns that into a null result plus a message. The
 * order Encode writes fields in must match the order Read consumes them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace MoreCustomisations
{
    internal sealed class CarData
    {
        public string Name;
        public List<CarSlot> Slots;
        public List<CarPiece> Pieces;
    }

    internal sealed class CarSlot
    {
        public string Name;
        public float R, G, B;
    }

    internal sealed class CarPiece
    {
        public string Name;
        public List<CarMesh> Meshes;
    }

    internal sealed class CarMesh
    {
        /// <summary>
        /// Index into CarData.Slots; Read rejects any value outside 0 to slot count minus 1.
        /// </summary>
        public int Slot;
        public float[] Positions; // x,y,z per vertex
        public float[] Normals;   // x,y,z per vertex
        public int[] Triangles;   // three per triangle
    }

    internal static class CarFile
    {
        /// <summary>
        /// Every piece name a file may use; Problem rejects any other name.
        /// </summary>
        public static readonly string[] Pieces =
        {
            "Body", "Hood", "DoorLeft", "DoorRight", "Hatch",
            "WheelFL", "WheelFR", "WheelBL", "WheelBR",
        };

        /// <summary>
        /// Subset of Pieces that every car must contain.
        /// </summary>
        public static readonly string[] Required =
        {
            "Body", "WheelFL", "WheelFR", "WheelBL", "WheelBR",
        };

        private const string Magic = "MCCAR";
        private const int Version = 1;

        /// <summary>
        /// Read checks MaxBytes on the whole file, MaxVertices per mesh, and MaxTriangles summed
        /// over all meshes of the car.
        /// </summary>
        private const int MaxBytes = 4 * 1024 * 1024;
        private const int MaxTriangles = 20000;
        private const int MaxVertices = 65535;

        /// <summary>
        /// Layout: magic bytes, int32 version, name, slot count, then each slot's name and R, G, B
        /// floats, then piece count, then each piece's name and mesh count, then each mesh's slot,
        /// vertex count, interleaved position and normal per vertex, index count and indices.
        /// </summary>
        public static byte[] Encode(CarData car)
        {
            using (var stream = new MemoryStream())
            using (var w = new BinaryWriter(stream, Encoding.UTF8))
            {
                // Written as raw bytes rather than Write(string), which would add a length prefix
                // that Read doesn't expect.
                w.Write(Encoding.ASCII.GetBytes(Magic));
                w.Write(Version);
                WriteString(w, car.Name);

                w.Write(car.Slots.Count);
                foreach (var s in car.Slots)
                {
                    WriteString(w, s.Name);
                    w.Write(s.R);
                    w.Write(s.G);
                    w.Write(s.B);
                }

                w.Write(car.Pieces.Count);
                foreach (var p in car.Pieces)
                {
                    WriteString(w, p.Name);
                    w.Write(p.Meshes.Count);
                    foreach (var m in p.Meshes)
                    {
                        w.Write(m.Slot);

                        // The vertex count comes from Positions, so Normals must hold at least as
                        // many values or indexing throws.
                        int v = m.Positions.Length / 3;
                        w.Write(v);
                        for (int i = 0; i < v; i++)
                        {
                            for (int k = 0; k < 3; k++) w.Write(m.Positions[i * 3 + k]);
                            for (int k = 0; k < 3; k++) w.Write(m.Normals[i * 3 + k]);
                        }

                        // Writes the index count, not the triangle count, and Read expects the
                        // same.
                        w.Write(m.Triangles.Length);
                        foreach (var i in m.Triangles) w.Write(i);
                    }
                }
                return stream.ToArray();
            }
        }

        // Null, with the reason, if it can't be read into something safe to use.
        public static CarData Decode(byte[] bytes, out string error)
        {
            try
            {
                error = null;
                var car = Read(bytes);
                error = Problem(car);
                // A car that reads cleanly but fails Problem still comes back as null, with
                // Problem's message.
                return error == null ? car : null;
            }
            catch (InvalidDataException e)
            {
                error = e.Message;
                return null;
            }
            catch (Exception e) when (e is EndOfStreamException || e is IOException || e is ArgumentException)
            {
                error = "truncated or malformed (" + e.Message + ")";
                return null;
            }
        }

        private static CarData Read(byte[] bytes)
        {
            // 4 * 1024 * 1024 = 4,194,304 bytes, which bounds every later read.
            if (bytes == null || bytes.Length > MaxBytes)
                throw new InvalidDataException("missing or over 4 MB");

            using (var r = new BinaryReader(new MemoryStream(bytes), Encoding.UTF8))
            {
                // On a short file, ReadBytes returns fewer bytes, so this comparison fails instead
                // of throwing.
                if (Encoding.ASCII.GetString(r.ReadBytes(Magic.Length)) != Magic)
                    throw new InvalidDataException("not a car file");

                int version = r.ReadInt32();
                if (version != Version)
                    throw new InvalidDataException($"version {version}, expected {Version}");

                var car = new CarData { Name = ReadString(r), Slots = new List<CarSlot>(), Pieces = new List<CarPiece>() };

                // Between 1 and 16 slots. Each mesh's slot is checked against this count, which is
                // why slots come before pieces in the file.
                int slotCount = Count(r, 1, 16, "slots");
                for (int i = 0; i < slotCount; i++)
                    car.Slots.Add(new CarSlot { Name = ReadString(r), R = ReadFloat(r), G = ReadFloat(r), B = ReadFloat(r) });

                int pieceCount = Count(r, 1, 16, "pieces");
                int triangles = 0;
                for (int i = 0; i < pieceCount; i++)
                {
                    var p = new CarPiece { Name = ReadString(r), Meshes = new List<CarMesh>() };

                    int meshCount = Count(r, 1, 16, "meshes in " + p.Name);
                    for (int j = 0; j < meshCount; j++)
                    {
                        int slot = r.ReadInt32();
                        if (slot < 0 || slot >= slotCount)
                            throw new InvalidDataException($"{p.Name}: slot {slot} out of range");

                        // Each array holds vc * 3 floats, so the maximum of 65535 vertices gives
                        // 196,605 floats per array.
                        int vc = Count(r, 1, MaxVertices, "vertices in " + p.Name);
                        var m = new CarMesh { Slot = slot, Positions = new float[vc * 3], Normals = new float[vc * 3] };
                        for (int k = 0; k < vc; k++)
                        {
                            for (int q = 0; q < 3; q++) m.Positions[k * 3 + q] = ReadFloat(r);
                            for (int q = 0; q < 3; q++) m.Normals[k * 3 + q] = ReadFloat(r);
                        }

                        // This is an index count, from 3 to 60000, and it must also be a multiple
                        // of 3.
                        int indexCount = Count(r, 3, MaxTriangles * 3, "indices in " + p.Name);
                        if (indexCount % 3 != 0)
                            throw new InvalidDataException($"{p.Name}: {indexCount} indices isn't whole triangles");
                        // A running total over every mesh of every piece. For example, meshes of
                        // 15000 and 6000 triangles each pass alone, but together they reach 21000,
                        // which is over 20000.
                        triangles += indexCount / 3;
                        if (triangles > MaxTriangles) // per car
                            throw new InvalidDataException($"over {MaxTriangles} triangles");

                        m.Triangles = new int[indexCount];
                        for (int k = 0; k < indexCount; k++)
                        {
                            int at = r.ReadInt32();
                            // Indices may refer only to this mesh's own vertices.
                            if (at < 0 || at >= vc)
                                throw new InvalidDataException($"{p.Name}: index {at} out of range");
                            m.Triangles[k] = at;
                        }
                        p.Meshes.Add(m);
                    }
                    car.Pieces.Add(p);
                }

                // Any bytes left after the last mesh reject the file.
                if (r.BaseStream.Position != r.BaseStream.Length)
                    throw new InvalidDataException("bytes left over");

                return car;
            }
        }

        /// <summary>
        /// Runs after a successful structural read and returns the first problem found, or null.
        /// The checks run in this order: name, slot names, unknown pieces, duplicates, missing
        /// required pieces.
        /// </summary>
        private static string Problem(CarData car)
        {
            // Length counts UTF-16 characters, which is separate from ReadString's 256-byte cap.
            if (string.IsNullOrEmpty(car.Name) || car.Name.Length > 64)
                return "name must be 1 to 64 characters";
            if (car.Slots.Any(s => string.IsNullOrEmpty(s.Name)))
                return "a slot has no name";

            var names = car.Pieces.Select(p => p.Name).ToList();

            // Contains compares ordinally and case-sensitively, so "body" counts as unknown.
            var unknown = names.FirstOrDefault(n => !Pieces.Contains(n));
            if (unknown != null)
                return "unknown piece '" + unknown + "' (pieces: " + string.Join(", ", Pieces) + ")";

            // Two pieces would be drawn twice, with nothing to say which is meant.
            var twice = names.GroupBy(n => n).FirstOrDefault(g => g.Count() > 1);
            if (twice != null)
                return "piece '" + twice.Key + "' appears twice";

            // Checked last, so an unknown or duplicate piece is reported before a missing one.
            var missing = Required.FirstOrDefault(n => !names.Contains(n));
            return missing == null ? null : "missing required piece '" + missing + "'";
        }

        /// <summary>
        /// Reads an int32 and throws unless it lies in min to max inclusive, so a corrupt negative
        /// or huge count fails before anything is allocated from it.
        /// </summary>
        private static int Count(BinaryReader r, int min, int max, string what)
        {
            int n = r.ReadInt32();
            if (n < min || n > max)
                throw new InvalidDataException($"{n} {what}, expected {min} to {max}");
            return n;
        }

        private static float ReadFloat(BinaryReader r)
        {
            // Rejecting NaN and infinities keeps every decoded position, normal and colour finite.
            float f = r.ReadSingle();
            if (float.IsNaN(f) || float.IsInfinity(f))
                throw new InvalidDataException("non-finite number");
            return f;
        }

        private static string ReadString(BinaryReader r)
        {
            // Strings are stored as an int32 byte count from 0 to 256, followed by that many UTF-8
            // bytes.
            int n = Count(r, 0, 256, "string bytes");
            var bytes = r.ReadBytes(n);
            // ReadBytes returns a shorter array at end of stream instead of throwing, so the short
            // read is turned into an exception here.
            if (bytes.Length != n)
                throw new EndOfStreamException();
            return Encoding.UTF8.GetString(bytes);
        }

        private static void WriteString(BinaryWriter w, string value)
        {
            // No length cap here, while Read accepts at most 256 bytes.
            var bytes = Encoding.UTF8.GetBytes(value);
            w.Write(bytes.Length);
            w.Write(bytes);
        }
    }
}
