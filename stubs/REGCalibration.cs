// Stand-in for the platform's registration calibration store (NovelMedicalPlatformConfigNS.Novel_REG_CalibrationHelper).
using System;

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

        public string GetREG_CaliFilePath(int nEnergyType)
        {
            throw new NotImplementedException("Novel_REG_CalibrationHelper waits for the calibration store");
        }

        public string GetREG_FileName(int nAcqMode, string strCollimator, string strTime)
        {
            throw new NotImplementedException("Novel_REG_CalibrationHelper waits for the calibration store");
        }

        public bool SetCurREG_CaliFileName(int nEnergyType, int nAcqMode, string strFileName)
        {
            throw new NotImplementedException("Novel_REG_CalibrationHelper waits for the calibration store");
        }

        public bool Set_REGMatrixParam(string strFilePath, REGMatrixParam param)
        {
            throw new NotImplementedException("Novel_REG_CalibrationHelper waits for the calibration store");
        }

        public REGMatrixParam Get_REGMatrixParam(int nEnergyType, string strAcqMode, string strCollimator)
        {
            throw new NotImplementedException("Novel_REG_CalibrationHelper waits for the calibration store");
        }
    }
}
