/*
 * Tests that the activity, once wired to a ReconServerBus, asks the recon engine where to store
 * reconstructions and keeps the partial path from the reply. Each test builds a fresh activity
 * through the general factory. It sends GetReconDir and then blocks in Suspend until the reply
 * resumes it. A reply carrying another client's QuerierID must leave the path null.
 */
using System.Threading.Tasks;
using Google.Protobuf;
using NovelBusInterface;
using Xunit;

namespace NovelQAFusionRegistActivityNS.Tests
{
    [Collection("Platform")]
    public class ReconBusTests
    {
        private static NovelQAFusionRegistActivity ActivityOnTheBus()
        {
            var activity = (NovelQAFusionRegistActivity)new NovelGeneralFactoryNS.DllMain().CreateGFCreator().CreateObject("NovelQAFusionRegistActivity");
            activity.ActivityNotify = new ReconServerBus(activity);
            return activity;
        }

        private static void QueryAndWait(NovelQAFusionRegistActivity activity)
        {
            activity.GetReconDir();
            // Suspend runs on a task so a missing reply fails the test after ten seconds instead
            // of hanging the run.
            Assert.True(Task.Run(() => activity.Suspend()).Wait(10000), "no recon engine reply resumed the activity");
        }

        [Fact]
        public void ReconDirectoryReplySetsThePartialPathOfThePHOrMPHServer()
        {
            NovelQAFusionRegistActivity activity = ActivityOnTheBus();
            QueryAndWait(activity);
            Assert.Equal("PHRecon", activity.FusionRegistUnit.m_strPartialReconPath);
            // The relative path resolves against the Bin working directory set by the Platform
            // fixture.
            Assert.True(System.IO.Directory.Exists(@"../ReconShare/PHRecon"));

            activity = ActivityOnTheBus();
            // An MPH collimator on the input is expected to make the reply name MPHRecon.
            activity.FusionRegistUnit.SetInputSpectData(TestImages.NMTomo(1, "360", collimator: "MPH"));
            QueryAndWait(activity);
            Assert.Equal("MPHRecon", activity.FusionRegistUnit.m_strPartialReconPath);
        }

        [Fact]
        public void ReconDirectoryReplyForAnotherClientIsIgnored()
        {
            NovelQAFusionRegistActivity activity = ActivityOnTheBus();
            // The reply names a different querier, so the handler must drop it.
            var reply = new BusMessage { pData = new ReconEngineInfo { QuerierID = "Client_other", Dir4Storage = "PHRecon" }.ToByteArray() };
            activity.OnReceiveBusMessage("ReconServer_PH_Query_ReconEngineInfo_Event", reply);
            Assert.Null(activity.FusionRegistUnit.m_strPartialReconPath);
        }
    }
}
