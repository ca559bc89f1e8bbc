/*
 * Turns an NPC's current state into a spoken German sentence, driven by a JSON rule table.
 * NpcSpeechContext carries the state, and NpcSpeechTable is built by Parse, or by Load, which
 * falls back to a lazily parsed built-in table. Say picks a greeting by kind, then Describe walks
 * Rules in order and fills the first match's template using the Resources, Buildings and Jobs term
 * tables. Phrase selects the rule the same way but returns raw, unlocalised substitution values
 * instead of a sentence. Describe and Phrase both first split the goal id into a family and a
 * purpose through PlanIds.Describe, and rules test against those two values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using forever.Goap.Agents;

namespace forever.Goap.Speech;

/// <summary>
/// Everything needed to explain what an NPC is doing. Built from the resident snapshot plus the
/// settlement name.
/// </summary>
public sealed class NpcSpeechContext
{
    public string Kind = "";          // resident | wanderer | giant | dragon | named
    public string Name = "";
    public string Activity = "";      // resting | stuck | working
    public string Task = "";          // the current action kind: work | construct | gather | produce | deposit ...
    public string TaskTarget = "";    // what that action is about (a resource id, a site id, a building kind)
    public string WorksiteId = "";
    public string Goal = "";          // the active GOAP goal id
    public string JobId = "";
    public string Carry = "";         // "Id xN"
    public string Settlement = "";
    public float Hunger;
    public float Energy = 1f;
    public bool Sleeping;
    public bool IsChild;
    public bool HasHome;
    public bool HasPartner;

    /// <summary>
    /// Copies the snapshot and turns every null string into "", because Matches and Fill call
    /// Length, StartsWith and Replace on these fields. Kind is always "resident"; contexts for
    /// other kinds are built by setting the fields directly.
    /// </summary>
    public static NpcSpeechContext FromResident(ResidentView view, string settlement) => new()
    {
        Kind = "resident",
        Name = view.Name ?? "",
        Activity = view.Activity ?? "",
        Task = view.Task ?? "",
        TaskTarget = view.TaskTarget ?? "",
        Goal = view.Goal ?? "",
        JobId = view.JobId ?? "",
        WorksiteId = view.WorksiteId ?? "",
        Carry = view.Carry ?? "",
        Settlement = settlement ?? "",
        Hunger = view.Hunger,
        Energy = view.Energy,
        Sleeping = view.Sleeping,
        IsChild = view.IsChild,
        HasHome = view.HasHome,
        HasPartner = view.HasPartner,
    };
}

/// <summary>
/// One JSON rule: when a field is present it must match, absent fields are wildcards.
/// </summary>
public sealed class NpcSpeechRule
{
    public string Id = "";
    public string Kind = "";
    public string Task = "";
    public string Activity = "";
    public string Family = "";
    public string GoalPrefix = "";
    public string Target = "";
    // build | make | none
    public string Purpose = "";
    public bool? Sleeping;
    public bool? HasHome;
    public bool? IsChild;
    public bool? Carrying;
    public float? MinHunger;
    public float? MaxEnergy;
    public string Text = "";

    /// <summary>
    /// Every non-empty string field and every set nullable field is one condition, and all of them
    /// must hold. Example: a rule with task "gather" and purpose "build" matches Task "Gather" with
    /// purpose "House", since Eq ignores case and PurposeKind("House") is "build".
    /// </summary>
    public bool Matches(NpcSpeechContext c, string family, string purpose)
    {
        if (Kind.Length > 0 && !Eq(Kind, c.Kind)) return false;
        if (Task.Length > 0 && !Eq(Task, c.Task)) return false;
        if (Activity.Length > 0 && !Eq(Activity, c.Activity)) return false;
        if (Family.Length > 0 && !Eq(Family, family)) return false;
        // Prefix test, ignoring case, so "sleep/store_carry" matches any goal id that begins with
        // it.
        if (GoalPrefix.Length > 0 && !c.Goal.StartsWith(GoalPrefix, StringComparison.OrdinalIgnoreCase)) return false;
        if (Target.Length > 0 && !Eq(Target, c.TaskTarget)) return false;
        if (Purpose.Length > 0 && !Eq(Purpose, PurposeKind(purpose))) return false;
        if (Sleeping.HasValue && Sleeping.Value != c.Sleeping) return false;
        if (HasHome.HasValue && HasHome.Value != c.HasHome) return false;
        if (IsChild.HasValue && IsChild.Value != c.IsChild) return false;
        // The != binds looser than >, so this compares Carrying with whether the carry text is
        // non-empty.
        if (Carrying.HasValue && Carrying.Value != c.Carry.Length > 0) return false;
        // Both bounds are inclusive. With minHunger 0.6, a hunger of exactly 0.6 passes, and with
        // maxEnergy 0.25, an energy of exactly 0.25 passes.
        if (MinHunger.HasValue && c.Hunger < MinHunger.Value) return false;
        if (MaxEnergy.HasValue && c.Energy > MaxEnergy.Value) return false;
        return true;
    }

    /// <summary>
    /// Reduces a purpose to one of three words. An empty purpose gives "none", "make_bread" gives
    /// "make", and anything else, such as "House", gives "build".
    /// </summary>
    internal static string PurposeKind(string purpose)
        => purpose.Length == 0 ? "none"
          : purpose.StartsWith("make_", StringComparison.OrdinalIgnoreCase) ? "make" : "build";

    private static bool Eq(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// The game's communication table as data. Rules are tried first to last; the first match wins and
/// its template is filled with the speaker's state. The terms tables localise resource, building and
/// job ids. Loading never throws: a broken file is reported and the built-in default is used instead.
/// </summary>
public sealed class NpcSpeechTable
{
    /// <summary>
    /// Used when Greetings has no entry for the speaker's kind.
    /// </summary>
    public string Greeting = "Hallo, mein Name ist {name}.";
    // kind -> template for the opening sentence ({name} is the speaker)
    public Dictionary<string, string> Greetings = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Order decides the outcome because the first match wins, so specific rules must precede
    /// general ones. For example, sleep_home must come before sleep_open, which has no home
    /// condition and would otherwise catch every sleeper.
    /// </summary>
    public List<NpcSpeechRule> Rules = new();
    /// <summary>
    /// Template used by Describe when no rule matches; its rule id is reported as "fallback".
    /// </summary>
    public string Fallback = "Ich habe gerade nichts zu tun.";
    /// <summary>
    /// Keys are matched ignoring case. In each term table the "*" entry is the text used when the
    /// id is empty.
    /// </summary>
    public Dictionary<string, string> Resources = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> Buildings = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> Jobs = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The shipped German table.</summary>
    public const string DefaultJson = @"{
  ""greeting"": ""Hallo, mein Name ist {name}."",
  ""greetings"": {
    ""named"": ""Sei gegrüßt, Reisender. Man nennt mich {name}."",
    ""giant"": ""Hrrm. Ich bin {name}."",
    ""dragon"": ""Sterblicher! Ich bin {name}.""
  },
  ""fallback"": ""Ich habe gerade nichts zu tun."",
  ""rules"": [
    { ""id"": ""sleep_home"", ""sleeping"": true, ""hasHome"": true, ""text"": ""Ich schlafe gerade zu Hause."" },
    { ""id"": ""sleep_open"", ""sleeping"": true, ""text"": ""Ich habe kein Bett und schlafe unter freiem Himmel."" },
    { ""id"": ""sleep_store"", ""goalPrefix"": ""sleep/store_carry"", ""text"": ""Ich bin müde und bringe noch {carry} ins Lager, dann gehe ich schlafen."" },
    { ""id"": ""sleep_go"", ""task"": ""sleep"", ""text"": ""Ich bin müde und gehe schlafen."" },
    { ""id"": ""eat_now"", ""family"": ""eat"", ""task"": ""eat"", ""text"": ""Ich habe Hunger und esse gerade."" },
    { ""id"": ""eat_withdraw"", ""family"": ""eat"", ""task"": ""withdraw"", ""text"": ""Ich habe Hunger und hole mir etwas zu essen aus dem Lager."" },
    { ""id"": ""eat_store_first"", ""family"": ""eat"", ""task"": ""deposit"", ""text"": ""Ich habe Hunger, bringe aber erst {carry} ins Lager."" },
    { ""id"": ""eat_search"", ""family"": ""eat"", ""text"": ""Ich habe Hunger und suche Nahrung."" },
    { ""id"": ""help_player"", ""goalPrefix"": ""help/player_site"", ""text"": ""Ich helfe in meiner Freizeit beim Bau {building} eines Fremden."" },
    { ""id"": ""construct"", ""task"": ""construct"", ""text"": ""Ich arbeite als {job} am Bau {building}."" },
    { ""id"": ""gather_build"", ""task"": ""gather"", ""purpose"": ""build"", ""text"": ""Ich hole {target} für den Bau {building}."" },
    { ""id"": ""gather_make"", ""task"": ""gather"", ""purpose"": ""make"", ""text"": ""Ich hole {target}, damit die Produktion weitergehen kann."" },
    { ""id"": ""gather_food"", ""task"": ""gather"", ""target"": ""food"", ""text"": ""Ich sammle Nahrung für unsere Vorräte."" },
    { ""id"": ""gather"", ""task"": ""gather"", ""text"": ""Ich arbeite als {job} und sammle {target}."" },
    { ""id"": ""produce"", ""task"": ""produce"", ""text"": ""Ich arbeite als {job} in {workplace}."" },
    { ""id"": ""deposit_work"", ""task"": ""deposit"", ""family"": ""work"", ""text"": ""Ich bringe {carry} ins Lager."" },
    { ""id"": ""deposit"", ""task"": ""deposit"", ""text"": ""Ich räume {carry} ins Lager."" },
    { ""id"": ""withdraw"", ""task"": ""withdraw"", ""text"": ""Ich hole {target} aus dem Lager."" },
    { ""id"": ""social_partner"", ""task"": ""socialize"", ""goalPrefix"": ""social/partner"", ""text"": ""Ich verbringe Zeit mit meinem Partner."" },
    { ""id"": ""social_find"", ""task"": ""socialize"", ""goalPrefix"": ""social/find_partner"", ""text"": ""Ich suche Gesellschaft und vielleicht einen Partner."" },
    { ""id"": ""social"", ""task"": ""socialize"", ""text"": ""Ich verbringe Zeit mit anderen."" },
    { ""id"": ""migrate"", ""goalPrefix"": ""wander/migrate"", ""text"": ""Ich habe kein Zuhause und ziehe durch die Lande."" },
    { ""id"": ""flee"", ""family"": ""flee"", ""text"": ""Ich fürchte mich und fliehe vor {target}."" },
    { ""id"": ""stroll"", ""task"": ""wander"", ""text"": ""Ich habe frei und gehe spazieren."" },
    { ""id"": ""hungry"", ""kind"": ""resident"", ""minHunger"": 0.6, ""text"": ""Ich habe Hunger."" },
    { ""id"": ""tired"", ""kind"": ""resident"", ""maxEnergy"": 0.25, ""text"": ""Ich bin müde."" },
    { ""id"": ""resident_idle"", ""kind"": ""resident"", ""text"": ""Ich überlege gerade, was ich als Nächstes tue."" },
    { ""id"": ""wanderer_rest"", ""kind"": ""wanderer"", ""activity"": ""resting"", ""text"": ""Ich ruhe mich ein wenig aus."" },
    { ""id"": ""wanderer_lost"", ""kind"": ""wanderer"", ""activity"": ""stuck"", ""text"": ""Ich habe mich verlaufen und suche einen Weg."" },
    { ""id"": ""wanderer_work"", ""kind"": ""wanderer"", ""activity"": ""working"", ""text"": ""Ich kümmere mich um meine Arbeit."" },
    { ""id"": ""wanderer"", ""kind"": ""wanderer"", ""text"": ""Ich habe nichts zu tun und bin am Wandern."" },
    { ""id"": ""named_rest"", ""kind"": ""named"", ""activity"": ""resting"", ""text"": ""Ich raste und schreibe meine Reisen auf."" },
    { ""id"": ""named"", ""kind"": ""named"", ""text"": ""Ich bin auf Reisen und sammle Geschichten aus allen Städten."" },
    { ""id"": ""giant_rest"", ""kind"": ""giant"", ""activity"": ""resting"", ""text"": ""Ich ruhe meine müden Knochen aus. Stör mich nicht."" },
    { ""id"": ""giant"", ""kind"": ""giant"", ""text"": ""Ich stapfe durch mein Land und suche einen ruhigen Berg."" },
    { ""id"": ""dragon_rest"", ""kind"": ""dragon"", ""activity"": ""resting"", ""text"": ""Ich bewache meinen Hort. Komm nicht näher."" },
    { ""id"": ""dragon"", ""kind"": ""dragon"", ""text"": ""Ich ziehe meine Kreise über diesem Land. Hüte dich."" }
  ],
  ""resources"": {
    ""*"": ""etwas"", ""food"": ""Nahrung"", ""Wood"": ""Holz"", ""Boards"": ""Bretter"", ""Iron"": ""Eisen"", ""IronOre"": ""Eisenerz"", ""Coal"": ""Kohle"",
    ""Charcoal"": ""Holzkohle"", ""SmithHammer"": ""einen Schmiedehammer"", ""PrimitiveSmithHammer"": ""einen einfachen Schmiedehammer"", ""Nails"": ""Nägel"",
    ""Hemp"": ""Hanf"", ""HempFiber"": ""Hanffasern"", ""Rope"": ""Seile"", ""LinenCloth"": ""Leinen"", ""CopperOre"": ""Kupfererz"", ""Copper"": ""Kupfer"",
    ""TinOre"": ""Zinnerz"", ""Tin"": ""Zinn"", ""Bronze"": ""Bronze"", ""Canvas"": ""Segeltuch"", ""Salt"": ""Salz"", ""Herb"": ""Kräuter"",
    ""Vegetable"": ""Gemüse"", ""HeartyMeal"": ""eine deftige Mahlzeit"", ""Apple"": ""Äpfel"", ""Cherry"": ""Kirschen"", ""Water"": ""Wasser"", ""Branch"": ""Äste"", ""Torch"": ""Fackeln"", ""Campfire"": ""Lagerfeuer"", ""Bamboo"": ""Bambus"", ""Berries"": ""Beeren"", ""Mushroom"": ""Pilze"",
    ""dragon"": ""dem Drachen"", ""giant"": ""dem Riesen"", ""player"": ""dem Fremden"",
    ""Grain"": ""Getreide"", ""Flour"": ""Mehl"", ""Bread"": ""Brot"", ""Stone"": ""Steine"",
    ""PlantFiber"": ""Pflanzenfasern"", ""PrimitiveRope"": ""einfaches Seil"", ""StoneBlade"": ""eine Steinklinge"",
    ""PrimitiveStoneAxe"": ""eine primitive Steinaxt"", ""PrimitiveStoneHammer"": ""einen primitiven Steinhammer"",
    ""IronHelmet"": ""einen Eisenhelm"", ""IronSword"": ""ein Eisenschwert"", ""Bow"": ""einen Bogen"", ""Arrows"": ""Pfeile"",
    ""WoodenShield"": ""einen Holzschild"", ""IronShield"": ""einen Eisenschild"", ""IronChestplate"": ""einen Eisenharnisch"",
    ""IronGreaves"": ""Beinschienen"", ""Spear"": ""einen Speer"", ""IronAxe"": ""eine Eisenaxt"", ""BronzeAxe"": ""eine Bronzeaxt"",
    ""BronzeSpear"": ""einen Bronzespeer"", ""BronzeShield"": ""einen Bronzeschild"", ""Chainmail"": ""ein Kettenhemd"", ""LightArmor"": ""eine leichte Rüstung""
  },
  ""buildings"": {
    ""*"": ""eines Gebäudes"", ""House"": ""eines Hauses"", ""Farm"": ""eines Hofes"", ""FarmField"": ""eines Feldes"", ""Sawmill"": ""eines Sägewerks"",
    ""IronSmelter"": ""einer Eisenschmelze"", ""BronzeForge"": ""einer Bronzeschmiede"", ""CharcoalKiln"": ""eines Köhlerofens"",
    ""ToolWorkshop"": ""einer Werkzeugschmiede"", ""WeaverWorkshop"": ""einer Weberei"", ""FletcherWorkshop"": ""einer Pfeilmacherei"",
    ""WeaponWorkshop"": ""einer Waffenschmiede"", ""ArmorWorkshop"": ""einer Rüstungsschmiede"", ""Barracks"": ""einer Kaserne"",
    ""TownCenter"": ""des Stadtzentrums"", ""Well"": ""eines Brunnens"", ""WaterTank"": ""eines Wasserspeichers"", ""Mill"": ""einer Mühle"", ""WoodWorkbench"": ""einer Holzwerkbank"", ""Marketplace"": ""eines Marktplatzes"", ""Hut"": ""einer Hütte"", ""HandQuern"": ""einer Handmühle"", ""Bloomery"": ""eines Rennofens"",
    ""Bakery"": ""einer Bäckerei"", ""Cookhouse"": ""einer Garküche"", ""Mine"": ""einer Mine"", ""HempFarm"": ""eines Hanfhofes"",
    ""VegetableFarm"": ""eines Gemüsehofes"", ""WoodCrate"": ""eines Holzlagers"", ""FruitCrate"": ""eines Vorratslagers"",
    ""AppleCrate"": ""eines Apfellagers"", ""IronCrate"": ""eines Eisenlagers"", ""HempField"": ""eines Hanffeldes"", ""VegetableField"": ""eines Gemüsebeetes"",
    ""CoalMine"": ""einer Kohlemine"", ""CopperMine"": ""einer Kupfermine"", ""TinMine"": ""einer Zinnmine"", ""SaltDeposit"": ""einer Salzsiederei"",
    ""HerbPatch"": ""eines Kräuterbeetes"", ""Tree"": ""eines Baumes"", ""AppleTree"": ""eines Apfelbaums"", ""CherryTree"": ""eines Kirschbaums"",
    ""AppleFruit"": ""eines Apfels"", ""CherryFruit"": ""einer Kirsche"", ""WildAppleFruit"": ""eines Wildapfels"", ""WildCherryFruit"": ""einer Wildkirsche"",
    ""GreenCity"": ""der grünen Stadt"", ""RedCity"": ""der roten Stadt"", ""YellowCity"": ""der gelben Stadt""
  },
  ""jobs"": {
    ""helper"": ""Helfer"", ""builder"": ""Baumeister"", ""farmer"": ""Bauer"", ""wood_cutter"": ""Holzfäller"", ""sawyer"": ""Säger"", ""miner"": ""Bergmann"",
    ""smelter"": ""Schmelzer"", ""coal_miner"": ""Kohlenhauer"", ""charcoal_burner"": ""Köhler"", ""copper_miner"": ""Kupferhauer"", ""tin_miner"": ""Zinnhauer"",
    ""salt_harvester"": ""Salzsieder"", ""herbalist"": ""Kräutersammler"", ""vegetable_grower"": ""Gemüsebauer"", ""bronzesmith"": ""Bronzeschmied"",
    ""cook"": ""Koch"", ""toolmaker"": ""Werkzeugmacher"", ""weaponsmith"": ""Waffenschmied"", ""armorer"": ""Rüstungsschmied"", ""weaver"": ""Weber"",
    ""fletcher"": ""Pfeilmacher"", ""soldier"": ""Soldat"", ""well_keeper"": ""Brunnenwart"", ""field_worker"": ""Feldarbeiter"", ""miller"": ""Müller"", ""baker"": ""Bäcker"", ""settler"": ""Siedler"", ""merchant"": ""Händler"", ""trader"": ""Fernhändler""
  }
}";

    private static NpcSpeechTable defaultTable;
    /// <summary>
    /// Parsed on first access and cached in defaultTable. Every later caller receives that same
    /// instance, so changes made to it are seen everywhere.
    /// </summary>
    public static NpcSpeechTable Default => defaultTable ?? (defaultTable = Parse(DefaultJson));

    /// <summary>
    /// Load a table from a file, falling back to <see cref="Default"/> with a message for `warn` whenever
    /// the file cannot be read or parsed.
    /// </summary>
    public static NpcSpeechTable Load(string path, Action<string> warn = null)
    {
        // A null or empty path returns the default silently, with no warning.
        if (string.IsNullOrEmpty(path)) return Default;
        try
        {
            // A read failure or a Parse exception, such as malformed JSON or a rule value that
            // cannot be cast, lands in the catch below.
            return Parse(File.ReadAllText(path));
        }
        catch (Exception ex)
        {
            // The warning names the path and the exception message. The caller gets a usable table
            // either way.
            warn?.Invoke($"NPC speech table '{path}' not usable ({ex.Message}); using the built-in default.");
            return Default;
        }
    }

    /// <summary>
    /// Does not catch anything, so invalid JSON throws to the caller. Keys missing from the JSON
    /// leave the class defaults in place, and term entries are added to or overwrite the existing
    /// dictionary entries.
    /// </summary>
    public static NpcSpeechTable Parse(string json)
    {
        var root = JObject.Parse(json);
        var table = new NpcSpeechTable();
        // A missing key or a JSON null casts to null, so the field keeps its initial text.
        table.Greeting = (string)root["greeting"] ?? table.Greeting;
        table.Fallback = (string)root["fallback"] ?? table.Fallback;
        Fill(table.Greetings, root["greetings"]);
        Fill(table.Resources, root["resources"]);
        Fill(table.Buildings, root["buildings"]);
        Fill(table.Jobs, root["jobs"]);
        // A missing or non-array "rules" leaves the list empty, so every Describe falls through to
        // Fallback. Array elements that are not objects are skipped by OfType. A missing condition
        // key casts to null or "", which makes that condition a wildcard.
        if (root["rules"] is JArray rules)
            foreach (var rule in rules.OfType<JObject>())
                table.Rules.Add(new NpcSpeechRule
                {
                    Id = Str(rule, "id"),
                    Kind = Str(rule, "kind"),
                    Task = Str(rule, "task"),
                    Activity = Str(rule, "activity"),
                    Family = Str(rule, "family"),
                    GoalPrefix = Str(rule, "goalPrefix"),
                    Target = Str(rule, "target"),
                    Purpose = Str(rule, "purpose"),
                    Sleeping = (bool?)rule["sleeping"],
                    HasHome = (bool?)rule["hasHome"],
                    IsChild = (bool?)rule["isChild"],
                    Carrying = (bool?)rule["carrying"],
                    MinHunger = (float?)rule["minHunger"],
                    MaxEnergy = (float?)rule["maxEnergy"],
                    Text = Str(rule, "text"),
                });
        return table;
    }

    /// <summary>Greeting plus the rule outcome: "Hallo, mein Name ist X." followed by what they do.</summary>
    public string Say(NpcSpeechContext context)
    {
        // Kind is looked up ignoring case, with null treated as "". Kinds without an entry get the
        // generic Greeting.
        var greeting = Greetings.TryGetValue(context.Kind ?? "", out var g) ? g : Greeting;
        // The rule id is discarded here; Describe or Phrase exposes it when needed.
        var body = Describe(context, out _);
        // The greeting is filled with an empty purpose, so a {building} token in it can resolve
        // only from a construct task. Trim removes the joining space when either part is empty.
        return (Fill(greeting, context, "") + " " + body).Trim();
    }

    /// <summary>
    /// Phrase + body substitution values. Keys: rule, greeting, name, job, target, building,
    /// workplace, carry, amount, settlement. `rule` is the JSON rule id that answered ("fallback" when
    /// nothing matched).
    /// </summary>
    public IReadOnlyList<KeyValuePair<string, string>> Phrase(NpcSpeechContext context)
    {
        // The rule is chosen exactly as in Describe, but only its id is kept.
        var (family, purpose) = PlanIds.Describe(context.Goal);
        var rule = Rules.FirstOrDefault(r => r.Matches(context, family, purpose))?.Id ?? "fallback";
        // "Id xN" is split into the id and the amount.
        var carry = context.Carry;
        var amount = "";
        // Splits at the last " x", so "Wood x3" yields carry "Wood" and amount "3". Without that
        // marker, amount stays "" and carry is passed whole.
        var split = carry.LastIndexOf(" x", StringComparison.Ordinal);
        if (split >= 0)
        {
            amount = carry.Substring(split + 2);
            carry = carry.Substring(0, split);
        }
        // Values are raw ids, not localised terms. For example, target "Wood" stays "Wood" here,
        // while Fill would turn it into "Holz" with the default table.
        return new List<KeyValuePair<string, string>>
        {
            new("rule", rule),
            new("greeting", context.Kind ?? ""),
            new("name", context.Name),
            new("job", context.JobId),
            new("target", context.TaskTarget),
            new("building", BuildingOf(context, purpose)),
            new("workplace", context.WorksiteId),
            new("carry", carry),
            new("amount", amount),
            new("settlement", context.Settlement),
        };
    }

    /// <summary>The building a gather/construct activity is for: build-purpose actions name what they
    /// build, make-purpose ones only a product, so they fall back to the task target.</summary>
    private static string BuildingOf(NpcSpeechContext c, string purpose)
        => purpose.Length > 0 && !purpose.StartsWith("make_", StringComparison.OrdinalIgnoreCase) ? purpose
          : string.Equals(c.Task, "construct", StringComparison.OrdinalIgnoreCase) ? c.TaskTarget
          : "";

    /// <summary>The first matching rule, its ID and its filled template. Always returns something.</summary>
    public string Describe(NpcSpeechContext context, out string ruleId)
    {
        // Example: with family not "eat", Task "gather", purpose "House" and TaskTarget "Wood",
        // the default table matches gather_build and yields "Ich hole Holz für den Bau eines
        // Hauses."
        var (family, purpose) = PlanIds.Describe(context.Goal);
        foreach (var rule in Rules)
            if (rule.Matches(context, family, purpose))
            {
                ruleId = rule.Id;
                return Fill(rule.Text, context, purpose);
            }
        // The id "fallback" tells callers that no rule answered, and Fallback is still filled, so
        // the method never returns without text.
        ruleId = "fallback";
        return Fill(Fallback, context, purpose);
    }

    private string Fill(string template, NpcSpeechContext c, string purpose)
    {
        // Templates without any brace skip all seven Replace passes.
        if (template.IndexOf('{') < 0) return template;
        // An empty building maps through Term to the Buildings "*" entry, or to "etwas" when that
        // entry is missing.
        var building = BuildingOf(c, purpose);
        // Only these seven tokens are replaced, so any other {token} stays literal in the output.
        // An empty name gives "unbekannt", an empty job id is treated as "helper", and an empty
        // worksite gives "meinem Betrieb".
        return template
            .Replace("{name}", c.Name.Length > 0 ? c.Name : "unbekannt")
            .Replace("{job}", Term(Jobs, c.JobId.Length > 0 ? c.JobId : "helper"))
            .Replace("{target}", Term(Resources, c.TaskTarget))
            .Replace("{building}", Term(Buildings, building))
            .Replace("{workplace}", c.WorksiteId.Length > 0 ? Term(Buildings, c.WorksiteId) : "meinem Betrieb")
            .Replace("{carry}", CarryText(c.Carry))
            .Replace("{settlement}", c.Settlement);
    }

    /// <summary>"Id xN", German style: singular without the count.</summary>
    private string CarryText(string carry)
    {
        // An empty carry resolves through the Resources "*" entry, which is "etwas" in the default
        // table.
        if (carry.Length == 0) return Term(Resources, "");
        var split = carry.LastIndexOf(" x", StringComparison.Ordinal);
        // Text with no " x" is looked up whole as a resource id.
        if (split < 0) return Term(Resources, carry);
        var count = carry.Substring(split + 2);
        var id = Term(Resources, carry.Substring(0, split));
        // "Wood x3" becomes "3× Holz". "Wood x1", or a count that is not an integer, gives just
        // "Holz".
        return int.TryParse(count, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n > 1
            ? n.ToString(CultureInfo.InvariantCulture) + "× " + id
            : id;
    }

    private static string Term(Dictionary<string, string> terms, string id)
    {
        // Looks up the id ignoring case, with null treated as "".
        if (terms.TryGetValue(id ?? "", out var t)) return t;
        // On a miss, an empty id falls back to "*" or else "etwas". Any other id is shown with
        // underscores as spaces, so an unlisted "stone_mason" reads "stone mason".
        return string.IsNullOrEmpty(id)
            ? (terms.TryGetValue("*", out var any) ? any : "etwas")
            : id.Replace('_', ' ');
    }

    private static void Fill(Dictionary<string, string> target, JToken token)
    {
        // A missing key or a non-object value leaves the dictionary untouched.
        if (token is not JObject o) return;
        // Assigning by key lets a later duplicate key overwrite an earlier one. A null value is
        // stored as "".
        foreach (var p in o.Properties()) target[p.Name] = (string)p.Value ?? "";
    }

    /// <summary>
    /// A missing key or a JSON null both become "", which Matches treats as a wildcard.
    /// </summary>
    private static string Str(JObject o, string name) => (string)o[name] ?? "";
}
