/*
 * Holds the data shapes of the SPECT-CT registration QC: acquisition parameters for both volumes,
 * the registration matrix, the grids bound to the panel, and per-turn motor factors.
 * FusionRegist_InputFile builds an algorithm parameter file from a FusionRegistParam by copying a
 * template line by line and replacing each recognised key line with the current value. It also
 * reads the reconstruction method from the same template. Both methods find the template under
 * AlgorithmHelper.AlgorithmNEMA_TemplatesPath and report problems through message boxes rather
 * than exceptions.
 */
using NovelPathHelper;
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using TomoRecon;

namespace NovelQAFusionRegistActivityNS
{
    /// <summary>
    /// A plain field holder written out by SaveFusionRegist_InputFile; each field maps to one key
    /// in FusionRegist_Setting_String, and any field a caller leaves unset is written with its
    /// default.
    /// </summary>
    public class FusionRegistParam
    {
        public string strCTDataFileName = "";   // 文件位置名称
        public int nCTDataType = 1;          // 数据类型：Bmp(1),Raw(2),Ushort(3),Int(4), Float(5), Char(6),BmpPrefix(7),Dcm(8), BmpParentFolder(9)
        public int nCTDataOffSet = 0;          // 跳过的文件头长度
        /// <summary>
        /// The dimension defaults describe a 512 × 512 × 512 volume for both CT and SPECT. Nothing
        /// in this file reads sizes from the image files, so callers with other data have to
        /// overwrite these fields.
        /// </summary>
        public int nCTXDimSize = 512;          // CT数据X方向长度，即列数
        public int nCTYDimSize = 512; // CT数据Y方向长度，即行数
        public int nCTFrames   = 512;  // CT数据Z方向长度，即切片数
        public float fCTPixelSizex = 0.9765625f; // CT数据X方向像素分辨率
        public float fCTPixelSizey = 0.9765625f; // CT数据Y方向像素分辨率
        public float fCTPixelSizez = 1.25f;       // CT数据Z方向像素分辨率
        public float fCTPositionx = 0.0f;     // CT的X坐标         
        public float fCTPositiony = 0.0f;      // CT的Y坐标         
        public float fCTPositionz = 0.0f;     // CT的Z坐标    

        public string strSPECTDataFileName = "";   // 文件位置名称
        public int nSPECTDataType = 1;          // 数据类型：Bmp(1),Raw(2),Ushort(3),Int(4), Float(5), Char(6),BmpPrefix(7),Dcm(8), BmpParentFolder(9)
        public int nSPECTDataOffSet = 0;      // 跳过的文件头长度
        public int nSPECTXDimSize = 512;      // SPECT数据X方向长度，即列数
        public int nSPECTYDimSize = 512;      // SPECT数据Y方向长度，即行数
        public int nSPECTFrames = 512;         // SPECT数据Z方向长度，即切片数
        public float fSPECTPixelSizex = 2.3976f;  // SPECT数据X方向像素分辨率
        public float fSPECTPixelSizey = 2.3976f;  // SPECT数据Y方向像素分辨率
        public float fSPECTPixelSizez = 2.3976f;  // SPECT数据Z方向像素分辨率
        public float fSPECTPositionx = 0.0f;  // SPECT的X坐标         
        public float fSPECTPositiony = 0.0f;  // SPECT的Y坐标         
        public float fSPECTPositionz = 0.0f;  // SPECT的Z坐标    

        /// <summary>
        /// Written under the OutputDataOffSet key.
        /// </summary>
        public int nOutputDataOffSet = 0;      // 跳过的文件头长度

        /// <summary>
        /// The field initializers supply every default.
        /// </summary>
        public FusionRegistParam()
        {
        }
    }

