// Stand-in for the platform's image library (NovelImageObjectNS, DicomFileAPI, DicomFileAPI.NM): plain data
// holders that the DICOM loader and the tests fill, and the DcmFileObj view that returns the same data.
using System;
using System.Collections.Generic;
using System.Linq;
using Dicom;
using DicomFileAPI;
using DicomFileAPI.NM;
using Utils2020;

namespace NovelImageObjectNS
{
    public class NovelImageContainer
    {
        public NovelImageContainer ParentImageContainer { get; set; }
        public List<NovelImageContainer> _SubImageContainers = new List<NovelImageContainer>();

        public long GetImageCount()
        {
            return _SubImageContainers.Count;
        }

        public void AddSubImageContainer(NovelImageContainer child)
        {
            child.ParentImageContainer = this;
            _SubImageContainers.Add(child);
        }
    }

    /// <summary>A series of instances.</summary>
    public class NovelSeries : NovelImageContainer
    {
        public string SeriesInstanceUID = "";
    }

    public class NovelFrame
    {
        /// <summary>1-based values of the Energy Window, Detector, Phase, Rotation, R-R Interval, Time Slot,
        /// Slice, Angular View and Time Slice vectors, in that order.</summary>
        public int[] FrameVector = new int[9];
        public byte[] PixelBytes = new byte[0];

        public T[] GetPixelData<T>() where T : struct
        {
            return NovelInstance.BytesTo<T>(PixelBytes);
        }
    }

    public class NovelInstance : NovelImageContainer
    {
        public ushort Width;                     // Columns
        public ushort Height;                    // Rows
        public double[] PixelSpacing = { 1.0, 1.0 };  // row, column
        public int InstanceNumber;
        public int NumberOfFrames = 1;
        public double SliceThickness;
        public string Modality;
        public string PatientPosition;
        public string[] ImagePositionPatient;
        public string[] ImageOrientationPatient;
        public int NumberOfEnergyWindows = 1;
        public byte[] PixelBytes = new byte[0];
        public List<NovelFrame> Frames = new List<NovelFrame>();
        public Dictionary<DicomTag, string> TagValues = new Dictionary<DicomTag, string>();

        public NMDetectorModule nMDetectorModule = new NMDetectorModule();
        public NMTomoAcquisitionModule nMTomoAcquisitionModule = new NMTomoAcquisitionModule();
        public NMImageModule nMImageModule = new NMImageModule();
        public NMMultiframeModule nmMultiframeModule = new NMMultiframeModule();
        public NMPhaseModule nMPhaseModule = new NMPhaseModule();
        public CodeItem PatientOrientationModifier = new CodeItem();
        public CodeItem PatientGantryRelationship = new CodeItem();

        // MPH private data: no standard attribute holds them.
        public List<double[]> MotorAcqPos = new List<double[]>();
        public MPHDicomDefine.HeartPositionType HeartPosition = MPHDicomDefine.HeartPositionType.Unknown;
        public string[] RegistrationMatrix;

        public NovelInstance()
        {
            DcmFileObj = new DcmFileObj(this);
        }

        public DcmFileObj DcmFileObj { get; }

        public long GetFrameCount()
        {
            return NumberOfFrames;
        }

        public string GetDICOMTagValue(DicomTag tag, string strDefault)
        {
            return TagValues.TryGetValue(tag, out string value) ? value : strDefault;
        }

        public T[] GetPixelData<T>() where T : struct
        {
            return BytesTo<T>(PixelBytes);
        }

        /// <summary>The instances of this instance's series.</summary>
        public List<NovelInstance> GetFrame_CT()
        {
            return ParentImageContainer?._SubImageContainers.OfType<NovelInstance>().ToList() ?? new List<NovelInstance> { this };
        }

        /// <summary>The frames whose vector values equal the arguments (-1 matches any), in frame order.</summary>
        public List<NovelFrame> GetFrame_NM(int energyWindow, int detector, int phase, int rotation, int rrInterval,
                                            int timeSlot, int slice, int angularView, int timeSlice)
        {
            int[] wanted = { energyWindow, detector, phase, rotation, rrInterval, timeSlot, slice, angularView, timeSlice };
            return Frames.Where(frame => wanted.Select((value, i) => value == -1 || frame.FrameVector[i] == value).All(match => match)).ToList();
        }

