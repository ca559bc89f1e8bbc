/// <summary>Tree progression as the automation sees it: the fruit species that /fruit drops from the player's live tree.</summary>
public static class TreeProgressionEvent
{
    public const string PlayerLiveTreeId = "apple";
}
