/*
 * Drain point list panel that hands list selection changes and row delete clicks to a host. The
 * host is taken from Host, or else from the containing window when it implements
 * IPointsListPanelHost. If neither exists, the event is ignored. LstDrainPoints exposes the list
 * to that host.
 */
using System.Windows;
using System.Windows.Controls;

namespace CalleBex
{
    public partial class PointsListPanel : UserControl
    {
        public PointsListPanel()
        {
            this.InitializeComponent();
        }

        public IPointsListPanelHost Host { get; set; }

        private IPointsListPanelHost EffectiveHost => this.Host ?? Window.GetWindow(this) as IPointsListPanelHost;

        private void LstDrainPoints_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            EffectiveHost?.OnPointsSelectionChanged(sender, e);
        }

        private void BtnDeleteDrainPointRow_Click(object sender, RoutedEventArgs e)
        {
            EffectiveHost?.OnPointDeleteButtonClick(sender as Button, e);
        }

        public ListBox LstDrainPoints => this.lstDrainPoints;
    }
}
