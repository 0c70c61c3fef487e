/*
 * Checks how reconstruction requests are built from NM instances and the text templates on disk.
 * TomoReconUnit.PrepareReconParam fills an OSEM or FBP protocol object, sets a one-detector flag
 * and appends the projection file name to the path it is given. MPHReconUnit.PrepareMPHReconParam
 * does the same for the multi-pinhole case. The tests compare template values, instance geometry,
 * arc sign and splitting, orbit files, motor positions and time slices. They also call the
 * lower-level TomoReconParam2Proto parsers and its MidStrEx string helper directly.
 */
using System;
using System.IO;
using System.Linq;
using DicomFileAPI;
using NovelImageObjectNS;
using TomoRecon;
using Utils2020;
using Xunit;

namespace NovelQAFusionRegistActivityNS.Tests
{
    [Collection("Platform")]
    public class ReconRequestTests
    {
        /// <summary>
        /// Root of this folder set serves as the scratch location for projection and orbit files.
        /// </summary>
        private readonly PlatformFolders m_folders;

        public ReconRequestTests(PlatformFolders folders)
        {
            m_folders = folders;
        }

        /// <summary>
        /// Each call starts from an empty proto and a cleared bOneDet. It fails the test at once if
        /// preparation reports failure.
        /// </summary>
        private static TomoReconParam_Proto_Ex Prepare(NovelInstance inst, NMTomoReconType type, ref string path, out bool bOneDet)
        {
            TomoReconParam_Proto_Ex proto = new TomoReconParam_Proto_Ex();
            bOneDet = false;
            // path is passed by ref; on return it holds the given folder followed by the
            // projection file name.
            Assert.True(TomoReconUnit.PrepareReconParam(ref proto, ref bOneDet, ref path, inst, type));
            return proto;
        }

        [Fact]
        public void OsemRequestTakesTemplateValuesAndInstanceGeometry()
        {
            string path = m_folders.Root + "/share/";
            TomoReconParam_Proto_Ex proto = Prepare(TestImages.NMTomo(1, "360", "CW"), NMTomoReconType.OSEM_RECON_METHOD, ref path, out bool bOneDet);

            Assert.Equal("OSEM", proto.ReconType);
            // The iteration count and hole length come from the OSEM template. The projection
            // sizes below come from the test instance.
            Assert.Equal(4, proto.OSEMParam.NIterations);
            Assert.Equal(24.05f, proto.OSEMParam.FCollimatorHoleLength);
            Assert.Equal("Projection.dat", proto.OSEMParam.StrProjectionFileName);
            Assert.Equal(m_folders.Root + "/share/Projection.dat", path);
            Assert.Equal(64, proto.OSEMParam.NPrjXDimSize);
            Assert.Equal(32, proto.OSEMParam.NPrjZDimSize);
            Assert.Equal(120, proto.OSEMParam.NNumOfPrjViews);
            Assert.Equal(30, proto.OSEMParam.NNumberOfViewsPerSubset);
            Assert.Equal(4.8f, proto.OSEMParam.FPrjBinSize);
            Assert.Equal(4.0f, proto.OSEMParam.FPrjSliceThickness);
            Assert.Equal(32, proto.FilterParam.NZDimSize);
            // The CW rotation direction makes the arc negative: -360 rather than 360.
            Assert.Equal(-360f, proto.OSEMParam.FAngleRangeOfSimpleOrbit);
            // Start angle 10 and the distance 250.5 below match the first orbit-file line, "10
            // 250.5", written in the complex-orbit test.
            Assert.Equal(10f, proto.OSEMParam.FStartAngleOfSimpleOrbit);
            Assert.Equal(250.5, proto.OSEMParam.ColFaceToCenterOfFOV);
            Assert.False(bOneDet);
        }

