using forever.RuntimeSupport;

/// <summary>
/// Client-side mirror of the server's character roster: which character the player
/// has highlighted and the draft being edited in the create form.
/// </summary>
public sealed class CharacterSelectionState
{
    private CharacterSummary[] characters = System.Array.Empty<CharacterSummary>();
    private CharacterSummary selected;

    /// <summary>Name typed in the create form.</summary>
    public string DraftName { get; set; } = "";

    /// <summary>Appearance chosen in the create form.</summary>
    public CharacterAppearance DraftAppearance { get; set; } = new CharacterAppearance();

    /// <summary>Empty when no character is highlighted.</summary>
    public string SelectedId => selected?.Id ?? "";

    public bool Creating { get; private set; }

    /// <summary>Appearance to render: the highlighted character, or the draft being
    /// built while the create form is open.</summary>
    public CharacterAppearance PreviewAppearance => Creating ? DraftAppearance : selected?.Appearance;

    /// <summary>Adopts the given roster, keeping the highlight on a still-existing
    /// character or moving it to the first one.</summary>
    public void SetRoster(CharacterSummary[] roster)
    {
        characters = roster ?? System.Array.Empty<CharacterSummary>();
        // selected still holds the old highlight here. Matching by Id keeps it across a roster
        // made of different instances.
        var id = SelectedId;
        selected = System.Array.Find(characters, item => item.Id == id);
        // An empty roster leaves nothing highlighted, and SelectedId becomes "".
        if (selected == null && characters.Length > 0) selected = characters[0];
    }

    public bool Select(string id)
    {
        var match = System.Array.Find(characters, item => item.Id == id);
        // An unknown id changes neither the highlight nor Creating.
        if (match == null) return false;
        selected = match;
        Creating = false;
        return true;
    }

    public void ToggleCreation() => Creating = !Creating;
}
