/*
 * Checks that the shipped German file renders a UI key, a server reply key with a seconds
 * parameter, and an NPC speech key. The expected speech sentence shows the job and building fields
 * turned into fitting inflected German nouns.
 */
using System.Collections.Generic;
using forever.Goap.Protocol;
using Xunit;

namespace Program.Tests.Client
{
    // Localization's tables are static: kept apart from the client start, which reads them too.
    [Collection(ClientStartCollection.Name)]
    public class LocalizationTests
    {
        [Fact]
        public void ShippedGermanFileRendersUiTextsServerRepliesAndNpcSpeech()
        {
            Assert.Equal("Runden verlassen", Localization.Ui("quit"));
            Assert.Equal("[Server] Der Server wird in 30 s beendet.",
                Localization.ServerMessage(ServerReplyKeys.Format("server_stopping", ("seconds", "30"))));
            string speech = NpcSpeechKeys.Format("Bo", new Dictionary<string, string>
                { ["rule"] = "construct", ["name"] = "Bo", ["job"] = "builder", ["building"] = "House" });
            Assert.Equal("[Bo] Hallo, mein Name ist Bo. Ich arbeite als Baumeister am Bau eines Hauses.", Localization.ServerMessage(speech));
        }
    }
}
