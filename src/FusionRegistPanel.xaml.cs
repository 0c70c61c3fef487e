/*
 * A WPF user control that shows fusion registration QC results and passes button clicks on to the
 * hosting NovelQAFusionRegistActivity. The host sets Activity and calls Show and UpdatePanel.
 * UpdatePanel pulls FusionRegResults from the activity's FusionRegistUnit and pushes its rotation,
 * shift and overall correction grids into the three child grids through UpdateBindingData. The
 * image buttons send command strings to the activity, the calculate button calls Start, and Accept
 * asks the process unit to update and save its correction data before the overall grid is redrawn.
 * Each handler returns quietly when the activity or its unit is missing.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using NovelProtocolInterface;

namespace NovelQAFusionRegistActivityNS
{
    /// <summary>
    /// FusionRegistPanel.xaml 的交互逻辑
    /// </summary>
    public partial class FusionRegistPanel : UserControl, INovelActivityDisplayWidget
    {
        /// <summary>
        /// Set through Activity by the host; every handler and result lookup casts it to
        /// NovelQAFusionRegistActivity and stops when the cast fails.
        /// </summary>
        private INovelActivity _activity = null;

        /// <summary>
        /// FusionRegistPanel构造函数
        /// </summary>
        public FusionRegistPanel()
        {
            InitializeComponent();

            // 预加载阈值显示
            SuggestedCorrectionsGrid gridData = new SuggestedCorrectionsGrid();
            gridData.fXThre = 12.0f;
            gridData.fYThre = 12.0f;
            gridData.fZThre = 12.0f;
            UpdateShiftSuggestedGrid(gridData);
        }

        #region 接口属性
        /// <summary>
        /// 活动
        /// </summary>
        public INovelActivity Activity
        {
            get
            {
                return _activity;
            }

            set 
            {
                _activity = value;
            }
        }

        /// <summary>
        /// 控件名称
        /// </summary>
        public string Title { get; set; }

        #endregion

        #region 接口方法
        /// <summary>
        /// 显示控件
        /// </summary>
        /// <param name="bShow"></param>
        public void Show(bool bShow)
        {
            // WPF elements may only be changed on their dispatcher thread. Calls from other
            // threads therefore queue the change with BeginInvoke and return before it is applied;
            // on the UI thread the change happens at once.
            if (Thread.CurrentThread != this.Dispatcher.Thread)
            {
                if (bShow)
                {
                    this.Dispatcher.BeginInvoke(new Action(() => { this.Visibility = Visibility.Visible; }));
                }
                else
                {
                    // Hidden, unlike Collapsed, keeps the control's layout space.
                    this.Dispatcher.BeginInvoke(new Action(() => { this.Visibility = Visibility.Hidden; }));
                }
            }
            else
            {
                if (bShow)
                {
                    this.Visibility = Visibility.Visible;
                }
                else
                {
                    this.Visibility = Visibility.Hidden;
                }
            }
        }

        /// <summary>
        /// 更新控件界面
        /// </summary>
        /// <param name="updateContent"></param>
        public void UpdatePanel(string updateContent = "")
        {
            // Keys are matched exactly and case-sensitively; "Update_Image" and any unknown or
            // empty key do nothing.
            switch (updateContent)
            {                
                case "Update_Image":  // 更新图像显示
                    break;

                case "Update_QCResult":  // 第二步校正结果更新
                    // Refreshes the rotation and shift grids only; the overall grid is refreshed
                    // only by "Update_RegistCorr".
                    UpdateQCResult();
                    break;

                case "Update_RegistCorr":  // 第三步修正值显示
                    UpdateRegistCorrGrid();
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// 更新QC执行结果
        /// </summary>
        private void UpdateQCResult()
        {
            // Requires Activity to be an NovelQAFusionRegistActivity with a non-null
            // FusionRegistUnit; otherwise GetFusionRegResults returns null.
            FusionRegistResultsParam fusionRegResults = GetFusionRegResults();

            // The grid objects held by the results are passed on as they are, so the titles set
            // below are written into FusionRegResults itself.
            UpdateRotateSuggestedGrid(fusionRegResults.rotatedSuggestedGrid);
            UpdateShiftSuggestedGrid(fusionRegResults.shiftSuggestedGrid);
        }

        /// <summary>
        /// 实时显示QC执行结果：Rotate
        /// </summary>
        /// <param name="gridData"></param>
        private void UpdateRotateSuggestedGrid(SuggestedCorrectionsGrid gridData)
        {
            // Titles are reassigned on every refresh, overwriting whatever the results object
            // carried.
            gridData.strXTitle = "Rotation X(deg)";
            gridData.strYTitle = "Rotation Y(deg)";
            gridData.strZTitle = "Rotation Z(deg)";

            RotateSuggested.UpdateBindingData(gridData);
        }

        /// <summary>
        /// 实时显示QC执行结果：Shift
        /// </summary>
        /// <param name="gridData"></param>
        private void UpdateShiftSuggestedGrid(SuggestedCorrectionsGrid gridData)
        {
            gridData.strXTitle = "X(mm)";
            gridData.strYTitle = "Y(mm)";
            gridData.strZTitle = "Z(mm)";

            ShiftSuggested.UpdateBindingData(gridData);
        }

        /// <summary>
        /// 实时显示QC执行结果：RegistCorr
        /// </summary>
        private void UpdateRegistCorrGrid()
        {
            FusionRegistResultsParam fusionRegResults = GetFusionRegResults();

            // Needs the same non-null results as UpdateQCResult; the results' grid object is bound
            // directly.
            RegistCorr.UpdateBindingData(fusionRegResults.registCorrGrid);
        }
        #endregion

        #region 界面响应函数
        /// <summary>
        /// 选择CT文件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void onClickCTImgBtn(object sender, RoutedEventArgs e)
        {
            NovelQAFusionRegistActivity mActivity = Activity as NovelQAFusionRegistActivity;
            if (mActivity == null) return;

            // Sends the command with a null argument; what the command does is up to the activity.
            mActivity.OnCustomPanelCommand("AppendCTImg", null);
        }

        /// <summary>
        /// 选择SPECT文件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void onClickSpectImgBtn(object sender, RoutedEventArgs e)
        {
            NovelQAFusionRegistActivity mActivity = Activity as NovelQAFusionRegistActivity;
            if (mActivity == null) return;

            mActivity.OnCustomPanelCommand("AppendSpectImg", null);
        }

        /// <summary>
        /// 计算QC结果
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void onClickCalImgBtn(object sender, RoutedEventArgs e)
        {
            // The cast below also yields null for a null field, so a failed cast and a missing
            // activity end the same way.
            if (_activity == null) return;

            NovelQAFusionRegistActivity mActivity = _activity as NovelQAFusionRegistActivity;
            if (mActivity == null) return;

            mActivity.Start();
        }

        /// <summary>
        /// 接受QC执行结果
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void onClickAcceptBtn(object sender, RoutedEventArgs e)
        {
            if (_activity == null) return;

            NovelQAFusionRegistActivity mActivity = _activity as NovelQAFusionRegistActivity;
            if (mActivity == null) return;

            // Without a process unit, nothing is saved and the grid is not refreshed.
            FusionRegistProcessUnit procUnit = mActivity.FusionRegistUnit;
            if (procUnit == null) return;

            // Update runs before save, and the refresh comes after both, so the overall grid shows
            // FusionRegResults as they stand once the two calls return.
            procUnit.UpdateRegistCorrGridData();
            procUnit.SaveREGCalibration();

            // 刷新整体校正表
            UpdatePanel("Update_RegistCorr");
        }
        #endregion

        /// <summary>
        /// 初始化提示信息
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void onLoaded(object sender, RoutedEventArgs e)
        {
            // Fixed English guidance text, set each time this handler runs, replacing whatever
            // TipsInfo held.
            TipsInfo.Text = "Calibration Workflow / Order Guidance" +
                Environment.NewLine + Environment.NewLine +
                "1.If any of the X,Y,Z,Rotation X,Y,Z Mechanical values is outside the acceptence limits(marked in red):" +
                Environment.NewLine + Environment.NewLine +
                "a.Use corrective actions suggested for these values" +
                Environment.NewLine + "b.Re-run registration calibration wizard to verify that the new Mechanical correction" +
                Environment.NewLine + "values are within the acceptence limits" +
                Environment.NewLine + Environment.NewLine +
                "2.Once all correction values are within acceptence limits, press [Accept] to save results";
        }
        #region 内部方法函数: 获取FusionRegMent结果
        /// <summary>
        /// 获取FusionRegMent检测结果
        /// </summary>
        /// <returns></returns>
        private FusionRegistResultsParam GetFusionRegResults()
        {
            // Returns null when Activity is not an NovelQAFusionRegistActivity or has no
            // FusionRegistUnit; otherwise it returns the unit's current FusionRegResults.
            NovelQAFusionRegistActivity mActivity = Activity as NovelQAFusionRegistActivity;
            if (mActivity == null) return null;

            FusionRegistProcessUnit fusionRegUnit = mActivity.FusionRegistUnit;
            if (fusionRegUnit == null) return null;

            return fusionRegUnit.FusionRegResults;
        }
        #endregion
    }
}
