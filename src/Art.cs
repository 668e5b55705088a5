/*
 * Turns PNG bytes into Unity textures, read either from resources embedded in the assembly or from
 * a file on disk. Both paths go through Decode, and a missing resource, a missing file or bytes
 * that won't decode give a null texture rather than an exception.
 */
using System.IO;
using UnityEngine;

namespace MoreCustomisations
{
    internal static class Art
    {
        // Embed it: <EmbeddedResource Include="art\X.png" LogicalName="X.png" />
        public static Texture2D Load(string file)
        {
            using (var s = typeof(Art).Assembly.GetManifestResourceStream(file))
            {
                // GetManifestResourceStream returns null when no resource has exactly this logical
                // name, so a wrong name ends here with a warning.
                if (s == null)
                {
                    Plugin.Log.LogWarning($"Image '{file}' isn't embedded; is it in art/?");
                    return null;
                }
                var bytes = new byte[s.Length];
                s.Read(bytes, 0, bytes.Length);
                return Decode(bytes, file);
            }
        }

        // For images files ship next to the DLL, so art doesn't mean a recompile.
        public static Texture2D LoadFile(string path)
        {
            // A missing file returns null without a warning, so callers can try this first and
            // fall back to something else.
            if (!File.Exists(path))
                return null;
            return Decode(File.ReadAllBytes(path), Path.GetFileName(path));
        }

        private static Texture2D Decode(byte[] bytes, string name)
        {
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = name, wrapMode = TextureWrapMode.Clamp }; // LoadImage resizes it
            // LoadImage returns false for bytes it can't decode, and the texture is then dropped.
            if (tex.LoadImage(bytes))
                return tex;

            Plugin.Log.LogWarning($"Image '{name}' isn't a readable PNG.");
            return null;
        }
    }
}