        internal static T[] BytesTo<T>(byte[] bytes) where T : struct
        {
            int size = System.Runtime.InteropServices.Marshal.SizeOf(typeof(T));
            T[] values = new T[bytes.Length / size];
            Buffer.BlockCopy(bytes, 0, values, 0, values.Length * size);
            return values;
        }
    }
}

namespace DicomFileAPI
{
    public class NMDetectorItem
    {
        public string[] ImagePositionPatient = new string[0];
        public string CollimatorGridName = "";
    }

    public class NMRotationInfoItem
    {
        public string TableHeight;
        public string RotationDirection;
        public string ActualFrameDuration;
        public string[] RadialPosition = new string[0];
        public string StartAngle;
        public string AngularStep;
        public string ScanArc;
        public string NumberOfFramesInRotation;
    }

    public class NMPhaseItem
    {
        public int NumberOfFramesInPhase;
        public string ActualFrameDuration;
    }

    public class CodeItem
    {
        public string CodeValue;
    }

    public class NMDetectorModule
    {
        public List<NMDetectorItem> listDetectorInfoSQ = new List<NMDetectorItem>();
    }

    public class NMTomoAcquisitionModule
    {
        public List<NMRotationInfoItem> listRotationInfoItemSQ = new List<NMRotationInfoItem>();
    }

    public class NMImageModule
    {
        public string ActualFrameDuration;
    }

    public class NMMultiframeModule
    {
        public string NumberOfTimeSlots;
        public string NumberOfRRIntervals;
    }

    public class NMPhaseModule
    {
        public List<NMPhaseItem> listPhaseItemSQ = new List<NMPhaseItem>();
    }

    /// <summary>The DICOM file view of an instance; each module returns the instance's own data.</summary>
    public class DcmFileObj : IDicomFileNMBase, IDicomFileNMTomo, IDicomFileNMDynamic, IDicomFileNMDetector
    {
        private readonly NovelImageObjectNS.NovelInstance m_inst;

        public DcmFileObj(NovelImageObjectNS.NovelInstance inst)
        {
            m_inst = inst;
        }

        public DcmFileObj fodicomImagePlaneModule => this;
        public DcmFileObj fodicomGeneralSeriesModule => this;
        public IDicomFileNMDetector fodicomNMDetectorModule => this;
        public DcmFileObj fodicomNMPetPatientOrientationModule => this;
        public DcmFileObj fodicomNMNovelAcqModel => this;
        public DcmFileObj fodicomNMTomoAcquisitionModule => this;

        public string[] GetImagePositionPatient() => m_inst.ImagePositionPatient;
        public string[] GetImageOrientationPatient() => m_inst.ImageOrientationPatient;
        public string GetModality() => m_inst.Modality;
        public string GetPatientPosition() => m_inst.PatientPosition;
        public List<NMDetectorItem> GetDetectorInfoSQ() => m_inst.nMDetectorModule.listDetectorInfoSQ;
        public CodeItem GetCID20PatientOrientationModifier() => m_inst.PatientOrientationModifier;
        public CodeItem GetCID21PatientGantryRelationship() => m_inst.PatientGantryRelationship;
        public string[] GetRegistrationMatrix() => m_inst.RegistrationMatrix;
        public List<NMRotationInfoItem> GetNMRotationInfoSQ() => m_inst.nMTomoAcquisitionModule.listRotationInfoItemSQ;
        public NMPhaseModule GetNMPhaseModuleInfo() => m_inst.nMPhaseModule;
    }
}

namespace DicomFileAPI.NM
{
    public interface IDicomFileNMDetector
    {
        List<NMDetectorItem> GetDetectorInfoSQ();
    }

    public interface IDicomFileNMBase
    {
        IDicomFileNMDetector fodicomNMDetectorModule { get; }
        DcmFileObj fodicomNMPetPatientOrientationModule { get; }
        DcmFileObj fodicomNMNovelAcqModel { get; }
    }

    public interface IDicomFileNMTomo
    {
        DcmFileObj fodicomNMTomoAcquisitionModule { get; }
    }

    public interface IDicomFileNMDynamic
    {
        NMPhaseModule GetNMPhaseModuleInfo();
    }
}
