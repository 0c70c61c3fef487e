/*
 * Fills a tomographic reconstruction parameter object from an acquisition instance, for either
 * filtered back-projection (FBP) or OSEM. PrepareReconParam first loads template values for the
 * chosen reconstruction type, then calls the FBP or OSEM preparer; each of these calls
 * PrepareFilterParam and then overwrites the projection geometry from the instance's width,
 * height, pixel spacing, frame count and detector info. The ref arguments carry state back to the
 * caller: the path string gets the projection data file name appended, and bOneDet reports that a
 * 720-degree arc was split across the detectors. When a complex orbit is requested, an orbit file
 * is written into the original directory afterwards.
 */
using NovelImageObjectNS;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using TomoRecon;
using Utils2020;

namespace NovelQAFusionRegistActivityNS
{
    /// <summary>
    /// 重建图像处理类
    /// </summary>
    public class TomoReconUnit
    {
        /// <summary>
        /// 准备OSEM重建参数
        /// </summary>
        /// <param name="reconProto"></param>
        /// <param name="strFilePath"></param>
        /// <param name="bOneDet"></param>
        /// <param name="inst"></param>
        private static void
            PrepareOSEMParam(ref TomoReconParam_Proto_Ex reconProto,
                             ref string strFilePath,
                             ref bool bOneDet, NovelInstance inst)
        {
            // 单探测器标志
            bOneDet = false;
            // A null instance leaves every parameter as the template set it, apart from bOneDet,
            // which is already false.
            if (inst == null)
            {
                return;
            }
            int nNumFrames = Convert.ToInt32(inst.GetFrameCount());
            // Unlike the FBP path, the filter's Z size here comes from the image height rather
            // than the frame count.
            PrepareFilterParam(ref reconProto, inst.Height, inst);
            DetectorInfo detInfo = utils.getDetectorInfo(inst);
            // The file name is appended directly to the incoming string, with no separator added.
            strFilePath += reconProto.OSEMParam.StrProjectionFileName;
            reconProto.OSEMParam.NPrjDataOffSet = 0;
            reconProto.OSEMParam.NPrjDataType = 1;
            reconProto.OSEMParam.NPrjXDimSize = inst.Width;
            reconProto.OSEMParam.NPrjZDimSize = inst.Height;
            reconProto.OSEMParam.NNumOfPrjViews = nNumFrames;
            // Integer division gives the subset size; for example, 120 frames gives 30 views per
            // subset, and fewer than 4 frames gives 0.
            reconProto.OSEMParam.NNumberOfViewsPerSubset = nNumFrames / 4;
            reconProto.OSEMParam.NNumofGates = 1;
            // Spacing index 1 sets the in-plane bin size and index 0 sets the slice direction,
            // matching PrepareFilterParam.
            reconProto.OSEMParam.FPrjBinSize = Convert.ToSingle(inst.PixelSpacing[1]);
            reconProto.OSEMParam.FPrjSliceThickness = Convert.ToSingle(inst.PixelSpacing[0]);
            int iMulFactor = 1;
            // A rotation direction containing "CW" makes the arc negative, so reconstruction runs
            // the orbit the other way.
            if (true == inst?.nMTomoAcquisitionModule?.listRotationInfoItemSQ?.FirstOrDefault()?.RotationDirection?.Contains("CW"))
            {
                iMulFactor = -1;
            }
            // For example, a 360-degree arc with a clockwise direction becomes -360.
            reconProto.OSEMParam.FAngleRangeOfSimpleOrbit = detInfo.TotalScanArc * iMulFactor;
            // Only a positive 720 matches, so a clockwise 720 (-720) is not split. With two
            // detectors, a 720 arc with 128 views becomes 360 degrees and 64 views.
            if (System.Math.Abs(reconProto.OSEMParam.FAngleRangeOfSimpleOrbit - 720) < 0.000001)
            {
                bOneDet = true;
                reconProto.OSEMParam.FAngleRangeOfSimpleOrbit /= detInfo.nNumOfDetectors;
                reconProto.OSEMParam.NNumOfPrjViews /= detInfo.nNumOfDetectors;
            }
            reconProto.OSEMParam.FStartAngleOfSimpleOrbit = detInfo.dStartAngle;
            // Reconstructed pixels take the same size as the projection bins.
            reconProto.OSEMParam.FImagePixelHeight = reconProto.OSEMParam.FPrjSliceThickness;
            reconProto.OSEMParam.FImagePixelWidth = reconProto.OSEMParam.FPrjBinSize;

            double dColFaceToCenterOfFOV = 0;
            if (inst?.nMTomoAcquisitionModule?.listRotationInfoItemSQ?.Count > 0 &&
                inst.nMTomoAcquisitionModule.listRotationInfoItemSQ[0].RadialPosition?.Length > 0)
            {
                string strValue = inst.nMTomoAcquisitionModule.listRotationInfoItemSQ[0].RadialPosition[0]?.Trim('\0', ' ');
                if (!string.IsNullOrEmpty(strValue))
                {
                    dColFaceToCenterOfFOV = Convert.ToDouble(strValue, CultureInfo.InvariantCulture);
                }
            }
            reconProto.OSEMParam.ColFaceToCenterOfFOV = dColFaceToCenterOfFOV;
        }