    /// <summary>
    /// 融合配准矩阵
    /// </summary>
    public class FusionRegistMatrix
    {
        /// <summary>
        /// The fields are named as rows and columns of a 4 × 4 layout: the 3 × 3 block in
        /// fRotated11 to fRotated33, fTransform1 to fTransform3, and the bottom row in fMatrix41 to
        /// fMatrix44. By default the rotated block is all zero and fMatrix44 alone is 1.
        /// </summary>
        public float fRotated11 = 0.0f;
        public float fRotated12 = 0.0f;
        public float fRotated13 = 0.0f;
        public float fRotated21 = 0.0f;
        public float fRotated22 = 0.0f;
        public float fRotated23 = 0.0f;
        public float fRotated31 = 0.0f;
        public float fRotated32 = 0.0f;
        public float fRotated33 = 0.0f;

        public float fTransform1 = 0.0f;
        public float fTransform2 = 0.0f;
        public float fTransform3 = 0.0f;

        public float fMatrix41 = 0.0f;
        public float fMatrix42 = 0.0f;
        public float fMatrix43 = 0.0f;
        public float fMatrix44 = 1.0f;
    }

    /// <summary>
    /// UI界面参数绑定
    /// </summary>
    public class SuggestedCorrectionsGrid
    {
        /// <summary>
        /// X 标题信息
        /// </summary>
        public string strXTitle = "";

        /// <summary>
        /// Y 标题信息
        /// </summary>
        public string strYTitle = "";

        /// <summary>
        /// Z 标题信息
        /// </summary>
        public string strZTitle = "";

        /// <summary>
        /// X 修正值
        /// </summary>
        public float fXCorr = 0.0f;

        /// <summary>
        /// Y 修正值
        /// </summary>
        public float fYCorr = 0.0f;

        /// <summary>
        /// Z 修正值
        /// </summary>
        public float fZCorr = 0.0f;

        /// <summary>
        /// X 阈值
        /// </summary>
        public float fXThre = 0.5f;

        /// <summary>
        /// Y 阈值
        /// </summary>
        public float fYThre = 0.2f;

        /// <summary>
        /// Z 阈值
        /// </summary>
        public float fZThre = 0.2f;

        /// <summary>
        /// X 修正操作
        /// </summary>
        public string strXCorrActions = "";

        /// <summary>
        /// Y 修正操作
        /// </summary>
        public string strYCorrActions = "";

        /// <summary>
        /// Z 修正操作
        /// </summary>
        public string strZCorrActions = "";
    }

    /// <summary>
    /// 整体旋转参数
    /// </summary>
    public class RegistCorrectionsGrid
    {
        /// <summary>
        /// X旋转修正值
        /// </summary>
        public float fXRotatedCorr = 0.0f;

        /// <summary>
        /// Y旋转修正值
        /// </summary>
        public float fYRotatedCorr = 0.0f;

        /// <summary>
        /// Z旋转修正值
        /// </summary>
        public float fZRotatedCorr = 0.0f;

        /// <summary>
        /// X平移修正值
        /// </summary>
        public float fXShiftCorr = 0.0f;

        /// <summary>
        /// Y平移修正值
        /// </summary>
        public float fYShiftCorr = 0.0f;

        /// <summary>
        /// Z平移修正值
        /// </summary>
        public float fZShiftCorr = 0.0f;

        /// <summary>
        /// X旋转阈值
        /// </summary>
        public float fXRotatedThre = 0.5f;

        /// <summary>
        /// Y旋转阈值
        /// </summary>
        public float fYRotatedThre = 0.2f;

        /// <summary>
        /// Z旋转阈值
        /// </summary>
        public float fZRotatedThre = 0.2f;

        /// <summary>
        /// X平移阈值
        /// </summary>
        public float fXShiftThre = 12.0f;

        /// <summary>
        /// Y平移阈值
        /// </summary>
        public float fYShiftThre = 12.0f;

        /// <summary>
        /// Z平移阈值
        /// </summary>
        public float fZShiftThre = 12.0f;
    }

    /// <summary>
    /// 定义FusionRegMent结果结构体
    /// </summary>
    public class FusionRegistResultsParam
    {
        /// <summary>
        /// 旋转修正结果表格
        /// </summary>
        public SuggestedCorrectionsGrid rotatedSuggestedGrid = new SuggestedCorrectionsGrid();

