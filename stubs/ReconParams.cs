// Stand-in for the platform's reconstruction library parameter types (TomoRecon, MPHRecon): the values read
// from the recon templates, and the template keys, each at the index of its enum value.
using System.Collections.Generic;
using NovelImageObjectNS;

namespace TomoRecon
{
    public enum NMTomoReconType
    {
        FBP_RECON_METHOD = 0,
        OSEM_RECON_METHOD = 1,
        NMTR_FBP = FBP_RECON_METHOD
    }

    public class FilterParam
    {
        public string strOrigFileName = "";
        public string strOutputFileName = "";
        public string strOutputKernelName = "";
        public int nOrigDataType;
        public int nOrigDataOffSet;
        public int nFilteredDataOffSet;
        public int nKernelDataOffSet;
        public int nXDimSize;
        public int nYDimSize;
        public int nZDimSize;
        public float fPixelSize_x;
        public float fPixelSize_Y;
        public float fSliceThickness;
        public int nType;
        public int nFilterTypeF;
        public int nFilterTypeS;
        public float fCutOff;
        public int nOrder;
        public int nFWHM;
        public int nXSize;
        public int nYSize;
        public int nZSize;
    }

    public class FBPReconParam
    {
        public string strProjectionFileName = "";
        public string strOutputImageFileName = "";
        public int nPrjXDimSize;
        public int nPrjZDimSize;
        public int nNumOfPrjViews;
        public int nNumOfGates;
        public int nPrjDataType;
        public ulong nPrjDataOffSet;
        public ulong nOutputDataOffSet;
        public float fPrjBinSize;
        public float fPrjSliceThickness;
        public int nAngleRangeOfSimpleOrbit;
        public int nStartAngleOfSimpleOrbit;
        public int nUseComplexOrbit;
        public string strCpOrbitFileName = "";
    }

    public class OSEMReconParam
    {
        public string strProjectionFileName = "";
        public string strScatter_Prj_Est_File = "";
        public int nPrjXDimSize;
        public int nPrjZDimSize;
        public int nNumOfPrjViews;
        public int nNumofGates;
        public int nPrjDataType;
        public int nPrjDataOffSet;
        public float fPrjBinSize;
        public float fPrjSliceThickness;
        public float fAngleRangeOfSimpleOrbit;
        public float fStartAngleOfSimpleOrbit;
        public double dColFaceToCenterOfFOV;
        public int nUseComplexOrbit;
        public string strCpOrbitFileName = "";
        public string strOutputImageFileName = "";
        public int nOutput_Image_Header_OffSet;
        public float fImage_Pixel_Width;
        public float fImage_Pixel_Height;
        public int nIterations;
        public int nNumber_of_Views_Per_Subset;
        public int nSystem_Model;
        public string strAtnMap_File_Name = "";
        public int nOAtnMap_Data_Header_OffSet;
        public float fGap;
        public float fCollimator_Hole_Length;
        public float fCollimator_Hole_Diameter;
        public float fIntrinsic_FWHM;
    }

    public class FilterParam_InputFile
    {
        public enum Filter_SETTING
        {
            ORIGNIAL_FILE, OUTPUT_FILE, OUTPUT_KERNEL_FILE, ORIGINAL_DATATYPE, ORIGINAL_DATAOFFSET, FILTERED_DATAOFFSET,
            KERNEL_DATAOFFSET, X_DIMEMSION_SIZE, Y_DIMEMSION_SIZE, Z_DIMEMSION_SIZE, PIXEL_SIZE_IN_X, PIXEL_SIZE_IN_Y,
            SLICE_THICKNESS, TYPE, FILTER_TYPE_F, FILTER_TYPE_S, CUTOFF, ORDER, FWHM, XSIZE, YSIZE, ZSIZE
        }

