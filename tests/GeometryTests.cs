/*
 * Exercises the static geometry helpers in ImageCenerPos and the correction-to-motor-action
 * conversion in CalElectromechanicalResults. CTSeries builds a small three-slice CT series out of
 * order. This lets the tests see whether the helpers sort slices, which slice supplies the origin,
 * and how a negative slice step is handled. The SPECT test traces a known rotation and translation
 * through the matrix path. The last three tests check the text of the suggested motor actions and
 * what happens when the electromechanical parameter file is missing.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NovelImageObjectNS;
using Xunit;

namespace NovelQAFusionRegistActivityNS.Tests
{
    [Collection("Platform")]
    public class GeometryTests
    {
        /// <summary>Three 4x2 CT slices listed as instances 2, 1, 3; instance n lies at z0 + (n - 1) * step.</summary>
        private static NovelSeries CTSeries(float step, string modality = "CT")
        {
            NovelSeries series = new NovelSeries();
            // Instance 2 is added first so a helper cannot pass just by taking the first slice
            // added.
            foreach (int number in new[] { 2, 1, 3 })
            {
                series.AddSubImageContainer(new NovelInstance
                {
                    Modality = modality, Width = 4, Height = 2, PixelSpacing = new[] { 0.5, 1.0 }, SliceThickness = 2.0, InstanceNumber = number,
                    ImagePositionPatient = new[] { "-250", "-240", (10 + (number - 1) * step).ToString() },
                    ImageOrientationPatient = new[] { "1", "0", "0", "0", "1", "0" },
                });
            }
            return series;
        }

        /// <summary>
        /// The helpers are passed a single slice and still see the whole series through it, as the
        /// centre results show.
        /// </summary>
        private static NovelInstance First(NovelSeries series) => (NovelInstance)series._SubImageContainers[0];

        [Fact]
        public void CTCentreStartsAtTheLowestNumberedSlice()
        {
            var pos = new ImageCenerPos.ImagePosition();
            var center = new ImageCenerPos.ImageCenter();
            Assert.True(ImageCenerPos.GetCTImageCenterPos(ref pos, ref center, new ImageCenerPos.ImageDim(), new ImageCenerPos.ImageVoxelSize(), First(CTSeries(2))));
            // With step 2 the slices sit at z 10, 12 and 14, so the centre z is 12 and the origin
            // is instance 1 at (-250, -240, 10). The centre's x and y come from the width, height
            // and pixel spacing.
            Assert.Equal(new[] { -248.5f, -239.75f, 12f }, new[] { center.x, center.y, center.z });
            Assert.Equal(new[] { -250f, -240f, 10f }, new[] { pos.x, pos.y, pos.z });

            // With step -2 the slices sit at z 10, 8 and 6. The centre z is 8, and the origin z
            // becomes 6, the lowest z rather than that of instance 1.
            Assert.True(ImageCenerPos.GetCTImageCenterPos(ref pos, ref center, new ImageCenerPos.ImageDim(), new ImageCenerPos.ImageVoxelSize(), First(CTSeries(-2))));
            Assert.Equal(new[] { -248.5f, -239.75f, 8f }, new[] { center.x, center.y, center.z });
            Assert.Equal(6f, pos.z);
        }

        [Fact]
        public void InvertedZIsCTOnlyAndOrdersTheSlicesDescending()
        {
            Assert.True(ImageCenerPos.IsInvertZCT(First(CTSeries(-2))));
            Assert.False(ImageCenerPos.IsInvertZCT(First(CTSeries(2))));
            // The same negative step on an MR series is not treated as inverted.
            Assert.False(ImageCenerPos.IsInvertZCT(First(CTSeries(-2, "MR"))));

            // Sagittal slices whose normal is -x, stepping along -x: the z parts are both zero.
            NovelSeries sagittal = CTSeries(0);
            foreach (NovelInstance slice in sagittal._SubImageContainers)
            {
                slice.ImageOrientationPatient = new[] { "0", "1", "0", "0", "0", "-1" };
                slice.ImagePositionPatient = new[] { (-2 * slice.InstanceNumber).ToString(), "-240", "10" };
            }
            // Only the z part of the normal and of the slice step matters, so a series that steps
            // along x is not inverted.
            Assert.False(ImageCenerPos.IsInvertZCT(First(sagittal)));

            var sorted = new List<NovelInstance>();
            NovelInstance inverted = First(CTSeries(-2));
            // For the inverted series the sorted list runs 3, 2, 1, which is descending by
            // instance number and ascending by z (6, 8, 10).
            Assert.True(ImageCenerPos.GetCTDataLPH(inverted, inverted.GetFrame_CT(), ref sorted));
            Assert.Equal(new[] { 3, 2, 1 }, sorted.Select(inst => inst.InstanceNumber));
            NovelInstance upright = First(CTSeries(2));
            // sorted is passed by ref and comes back holding exactly this call's slices, not those
            // of the earlier call.
            Assert.True(ImageCenerPos.GetCTDataLPH(upright, upright.GetFrame_CT(), ref sorted));
            Assert.Equal(new[] { 1, 2, 3 }, sorted.Select(inst => inst.InstanceNumber));
            // An empty frame list makes the sort report failure.
            Assert.False(ImageCenerPos.GetCTDataLPH(upright, new List<NovelInstance>(), ref sorted));
        }

        [Fact]
        public void CTThicknessComesFromTheSeries()
        {
            float thickness = 0f;
            ImageCenerPos.GetCTThickness(ref thickness, First(CTSeries(2)));
            // For an instance in a series the thickness is the slice thickness, 2.0.
            Assert.Equal(2.0f, thickness);

            NovelImageContainer notASeries = new NovelImageContainer();
            notASeries.AddSubImageContainer(new NovelInstance { SliceThickness = 3.0 });
            ImageCenerPos.GetCTThickness(ref thickness, (NovelInstance)notASeries._SubImageContainers[0]);
            // An instance in a plain container gives 1.0 and ignores its own SliceThickness of
            // 3.0.
            Assert.Equal(1.0f, thickness);
        }

        [Fact]
        public void SpectOriginIsMappedThroughTheMatrixAboutTheVolumeCentre()
        {
            var dim = new ImageCenerPos.ImageDim { x = 3, y = 3, z = 3 };
            var voxel = new ImageCenerPos.ImageVoxelSize { x = 2, y = 2, z = 2 };
            var pos = new ImageCenerPos.ImagePosition();
            ImageCenerPos.ImageCenter center = null;
            // The rows are (0, -1, 0, 10), (1, 0, 0, 20) and (0, 0, 1, 30): a 90 degree turn about
            // z plus a translation of (10, 20, 30).
            float[] rotateZ90 = { 0, -1, 0, 10, 1, 0, 0, 20, 0, 0, 1, 30, 0, 0, 0, 1 };
            Assert.True(ImageCenerPos.GetSpectImageCenterPos(ref pos, ref center, dim, voxel, rotateZ90));
            Assert.Equal(new[] { 14f, 20f, 30f }, new[] { pos.x, pos.y, pos.z });
            // The expected values fit a centre of translation plus half the extent, (3 - 1) * 2 /
            // 2 = 2 per axis, which gives (12, 22, 32). The origin is that centre plus the rotated
            // offset (-2, -2, -2); the turn maps the offset to (2, -2, -2), which gives (14, 20,
            // 30).
            Assert.Equal(new[] { 12f, 22f, 32f }, new[] { center.x, center.y, center.z });

            // A matrix of 12 values instead of 16 is rejected.
            Assert.False(ImageCenerPos.GetSpectImageCenterPos(ref pos, ref center, dim, voxel, new float[12]));

            pos = new ImageCenerPos.ImagePosition { x = -2, y = -2, z = -2 };
            Assert.True(ImageCenerPos.GetSpectImageCenterPos(ref pos, ref center, dim, voxel, null));
            // A null matrix still succeeds but sets the origin to zero, whatever origin was passed
            // in.
            Assert.Equal(new[] { 0f, 0f, 0f }, new[] { pos.x, pos.y, pos.z });
        }

        [Fact]
        public void AcquisitionModeLetterFollowsCollimatorAndArc()
        {
            // The MPH collimator gives V. Otherwise a two-detector 90 degree arc gives L and a
            // one-detector 360 degree arc gives H.
            Assert.Equal("V", ImageCenerPos.getAcqMode(TestImages.NMTomo(1, "360", collimator: "MPH")));
            Assert.Equal("L", ImageCenerPos.getAcqMode(TestImages.NMTomo(2, "90")));
            Assert.Equal("H", ImageCenerPos.getAcqMode(TestImages.NMTomo(1, "360")));
        }

        [Fact]
        public void ShiftCorrectionsBecomeMotorTurnsPerMotorGroup()
        {
            var grid = new SuggestedCorrectionsGrid { fXCorr = -1.0f, fYCorr = 3.0f };
            // true selects the shift corrections.
            Assert.True(CalElectromechanicalResults.CalSuggestedCorrActions(ref grid, true));
            string newLine = System.Environment.NewLine;
            // X maps to two motor groups turned in opposite directions, each by 0.667 turns for a
            // correction of -1.0. Y maps to one group of four motors, at 1.500 turns for 3.0. Each
            // line ends with Environment.NewLine.
            Assert.Equal("A、C逆时针旋转0.667圈" + newLine + "B、D顺时针旋转0.667圈" + newLine, grid.strXCorrActions);
            Assert.Equal("EFGH逆时针旋转1.500圈" + newLine, grid.strYCorrActions);

            grid = new SuggestedCorrectionsGrid { fXCorr = 0f, fYCorr = 0f };
            // A zero correction still writes both lines, with 0.000 turns. For Y, the direction
            // written at zero differs from the one written for 3.0.
            Assert.True(CalElectromechanicalResults.CalSuggestedCorrActions(ref grid, true));
            Assert.StartsWith("A、C逆时针旋转0.000圈", grid.strXCorrActions);
            Assert.StartsWith("EFGH顺时针旋转0.000圈", grid.strYCorrActions);
        }

        [Fact]
        public void RotationCorrectionsUseDegreesPerTurnAndLeaveZ()
        {
            var grid = new SuggestedCorrectionsGrid { fXCorr = 0.4f, fYCorr = -0.57f, strZCorrActions = "as before" };
            // false selects the rotation corrections, which use other motor groups. 0.4 on X and
            // -0.57 on Y both come to 2.000 turns.
            Assert.True(CalElectromechanicalResults.CalSuggestedCorrActions(ref grid, false));
            Assert.StartsWith("E、G逆时针旋转2.000圈", grid.strXCorrActions);
            Assert.StartsWith("A、D逆时针旋转2.000圈", grid.strYCorrActions);
            // The rotation path does not touch the Z action text.
            Assert.Equal("as before", grid.strZCorrActions);
        }

        [Fact]
        public void MissingElectromechanicalParametersLeaveTheGrid()
        {
            string ini = Path.Combine("..", "Config", "QCConfig", "FusionRegist", "ElectromechanicalParam.ini");
            // Moving the parameter file aside makes the conversion fail. The finally block puts
            // the file back even when an assertion fails, so later tests still find it.
            File.Move(ini, ini + ".away");
            try
            {
                var grid = new SuggestedCorrectionsGrid { fXCorr = 3f, strXCorrActions = "as before" };
                Assert.False(CalElectromechanicalResults.CalSuggestedCorrActions(ref grid, true));
                // On failure the grid's action text is left as it was.
                Assert.Equal("as before", grid.strXCorrActions);
            }
            finally
            {
                File.Move(ini + ".away", ini);
            }
        }
    }
}