        /// <summary>
        /// 平移修正结果表格
        /// </summary>
        public SuggestedCorrectionsGrid shiftSuggestedGrid = new SuggestedCorrectionsGrid();

        /// <summary>
        /// 整体校正表格
        /// </summary>
        public RegistCorrectionsGrid registCorrGrid = new RegistCorrectionsGrid();

        /// <summary>
        /// 融合配准矩阵
        /// </summary>
        public FusionRegistMatrix fusionRegMatrix = new FusionRegistMatrix();
    }

    /// <summary>
    /// 定义FusionRegMent电机圈数参数
    /// </summary>
    public class CalElectromechanicalParam
    {
        /// <summary>
        /// CalCorrCircles divides a correction by one of these to get a turn count, e.g. 3.0 /
        /// fXShiftOneCircle = 2 turns. A value with magnitude at most 1E-06 makes it return 0.
        /// </summary>
        public float fXShiftOneCircle   = 1.5f;
        public float fXDegreeOneCircle  = 0.2f;
        public float fYShiftOneCircle   = 2.0f;
        public float fYDegreeOneCircle  = 0.285f;
    }

    /// <summary>
    /// 同机配准的输入参数
    /// </summary>
    public class FusionRegistParam_InputFile
    {
        /// <summary>
        /// 同机配准参数名称列表
        /// </summary>
        public static readonly string[] FusionRegist_Setting_String = new string[] {
            "CTFileName:= ",            
            "CTDataType:= ",            // Bmp(1),Raw(2),Ushort(3),Int(4), Float(5), Char(6),BmpPrefix(7),Dcm(8), BmpParentFolder(9)
            "CTDataOffSet:= ",          // 跳过的文件头长度
            "CTXDimSize:= ",            // CT数据X方向长度，即列数
            "CTYDimSize:= ",            // CT数据Y方向长度，即行数
            "CTFrames:= ",            // CT数据Z方向长度，即切片数
            "CTPixelSizex:= ",             // CT数据X方向像素分辨率
            "CTPixelSizey:= ",             // CT数据Y方向像素分辨率
            "CTPixelSizez:= ",            // CT数据Z方向像素分辨率
            "CTPositionx:= ",             // CT的X坐标         
            "CTPositiony:= ",            // CT的Y坐标         
            "CTPositionz:= ",            // CT的Z坐标    
            "SPECTFileName:= ",
            "SPECTDataType:= ",            // 数据类型：Bmp(1),Raw(2),Ushort(3),Int(4), Float(5), Char(6),BmpPrefix(7),Dcm(8), BmpParentFolder(9)
            "SPECTDataOffSet:= ",       // 跳过的文件头长度
            "SPECTXDimSize:= ",             // SPECT数据X方向长度，即列数
            "SPECTYDimSize:= ",             // SPECT数据Y方向长度，即行数
            "SPECTFrames:= ",             // SPECT数据Z方向长度，即切片数
            "SPECTPixelSizex:= ",             // SPECT数据X方向像素分辨率
            "SPECTPixelSizey:= ",            // SPECT数据Y方向像素分辨率
            "SPECTPixelSizez:= ",             // SPECT数据Z方向像素分辨率
            "SPECTPositionx:= ",              // SPECT的X坐标         
            "SPECTPositiony:= ",             // SPECT的Y坐标         
            "SPECTPositionz:= ",              // SPECT的Z坐标  
            "OutputDataOffSet:= "         // 跳过的文件头长度
        };

