/*
 * Checks the client's bot and performance tooling: parsing and rotating a BotSoakPlan, counting
 * and formatting in the frame KPI window, ClientPerfMonitor reporting to a connected peer, and
 * FrameTrace's per-frame section totals. The last two tests drive frames through FrameLoop.Step
 * and share static frame state. The monitor test destroys its GameObject in a finally block and
 * then steps one more frame.
 */
using System;
using System.Text;
using forever.Networking.NetworkPacket;
using UnityEngine;
using Xunit;

namespace Program.Tests.Client
{
    [Collection(ClientStartCollection.Name)]
    public class ClientAutomationTests
    {
        [Fact]
        public void SoakPlanCyclesItsEntriesWithDefaultMinutes()
        {
            // Blank entries and spaces around entries are dropped, so this string parses to two
            // entries. The entry without minutes gets the default of 15.
            var plan = new BotSoakPlan(" wood:20, chat ,");
            Assert.Equal(("wood", 20), (plan.Profile, plan.Minutes));
            // Advance moves to the next entry and wraps at the end: wood, then chat, then wood
            // again.
            plan.Advance();
            Assert.Equal(("chat", 15), (plan.Profile, plan.Minutes));
            plan.Advance();
            Assert.Equal("wood", plan.Profile);
            Assert.Equal("anna-bot3", BotSoakPlan.BotName("anna", 3));
            Assert.Throws<ArgumentException>(() => BotSoakPlan.BotName("anna", 0));
        }

        /// <summary>
        /// Each row must throw: an empty list, an unknown profile given without minutes (a bare
        /// chat is accepted), two minute fields, non-numeric minutes, and 1441 minutes.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("fly")]
        [InlineData("walk:5:6")]
        [InlineData("walk:x")]
        [InlineData("walk:1441")]
        public void SoakPlanRefusesBadEntries(string csv) => Assert.Throws<ArgumentException>(() => new BotSoakPlan(csv));

        [Fact]
        public void KpiWindowKeepsWorstFramePercentilesAndSpikesPerInput()
        {
            var window = new ClientFrameKpiWindow(new[] { "play", "chat" }, new[] { "draws" }, 3, 50f);
            // The sample stays in force until the next SampleRunningFrame call. The NaN frame
            // counts as invalid, and frame 2 at 80 ms passes the 50 ms threshold, so it is the
            // spike tagged with state chat and button left.
            window.SampleRunningFrame(1, 2);
            Assert.False(window.RecordCompletedFrame(1, float.NaN));
            Assert.True(window.RecordCompletedFrame(2, 80f));
            window.SampleRunningFrame(0, 0);
            Assert.False(window.RecordCompletedFrame(3, 10f));
            window.RecordCompletedFrame(4, 20f);
            window.RecordCompletedFrame(5, 30f);
            // The NaN frame is not among the four valid frames (80, 10, 20, 30). Only the spike
            // frame carried inputs, hence left=1/1 and chat=1/1.
            Assert.Equal(4, window.Frames);
            Assert.Equal(1, window.InvalidFrames);
            Assert.Equal(30, window.Percentile(0.95));
            Assert.Equal("frames=4;spikes=1;invalid=1;left=1/1;chat=1/1", window.FormatInputSummary());
            Assert.StartsWith("frameId=2;ms=80.00;states=chat;buttons=left", window.FormatSpikeContext(null));
            var payload = new StringBuilder("fps=60\n");
            // The newline in the first value becomes a space. The 20-character value is written as
            // omitted, and the return value counts that one omitted line.
            Assert.Equal(1, ClientFrameKpiWindow.AppendOptionalLines(payload, 20, new[] { "a", "b" }, new[] { "x\ny", new string('z', 20) }));
            Assert.Equal("fps=60\na=x y\nb=omitted\n", payload.ToString());
        }

        [Fact]
        public void PerfMonitorReportsTheKpiWindowToTheServer()
        {
            using var peer = new ClientPeer();
            new GameObject("Perf").AddComponent<ClientPerfMonitor>();
            // Entering Play restarts the window, so a fourth frame covers that case too.
            for (int i = 0; i < 4; i++) FrameLoop.Step(20f);
            // Each step lasts 20 seconds, so the report shows 1/20 = 0.05 fps and an average of 20
            // × 1000 = 20000 ms.
            string report = Encoding.UTF8.GetString(peer.Next(PacketType.ClientPerformance).PacketData);
            Assert.Contains("\nfps=0.05\n", report);
            Assert.Contains("\nframeAvgMs=20000\n", report);
            Assert.Contains("\ninputSummary=frames=", report);
        }

        [Fact]
        public void FrameTraceRollsEachFramesSectionTotals()
        {
            var perf = new GameObject("Perf");
            perf.AddComponent<ClientPerfMonitor>();
            try
            {
                FrameLoop.Step(1f / 60f);
                // Subtracting one Stopwatch.Frequency of ticks from the start makes this section
                // last about one second. The next call adds a near-zero one, so the following step
                // reports two calls and about 1000 ms.
                FrameTrace.End(FrameTrace.Ui, FrameTrace.Begin() - System.Diagnostics.Stopwatch.Frequency);
                FrameTrace.End(FrameTrace.Ui, FrameTrace.Begin());
                FrameLoop.Step(1f / 60f);
                Assert.Equal(2, FrameTrace.LastCalls[FrameTrace.Ui]);
                Assert.InRange(FrameTrace.Last[FrameTrace.Ui], 1000, 1100);
                // Totals cover a single frame: a frame with no Ui calls rolls both the count and
                // the time back to zero.
                FrameLoop.Step(1f / 60f);
                Assert.Equal(0, FrameTrace.LastCalls[FrameTrace.Ui]);
                Assert.Equal(0, FrameTrace.Last[FrameTrace.Ui]);
            }
            finally { UnityEngine.Object.Destroy(perf); FrameLoop.Step(1f / 60f); }
        }
    }
}
