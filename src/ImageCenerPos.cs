/*
 * Computes centre and corner positions for SPECT and CT volumes, and supplies the 4x4 registration
 * matrix that is applied to the SPECT geometry. The matrix is a 16-element row-major float array
 * whose elements 3, 7 and 11 hold the translation. GetRegistMatrix fills it from a calibration
 * lookup keyed by acquisition mode and collimator, and GetSpectImageCenterPos applies it about the
 * SPECT volume centre. The CT side reads DICOM image position, orientation and spacing.
 * IsInvertZCT decides whether slices run against the plane normal, which both shifts the CT centre
 * and sets the slice order in GetCTDataLPH. All methods are static and keep no state.
 */
using NovelImageObjectNS;
using NovelMedicalPlatformConfigNS;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DicomFileAPI.NM;
using System.IO;
using System.Windows;
using Utils2020;

namespace NovelQAFusionRegistActivityNS
{
    public class ImageCenerPos
    {
        /// <summary>
        /// Patient-space position in the units of the voxel size; the centre routines overwrite it
        /// with the corner position they compute.
        /// </summary>
        public class ImagePosition
        {
            public float x = 0;
            public float y = 0;
            public float z = 0;
        }

        /// <summary>
        /// Voxel counts per axis; a count of 1 gives a zero centre offset on that axis.
        /// </summary>
        public class ImageDim
        {
            public int x = 0;
            public int y = 0;
            public int z = 0;
        }

        /// <summary>
        /// Spacing between voxel centres per axis, multiplied by (count - 1) to get the extent.
        /// </summary>
        public class ImageVoxelSize
        {
            public float x = 0.0f;
            public float y = 0.0f;
            public float z = 0.0f;
        }

        public class ImageCenter
        {
            public float x = 0.0f;
            public float y = 0.0f;
            public float z = 0.0f;
        }

        /// <summary>
        /// Rotates the corner pos about the volume centre with the upper-left 3x3 of fRegistMatrix
        /// and then adds the translation. The centre is moved by the translation only, since a
        /// rotation about a point leaves that point fixed. A null matrix is replaced by a new
        /// 16-element array and a null center by a new object. A matrix of another length, or a
        /// null pos, dim or voxelSize, returns false.
        /// </summary>
        public static bool GetSpectImageCenterPos(ref ImagePosition pos, ref ImageCenter center, ImageDim dim, ImageVoxelSize voxelSize, float[] fRegistMatrix)
        {
            if (fRegistMatrix == null)
            {
                fRegistMatrix = new float[16];
            }
            else if (16 != fRegistMatrix.Length)
                return false;

            if (center == null)
                center = new ImageCenter();

            if (ReferenceEquals(null, pos) || ReferenceEquals(null, dim) || ReferenceEquals(null, voxelSize))
                return false;

            float originX = pos.x;
            float originY = pos.y;
            float originZ = pos.z;

            // Half the span from first to last voxel centre: with dim.x = 128 and voxelSize.x = 4
            // the offset is 127 * 4 * 0.5 = 254.
            float centerOffsetX = (dim.x - 1) * voxelSize.x * 0.5f;
            float centerOffsetY = (dim.y - 1) * voxelSize.y * 0.5f;
            float centerOffsetZ = (dim.z - 1) * voxelSize.z * 0.5f;

            float spectImageCenterX = originX + centerOffsetX;
            float spectImageCenterY = originY + centerOffsetY;
            float spectImageCenterZ = originZ + centerOffsetZ;

            // Each row computes R(origin - centre) + t + centre, with rows at elements 0-3, 4-7
            // and 8-11, so the fourth element of each row is the translation.
            pos.x = (originX - spectImageCenterX) * fRegistMatrix[0] + (originY - spectImageCenterY) *
                  fRegistMatrix[1] + (originZ - spectImageCenterZ) * fRegistMatrix[2] + fRegistMatrix[3] + spectImageCenterX;
            pos.y = (originX - spectImageCenterX) * fRegistMatrix[4] + (originY - spectImageCenterY) *
                  fRegistMatrix[5] + (originZ - spectImageCenterZ) * fRegistMatrix[6] + fRegistMatrix[7] + spectImageCenterY;
            pos.z = (originX - spectImageCenterX) * fRegistMatrix[8] + (originY - spectImageCenterY) *
                  fRegistMatrix[9] + (originZ - spectImageCenterZ) * fRegistMatrix[10] + fRegistMatrix[11] + spectImageCenterZ;

            // The centre is shifted by the translation alone, which matches what the rows above
            // give for a point lying at the centre.
            spectImageCenterX += fRegistMatrix[3];
            spectImageCenterY += fRegistMatrix[7];
            spectImageCenterZ += fRegistMatrix[11];

            center.x = spectImageCenterX;
            center.y = spectImageCenterY;
            center.z = spectImageCenterZ;

            return true;
        }

