using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace forever.Goap.Protocol
{
    // One placed building.
    public sealed class BuildingView
    {
        public Guid Id;
        public Guid SettlementId;
        public Vec3 Position;
        public Vec3 Up;
        public float Yaw, Pitch, Roll;
        public Vec3 Size;
        public uint ColorRgba;
        public float Progress;
        public bool Completed;
        public Guid BuildingId;
        public Guid OwnerId;
        public string WorksiteId = "";
        public string Detail = "";
        public string OwnerPlayer = "";
        public string CatalogId = "";
        public string CatalogHash = "";
    }

    public sealed class BlueprintOption
    {
        public Vec3 Size;
        public string WorksiteId = "";
        public string Costs = "";
        public string Tools = "";
        public string Recipes = "";       // "Id:In>Out@sec#Tool,Tool,..."
    }

    public sealed class CraftRecipe
    {
        public string Id = "";
        /// <summary>
        /// Item keys are case-insensitive, so "flour" and "Flour" collapse into one entry, with the
        /// last one parsed winning.
        /// </summary>
        public Dictionary<string, int> Inputs = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, int> Outputs = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        public List<string> Tools = new List<string>();
        /// <summary>
        /// Entry i holds every accepted tool for Tools[i], including the primary tool. Parse keeps
        /// the two lists the same length.
        /// </summary>
        public List<string[]> ToolOptions = new List<string[]>();
        public float Seconds;
        /// <summary>
        /// Seconds is rendered with at most two decimals, so 3.456 becomes "3.46". The '#' section
        /// is omitted when there are no tools.
        /// </summary>
        public static string Format(IEnumerable<CraftRecipe> recipes)
            => string.Join("|", recipes.Select(r => r.Id + ":" + Items(r.Inputs) + ">" + Items(r.Outputs)
                + "@" + r.Seconds.ToString("0.##", CultureInfo.InvariantCulture)
                + (r.Tools.Count > 0 ? "#" + string.Join(",", r.Tools.Select((t, i) => string.Join("/", r.Accepted(i)))) : "")));
        /// <summary>
        /// Puts the primary tool first, then its alternatives, with duplicates removed
        /// case-insensitively. If ToolOptions is shorter than Tools, only the primary tool is
        /// returned.
        /// </summary>
        public string[] Accepted(int index)
        {
            string primary = Tools[index];
            string[] alternatives = index < ToolOptions.Count ? ToolOptions[index] : Array.Empty<string>();
            return new[] { primary }.Concat(alternatives).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }
        public static List<CraftRecipe> Parse(string text)
        {
            var recipes = new List<CraftRecipe>();
            foreach (string raw in (text ?? "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = raw.IndexOf(':'), gt = raw.IndexOf('>'), at = raw.IndexOf('@');
                // Requires a non-empty Id, then '>' after ':' and '@' after '>'. The positions
                // come from the first occurrence of each character.
                if (colon <= 0 || gt < colon || at < gt) continue;
                // The '#' is searched for only after '@', so a '#' earlier in the entry is
                // ignored.
                int hash = raw.IndexOf('#', at);
                string sec = hash < 0 ? raw.Substring(at + 1) : raw.Substring(at + 1, hash - at - 1);
                if (!float.TryParse(sec, NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds)) continue;
                var recipe = new CraftRecipe { Id = raw.Substring(0, colon), Seconds = seconds };
                if (!ParseItems(raw.Substring(colon + 1, gt - colon - 1), recipe.Inputs)
                    || !ParseItems(raw.Substring(gt + 1, at - gt - 1), recipe.Outputs) || recipe.Outputs.Count == 0)
                    continue;
                if (hash >= 0)
                    foreach (string group in raw.Substring(hash + 1).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string[] alternatives = group.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                        // The first alternative becomes the primary tool, and the full group,
                        // primary included, goes into ToolOptions.
                        if (alternatives.Length == 0) continue;
                        recipe.Tools.Add(alternatives[0]);
                        recipe.ToolOptions.Add(alternatives);
                    }
                recipes.Add(recipe);
            }
            return recipes;
        }
        static string Items(Dictionary<string, int> items)
            => string.Join(",", items.Select(i => i.Key + "=" + i.Value.ToString(CultureInfo.InvariantCulture)));
        /// <summary>
        /// Fails on any item that is not a non-empty key, '=' and a positive integer, for example
        /// "Flour=0" or "Flour".
        /// </summary>
        static bool ParseItems(string text, Dictionary<string, int> target)
        {
            foreach (string item in text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = item.Split('=');
                if (parts.Length != 2 || parts[0].Length == 0
                    || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int count)
                    || count <= 0) return false;
                target[parts[0]] = count;
            }
            return true;
        }
    }

    public sealed class SettlementView
    {
        public Guid Id;
        public string Name = "";
        public string StrategyId = "";
        public Vec3 Center;
        public uint ColorRgba;
        public int Residents;
        public float TerritoryRadius;
        public float TerritoryStrength = 1;
    }
}