        /// <summary>
        /// 准备Filterslice滤波参数
        /// </summary>
        /// <param name="param"></param>
        /// <param name="nFrames"></param>
        /// <param name="inst"></param>
        private static void PrepareFilterParam(ref TomoReconParam_Proto_Ex param, int nFrames, NovelInstance inst)
        {
            if (inst == null)
            {
                return;
            }
            // These fields describe the raw input volume that the slice filter reads; the geometry
            // is taken from the instance.
            param.FilterParam.NOrigDataType = 1;
            param.FilterParam.NOrigDataOffSet = 0;
            param.FilterParam.NXDimSize = inst.Width;
            param.FilterParam.NYDimSize = inst.Height;
            param.FilterParam.NZDimSize = nFrames;
            param.FilterParam.FPixelSizeX = Convert.ToSingle(inst.PixelSpacing[1]);
            param.FilterParam.FPixelSizeY = Convert.ToSingle(inst.PixelSpacing[0]);
            param.FilterParam.FSliceThickness = Convert.ToSingle(inst.PixelSpacing[0]);
        }

        /// <summary>
        /// 准备FBP重建参数
        /// </summary>
        /// <param name="reconProto"></param>
        /// <param name="strFilePath"></param>
        /// <param name="bOneDet"></param>
        /// <param name="inst"></param>
        private static void
            PrepareFBPParam(ref TomoReconParam_Proto_Ex reconProto,
                            ref string strFilePath, ref bool bOneDet,
                            NovelInstance inst)
        {
            // 单探测器标志
            bOneDet = false;
            if (inst == null)
            {
                return;
            }
            // The filter's Z size is the frame count here, so it can be halved together with the
            // view count below.
            int nNumFrames = Convert.ToInt32(inst.GetFrameCount());
            PrepareFilterParam(ref reconProto, nNumFrames, inst);
            strFilePath += reconProto.FilterParam.StrOrigFileName;
            DetectorInfo detInfo = utils.getDetectorInfo(inst);
            reconProto.FBPParam.NPrjXDimSize = inst.Width;
            reconProto.FBPParam.NPrjZDimSize = inst.Height;
            reconProto.FBPParam.NNumOfPrjViews = nNumFrames;
            reconProto.FBPParam.NNumOfGates = 1;
            reconProto.FBPParam.FPrjBinSize = Convert.ToSingle(inst.PixelSpacing[1]);
            reconProto.FBPParam.FPrjSliceThickness = Convert.ToSingle(inst.PixelSpacing[0]);
            int iMulFactor = 1;
            if (true == inst?.nMTomoAcquisitionModule?.listRotationInfoItemSQ?.FirstOrDefault()?.RotationDirection?.Contains("CW"))
            {
                iMulFactor = -1;
            }
            // The arc is rounded to an integer by Convert.ToInt32 before the sign is applied, so
            // 359.6 becomes 360.
            reconProto.FBPParam.NAngleRangeOfSimpleOrbit = Convert.ToInt32(detInfo.TotalScanArc) * iMulFactor;
            if (720 == reconProto.FBPParam.NAngleRangeOfSimpleOrbit)
            {
                bOneDet = true;
                reconProto.FBPParam.NAngleRangeOfSimpleOrbit /= detInfo.nNumOfDetectors;
                reconProto.FBPParam.NNumOfPrjViews /= detInfo.nNumOfDetectors;
                // The filter volume depth is divided as well, so the filtered data matches the
                // reduced number of views.
                reconProto.FilterParam.NZDimSize /= detInfo.nNumOfDetectors;
            }
            // The start angle is rounded to a whole degree, because the FBP fields are integers.
            reconProto.FBPParam.NStartAngleOfSimpleOrbit = Convert.ToInt32(detInfo.dStartAngle);
        }

