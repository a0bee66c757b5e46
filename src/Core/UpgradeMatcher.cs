using System;
using System.Collections.Generic;
using System.Linq;

namespace AlreZa.Core
{
    // The names seen on one upgrade box; empty where nothing was seen.
    public sealed class UpgradeIdentity
    {
        public string[] ComponentNames { get; set; } = Array.Empty<string>();
        public string[] UpgradeIds { get; set; } = Array.Empty<string>();
        public string[] ObjectNames { get; set; } = Array.Empty<string>();
    }

    // Entry is the matched entry, or null with Reason saying why nothing matched.
    public sealed class UpgradeMatch
    {
        public TextureEntry? Entry { get; }
        public string Reason { get; }
        public UpgradeMatch(TextureEntry? entry, string reason) { Entry = entry; Reason = reason; }
    }

    // Tells which catalog entry an upgrade box is.
    public sealed class UpgradeMatcher
    {
        private readonly TextureCatalog _catalog;

        public UpgradeMatcher(TextureCatalog catalog) { _catalog = catalog; }

        public UpgradeMatch Match(UpgradeIdentity identity)
        {
            // Upgrade ids name a modded upgrade exactly, so they decide first; only where none
            // matches do component and object names decide.
            var found = Find(identity.UpgradeIds);
            if (found.Length == 0) found = Find(identity.ComponentNames.Concat(identity.ObjectNames));
            if (found.Length == 1) return new UpgradeMatch(found[0], "");
            return new UpgradeMatch(null, found.Length == 0 ? "No enabled catalog entry matches these names." : "The names match several catalog entries: " + string.Join(", ", found.Select(x => x.Key)) + ".");
        }

        private TextureEntry[] Find(IEnumerable<string> names)
        {
            var seen = new HashSet<string>(names.Select(Normalize));
            return _catalog.Entries.Where(x => x.Enabled && x.Match.Any(name => seen.Contains(Normalize(name)))).ToArray();
        }

        // "Item Upgrade Player Health(Clone)" and "ItemUpgradePlayerHealth" both give
        // "itemupgradeplayerhealth": case, spaces, punctuation and a trailing "(Clone)" don't count.
        private static string Normalize(string name)
        {
            name = name.Trim();
            if (name.EndsWith("(Clone)", StringComparison.OrdinalIgnoreCase)) name = name.Substring(0, name.Length - "(Clone)".Length);
            return new string(name.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        }
    }
}
