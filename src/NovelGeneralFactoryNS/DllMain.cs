/*
 * A factory entry point that returns this module's NovelGFCreator as an INovelGeneralCreator.
 */
namespace NovelGeneralFactoryNS
{
    public class DllMain
    {
        public NovelGeneralCreatorNS.INovelGeneralCreator CreateGFCreator()
        {
            return new NovelQAFusionRegistActivityNS.NovelGFCreator();
        }
    }
}
