/*
 * A dockable pane of checkboxes (energy, power, profile, per-phase current and voltage, frequency)
 * that chooses what a graph view shows, with two separate sets of saved check states: G fields for
 * group mode and C fields for counter mode. SetGroupMode or SetCounterMode loads one set into the
 * boxes and enables the boxes that mode allows. After that, every check or uncheck copies all box
 * states back into the active set and pushes every state to the Listener. The save button asks the
 * Listener to save for the current mode.
 */
using System.Windows;
using System.Windows.Controls;
using AvalonDock;

namespace Dispatcher.Panes {
    /// <summary>
    /// Логика взаимодействия для GraphicTypeWnd.xaml
    /// </summary>
    public partial class GraphicTypeWnd : DockableContent {

        /// <summary>
        /// InitializeComponent builds the checkboxes and SaveBtn from the XAML, so it must run
        /// before either mode method or handler touches them.
        /// </summary>
        public GraphicTypeWnd() {
            InitializeComponent();
        }

        /// <summary>
        /// Cleared while a mode method writes IsChecked. Each write raises the Checked or Unchecked
        /// handler, and without this flag those handlers would copy half-loaded box states into the
        /// saved fields.
        /// </summary>
        public bool Interactive = true;

        /// <summary>
        /// Chooses which field set (G or C) the handler writes. It is also passed to every Listener
        /// call and to SaveContent.
        /// </summary>
        public bool GroupMode = false;
        /// <summary>
        /// Set by the first SetGroupMode or SetCounterMode; until then the window restores the saved
        /// checks and layout on every selection.
        /// </summary>
        public bool ModeInitialized = false;

        /// <summary>
        /// Saved counter-mode states. SetCounterMode copies them into the boxes, and Checked
        /// overwrites them from the boxes when GroupMode is false. By default only the energy AC
        /// box starts checked.
        /// </summary>
        public bool CEnergyACChk=true;
        public bool CEnergyATChk=false;
        public bool CEnergyRCChk=false;
        public bool CEnergyRTChk=false;

        public bool CPowerACChk=false;
        public bool CPowerRCChk=false;
        public bool CPowerATChk=false;
        public bool CPowerRTChk=false;

        public bool CProfileAChk=false;
        public bool CProfileRChk=false;

        public bool CCurrentAChk=false;
        public bool CVoltageAChk=false;

        public bool CCurrentBChk=false;
        public bool CVoltageBChk=false;

        public bool CCurrentCChk=false;
        public bool CVoltageCChk=false;

        public bool CFrequencyChk = false;

        /// <summary>
        /// Saved group-mode states, with the same default as the counter set. Only the energy boxes
        /// are enabled in group mode, so a user click changes only those four fields. The others
        /// still round-trip through the boxes unchanged.
        /// </summary>
        public bool GEnergyACChk=true;
        public bool GEnergyATChk=false;
        public bool GEnergyRCChk=false;
        public bool GEnergyRTChk=false;

        public bool GPowerACChk=false;
        public bool GPowerRCChk=false;
        public bool GPowerATChk=false;
        public bool GPowerRTChk=false;

        public bool GProfileAChk=false;
        public bool GProfileRChk=false;

        public bool GCurrentAChk=false;
        public bool GVoltageAChk=false;

        public bool GCurrentBChk=false;
        public bool GVoltageBChk=false;

        public bool GCurrentCChk=false;
        public bool GVoltageCChk=false;

        public bool GFrequencyChk=false;

        /// <summary>
        /// Receives the show calls and the save request. While it is null, box changes only update
        /// the saved fields.
        /// </summary>
        public GraphicsListener Listener;

