// Stand-in for the platform's acquisition utilities (Utils2020.utils, Utils2020.MPHDicomDefine): detector,
// nuclide and view counts, posture, orbit file and slice thickness of NM/CT instances, and the MPH
// (multi-pinhole) collimator definitions.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using NovelImageObjectNS;

namespace Utils2020
{
    public class DetectorInfo
    {
        public int nNumOfDetectors = 1;
        public float TotalScanArc = 0f;
        public float dStartAngle = 0f;
    }

    public class EnergyWindowInfo
    {
        public int nIndex;
    }

    public class IsotopeInfo4Recon
    {
        public List<EnergyWindowInfo> energyWindowInfos = new List<EnergyWindowInfo>();
    }

    public class utils
    {
        private static float ToFloat(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? 0f : Convert.ToSingle(value.Trim('\0', ' '), CultureInfo.InvariantCulture);
        }

        public static DetectorInfo getDetectorInfo(NovelInstance inst)
        {
            DetectorInfo info = new DetectorInfo();
            info.nNumOfDetectors = Math.Max(1, inst.nMDetectorModule.listDetectorInfoSQ.Count);
            var rotations = inst.nMTomoAcquisitionModule.listRotationInfoItemSQ;
            info.TotalScanArc = rotations.Sum(rotation => ToFloat(rotation.ScanArc)) * info.nNumOfDetectors;
            info.dStartAngle = rotations.Count > 0 ? ToFloat(rotations[0].StartAngle) : 0f;
            return info;
        }

        public static IsotopeInfo4Recon getNuclideInfo(NovelInstance inst)
        {
            IsotopeInfo4Recon info = new IsotopeInfo4Recon();
            for (int i = 0; i < Math.Max(1, inst.NumberOfEnergyWindows); i++)
            {
                info.energyWindowInfos.Add(new EnergyWindowInfo { nIndex = i + 1 });
            }
            return info;
        }

        public static int getNumOfViews(NovelInstance inst)
        {
            return (int)(inst.GetFrameCount() / (getNuclideInfo(inst).energyWindowInfos.Count * getDetectorInfo(inst).nNumOfDetectors));
        }

        /// <summary>From Patient Position, e.g. HFS: Supine.</summary>
        public static string getPosture(NovelInstance inst)
        {
            string position = inst.PatientPosition ?? "";
            if (position.EndsWith("P")) return "Prone";
            if (position.EndsWith("DR")) return "DecubitusRight";
            if (position.EndsWith("DL")) return "DecubitusLeft";
            return "Supine";
        }

        /// <summary>From Patient Position, e.g. HFS: HeadFirst.</summary>
        public static string getOrientation(NovelInstance inst)
        {
            return (inst.PatientPosition ?? "").StartsWith("FF") ? "FeetFirst" : "HeadFirst";
        }

        /// <summary>Writes one line per view of the first rotation: its angle and radial position.</summary>
        public static bool generateOrbitFile(NovelInstance inst, string strFilePath)
        {
            var rotations = inst.nMTomoAcquisitionModule.listRotationInfoItemSQ;
            if (rotations.Count == 0 || rotations[0].RadialPosition == null || rotations[0].RadialPosition.Length == 0)
            {
                return false;
            }
            float startAngle = ToFloat(rotations[0].StartAngle);
            float angularStep = ToFloat(rotations[0].AngularStep);
            try
            {
                File.WriteAllLines(strFilePath, rotations[0].RadialPosition.Select((radial, view) =>
                    string.Format(CultureInfo.InvariantCulture, "{0} {1}", startAngle + view * angularStep, ToFloat(radial))));
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        public static double getSliceThickness(NovelSeries series)
        {
            NovelInstance first = series._SubImageContainers.OfType<NovelInstance>().FirstOrDefault();
            return first == null ? 0.0 : first.SliceThickness;
        }
    }

    public class MPHDicomDefine
    {
        public enum HeartPositionType
        {
            Unknown,
            Left,
            Center,
            Right
        }

        public static readonly Dictionary<HeartPositionType, string> dictHeartPosition2String_long = new Dictionary<HeartPositionType, string>
        {
            { HeartPositionType.Unknown, "Unknown" },
            { HeartPositionType.Left, "Left" },
            { HeartPositionType.Center, "Center" },
            { HeartPositionType.Right, "Right" },
        };

        /// <summary>True when the first detector carries the multi-pinhole collimator.</summary>
        public static bool IsMPH(NovelInstance inst)
        {
            var detectors = inst?.nMDetectorModule.listDetectorInfoSQ;
            return detectors != null && detectors.Count > 0 && detectors[0].CollimatorGridName == "MPH";
        }

        public static List<double[]> getMotorAcqPos(NovelInstance inst)
        {
            return inst.MotorAcqPos;
        }

        public static HeartPositionType getHeartPositionType(NovelInstance inst)
        {
            return inst.HeartPosition;
        }
    }
}