        /// <summary>
        /// 准备重建参数
        /// </summary>
        /// <param name="reconProto"></param>
        /// <param name="bOneDet"></param>
        /// <param name="strFullPath"></param>
        /// <param name="inst"></param>
        /// <param name="reconType"></param>
        /// <returns></returns>
        public static bool
            PrepareReconParam(ref TomoReconParam_Proto_Ex reconProto,
                              ref bool bOneDet, ref string strFullPath,
                              NovelInstance inst, NMTomoReconType reconType)
        {
            // 转换重建参数
            if (!TomoReconParam2Proto.ParseReconParam2ProtocolBuffer(reconType, ref reconProto)) { return false; }
            // 依赖模块的文件存储路径
            string strOrbitFilePath = strFullPath;

            // 是否使用变轨文件
            bool bGenerateOrbitFile = false;
            // Any reconstruction type other than NMTR_FBP takes the OSEM path.
            if (reconType == NMTomoReconType.NMTR_FBP)
            {
                if (1 == reconProto.FBPParam.NUseComplexOrbit)
                {
                    bGenerateOrbitFile = true;
                }
                // strOrbitFilePath was copied before this call appends the data file name, so the
                // orbit file goes into the directory and not next to a file name.
                PrepareFBPParam(ref reconProto, ref strFullPath, ref bOneDet, inst);
            }
            else
            {
                if (1 == reconProto.OSEMParam.NUseComplexOrbit)
                {
                    bGenerateOrbitFile = true;
                }
                PrepareOSEMParam(ref reconProto, ref strFullPath, ref bOneDet, inst);
            }
            // 创建变轨文件
            if (bGenerateOrbitFile)
            {
                // The file is written to an absolute path, but only this bare name is stored in
                // the parameters below.
                string strOrbitFile = "OrbitFile.orb";
                // 设置变轨文件名称
                strOrbitFilePath = Path.Combine(strOrbitFilePath, strOrbitFile);
                // 创建变轨文件
                if (!utils.generateOrbitFile(inst, strOrbitFilePath))
                {
                    // If writing the file fails, complex orbit is turned off in both sections, so
                    // reconstruction falls back to the simple orbit geometry set above.
                    reconProto.FBPParam.NUseComplexOrbit = 0;
                    reconProto.OSEMParam.NUseComplexOrbit = 0;
                }
                else
                {
                    // Both sections receive the name whichever type is used, which keeps them
                    // consistent if the caller switches reconstruction type later.
                    reconProto.FBPParam.StrCpOrbitFileName = strOrbitFile;
                    reconProto.OSEMParam.StrCpOrbitFileName = strOrbitFile;
                }
            }
            // Once the templates are read this returns true, even when inst is null or the orbit file
            // could not be written.
            return true;
        }
    }
}