        /// <summary>
        /// The order matters here: clear Interactive, set enablement, load the G values, then set
        /// Interactive again. Only the four energy boxes stay enabled. The disabled boxes are still
        /// loaded from their G fields, so a true stored there is still sent to the Listener.
        /// </summary>
        public void SetGroupMode() {
            GroupMode = true;
            Interactive = false;
            EnergyACChk.IsEnabled = true;
            EnergyATChk.IsEnabled = true;
            EnergyRCChk.IsEnabled = true;
            EnergyRTChk.IsEnabled = true;
            PowerACChk.IsEnabled = false;
            PowerATChk.IsEnabled = false;
            PowerRCChk.IsEnabled = false;
            PowerRTChk.IsEnabled = false;
            ProfileAChk.IsEnabled = false;
            ProfileRChk.IsEnabled = false;
            CurrentAChk.IsEnabled = false;
            CurrentBChk.IsEnabled = false;
            CurrentCChk.IsEnabled = false;
            VoltageAChk.IsEnabled = false;
            VoltageCChk.IsEnabled = false;
            VoltageBChk.IsEnabled = false;
            FrequencyChk.IsEnabled = false;
            // Each assignment that changes a box runs Checked with Interactive false. That skips
            // the field copy but still sends all 17 states to the Listener, so it sees each
            // intermediate mix of old and new values.
            EnergyACChk.IsChecked = GEnergyACChk;
            EnergyATChk.IsChecked = GEnergyATChk;
            EnergyRCChk.IsChecked = GEnergyRCChk;
            EnergyRTChk.IsChecked = GEnergyRTChk;
            PowerACChk.IsChecked = GPowerACChk;
            PowerATChk.IsChecked = GPowerATChk;
            PowerRCChk.IsChecked = GPowerRCChk;
            PowerRTChk.IsChecked = GPowerRTChk;
            ProfileAChk.IsChecked = GProfileAChk;
            ProfileRChk.IsChecked = GProfileRChk;
            CurrentAChk.IsChecked = GCurrentAChk;
            CurrentBChk.IsChecked = GCurrentBChk;
            CurrentCChk.IsChecked = GCurrentCChk;
            VoltageAChk.IsChecked = GVoltageAChk;
            VoltageCChk.IsChecked = GVoltageCChk;
            VoltageBChk.IsChecked = GVoltageBChk;
            FrequencyChk.IsChecked = GFrequencyChk;
            // Re-enabled only once every box holds the group values, so the next user click copies
            // a consistent set into the G fields.
            Interactive = true;
            SaveBtn.IsEnabled = true;
            ModeInitialized = true;
        }

        /// <summary>
        /// Runs the same sequence as SetGroupMode, but enables all 17 boxes and loads the C values
        /// instead of the G values.
        /// </summary>
        public void SetCounterMode() {
            GroupMode = false;
            Interactive = false;
            EnergyACChk.IsEnabled = true;
            EnergyATChk.IsEnabled = true;
            EnergyRCChk.IsEnabled = true;
            EnergyRTChk.IsEnabled = true;
            PowerACChk.IsEnabled = true;
            PowerRCChk.IsEnabled = true;
            PowerATChk.IsEnabled = true;
            PowerRTChk.IsEnabled = true;
            ProfileAChk.IsEnabled = true;
            ProfileRChk.IsEnabled = true;
            CurrentAChk.IsEnabled = true;
            VoltageAChk.IsEnabled = true;
            CurrentBChk.IsEnabled = true;
            VoltageBChk.IsEnabled = true;
            CurrentCChk.IsEnabled = true;
            VoltageCChk.IsEnabled = true;
            FrequencyChk.IsEnabled = true;
            EnergyACChk.IsChecked = CEnergyACChk;
            EnergyATChk.IsChecked = CEnergyATChk;
            EnergyRCChk.IsChecked = CEnergyRCChk;
            EnergyRTChk.IsChecked = CEnergyRTChk;
            PowerACChk.IsChecked = CPowerACChk;
            PowerRCChk.IsChecked = CPowerRCChk;
            PowerATChk.IsChecked = CPowerATChk;
            PowerRTChk.IsChecked = CPowerRTChk;
            ProfileAChk.IsChecked = CProfileAChk;
            ProfileRChk.IsChecked = CProfileRChk;
            CurrentAChk.IsChecked = CCurrentAChk;
            VoltageAChk.IsChecked = CVoltageAChk;
            CurrentBChk.IsChecked = CCurrentBChk;
            VoltageBChk.IsChecked = CVoltageBChk;
            CurrentCChk.IsChecked = CCurrentCChk;
            VoltageCChk.IsChecked = CVoltageCChk;
            FrequencyChk.IsChecked = CFrequencyChk;
            Interactive = true;
            SaveBtn.IsEnabled = true;
            ModeInitialized = true;
        }

