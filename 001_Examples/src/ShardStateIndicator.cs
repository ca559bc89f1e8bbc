/*
 * Draws a localized warning label at the top left while client state sync is stale.
 */
using UnityEngine;

public sealed class ShardStateIndicator : MonoBehaviour
{
    private void OnGUI()
    {
        if (ClientStateSync.IsStale)
            GUI.Label(new Rect(12, 12, 540, 28),
                Localization.Ui("ShardStateStale"));
    }
}
