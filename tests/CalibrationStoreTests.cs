/*
 * Round-trips the registration calibration through its on-disk store. Accept drives a
 * FusionRegistProcessUnit directly: it loads a SPECT instance, writes a known matrix into the
 * private registration result by reflection, updates the correction grid and saves. Read then asks
 * ImageCenerPos for the stored matrix of another SPECT instance. The tests show which instances
 * share a stored calibration and how the files are grouped by folder and name.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using NovelImageObjectNS;
using Xunit;

namespace NovelQAFusionRegistActivityNS.Tests
{
    [Collection("Platform")]
    public class CalibrationStoreTests
    {
        private static readonly string CalibrationFolder = Path.Combine("..", "Config", "QCConfig", "REG");

        /// <summary>
        /// xUnit builds a new instance per test, so the calibration folder is emptied before each
        /// test and no test sees files saved by another.
        /// </summary>
        public CalibrationStoreTests()
        {
            if (Directory.Exists(CalibrationFolder))
            {
                Directory.Delete(CalibrationFolder, true);
            }
        }

        /// <summary>Accepts the result of a registration whose NM matrix is 1..16 in row-major order.</summary>
        private static void Accept(NovelInstance spect)
        {
            FusionRegistProcessUnit unit = new FusionRegistProcessUnit();
            unit.SetInputSpectData(spect);
            // The result field is private, so reflection reaches it. The matrix fields are then
            // set by name so the stored values have a known order.
            var nmResult = (FusionRegistResultsParam)typeof(FusionRegistProcessUnit)
                .GetField("m_fusionRegResult", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(unit);
            FieldInfo[] matrixFields = typeof(FusionRegistMatrix).GetFields();
            string[] rowMajor = { "fRotated11", "fRotated12", "fRotated13", "fTransform1", "fRotated21", "fRotated22", "fRotated23", "fTransform2",
                                  "fRotated31", "fRotated32", "fRotated33", "fTransform3", "fMatrix41", "fMatrix42", "fMatrix43", "fMatrix44" };
            for (int i = 0; i < 16; i++)
            {
                // Element i gets i + 1, giving 1 at fRotated11 and 16 at fMatrix44.
                matrixFields.Single(field => field.Name == rowMajor[i]).SetValue(nmResult.fusionRegMatrix, i + 1f);
            }
            unit.FusionRegResults.rotatedSuggestedGrid.fYCorr = 0.3f;
            unit.FusionRegResults.shiftSuggestedGrid.fZCorr = -4.5f;

            // The update copies the suggested rotation Y and shift Z corrections into the
            // correction grid, as the next two assertions check.
            Assert.True(unit.UpdateRegistCorrGridData());
            Assert.Equal(0.3f, unit.FusionRegResults.registCorrGrid.fYRotatedCorr);
            Assert.Equal(-4.5f, unit.FusionRegResults.registCorrGrid.fZShiftCorr);
            Assert.True(unit.SaveREGCalibration());
        }

        private static bool Read(NovelInstance spect, out float[] matrix)
        {
            matrix = null;
            // matrix starts null. A true return means a stored calibration was found and its 16
            // values were written to matrix.
            return ImageCenerPos.GetRegistMatrix(ref matrix, spect);
        }

        [Fact]
        public void AcceptedCalibrationIsReadBackForTheSameSpect()
        {
            Accept(TestImages.NMTomo(2, "180"));
            Assert.True(Read(TestImages.NMTomo(2, "180"), out float[] matrix));
            // The values come back in the same row-major order they were set in.
            Assert.Equal(Enumerable.Range(1, 16).Select(i => (float)i), matrix);

            // The calibration is saved with a UHS collimator and read with LEHR, so these two
            // collimators share one calibration.
            Accept(TestImages.NMTomo(1, "360", collimator: "UHS"));
            Assert.True(Read(TestImages.NMTomo(1, "360", collimator: "LEHR"), out matrix));
            Assert.Equal(Enumerable.Range(1, 16).Select(i => (float)i), matrix);
        }

        [Fact]
        public void CalibrationIsKeptPerEnergyType()
        {
            // With the folder freshly cleared nothing is stored, so the read fails.
            Assert.False(Read(TestImages.NMTomo(1, "360"), out _));

            Accept(TestImages.NMTomo(1, "360", collimator: "HEGP"));
            // An HEGP acceptance lands under folder 2, in one file whose name holds the collimator
            // and the acquisition mode letter H.
            Assert.Single(Directory.GetFiles(Path.Combine(CalibrationFolder, "2"), "REG_HEGP_H_*"));
            Assert.True(Read(TestImages.NMTomo(1, "360", collimator: "HEGP"), out _));
            // The default-collimator SPECT still finds nothing, so the HEGP calibration is not
            // shared with it.
            Assert.False(Read(TestImages.NMTomo(1, "360"), out _));
        }
    }
}