        [Fact]
        public void OsemSplitsATwoDetector720DegreeArc()
        {
            string path = "";
            TomoReconParam_Proto_Ex proto = Prepare(TestImages.NMTomo(2, "360"), NMTomoReconType.OSEM_RECON_METHOD, ref path, out bool bOneDet);

            // A two-detector 360 degree acquisition covers 720 degrees in all. The request is
            // reduced to one detector, so bOneDet is true and the arc and view count are those of
            // a single 360 degree pass.
            Assert.True(bOneDet);
            Assert.Equal(360f, proto.OSEMParam.FAngleRangeOfSimpleOrbit);
            Assert.Equal(60, proto.OSEMParam.NNumOfPrjViews);
        }

        [Fact]
        public void FbpRoundsThenSignsTheArcAndSplits720WithTheFilterDepth()
        {
            string path = "share/";
            // 179.6 is rounded to 180 first, and the CW direction then signs it, giving -180.
            TomoReconParam_Proto_Ex proto = Prepare(TestImages.NMTomo(1, "179.6", "CW"), NMTomoReconType.FBP_RECON_METHOD, ref path, out bool bOneDet);
            Assert.Equal("FBP", proto.ReconType);
            Assert.Equal(-180, proto.FBPParam.NAngleRangeOfSimpleOrbit);
            // The callers pass folders that already end in a slash, and the file name is appended
            // to them.
            Assert.Equal("share/Projection.dat", path);
            Assert.False(bOneDet);

            path = "";
            // NMTR_FBP fills the FBP parameters here. In the split case the filter depth NZDimSize
            // follows the 60 views, where the OSEM request took the 32 slices.
            proto = Prepare(TestImages.NMTomo(2, "360"), NMTomoReconType.NMTR_FBP, ref path, out bOneDet);
            Assert.True(bOneDet);
            Assert.Equal(360, proto.FBPParam.NAngleRangeOfSimpleOrbit);
            Assert.Equal(60, proto.FBPParam.NNumOfPrjViews);
            Assert.Equal(60, proto.FilterParam.NZDimSize);
        }

        [Fact]
        public void AnInstanceWithoutRotationInfoStillGetsOsemAndFbpRequests()
        {
            NovelInstance noRotation = TestImages.NMTomo(1, "360", "CW");
            // Clearing the rotation list removes the arc information.
            noRotation.nMTomoAcquisitionModule.listRotationInfoItemSQ.Clear();
            string path = "";
            // Preparation still succeeds; the arc is simply 0 for both methods.
            Assert.Equal(0f, Prepare(noRotation, NMTomoReconType.OSEM_RECON_METHOD, ref path, out _).OSEMParam.FAngleRangeOfSimpleOrbit);
            path = "";
            Assert.Equal(0, Prepare(noRotation, NMTomoReconType.FBP_RECON_METHOD, ref path, out _).FBPParam.NAngleRangeOfSimpleOrbit);
        }

        [Fact]
        public void ComplexOrbitWritesTheOrbitFileOrFallsBackToTheSimpleOrbit()
        {
            string folder = Path.Combine(m_folders.Root, "orbit") + "/";
            Directory.CreateDirectory(folder);
            // The OSEM template is edited to turn on the complex orbit while the lambda runs.
            TestImages.WithTemplate(@"Recon\OSEM_Recon_Template.par", text => text.Replace("UseComplexOrbit = 0;", "UseComplexOrbit = 1;"), () =>
            {
                string path = folder;
                TomoReconParam_Proto_Ex proto = Prepare(TestImages.NMTomo(1, "360"), NMTomoReconType.OSEM_RECON_METHOD, ref path, out _);
                Assert.Equal(1, proto.OSEMParam.NUseComplexOrbit);
                Assert.Equal("OrbitFile.orb", proto.OSEMParam.StrCpOrbitFileName);
                Assert.Equal("OrbitFile.orb", proto.FBPParam.StrCpOrbitFileName);
                // The orbit file is written into the folder that path pointed to, and both the
                // OSEM and FBP parameters name it.
                Assert.Equal(new[] { "10 250.5", "13 260" }, File.ReadAllLines(folder + "OrbitFile.orb"));

                NovelInstance noRadial = TestImages.NMTomo(1, "360");
                // With no radial position on the first rotation item, the complex orbit is dropped
                // and both methods fall back to the simple orbit.
                noRadial.nMTomoAcquisitionModule.listRotationInfoItemSQ[0].RadialPosition = new string[0];
                path = folder;
                proto = Prepare(noRadial, NMTomoReconType.OSEM_RECON_METHOD, ref path, out _);
                Assert.Equal(0, proto.OSEMParam.NUseComplexOrbit);
                Assert.Equal(0, proto.FBPParam.NUseComplexOrbit);
            });
        }

