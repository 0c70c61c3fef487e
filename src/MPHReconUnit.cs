/*
 * Fills an MPH reconstruction protocol message from an NM instance. Defaults come first from the
 * protocol converter. Filter geometry, projection file name, view count, motor positions, frame
 * duration, time slices, heart position, posture and orientation are then overwritten from the
 * instance's DICOM data. PrepareMPHReconParam is the entry point and calls PrepareFilterParam for
 * the image dimensions; both change the caller's objects through ref parameters.
 */
using DicomFileAPI.NM;
using MPHRecon;
using NovelImageObjectNS;
using System;
using System.Collections.Generic;
using Utils2020;

namespace NovelQAFusionRegistActivityNS
{
    public class MPHReconUnit
    {
        /// <summary>
        /// Returns false only for a null instance, creating reconProto when it is null, and throws
        /// when no actual frame duration is found. strFullPath is extended by plain concatenation
        /// with the projection file name, so it must already end with a directory separator. The
        /// proto keeps only the bare file name.
        /// </summary>
        public static bool PrepareMPHReconParam(ref MPHReconParam_Proto_Ex reconProto, ref string strFullPath, NovelInstance inst)
        {
            if (null == inst)
                return false;

            if (null == reconProto)
                reconProto = new MPHReconParam_Proto_Ex();

            TomoReconParam2Proto.ParseMPHReconParam2ProtocolBuffer(ref reconProto);

            int frameCount = Convert.ToInt32(inst.GetFrameCount());
            PrepareFilterParam(ref reconProto, frameCount, inst);

            string strReconFilePathName = System.IO.Path.GetFileName(reconProto.ReconParam.ProjectionFileName);
            strFullPath = strFullPath + strReconFilePathName;
            reconProto.ReconParam.ReconType = MPHReconDefine.getMPHReconTypeString(MPHReconDefine.getDataSrcType(inst), false, false);
            reconProto.ReconParam.Scatter = "false";
            reconProto.ReconParam.ProjectionFileName = strReconFilePathName;
            reconProto.ReconParam.NView = utils.getNumOfViews(inst);
            List<double[]> listAcqPos = MPHDicomDefine.getMotorAcqPos(inst);

            // Cleared before filling, so a reused proto gets exactly one entry per acquisition
            // position, each holding that position's values.
            reconProto.ReconParam.MotorValues.Clear();
            foreach (double[] attPos in listAcqPos)
            {
                reconProto.ReconParam.MotorValues.Add(new MotorValue());
                reconProto.ReconParam.MotorValues[reconProto.ReconParam.MotorValues.Count - 1].AcqPos.AddRange(attPos);
            }

            // 20220225 兼容实时动采，ActualFrameDuration信息移入RotationInfoSequence，防止读不到。
            string firstActualFrameDuration = inst?.nMImageModule?.ActualFrameDuration?.Trim(new char[]{'\0', ' '});
            // The duration is looked for in the NM image module first, then in the first rotation
            // info item; null characters and spaces are trimmed from either.
            if (null == firstActualFrameDuration && inst?.nMTomoAcquisitionModule?.listRotationInfoItemSQ?.Count>0)
            {
                firstActualFrameDuration = inst.nMTomoAcquisitionModule?.listRotationInfoItemSQ[0].ActualFrameDuration?.Trim(new char[]{'\0', ' '});
            }

            if(null==firstActualFrameDuration)
            {
                throw new Exception("Failed to retrieve actual frame duration in current inst");
            }

            // The value is parsed as a double and truncated, so 1500.7 becomes 1500.
            reconProto.ReconParam.AcqTimeMS = (int)Convert.ToDouble(firstActualFrameDuration);
            reconProto.ReconParam.TimeSlices.Clear();
            // For multi-frame data with time slices, each phase adds one entry per frame holding
            // that phase's duration; phases of 3 and 2 frames give 5 entries and NTimeSlice 5.
            // Time-slot data takes NTimeSlice from NumberOfTimeSlots and leaves TimeSlices empty.
            // Other types keep NTimeSlice from the defaults.
            if (MPHReconDefine.getDataSrcType(inst) == MPHDataSrcType.eNMImageMultiFrameWithTSlices)
            {
                int tmpTimeSliceCount = 0;
                List<DicomFileAPI.NMPhaseItem> listPhaseItems = (inst.DcmFileObj as DicomFileAPI.NM.IDicomFileNMDynamic)?.GetNMPhaseModuleInfo()?.listPhaseItemSQ;
                if (null != listPhaseItems)
                {
                    foreach (var attPhaseItem in listPhaseItems)
                    {
                        tmpTimeSliceCount += attPhaseItem.NumberOfFramesInPhase;
                        for(int i=0; i < attPhaseItem.NumberOfFramesInPhase; i++)
                        {
                            reconProto.ReconParam.TimeSlices.Add((int)Convert.ToDouble(attPhaseItem.ActualFrameDuration));
                        }
                    }
                }
                reconProto.ReconParam.NTimeSlice = tmpTimeSliceCount;
            }
            else if (MPHReconDefine.getDataSrcType(inst) == MPHDataSrcType.eNMMultiFrameWithTimeSlots || MPHReconDefine.getDataSrcType(inst) == MPHDataSrcType.eNMMultiFrameWithTimeSlotsHeartBeats)
            {
                reconProto.ReconParam.NTimeSlice = Convert.ToInt32(inst.nmMultiframeModule.NumberOfTimeSlots);
            }

            MPHDicomDefine.HeartPositionType positionType = MPHDicomDefine.getHeartPositionType(inst);
            reconProto.ReconParam.HeartPosition = MPHDicomDefine.dictHeartPosition2String_long[positionType];
            reconProto.ReconParam.Posture = utils.getPosture(inst);
            reconProto.ReconParam.Orientation = utils.getOrientation(inst);
            return true;
        }

        /// <summary>
        /// Sets integer input data with no offset. Width and height come from the instance and
        /// depth from the frame count; x and y pixel size come from PixelSpacing index 1 and index
        /// 0.
        /// </summary>
        private static void PrepareFilterParam(ref MPHReconParam_Proto_Ex param, int nFrames, NovelInstance inst)
        {
            if (null == inst)
                return;

            param.FilterParam.NOrigDataType = 1; // 整型
            param.FilterParam.NOrigDataOffSet = 0;
            param.FilterParam.NXDimSize = Convert.ToInt32(inst.Width);
            param.FilterParam.NYDimSize = Convert.ToInt32(inst.Height);
            param.FilterParam.NZDimSize = nFrames;
            param.FilterParam.FPixelSizeX = Convert.ToSingle(inst.PixelSpacing[1]);
            param.FilterParam.FPixelSizeY = Convert.ToSingle(inst.PixelSpacing[0]);
            param.FilterParam.FSliceThickness = Convert.ToSingle(inst.PixelSpacing[0]);
        }
    }
}
