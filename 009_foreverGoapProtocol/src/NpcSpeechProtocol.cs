/*
 * NpcSpeechKeys builds and parses tagged speech lines of the form "[speaker] @npc.say
 * key=value;key=value" with URI-escaped values. It renders parsed fields through a caller-supplied
 * lookup(section, key) that returns null when no entry exists. Render picks the rule template,
 * prepends a greeting unless the rule is too_far, and Fill replaces placeholders. Each placeholder
 * falls back through sections to a readable default, so rendering never fails on missing entries.
 * PlayerChainStep is a plain holder for one chain step with a space-joined text form.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace forever.Goap.Protocol;

/// <summary>
/// Keys and wire format of a tagged NPC speech line, and its rendering into text
/// through a section/key lookup.
/// </summary>
public static class NpcSpeechKeys {
    public const string Marker = "@npc.say ";
    public const string Rule = "rule", Greeting = "greeting", Name = "name", Job = "job";
    public const string Target = "target", Building = "building", Workplace = "workplace";
    public const string Carry = "carry", Amount = "amount", Settlement = "settlement";
    public const string TooFar = "too_far", Fallback = "fallback";
    public const string RuleSection = "speech", GreetingSection = "speech_greeting";
    public const string ResourceSection = "speech_resource", BuildingSection = "speech_building";
    public const string JobSection = "speech_job", WordSection = "speech_word";

    public static string Format(string speaker, IEnumerable<KeyValuePair<string, string>> fields) {
        var line = new StringBuilder("[").Append(speaker).Append("] ").Append(Marker);
        bool first = true;
        foreach (var pair in fields.Where(f => !String.IsNullOrEmpty(f.Value)).OrderBy(f => f.Key, StringComparer.Ordinal)) {
            if (!first) line.Append(';'); first = false;
            line.Append(pair.Key).Append('=').Append(Uri.EscapeDataString(pair.Value));
        }
        return line.ToString();
    }

    public static bool TryParse(string? line, out string prefix,
                                out Dictionary<string, string> fields) {
        prefix = ""; fields = new Dictionary<string, string>(StringComparer.Ordinal);
        // A line must begin with '[', and its first "] @npc.say " occurrence marks the end of the
        // prefix.
        if (String.IsNullOrEmpty(line) || line[0] != '[') return false;
        int start = line.IndexOf("] " + Marker, StringComparison.Ordinal);
        if (start < 0) return false;
        // The prefix keeps "[speaker] " including the trailing space, because start + 2 covers the
        // "] ".
        prefix = line.Substring(0, start + 2);
        foreach (string part in line.Substring(start + 2 + Marker.Length).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)) {
            int equal = part.IndexOf('=');
            // A segment with no '=' or starting with '=' fails the whole parse, possibly leaving
            // fields partly filled. A repeated key keeps its last value.
            if (equal <= 0) return false; fields[part.Substring(0, equal)] = Uri.UnescapeDataString(part.Substring(equal + 1));
        }
        // The line counts as parsed only when a rule field is present.
        return fields.ContainsKey(Rule);
    }

    public static string Render(IReadOnlyDictionary<string, string> fields,
                                Func<string, string, string?> lookup) {
        // When the rule has no entry in the speech section, the raw rule id is spoken as the text.
        string rule = Text(Rule), spoken = lookup(RuleSection, rule) ?? rule;
        if (rule == TooFar) return Fill(spoken, fields, lookup);
        // The greeting falls back to the "default" entry, then to empty. Trim then removes the
        // joining space when the greeting is empty.
        string greeting = lookup(GreetingSection, Text(Greeting)) ?? lookup(GreetingSection, "default") ?? "";
        return (Fill(greeting, fields, lookup) + " " + Fill(spoken, fields, lookup)).Trim();

        string Text(string key) => fields.TryGetValue(key, out string? value) ? value : "";
    }

    private static string Fill(string template, IReadOnlyDictionary<string, string> fields,
                               Func<string, string, string?> lookup) {
        // Templates without '{' are returned unchanged, which skips all placeholder lookups.
        if (template.IndexOf('{') < 0) return template;
        string name = Text(Name), job = Text(Job), target = Text(Target), building = Text(Building);
        string workplace = Text(Workplace), carry = Text(Carry), amount = Text(Amount), co = Text(Settlement);
        // Every replacement value is computed before substitution, even for placeholders the
        // template lacks. The job defaults to "helper", and the settlement is inserted as given,
        // without lookup.
        return template
            .Replace("{name}", name.Length > 0 ? name : Word(lookup, "unknown"))
            .Replace("{job}", Term(lookup, JobSection, Job, job.Length > 0 ? job : "helper"))
            .Replace("{target}", Term(lookup, ResourceSection, "item", target))
            .Replace("{building}", Term(lookup, BuildingSection, Building, building))
            .Replace("{workplace}", workplace.Length > 0 ? Term(lookup, BuildingSection, Building, workplace)
                                                         : Word(lookup, "my_workplace"))
            .Replace("{carry}", CarryText(lookup, carry, amount)).Replace("{settlement}", co);

        string Text(string key) => fields.TryGetValue(key, out string? value) ? value : "";
    }

    /// <summary>
    /// The count prefix appears only when an item is carried and amount parses above 1. For
    /// example, carry=iron_ore and amount=3 with no lookup entries gives "3× iron ore".
    /// </summary>
    private static string CarryText(Func<string, string, string?> lookup, string carry, string amount) {
        string item = Term(lookup, ResourceSection, "item", carry);
        return carry.Length > 0 && Int32.TryParse(amount, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) && n > 1
            ? n.ToString(CultureInfo.InvariantCulture) + "× " + item : item;
    }
    /// <summary>
    /// An empty id tries the section's "*" entry, then the word "something". Otherwise it tries the
    /// section, then the name section, then the id with underscores turned into spaces.
    /// </summary>
    private static string Term(Func<string, string, string?> lookup, string section, string nameSection, string id) {
        if (id.Length == 0) return lookup(section, "*") ?? Word(lookup, "something");
        return lookup(section, id) ?? lookup(nameSection, id) ?? id.Replace('_', ' ');
    }
    /// <summary>
    /// A missing word entry yields the key itself, underscores included, such as "my_workplace".
    /// </summary>
    private static string Word(Func<string, string, string?> lookup, string key) => lookup(WordSection, key) ?? key;
}

/// <summary>
/// ToString joins the five fields with spaces and trims only the ends. With Item "wood", Amount 2
/// and empty ids, it ends "wood 2", but empty middle fields would leave double spaces.
/// </summary>
public sealed class PlayerChainStep {
    public PlayerChainAction Action;
    public string Item = "";
    public int Amount;
    public string WorksiteId = "";
    public string RecipeId = "";

    public override string ToString() =>
        $"{Action} {Item} {Amount} {WorksiteId} {RecipeId}".Trim();
}