        /// <summary>
        /// Shared handler for both check transitions. It copies every box, not just the sender.
        /// IsChecked == true turns a null (indeterminate) state into false.
        /// </summary>
        private void Checked(object sender, RoutedEventArgs e) {
            if (Interactive) {
                if (GroupMode) {
                    GEnergyACChk = EnergyACChk.IsChecked == true;
                    GEnergyATChk = EnergyATChk.IsChecked == true;
                    GEnergyRCChk = EnergyRCChk.IsChecked == true;
                    GEnergyRTChk = EnergyRTChk.IsChecked == true;
                    GPowerACChk = PowerACChk.IsChecked == true;
                    GPowerRCChk = PowerRCChk.IsChecked == true;
                    GPowerATChk = PowerATChk.IsChecked == true;
                    GPowerRTChk = PowerRTChk.IsChecked == true;
                    GProfileAChk = ProfileAChk.IsChecked == true;
                    GProfileRChk = ProfileRChk.IsChecked == true;
                    GCurrentAChk = CurrentAChk.IsChecked == true;
                    GVoltageAChk = VoltageAChk.IsChecked == true;
                    GCurrentBChk = CurrentBChk.IsChecked == true;
                    GVoltageBChk = VoltageBChk.IsChecked == true;
                    GCurrentCChk = CurrentCChk.IsChecked == true;
                    GVoltageCChk = VoltageCChk.IsChecked == true;
                    GFrequencyChk = FrequencyChk.IsChecked == true;
                } else {
                    CEnergyACChk = EnergyACChk.IsChecked == true;
                    CEnergyATChk = EnergyATChk.IsChecked == true;
                    CEnergyRCChk = EnergyRCChk.IsChecked == true;
                    CEnergyRTChk = EnergyRTChk.IsChecked == true;
                    CPowerACChk = PowerACChk.IsChecked == true;
                    CPowerRCChk = PowerRCChk.IsChecked == true;
                    CPowerATChk = PowerATChk.IsChecked == true;
                    CPowerRTChk = PowerRTChk.IsChecked == true;
                    CProfileAChk = ProfileAChk.IsChecked == true;
                    CProfileRChk = ProfileRChk.IsChecked == true;
                    CCurrentAChk = CurrentAChk.IsChecked == true;
                    CVoltageAChk = VoltageAChk.IsChecked == true;
                    CCurrentBChk = CurrentBChk.IsChecked == true;
                    CVoltageBChk = VoltageBChk.IsChecked == true;
                    CCurrentCChk = CurrentCChk.IsChecked == true;
                    CVoltageCChk = VoltageCChk.IsChecked == true;
                    CFrequencyChk = FrequencyChk.IsChecked == true;
                }
            }
            // Runs whether or not Interactive is set. Every call sends all 17 states with -1 as
            // the first argument and the current GroupMode.
            if (Listener != null) {
                Listener.ShowEnergyAC(-1,GroupMode, EnergyACChk.IsChecked == true);
                Listener.ShowEnergyAT(-1, GroupMode, EnergyATChk.IsChecked == true);
                Listener.ShowEnergyRC(-1, GroupMode, EnergyRCChk.IsChecked == true);
                Listener.ShowEnergyRT(-1, GroupMode, EnergyRTChk.IsChecked == true);
                Listener.ShowPowerAC(-1, GroupMode, PowerACChk.IsChecked == true);
                Listener.ShowPowerRC(-1, GroupMode, PowerRCChk.IsChecked == true);
                Listener.ShowPowerAT(-1, GroupMode, PowerATChk.IsChecked == true);
                Listener.ShowPowerRT(-1, GroupMode, PowerRTChk.IsChecked == true);
                Listener.ShowProfileA(-1, GroupMode, ProfileAChk.IsChecked == true);
                Listener.ShowProfileR(-1, GroupMode, ProfileRChk.IsChecked == true);
                Listener.ShowCurrentA(-1, GroupMode, CurrentAChk.IsChecked == true);
                Listener.ShowVoltageA(-1, GroupMode, VoltageAChk.IsChecked == true);
                Listener.ShowCurrentB(-1, GroupMode, CurrentBChk.IsChecked == true);
                Listener.ShowVoltageB(-1, GroupMode, VoltageBChk.IsChecked == true);
                Listener.ShowCurrentC(-1, GroupMode, CurrentCChk.IsChecked == true);
                Listener.ShowVoltageC(-1, GroupMode, VoltageCChk.IsChecked == true);
                Listener.ShowFrequency(-1, GroupMode, FrequencyChk.IsChecked == true);
            }
        }

        /// <summary>
        /// Forwards to Checked, so unchecking takes the same copy-and-notify path as checking.
        /// </summary>
        private void Unchecked(object sender, RoutedEventArgs e) {
            Checked(sender, e);
        }

        /// <summary>
        /// SaveBtn handler. The mode methods enable the button. Passing GroupMode lets the Listener
        /// tell which saved set to store, and nothing happens without a Listener.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e) {
            if (Listener != null) {
                Listener.SaveContent(GroupMode);
            }
        }
    }
}
