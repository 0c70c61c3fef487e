// Stand-in for the platform's DICOM study tree (NovelImageObjectNS.NovelStudyTree, over fo-dicom, which is
// not served): reads uncompressed DICOM Part 10 files (explicit or implicit VR little endian) into the image
// data holders, and files each instance under the series of its Series Instance UID.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Dicom;
using DicomFileAPI;

namespace NovelImageObjectNS
{
    public class NovelStudyTree
    {
        private static readonly NovelStudyTree m_instance = new NovelStudyTree();
        private readonly Dictionary<string, NovelSeries> m_series = new Dictionary<string, NovelSeries>();
        private readonly Dictionary<string, NovelInstance> m_instances = new Dictionary<string, NovelInstance>();

        public static NovelStudyTree Instance()
        {
            return m_instance;
        }

        /// <summary>Sets listInstances to the instances of the file: none when it is not an uncompressed DICOM file.</summary>
        public void OpenDicomFile(string strFile, ref List<NovelInstance> listInstances)
        {
            listInstances = new List<NovelInstance>();
            Dictionary<uint, object> dataset = DicomFileReader.Read(strFile);
            if (dataset == null)
            {
                return;
            }
            string sopInstanceUID = DicomFileReader.Text(dataset, 0x00080018) ?? strFile;
            string seriesInstanceUID = DicomFileReader.Text(dataset, 0x0020000E) ?? "";
            lock (m_series)
            {
                if (!m_instances.TryGetValue(sopInstanceUID, out NovelInstance inst))
                {
                    inst = DicomFileReader.ToInstance(dataset);
                    if (!m_series.TryGetValue(seriesInstanceUID, out NovelSeries series))
                    {
                        series = new NovelSeries { SeriesInstanceUID = seriesInstanceUID };
                        m_series[seriesInstanceUID] = series;
                    }
                    series.AddSubImageContainer(inst);
                    series._SubImageContainers.Sort((a, b) => ((NovelInstance)a).InstanceNumber.CompareTo(((NovelInstance)b).InstanceNumber));
                    m_instances[sopInstanceUID] = inst;
                }
                listInstances.Add(inst);
            }
        }
    }

    /// <summary>A dataset is a map from tag (group in the high 16 bits) to the value bytes, or to the items of a sequence.</summary>
    internal static class DicomFileReader
    {
        private const string ExplicitVRLittleEndian = "1.2.840.10008.1.2.1";
        private const string ImplicitVRLittleEndian = "1.2.840.10008.1.2";
        private const uint UndefinedLength = 0xFFFFFFFF;

        // The sequences read, which implicit VR cannot otherwise tell from other values when their length is defined.
        private static readonly HashSet<uint> Sequences = new HashSet<uint>
        {
            0x00540012, 0x00540022, 0x00540032, 0x00540052, 0x00540410, 0x00540412, 0x00540414
        };
        private static readonly HashSet<string> LongLengthVRs = new HashSet<string>
        {
            "OB", "OD", "OF", "OL", "OV", "OW", "SQ", "SV", "UC", "UN", "UR", "UT", "UV"
        };

        // Energy Window, Detector, Phase, Rotation, R-R Interval, Time Slot, Slice, Angular View and Time Slice Vectors.
        private static readonly uint[] FrameVectors =
        {
            0x00540010, 0x00540020, 0x00540030, 0x00540050, 0x00540060, 0x00540070, 0x00540080, 0x00540090, 0x00540100
        };