        /// <summary>
        /// Builds three views with two-axis motor positions, a fractional frame duration and a left
        /// heart position.
        /// </summary>
        private static NovelInstance MPHInstance()
        {
            NovelInstance inst = TestImages.NMTomo(1, "360", collimator: "MPH");
            inst.NumberOfFrames = 3;
            inst.MotorAcqPos.AddRange(new[] { new[] { 1.0, 2.0 }, new[] { 3.0, 4.0 }, new[] { 5.0, 6.0 } });
            inst.nMImageModule.ActualFrameDuration = "1500.7";
            inst.HeartPosition = MPHDicomDefine.HeartPositionType.Left;
            return inst;
        }

        [Fact]
        public void MphRequestTakesTemplateValuesMotorPositionsAndDuration()
        {
            MPHReconParam_Proto_Ex proto = new MPHReconParam_Proto_Ex();
            string path = "share/";
            // The second call on the same proto still leaves three motor values rather than six.
            // The path is reset before it because each call appends the file name.
            Assert.True(MPHReconUnit.PrepareMPHReconParam(ref proto, ref path, MPHInstance()));
            path = "share/";
            Assert.True(MPHReconUnit.PrepareMPHReconParam(ref proto, ref path, MPHInstance()));

            Assert.Equal("share/MPHProjection.dat", path);
            Assert.Equal("MPHProjection.dat", proto.ReconParam.ProjectionFileName);
            Assert.Equal(4, proto.ReconParam.NumberOfIteration);
            Assert.Equal(8, proto.ReconParam.NumberOfSubset);
            Assert.Equal(new[] { 1.0 }, proto.ReconParam.QuantCalibrationFactor);
            Assert.Equal("Static", proto.ReconParam.ReconType);
            Assert.Equal("false", proto.ReconParam.Scatter);
            Assert.Equal(3, proto.ReconParam.NView);
            Assert.Equal(new[] { new[] { 1.0, 2.0 }, new[] { 3.0, 4.0 }, new[] { 5.0, 6.0 } }, proto.ReconParam.MotorValues.Select(m => m.AcqPos.ToArray()));
            // 1500.7 is truncated to 1500 ms.
            Assert.Equal(1500, proto.ReconParam.AcqTimeMS);
            Assert.Equal("Left", proto.ReconParam.HeartPosition);
            Assert.Equal("Supine", proto.ReconParam.Posture);
            Assert.Equal("HeadFirst", proto.ReconParam.Orientation);
            Assert.Equal(64, proto.FilterParam.NXDimSize);

            NovelInstance fromRotation = MPHInstance();
            fromRotation.nMImageModule.ActualFrameDuration = null;
            Assert.True(MPHReconUnit.PrepareMPHReconParam(ref proto, ref path, fromRotation));
            // Without the image-module duration, the duration of the first rotation item is used
            // instead.
            Assert.Equal(2500, proto.ReconParam.AcqTimeMS);

            fromRotation.nMTomoAcquisitionModule.listRotationInfoItemSQ[0].ActualFrameDuration = null;
            // With neither duration present, preparation throws. Assert.Throws requires the exact
            // type Exception.
            Assert.Throws<Exception>(() => MPHReconUnit.PrepareMPHReconParam(ref proto, ref path, fromRotation));
        }

