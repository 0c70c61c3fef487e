/*
 * Shows registration corrections and thresholds in a WPF user control. The constructor makes one
 * private binding object the DataContext, and UpdateBindingData copies the six rotation and shift
 * corrections and their six thresholds from a RegistCorrectionsGrid into it for the XAML to
 * display.
 */
using System.Windows;
using System.Windows.Controls;

namespace NovelQAFusionRegistActivityNS
{
  /// <summary>
    /// RegistrationCorrGrid.xaml 的交互逻辑
    /// </summary>
    public partial class RegistrationCorrGrid : UserControl
  {
    public RegistrationCorrGrid() { 
            InitializeComponent();
            // The DataContext is set once to the same instance that UpdateBindingData later writes
            // to, so the display follows updates only while that field is never replaced.
            this.DataContext = m_registrationBindingData;
        }
    
        public void UpdateBindingData(RegistCorrectionsGrid gridData)
        {
            m_registrationBindingData.XRotatedCorr = gridData.fXRotatedCorr;
            m_registrationBindingData.YRotatedCorr = gridData.fYRotatedCorr;
            m_registrationBindingData.ZRotatedCorr = gridData.fZRotatedCorr;
            m_registrationBindingData.XShiftCorr = gridData.fXShiftCorr;
            m_registrationBindingData.YShiftCorr = gridData.fYShiftCorr;
            m_registrationBindingData.ZShiftCorr = gridData.fZShiftCorr;

            // Thresholds are copied after the corrections, one property at a time.
            m_registrationBindingData.XRotatedThre = gridData.fXRotatedThre;
            m_registrationBindingData.YRotatedThre = gridData.fYRotatedThre;
            m_registrationBindingData.ZRotatedThre = gridData.fZRotatedThre;
            m_registrationBindingData.XShiftThre = gridData.fXShiftThre;
            m_registrationBindingData.YShiftThre = gridData.fYShiftThre;
            m_registrationBindingData.ZShiftThre = gridData.fZShiftThre;
        }

        private RegistrationCorrBindingData m_registrationBindingData = 
            new RegistrationCorrBindingData();
  }
}
