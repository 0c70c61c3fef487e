/*
 * Turns the X and Y correction values of a SuggestedCorrectionsGrid into text telling how many
 * turns to give which motors. The public CalSuggestedCorrActions first loads per-turn factors from
 * an ini file through GetElectromechanicalParam. CalCorrCircles then divides each correction by a
 * shift or degree factor, and the sign of the quotient picks one ElectromechanicalType per axis.
 * The private overload looks up that type's text, splits it into clauses and appends the absolute
 * turn count to each, writing the result into the grid's action strings. Z is never handled, so
 * the Z fields keep whatever they held.
 */
using NovelSettings_ININS;
using System;
using System.Collections.Generic;

namespace NovelQAFusionRegistActivityNS
{
    public class CalElectromechanicalResults
    {
        /// <summary>
        /// 电机变量列表
        /// </summary>
        public static readonly string[] Electromechanical_Action_String = new string[] {
            "A、C顺时针旋转，B、D逆时针旋转",
            "A、C逆时针旋转，B、D顺时针旋转",
            "EFGH逆时针旋转",
            "EFGH顺时针旋转",
            "E、G逆时针旋转，F、H顺时针旋转",
            "E、G顺时针旋转，F、H逆时针旋转",
            "A、D顺时针旋转，B、C逆时针旋转",
            "A、D逆时针旋转，B、C顺时针旋转",
        };

        /// <summary>
        /// Each value indexes Electromechanical_Action_String, so the enum order and the string order
        /// must stay aligned. FusionRegist_Total_Number equals the array length, 8, and is not a
        /// valid index.
        /// </summary>
        private enum ElectromechanicalType
        {
            /// <summary>
            /// SPECT在左右方向上(检测器方向)，探头向右移动
            /// </summary>
            FusionRegist_XCoorTransRight = 0,
            /// <summary>
            /// SPECT在左右方向上(检测器方向)，探头向左移动
            /// </summary>
            FusionRegist_XCoorTransLeft,
            /// <summary>
            /// SPECT在前后方向上，探头向下降低
            /// </summary>
            FusionRegist_YCoorTransLower,
            /// <summary>
            /// SPECT在前后方向上，探头向上提高
            /// </summary>
            FusionRegist_YCoorTransHeigher,
            /// <summary>
            /// SPECT绕X轴，顺时针旋转
            /// </summary>
            FusionRegist_XCoorRotatedCW,
            /// <summary>
            /// SPECT绕X轴，逆时针旋转
            /// </summary>
            FusionRegist_XCoorRotatedCCW,
            /// <summary>
            /// SPECT绕Y轴，顺时针旋转
            /// </summary>
            FusionRegist_YCoorRotatedCW,
            /// <summary>
            /// SPECT绕Y轴，逆时针旋转
            /// </summary>
            FusionRegist_YCoorRotatedCCW,
            /// <summary>
            /// 固旋参数的列表数量
            /// </summary>
            FusionRegist_Total_Number
        };

        /// <summary>
        /// 获取默认电机参数
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        static bool GetElectromechanicalParam(ref CalElectromechanicalParam param)
        {
            string strDefaultPara = @"..\Config\QCConfig\FusionRegist\ElectromechanicalParam.ini";
            NovelSettings_INI inihelper = new NovelSettings_INI();
            // On load failure param is left untouched, and the caller stops without writing any
            // advice.
            if (!inihelper.Load(strDefaultPara, true))
            {
                return false;
            }

            // The third argument is the fallback text, and these fallbacks equal the field
            // defaults of CalElectromechanicalParam, so keep the two in step. An empty result
            // array returns false, possibly after earlier fields were already set.
            string[] strvalue = inihelper.GetProfileString("Electromechanical", "XShiftOneCircle", "1.5");
            if (strvalue.Length == 0)
            {
                return false;
            }
            // Convert.ToSingle parses with the current culture and throws on text it cannot parse;
            // nothing here catches, so the exception reaches the caller of
            // CalSuggestedCorrActions.
            param.fXShiftOneCircle = Convert.ToSingle(strvalue[0]);
            strvalue = inihelper.GetProfileString("Electromechanical", "XDegreeOneCircle", "0.2");
            if (strvalue.Length == 0)
            {
                return false;
            }
            param.fXDegreeOneCircle = Convert.ToSingle(strvalue[0]);
            strvalue = inihelper.GetProfileString("Electromechanical", "YShiftOneCircle", "2.0");
            if (strvalue.Length == 0)
            {
                return false;
            }
            param.fYShiftOneCircle = Convert.ToSingle(strvalue[0]);
            strvalue = inihelper.GetProfileString("Electromechanical", "YDegreeOneCircle", "0.285");
            if (strvalue.Length == 0)
            {
                return false;
            }
            param.fYDegreeOneCircle = Convert.ToSingle(strvalue[0]);
           

            return true;
        }