        /// <summary>
        /// 同机配准类型列表
        /// </summary>
        private enum FusionRegist_Setting
        {
            /// <summary>
            /// Each member's value is the index of its key in FusionRegist_Setting_String.
            /// SaveFusionRegist_InputFile casts the found index straight to this enum, so inserting
            /// or reordering a key in one list without the other writes a value under the wrong
            /// key.
            /// </summary>
            FusionRegist_CTDataFileName = 0,      
            FusionRegist_CTDataType,             
            FusionRegist_CTDataOffSet,          
            FusionRegist_CTXDimSize,          
            FusionRegist_CTYDimSize,         
            FusionRegist_CTFrames,         
            FusionRegist_CTPixelSizex,           
            FusionRegist_CTPixelSizey,         
            FusionRegist_CTPixelSizez,         
            FusionRegist_CTPositionx,             
            FusionRegist_CTPositiony,           
            FusionRegist_CTPositionz,         
            FusionRegist_SPECTDataFileName, 
            FusionRegist_SPECTDataType,        
            FusionRegist_SPECTDataOffSet,    
            FusionRegist_SPECTXDimSize,          
            FusionRegist_SPECTYDimSize,         
            FusionRegist_SPECTFrames,         
            FusionRegist_SPECTPixelSizex,           
            FusionRegist_SPECTPixelSizey,         
            FusionRegist_SPECTPixelSizez,         
            FusionRegist_SPECTPositionx,             
            FusionRegist_SPECTPositiony,           
            FusionRegist_SPECTPositionz,     
            FusionRegist_OutputDataOffSet,        
            FusionRegist_Total_Number               // 融合配准参数数量25
        };

