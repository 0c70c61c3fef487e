/*
 * Runs a SPECT-to-CT fusion registration: it sends the SPECT acquisition to a reconstruction
 * server over the bus, waits for the result path in ReconComplete, then writes the reconstructed
 * SPECT volume, the CT volume and a .par parameter file and runs a native registration algorithm
 * on them. Callers set both inputs, call DoRecon, wait for ReconComplete, then call Calculate, and
 * may then call UpdateRegistCorrGridData and SaveREGCalibration. The returned 4×4 matrix is kept
 * in m_fusionRegResult, turned into angles and shifts, then inverted and offset-corrected into
 * m_fusionRegResult2CT. m_fusionRegistParam is shared: PrepareParam fills it, ReconComplete may
 * overwrite its SPECT fields, and the save steps read it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NovelProtocolInterface;
using System.Windows;
using System.IO;
using NovelImageObjectNS;
using Dicom;
using DicomFileAPI;
using System.Drawing.Imaging;
using System.IO.Compression;

using AlgorithCSWrapper;
using System.Runtime.InteropServices;
using OpenCvSharp;
using NovelSettings_ININS;
using System.Diagnostics;
using TomoRecon;

using NovelMedicalPlatformConfigNS;
using System.ServiceModel;

using NovelBusInterface;
using System.Runtime.InteropServices.ComTypes;

using Utils2020;

using Google.Protobuf;
using Google.Protobuf.Collections;

using NLog;

namespace NovelQAFusionRegistActivityNS
{
    /// <summary>
    /// One instance owns one native algorithm handle and one set of inputs and results, so each
    /// registration run reuses the same fields and overwrites the previous run's values.
    /// </summary>
    public class FusionRegistProcessUnit
    {
        /// <summary>
        /// DoRecon and its helpers read ClientID, GetReconDir and the bus notifier through this, so
        /// it must be set before any reconstruction is requested.
        /// </summary>
        public INovelActivity Activity { get; set; }
        /// <summary>
        /// Exposes the CT-relative result built by TransResults2CT, not the raw matrix returned by
        /// the algorithm, which stays private in m_fusionRegResult.
        /// </summary>
        public FusionRegistResultsParam FusionRegResults { get { return m_fusionRegResult2CT; } }

        // 输入图像
        private NovelInstance m_instSpect = null;
        /// <summary>
        /// Both inputs are plain references set by the two setters; Calculate and PrepareParam
        /// return false while either is null.
        /// </summary>
        private NovelInstance m_instCT = null;
        // 配准参数
        private FusionRegistParam m_fusionRegistParam = new FusionRegistParam();
        // 配准结果
        private FusionRegistResultsParam m_fusionRegResult = new FusionRegistResultsParam();
        /// <summary>
        /// Only this result gets the per-axis thresholds in the constructor; TransResults2CT
        /// rewrites its matrix and grids on every Calculate but leaves those thresholds alone.
        /// </summary>
        private FusionRegistResultsParam m_fusionRegResult2CT = new FusionRegistResultsParam();

        /// <summary>
        /// Handle returned by InitAlgorith in the constructor; Calculate passes it to every native
        /// call and UnLoadFusionRegistProcessUnit releases it only when it is non-zero.
        /// </summary>
        IntPtr m_Algorithm = IntPtr.Zero;
        /// <summary>
        /// Folder under the shared root where the reconstruction server reads and writes; while it
        /// is null DoRecon refuses to submit and asks the activity for it instead.
        /// </summary>
        public string m_strPartialReconPath { get; set; } = null;

        /// <summary>
        /// Read once when the object is built, so a later change to the platform config is not seen
        /// by this instance.
        /// </summary>
        private string m_strSharedServerPath = NovelMedicalPlatformConfig.Instance().GetConfigValue("SystemConfig\\ShareDirection\\Localpath");

        // 重建结果文件路径
        private string m_strReconedFilePath = "";

        /// <summary>
        /// Static, so every instance writes to the same file, and its name carries the date taken
        /// when the type is first used, not the date of each write.
        /// </summary>
        public static LoggingHelper m_logger = new LoggingHelper("./logs/Fusion/Client_" + DateTime.Now.ToString("yyyyMMdd") + ".log", true);

        /// <summary>
        /// Loads the native registration library by name so that Calculate can use m_Algorithm; the
        /// debug lines only bracket that load.
        /// </summary>
        public FusionRegistProcessUnit()
        {
            System.Diagnostics.Debug.WriteLine("FusionRegistProcessUnit Begin");
            // 配准测试
            string algorithName = "FusionRegistDLL";
            m_Algorithm = AlgorithWrapper.InitAlgorith(algorithName, "", "FusionRegistDLL");
            System.Diagnostics.Debug.WriteLine("FusionRegistProcessUnit end");

            // Seeds the X, Y and Z thresholds of the CT-relative shift grid with 12; nothing else
            // in this class assigns these fields.
            m_fusionRegResult2CT.shiftSuggestedGrid.fXThre = 12;
            m_fusionRegResult2CT.shiftSuggestedGrid.fYThre = 12;
            m_fusionRegResult2CT.shiftSuggestedGrid.fZThre = 12;
        }

        /// <summary>
        /// Releases the algorithm instance and then the library itself; call it once when the unit
        /// is no longer needed, since m_Algorithm keeps its old value afterwards.
        /// </summary>
        public void UnLoadFusionRegistProcessUnit() {
            System.Diagnostics.Debug.WriteLine("UnLoadFusionRegistProcessUnit Begin");
            // 配准测试
            if (m_Algorithm != IntPtr.Zero)
            {
                AlgorithWrapper.UnloadAlgorith(m_Algorithm);
                AlgorithWrapper.UnloadDll();
            }
            System.Diagnostics.Debug.WriteLine("UnLoadFusionRegistProcessUnit end");
        }

        // 设置inst-->ProcInst
        public void SetInputSpectData(NovelInstance instSpect)
        {
            // Only stores the reference; PrepareParam, SaveInputSpectFile, DoRecon and
            // ReconComplete read it later, so set it before DoRecon.
            m_instSpect = instSpect;
        }
        public void SetInputCTData(NovelInstance instCT)
        {
            m_instCT = instCT;
        }

        /// <summary>
        /// Must run after ReconComplete has recorded a reconstructed file, otherwise SaveReconData
        /// returns false. The steps run in this order and the first failure returns false without
        /// running the later ones.
        /// </summary>
        public bool Calculate()
        {
            if (m_instSpect == null)
            {
                return false;
            }
            if (m_instCT == null)
            {
                return false;
            }

            // 准备配准参数（核素采集数据）
            string inputParamFilePath = "";
            // Has to come first because it creates the timestamped SPECT and CT file names that
            // the two save steps write to, and the .par path handed to the algorithm.
            if (!PrepareParam(ref m_fusionRegistParam, ref inputParamFilePath))
            {
                m_logger.info("PrepareParam Failed");
                return false;
            }

            // 存放重建数据
            if (!SaveReconData(m_fusionRegistParam.strSPECTDataFileName))
            {
                m_logger.info("SaveReconData Failed");
                return false;
            }
            if (!SaveInputCTFile(m_fusionRegistParam.strCTDataFileName,m_instCT))
            {
                m_logger.info("SaveInputCTFile Failed");
                return false;
            }
 
            // 调用配准算法进行计算
            return Calculate(inputParamFilePath);
        }


        /// <summary>
        /// Builds every algorithm input from the two instances and writes it to a .par file. All
        /// files share one stem made from the current time to the millisecond: for a stem S the
        /// SPECT data goes to S + "SpectInput.dat", the CT data to S + "CTInput.dat" and the
        /// parameters to S + ".par", so runs do not reuse each other's names.
        /// </summary>
        public bool PrepareParam(ref FusionRegistParam param, ref string strParFilePath)
        {
            if (m_instSpect == null)
            {
                return false;
            }
            if (m_instCT == null)
            {
                return false;
            }

            string path = Directory.GetCurrentDirectory() + "\\SystemAlgorithDll\\";

            strParFilePath = path + DateTime.Now.ToString("yyyyMMddHHmmssfff");
            string SPECTPath = strParFilePath + "SpectInput.dat";
            string CTPath = strParFilePath + "CTInput.dat";

            param.strSPECTDataFileName = SPECTPath;
            param.strCTDataFileName = CTPath;

            // Data type code 1 with offset 0 matches the save methods, which write raw float
            // samples with no header.
            param.nCTDataType = 1;
            param.nCTDataOffSet = 0;
            param.nCTXDimSize = m_instCT.Width;
            param.nCTYDimSize = m_instCT.Height;

            // The frame count is the number of CT images in the parent container; SaveInputCTFile
            // later reads exactly this many slices back from the parameters.
            param.nCTFrames = Convert.ToInt32(m_instCT.ParentImageContainer.GetImageCount());
            // DICOM Pixel Spacing holds row spacing first and column spacing second, so index 1 is
            // the x (column) size and index 0 the y (row) size.
            param.fCTPixelSizex = Convert.ToSingle(m_instCT.PixelSpacing[1]);
            param.fCTPixelSizey = Convert.ToSingle(m_instCT.PixelSpacing[0]);
            // The slice thickness becomes the z voxel size, which the centre calculation below
            // also uses.
            ImageCenerPos.GetCTThickness(ref param.fCTPixelSizez, m_instCT);
 


            // -------开始赋值------
            // 计算中心位置
            if (!IsMPHIn())
            {
                // CT中心位置
                ImageCenerPos.ImageCenter CTCenter = new ImageCenerPos.ImageCenter();

                ImageCenerPos.ImageDim CTDim = new ImageCenerPos.ImageDim();
                ImageCenerPos.ImageVoxelSize CTVoxelSize = new ImageCenerPos.ImageVoxelSize();

                CTDim.x = param.nCTXDimSize;
                CTDim.y = param.nCTYDimSize;
                CTDim.z = param.nCTFrames;

                CTVoxelSize.x = param.fCTPixelSizex;
                CTVoxelSize.y = param.fCTPixelSizey;
                CTVoxelSize.z = param.fCTPixelSizez;

                //计算CT图像的中心XYZ
                ImageCenerPos.ImagePosition PositionTemp = new ImageCenerPos.ImagePosition();
                // Computes the centre of the CT volume from its dimensions, voxel size and the
                // instance's own geometry; only the centre is copied into the parameters,
                // PositionTemp is not used afterwards.
                ImageCenerPos.GetCTImageCenterPos(ref PositionTemp, ref CTCenter, CTDim, CTVoxelSize, m_instCT);
                param.fCTPositionx = CTCenter.x;
                param.fCTPositiony = CTCenter.y;
                param.fCTPositionz = CTCenter.z;
            }else
            {
                // For an MPH acquisition the CT centre is left at the origin.
                param.fCTPositionx = 0f;
                param.fCTPositiony = 0f;
                param.fCTPositionz = 0f;
            }

            param.nSPECTDataType = 1;
            param.nSPECTDataOffSet = 0;
            if (!IsMPHIn())
            {
                // Outside MPH, x and y both take the instance Width and the frame count takes its
                // Height, so a 128-wide, 100-high instance gives a 128×128×100 volume; x and y
                // spacing both come from index 1, z from index 0. In MPH mode these fields keep
                // the values set by ReconComplete.
                param.nSPECTXDimSize = m_instSpect.Width;
                param.nSPECTYDimSize = m_instSpect.Width;
                param.nSPECTFrames = m_instSpect.Height;

                param.fSPECTPixelSizex = Convert.ToSingle(m_instSpect.PixelSpacing[1]);
                param.fSPECTPixelSizey = Convert.ToSingle(m_instSpect.PixelSpacing[1]);
                param.fSPECTPixelSizez = Convert.ToSingle(m_instSpect.PixelSpacing[0]);
            }

            // 获得SPECT Pos
            if (!IsMPHIn())
            {
                // GetImagePosition gives the corner voxel position, and the lines below move it to
                // the volume centre by adding half the extent, (dim − 1) × spacing / 2, on each
                // axis.
                ImageCenerPos.ImagePosition SPECTPosition = new ImageCenerPos.ImagePosition();
                GetImagePosition(ref SPECTPosition, m_instSpect);

                // Example: with spacing 4.8 and 128 voxels the half extent is 4.8 × 127 × 0.5 =
                // 304.8, so a corner x of −304.8 gives a centre x of 0.
                float SPECTPositionx = SPECTPosition.x + param.fSPECTPixelSizex * (param.nSPECTXDimSize - 1) * 0.5f;
                float SPECTPositiony = SPECTPosition.y + param.fSPECTPixelSizey * (param.nSPECTYDimSize - 1) * 0.5f;
                float SPECTPositionz = SPECTPosition.z + param.fSPECTPixelSizez * (param.nSPECTFrames - 1) * 0.5f;

                param.fSPECTPositionx = SPECTPositionx;
                param.fSPECTPositiony = SPECTPositiony;
                param.fSPECTPositionz = SPECTPositionz;
            }


            // The .par extension is added only after the two data file names were built from the
            // bare stem, so all three files still share it.
            param.nOutputDataOffSet  = 0;
            strParFilePath = strParFilePath + ".par";

            // The algorithm reads this file, so it must hold every field set above before
            // Calculate(string) runs.
            FusionRegistParam_InputFile.SaveFusionRegist_InputFile(strParFilePath, param);

            return true;
        }

        /// <summary>
        /// Writes the raw SPECT projections as 32-bit floats for the reconstruction server. The
        /// frame count is divided by the detector count when bOneDet is set and always by the
        /// number of energy windows: 120 frames, 2 detectors and 1 window give 60 with bOneDet and
        /// 120 without. An empty path returns false before anything is read.
        /// </summary>
        private bool SaveInputSpectFile( string strFilePath , NovelInstance inst , bool bOneDet = false)
        {
            if (strFilePath.Length == 0)
            { 
                return false;
            }

            // Detector data comes from m_instSpect while the tracer comes from inst; both callers
            // pass m_instSpect, so the two agree.
            DetectorInfo detInfo = utils.getDetectorInfo(m_instSpect);
            IsotopeInfo4Recon tracer = utils.getNuclideInfo(inst);

            ushort nWidth = inst.Width;
            ushort nHeight = inst.Height;
            long frameCount = bOneDet ? (inst.GetFrameCount() / detInfo.nNumOfDetectors) : (inst.GetFrameCount());
            frameCount /= tracer.energyWindowInfos.Count();

            // The width and height product is int, the frame count long, so Convert.ToInt32 throws
            // OverflowException if the voxel count exceeds the int range.
            int nVolume = Convert.ToInt32(nWidth * nHeight * frameCount);
            // bOneDet changes only the second selector from -1 to 1; an empty or null list returns
            // false.
            List<NovelFrame> novelFrames = bOneDet ? inst.GetFrame_NM(1, 1, -1, -1, -1, -1, -1, -1, -1) : inst.GetFrame_NM(1, -1, -1, -1, -1, -1, -1, -1, -1);
            if (novelFrames == null || novelFrames.Count == 0)
            {
                return false;
            }
            ushort[] PixelOri = new ushort[nVolume];


            // Only the first frameCount frames are copied, each into its own width × height block;
            // a list with fewer frames than that makes the index throw.
            for (int i = 0; i < frameCount; i ++)
            {
                ushort[] pixelData = novelFrames[i].GetPixelData<ushort>();
                if (pixelData == null)
                {
                    return false;
                }
                for (int j = 0; j < nWidth * nHeight; j++)
                {
                    PixelOri[i * nWidth * nHeight + j] = pixelData[j];
                }
            }

            float[] BackDataResult = new float[nVolume];
            for (int i = 0; i < nVolume; i++)
            {
                BackDataResult[i] = PixelOri[i];
            }

            // FileMode.Create replaces an existing file here, unlike the CT and reconstruction
            // writers, which skip a file that already exists.
            using (BinaryWriter binWriter = new BinaryWriter(File.Open(strFilePath, FileMode.Create)))       //不存在的时候写入，否者覆盖
            {
                // BlockCopy counts bytes, so the buffer is four bytes per float and the file holds
                // the volume in native float layout.
                byte[] data = new byte[nVolume * 4];
                System.Buffer.BlockCopy(BackDataResult, 0, data, 0, data.Length);
                binWriter.Write(data);
            }
            return true;
        }

        /// <summary>
        /// Writes the CT volume as rescaled 32-bit floats. The slice count comes from
        /// m_fusionRegistParam, so PrepareParam must have run; the slices pass through GetCTDataLPH
        /// before their pixels are read.
        /// </summary>
        private bool SaveInputCTFile(string strFilePath, NovelInstance inst)
        {
            if (strFilePath.Length == 0)
            {
                return false;
            }

            ushort nWidth = inst.Width;
            ushort nHeight = inst.Height;
            long frameCount = m_fusionRegistParam.nCTFrames;

            int nVolume = Convert.ToInt32(nWidth * nHeight * frameCount);
            List<NovelInstance> novelFrames = inst.GetFrame_CT();
            if (novelFrames == null || novelFrames.Count == 0)
            {
                return false;
            }
            List<NovelInstance> instCTCorrected = new List<NovelInstance>();
            // On failure a message box is shown and the volume is not written.
            if (!ImageCenerPos.GetCTDataLPH(m_instCT, novelFrames, ref instCTCorrected))
            {
                MessageBox.Show("获取CT数据失败， 请查找问题");
                return false;
            }

            // The corrected list must match the original slice count one for one, otherwise
            // nothing is written.
            if (instCTCorrected.Count != novelFrames.Count)  // 上文函数内有处理，反正就是非0即死tag
            {
                return false;
            }

            short[] PixelOri = new short[nVolume];

            // Slope 1 and intercept 0 stay in place when GetCTDataRate finds no CT instance.
            float fk = 1.0f;
            float fb = 0.0f;

            GetCTDataRate(ref fk, ref fb);

            for (int i = 0; i < frameCount; i ++)
            {
                ushort[] pixelData = instCTCorrected[i].GetPixelData<UInt16>();
                if (pixelData == null)
                {
                    return false;
                }

                // BlockCopy takes a byte count, so width × height × 2 bytes copies exactly one
                // 16-bit slice and reinterprets each unsigned value as signed: 64536 becomes
                // −1000. Only the first half of this array is used.
                short[] pixelDataShort = new short[nWidth * nHeight * 2];

                System.Buffer.BlockCopy(pixelData, 0, pixelDataShort, 0, nWidth * nHeight*  2);

                for (int j = 0; j < nWidth * nHeight; j++)
                {
                    PixelOri[i * nWidth * nHeight + j] = pixelDataShort[j];
                }
            }

            // 使用float数据
            float[] BackDataResult = new float[nVolume];
            for (int i = 0; i < nVolume; i++)
            {
                // Applies the DICOM rescale: a stored −1000 with slope 1 and intercept −1024
                // becomes −2024.
                BackDataResult[i] = PixelOri[i] * fk + fb;
            }

            // An existing file is left as it is and the method still returns true; the timestamped
            // names from PrepareParam normally do not exist yet.
            if (!File.Exists(strFilePath))       //不存在的时候写入，否者覆盖
            {
                using (BinaryWriter binWriter = new BinaryWriter(File.Open(strFilePath, FileMode.Create)))
                {
                    byte[] data = new byte[nVolume * 4];
                    System.Buffer.BlockCopy(BackDataResult, 0, data, 0, data.Length);
                    binWriter.Write(data);
                }
            }
            return true;
        }

        // 在算法未提供recon接口时
        // 客户端保存重建数据
        private bool SaveReconData(string strFilePath)
        {
            // Copies the server's reconstructed volume to the SPECT input file named by
            // PrepareParam, after checking its byte size against the SPECT dimensions in the
            // parameters.
            m_logger.info("ReconDataPath: " + strFilePath);
            // DoRecon empties this and ReconComplete sets it on success, so Calculate fails if it
            // runs before the recon result arrives.
            if (string.Empty == m_strReconedFilePath)
            {
                return false;
            }
            if (m_instSpect == null)
            {
                return false;
            }
            if (m_fusionRegistParam == null)
            {
                return false;
            }

            if (!File.Exists(m_strReconedFilePath))
            {
                m_logger.info("ReconDataPath is not exist");
                return false;
            }

            Byte[] dataAll = File.ReadAllBytes(m_strReconedFilePath);
            if (dataAll == null)
            {
                m_logger.info("ReconDataPath is null");
                return false;
            }
            // Four bytes per voxel: a 128×128×128 volume must be 8,388,608 bytes. In MPH mode
            // these dimensions come from ReconComplete, otherwise from PrepareParam.
            int nTotalSize = m_fusionRegistParam.nSPECTXDimSize * m_fusionRegistParam.nSPECTYDimSize * m_fusionRegistParam.nSPECTFrames * 4;
            if (dataAll.Length != nTotalSize)
            {
                return false;
            }

            // Same as for the CT file: an existing file is kept and the method returns true.
            if (!File.Exists(strFilePath))       //不存在的时候写入，否者覆盖
            {
                using (BinaryWriter binWriter = new BinaryWriter( File.Open(strFilePath, FileMode.Create)))
                {
                    byte[] data = new byte[nTotalSize];
                    System.Buffer.BlockCopy(dataAll, 0, data, 0, data.Length);
                    binWriter.Write(data);
                }
            }
            return true;
        }

        /// <summary>
        /// Fills the patient position of the first SPECT voxel. It uses Image Position (Patient)
        /// when that has three values; otherwise, for NM data only, it derives the position from
        /// the first detector item, centring x, taking y from the table height and shifting z back
        /// by the volume's z extent. In every other case imgPosition is left as passed in.
        /// </summary>
        private void GetImagePosition(ref ImageCenerPos.ImagePosition imgPosition, NovelInstance inst)
        {
            if (inst == null)
            {
                return;
            }

            // 查找患者的扫描方位信息

            string[] imgPositionStr = inst.DcmFileObj.fodicomImagePlaneModule.GetImagePositionPatient();
            if (imgPositionStr == null || imgPositionStr.Length != 3)
            {
                string modality = inst.DcmFileObj.fodicomGeneralSeriesModule.GetModality();
                if (modality == "NM")
                {
                    // Only the first detector item is used, and only when its position has three
                    // values.
                    List<NMDetectorItem> detectorInfo = (inst.DcmFileObj as DicomFileAPI.NM.IDicomFileNMBase).fodicomNMDetectorModule.GetDetectorInfoSQ();
                    if (detectorInfo.Count > 0)
                    {
                        NMDetectorItem detectorItem = detectorInfo[0];
                        string[] position = detectorItem.ImagePositionPatient;
                        if (position.Length == 3)
                        {
                            imgPosition.z = Convert.ToSingle(position[2]);
                            // Sets x so that PrepareParam's half-extent shift lands the centre on
                            // 0: with 4.8 mm and 128 voxels this is −304.8.
                            imgPosition.x = -m_fusionRegistParam.fSPECTPixelSizex * (m_fusionRegistParam.nSPECTXDimSize - 1) * 0.5f;
                            
                            bool bIsSupine = false;
                            bool bIsFeetFirst = false;
                            float fTableHeight = 0f;

                            // If the patient position cannot be read, the method returns with x
                            // and z set, y unchanged and z not yet shifted.
                            if (!GetPatientPosition(ref bIsSupine, ref bIsFeetFirst, inst))
                            {
                                return;
                            }

                            List<NMRotationInfoItem> rotationInfo = (inst.DcmFileObj as DicomFileAPI.NM.IDicomFileNMTomo).fodicomNMTomoAcquisitionModule.GetNMRotationInfoSQ();
                            if (rotationInfo.Count > 0)
                            {
                                fTableHeight = Convert.ToSingle(rotationInfo[0].TableHeight);
                            }

                            float fTotalWidthZ = m_fusionRegistParam.fSPECTPixelSizez * (m_fusionRegistParam.nSPECTFrames -1);
                            // Supine flips the table height's sign. Example: supine, table height
                            // 100, spacing 4.8 and 128 voxels give y = −100 − 304.8 = −404.8, and
                            // PrepareParam then adds 304.8, so the centre y is −100.
                            float ycorr = bIsSupine ? -fTableHeight : fTableHeight;

                            imgPosition.y = ycorr - m_fusionRegistParam.fSPECTPixelSizey * (m_fusionRegistParam.nSPECTXDimSize - 1) * 0.5f;
                            // Moving z back by (frames − 1) × z spacing means PrepareParam's
                            // half-extent shift puts the centre half the extent below the
                            // detector's z.
                            imgPosition.z -= fTotalWidthZ;
                        }
                    }
                }
            }
            else
            {
                imgPosition.x = Convert.ToSingle(imgPositionStr[0]);
                imgPosition.y = Convert.ToSingle(imgPositionStr[1]);
                imgPosition.z = Convert.ToSingle(imgPositionStr[2]);
            }
        }

        /// <summary>
        /// Returns false only for a null instance; otherwise both flags are first reset to false
        /// and then set from the Patient Position tag, or from the PET orientation codes when that
        /// tag is null.
        /// </summary>
        private bool GetPatientPosition(ref bool bSupine, ref bool bFeetFirst, NovelInstance inst)
        {
            if (inst == null)
            {
                return false;
            }
            bSupine = false;
            bFeetFirst = false;

            // 查找患者的扫描方位信息
            string PatientPosition = inst.DcmFileObj.fodicomGeneralSeriesModule.GetPatientPosition();

            if (PatientPosition == null)
            {
                // 使用扩展Tag
                // FOR PET
                // F-10340	Patient Position is supine
                // F-10350	Patient Position is prone
                // F-10470	Patient is positioned head first towards the gantry
                // F-10480	Patient is positioned feet first towards the gantry

                string modifier = (inst.DcmFileObj as DicomFileAPI.NM.IDicomFileNMBase).fodicomNMPetPatientOrientationModule.GetCID20PatientOrientationModifier().CodeValue;
                string supinemode = (inst.DcmFileObj as DicomFileAPI.NM.IDicomFileNMBase).fodicomNMPetPatientOrientationModule.GetCID21PatientGantryRelationship().CodeValue;
                // Comparisons ignore case; in the fallback each flag is set only by its one
                // matching code, so any other code leaves it false.
                if (string.Compare(modifier, "F-10340", true) == 0)
                {
                    bSupine = true;
                }
                if (string.Compare(supinemode, "F-10480", true) == 0)
                {
                    bFeetFirst = true;
                }
            }
            else
            {
                // 使用标准Tag
                // HFS	Head First-Supine
                // HFP	Head First-Prone
                // FFS	Feet First-Supine
                // FFP	Feet First-Prone
                // LFP	Left First-Prone
                // LFS	Left First-Supine
                // RFP	Right First-Prone
                // RFS	Right First-Supine
                if ((string.Compare(PatientPosition, "HFS", true) == 0) ||
                    (string.Compare(PatientPosition, "LFS", true) == 0) ||
                    (string.Compare(PatientPosition, "RFS", true) == 0))
                {
                    // Supine head-first positions set supine true and feet-first false.
                    bSupine = true;
                    bFeetFirst = false;
                }
                else if ((string.Compare(PatientPosition, "FFP", true) == 0) ||
                         (string.Compare(PatientPosition, "FFDR", true) == 0) ||
                         (string.Compare(PatientPosition, "FFDL", true) == 0))
                {
                    bSupine = false;
                    bFeetFirst = true;
                }
                else if (string.Compare(PatientPosition, "FFS", true) == 0)
                {
                    bSupine = true;
                    bFeetFirst = true;
                }
                else 
                {
                    // Every other value, HFP included, leaves both flags false.
                    bSupine = false;
                    bFeetFirst = false;
                }
            }

            return true;
        }

        /// <summary>
        /// Reads the CT Rescale Slope and Intercept used by SaveInputCTFile; with no CT instance
        /// the caller's values are left as they are.
        /// </summary>
        private void GetCTDataRate(ref float fk , ref float fb)
        {
            if (m_instCT == null)
            {
                return;
            }
            fk = Convert.ToSingle(m_instCT.GetDICOMTagValue(Dicom.DicomTag.RescaleSlope, ""));
            fb = Convert.ToSingle(m_instCT.GetDICOMTagValue(Dicom.DicomTag.RescaleIntercept, ""));
        }


        /// <summary>
        /// Runs the native registration on the .par file and reads back a 4×4 float matrix in row
        /// order: three rows of rotation plus translation, then the bottom row. A non-zero return
        /// code is logged, shown and returns false.
        /// </summary>
        private bool Calculate(string strParFilePath)
        {
            m_logger.info("Calculate fusion started");
            int nRet = AlgorithWrapper.Calculate(m_Algorithm, strParFilePath, "", 0);
            if (nRet != 0)
            {
                string str = "AlgorithWrapper Calculate error " + Convert.ToString(nRet);
                m_logger.info(str);
                MessageBox.Show(str);
                return false;
            }
            m_logger.info("AlgorithWrapper Calculate fusion end");

            int nAlgoLen = 16;
            float[] algoBuf  = new float[nAlgoLen];
            // A float is 4 bytes, so the expected output length is 64.
            int ItemSize = System.Runtime.InteropServices.Marshal.SizeOf(algoBuf[0]);
            int nSize = ItemSize * nAlgoLen;

            IntPtr ptrAlgoBuf = IntPtr.Zero;
            int nAlgoOutLen = 0;
            m_logger.info("GetOutput started");

            AlgorithWrapper.GetOutput(m_Algorithm, ref ptrAlgoBuf, ref nAlgoOutLen);

            bool bSucceed = false;
            m_logger.info(Convert.ToString(nAlgoOutLen));
            m_logger.info(Convert.ToString(nSize));
            int index = 0;
            // When the returned length is not 64 bytes the matrix keeps its previous values, the
            // conversions below still run, and the method returns false.
            if (nAlgoOutLen == nSize)
            {
                m_logger.info("GetOutput started nLen == nSize");
                bSucceed = true;
                Marshal.Copy(ptrAlgoBuf, algoBuf, 0, nAlgoLen);

                m_fusionRegResult.fusionRegMatrix.fRotated11 = algoBuf[index++];
                m_fusionRegResult.fusionRegMatrix.fRotated12 = algoBuf[index++];
                m_fusionRegResult.fusionRegMatrix.fRotated13 = algoBuf[index++];
                m_fusionRegResult.fusionRegMatrix.fTransform1 = algoBuf[index++];

                m_fusionRegResult.fusionRegMatrix.fRotated21 = algoBuf[index++];
                m_fusionRegResult.fusionRegMatrix.fRotated22 = algoBuf[index++];
                m_fusionRegResult.fusionRegMatrix.fRotated23 = algoBuf[index++];
                m_fusionRegResult.fusionRegMatrix.fTransform2 = algoBuf[index++];

                m_fusionRegResult.fusionRegMatrix.fRotated31 = algoBuf[index++];
                m_fusionRegResult.fusionRegMatrix.fRotated32 = algoBuf[index++];
                m_fusionRegResult.fusionRegMatrix.fRotated33 = algoBuf[index++];
                m_fusionRegResult.fusionRegMatrix.fTransform3 = algoBuf[index++];

                m_fusionRegResult.fusionRegMatrix.fMatrix41 = algoBuf[index++];
                m_fusionRegResult.fusionRegMatrix.fMatrix42 = algoBuf[index++];
                m_fusionRegResult.fusionRegMatrix.fMatrix43 = algoBuf[index++];
                m_fusionRegResult.fusionRegMatrix.fMatrix44 = algoBuf[index++];
            }
            m_logger.info("GetOutput end");

            // 将矩阵变换为XYZ的偏差
            MatrixToAngleShift(ref m_fusionRegResult);
            //计算ct相对于核素的配准结果
            TransResults2CT(ref m_fusionRegResult2CT, m_fusionRegResult);

            m_logger.info("Calculate fusion is finished");
            return bSucceed;
        }
        // 计算变换为单方向XYZ的偏差
        private void MatrixToAngleShift(ref FusionRegistResultsParam param)
        {
            // Extracts Y, Z and X angles in degrees from the rotation block and copies the
            // translation into the shift grid. The π/180 factors scale both atan2 arguments
            // equally, so they do not change the angle.
            if (param == null)
            {
                return;
            }
            // Y = atan2(−r31, √(r11² + r21²)); the second argument is never negative, so Y stays
            // in [−π/2, π/2] radians. For an identity matrix it is atan2(0, 1) = 0.
            float corrValueY = Convert.ToSingle((Math.Atan2(-param.fusionRegMatrix.fRotated31 * Math.PI / 180.0, Math.Sqrt(Math.Pow(param.fusionRegMatrix.fRotated11, 2) + Math.Pow(param.fusionRegMatrix.fRotated21, 2)) * Math.PI / 180.0)));
            param.rotatedSuggestedGrid.fYCorr = Convert.ToSingle(corrValueY * 180.0 / Math.PI);

            // Within 0.01 rad of ±π/2 the cos(Y) divisions below would blow up, so X is fixed at 0
            // and Z is built from r12 and r22 instead.
            if (Math.Abs(Convert.ToSingle(corrValueY - Math.PI / 2.0)) < 0.01  ||
                Math.Abs(Convert.ToSingle(corrValueY + Math.PI / 2.0)) < 0.01)
            {
                param.rotatedSuggestedGrid.fXCorr = 0;
                float pitch2 = Convert.ToSingle(Math.Atan2(param.fusionRegMatrix.fRotated12 * Math.PI / 180.0, param.fusionRegMatrix.fRotated22 * Math.PI / 180.0)*180.0 / Math.PI);
                // corrValueY is already in radians, so it goes to Sin as it is.
                param.rotatedSuggestedGrid.fZCorr = Convert.ToSingle(Math.Sin(corrValueY)) * pitch2;
            }
            else
            {
                // cos(Y) is positive here, so dividing by it keeps the signs and gives Z =
                // atan2(r21, r11) and X = atan2(r32, r33); an identity matrix gives 0 for both.
                param.rotatedSuggestedGrid.fZCorr = Convert.ToSingle(Math.Atan2(param.fusionRegMatrix.fRotated21 / Math.Cos(corrValueY) * Math.PI / 180.0, param.fusionRegMatrix.fRotated11 / Math.Cos(corrValueY) * Math.PI / 180.0) * 180.0 / Math.PI);
                param.rotatedSuggestedGrid.fXCorr = Convert.ToSingle(Math.Atan2(param.fusionRegMatrix.fRotated32 / Math.Cos(corrValueY) * Math.PI / 180.0, param.fusionRegMatrix.fRotated33 / Math.Cos(corrValueY) * Math.PI / 180.0) * 180.0 / Math.PI);
            }
            param.shiftSuggestedGrid.fXCorr = param.fusionRegMatrix.fTransform1;
            param.shiftSuggestedGrid.fYCorr = param.fusionRegMatrix.fTransform2;
            param.shiftSuggestedGrid.fZCorr = param.fusionRegMatrix.fTransform3;
        }

        // 计算ct相对于核素的配准结果(算法返回的结果都是针对核素进行的配准)
        private void TransResults2CT(ref FusionRegistResultsParam CT2NMparam, FusionRegistResultsParam NM2CTparam)
        {
             //首先求NM2CTparam的矩阵的逆矩阵作为CT2NMparam的旋转矩阵
            Mat rotateMat = new Mat(3, 3, MatType.CV_32FC1);
            // Inverts the rigid transform: the new rotation is R⁻¹ and the new translation −R⁻¹·t.
            // Example: with R the identity and t = (5, 0, 0) the result is (−5, 0, 0).
            float[] rotateMatdata = new float[9]
            { 
                NM2CTparam.fusionRegMatrix.fRotated11, NM2CTparam.fusionRegMatrix.fRotated12, NM2CTparam.fusionRegMatrix.fRotated13,
                NM2CTparam.fusionRegMatrix.fRotated21 , NM2CTparam.fusionRegMatrix.fRotated22 , NM2CTparam.fusionRegMatrix.fRotated23,
                NM2CTparam.fusionRegMatrix.fRotated31 , NM2CTparam.fusionRegMatrix.fRotated32 , NM2CTparam.fusionRegMatrix.fRotated33
            };
            // SetArray fills the matrix in row order, matching the r11…r33 order above.
            rotateMat.SetArray(rotateMatdata);

            Mat matInv = new Mat(3, 3, MatType.CV_32FC1);
            Cv2.Invert(rotateMat, matInv);
            matInv.GetArray(out float[] matInvdata);
            //配准矩阵第4列赋值给NM2CTparam的平移矩阵,需要相反
            Mat NM2CTparam_trans = new Mat(3, 1, MatType.CV_32FC1);
            float[] NM2CTparam_transdata = new float[3]{NM2CTparam.fusionRegMatrix.fTransform1, NM2CTparam.fusionRegMatrix.fTransform2, NM2CTparam.fusionRegMatrix.fTransform3};
            CT2NMparam.fusionRegMatrix.fRotated11 = matInvdata[0];
            CT2NMparam.fusionRegMatrix.fRotated12 = matInvdata[1];
            CT2NMparam.fusionRegMatrix.fRotated13 = matInvdata[2];
            CT2NMparam.fusionRegMatrix.fRotated21 = matInvdata[3];
            CT2NMparam.fusionRegMatrix.fRotated22 = matInvdata[4];
            CT2NMparam.fusionRegMatrix.fRotated23 = matInvdata[5];
            CT2NMparam.fusionRegMatrix.fRotated31 = matInvdata[6];
            CT2NMparam.fusionRegMatrix.fRotated32 = matInvdata[7];
            CT2NMparam.fusionRegMatrix.fRotated33 = matInvdata[8];
            // The bottom row is reset to 0, 0, 0, 1 rather than copied from the algorithm output.
            CT2NMparam.fusionRegMatrix.fMatrix41 = 0;
            CT2NMparam.fusionRegMatrix.fMatrix42 = 0;
            CT2NMparam.fusionRegMatrix.fMatrix43 = 0;
            CT2NMparam.fusionRegMatrix.fMatrix44 = 1;


            NM2CTparam_trans.SetArray(NM2CTparam_transdata);  
            // Computes −R⁻¹·t as a 3×1 product, so its three entries become the inverse
            // translation in X, Y, Z order.
            NM2CTparam_trans = (-matInv * NM2CTparam_trans);
            NM2CTparam_trans.GetArray(out NM2CTparam_transdata);
            CT2NMparam.fusionRegMatrix.fTransform1 = NM2CTparam_transdata[0];
            CT2NMparam.fusionRegMatrix.fTransform2 = NM2CTparam_transdata[1];
            CT2NMparam.fusionRegMatrix.fTransform3 = NM2CTparam_transdata[2];

            // Each later step runs only when the one before succeeds; a failure leaves the
            // inverted matrix with whatever grids were set so far.
            if (!CalCorrectedTrans(ref CT2NMparam))
            {
                return;
            }

            // 变换完成后需要根据CT参考图像（SPECT图像）重新计算

            if (CalElectromechanicalResults.CalSuggestedCorrActions(ref CT2NMparam.shiftSuggestedGrid, true) == false)
            {
                return;
            }

            // Called after the shift actions, so it recomputes the angles from the inverted
            // rotation and rewrites the shift grid's X/Y/Z Corr from the corrected translation set
            // by CalCorrectedTrans.
            MatrixToAngleShift(ref CT2NMparam);
           if (  CalElectromechanicalResults.CalSuggestedCorrActions(ref CT2NMparam.rotatedSuggestedGrid, false) == false)
            {
                return;
            }


        }

        /// <summary>
        /// Adjusts the inverted translation with the machine offsets H and L from the INI file,
        /// using 4×4 homogeneous matrices. Single-axis matrices are built from blocks of the
        /// inverted rotation, translation by +H or −H on y and by −L or +L on x, and these are
        /// chained with the translation vector; the result replaces both the matrix translation and
        /// the shift grid.
        /// </summary>
        private bool CalCorrectedTrans(ref FusionRegistResultsParam  CT2NMparam)
        {
            float initialH = 0;
            float initialL = 0;
            // Returns false with the translation untouched when the offsets cannot be read;
            // TransResults2CT then stops before the suggested actions.
            if (!GetOriginalCoor(ref initialH, ref initialL))
            {
                return false;
            }

            Mat CT2NM_Trans = new Mat(4 , 1 , MatType.CV_32FC1);
            Mat ForwardT = new Mat(4, 4, MatType.CV_32FC1);
            Mat ReverseT = new Mat(4, 4, MatType.CV_32FC1);

            Mat ForwardT_x = new Mat(4, 4, MatType.CV_32FC1);
            Mat ReverseT_x = new Mat(4, 4, MatType.CV_32FC1);

            Mat rotatedMatrix_X = new Mat(4, 4, MatType.CV_32FC1);
            Mat rotatedMatrix_Y = new Mat(4, 4, MatType.CV_32FC1);
            Mat rotatedMatrix_Z = new Mat(4, 4, MatType.CV_32FC1);


            float[] RotatedMatrix_x = {
                           1 , 0 , 0 , 0 ,
                           0 , CT2NMparam.fusionRegMatrix.fRotated22 , CT2NMparam.fusionRegMatrix.fRotated23 , 0 ,
                           0 , CT2NMparam.fusionRegMatrix.fRotated32 , CT2NMparam.fusionRegMatrix.fRotated33 , 0 ,
                           0 , 0 , 0 , 1};

            float[] RotatedMatrix_y = {
                    CT2NMparam.fusionRegMatrix.fRotated11 , 0 , CT2NMparam.fusionRegMatrix.fRotated13 , 0 ,
                    0 , 1 , 0 , 0 ,
                    CT2NMparam.fusionRegMatrix.fRotated31 , 0 , CT2NMparam.fusionRegMatrix.fRotated33 , 0 ,
                    0 , 0 , 0 , 1
                    };
            float[] RotatedMatrix_z = {
                    CT2NMparam.fusionRegMatrix.fRotated11, CT2NMparam.fusionRegMatrix.fRotated12, 0, 0,
                    CT2NMparam.fusionRegMatrix.fRotated21, CT2NMparam.fusionRegMatrix.fRotated22, 0, 0,
                    0, 0, 1, 0,
                    0, 0, 0, 1
                };

            // ForwardT maps (x, y, z, 1) to (x, y + H, z, 1) and ReverseT undoes it; the x pair
            // below does the same with −L and +L.
            float[] ForwardValue = {
                  1, 0, 0, 0,
                  0, 1, 0, initialH,
                  0, 0, 1, 0,
                  0, 0, 0, 1};

                float[] ReverseValue = {
                  1, 0, 0, 0,
                  0, 1, 0, -initialH,
                  0, 0, 1, 0,
                  0, 0, 0, 1};

            float[] ForwardValue_x = {
                   1, 0, 0, -initialL,
                   0, 1, 0, 0,
                   0, 0, 1, 0,
                   0, 0, 0, 1
                   };
            float[] ReverseValue_x = {
                      1, 0, 0, initialL,
                     0, 1, 0, 0,
                     0, 0, 1, 0,
                     0, 0, 0, 1
                     };
            // The translation carries w = 1 so the translation matrices act on it; every matrix
            // here has 0, 0, 0, 1 as its bottom row, so w stays 1.
            float[] CT2NMparam_transdata = new float[4] { CT2NMparam.fusionRegMatrix.fTransform1,
                                            CT2NMparam.fusionRegMatrix.fTransform2,
                                            CT2NMparam.fusionRegMatrix.fTransform3,
                                            1
                                            };
            CT2NM_Trans.SetArray(CT2NMparam_transdata);
            ForwardT.SetArray(ForwardValue);
            ReverseT.SetArray(ReverseValue);
            ForwardT_x.SetArray(ForwardValue_x);
            ReverseT_x.SetArray(ReverseValue_x);
            rotatedMatrix_X.SetArray(RotatedMatrix_x);
            rotatedMatrix_Y.SetArray(RotatedMatrix_y);
            rotatedMatrix_Z.SetArray(RotatedMatrix_z);

            Mat rotatetemp = new Mat(4, 4, MatType.CV_32FC1);
            Cv2.Invert(rotatedMatrix_X, rotatetemp);
            // Products apply from right to left, so the translation is first moved by −H on y,
            // then by the X block, then back by +H.
            Mat rotatetemp1 = ForwardT * rotatedMatrix_X * ReverseT * CT2NM_Trans;
            rotatetemp1 = ForwardT * ForwardT_x * rotatedMatrix_X * rotatedMatrix_Y * rotatetemp * ReverseT_x * ReverseT * rotatetemp1;

            Mat temp0 = new Mat(4, 4, MatType.CV_32FC1);
            Mat temp1 = new Mat(4, 4, MatType.CV_32FC1);
            rotatetemp1.GetArray(out float[] outTemp);
            // Builds a pure translation to the point reached so far, with w in the corner, and its
            // inverse in temp0.
            float[] out1 = { 1, 0, 0, outTemp[0],
                  0, 1, 0, outTemp[1],
                  0, 0, 1, outTemp[2],
                  0, 0, 0, outTemp[3]
               };

            temp1.SetArray(out1);
            Cv2.Invert(temp1, temp0);
            rotatetemp1 = temp1 * rotatedMatrix_Z * rotatedMatrix_Y * rotatedMatrix_X * temp0 * rotatetemp1;
            rotatetemp1.GetArray(out outTemp);

            // The same three values go to the matrix translation and the shift grid, so both
            // describe the corrected offset.
            CT2NMparam.fusionRegMatrix.fTransform1 = outTemp[0];
            CT2NMparam.fusionRegMatrix.fTransform2 = outTemp[1];
            CT2NMparam.fusionRegMatrix.fTransform3 = outTemp[2];

            CT2NMparam.shiftSuggestedGrid.fXCorr = outTemp[0];
            CT2NMparam.shiftSuggestedGrid.fYCorr = outTemp[1];
            CT2NMparam.shiftSuggestedGrid.fZCorr = outTemp[2];

            return true;
        }

        /// <summary>
        /// Reads H and L from the OriginalCorr section of an INI file at a path relative to the
        /// working directory. Returns false when the file does not load or a lookup returns no
        /// values; Convert.ToSingle uses the current culture.
        /// </summary>
        private bool GetOriginalCoor(ref float fH,ref float fL)
        {
           
            // 读取机电参数
            string strFile = "..\\Config\\QCConfig\\FusionRegist\\ElectromechanicalParam.ini";
            NovelSettings_INI inihelper = new NovelSettings_INI();
            if (!inihelper.Load(strFile, true))
            {
                return false;
            }

            string[] str = inihelper.GetProfileString("OriginalCorr", "H", "988");
            if (str.Length == 0)
            {
                return false;
            }
            fH = Convert.ToSingle(str[0]);

            str = inihelper.GetProfileString("OriginalCorr", "L", "830.5");
            if (str.Length == 0)
            {
                return false;
            }
            fL = Convert.ToSingle(str[0]);

            return true;
        }

        /// <summary>
        /// Copies the current suggested rotations and shifts of the CT-relative result into its
        /// correction grid; call it after Calculate so the values are current. Always returns true.
        /// </summary>
        public bool UpdateRegistCorrGridData()
        {
            m_fusionRegResult2CT.registCorrGrid.fXRotatedCorr =  m_fusionRegResult2CT.rotatedSuggestedGrid.fXCorr ;
            m_fusionRegResult2CT.registCorrGrid.fYRotatedCorr = m_fusionRegResult2CT.rotatedSuggestedGrid.fYCorr;
            m_fusionRegResult2CT.registCorrGrid.fZRotatedCorr = m_fusionRegResult2CT.rotatedSuggestedGrid.fZCorr;
            
            m_fusionRegResult2CT.registCorrGrid.fXShiftCorr = m_fusionRegResult2CT.shiftSuggestedGrid.fXCorr;
            m_fusionRegResult2CT.registCorrGrid.fYShiftCorr = m_fusionRegResult2CT.shiftSuggestedGrid.fYCorr;
            m_fusionRegResult2CT.registCorrGrid.fZShiftCorr = m_fusionRegResult2CT.shiftSuggestedGrid.fZCorr;

            return true;
        }


        // 参数存盘
        public bool SaveREGCalibration()
        {
            // Saves the SPECT-relative result from m_fusionRegResult, not the CT-relative one,
            // into a calibration file chosen by energy type, acquisition mode and collimator.
            int nAcqMode = getAcqMode(m_instSpect);
            List<NMDetectorItem> detectorInfo = ((this.m_instSpect.DcmFileObj) as DicomFileAPI.NM.IDicomFileNMBase).fodicomNMDetectorModule.GetDetectorInfoSQ();
            if (detectorInfo.Count == 0)
            {
                return false;
            }
            NMDetectorItem detectorItem = detectorInfo[0];
            string CollimatorType = detectorItem.CollimatorGridName;
            // Any collimator name other than the four listed, empty or differently cased included,
            // is stored as LEHR.
            if ((String.Compare(CollimatorType, "LEHR") != 0) 
               && (String.Compare(CollimatorType, "LEGP") != 0)
               &&(String.Compare(CollimatorType, "HEGP") != 0)
               && (String.Compare(CollimatorType, "MPH") != 0))
            {
                CollimatorType = "LEHR";
            }

            int nCollEnergyType = 0;  //0低能、1中能、2高能、3超高能
            // Only a name starting with H, HEGP among the kept names, gives energy type 2; all
            // others give 0.
            if (CollimatorType.StartsWith("H"))
            {
                nCollEnergyType = 2;
            }

            string strCurrTime = DateTime.Now.ToString("yyyyMMdd.HHmmss");
            Novel_REG_CalibrationHelper helper = new Novel_REG_CalibrationHelper();
            string strFilePath = helper.GetREG_CaliFilePath(nCollEnergyType);
            string strCaliFileName = helper.GetREG_FileName(nAcqMode, CollimatorType, strCurrTime);

            // The file name is registered as current before the matrix is written, so a failed
            // Set_REGMatrixParam leaves it registered without its data.
            if (!helper.SetCurREG_CaliFileName(nCollEnergyType, nAcqMode, strCaliFileName))
            {
                return false;
            }

            //保存Reg矩阵参数
            strFilePath = Path.Combine(strFilePath, strCaliFileName);
            Novel_REG_CalibrationHelper.REGMatrixParam regMat = new Novel_REG_CalibrationHelper.REGMatrixParam();
            regMat.X_Offset = m_fusionRegResult.shiftSuggestedGrid.fXCorr;
            regMat.Y_Offset = m_fusionRegResult.shiftSuggestedGrid.fYCorr;
            regMat.Z_Offset = m_fusionRegResult.shiftSuggestedGrid.fZCorr;
            // The cosine fields receive the rotation grid's angle values as they are.
            regMat.X_Cosine = m_fusionRegResult.rotatedSuggestedGrid.fXCorr;
            regMat.Y_Cosine = m_fusionRegResult.rotatedSuggestedGrid.fYCorr;
            regMat.Z_Cosine = m_fusionRegResult.rotatedSuggestedGrid.fZCorr;
            regMat.X1 = m_fusionRegResult.fusionRegMatrix.fRotated11;
            regMat.Y1 = m_fusionRegResult.fusionRegMatrix.fRotated12;
            regMat.Z1 = m_fusionRegResult.fusionRegMatrix.fRotated13;
            regMat.TX = m_fusionRegResult.fusionRegMatrix.fTransform1;
            regMat.X2 = m_fusionRegResult.fusionRegMatrix.fRotated21;
            regMat.Y2 = m_fusionRegResult.fusionRegMatrix.fRotated22;
            regMat.Z2 = m_fusionRegResult.fusionRegMatrix.fRotated23;
            regMat.TY = m_fusionRegResult.fusionRegMatrix.fTransform2;
            regMat.X3 = m_fusionRegResult.fusionRegMatrix.fRotated31;
            regMat.Y3 = m_fusionRegResult.fusionRegMatrix.fRotated32;
            regMat.Z3 = m_fusionRegResult.fusionRegMatrix.fRotated33;
            regMat.TZ = m_fusionRegResult.fusionRegMatrix.fTransform3;
            regMat.Default1 = m_fusionRegResult.fusionRegMatrix.fMatrix41;
            regMat.Default2 = m_fusionRegResult.fusionRegMatrix.fMatrix42;
            regMat.Default3 = m_fusionRegResult.fusionRegMatrix.fMatrix43;
            regMat.Default4 = m_fusionRegResult.fusionRegMatrix.fMatrix44;
             
            if (!helper.Set_REGMatrixParam(strFilePath, regMat))
            {
                return false;
            }
            return true;
        }

        // 接收重建结果
        // 回调中传入的是重建结果简略信息，重建数据文件在共享盘上
        // 具体重建结果详见ReconResult_Proto
        public void ReconComplete(ReconResult_Proto proto)
        {
            // Callback for the reconstruction server's reply; a null proto is only logged to the
            // debug output.
            if (proto == null)
            {
                System.Diagnostics.Debug.WriteLine("TomoReconcore.onReconComplete(ReconResult_Proto resultProto) was called, but resultProto is null");
                return;
            }

            if ("Succeeded" == proto.Outcome)
            {
                // Path of the reconstructed volume on the shared drive, later read by
                // SaveReconData; on any other outcome it stays empty, as DoRecon left it.
                m_strReconedFilePath = m_strSharedServerPath  + "\\" + m_strPartialReconPath + "\\" + proto.ReconedDataPath;
                // For acquisition mode V the server's geometry replaces the SPECT fields;
                // PrepareParam skips those fields when IsMPHIn is true, so these values reach the
                // .par file.
                if (String.Compare(ImageCenerPos.getAcqMode(m_instSpect), "V") == 0)
                {
                    // Dimensions, spacings and centre offset must each hold at least three
                    // entries, in x, y, z order.
                    int[] Dimensions = proto.Dimensions?.ToArray();
                    double[] PixelSpacings = proto.PixelSpacings.ToArray();
                    int NumOfTimeSlots = proto.NumOfTimeSlots;
                    double[] CenterOffset = proto.CenterOffset.ToArray();

                    if (m_fusionRegistParam != null)
                    {
                         m_fusionRegistParam.nSPECTXDimSize = Dimensions[0];
                         m_fusionRegistParam.nSPECTYDimSize = Dimensions[1];
                         m_fusionRegistParam.nSPECTFrames = Dimensions[2];

                         m_fusionRegistParam.fSPECTPixelSizex = Convert.ToSingle(PixelSpacings[0]);
                         m_fusionRegistParam.fSPECTPixelSizey = Convert.ToSingle( PixelSpacings[1]);
                         m_fusionRegistParam.fSPECTPixelSizez = Convert.ToSingle(PixelSpacings[2]);

                         m_fusionRegistParam.fSPECTPositionx = Convert.ToSingle(CenterOffset[0]);
                         m_fusionRegistParam.fSPECTPositiony =  Convert.ToSingle(CenterOffset[1]);
                         m_fusionRegistParam.fSPECTPositionz = Convert.ToSingle(CenterOffset[2]);
                    }
                }
            }
            else
            {
                // 重建失败
                MessageBox.Show("重建结束: " + proto.ReconID + " Status: " + proto.Outcome);
            }
        }

        // 重建
        public bool DoRecon()
        {
            // A new recon drops the previous result, so a failed or pending one leaves none.
            m_strReconedFilePath = "";
            // The shared-folder name arrives asynchronously, so without it the request is refused
            // and a new query is sent after the box closes.
            if (m_strPartialReconPath == null)
            {
                System.Windows.MessageBox.Show("尚未得到重建服务器配置信息，新的查询消息在关闭此对话框后发出，本次重建任务不会提交， 请稍后重试");
                //发起请求
                (this.Activity as NovelQAFusionRegistActivity)?.GetReconDir();
                return false;
            }

            bool isDone = false;

            // Mode V goes to the MPH server, every other mode to tomographic reconstruction. A
            // true result only means the request was sent; the volume arrives later through
            // ReconComplete.
            if (String.Compare(ImageCenerPos.getAcqMode(m_instSpect), "V") == 0)
            {
                isDone = DoMPHRecon();
            }else
            {
                isDone = DoTomoRecon();
            }
            return isDone;
        }

        private bool DoTomoRecon()
        {
            TomoReconParam_Proto_Ex reconParam = new TomoReconParam_Proto_Ex();
            // ClientID is null when Activity is not a NovelQAFusionRegistActivity.
            reconParam.ClientID = (this.Activity as NovelQAFusionRegistActivity)?.ClientID;

            // Starts as the shared folder; PrepareReconParam updates it by reference, together
            // with bOneDet and reconParam, and the result is the file the projections are written
            // to.
            string inputParamFilePath = m_strSharedServerPath + "\\" + m_strPartialReconPath + "\\";

            bool bOneDet = false;
            TomoRecon.NMTomoReconType reconType = FusionRegistParam_InputFile.GetReconType();
            // 准备重建参数（核素采集数据）

            if (!TomoReconUnit.PrepareReconParam(ref reconParam, ref bOneDet , ref inputParamFilePath , m_instSpect , reconType))
            {
                return false;
            }

            // The projections must be on the shared drive before the command is sent, since the
            // server reads them from there.
            if (!SaveInputSpectFile(inputParamFilePath, m_instSpect, bOneDet))
            {
                return false;
            }

            BusMessage busMessage = new BusMessage();

            busMessage.sMessageID = "ReconServer_PH_StartRecon_Command";
            busMessage.sSourceNodeName = "NovleQARegistrationActivity";
            busMessage.sFromNodeName = "PHReconServer";
            // The message carries the serialized protobuf parameters, with the data length set to
            // match.
            busMessage.pData = reconParam.ToByteArray();
            busMessage.nDataLen = busMessage.pData.Length;
            this.Activity.ActivityNotify.OnSendBusMessage(busMessage.sMessageID, busMessage, Activity);

            return true;
        }

        // 本方法内部必须生成文件
        private bool DoMPHRecon()
        {
            MPHReconParam_Proto_Ex reconParam = new MPHReconParam_Proto_Ex();
            reconParam.ClientID = (this.Activity as NovelQAFusionRegistActivity)?.ClientID;

            // Same flow as DoTomoRecon, except that all detectors are always written and the
            // command goes to the MPH reconstruction server.
            string inputParamFilePath = m_strSharedServerPath + "\\" + m_strPartialReconPath + "\\";
            // 准备重建参数（核素采集数据）

            if (!MPHReconUnit.PrepareMPHReconParam(ref reconParam, ref inputParamFilePath, m_instSpect))
            {
                return false;
            }

            if (!SaveInputSpectFile(inputParamFilePath, m_instSpect, false))
            {
                return false;
            }

            BusMessage busMessage = new BusMessage();

            busMessage.sMessageID = "ReconServer_MPH_StartRecon_Command";
            busMessage.sSourceNodeName = "NovleQARegistrationActivity";
            busMessage.sFromNodeName = "MPHReconServer";
            busMessage.pData = reconParam.ToByteArray();
            busMessage.nDataLen = busMessage.pData.Length;
            this.Activity.ActivityNotify.OnSendBusMessage(busMessage.sMessageID, busMessage, Activity);

            return true;
        }

        /// <summary>
        /// False when there is no SPECT instance; otherwise MPHDicomDefine decides.
        /// </summary>
        public bool IsMPHIn()
        {
            if (m_instSpect == null)
            {
                return false;
            }
            return MPHDicomDefine.IsMPH(m_instSpect);
        }
        /// <summary>
        /// MPH is checked first; otherwise a total scan arc of 180 within 1e-6 gives Step mode, and
        /// 360 or any other arc gives Continuous mode.
        /// </summary>
        private int getAcqMode(NovelInstance inst)
        {
            // 注意MPH优先
            if (MPHDicomDefine.IsMPH(inst))
                return (int)SPECTAcqMode.MPH_Mode;

            DetectorInfo detInfo = utils.getDetectorInfo(inst);
            if (Math.Abs(detInfo.TotalScanArc - 180) < 0.000001)
                return (int)SPECTAcqMode.Step_Mode;
            else if (Math.Abs(detInfo.TotalScanArc - 360) < 0.000001)
                return (int)SPECTAcqMode.Continuous_Mode;
            else
                return (int)SPECTAcqMode.Continuous_Mode;//兼容MPH投影角只有60度的数据
        }
    }
}
