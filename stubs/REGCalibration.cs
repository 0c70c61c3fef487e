// Stand-in for the platform's registration calibration store (NovelMedicalPlatformConfigNS.Novel_REG_CalibrationHelper):
// a folder per collimator energy type under ..\Config\QCConfig\REG, one file per saved calibration, and a record of
// the current file for each acquisition mode.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using NovelSettings_ININS;

namespace NovelMedicalPlatformConfigNS
{
    public class Novel_REG_CalibrationHelper
    {
        public class REGMatrixParam
        {
            public float X_Offset, Y_Offset, Z_Offset;
            public float X_Cosine, Y_Cosine, Z_Cosine;
            public float X1, Y1, Z1, TX;
            public float X2, Y2, Z2, TY;
            public float X3, Y3, Z3, TZ;
            public float Default1, Default2, Default3, Default4;
        }

        private const string CalibrationRoot = @"..\Config\QCConfig\REG";
        private const string MatrixSection = "REGMatrix";

        // Letters of SPECTAcqMode's Step, Continuous and MPH modes.
        private static readonly string[] AcqModeLetters = { "L", "H", "V" };

        private static string EnergyTypeFolder(int nEnergyType)
        {
            return CalibrationRoot + "\\" + nEnergyType;
        }

        private static string CurrentRecordFile(int nEnergyType, string strAcqMode)
        {
            return NovelSettings_INI.ToLocalPath(EnergyTypeFolder(nEnergyType) + "\\Current_" + strAcqMode + ".txt");
        }

        public string GetREG_CaliFilePath(int nEnergyType)
        {
            Directory.CreateDirectory(NovelSettings_INI.ToLocalPath(EnergyTypeFolder(nEnergyType)));
            return EnergyTypeFolder(nEnergyType);
        }

        public string GetREG_FileName(int nAcqMode, string strCollimator, string strTime)
        {
            return string.Format("REG_{0}_{1}_{2}.ini", strCollimator, AcqModeLetters[nAcqMode], strTime);
        }

        public bool SetCurREG_CaliFileName(int nEnergyType, int nAcqMode, string strFileName)
        {
            try
            {
                GetREG_CaliFilePath(nEnergyType);
                File.WriteAllText(CurrentRecordFile(nEnergyType, AcqModeLetters[nAcqMode]), strFileName);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool Set_REGMatrixParam(string strFilePath, REGMatrixParam param)
        {
            try
            {
                File.WriteAllLines(NovelSettings_INI.ToLocalPath(strFilePath), new[] { "[" + MatrixSection + "]" }.Concat(
                    typeof(REGMatrixParam).GetFields().Select(field => field.Name + "=" + ((float)field.GetValue(param)).ToString("R", CultureInfo.InvariantCulture))));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>The current calibration of that energy type and mode letter when it was saved for that collimator, else null.</summary>
        public REGMatrixParam Get_REGMatrixParam(int nEnergyType, string strAcqMode, string strCollimator)
        {
            string record = CurrentRecordFile(nEnergyType, strAcqMode);
            if (!File.Exists(record))
            {
                return null;
            }
            string fileName = File.ReadAllText(record).Trim();
            NovelSettings_INI settings = new NovelSettings_INI();
            if (!fileName.StartsWith(string.Format("REG_{0}_{1}_", strCollimator, strAcqMode)) ||
                !settings.Load(EnergyTypeFolder(nEnergyType) + "\\" + fileName, true))
            {
                return null;
            }
            REGMatrixParam param = new REGMatrixParam();
            foreach (FieldInfo field in typeof(REGMatrixParam).GetFields())
            {
                string[] value = settings.GetProfileString(MatrixSection, field.Name, "");
                if (value.Length == 0)
                {
                    return null;
                }
                field.SetValue(param, Convert.ToSingle(value[0], CultureInfo.InvariantCulture));
            }
            return param;
        }
    }
}