        /// <summary>
        /// 保存融合配准参数文件
        /// </summary>
        /// <param name="strFilePath"></param>
        /// <param name="param"></param>
        /// <returns></returns>
        public static bool SaveFusionRegist_InputFile(string strFilePath,FusionRegistParam param)
        {
            // The template path is fixed; strFilePath only names the output, which is created or
            // overwritten.
            string strFileName = AlgorithmHelper.AlgorithmNEMA_TemplatesPath + @"\FusionRegist_Template.par";
 
            // A missing template shows a message and returns false before the output file is
            // touched.
            if (!File.Exists(strFileName))
            {
                MessageBox.Show("同机配准模板参数文件不存在");
                return false;
            }

            // Both streams are opened inside the try, so a missing output directory or an
            // unreadable template is reported like any other I/O error.
            try
            {
                // Reads the template as UTF-8, as GetReconType does; the writer uses StreamWriter's
                // default UTF-8, so copied text keeps its characters.
                using (StreamReader sr = new StreamReader(strFileName, Encoding.GetEncoding("UTF-8")))
                {
                    // The output is opened only after the template has opened, and it is written
                    // from the start. If an exception occurs mid-copy, the file holds only the
                    // lines written so far.
                    using (StreamWriter sw = new StreamWriter(strFilePath))
                    {
                        string strLine = "";
                        while (!sr.EndOfStream)
                        {
                            bool bUpdateWrite = false;

                            strLine = sr.ReadLine();
                            // Only spaces are trimmed, so a key preceded by a tab is not
                            // recognised and its line is copied unchanged.
                            string strContent = strLine.Trim(' ');
                            // Finds the first key that the trimmed line starts with. Each key
                            // includes the space after ":=", so "CTXDimSize:=256;" without that
                            // space does not match.
                            int nFindIndex = Array.FindIndex(FusionRegist_Setting_String, 0,
                                str => strContent.Contains(str) && strContent.StartsWith(str));
                            // A matched line is rewritten as key, value and ";\n". For example, "
                            // CTXDimSize:= 256; // cols" becomes "CTXDimSize:= 512;" with the
                            // default param, losing the indentation and everything after the key.
                            if (nFindIndex != -1)
                            {
                                bUpdateWrite = true;
                                sw.Write(FusionRegist_Setting_String[nFindIndex]);

                                switch ((FusionRegist_Setting)nFindIndex)
                                {
                                    case FusionRegist_Setting.FusionRegist_CTDataFileName://CtFile
                                        sw.Write(param.strCTDataFileName);
                                        break;
                                    case FusionRegist_Setting.FusionRegist_CTDataType:
                                        // Integers go through StreamWriter.Write(int), which
                                        // formats with the writer's culture; whole positive
                                        // numbers come out as plain digits, e.g. 512.
                                        sw.Write(param.nCTDataType);
                                        break;
                                    case FusionRegist_Setting.FusionRegist_CTDataOffSet:
                                        sw.Write(param.nCTDataOffSet);
                                        break;
                                    case FusionRegist_Setting.FusionRegist_CTXDimSize:
                                        sw.Write(param.nCTXDimSize);
                                        break;
                                    case FusionRegist_Setting.FusionRegist_CTYDimSize:
                                        sw.Write(param.nCTYDimSize);
                                        break;
                                    case FusionRegist_Setting.FusionRegist_CTFrames:
                                        sw.Write(param.nCTFrames);
                                        break;
                                    case FusionRegist_Setting.FusionRegist_CTPixelSizex:
                                        // F9 always gives nine decimals, e.g. 1.25 becomes
                                        // "1.250000000", always with a decimal point.
                                        sw.Write(string.Format(CultureInfo.InvariantCulture, "{0:F9}", param.fCTPixelSizex));
                                        break;
                                    case FusionRegist_Setting.FusionRegist_CTPixelSizey:
                                        sw.Write(string.Format(CultureInfo.InvariantCulture, "{0:F9}", param.fCTPixelSizey));
                                        break;
                                    case FusionRegist_Setting.FusionRegist_CTPixelSizez:
                                        sw.Write(string.Format(CultureInfo.InvariantCulture, "{0:F9}", param.fCTPixelSizez));
                                        break;
                                    case FusionRegist_Setting.FusionRegist_CTPositionx:
                                        // Positions use the same invariant F9 format, so negative
                                        // values keep a "-" sign and a "." separator whatever the
                                        // machine's culture.
                                        sw.Write(string.Format(CultureInfo.InvariantCulture, "{0:F9}", param.fCTPositionx));
                                        break;
                                    case FusionRegist_Setting.FusionRegist_CTPositiony:
                                        sw.Write(string.Format(CultureInfo.InvariantCulture, "{0:F9}", param.fCTPositiony));
                                        break;
                                    case FusionRegist_Setting.FusionRegist_CTPositionz:
                                        sw.Write(string.Format(CultureInfo.InvariantCulture, "{0:F9}", param.fCTPositionz));
                                        break;
                                    case FusionRegist_Setting.FusionRegist_SPECTDataFileName:  //SpectFile
                                        sw.Write(param.strSPECTDataFileName);
                                        break;
                                    case FusionRegist_Setting.FusionRegist_SPECTDataType:
                                        sw.Write(param.nSPECTDataType);
                                        break;
                                    case FusionRegist_Setting.FusionRegist_SPECTDataOffSet:
                                        sw.Write(param.nSPECTDataOffSet);
                                        break;
                                    case FusionRegist_Setting.FusionRegist_SPECTXDimSize:
                                        sw.Write(param.nSPECTXDimSize);
                                        break;
                                    case FusionRegist_Setting.FusionRegist_SPECTYDimSize:
                                        sw.Write(param.nSPECTYDimSize);
                                        break;
                                    case FusionRegist_Setting.FusionRegist_SPECTFrames:
                                        sw.Write(param.nSPECTFrames);
                                        break;
                                    case FusionRegist_Setting.FusionRegist_SPECTPixelSizex:
                                        sw.Write(string.Format(CultureInfo.InvariantCulture, "{0:F9}", param.fSPECTPixelSizex));
                                        break;
                                    case FusionRegist_Setting.FusionRegist_SPECTPixelSizey:
                                        sw.Write(string.Format(CultureInfo.InvariantCulture, "{0:F9}", param.fSPECTPixelSizey));
                                        break;
                                    case FusionRegist_Setting.FusionRegist_SPECTPixelSizez:
                                        sw.Write(string.Format(CultureInfo.InvariantCulture, "{0:F9}", param.fSPECTPixelSizez));
                                        break;
                                    case FusionRegist_Setting.FusionRegist_SPECTPositionx:
                                        sw.Write(string.Format(CultureInfo.InvariantCulture, "{0:F9}", param.fSPECTPositionx));
                                        break;
                                    case FusionRegist_Setting.FusionRegist_SPECTPositiony:
                                        sw.Write(string.Format(CultureInfo.InvariantCulture, "{0:F9}", param.fSPECTPositiony));
                                        break;
                                    case FusionRegist_Setting.FusionRegist_SPECTPositionz:
                                        sw.Write(string.Format(CultureInfo.InvariantCulture, "{0:F9}", param.fSPECTPositionz));
                                        break;
                                    case FusionRegist_Setting.FusionRegist_OutputDataOffSet:
                                        sw.Write(param.nOutputDataOffSet);
                                        break;

                                    // Every index FindIndex can return, 0 to 24, has a case above,
                                    // so every matched line gets a value.
                                    default:
                                        break;
                                }
                                // Replaced lines end with a bare "\n", while copied lines use
                                // WriteLine and therefore the writer's NewLine, which is "\r\n" by
                                // default on Windows.
                                sw.Write(";\n");
                            }
                            // Unmatched lines, comments and blank lines included, are copied with
                            // their original spacing.
                            if (!bUpdateWrite)
                            {
                                sw.WriteLine(strLine);
                            }
                        }
                        sw.Flush();
                        sw.Close();

                        sr.Close();
                    }
                }

                // True means every template line was processed. It does not check that each key
                // appeared in the template, so a key missing there is simply not written.
                return true;
            }
            catch (Exception ex)
            {
                // Any exception from opening, reading or writing ends here; the message box is the
                // only report, and the caller just sees false.
                MessageBox.Show(string.Format(@"同机配准参数文件读写异常，{0:S}", ex.Message));
                return false;
            }
        }