        /// <summary>
        /// 根据平移修正值和配准修正值，计算电机控制方案建议
        /// </summary>
        /// <param name="gridData"></param>
        /// <param name="bShift">true:计算平移修正, false:计算旋转修正</param>
        /// <returns></returns>
        public static bool CalSuggestedCorrActions(ref SuggestedCorrectionsGrid gridData, bool bShift = true)
        {
            // 读取默认配准参数
            CalElectromechanicalParam electParam = new CalElectromechanicalParam();
            // Factors are read from the file on every call, not cached; if loading fails, the grid
            // is left unchanged and false is returned.
            bool bStatus = GetElectromechanicalParam(ref electParam);
            if (bStatus == false) return bStatus;

            // Shift mode divides by the per-turn shift factors and uses entries 0 to 3; rotation
            // mode divides by the per-turn degree factors and uses entries 4 to 7. Example: fXCorr
            // = 3.0 with fXShiftOneCircle = 1.5 gives 2 turns, which is positive, so
            // XCoorTransRight.
            if (bShift == true)
            {
                // X轴坐标值
                float fXCircles = CalCorrCircles(gridData.fXCorr, electParam.fXShiftOneCircle);
                // Y轴坐标值
                float fYCircles = CalCorrCircles(gridData.fYCorr, electParam.fYShiftOneCircle);

                // Anything below 1E-06 takes this branch, including exactly 0, which
                // CalCorrCircles also returns when the factor is near zero. A zero correction is
                // therefore reported as 0.000 turns in the TransLeft direction; -3.0 / 1.5 = -2
                // also lands here and prints 2.000.
                if (fXCircles < 1E-06)
                {
                    CalSuggestedCorrActions(ref gridData.strXCorrActions, fXCircles, ElectromechanicalType.FusionRegist_XCoorTransLeft);
                }
                else
                {
                    CalSuggestedCorrActions(ref gridData.strXCorrActions, fXCircles, ElectromechanicalType.FusionRegist_XCoorTransRight);
                }
                // Same threshold for Y: counts below 1E-06 pick TransHeigher, larger ones
                // TransLower.
                if (fYCircles < 1E-06)
                {
                    CalSuggestedCorrActions(ref gridData.strYCorrActions, fYCircles, ElectromechanicalType.FusionRegist_YCoorTransHeigher);
                }
                else
                {
                    CalSuggestedCorrActions(ref gridData.strYCorrActions, fYCircles, ElectromechanicalType.FusionRegist_YCoorTransLower);
                }
            }
            else
            {
                // Rotate X轴坐标值
                float fXDegree = CalCorrCircles(gridData.fXCorr, electParam.fXDegreeOneCircle);
                // Rotate Y轴坐标值
                float fYDegree = CalCorrCircles(gridData.fYCorr, electParam.fYDegreeOneCircle);

                // Rotation uses the same threshold: below 1E-06 selects the CCW entry, otherwise
                // CW. For example, fXCorr = 0.4 with fXDegreeOneCircle = 0.2 gives 2 turns and
                // XCoorRotatedCW.
                if (fXDegree < 1E-06)
                {
                    CalSuggestedCorrActions(ref gridData.strXCorrActions, fXDegree, ElectromechanicalType.FusionRegist_XCoorRotatedCCW);
                }
                else
                {
                    CalSuggestedCorrActions(ref gridData.strXCorrActions, fXDegree, ElectromechanicalType.FusionRegist_XCoorRotatedCW);
                }
                if (fYDegree < 1E-06)
                {
                    CalSuggestedCorrActions(ref gridData.strYCorrActions, fYDegree, ElectromechanicalType.FusionRegist_YCoorRotatedCCW);
                }
                else
                {
                    CalSuggestedCorrActions(ref gridData.strYCorrActions, fYDegree, ElectromechanicalType.FusionRegist_YCoorRotatedCW);
                }
            }

            // Returns true whenever the factors loaded; it does not compare the corrections with
            // the grid's thresholds.
            return true;
        }
        /// <summary>
        /// 根据默认参数，换算配准修正值对应的电机圈数
        /// </summary>
        /// <param name="fShift"></param>
        /// <param name="fOneCircleShift"></param>
        /// <returns></returns>
        static float CalCorrCircles(float fShift, float fOneCircleShift)
        {
            // Returns 0 when the factor's magnitude is at most 1E-06, so a zero factor yields 0
            // turns instead of an infinite count; otherwise it returns the signed quotient, e.g.
            // 3.0 / 1.5 = 2.
            float circleNum = 0;
            if (Math.Abs(fOneCircleShift) > 1E-06)
            {
                circleNum = fShift / fOneCircleShift;
            }

            return circleNum;
        }

        /// <summary>
        /// 计算修正的操作建议
        /// </summary>
        /// <param name="strCorrActions"></param>
        /// <param name="fCircles"></param>
        /// <param name="eType"></param>
        static void CalSuggestedCorrActions(ref string strCorrActions, float fCircles, ElectromechanicalType eType)
        {
            string electStr = Electromechanical_Action_String[(int)eType];
            // Example: entry 0 splits into "A、C顺时针旋转" and "B、D逆时针旋转"; with 2 turns, each clause is
            // followed by "2.000圈" and a newline.
            List<string> strList = new List<string>(electStr.Split('，'));
            // Resetting to null drops any earlier advice; string concatenation treats null as
            // empty, so the first append starts clean, and every line, the last included, ends
            // with Environment.NewLine.
            strCorrActions = null;
            foreach (string str in strList)
            {
                // The direction text carries the sign, so the count is printed without it. "F3"
                // follows the current culture's decimal separator.
                strCorrActions += str + Math.Abs(fCircles).ToString("F3") + "圈" + Environment.NewLine;
            }
        }
    }
}
