/*
 * Runs list panel that forwards selection changes and the repair and delete row clicks to a host.
 * The host is found on each event from Host, or else from the containing window as
 * IRunsListPanelHost. Events with no host are ignored.
 */
using System.Windows;
using System.Windows.Controls;

namespace CalleBex
{
    public partial class RunsListPanel : UserControl
    {
        public RunsListPanel()
        {
            this.InitializeComponent();
        }

        public IRunsListPanelHost Host { get; set; }

        private IRunsListPanelHost EffectiveHost => this.Host ?? Window.GetWindow(this) as IRunsListPanelHost;

        private void LstRuns_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            EffectiveHost?.OnRunsSelectionChanged(sender, e);
        }

        private void BtnRepairRunGeometryDrift_Click(object sender, RoutedEventArgs e)
        {
            // The sender is cast with as, so a sender that is not a Button reaches the host as
            // null.
            EffectiveHost?.OnRunRepairButtonClick(sender as Button, e);
        }

        private void BtnDeleteRunRow_Click(object sender, RoutedEventArgs e)
        {
            EffectiveHost?.OnRunDeleteButtonClick(sender as Button, e);
        }

        public ListBox LstRuns => this.lstRuns;
    }
}