        /// <summary>
        /// Builds the CT centre from several sources: the x and y of this instance's image
        /// position, the z of the lowest-numbered instance in the same container, the pixel spacing
        /// and the slice thickness. pos and center are created when null, and a null dim or
        /// voxelSize returns false; neither is read beyond that check. When the position tag has
        /// fewer than three values, pos and center are left unchanged and true is still returned.
        /// </summary>
        public static bool GetCTImageCenterPos(ref ImagePosition pos, ref ImageCenter center, ImageDim dim, ImageVoxelSize voxelSize, NovelInstance inst)
        {
            if (ReferenceEquals(null, pos))
                pos = new ImagePosition();

            if (ReferenceEquals(null, center))
                center = new ImageCenter();


            if (ReferenceEquals(null, dim) || ReferenceEquals(null, voxelSize))
                return false;

            // Identity matrix, so each offset below is added to its own axis unchanged.
            float[] ctTransPlaneToPatientMatrix = { 1, 0, 0, 0,
                                            0, 1, 0, 0,
                                            0, 0, 1, 0,
                                            0, 0, 0, 1 };

            // Start values above any expected instance number, so a NovelInstance with a smaller
            // number replaces them; if the container holds no NovelInstance, templateZPos keeps
            // this value.
            float templateZPos = 1000000.0f;

            int minInstance = 1000000;

            // Scans sibling instances for the smallest InstanceNumber and keeps its z position as
            // the volume's z origin; children that are not NovelInstance are skipped.
            foreach (NovelImageContainer subContainer in inst.ParentImageContainer._SubImageContainers)
            {
                NovelInstance inner = subContainer as NovelInstance;
                if (ReferenceEquals(null, inner))
                    continue;

                if (minInstance > inner.InstanceNumber)
                {
                    minInstance = inner.InstanceNumber;
                    string[] ImagePosition = inner.DcmFileObj.fodicomImagePlaneModule.GetImagePositionPatient();
                    templateZPos = Convert.ToSingle(ImagePosition[2]);
                }
            }

            string[] strImagePosition = inst.DcmFileObj.fodicomImagePlaneModule.GetImagePositionPatient();

            //获取CT几何中心
            int columnCount = inst.Width;
            int rowCount = inst.Height;
            int sliceCount = Convert.ToInt32(inst.ParentImageContainer.GetImageCount());

            // DICOM PixelSpacing holds row spacing, then column spacing, so index 1 is the x
            // (column) step and index 0 the y step.
            float xPixelSize = Convert.ToSingle(inst.PixelSpacing[1]);
            float yPixelSize = Convert.ToSingle(inst.PixelSpacing[0]);
            float zPixelSize = 1.0f;
            // Sets the series slice thickness when the parent is a NovelSeries, and 1.0 otherwise.
            GetCTThickness(ref zPixelSize, inst);

            if (!ReferenceEquals(null, strImagePosition) && strImagePosition.Length >= 3)
            {
                float originX = Convert.ToSingle(strImagePosition[0]);
                float originY = Convert.ToSingle(strImagePosition[1]);
                float originZ = templateZPos;

                float centerOffsetX = (columnCount - 1) * xPixelSize * 0.5f;
                float centerOffsetY = (rowCount - 1) * yPixelSize * 0.5f;
                // Example: 101 slices at 2 mm give an offset of 100 * 2 * 0.5 = 100.
                float centerOffsetZ = (sliceCount - 1) * zPixelSize * 0.5f;

                // When slices run against the plane normal, the centre lies below the
                // lowest-numbered slice's z, so the z offset is negated.
                centerOffsetZ = IsInvertZCT(inst) ? -centerOffsetZ : centerOffsetZ;

                float CTImageCenterX = originX + centerOffsetX * ctTransPlaneToPatientMatrix[0] + centerOffsetY * ctTransPlaneToPatientMatrix[1] + centerOffsetZ * ctTransPlaneToPatientMatrix[2];
                float CTImageCenterY = originY + centerOffsetX * ctTransPlaneToPatientMatrix[4] + centerOffsetY * ctTransPlaneToPatientMatrix[5] + centerOffsetZ * ctTransPlaneToPatientMatrix[6];
                float CTImageCenterZ = originZ + centerOffsetX * ctTransPlaneToPatientMatrix[8] + centerOffsetY * ctTransPlaneToPatientMatrix[9] + centerOffsetZ * ctTransPlaneToPatientMatrix[10];

                pos.x = CTImageCenterX - centerOffsetX;
                pos.y = CTImageCenterY - centerOffsetY;
                // Subtracting the absolute offset keeps pos.z at the lower z end in both cases.
                // With originZ = -100 and offset 100, the normal case gives centre 0 and pos.z
                // -100, and the inverted case gives centre -200 and pos.z -300. pos.x and pos.y
                // come back equal to the origin.
                pos.z = CTImageCenterZ - Math.Abs(centerOffsetZ);

                center.x = CTImageCenterX;
                center.y = CTImageCenterY;
                center.z = CTImageCenterZ;
            }

            return true;
        }