        public static readonly string[] FILTER_SETTING_STRING =
        {
            "OriginalFileName", "OutputFileName", "OutputKernelFileName", "OriginalDataType", "OriginalDataOffset", "FilteredDataOffset",
            "KernelDataOffset", "XDimensionSize", "YDimensionSize", "ZDimensionSize", "PixelSizeInX", "PixelSizeInY",
            "SliceThickness", "TransformType", "FilterTypeF", "FilterTypeS", "Cutoff", "Order", "FWHM", "XSize", "YSize", "ZSize"
        };
    }

    public class FBPReconParam_InputFile
    {
        public enum FBP_RECON_SETTING
        {
            SINOGRAM_FILENAME, IMAGE_FILENAME, X_DIMENSION, Z_DIMENSION, NUMBER_OF_VIEWS, NUM_OF_GATES, PRJ_DATATYPE,
            PRJ_DATAOFFSET, IMG_DATAOFFSET, PRJ_BIN_SIZE, PRJ_SLICE_THICKNESS, SIMPLE_ORBIT_ANGLE_RANGE,
            SIMPLE_ORBIT_START_ANGLE, USE_COMPLEX_ORBIT, COMPLEX_ORBIT_FILENAME
        }

        public static readonly string[] FBP_RECON_SETTING_STRING =
        {
            "SinogramFileName", "ImageFileName", "XDimension", "ZDimension", "NumberOfViews", "NumberOfGates", "PrjDataType",
            "PrjDataOffset", "ImageDataOffset", "PrjBinSize", "PrjSliceThickness", "SimpleOrbitAngleRange",
            "SimpleOrbitStartAngle", "UseComplexOrbit", "ComplexOrbitFileName"
        };
    }

    public class OSEMReconParam_InputFile
    {
        public enum SPECT_OSEM_RECON_SETTING
        {
            FILE_NAME_OF_PROJECTION_ESTIMATE_FILE, SCATTER_PRJ_ESTIMATE_FILE_NAME, X_DIMENSION, Z_DIMENSION, NUMBER_OF_VIEWS,
            NUM_OF_GATES, PRJ_DATATYPE, PRJ_DATAOFFSET, PRJ_BIN_SIZE, PRJ_SLICE_THICKNESS, SIMPLE_ORBIT_ANGLE_RANGE,
            SIMPLE_ORBIT_START_ANGLE, DISTANCE_FROM_COLL_TO_FOV_CENTER, USE_COMPLEX_ORBIT, COMPLEX_ORBIT_FILENAME,
            IMAGE_FILENAME, IMAGE_DATAOFFSET, IMAGE_PIXEL_WIDTH, IMAGE_PIXEL_HEIGHT, ITERATIONS, VIEWS_PER_SUBSET,
            SYSTEM_MODEL, ATTENUATION_MAP_FIELNAME, ATTENUATION_MAP_DATAOFFSET, GAP, COLLIMATOR_HOLE_LENGTH,
            COLLIMATOR_HOLE_DIAMETER
        }

        public static readonly string[] SPECT_OSEM_RECON_SETTING_STRING =
        {
            "ProjectionFileName", "ScatterPrjEstimateFileName", "XDimension", "ZDimension", "NumberOfViews",
            "NumberOfGates", "PrjDataType", "PrjDataOffset", "PrjBinSize", "PrjSliceThickness", "SimpleOrbitAngleRange",
            "SimpleOrbitStartAngle", "DistanceFromCollToFOVCenter", "UseComplexOrbit", "ComplexOrbitFileName",
            "ImageFileName", "ImageDataOffset", "ImagePixelWidth", "ImagePixelHeight", "Iterations", "ViewsPerSubset",
            "SystemModel", "AttenuationMapFileName", "AttenuationMapDataOffset", "Gap", "CollimatorHoleLength",
            "CollimatorHoleDiameter"
        };
    }
}

namespace MPHRecon
{
    public enum MPHDataSrcType
    {
        eNMMultiFrameStatic,
        eNMImageMultiFrameWithTSlices,
        eNMMultiFrameWithTimeSlots,
        eNMMultiFrameWithTimeSlotsHeartBeats
    }

