/*
 * About dialog that fills its name and version text in code, centers itself once loaded, and can
 * be dragged by its header. RunExternal opens it modally from a ribbon command.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CalleBex;
using static CalleBex.WindowHelper;

namespace CalleBex
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;

    public partial class UI_About : Window
    {
        public UI_About()
        {
            this.InitializeComponent();

            // Center the window when loaded
            this.Loaded += (s, e) => WindowHelper.CenterWindowOnActiveScreen(this);

            string version = "Version 1.0.1";
            txtAppName.Text = "Garvetia Gutter for Revit";
            txtVersion.Text = version;
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left) return;
            // If FindAncestor reports a ButtonBase for the element under the press, the press is
            // left alone. This way, header buttons still receive their clicks instead of starting
            // a drag.
            if (FindAncestor<ButtonBase>(e.OriginalSource as DependencyObject) != null) return;

            // DragMove throws if the left button is no longer pressed. The empty catch keeps that
            // exception from escaping the handler.
            try { this.DragMove(); } catch { }
        }

        /// <summary>
        /// Entry point of the ribbon "About" button, called through DrateNex.CoreGlobals.ExecuteExternal.
        /// </summary>
        public static void RunExternal(Autodesk.Revit.UI.ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            new UI_About().ShowDialog();
        }
    }
}
