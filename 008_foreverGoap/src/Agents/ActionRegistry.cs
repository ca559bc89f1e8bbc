/*
 * Maps each action kind string to a fixed descriptor holding its scope and the ordered phase names
 * it may be restored into. The table is built once, when ActionRegistry is first touched, and is
 * read through All or TryGet.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace forever.Goap.Agents;

public sealed class ActionDescriptor
{
    public string Kind { get; }
    public ActionScope Scope { get; }
    public bool Durable => true;
    public bool IdempotentReplay => true;
    public IReadOnlyList<string> RestorePhases { get; }

    internal ActionDescriptor(string kind, params string[] phases)
    {
        Kind = kind;
        // Resident is tested first, so a kind that both IntentKinds checks accept becomes
        // Resident, and a kind that neither accepts gets None.
        Scope = IntentKinds.IsResidentKind(kind) ? ActionScope.Resident : IntentKinds.IsTownKind(kind) ? ActionScope.Town : ActionScope.None;
        // Phases keep their listed order, and a kind declared with no phases, such as "migrate",
        // gets an empty list.
        RestorePhases = Array.AsReadOnly(phases);
    }
}

public static class ActionRegistry
{
    /// <summary>
    /// Keys compare ordinally, so lookup is case-sensitive, and a repeated kind would make
    /// ToDictionary throw during type initialization.
    /// </summary>
    private static readonly Dictionary<string, ActionDescriptor> entries = new ActionDescriptor[]
    {
        new("found_settlement","search","site_ready","applied"),new("migrate"),new("pioneer"),
        new("spawn_resident"),new("assign_job"),new("release_job"),
        new("place_building","search","site_ready","applied"),new("set_order"),
        new("reproduce"),new("upgrade"),new("eat","eating","consume"),new("withdraw","approach_storage","take"),
        new("deposit","approach_storage","deposit"),new("gather","searching","approach_source","gather_work","local_harvest","harvest_pending","harvest_receipt","gather_applied"),
        new("produce","approach_worksite","produce_ready","producing"),
        new("construct","to_storage","to_worksite","delivering"),new("sleep","approach","resting"),
        new("socialize","social_approach","social_participating","social_applied"),new("wander","wandering","loitering"),
        new("travel","travel_prepare","travel_moving","travel_search","travel_site","travel_arrived","travel_following"),
        new("attend_market","market_approach","attending"),new("trade","market_prepare","market_withdrawn","market_dealing","market_return","market_storing","market_stored")
    }.ToDictionary(x => x.Kind, StringComparer.Ordinal);

    public static IReadOnlyList<ActionDescriptor> All { get; } = Array.AsReadOnly(entries.Values.ToArray());

    /// <summary>
    /// On a miss this returns false and descriptor is null, despite the non-nullable type.
    /// </summary>
    public static bool TryGet(string kind, out ActionDescriptor descriptor) => entries.TryGetValue(kind, out descriptor!);
}
