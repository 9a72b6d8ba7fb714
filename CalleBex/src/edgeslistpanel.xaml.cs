using System.Windows;
using System.Windows.Controls;

namespace CalleBex
{
    /// <summary>
    /// Per-element edges list panel.
    ///
    /// Selection changes and the per-row delete button are forwarded to the hosting
    /// window via <see cref="IEdgesListPanelHost"/>, so the panel only owns the UI plumbing.
    /// </summary>
    public partial class EdgesListPanel : UserControl
    {
        public EdgesListPanel()
        {
            InitializeComponent();
        }

        /// <summary>The host window. When null the panel resolves its hosting Window at event time.</summary>
        public IEdgesListPanelHost Host { get; set; }

        /// <summary>
        /// Looked up on each event, like the downpipe panel. With no host, the events are dropped.
        /// </summary>
        private IEdgesListPanelHost EffectiveHost
        {
            get { return Host ?? Window.GetWindow(this) as IEdgesListPanelHost; }
        }

        private void LstEdges_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            EffectiveHost?.OnEdgesSelectionChanged(sender, e);
        }

        private void BtnDeleteEdgeRow_Click(object sender, RoutedEventArgs e)
        {
            // Inside the item template, the button's DataContext is that row's item, so the host
            // can tell which edge was clicked.
            EffectiveHost?.OnEdgeDeleteButtonClick(sender as Button, e);
        }

        /// <summary>Direct access to the inner ListBox.</summary>
        public ListBox LstEdges { get { return lstEdges; } }
    }
}
