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

            Assert.Equal(new[] { "NovelQAFusionRegistActivity" }, creator.GFClassList);
            var activity = Assert.IsType<NovelQAFusionRegistActivity>(creator.CreateObject("NovelQAFusionRegistActivity"));
            Assert.Equal("NovelQAFusionRegistActivity", activity.ActivityName);
            // A name missing from GFClassList gives null rather than throwing.
            Assert.Null(creator.CreateObject("NovelQAOtherActivity"));
        }
    }
}
