/*
 * Builds the parameter messages for tomographic and MPH reconstruction from fixed template files
 * under AlgorithmHelper.AlgorithmNEMA_TemplatesPath. Each public entry point first fills a filter
 * block from Filter_Template.par. It then fills a method-specific block: the FBP or OSEM template
 * for the tomo message, or MPH_Recon_Template.ini for the MPH message. It also attaches freshly
 * constructed attenuation and scatter correction blocks. Every template reader runs the same loop:
 * trim spaces, match the line start against a key-string table, cast the match index to the
 * setting enum, cut the value out with MidStrEx and convert it. A missing file or any exception
 * during the read makes a reader log to Debug and Console and return false, while the public
 * methods stamp a recon ID from the current time and the shared static Random.
 */
using NovelPathHelper;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace NovelQAFusionRegistActivityNS
{
    /// <summary>
    /// Holds no instance state: every member is static, and the only shared field is m_random,
    /// which both public methods use for recon IDs.
    /// </summary>
    public class TomoReconParam2Proto
    {
        /// <summary>
        /// 将重建参数解析成ProtocolBuffer结构
        /// </summary>
        /// <param name="reconProto"></param>
        public static bool ParseReconParam2ProtocolBuffer(TomoRecon.NMTomoReconType reconType, ref TomoReconParam_Proto_Ex reconProto)
        {
            // Because reconProto is passed by ref, a null argument is replaced and the new object
            // is handed back to the caller; when the method later returns false, the caller still
            // holds this partly filled object.
            if (reconProto == null) { reconProto = new TomoReconParam_Proto_Ex(); }

            // The S specifier has no effect on a string argument, so the ID is "PHReconID_", a
            // 17-digit local timestamp down to milliseconds, "_", and a non-negative Random.Next()
            // value; the random part separates IDs made within the same millisecond unless both
            // draws are equal.
            reconProto.ReconID = string.Format("PHReconID_{0:S}_{1:D}", DateTime.Now.ToString("yyyyMMddHHmmssfff"), m_random.Next());
            // These are fixed literals: both correction flags are false here whatever the AcParam
            // and ScParam blocks below contain.
            reconProto.Manufacture = "Manufacture";
            reconProto.EnableAC = false;
            reconProto.EnableSC = false;
            reconProto.EnableCardiacReOrientation = false;
            //-------------------------------------------------------
            //滤波校正
            TomoRecon.FilterParam filterParam = new TomoRecon.FilterParam();
            FilterParam_Proto filterProto = new FilterParam_Proto();
            // The boolean from ParseFilterParam is not checked here: if the filter template is
            // missing or a value fails to convert, filterParam keeps its constructor defaults plus
            // whatever lines were read before the failure, and those are what get copied into
            // filterProto.
            ParseFilterParam(ref filterParam);
            ParseFilterProto(ref filterProto, filterParam);
            reconProto.FilterParam = filterProto;
            //衰减校正参数
            AttenCorrectionParam_Proto attenProto = new AttenCorrectionParam_Proto();
            // Attenuation and scatter blocks are assigned as freshly constructed messages, so the
            // outgoing structure has both sub-blocks present even though nothing is read into
            // them.
            reconProto.AcParam = attenProto;

            //散射校正参数
            EnergyScatterCorrectionParam_Proto energyProto = new EnergyScatterCorrectionParam_Proto();
            reconProto.ScParam = energyProto;

            // Only FBP and OSEM load a template. Any other reconType goes to ParseNovelSharpParam,
            // which changes nothing, so ReconType, FBPParam and OSEMParam keep whatever the
            // incoming object held (unset on a freshly created one) and the method returns true.
            switch (reconType)
            {
                case TomoRecon.NMTomoReconType.FBP_RECON_METHOD:
                    {
                        // A false from the FBP path ends the method with false; by then reconProto
                        // already carries the new ReconID, the filter and correction blocks, and
                        // ReconType "FBP".
                        if (!ParseFBPParam(ref reconProto)) { return false; }
                        break;
                    }
                case TomoRecon.NMTomoReconType.OSEM_RECON_METHOD:
                    {
                        // Same early return as the FBP branch; here ReconType "OSEM" and an empty
                        // FBPParam are already in place when the template read fails.
                        if (!ParseOSEMParam(ref reconProto)) { return false; }

                        break;
                    }
                default:
                    {
                        ParseNovelSharpParam(ref reconProto);
                        break;
                    }
            }
            //---------------------------------------------------
            return true;
        }

        /// <summary>
        /// 生成FBP重建参数
        /// </summary>
        /// <param name="reconProto"></param>
        /// <returns></returns>
        private static bool ParseFBPParam(ref TomoReconParam_Proto_Ex reconProto)
        {
            // This overload takes the whole message; the call with a TomoRecon.FBPReconParam
            // argument further down resolves by argument type to the template reader of the same
            // name.
            reconProto.ReconType = "FBP";
            //-------------------------------------------------------
            //FBP重建参数
            TomoRecon.FBPReconParam fbpParam = new TomoRecon.FBPReconParam();
            FBPReconParam_Proto fbpProto = new FBPReconParam_Proto();
            // On a template failure FBPParam and OSEMParam keep their previous values, while
            // ReconType has already been set to "FBP".
            if (!ParseFBPParam(ref fbpParam)) { return false; }
            ParseFBPProto(ref fbpProto, fbpParam);
            reconProto.FBPParam = fbpProto;
            //OSEM参数为空，保持参数完整性
            reconProto.OSEMParam = new OSEMReconParam_Proto();
            return true;
        }
        /// <summary>
        /// 生成OSEM重建参数
        /// </summary>
        /// <param name="reconProto"></param>
        /// <returns></returns>
        private static bool ParseOSEMParam(ref TomoReconParam_Proto_Ex reconProto)
        {
            // Mirrors the FBP path with the roles swapped: FBPParam is replaced by an empty
            // message before the template is read, so after a failed OSEM read FBPParam is already
            // empty and OSEMParam keeps its previous value.
            reconProto.ReconType = "OSEM";
            //FBP参数为空，保持参数完整性
            reconProto.FBPParam = new FBPReconParam_Proto();
            //-------------------------------------------------------
            //OSEM重建参数
            TomoRecon.OSEMReconParam osemParam = new TomoRecon.OSEMReconParam();
            OSEMReconParam_Proto osemProto = new OSEMReconParam_Proto();
            // Resolves by its TomoRecon.OSEMReconParam argument to the OSEM template reader, not
            // to this method.
            if (!ParseOSEMParam(ref osemParam)) { return false; }
            ParseOSEMProto(ref osemProto, osemParam);
            reconProto.OSEMParam = osemProto;
            return true;
        }


        /// <summary>
        /// MPH 暂时没有实现敏锐重建
        /// </summary>
        /// <param name="reconProto"></param>
        /// <returns></returns>
        private static bool ParseNovelSharpParam(ref TomoReconParam_Proto_Ex reconProto)
        {
            // Returns true without touching reconProto, and its result is not used by the switch
            // that calls it.
            return true;
        }
        /// <summary>
        /// 初始化滤波文件参数
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        private static bool ParseFilterParam(ref TomoRecon.FilterParam param)
        {
            // Both callers in this class pass a new instance, so this guard only matters for a
            // null argument, which would be replaced and handed back through ref.
            if (param == null) { param = new TomoRecon.FilterParam(); }

            // The path is built by plain string concatenation with a Windows-style backslash and a
            // fixed relative file name.
            string paramPath = NovelPathHelper.AlgorithmHelper.AlgorithmNEMA_TemplatesPath + @"\Recon\Filter_Template.par";

            // A missing file is reported to both Debug and Console and yields false before any
            // field of param is touched.
            if (!System.IO.File.Exists(paramPath))
            {
                Debug.WriteLine("滤波模板参数文件不存在，读取路径为：" + paramPath);
                Console.WriteLine("滤波模板参数文件不存在，读取路径为：" + paramPath);
                return false;
            }
            try
            {
                // Encoding.Default is the platform's default encoding, so any non-ASCII text in
                // the template, such as file names, has to be saved in that encoding to be read
                // back correctly.
                using (System.IO.StreamReader sr = new System.IO.StreamReader(paramPath, Encoding.Default))
                {
                    string line = "";
                    // Filter and FBP templates write values as key := value; and MidStrEx takes
                    // the text between the first ":=" and the next ";".
                    string parseFlagStr = @":=";
                    string parseEndFlagStr = @";";
                    while (!sr.EndOfStream)
                    {
                        line = sr.ReadLine();
                        // Only spaces are trimmed; a line indented with tabs starts with no key
                        // and is skipped.
                        string trimmedLine = line.Trim(' ');
                        // StartsWith already implies Contains, so this is a prefix test. FindIndex
                        // returns the first table entry that prefixes the line, so if one key is a
                        // prefix of a longer key the earlier array position wins. The index is
                        // cast straight to Filter_SETTING, which relies on that enum's values
                        // matching the positions in FILTER_SETTING_STRING one for one.
                        int iEntryIndex = Array.FindIndex(TomoRecon.FilterParam_InputFile.FILTER_SETTING_STRING, 0, strItem => trimmedLine.Contains(strItem) && trimmedLine.StartsWith(strItem));
                        // Lines that start with no key, such as blank or comment lines, are
                        // ignored; a key that appears more than once is applied each time, so its
                        // last occurrence sets the field.
                        if (iEntryIndex == -1) { continue; }

                        switch ((TomoRecon.FilterParam_InputFile.Filter_SETTING)iEntryIndex)
                        {
                            case TomoRecon.FilterParam_InputFile.Filter_SETTING.ORIGNIAL_FILE:
                                {// 原始数据文件名
                                    // Values are cut from the raw line, not the trimmed one, and
                                    // then space-trimmed. Example: "<key> := data.bin ;" gives
                                    // "data.bin". A line lacking ":=" or ";" gives an empty
                                    // string, which a string field simply stores.
                                    param.strOrigFileName = MidStrEx(line, parseFlagStr, parseEndFlagStr).Trim(' ');
                                    break;
                                }
                            case TomoRecon.FilterParam_InputFile.Filter_SETTING.OUTPUT_FILE:
                                {//输出数据文件名
                                    param.strOutputFileName = MidStrEx(line, parseFlagStr, parseEndFlagStr).Trim(' ');
                                    break;
                                }
                            case TomoRecon.FilterParam_InputFile.Filter_SETTING.OUTPUT_KERNEL_FILE:
                                {//输出滤波器文件名
                                    param.strOutputKernelName = MidStrEx(line, parseFlagStr, parseEndFlagStr).Trim(' ');
                                    break;
                                }
                            case TomoRecon.FilterParam_InputFile.Filter_SETTING.ORIGINAL_DATATYPE:
                                {//原始数据类型
                                    // Convert.ToInt32 accepts surrounding whitespace and a sign
                                    // but throws on an empty or non-integer value or one outside
                                    // int range. That exception leaves the loop and the method
                                    // returns false, with the fields from earlier lines already
                                    // set.
                                    param.nOrigDataType = Convert.ToInt32((MidStrEx(line, parseFlagStr, parseEndFlagStr).Trim(' ')));
                                    break;
                                }
                            case TomoRecon.FilterParam_InputFile.Filter_SETTING.ORIGINAL_DATAOFFSET:
                                {//原始数据头偏移量
                                    param.nOrigDataOffSet = Convert.ToInt32((MidStrEx(line, parseFlagStr, parseEndFlagStr).Trim(' ')));
                                    break;
                                }
                            case TomoRecon.FilterParam_InputFile.Filter_SETTING.FILTERED_DATAOFFSET:
                                {//滤波输出数据头偏移量
                                    param.nFilteredDataOffSet = Convert.ToInt32((MidStrEx(line, parseFlagStr, parseEndFlagStr).Trim(' ')));
                                    break;
                                }
                            case TomoRecon.FilterParam_InputFile.Filter_SETTING.KERNEL_DATAOFFSET:
                                {//输出滤波器头偏移量
                                    param.nKernelDataOffSet = Convert.ToInt32((MidStrEx(line, parseFlagStr, parseEndFlagStr).Trim(' ')));
                                    break;
                                }
                            case TomoRecon.FilterParam_InputFile.Filter_SETTING.X_DIMEMSION_SIZE:
                                {//x维数据指数
                                    param.nXDimSize = Convert.ToInt32((MidStrEx(line, parseFlagStr, parseEndFlagStr).Trim(' ')));
                                    break;
                                }
                            case TomoRecon.FilterParam_InputFile.Filter_SETTING.Y_DIMEMSION_SIZE:
                                {//y维度数据指数
                                    param.nYDimSize = Convert.ToInt32((MidStrEx(line, parseFlagStr, parseEndFlagStr).Trim(' ')));
                                    break;
                                }
                            case TomoRecon.FilterParam_InputFile.Filter_SETTING.Z_DIMEMSION_SIZE:
                                {//z维度数据指数
                                    param.nZDimSize = Convert.ToInt32((MidStrEx(line, parseFlagStr, parseEndFlagStr).Trim(' ')));
                                    break;
                                }
                            case TomoRecon.FilterParam_InputFile.Filter_SETTING.PIXEL_SIZE_IN_X:
                                {//X维数据单体素大小【cm】
                                    // Convert.ToSingle parses with the current culture, so the
                                    // template's decimal separator has to match it; under a
                                    // culture where "." is a group separator, "0.5" parses as 5
                                    // rather than one half.
                                    param.fPixelSize_x = Convert.ToSingle((MidStrEx(line, parseFlagStr, parseEndFlagStr).Trim(' ')));
                                    break;
                                }
                            case TomoRecon.FilterParam_InputFile.Filter_SETTING.PIXEL_SIZE_IN_Y:
                                {//Y维度数据单体素大小【cm】
                                    param.fPixelSize_Y = Convert.ToSingle((MidStrEx(line, parseFlagStr, parseEndFlagStr).Trim(' ')));
                                    break;
                                }
                            case TomoRecon.FilterParam_InputFile.Filter_SETTING.SLICE_THICKNESS:
                                {//切片厚度 = Z方向单体素大小【cm】
                                    param.fSliceThickness = Convert.ToSingle((MidStrEx(line, parseFlagStr, parseEndFlagStr).Trim(' ')));
                                    break;
                                }
                            case TomoRecon.FilterParam_InputFile.Filter_SETTING.TYPE:
                                {//空间转频域还是频域转空间数据
                                    param.nType = Convert.ToInt32((MidStrEx(line, parseFlagStr, parseEndFlagStr).Trim(' ')));
                                    break;
                                }
                            case TomoRecon.FilterParam_InputFile.Filter_SETTING.FILTER_TYPE_F:
                                {//原始图像方向平滑滤波类型
                                    param.nFilterTypeF = Convert.ToInt32((MidStrEx(line, parseFlagStr, parseEndFlagStr).Trim(' ')));
                                    break;
                                }
                            case TomoRecon.FilterParam_InputFile.Filter_SETTING.FILTER_TYPE_S:
                                {//矢状面方向平滑滤波类型
                                    param.nFilterTypeS = Convert.ToInt32((MidStrEx(line, parseFlagStr, parseEndFlagStr).Trim(' ')));
                                    break;
                                }
                            case TomoRecon.FilterParam_InputFile.Filter_SETTING.CUTOFF:
                                {//截止频率
                                    param.fCutOff = Convert.ToSingle((MidStrEx(line, parseFlagStr, parseEndFlagStr).Trim(' ')));
                                    break;
                                }
                            case TomoRecon.FilterParam_InputFile.Filter_SETTING.ORDER:
                                {//滤波截止速度【阶数不同，速度不同】
                                    param.nOrder = Convert.ToInt32((MidStrEx(line, parseFlagStr, parseEndFlagStr).Trim(' ')));
                                    break;
                                }
                            case TomoRecon.FilterParam_InputFile.Filter_SETTING.FWHM:
                                {//FWHIM参数
                                    param.nFWHM = Convert.ToInt32((MidStrEx(line, parseFlagStr, parseEndFlagStr).Trim(' ')));
                                    break;
                                }
                            case TomoRecon.FilterParam_InputFile.Filter_SETTING.XSIZE:
                                {//X方向大小
                                    param.nXSize = Convert.ToInt32((MidStrEx(line, parseFlagStr, parseEndFlagStr).Trim(' ')));
                                    break;
                                }
                            case TomoRecon.FilterParam_InputFile.Filter_SETTING.YSIZE:
                                {//Y方向大小
                                    param.nYSize = Convert.ToInt32((MidStrEx(line, parseFlagStr, parseEndFlagStr).Trim(' ')));
                                    break;
                                }
                            case TomoRecon.FilterParam_InputFile.Filter_SETTING.ZSIZE:
                                {//Z方向大小
                                    param.nZSize = Convert.ToInt32((MidStrEx(line, parseFlagStr, parseEndFlagStr).Trim(' ')));
                                    break;
                                }
                            default:
                                // An index with no case here skips to the next line; continue
                                // applies to the enclosing while loop, not to the switch.
                                continue;
                        }
                    }
                    sr.Close();
                }
            }
            catch (Exception ex)
            {
                // Any exception from reading or converting ends up here; fields assigned before
                // the failing line stay set on param, and the caller receives false.
                Debug.WriteLine(@"读取滤波参数文件错误，异常信息为：" + ex.ToString());
                Console.WriteLine(@"读取滤波参数文件错误，异常信息为：" + ex.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Copies the parsed filter values field by field. The output file name, kernel file name
        /// and the filtered and kernel data offsets that ParseFilterParam reads are not carried
        /// into the proto. A null proto is replaced through ref, and a null param leaves proto with
        /// its current contents.
        /// </summary>
        private static void ParseFilterProto(ref FilterParam_Proto proto, TomoRecon.FilterParam param)
        {
            if (proto == null) { proto = new FilterParam_Proto(); }

            if (param == null) { return; }
            proto.StrOrigFileName = param.strOrigFileName;
            proto.NOrigDataType = param.nOrigDataType;
            proto.NOrigDataOffSet = param.nOrigDataOffSet;
            proto.NXDimSize = param.nXDimSize;
            proto.NYDimSize = param.nYDimSize;
            proto.NZDimSize = param.nZDimSize;
            proto.FPixelSizeX = param.fPixelSize_x;
            proto.FPixelSizeY = param.fPixelSize_Y;
            proto.FSliceThickness = param.fSliceThickness;
            proto.NType = param.nType;
            proto.NFilterTypeF = param.nFilterTypeF;
            proto.NFilterTypeS = param.nFilterTypeS;
            proto.FCutOff = param.fCutOff;
            proto.NOrder = param.nOrder;
            proto.NFWHM = param.nFWHM;
            proto.NXSize = param.nXSize;
            proto.NYSize = param.nYSize;
            proto.NZSize = param.nZSize;
        }

        /// <summary>
        /// 初始化FBP重建参数
        /// </summary>
        /// <param name="fbpParam"></param>
        /// <returns></returns>
        private static bool ParseFBPParam(ref TomoRecon.FBPReconParam fbpParam)
        {
            // Follows the same read loop and failure rules as ParseFilterParam; only the template
            // file, key table and target fields differ.
            if (fbpParam == null) { fbpParam = new TomoRecon.FBPReconParam(); }

            // FBP_Recon_Template.par uses the same ":=" ... ";" layout as the filter template.
            string paramPath = NovelPathHelper.AlgorithmHelper.AlgorithmNEMA_TemplatesPath + @"\Recon\FBP_Recon_Template.par";

            if (!System.IO.File.Exists(paramPath))
            {
                Debug.WriteLine("FBP模板参数文件不存在，读取路径为：" + paramPath);
                Console.WriteLine("FBP模板参数文件不存在，读取路径为：" + paramPath);
                return false;
            }
            try
            {
                using (System.IO.StreamReader sr = new System.IO.StreamReader(paramPath, Encoding.Default))
                {
                    string line = "";
                    string parseFlagStr = @":=";
                    string parseEndFlagStr = @";";
                    while (!sr.EndOfStream)
                    {
                        line = sr.ReadLine();
                        string trimmedLine = line.Trim(' ');
                        // Same prefix lookup as the filter reader; the match index must line up
                        // with FBP_RECON_SETTING for the cast below to pick the right case.
                        int iEntryIndex = Array.FindIndex(TomoRecon.FBPReconParam_InputFile.FBP_RECON_SETTING_STRING, 0, strItem => trimmedLine.Contains(strItem) && trimmedLine.StartsWith(strItem));
                        if (iEntryIndex == -1) { continue; }

                        switch ((TomoRecon.FBPReconParam_InputFile.FBP_RECON_SETTING)iEntryIndex)
                        {
                            case TomoRecon.FBPReconParam_InputFile.FBP_RECON_SETTING.SINOGRAM_FILENAME:
                                {// 投影数据文件名
                                    fbpParam.strProjectionFileName = MidStrEx(line, parseFlagStr, parseEndFlagStr).Trim(' ');
                                    break;
                                }
                            case TomoRecon.FBPReconParam_InputFile.FBP_RECON_SETTING.IMAGE_FILENAME:
                                {//输出图像文件名
                                    fbpParam.strOutputImageFileName = MidStrEx(line, parseFlagStr, parseEndFlagStr).Trim(' ');
                                    break;
                                }
                            case TomoRecon.FBPReconParam_InputFile.FBP_RECON_SETTING.X_DIMENSION:
                                {//投影文件X维度
                                    fbpParam.nPrjXDimSize = Convert.ToInt32((MidStrEx(line, parseFlagStr, parseEndFlagStr).Trim(' ')));
                                    break;
                                }
                            case TomoRecon.FBPReconParam_InputFile.FBP_RECON_SETTING.Z_DIMENSION:
                                {//投影文件Z维度
                                    fbpParam.nPrjZDimSize = Convert.ToInt32((MidStrEx(line, parseFlagStr, parseEndFlagStr).Trim(' ')));
                                    break;
                                }
                            case TomoRecon.FBPReconParam_InputFile.FBP_RECON_SETTING.NUMBER_OF_VIEWS:
                                {//投影视图数
                                    fbpParam.nNumOfPrjViews = Convert.ToInt32((MidStrEx(line, parseFlagStr, parseEndFlagStr).Trim(' ')));
                                    break;
                                }
                            case TomoRecon.FBPReconParam_InputFile.FBP_RECON_SETTING.NUM_OF_GATES:
                                {//周期门数目
                                    fbpParam.nNumOfGates = Convert.ToInt32((MidStrEx(line, parseFlagStr, parseEndFlagStr).Trim(' ')));
                                    break;
                                }
                            case TomoRecon.FBPReconParam_InputFile.FBP_RECON_SETTING.PRJ_DATATYPE:
                                {//输入投影文件数据类型
                                    fbpParam.nPrjDataType = Convert.ToInt32((MidStrEx(line, parseFlagStr, parseEndFlagStr).Trim(' ')));
                                    break;
                                }
                            case TomoRecon.FBPReconParam_InputFile.FBP_RECON_SETTING.PRJ_DATAOFFSET:
                                {//投影文件头偏移
                                    // The two header offsets use Convert.ToUInt64, so a negative
                                    // value throws OverflowException and fails the read, while
                                    // values above int range are accepted.
                                    fbpParam.nPrjDataOffSet = Convert.ToUInt64((MidStrEx(line, parseFlagStr, parseEndFlagStr).Trim(' ')));
                                    break;
                                }
                            case TomoRecon.FBPReconParam_InputFile.FBP_RECON_SETTING.IMG_DATAOFFSET:
                                {//输出图像头偏移
                                    fbpParam.nOutputDataOffSet = Convert.ToUInt64((MidStrEx(line, parseFlagStr, parseEndFlagStr).Trim(' ')));
                                    break;
                                }
                            case TomoRecon.FBPReconParam_InputFile.FBP_RECON_SETTING.PRJ_BIN_SIZE:
                                {//投影bin大小
                                    fbpParam.fPrjBinSize = Convert.ToSingle((MidStrEx(line, parseFlagStr, parseEndFlagStr).Trim(' ')));
                                    break;
                                }
                            case TomoRecon.FBPReconParam_InputFile.FBP_RECON_SETTING.PRJ_SLICE_THICKNESS:
                                {//切片厚度 = Z方向单体素大小【cm】
                                    fbpParam.fPrjSliceThickness = Convert.ToSingle((MidStrEx(line, parseFlagStr, parseEndFlagStr).Trim(' ')));
                                    break;
                                }
                            case TomoRecon.FBPReconParam_InputFile.FBP_RECON_SETTING.SIMPLE_ORBIT_ANGLE_RANGE:
                                {//简单轨道角度范围
                                    // Angles are integers in this reader, so a value such as
                                    // "180.0" throws FormatException and fails the read; the OSEM
                                    // reader parses the same settings as floats.
                                    fbpParam.nAngleRangeOfSimpleOrbit = Convert.ToInt32((MidStrEx(line, parseFlagStr, parseEndFlagStr).Trim(' ')));
                                    break;
                                }
                            case TomoRecon.FBPReconParam_InputFile.FBP_RECON_SETTING.SIMPLE_ORBIT_START_ANGLE:
                                {//简单轨道起始角度
                                    fbpParam.nStartAngleOfSimpleOrbit = Convert.ToInt32((MidStrEx(line, parseFlagStr, parseEndFlagStr).Trim(' ')));
                                    break;
                                }
                            case TomoRecon.FBPReconParam_InputFile.FBP_RECON_SETTING.USE_COMPLEX_ORBIT:
                                {//是否使用复杂轨道
                                    fbpParam.nUseComplexOrbit = Convert.ToInt32((MidStrEx(line, parseFlagStr, parseEndFlagStr).Trim(' ')));
                                    break;
                                }
                            case TomoRecon.FBPReconParam_InputFile.FBP_RECON_SETTING.COMPLEX_ORBIT_FILENAME:
                                {//复杂轨道文件名
                                    fbpParam.strCpOrbitFileName = MidStrEx(line, parseFlagStr, parseEndFlagStr).Trim(' ');
                                    break;
                                }
                            default:
                                continue;
                        }
                    }
                    sr.Close();
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(@"读取FBP参数文件错误，异常信息为：" + ex.ToString());
                Console.WriteLine(@"读取FBP参数文件错误，异常信息为：" + ex.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Copies only geometry, gating and orbit fields. The projection and output file names, the
        /// projection data type and both header offsets parsed above stay on param. A null proto is
        /// replaced through ref, and a null param returns with proto unchanged.
        /// </summary>
        private static void ParseFBPProto(ref FBPReconParam_Proto proto, TomoRecon.FBPReconParam param)
        {
            if (proto == null) { proto = new FBPReconParam_Proto(); }

            if (param == null) { return; }
            proto.NPrjXDimSize = param.nPrjXDimSize;
            proto.NPrjZDimSize = param.nPrjZDimSize;
            proto.NNumOfPrjViews = param.nNumOfPrjViews;
            proto.NNumOfGates = param.nNumOfGates;
            proto.FPrjBinSize = param.fPrjBinSize;
            proto.FPrjSliceThickness = param.fPrjSliceThickness;
            proto.NAngleRangeOfSimpleOrbit = param.nAngleRangeOfSimpleOrbit;
            proto.NStartAngleOfSimpleOrbit = param.nStartAngleOfSimpleOrbit;
            proto.NUseComplexOrbit = param.nUseComplexOrbit;
            proto.StrCpOrbitFileName = param.strCpOrbitFileName;
        }



        /// <summary>
        /// 初始化OSEM重建参数
        /// </summary>
        /// <param name="osemParam"></param>
        /// <returns></returns>
        private static bool ParseOSEMParam(ref TomoRecon.OSEMReconParam osemParam)
        {
            if (osemParam == null) { osemParam = new TomoRecon.OSEMReconParam(); }

            // This template is read with "=" as the start marker. That also finds the "=" inside
            // ":=", so both "<key> = 4;" and "<key> := 4;" yield "4".
            string paramPath = NovelPathHelper.AlgorithmHelper.AlgorithmNEMA_TemplatesPath + @"\Recon\OSEM_Recon_Template.par";

            if (!System.IO.File.Exists(paramPath))
            {
                Debug.WriteLine("OSEM模板参数文件不存在，读取路径为：" + paramPath);
                Console.WriteLine("OSEM模板参数文件不存在，读取路径为：" + paramPath);
                return false;
            }
            try
            {
                using (System.IO.StreamReader sr = new System.IO.StreamReader(paramPath, Encoding.Default))
                {
                    string line = "";
                    string parseFlagStr = @"=";
                    string parseEndFlagStr = @";";
                    while (!sr.EndOfStream)
                    {
                        line = sr.ReadLine();
                        string trimmedLine = line.Trim(' ');
                        // Same prefix lookup again; the match index is cast to
                        // SPECT_OSEM_RECON_SETTING and must line up with
                        // SPECT_OSEM_RECON_SETTING_STRING.
                        int iEntryIndex = Array.FindIndex(TomoRecon.OSEMReconParam_InputFile.SPECT_OSEM_RECON_SETTING_STRING, 0, strItem => trimmedLine.Contains(strItem) && trimmedLine.StartsWith(strItem));
                        if (iEntryIndex == -1) { continue; }

                        switch ((TomoRecon.OSEMReconParam_InputFile.SPECT_OSEM_RECON_SETTING)iEntryIndex)
                        {
                            case TomoRecon.OSEMReconParam_InputFile.SPECT_OSEM_RECON_SETTING.FILE_NAME_OF_PROJECTION_ESTIMATE_FILE:
                                {//预估投影文件名
                                    osemParam.strProjectionFileName = MidStrEx(line, parseFlagStr, parseEndFlagStr).Trim(' ');
                                    break;
                                }
                            case TomoRecon.OSEMReconParam_InputFile.SPECT_OSEM_RECON_SETTING.SCATTER_PRJ_ESTIMATE_FILE_NAME:
                                {//散射投影估计文件
                                    osemParam.strScatter_Prj_Est_File = MidStrEx(line, parseFlagStr, parseEndFlagStr).Trim(' ');
                                    break;
                                }
                            case TomoRecon.OSEMReconParam_InputFile.SPECT_OSEM_RECON_SETTING.X_DIMENSION:
                                {//投影文件X维度
                                    osemParam.nPrjXDimSize = Convert.ToInt32((MidStrEx(line, parseFlagStr, parseEndFlagStr).Trim(' ')));
                                    break;
                                }
                            case TomoRecon.OSEMReconParam_InputFile.SPECT_OSEM_RECON_SETTING.Z_DIMENSION:
                                {//投影文件Z维度
                                    osemParam.nPrjZDimSize = Convert.ToInt32((MidStrEx(line, parseFlagStr, parseEndFlagStr).Trim(' ')));
                                    break;
                                }
                            case TomoRecon.OSEMReconParam_InputFile.SPECT_OSEM_RECON_SETTING.NUMBER_OF_VIEWS:
                                {//投影视图数
                                    osemParam.nNumOfPrjViews = Convert.ToInt32((MidStrEx(line, parseFlagStr, parseEndFlagStr).Trim(' ')));
                                    break;
                                }
                            case TomoRecon.OSEMReconParam_InputFile.SPECT_OSEM_RECON_SETTING.NUM_OF_GATES:
                                {//周期门数目
                                    osemParam.nNumofGates = Convert.ToInt32((MidStrEx(line, parseFlagStr, parseEndFlagStr).Trim(' ')));
                                    break;
                                }
                            case TomoRecon.OSEMReconParam_InputFile.SPECT_OSEM_RECON_SETTING.PRJ_DATATYPE:
                                {//输入投影文件数据类型
                                    osemParam.nPrjDataType = Convert.ToInt32((MidStrEx(line, parseFlagStr, parseEndFlagStr).Trim(' ')));
                                    break;
                                }
                            case TomoRecon.OSEMReconParam_InputFile.SPECT_OSEM_RECON_SETTING.PRJ_DATAOFFSET:
                                {//投影文件头偏移
                                    // Unlike the FBP reader, the projection offset is an int here,
                                    // so a value above 2147483647 throws and fails the read.
                                    osemParam.nPrjDataOffSet = Convert.ToInt32((MidStrEx(line, parseFlagStr, parseEndFlagStr).Trim(' ')));
                                    break;
                                }
                            case TomoRecon.OSEMReconParam_InputFile.SPECT_OSEM_RECON_SETTING.PRJ_BIN_SIZE:
                                {//投影bin大小
                                    osemParam.fPrjBinSize = Convert.ToSingle((MidStrEx(line, parseFlagStr, parseEndFlagStr).Trim(' ')));
                                    break;
                                }
                            case TomoRecon.OSEMReconParam_InputFile.SPECT_OSEM_RECON_SETTING.PRJ_SLICE_THICKNESS:
                                {//投影层厚
                                    osemParam.fPrjSliceThickness = Convert.ToSingle((MidStrEx(line, parseFlagStr, parseEndFlagStr).Trim(' ')));
                                    break;
                                }
                            case TomoRecon.OSEMReconParam_InputFile.SPECT_OSEM_RECON_SETTING.SIMPLE_ORBIT_ANGLE_RANGE:
                                {//简单轨道角度范围
                                    // Orbit angles are floats in this reader, so fractional values
                                    // such as "179.5" are accepted.
                                    osemParam.fAngleRangeOfSimpleOrbit = Convert.ToSingle((MidStrEx(line, parseFlagStr, parseEndFlagStr).Trim(' ')));
                                    break;
                                }
                            case TomoRecon.OSEMReconParam_InputFile.SPECT_OSEM_RECON_SETTING.SIMPLE_ORBIT_START_ANGLE:
                                {//简单轨道起始角度
                                    osemParam.fStartAngleOfSimpleOrbit = Convert.ToSingle((MidStrEx(line, parseFlagStr, parseEndFlagStr).Trim(' ')));
                                    break;
                                }
                            case TomoRecon.OSEMReconParam_InputFile.SPECT_OSEM_RECON_SETTING.DISTANCE_FROM_COLL_TO_FOV_CENTER:
                                {//轨道到中心距离
                                    // Parsed as double with the current culture; ParseOSEMProto
                                    // copies it to ColFaceToCenterOfFOV.
                                    osemParam.dColFaceToCenterOfFOV = Convert.ToDouble((MidStrEx(line, parseFlagStr, parseEndFlagStr).Trim(' ')));
                                    break;
                                }
                            case TomoRecon.OSEMReconParam_InputFile.SPECT_OSEM_RECON_SETTING.USE_COMPLEX_ORBIT:
                                {//是否使用复杂轨道
                                    osemParam.nUseComplexOrbit = Convert.ToInt32((MidStrEx(line, parseFlagStr, parseEndFlagStr).Trim(' ')));
                                    break;
                                }
                            case TomoRecon.OSEMReconParam_InputFile.SPECT_OSEM_RECON_SETTING.COMPLEX_ORBIT_FILENAME:
                                {//复杂轨道文件名
                                    osemParam.strCpOrbitFileName = MidStrEx(line, parseFlagStr, parseEndFlagStr).Trim(' ');
                                    break;
                                }
                            case TomoRecon.OSEMReconParam_InputFile.SPECT_OSEM_RECON_SETTING.IMAGE_FILENAME:
                                {//图像文件名
                                    osemParam.strOutputImageFileName = MidStrEx(line, parseFlagStr, parseEndFlagStr).Trim(' ');
                                    break;
                                }
                            case TomoRecon.OSEMReconParam_InputFile.SPECT_OSEM_RECON_SETTING.IMAGE_DATAOFFSET:
                                {//图像头偏移
                                    osemParam.nOutput_Image_Header_OffSet = Convert.ToInt32((MidStrEx(line, parseFlagStr, parseEndFlagStr).Trim(' ')));
                                    break;
                                }
                            case TomoRecon.OSEMReconParam_InputFile.SPECT_OSEM_RECON_SETTING.IMAGE_PIXEL_WIDTH:
                                {//图像体素宽度
                                    osemParam.fImage_Pixel_Width = Convert.ToSingle((MidStrEx(line, parseFlagStr, parseEndFlagStr).Trim(' ')));
                                    break;
                                }
                            case TomoRecon.OSEMReconParam_InputFile.SPECT_OSEM_RECON_SETTING.IMAGE_PIXEL_HEIGHT:
                                {//图像体素高度
                                    osemParam.fImage_Pixel_Height = Convert.ToSingle((MidStrEx(line, parseFlagStr, parseEndFlagStr).Trim(' ')));
                                    break;
                                }
                            case TomoRecon.OSEMReconParam_InputFile.SPECT_OSEM_RECON_SETTING.ITERATIONS:
                                {//迭代次数
                                    // Iteration and subset settings are plain ints; a blank value
                                    // after "=" throws and fails the whole OSEM read, which makes
                                    // ParseReconParam2ProtocolBuffer return false.
                                    osemParam.nIterations = Convert.ToInt32((MidStrEx(line, parseFlagStr, parseEndFlagStr).Trim(' ')));
                                    break;
                                }
                            case TomoRecon.OSEMReconParam_InputFile.SPECT_OSEM_RECON_SETTING.VIEWS_PER_SUBSET:
                                {//子集数
                                    osemParam.nNumber_of_Views_Per_Subset = Convert.ToInt32((MidStrEx(line, parseFlagStr, parseEndFlagStr).Trim(' ')));
                                    break;
                                }
                            case TomoRecon.OSEMReconParam_InputFile.SPECT_OSEM_RECON_SETTING.SYSTEM_MODEL:
                                {//重建模型
                                    osemParam.nSystem_Model = Convert.ToInt32((MidStrEx(line, parseFlagStr, parseEndFlagStr).Trim(' ')));
                                    break;
                                }
                            case TomoRecon.OSEMReconParam_InputFile.SPECT_OSEM_RECON_SETTING.ATTENUATION_MAP_FIELNAME:
                                {//CT/衰减图文件
                                    osemParam.strAtnMap_File_Name = MidStrEx(line, parseFlagStr, parseEndFlagStr).Trim(' ');
                                    break;
                                }
                            case TomoRecon.OSEMReconParam_InputFile.SPECT_OSEM_RECON_SETTING.ATTENUATION_MAP_DATAOFFSET:
                                {//CT/衰减图头偏移
                                    osemParam.nOAtnMap_Data_Header_OffSet = Convert.ToInt32((MidStrEx(line, parseFlagStr, parseEndFlagStr).Trim(' ')));
                                    break;
                                }
                            case TomoRecon.OSEMReconParam_InputFile.SPECT_OSEM_RECON_SETTING.GAP:
                                {//准直器间隔
                                    osemParam.fGap = Convert.ToSingle((MidStrEx(line, parseFlagStr, parseEndFlagStr).Trim(' ')));
                                    break;
                                }
                            case TomoRecon.OSEMReconParam_InputFile.SPECT_OSEM_RECON_SETTING.COLLIMATOR_HOLE_LENGTH:
                                {//准直器孔长度
                                    osemParam.fCollimator_Hole_Length = Convert.ToSingle((MidStrEx(line, parseFlagStr, parseEndFlagStr).Trim(' ')));
                                    break;
                                }
                            case TomoRecon.OSEMReconParam_InputFile.SPECT_OSEM_RECON_SETTING.COLLIMATOR_HOLE_DIAMETER:
                                {//准直器孔直径
                                    osemParam.fCollimator_Hole_Diameter = Convert.ToSingle((MidStrEx(line, parseFlagStr, parseEndFlagStr).Trim(' ')));
                                    break;
                                }
                            default:
                                continue;
                        }
                    }
                    sr.Close();
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(@"读取OSEM参数文件错误，异常信息为：" + ex.ToString());
                Console.WriteLine(@"读取OSEM参数文件错误，异常信息为：" + ex.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Copies most parsed OSEM fields into the proto. The scatter estimate file name, the
        /// output image name and its header offset, and the attenuation map name and offset are not
        /// carried over. A null proto is replaced through ref, and a null param returns with proto
        /// unchanged.
        /// </summary>
        private static void ParseOSEMProto(ref OSEMReconParam_Proto proto, TomoRecon.OSEMReconParam param)
        {
            if (proto == null) { proto = new OSEMReconParam_Proto(); }

            if (param == null) { return; }
            proto.StrProjectionFileName = param.strProjectionFileName;
            proto.NPrjDataOffSet = param.nPrjDataOffSet;
            proto.NPrjDataType = param.nPrjDataType;
            proto.NPrjXDimSize = param.nPrjXDimSize;
            proto.NPrjZDimSize = param.nPrjZDimSize;
            proto.NNumOfPrjViews = param.nNumOfPrjViews;
            proto.NNumofGates = param.nNumofGates;
            proto.FPrjBinSize = param.fPrjBinSize;
            proto.FPrjSliceThickness = param.fPrjSliceThickness;
            proto.FAngleRangeOfSimpleOrbit = param.fAngleRangeOfSimpleOrbit;
            proto.FStartAngleOfSimpleOrbit = param.fStartAngleOfSimpleOrbit;
            proto.NUseComplexOrbit = param.nUseComplexOrbit;
            proto.StrCpOrbitFileName = param.strCpOrbitFileName;
            proto.FImagePixelWidth = param.fImage_Pixel_Width;
            proto.FImagePixelHeight = param.fImage_Pixel_Height;
            proto.NIterations = param.nIterations;
            proto.NNumberOfViewsPerSubset = param.nNumber_of_Views_Per_Subset;
            proto.NSystemModel = param.nSystem_Model;
            proto.FGap = param.fGap;
            proto.FCollimatorHoleLength = param.fCollimator_Hole_Length;
            proto.FCollimatorHoleDiameter = param.fCollimator_Hole_Diameter;
            proto.FIntrinsicFWHM = param.fIntrinsic_FWHM;
            proto.ColFaceToCenterOfFOV = param.dColFaceToCenterOfFOV;
        }


        /// <summary>
        /// 截取指定标记字符串中间的字符串
        /// </summary>
        /// <param name="source">原始字符串</param>
        /// <param name="startstr">指定参数的起始标志字符串</param>
        /// <param name="endstr">指定参数的终止标志字符串</param>
        /// <returns>指定两个字符串中间位置的字符</returns>
        public static string MidStrEx(string source, string startstr, string endstr)
        {
            // Cuts at the first startstr and, when endstr is non-empty, at the first endstr after
            // it; an empty endstr keeps everything to the end of the line. Example: " a := 12 ; b"
            // with ":=" and ";" gives " 12 ", which callers then trim. The result is empty
            // whenever a marker is missing or an exception occurs, and is never null.
            string result = string.Empty;
            int startindex, endindex;
            try
            {
                startindex = source.IndexOf(startstr);
                // No start marker means no value: the empty result later makes Convert throw for
                // numeric fields, failing the whole read, while string fields simply become empty.
                if (startindex == -1)
                    return result;
                string tmpstr = source.Substring(startindex + startstr.Length);
                // The comparison is non-zero for any non-empty endstr; the MPH reader passes "" so
                // its values run to the end of the line.
                if (string.Compare(endstr, "") != 0)
                {
                    endindex = tmpstr.IndexOf(endstr);
                    if (endindex == -1)
                        return result;
                    tmpstr = tmpstr.Remove(endindex);
                }
                result = tmpstr;
            }
            catch (Exception ex)
            {
                // A null source throws inside the try and is only logged here, so the caller still
                // receives an empty string.
                Debug.WriteLine("MidStrEx Err:" + ex.ToString());
                Console.WriteLine("MidStrEx Err:" + ex.ToString());
            }
            return result;
        }

        /// <summary>
        /// 将MPH重建参数解析成ProtocolBuffer结构
        /// </summary>
        public static bool ParseMPHReconParam2ProtocolBuffer(ref MPHReconParam_Proto_Ex reconProto)
        {
            // Same ref contract as the tomo entry point: a null argument is replaced and handed
            // back, and a false return leaves the caller holding the object filled so far, which
            // at that point has only FilterParam set.
            if (reconProto == null) { reconProto = new MPHReconParam_Proto_Ex(); }
            //滤波校正
            TomoRecon.FilterParam filterParam = new TomoRecon.FilterParam();
            FilterParam_Proto filterProto = new FilterParam_Proto();
            // As in the tomo path, the result of the filter read is not checked, so the MPH
            // message carries filter values even when Filter_Template.par is absent; in that case
            // they are the constructor defaults.
            ParseFilterParam(ref filterParam);
            ParseFilterProto(ref filterProto, filterParam);
            reconProto.FilterParam = filterProto;

            MPHRecon.MPHReconParam param = new MPHRecon.MPHReconParam();
            if (!ParseMPHParam(ref param)) { return false; }

            // Fields are copied one by one from the parsed MPHReconParam. Scatter,
            // ScatterFileOffset, ScatterFilename, Weight, Height, muMapFileName, muMapFileOffset,
            // outputFolder and outputOffset are read from the template but not copied here, and
            // InputPrjOffset is written as 0.
            MPHReconParam_Proto proto = new MPHReconParam_Proto();            
            proto.ReconType = param.ReconType;
            proto.NumberOfIteration = param.NumberOfIteration;
            proto.NumberOfSubset = param.NumberOfSubset;
            proto.NView = param.nView;
            // Calibration factors are appended in template order, so the proto list keeps the
            // order of the comma-separated values.
            foreach (var qac in param.QuantCalibrationFactor)
            {
                proto.QuantCalibrationFactor.Add(qac);
            }
            // Each coordinate array becomes its own MotorValue message. With nView = 3 and three
            // valid lines, MotorValues gets three messages whose AcqPos hold each line's numbers
            // in order.
            foreach (var mv in param.MotorValue)
            {
                MotorValue coorValue = new MotorValue();
                coorValue.AcqPos.AddRange( mv);
                proto.MotorValues.Add(coorValue);
            }
            proto.AcqTimeMS = param.AcqTime_MS;
            proto.NTimeSlice = param.nTimeSlice;
            proto.TimeSlices.AddRange(param.TimeSlices);
            proto.ImageSizeX = param.ImageSizeX;
            proto.ImageSizeZ = param.ImageSizeZ;
            proto.PixelSizeX = param.PixelSizeX;
            proto.PixelSizeZ = param.PixelSizeZ;
            proto.InputPrjOffset = 0;
            proto.ProjectionFileName = param.ProjectionFileName;
            proto.HeartPosition = param.HeartPosition;
            proto.Posture = param.Posture;
            proto.Orientation = param.Orientation;
            proto.Gender = param.Gender;
            proto.Age = param.Age;

            // Same ID layout as the tomo path with an "MPHReconID_" prefix; it is assigned only
            // after the MPH template has been read successfully.
            reconProto.ReconID = string.Format("MPHReconID_{0:S}_{1:D}", DateTime.Now.ToString("yyyyMMddHHmmssfff"), m_random.Next());
            reconProto.ReconParam = proto;

            //衰减校正参数
            AttenCorrectionParam_Proto attenProto = new AttenCorrectionParam_Proto();
            reconProto.AcParam = attenProto;

            //散射校正参数
            EnergyScatterCorrectionParam_Proto energyProto = new EnergyScatterCorrectionParam_Proto();
            reconProto.ScParam = energyProto;

            return true;
        }
        /// <summary>
        /// Created once when the class is first used and shared by both public methods for the
        /// random suffix of recon IDs.
        /// </summary>
        private static readonly Random m_random = new Random();
        /// <summary>
        /// Reads MPH_Recon_Template.ini into param with the same key-table loop as the .par
        /// readers, but with "=" and no end marker, so each value is the whole rest of the line
        /// after the first "=". Unlike those readers, one case reads extra lines itself, and two
        /// cases append to lists instead of replacing a value.
        /// </summary>
        private static bool ParseMPHParam(ref MPHRecon.MPHReconParam param)
        {
            if (param == null) { param = new MPHRecon.MPHReconParam(); }

            string paramPath = NovelPathHelper.AlgorithmHelper.AlgorithmNEMA_TemplatesPath + @"\Recon\MPH_Recon_Template.ini";

            if (!System.IO.File.Exists(paramPath))
            {
                Debug.WriteLine("MPH重建模板参数文件不存在，读取路径为：" + paramPath);
                Console.WriteLine("MPH重建模板参数文件不存在，读取路径为：" + paramPath);
                return false;
            }
            try
            {
                using (System.IO.StreamReader sr = new System.IO.StreamReader(paramPath, Encoding.Default))
                {
                    String line = "";
                    string pareStartFlag = @"=";
                    // An empty end marker tells MidStrEx to keep everything after "=", so a
                    // trailing ";" or comment on a numeric line makes Convert throw and fails the
                    // read.
                    String pareEndFlag = "";
                    while (!sr.EndOfStream)
                    {
                        line = sr.ReadLine();
                        string trimmedLine = line.Trim(' ');
                        // Same prefix lookup; the match index is cast to MPHRECON_SETTING and must
                        // line up with MPHRECON_SETTING_STRING.
                        int iEntryIndex = Array.FindIndex(MPHRecon.MPHRecon_InputFile.MPHRECON_SETTING_STRING, 0, strItem => trimmedLine.Contains(strItem) && trimmedLine.StartsWith(strItem));
                        if (iEntryIndex == -1) { continue; }
                        switch ((MPHRecon.MPHRecon_InputFile.MPHRECON_SETTING)iEntryIndex)
                        {
                            case MPHRecon.MPHRecon_InputFile.MPHRECON_SETTING.RECON_TYPE:
                                {
                                    //重建类型
                                    param.ReconType = MidStrEx(line, pareStartFlag, pareEndFlag).Trim(' ');
                                    break;
                                }
                            case MPHRecon.MPHRecon_InputFile.MPHRECON_SETTING.NUMBER_OF_ITERATION:
                                {
                                    //迭代次数
                                    param.NumberOfIteration = Convert.ToInt32((MidStrEx(line, pareStartFlag, pareEndFlag).Trim(' ')));
                                    break;
                                }
                            case MPHRecon.MPHRecon_InputFile.MPHRECON_SETTING.NUMBER_OF_SUBSET:
                                {
                                    //子集数
                                    param.NumberOfSubset = Convert.ToInt32((MidStrEx(line, pareStartFlag, pareEndFlag).Trim(' ')));
                                    break;
                                }
                            case MPHRecon.MPHRecon_InputFile.MPHRECON_SETTING.QUANT_CALIBRATION_FACTOR:
                                {
                                    //校准线性系数
                                    string qcStr = MidStrEx(line, pareStartFlag, pareEndFlag).Trim(' ');
                                    string[] qcStrs = qcStr.Split(new char[] { ',' });
                                    if (qcStrs.Count() < 1) { break; }
                                    double[] qc = new double[qcStrs.Count()];
                                    for (int i = 0; i < qcStrs.Count(); i++)
                                    {
                                        qc[i] = Convert.ToDouble(qcStrs[i]);
                                    }
                                    param.QuantCalibrationFactor = qc;
                                    break;
                                }
                            case MPHRecon.MPHRecon_InputFile.MPHRECON_SETTING.NVIEWS:
                                {
                                    //角度数
                                    param.nView = Convert.ToInt32((MidStrEx(line, pareStartFlag, pareEndFlag).Trim(' ')));
                                    break;
                                }
                            // Reads nView consecutive lines. The line that matched this key
                            // supplies the first coordinate array, and each following line is read
                            // directly from the stream and must begin with MotorValue_2,
                            // MotorValue_3 and so on. nView therefore has to be set by an earlier
                            // NVIEWS line; if it is 0 nothing is added.
                            case MPHRecon.MPHRecon_InputFile.MPHRECON_SETTING.MOTOR_VALUE:
                                {
                                    //电机坐标列表
                                    for (int i = 0; i < param.nView; i++)
                                    {
                                        string startStr = string.Format("MotorValue_{0:D}", (i + 1));
                                        if (i != 0)
                                        {
                                            // Lines read here bypass the key lookup. A line
                                            // without the expected prefix stops the loop and is
                                            // not handed to the outer switch. At end of file
                                            // ReadLine returns null, the Trim call throws, and the
                                            // whole read returns false.
                                            line = sr.ReadLine();
                                            trimmedLine = line.Trim(' ');
                                            if (!trimmedLine.Contains(startStr) || !trimmedLine.StartsWith(startStr)) { break; }
                                        }
                                        string mlStr = MidStrEx(line, pareStartFlag, pareEndFlag).Trim(' ');
                                        string[] mlStrs = mlStr.Split(new char[] { ',' });
                                        if (mlStrs.Count() < 1) { break; }
                                        double[] ml = new double[mlStrs.Count()];
                                        for (int j = 0; j < mlStrs.Count(); j++)
                                        {
                                            ml[j] = Convert.ToDouble(mlStrs[j]);
                                        }
                                        // Appends rather than replaces, so a second block under
                                        // this key adds its arrays after the first block's.
                                        param.MotorValue.Add(ml);
                                    }
                                    break;
                                }
                            case MPHRecon.MPHRecon_InputFile.MPHRECON_SETTING.ACQ_TIME:
                                {
                                    //采集总时长
                                    param.AcqTime_MS = Convert.ToInt32((MidStrEx(line, pareStartFlag, pareEndFlag).Trim(' ')));
                                    break;
                                }
                            case MPHRecon.MPHRecon_InputFile.MPHRECON_SETTING.NTIMESLICE:
                                {
                                    //时间分辨率
                                    param.nTimeSlice = Convert.ToInt32((MidStrEx(line, pareStartFlag, pareEndFlag).Trim(' ')));
                                    break;
                                }
                            case MPHRecon.MPHRecon_InputFile.MPHRECON_SETTING.TIMESLICES:
                                {
                                    //时长列表
                                    String tValues = MidStrEx(line, pareStartFlag, pareEndFlag).Trim(' ');
                                    // Each comma-separated integer is appended to TimeSlices, so
                                    // values from repeated lines accumulate; "100,200" adds 100
                                    // and then 200. A fractional entry such as "1.5" throws
                                    // FormatException and fails the read.
                                    String[] tValue_Array = tValues.Split(new char[] { ',' });
                                    if (tValue_Array.Count() < 1) { break; }
                                    for (int i = 0; i < tValue_Array.Count(); i++)
                                    {
                                        int t = Convert.ToInt32(tValue_Array[i]);
                                        param.TimeSlices.Add(t);
                                    }
                                    break;
                                }
                            case MPHRecon.MPHRecon_InputFile.MPHRECON_SETTING.IMAGE_X_DIMENSION:
                                {//图像X维度
                                    param.ImageSizeX = Convert.ToInt32((MidStrEx(line, pareStartFlag, pareEndFlag).Trim(' ')));
                                    break;
                                }
                            case MPHRecon.MPHRecon_InputFile.MPHRECON_SETTING.IMAGE_Z_DIMENSION:
                                {//图像Z维度
                                    param.ImageSizeZ = Convert.ToInt32((MidStrEx(line, pareStartFlag, pareEndFlag).Trim(' ')));
                                    break;
                                }
                            case MPHRecon.MPHRecon_InputFile.MPHRECON_SETTING.PIXEL_WIDTH:
                                {//像素宽度
                                    // Pixel sizes are doubles parsed with the current culture, so
                                    // the same decimal-separator rule as the float fields in the
                                    // .par readers applies.
                                    param.PixelSizeX = Convert.ToDouble((MidStrEx(line, pareStartFlag, pareEndFlag).Trim(' ')));
                                    break;
                                }
                            case MPHRecon.MPHRecon_InputFile.MPHRECON_SETTING.PIXEL_HEIGHT:
                                {//像素高度
                                    param.PixelSizeZ = Convert.ToDouble((MidStrEx(line, pareStartFlag, pareEndFlag).Trim(' ')));
                                    break;
                                }
                            case MPHRecon.MPHRecon_InputFile.MPHRECON_SETTING.INPUT_PRJ_OFFSET:
                                {//投影头偏移                                
                                    param.InputPrjOffset = Convert.ToInt32((MidStrEx(line, pareStartFlag, pareEndFlag).Trim(' ')));
                                    break;
                                }
                            case MPHRecon.MPHRecon_InputFile.MPHRECON_SETTING.SINO_FILENAME:
                                {//预估投影文件名
                                    param.ProjectionFileName = MidStrEx(line, pareStartFlag, pareEndFlag).Trim(' ');
                                    break;
                                }
                            case MPHRecon.MPHRecon_InputFile.MPHRECON_SETTING.SCATTER:
                                {//散射投影估计文件
                                    param.Scatter = MidStrEx(line, pareStartFlag, pareEndFlag).Trim(' ');
                                    break;
                                }
                            case MPHRecon.MPHRecon_InputFile.MPHRECON_SETTING.SCATTER_FILE_OFFSET:
                                {//散射投影估计文件偏移
                                    param.ScatterFileOffset = Convert.ToInt32((MidStrEx(line, pareStartFlag, pareEndFlag).Trim(' ')));
                                    break;
                                }
                            case MPHRecon.MPHRecon_InputFile.MPHRECON_SETTING.SCATTER_FILENAME:
                                {//散射投影估计文件
                                    param.ScatterFilename = MidStrEx(line, pareStartFlag, pareEndFlag).Trim(' ');
                                    break;
                                }
                            case MPHRecon.MPHRecon_InputFile.MPHRECON_SETTING.HEART_POSITION:
                                {//心脏位置
                                    param.HeartPosition = MidStrEx(line, pareStartFlag, pareEndFlag).Trim(' ');
                                    break;
                                }
                            case MPHRecon.MPHRecon_InputFile.MPHRECON_SETTING.POSTURE:
                                {//体位
                                    param.Posture = MidStrEx(line, pareStartFlag, pareEndFlag).Trim(' ');
                                    break;
                                }
                            case MPHRecon.MPHRecon_InputFile.MPHRECON_SETTING.ORIENTATION:
                                {//扫描方向
                                    param.Orientation = MidStrEx(line, pareStartFlag, pareEndFlag).Trim(' ');
                                    break;
                                }
                            case MPHRecon.MPHRecon_InputFile.MPHRECON_SETTING.GENDER:
                                {//性别
                                    param.Gender = MidStrEx(line, pareStartFlag, pareEndFlag).Trim(' ');
                                    break;
                                }
                            case MPHRecon.MPHRecon_InputFile.MPHRECON_SETTING.AGE:
                                {//年龄
                                    // Age is an int, so a value such as "42.5" fails the whole MPH
                                    // read and the public method returns false.
                                    param.Age = Convert.ToInt32((MidStrEx(line, pareStartFlag, pareEndFlag).Trim(' ')));
                                    break;
                                }
                            case MPHRecon.MPHRecon_InputFile.MPHRECON_SETTING.WEIGHT:
                                {//体重
                                    param.Weight = Convert.ToDouble((MidStrEx(line, pareStartFlag, pareEndFlag).Trim(' ')));
                                    break;
                                }
                            case MPHRecon.MPHRecon_InputFile.MPHRECON_SETTING.HEIGHT:
                                {//身高
                                    param.Height = Convert.ToDouble((MidStrEx(line, pareStartFlag, pareEndFlag).Trim(' ')));
                                    break;
                                }
                            case MPHRecon.MPHRecon_InputFile.MPHRECON_SETTING.MU_MAP_FILE_NAME:
                                {//衰减文件名
                                    param.muMapFileName = MidStrEx(line, pareStartFlag, pareEndFlag).Trim(' ');
                                    break;
                                }
                            case MPHRecon.MPHRecon_InputFile.MPHRECON_SETTING.MU_MAP_FILE_OFFSET:
                                {//衰减文件偏移
                                    param.muMapFileOffset = Convert.ToInt32((MidStrEx(line, pareStartFlag, pareEndFlag).Trim(' ')));
                                    break;
                                }
                            case MPHRecon.MPHRecon_InputFile.MPHRECON_SETTING.OUTPUT_FOLDER:
                                {//输出文件
                                    param.outputFolder = MidStrEx(line, pareStartFlag, pareEndFlag).Trim(' ');
                                    break;
                                }
                            case MPHRecon.MPHRecon_InputFile.MPHRECON_SETTING.OUTPUT_OFFSET:
                                {//输出偏移
                                    param.outputOffset = Convert.ToInt32((MidStrEx(line, pareStartFlag, pareEndFlag).Trim(' ')));
                                    break;
                                }
                            default:
                                // Settings without a case here skip to the next line of the while
                                // loop.
                                continue;
                        }
                    }
                    sr.Close();
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from the extra ReadLine calls in the motor-value
                // loop, ends the read with false; fields already set on param stay set.
                Debug.WriteLine(@"读取MPH重建参数文件错误，异常信息为：" + ex.ToString());
                Console.WriteLine(@"读取MPH重建参数文件错误，异常信息为：" + ex.ToString());
                return false;
            }
            return true;
        }
    }
}
