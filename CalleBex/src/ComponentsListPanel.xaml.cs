using System.Windows;
using System.Windows.Controls;

namespace CalleBex
{
    /// <summary>
    /// Panel hosting the "Run Components" list. Each item carries two action
    /// buttons (Select in Revit, Snap to Revit) in its ItemTemplate.
    /// </summary>
    public partial class ComponentsListPanel : UserControl
    {
        public ComponentsListPanel()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Host window that owns the components list and handles selection-changed,
        /// Select/Snap button click events. If null falls back to
        /// Window.GetWindow(this).
        /// </summary>
        public IComponentsListPanelHost Host { get; set; }

        /// <summary>
        /// Looked up on each event; with no host, the events are dropped.
        /// </summary>
        private IComponentsListPanelHost EffectiveHost =>
            Host ?? (Window.GetWindow(this) as IComponentsListPanelHost);

        /// <summary>
        /// Exposed so the host can fill the list. The {Binding} template shows each item's
        /// ToString().
        /// </summary>
        public ListBox LstComponents => lstComponents;

        private void LstComponents_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            EffectiveHost?.OnComponentsSelectionChanged(sender, e);
        }

        private void BtnSelectComponentInstance_Click(object sender, RoutedEventArgs e)
        {
            // The button's DataContext is its row's item, and clicking it does not necessarily
            // change the selection.
            EffectiveHost?.OnSelectComponentInstanceClick(sender as Button, e);
        }

        private void BtnSnapToRevit_Click(object sender, RoutedEventArgs e)
        {
            EffectiveHost?.OnSnapToRevitClick(sender as Button, e);
        }
    }
}