        [Fact]
        public void MphTimeSlicesFollowPhasesOrTimeSlots()
        {
            // Starting from null shows that the method creates the proto itself.
            MPHReconParam_Proto_Ex proto = null;
            string path = "";
            NovelInstance dynamic = MPHInstance();
            dynamic.nMPhaseModule.listPhaseItemSQ.Add(new NMPhaseItem { NumberOfFramesInPhase = 2, ActualFrameDuration = "1000" });
            dynamic.nMPhaseModule.listPhaseItemSQ.Add(new NMPhaseItem { NumberOfFramesInPhase = 1, ActualFrameDuration = "2000.5" });
            Assert.True(MPHReconUnit.PrepareMPHReconParam(ref proto, ref path, dynamic));
            // Each phase adds one slice per frame, with its duration truncated: 2 x 1000 and 1 x
            // 2000.5 give 1000, 1000 and 2000.
            Assert.Equal(new[] { 1000, 1000, 2000 }, proto.ReconParam.TimeSlices);
            Assert.Equal(3, proto.ReconParam.NTimeSlice);
            Assert.Equal("Dynamic", proto.ReconParam.ReconType);

            NovelInstance gated = MPHInstance();
            gated.nmMultiframeModule.NumberOfTimeSlots = "8";
            // A time slot count instead of phases leaves TimeSlices empty and sets NTimeSlice to
            // the slot count, 8.
            Assert.True(MPHReconUnit.PrepareMPHReconParam(ref proto, ref path, gated));
            Assert.Empty(proto.ReconParam.TimeSlices);
            Assert.Equal(8, proto.ReconParam.NTimeSlice);
        }

        [Fact]
        public void MidStrExTakesTheTextBetweenMarkers()
        {
            // The result is the text after the first start marker up to the next end marker, with
            // spaces kept.
            Assert.Equal(" a.raw ", TomoReconParam2Proto.MidStrEx("Name := a.raw ;rest", ":=", ";"));
            // An empty end marker returns everything after the start marker.
            Assert.Equal("5 ; 6", TomoReconParam2Proto.MidStrEx("Key=5 ; 6", "=", ""));
            // A missing start marker, or an end marker that does not follow it, yields an empty
            // string.
            Assert.Equal("", TomoReconParam2Proto.MidStrEx("Key 5;", "=", ";"));
            Assert.Equal("", TomoReconParam2Proto.MidStrEx("Key = 5", "=", ";"));
        }

        [Fact]
        public void UnknownReconTypeLeavesTheMethodParametersUnset()
        {
            TomoReconParam_Proto_Ex proto = null;
            // A recon type value the parser does not know still returns true, and only the shared
            // filter parameters are filled.
            Assert.True(TomoReconParam2Proto.ParseReconParam2ProtocolBuffer((NMTomoReconType)2, ref proto));

            Assert.Null(proto.FBPParam);
            Assert.Null(proto.OSEMParam);
            Assert.Equal("", proto.ReconType);
            Assert.Equal("Projection.dat", proto.FilterParam.StrOrigFileName);
        }

        [Fact]
        public void MphMotorLinesStopAtTheFirstLineOutOfSequence()
        {
            // The template gets NView=3, a MotorValue_2 of 1,2,3 and an extra MotorValue_4, with
            // no MotorValue_3.
            TestImages.WithTemplate(@"Recon\MPH_Recon_Template.ini",
                text => text.Replace("NView=2", "NView=3").Replace("MotorValue_2=0,0,0", "MotorValue_2=1,2,3\nMotorValue_4=7,8,9"), () =>
            {
                MPHReconParam_Proto_Ex proto = null;
                Assert.True(TomoReconParam2Proto.ParseMPHReconParam2ProtocolBuffer(ref proto));
                Assert.Equal(new[] { new[] { 0.0, 0.0, 0.0 }, new[] { 1.0, 2.0, 3.0 } }, proto.ReconParam.MotorValues.Select(m => m.AcqPos.ToArray()));
            });
        }
    }
}
