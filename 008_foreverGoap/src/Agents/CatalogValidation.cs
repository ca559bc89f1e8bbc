/*
 * Holds the results of checking an agent catalog: severity-tagged issues, a reachability result
 * with owned items and blocked entries, harvest yield descriptions and summary counts. Validity
 * and reachability are recomputed from these collections on each read, not stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace forever.Goap.Agents
{
    public sealed class DefinitionIssue
    {
        public DefinitionIssue(DefinitionIssueSeverity severity, string code, string subject, string message) { Severity = severity; Code = code; Subject = subject; Message = message; }

        public DefinitionIssueSeverity Severity { get; }

        public string Code { get; }

        public string Subject { get; }

        public string Message { get; }

        /// <summary>
        /// Any severity other than Error prints as "warning", giving text such as "error C1 Axe:
        /// message".
        /// </summary>
        public override string ToString() => (Severity == DefinitionIssueSeverity.Error ? "error" : "warning") + " " + Code + " " + Subject + ": " + Message;
    }

    public sealed class HarvestSource
    {
        public string Species = "";
        public string Item = "";
        public int Quantity = 1;
        public IReadOnlyList<string> Tools = Array.Empty<string>();
    }

    public sealed class S0Result
    {
        /// <summary>
        /// True only when Blocked is empty; Steps and Owned do not affect it.
        /// </summary>
        public bool Reached => Blocked.Count == 0;

        public List<string> Steps = new List<string>();
        /// <summary>
        /// Ordinal ignore-case comparison, so "Wood" and "wood" count as one owned item.
        /// </summary>
        public HashSet<string> Owned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, List<string>> Blocked = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
    }

    public sealed class CatalogValidationReport
    {
        public List<DefinitionIssue> Issues = new List<DefinitionIssue>();
        public S0Result S0 = new S0Result();
        public AgentCatalog Catalog;
        public IEnumerable<DefinitionIssue> Errors => Issues.Where(i => i.Severity == DefinitionIssueSeverity.Error);
        public IEnumerable<DefinitionIssue> Warnings => Issues.Where(i => i.Severity == DefinitionIssueSeverity.Warning);

        /// <summary>
        /// Scans Issues on every read; warnings alone leave the report valid.
        /// </summary>
        public bool Valid => !Errors.Any();

        public int ConstructionModules;
        public int ReachableItems;
        public int UnreachableItems;
    }
}
