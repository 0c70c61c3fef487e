/*
 * Exposes the rotation and shift corrections, and their thresholds for each axis, from a
 * RegistCorrectionsGrid as bindable properties. Each of the twelve getters reads the matching grid
 * field, and each setter writes it and raises PropertyChanged with the property name. The grid is
 * created with the object and is only reached through these properties.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace NovelQAFusionRegistActivityNS
{
    public class RegistrationCorrBindingData : INotifyPropertyChanged
    {
        public float XRotatedCorr { get { return m_registCorrGrid.fXRotatedCorr; } set { m_registCorrGrid.fXRotatedCorr = value; OnPropertyChanged(); } }
        public float YRotatedCorr { get { return m_registCorrGrid.fYRotatedCorr; } set { m_registCorrGrid.fYRotatedCorr = value; OnPropertyChanged(); } }
        public float ZRotatedCorr { get { return m_registCorrGrid.fZRotatedCorr; } set { m_registCorrGrid.fZRotatedCorr = value; OnPropertyChanged(); } }
        public float XShiftCorr { get { return m_registCorrGrid.fXShiftCorr; } set { m_registCorrGrid.fXShiftCorr = value; OnPropertyChanged(); } }
        public float YShiftCorr { get { return m_registCorrGrid.fYShiftCorr; } set { m_registCorrGrid.fYShiftCorr = value; OnPropertyChanged(); } }
        public float ZShiftCorr { get { return m_registCorrGrid.fZShiftCorr; } set { m_registCorrGrid.fZShiftCorr = value; OnPropertyChanged(); } }
        public float XRotatedThre { get { return m_registCorrGrid.fXRotatedThre; } set { m_registCorrGrid.fXRotatedThre = value; OnPropertyChanged(); } }
        public float YRotatedThre { get { return m_registCorrGrid.fYRotatedThre; } set { m_registCorrGrid.fYRotatedThre = value; OnPropertyChanged(); } }
        public float ZRotatedThre { get { return m_registCorrGrid.fZRotatedThre; } set { m_registCorrGrid.fZRotatedThre = value; OnPropertyChanged(); } }
        public float XShiftThre { get { return m_registCorrGrid.fXShiftThre; } set { m_registCorrGrid.fXShiftThre = value; OnPropertyChanged(); } }
        public float YShiftThre { get { return m_registCorrGrid.fYShiftThre; } set { m_registCorrGrid.fYShiftThre = value; OnPropertyChanged(); } }
        public float ZShiftThre { get { return m_registCorrGrid.fZShiftThre; } set { m_registCorrGrid.fZShiftThre = value; OnPropertyChanged(); } }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The name defaults to the calling member through CallerMemberName, so each setter raises
        /// the event for its own property. The event fires even when the new value equals the old
        /// one.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        private RegistCorrectionsGrid m_registCorrGrid = new RegistCorrectionsGrid();
    }
}