        /// <summary>
        /// Leaves fThickness untouched for a null instance, sets 1.0 when the parent container is
        /// not a NovelSeries, and otherwise takes the series slice thickness from the utility
        /// helper.
        /// </summary>
        public static void GetCTThickness(ref float fThickness, NovelInstance inst)
        {
            if (null == inst)
                return;
            fThickness = 1.0f;
            NovelSeries nSeries = inst.ParentImageContainer as NovelSeries;
            if (null == nSeries)
                return;

            fThickness = Convert.ToSingle(Utils2020.utils.getSliceThickness(nSeries));
        }

        /// <summary>
        /// Reports whether the slice order in the container runs opposite to the image plane
        /// normal. It returns false when the orientation tag lacks exactly six values or the
        /// modality is not CT.
        /// </summary>
        public static bool IsInvertZCT(NovelInstance inst)
        {
            bool bFlag = false;

            if (null == inst)
                return bFlag;

            float[] fVecZ = null;
            string[] strImageOrientationPatient = inst.DcmFileObj.fodicomImagePlaneModule.GetImageOrientationPatient();

            if (strImageOrientationPatient != null && strImageOrientationPatient.Length == 6)
            {
                // Row and column direction cosines; their cross product is the slice normal, so
                // 1,0,0,0,1,0 gives (0,0,1).
                float[] fVecX = { Convert.ToSingle(strImageOrientationPatient[0]), Convert.ToSingle(strImageOrientationPatient[1]),
                              Convert.ToSingle(strImageOrientationPatient[2]) };//0020,0037 Image Orientation (Patient)
                float[] fVecY = { Convert.ToSingle(strImageOrientationPatient[3]), Convert.ToSingle(strImageOrientationPatient[4]),
                              Convert.ToSingle(strImageOrientationPatient[5]) };


                //交叉乘积获取正交方向
                fVecZ = new float[] { fVecX[1] * fVecY[2] - fVecX[2] * fVecY[1],
                                  fVecX[2] * fVecY[0] - fVecX[0] * fVecY[2],
                                  fVecX[0] * fVecY[1] - fVecX[1] * fVecY[0] };

            }
            if (ReferenceEquals(null, fVecZ) || fVecZ.Length != 3)
                return false;


            string strModality = inst.DcmFileObj.fodicomGeneralSeriesModule.GetModality();

            if (strModality == "CT")
            {
                //通过两个Instance相减获取向量，然后同后续定义的x,y,z向量求点积获取cos值
                string[] firstSlicePos = (inst.ParentImageContainer._SubImageContainers[0] as NovelInstance).DcmFileObj.fodicomImagePlaneModule.GetImagePositionPatient();

                // The first and last children in container order define the scan direction. If
                // they share a position, the length is zero, the division yields NaN, the
                // comparison below is false and the result is false.
                string[] lastSlicePos = (inst.ParentImageContainer._SubImageContainers.Last() as NovelInstance).DcmFileObj.fodicomImagePlaneModule.GetImagePositionPatient();

                float subVecX = Convert.ToSingle(lastSlicePos[0]) - Convert.ToSingle(firstSlicePos[0]);
                float subVecY = Convert.ToSingle(lastSlicePos[1]) - Convert.ToSingle(firstSlicePos[1]);
                float subVecZ = Convert.ToSingle(lastSlicePos[2]) - Convert.ToSingle(firstSlicePos[2]);

                float stepLength = Convert.ToSingle(Math.Sqrt(Math.Pow(subVecX, 2) + Math.Pow(subVecY, 2) + Math.Pow(subVecZ, 2)));

                // Example: first slice at z 0 and last at z -300 give (0,0,-1). Its dot product
                // with normal (0,0,1) is -1, so the order counts as inverted.
                float[] subVec = { subVecX / stepLength, subVecY / stepLength, subVecZ / stepLength };

                float[] orientationFlagVec = { fVecZ[0], fVecZ[1], fVecZ[2] };

                // The slice step runs against the normal when their dot product is negative.
                if (subVec[0] * orientationFlagVec[0] + subVec[1] * orientationFlagVec[1] + subVec[2] * orientationFlagVec[2] < 0)
                {
                    bFlag = true;
                }
            }
            return bFlag;
        }