    public class MPHReconParam
    {
        public string ReconType = "";
        public int NumberOfIteration;
        public int NumberOfSubset;
        public double[] QuantCalibrationFactor = new double[0];
        public int nView;
        public List<double[]> MotorValue = new List<double[]>();
        public int AcqTime_MS;
        public int nTimeSlice;
        public List<int> TimeSlices = new List<int>();
        public int ImageSizeX;
        public int ImageSizeZ;
        public double PixelSizeX;
        public double PixelSizeZ;
        public int InputPrjOffset;
        public string ProjectionFileName = "";
        public string Scatter = "";
        public int ScatterFileOffset;
        public string ScatterFilename = "";
        public string HeartPosition = "";
        public string Posture = "";
        public string Orientation = "";
        public string Gender = "";
        public int Age;
        public double Weight;
        public double Height;
        public string muMapFileName = "";
        public int muMapFileOffset;
        public string outputFolder = "";
        public int outputOffset;
    }

    public class MPHRecon_InputFile
    {
        public enum MPHRECON_SETTING
        {
            RECON_TYPE, NUMBER_OF_ITERATION, NUMBER_OF_SUBSET, QUANT_CALIBRATION_FACTOR, NVIEWS, MOTOR_VALUE, ACQ_TIME,
            NTIMESLICE, TIMESLICES, IMAGE_X_DIMENSION, IMAGE_Z_DIMENSION, PIXEL_WIDTH, PIXEL_HEIGHT, INPUT_PRJ_OFFSET,
            SINO_FILENAME, SCATTER, SCATTER_FILE_OFFSET, SCATTER_FILENAME, HEART_POSITION, POSTURE, ORIENTATION, GENDER,
            AGE, WEIGHT, HEIGHT, MU_MAP_FILE_NAME, MU_MAP_FILE_OFFSET, OUTPUT_FOLDER, OUTPUT_OFFSET
        }

        public static readonly string[] MPHRECON_SETTING_STRING =
        {
            "ReconType", "NumberOfIteration", "NumberOfSubset", "QuantCalibrationFactor", "NView", "MotorValue_", "AcqTimeMS",
            "NTimeSlice", "TimeSlices", "ImageSizeX", "ImageSizeZ", "PixelSizeX", "PixelSizeZ", "InputPrjOffset",
            "ProjectionFileName", "ScatterCorrection", "ScatterFileOffset", "ScatterFileName", "HeartPosition", "Posture",
            "Orientation", "Gender", "Age", "Weight", "Height", "MuMapFileName", "MuMapFileOffset", "OutputFolder", "OutputOffset"
        };
    }

    public class MPHReconDefine
    {
        /// <summary>Phases: dynamic; time slots: gated, with R-R intervals by heart beats; else static.</summary>
        public static MPHDataSrcType getDataSrcType(NovelInstance inst)
        {
            if (inst.nMPhaseModule.listPhaseItemSQ.Count > 0)
            {
                return MPHDataSrcType.eNMImageMultiFrameWithTSlices;
            }
            if (int.TryParse(inst.nmMultiframeModule.NumberOfTimeSlots?.Trim(), out int timeSlots) && timeSlots > 0)
            {
                return int.TryParse(inst.nmMultiframeModule.NumberOfRRIntervals?.Trim(), out int rrIntervals) && rrIntervals > 0
                    ? MPHDataSrcType.eNMMultiFrameWithTimeSlotsHeartBeats
                    : MPHDataSrcType.eNMMultiFrameWithTimeSlots;
            }
            return MPHDataSrcType.eNMMultiFrameStatic;
        }

        /// <summary>The recon type name of the MPH template for that data, marked for attenuation and scatter correction.</summary>
        public static string getMPHReconTypeString(MPHDataSrcType type, bool bAttenCorr, bool bScatterCorr)
        {
            string[] names = { "Static", "Dynamic", "Gated", "GatedHeartBeats" };
            return names[(int)type] + (bAttenCorr ? "_AC" : "") + (bScatterCorr ? "_SC" : "");
        }
    }
}