        /// <summary>
        /// 读取重建类型
        /// </summary>
        /// <returns></returns>
        public static NMTomoReconType GetReconType()
        {
            // The default of an enum is its zero value, which is returned when the template is
            // missing, lacks the key or fails to parse.
            NMTomoReconType reconType = default(NMTomoReconType);
            string strFileName = AlgorithmHelper.AlgorithmNEMA_TemplatesPath + @"\FusionRegist_Template.par";
            // This check shows its own message and returns the default before the try is entered.
            if (!File.Exists(strFileName))
            {
                MessageBox.Show("SPECT-CT配准精度算法模板参数文件不存在");
                return reconType;
            }

            try
            {
                using (StreamReader sr = new StreamReader(strFileName, Encoding.GetEncoding("UTF-8")))
                {
                    string strLine = "";
                    while (!sr.EndOfStream)
                    {
                        strLine = sr.ReadLine();
                        string strContent = strLine.Trim(' ');
                        // Unlike the keys in FusionRegist_Setting_String, this key needs no space
                        // after ":=", so both "ReconMehod:=2;" and "ReconMehod:= 2;" match.
                        if (strContent.Contains("ReconMehod:=") && strContent.StartsWith("ReconMehod:="))
                        {
                            // MidStrEx receives the untrimmed line with ":=" and ";" as
                            // delimiters. Its result, trimmed of spaces, must parse as an Int32;
                            // otherwise Convert.ToInt32 throws, the catch below shows a message,
                            // and the default is returned.
                            int nMode = Convert.ToInt32(TomoReconParam2Proto.MidStrEx(strLine, ":=", ";").Trim(' '));
                            // An enum cast accepts any integer, so a number with no matching
                            // NMTomoReconType member still comes back as that numeric value.
                            reconType = (NMTomoReconType)nMode;
                            // Only the first matching line counts.
                            break;
                        }
                    }
                    sr.Close();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format(@"SPECT-CT配准精度算法参数文件读取异常，{0:S}", ex.Message));
                return reconType;
            }

            return reconType;
        }
    }
}
