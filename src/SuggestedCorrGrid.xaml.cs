/*
 * Shows suggested corrections for the X, Y and Z axes in a WPF user control, each axis with a
 * title, a correction value, a threshold and action text. The constructor makes a private
 * SuggestedCorrBindingData the DataContext. UpdateBindingData copies twelve values from a
 * SuggestedCorrectionsGrid into it. Each property setter stores its value in a grid held by the
 * binding object and raises PropertyChanged with its own name, so the bound view refreshes that
 * field.
 */
using System.Windows;
using System.Windows.Controls;

namespace NovelQAFusionRegistActivityNS
{
  /// <summary>
    /// SuggestedCorrGrid.xaml 的交互逻辑
    /// </summary>
    public partial class SuggestedCorrGrid : UserControl
  {
    public SuggestedCorrGrid() {
      InitializeComponent();
      // Binding is attached once to this instance, and later updates reach the view only because
      // the same object is mutated rather than replaced.
      this.DataContext = m_suggestedCorrBindingData;
    }
    
    /// <summary>
    /// Values are copied field by field into the existing binding object, and each assignment
    /// raises its own PropertyChanged, so one call sends twelve notifications.
    /// </summary>
    public void UpdateBindingData(SuggestedCorrectionsGrid gridData)
    {
      m_suggestedCorrBindingData.XTitle = gridData.strXTitle;
      m_suggestedCorrBindingData.YTitle = gridData.strYTitle;
      m_suggestedCorrBindingData.ZTitle = gridData.strZTitle;
      m_suggestedCorrBindingData.XCorr = gridData.fXCorr;
      m_suggestedCorrBindingData.YCorr =gridData.fYCorr;
      m_suggestedCorrBindingData.ZCorr = gridData.fZCorr;

      m_suggestedCorrBindingData.XThre = gridData.fXThre;
      m_suggestedCorrBindingData.YThre =gridData.fYThre;
      m_suggestedCorrBindingData.ZThre = gridData.fZThre;

      m_suggestedCorrBindingData.XCorrActions =gridData.strXCorrActions;
      m_suggestedCorrBindingData.YCorrActions =gridData.strYCorrActions;
      m_suggestedCorrBindingData.ZCorrActions =gridData.strZCorrActions;
    }

        private SuggestedCorrBindingData m_suggestedCorrBindingData = 
            new SuggestedCorrBindingData();
  }

    /// <summary>
    /// Keeps its own SuggestedCorrectionsGrid, separate from the one passed to UpdateBindingData,
    /// so later changes to the caller's grid are not shown until UpdateBindingData is called again.
    /// </summary>
    public class SuggestedCorrBindingData : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Backing store for every property below; each property reads and writes exactly one of
        /// its fields.
        /// </summary>
        private SuggestedCorrectionsGrid m_suggestedCorrGrid = 
            new SuggestedCorrectionsGrid();

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setting XCorr raises
        /// PropertyChanged for "XCorr". With no subscriber attached, the null-conditional call does
        /// nothing.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            this.PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }

        public string XTitle
        {
            get { return m_suggestedCorrGrid.strXTitle; }
            // Setters do not compare old and new values, so assigning an unchanged value still
            // raises a notification.
            set { m_suggestedCorrGrid.strXTitle = value; OnPropertyChanged(); }
        }
        public string YTitle
        {
            get { return m_suggestedCorrGrid.strYTitle; }
            set { m_suggestedCorrGrid.strYTitle = value; OnPropertyChanged(); }
        }
        public string ZTitle
        {
            get { return m_suggestedCorrGrid.strZTitle; }
            set { m_suggestedCorrGrid.strZTitle = value; OnPropertyChanged(); }
        }

        public float XCorr
        {
            get { return m_suggestedCorrGrid.fXCorr; }
            set { m_suggestedCorrGrid.fXCorr = value; OnPropertyChanged(); }
        }

        public float YCorr
        {
            get { return m_suggestedCorrGrid.fYCorr; }
            set { m_suggestedCorrGrid.fYCorr = value; OnPropertyChanged(); }
        }
        public float ZCorr
        {
            get { return m_suggestedCorrGrid.fZCorr; }
            set { m_suggestedCorrGrid.fZCorr = value; OnPropertyChanged();}
        }
        public float XThre
        {
            get { return m_suggestedCorrGrid.fXThre; }
            set { m_suggestedCorrGrid.fXThre = value;
                OnPropertyChanged();
            }
        }
        public float YThre
        {
            get { return m_suggestedCorrGrid.fYThre; }
            set { m_suggestedCorrGrid.fYThre = value; OnPropertyChanged(); }
        }
        public float ZThre
        {
            get { return m_suggestedCorrGrid.fZThre; }
            set { m_suggestedCorrGrid.fZThre = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Action text is stored as given, including null, and no check is made on it.
        /// </summary>
        public string XCorrActions
        {
            get { return m_suggestedCorrGrid.strXCorrActions; }
            set { m_suggestedCorrGrid.strXCorrActions = value; OnPropertyChanged(); }
        }
        public string YCorrActions
        {
            get { return m_suggestedCorrGrid.strYCorrActions; }
            set { m_suggestedCorrGrid.strYCorrActions = value; OnPropertyChanged(); }
        }
        public string ZCorrActions
        {
            get { return m_suggestedCorrGrid.strZCorrActions; }
            set { m_suggestedCorrGrid.strZCorrActions = value; OnPropertyChanged(); }
        }
    }

}
