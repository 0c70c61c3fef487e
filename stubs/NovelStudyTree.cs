// Stand-in for the platform's DICOM study tree (NovelImageObjectNS.NovelStudyTree, over fo-dicom, which is
// not served): opens DICOM files into the image data holders.
using System;
using System.Collections.Generic;

namespace NovelImageObjectNS
{
    public class NovelStudyTree
    {
        private static readonly NovelStudyTree m_instance = new NovelStudyTree();

        public static NovelStudyTree Instance()
        {
            return m_instance;
        }

        public void OpenDicomFile(string strFile, ref List<NovelInstance> listInstances)
        {
            throw new NotImplementedException("NovelStudyTree.OpenDicomFile waits for the DICOM file reader");
        }
    }
}
