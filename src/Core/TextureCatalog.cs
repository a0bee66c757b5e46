using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace AlreZa.Core
{
    // The texture catalog, textures.json beside the plug-in: the artwork of each upgrade and the
    // Upgrade Pack mesh's faces.
    public sealed class TextureCatalog
    {
        public TextureEntry[] Entries { get; set; } = Array.Empty<TextureEntry>();
        // The Upgrade Pack mesh's faces in its UV layout, in the order of each entry's SourceRegions.
        public AtlasRegion[] TargetRegions { get; set; } = Array.Empty<AtlasRegion>();

        public static TextureCatalog FromJson(string json)
        {
            var catalog = JsonConvert.DeserializeObject<TextureCatalog>(json) ?? throw new InvalidDataException("The texture catalog is empty.");
            if (catalog.Entries == null || catalog.Entries.Length == 0) throw new InvalidDataException("The texture catalog has no entries.");
            var keys = new HashSet<string>(StringComparer.Ordinal);
            foreach (var entry in catalog.Entries)
            {
                if (string.IsNullOrWhiteSpace(entry.Key) || string.IsNullOrWhiteSpace(entry.File)) throw new InvalidDataException("A texture catalog entry has no Key or File.");
                if (!keys.Add(entry.Key)) throw new InvalidDataException("The texture catalog uses the key " + entry.Key + " twice.");
            }
            return catalog;
        }
    }

    public sealed class TextureEntry
    {
        // Names the replacement material "AlreZa/<Key>" and keys the texture cache.
        public string Key { get; set; } = "";
        public string Title { get; set; } = "";
        // The image's name under Textures/.
        public string File { get; set; } = "";
        // False: the art ships but no upgrade is assigned to it.
        public bool Enabled { get; set; } = true;
        // The names that identify its upgrade: the game's item name, or a modded upgrade's id.
        public string[] Match { get; set; } = Array.Empty<string>();
        // Where each face's panel lies in the image, in the order of the catalog's TargetRegions.
        public AtlasRegion[] SourceRegions { get; set; } = Array.Empty<AtlasRegion>();
    }

    // A rectangle in UV units from 0 to 1, origin at the bottom left.
    public sealed class AtlasRegion
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
    }
}
