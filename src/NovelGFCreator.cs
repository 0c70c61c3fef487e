/*
 * Factory that builds a NovelQAFusionRegistActivity for its one supported class name and returns
 * null for any other; GFClassList exposes that name and ignores assignments.
 */
using NovelGeneralActivity;
using NovelGeneralCreatorNS;

namespace NovelQAFusionRegistActivityNS
{
    class NovelGFCreator : INovelGeneralCreator
    {
        public string[] GFClassList { get { return SupportClassNames; } set { } }

        public object CreateObject(string strClassName)
        {
            object obj = null;

            switch (strClassName)
            {
                case "NovelQAFusionRegistActivity":
                    obj = new NovelQAFusionRegistActivity();
                    break;
                default:
                    break;
            }

            return obj;
        }
        private readonly string[] SupportClassNames = { "NovelQAFusionRegistActivity" };
    }
}
