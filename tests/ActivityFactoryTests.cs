/*
 * Checks the factory entry point and the first step of the fusion registration activity. One test
 * asks the creator for its class list and builds the activity by name. The other swaps the display
 * panel and the message bus for small test classes so Start can run without a window, then checks
 * which inputs were kept by the time the recon directory query goes out.
 */
using System.Threading;
using NovelBusInterface;
using NovelGeneralActivity;
using NovelImageObjectNS;
using NovelProtocolInterface;
using Xunit;

namespace NovelQAFusionRegistActivityNS.Tests
{
    [Collection("Platform")]
    public class ActivityFactoryTests
    {
        [Fact]
        public void CreatorListsAndCreatesTheActivityOnlyByItsName()
        {
            var creator = new NovelGeneralFactoryNS.DllMain().CreateGFCreator();

            // The creator exposes exactly one class name. Any other name yields null rather than
            // an exception, as the last assertion shows.
            Assert.Equal(new[] { "NovelQAFusionRegistActivity" }, creator.GFClassList);
            var activity = Assert.IsType<NovelQAFusionRegistActivity>(creator.CreateObject("NovelQAFusionRegistActivity"));
            Assert.Equal("NovelQAFusionRegistActivity", activity.ActivityName);
            Assert.Null(creator.CreateObject("NovelQAOtherActivity"));
        }

        /// <summary>The activity with a panel that draws nothing in place of the WPF one Init creates.</summary>
        private class ActivityWithoutWpfPanel : NovelQAFusionRegistActivity, INovelActivityDisplayWidget
        {
            /// <summary>
            /// The activity registers itself as its own display widget before Start, so every panel
            /// call lands on the empty members below.
            /// </summary>
            public ActivityWithoutWpfPanel() { _ActivityDisplayWidget = this; }
            public INovelActivity Activity { get; set; }
            public string Title { get; set; }
            public void Show(bool bShow) { }
            public void UpdatePanel(string updateContent = "") { }
        }

        /// <summary>A bus that records the recon directory query and never answers it.</summary>
        private class SilentBus : INovelActivityNotify
        {
            public readonly ManualResetEventSlim Queried = new ManualResetEventSlim();
            /// <summary>
            /// Every message sets the event and no reply is ever sent. The activity therefore stays
            /// waiting after its first query, and its state can be read without racing later steps.
            /// </summary>
            public void OnSendBusMessage(string messageID, BusMessage message, INovelActivity sender) { Queried.Set(); }
        }

        [Fact]
        public void LoadImageStepKeepsBothInputsBeforeItQueriesTheReconServer()
        {
            var activity = new ActivityWithoutWpfPanel();
            var bus = new SilentBus();
            activity.ActivityNotify = bus;
            NovelInstance spect = TestImages.NMTomo(1, "360"), ct = new NovelInstance { Modality = "CT" };
            activity.Inputers.Add(new ActivityInputer { DataSource = { DataBody = spect } });
            activity.Inputers.Add(new ActivityInputer { DataSource = { DataBody = ct } });

            activity.Start();
            // Ten seconds bounds the wait for the background step. A false result fails the test
            // with the given message.
            Assert.True(bus.Queried.Wait(10000), "step 0 sent no recon directory query");
            // Inputs are kept in the order they were added: the SPECT tomo first, the CT second.
            Assert.Equal(new[] { spect, ct }, activity.OriImageInstList);
        }
    }
}