        /// <summary>
        /// Orders instances by InstanceNumber: descending when IsInvertZCT is true, ascending
        /// otherwise. listLPHData is set to the very list passed as oriListData, so the bubble sort
        /// reorders the caller's list in place, and equal numbers keep their relative order.
        /// Returns false for a null inst, an empty list or a null listLPHData on entry.
        /// </summary>
        public static bool GetCTDataLPH(NovelInstance inst, List<NovelInstance> oriListData, ref List<NovelInstance> listLPHData)
        {
            if (null == inst || oriListData.Count == 0 || null == listLPHData)
            {
                return false;
            }
            bool ret = IsInvertZCT(inst);
            listLPHData = oriListData;
            if (ret == true)
            {
                //冒泡排序
                for (int j = 0; j < listLPHData.Count - 1; j++)
                {
                    // Swaps when the next number is larger, moving larger numbers to the front.
                    for (int i = 0; i < listLPHData.Count - 1 - j; i++)
                    {
                        if (listLPHData[i].InstanceNumber < listLPHData[i + 1].InstanceNumber)
                        {
                            NovelInstance temp = listLPHData[i];
                            listLPHData[i] = listLPHData[i + 1];
                            listLPHData[i + 1] = temp;
                        }
                    }
                }
            }
            else
            {
                //冒泡排序
                for (int j = 0; j < listLPHData.Count - 1; j++)
                {
                    // Swaps when the next number is smaller, giving ascending order.
                    for (int i = 0; i < listLPHData.Count - 1 - j; i++)
                    {
                        if (listLPHData[i].InstanceNumber > listLPHData[i + 1].InstanceNumber)
                        {
                            NovelInstance temp = listLPHData[i];
                            listLPHData[i] = listLPHData[i + 1];
                            listLPHData[i + 1] = temp;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Ensures a 16-element array, allocating one when null and returning false for any other
        /// length, then fills it from the calibration lookup for this instance.
        /// </summary>
        public static bool GetRegistMatrix(ref float[] fRegistMatrix, NovelInstance inst)
        {
            if (fRegistMatrix == null)
            {
                fRegistMatrix = new float[16];
            }
            else if (16 != fRegistMatrix.Length)
                return false;

            return GetRegistMatrixFromFile(ref fRegistMatrix, inst);
        }

        /// <summary>
        /// Prefers the 16 registration values stored in the DICOM file's NM acquisition model. When
        /// the file is not an NM file, the model is absent or the count is not 16, it falls back to
        /// the calibration lookup. Each value goes through Convert.ToSingle, so a non-numeric entry
        /// throws.
        /// </summary>
        private static bool GetRegistMatrixFromDCM(ref float[] fRegistMatrix, NovelInstance inst)
        {
            bool bFlag = false;
            string[] registrationMatrixValues = (inst.DcmFileObj as IDicomFileNMBase)?.fodicomNMNovelAcqModel?.GetRegistrationMatrix();

            //注意：如果Dicom本身没有配置值，需要用32个为0.000000的数赋值；如果Dicom文件中这个无值为NULL，则不能覆盖默认值和文件中的值（重要重要）
            if (16 == registrationMatrixValues?.Length)
            {
                bFlag = true;
                for (int j = 0; (j < 16); j++)
                {
                    fRegistMatrix[j] = Convert.ToSingle(registrationMatrixValues[j]);
                }
            }
            else
            {
                bFlag = GetRegistMatrixFromFile(ref fRegistMatrix, inst);
            }
            return bFlag;
        }

        /// <summary>
        /// Looks up calibration parameters by data type index, acquisition mode and collimator
        /// name, and writes them into the row-major matrix. Returns false when the instance or its
        /// detector list is missing or empty, when the array length is not 16, or when the lookup
        /// yields null.
        /// </summary>
        private static bool GetRegistMatrixFromFile(ref float[] fRegistMatrix, NovelInstance inst)
        {
            if (ReferenceEquals(null, inst) || ReferenceEquals(null, inst.nMDetectorModule.listDetectorInfoSQ) || inst.nMDetectorModule.listDetectorInfoSQ.Count < 1)
            {
                return false;
            }

            //获取配准矩阵相关设置，从DICOM中获取探头类型等信息
            if (fRegistMatrix == null)
            {
                fRegistMatrix = new float[16];
            }
            else if (16 != fRegistMatrix.Length)
                return false;

            int nDataTypeIndex = 0;
            string acqMode = "H";

            string detectortype = "LEHR";

            acqMode = getAcqMode(inst);
            if (acqMode == string.Empty)
            {
                // 20210115 for Break Data
                acqMode = "H";//默认全视角
            }


            // The collimator name comes from the first detector item of the NM detector module.
            List<DicomFileAPI.NMDetectorItem> detectorInfoSQ = (inst.DcmFileObj as IDicomFileNMBase).fodicomNMDetectorModule.GetDetectorInfoSQ();

            if (detectorInfoSQ.Count == 0)
            {
                return false;
            }
            DicomFileAPI.NMDetectorItem detectorInfo = detectorInfoSQ[0];

            detectortype = detectorInfo.CollimatorGridName;

            // 20200421 PostConvert增加几种探头类型，当切换探头类型为其中一个时，配准参数读取的探头类型为LEHR
            if (string.Compare(detectortype, "LEHR") != 0 && string.Compare(detectortype, "LEGP") != 0 &&
                string.Compare(detectortype, "HEGP") != 0 && string.Compare(detectortype, "MPH") != 0)
            {
                // Any name other than the four listed, null included, is replaced here, so the
                // lookup only sees these four names.
                detectortype = "LEHR";
            }

            // Among the accepted names only HEGP starts with H, so it selects index 2 and the
            // other three use 0.
            if (detectortype.StartsWith("H")) nDataTypeIndex = 2;


            Novel_REG_CalibrationHelper novel_REG_CaliHelper = new Novel_REG_CalibrationHelper();
            Novel_REG_CalibrationHelper.REGMatrixParam pParam = novel_REG_CaliHelper.Get_REGMatrixParam(nDataTypeIndex, acqMode, detectortype);

            if (null == pParam) { return false; }

            // X1 to X3 fill column 0, Y column 1 and Z column 2. TX to TZ fill the fourth element
            // of each row, where GetSpectImageCenterPos reads the translation, and the Default
            // values fill the bottom row.
            fRegistMatrix[0] = pParam.X1;
            fRegistMatrix[4] = pParam.X2;
            fRegistMatrix[8] = pParam.X3;
            fRegistMatrix[1] = pParam.Y1;
            fRegistMatrix[5] = pParam.Y2;
            fRegistMatrix[9] = pParam.Y3;
            fRegistMatrix[2] = pParam.Z1;
            fRegistMatrix[6] = pParam.Z2;
            fRegistMatrix[10] = pParam.Z3;
            fRegistMatrix[3] = pParam.TX;
            fRegistMatrix[7] = pParam.TY;
            fRegistMatrix[11] = pParam.TZ;
            fRegistMatrix[12] = pParam.Default1;
            fRegistMatrix[13] = pParam.Default2;
            fRegistMatrix[14] = pParam.Default3;
            fRegistMatrix[15] = pParam.Default4;

            return true;
        }

        /// <summary>
        /// Returns V for MPH data, and L when TotalScanArc equals 180 within 1e-6. It returns H for
        /// 360 and for any other arc, for example 240.
        /// </summary>
        public static string getAcqMode(NovelInstance inst)
        {
            if (Utils2020.MPHDicomDefine.IsMPH(inst))
            {
                return "V";
            }

            DetectorInfo info = utils.getDetectorInfo(inst);

            if (Math.Abs(info.TotalScanArc - 180) < 0.000001)
            {
                return "L";
            }
            else if (Math.Abs(info.TotalScanArc - 360) < 0.000001)
            {
                return "H";
            }
            else
            {
                return "H";
            }
        }



        /// <summary>
        /// Reads matrix values from a text file. Lines starting with # are skipped, and only lines
        /// with exactly four comma-separated fields are used; their values fill the array in order
        /// until 16 are stored, so four such lines give the rows in turn. Fewer lines leave the
        /// rest of the array as it was and still return true. A missing file, or a parse or read
        /// error, shows a message box and returns false.
        /// </summary>
        private static bool GetRegistMatrixFromFile(ref float[] fRegistMatrix, string strFilePath)
        {
            if (fRegistMatrix == null)
            {
                fRegistMatrix = new float[16];
            }
            else if (16 != fRegistMatrix.Length)
                return false;

            if (File.Exists(strFilePath) == false)
            {
                MessageBox.Show("配准矩阵参数文件不存在");
                return false;
            }

            try
            {
                using (StreamReader sr = new StreamReader(strFilePath, Encoding.GetEncoding("UTF-8")))
                {
                    string line = "";
                    int i = 0;

                    while (sr.EndOfStream == false)
                    {
                        line = sr.ReadLine();
                        string tmpLine = line.Trim(' ');

                        if (tmpLine.Contains("#") && tmpLine.StartsWith("#"))
                        {
                            continue;
                        }

                        string[] tmpAry = tmpLine.Split(',');

                        if (tmpAry.Count() != 4)  //前4个数值为该行总共的有效数值
                        {
                            continue;
                        }

                        for (int j = 0; (j < tmpAry.Count()) && (i < 16); j++)
                        {
                            fRegistMatrix[i++] = Convert.ToSingle(tmpAry[j].Trim(' '));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"配准矩阵参数文件读取异常，{ex.Message:S}");
                return false;
            }

            return true;
        }

    }
}