        public static Dictionary<uint, object> Read(string strFile)
        {
            try
            {
                byte[] data = File.ReadAllBytes(strFile);
                if (data.Length < 144 || Encoding.ASCII.GetString(data, 128, 4) != "DICM")
                {
                    return null;
                }
                int pos = 132;
                // File Meta Information Group Length, always explicit VR: tag, "UL", 2-byte length, value.
                int metaEnd = 144 + (int)BitConverter.ToUInt32(data, 140);
                string transferSyntax = Text(ReadItem(data, ref pos, metaEnd, true), 0x00020010);
                if (transferSyntax != ExplicitVRLittleEndian && transferSyntax != ImplicitVRLittleEndian)
                {
                    return null;
                }
                return ReadItem(data, ref pos, data.Length, transferSyntax == ExplicitVRLittleEndian);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Reads elements up to end, or up to an item delimitation.</summary>
        private static Dictionary<uint, object> ReadItem(byte[] data, ref int pos, int end, bool bExplicitVR)
        {
            Dictionary<uint, object> dataset = new Dictionary<uint, object>();
            while (pos + 8 <= end)
            {
                uint tag = ReadTag(data, pos);
                pos += 4;
                if (tag == 0xFFFEE00D)
                {
                    pos += 4;
                    break;
                }
                string vr = null;
                uint length;
                if (bExplicitVR)
                {
                    vr = Encoding.ASCII.GetString(data, pos, 2);
                    bool bLong = LongLengthVRs.Contains(vr);
                    length = bLong ? BitConverter.ToUInt32(data, pos + 4) : BitConverter.ToUInt16(data, pos + 2);
                    pos += bLong ? 8 : 4;
                }
                else
                {
                    length = BitConverter.ToUInt32(data, pos);
                    pos += 4;
                }
                if (vr == "SQ" || (vr == null && Sequences.Contains(tag)) || length == UndefinedLength)
                {
                    dataset[tag] = ReadSequence(data, ref pos, length, bExplicitVR);
                }
                else
                {
                    byte[] value = new byte[length];
                    Buffer.BlockCopy(data, pos, value, 0, (int)length);
                    dataset[tag] = value;
                    pos += (int)length;
                }
            }
            return dataset;
        }

        private static List<Dictionary<uint, object>> ReadSequence(byte[] data, ref int pos, uint length, bool bExplicitVR)
        {
            List<Dictionary<uint, object>> items = new List<Dictionary<uint, object>>();
            int end = length == UndefinedLength ? data.Length : pos + (int)length;
            while (pos + 8 <= end)
            {
                uint tag = ReadTag(data, pos);
                uint itemLength = BitConverter.ToUInt32(data, pos + 4);
                pos += 8;
                if (tag == 0xFFFEE0DD)
                {
                    break;
                }
                int itemEnd = itemLength == UndefinedLength ? data.Length : pos + (int)itemLength;
                items.Add(ReadItem(data, ref pos, itemEnd, bExplicitVR));
            }
            if (length != UndefinedLength)
            {
                pos = end;
            }
            return items;
        }

        /// <summary>Group in the high 16 bits, element in the low.</summary>
        private static uint ReadTag(byte[] data, int pos)
        {
            return (uint)BitConverter.ToUInt16(data, pos) << 16 | BitConverter.ToUInt16(data, pos + 2);
        }

        public static string Text(Dictionary<uint, object> dataset, uint tag)
        {
            return dataset != null && dataset.TryGetValue(tag, out object value) && value is byte[] bytes
                ? Encoding.ASCII.GetString(bytes).Trim('\0', ' ')
                : null;
        }

        private static string[] Texts(Dictionary<uint, object> dataset, uint tag)
        {
            return Text(dataset, tag)?.Split('\\').Select(text => text.Trim()).ToArray();
        }

        private static int[] UShorts(Dictionary<uint, object> dataset, uint tag)
        {
            return dataset.TryGetValue(tag, out object value) && value is byte[] bytes
                ? Enumerable.Range(0, bytes.Length / 2).Select(i => (int)BitConverter.ToUInt16(bytes, i * 2)).ToArray()
                : null;
        }

        private static List<Dictionary<uint, object>> Items(Dictionary<uint, object> dataset, uint tag)
        {
            return dataset != null && dataset.TryGetValue(tag, out object value) && value is List<Dictionary<uint, object>> items
                ? items
                : new List<Dictionary<uint, object>>();
        }

        private static int Integer(Dictionary<uint, object> dataset, uint tag, int nDefault)
        {
            return int.TryParse(Text(dataset, tag), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : nDefault;
        }

        public static NovelInstance ToInstance(Dictionary<uint, object> ds)
        {
            NovelInstance inst = new NovelInstance
            {
                Modality = Text(ds, 0x00080060),
                PatientPosition = Text(ds, 0x00185100),
                InstanceNumber = Integer(ds, 0x00200013, 0),
                ImagePositionPatient = Texts(ds, 0x00200032),
                ImageOrientationPatient = Texts(ds, 0x00200037),
                SliceThickness = double.TryParse(Text(ds, 0x00180050), NumberStyles.Float, CultureInfo.InvariantCulture, out double thickness) ? thickness : 0.0,
                Height = (ushort)(UShorts(ds, 0x00280010)?[0] ?? 0),
                Width = (ushort)(UShorts(ds, 0x00280011)?[0] ?? 0),
                NumberOfFrames = Integer(ds, 0x00280008, 1),
                PixelBytes = ds.TryGetValue(0x7FE00010, out object pixels) && pixels is byte[] pixelBytes ? pixelBytes : new byte[0],
                NumberOfEnergyWindows = UShorts(ds, 0x00540011)?[0] ?? Items(ds, 0x00540012).Count,
            };
            string[] spacing = Texts(ds, 0x00280030);
            if (spacing != null && spacing.Length == 2)
            {
                inst.PixelSpacing = spacing.Select(value => double.Parse(value, CultureInfo.InvariantCulture)).ToArray();
            }
            foreach (DicomTag tag in new[] { DicomTag.RescaleIntercept, DicomTag.RescaleSlope })
            {
                string value = Text(ds, (uint)tag.Group << 16 | tag.Element);
                if (value != null)
                {
                    inst.TagValues[tag] = value;
                }
            }

            int frameBytes = inst.Width * inst.Height * Math.Max(1, (UShorts(ds, 0x00280100)?[0] ?? 16) / 8);
            int[][] vectors = FrameVectors.Select(tag => UShorts(ds, tag)).ToArray();
            for (int frame = 0; frame < inst.NumberOfFrames && (frame + 1) * frameBytes <= inst.PixelBytes.Length; frame++)
            {
                NovelFrame novelFrame = new NovelFrame { PixelBytes = new byte[frameBytes] };
                Buffer.BlockCopy(inst.PixelBytes, frame * frameBytes, novelFrame.PixelBytes, 0, frameBytes);
                novelFrame.FrameVector = vectors.Select(vector => vector != null && frame < vector.Length ? vector[frame] : 1).ToArray();
                inst.Frames.Add(novelFrame);
            }

            inst.nMImageModule.ActualFrameDuration = Text(ds, 0x00181242);
            inst.nmMultiframeModule.NumberOfTimeSlots = UShorts(ds, 0x00540071)?[0].ToString();
            inst.nmMultiframeModule.NumberOfRRIntervals = UShorts(ds, 0x00540061)?[0].ToString();
            foreach (Dictionary<uint, object> item in Items(ds, 0x00540022))
            {
                inst.nMDetectorModule.listDetectorInfoSQ.Add(new NMDetectorItem
                {
                    ImagePositionPatient = Texts(item, 0x00200032) ?? new string[0],
                    CollimatorGridName = Text(item, 0x00181180) ?? "",
                });
            }
            foreach (Dictionary<uint, object> item in Items(ds, 0x00540052))
            {
                inst.nMTomoAcquisitionModule.listRotationInfoItemSQ.Add(new NMRotationInfoItem
                {
                    TableHeight = Text(item, 0x00181130),
                    RotationDirection = Text(item, 0x00181140),
                    ActualFrameDuration = Text(item, 0x00181242),
                    RadialPosition = Texts(item, 0x00181142) ?? new string[0],
                    StartAngle = Text(item, 0x00540200),
                    AngularStep = Text(item, 0x00181144),
                    ScanArc = Text(item, 0x00181143),
                    NumberOfFramesInRotation = UShorts(item, 0x00540053)?[0].ToString(),
                });
            }
            foreach (Dictionary<uint, object> item in Items(ds, 0x00540032))
            {
                inst.nMPhaseModule.listPhaseItemSQ.Add(new NMPhaseItem
                {
                    NumberOfFramesInPhase = UShorts(item, 0x00540033)?[0] ?? 0,
                    ActualFrameDuration = Text(item, 0x00181242),
                });
            }
            inst.PatientOrientationModifier.CodeValue =
                Text(Items(Items(ds, 0x00540410).FirstOrDefault(), 0x00540412).FirstOrDefault(), 0x00080100);
            inst.PatientGantryRelationship.CodeValue = Text(Items(ds, 0x00540414).FirstOrDefault(), 0x00080100);
            return inst;
        }
    }
}
