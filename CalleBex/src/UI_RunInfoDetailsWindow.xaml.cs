/*
 * Details window that shows the text it is given, showing null as empty. It closes from its button
 * and can be dragged by the top bar.
 */
using System.Windows;
using System.Windows.Input;

namespace CalleBex
{
    public partial class UI_RunInfoDetailsWindow : Window
    {
        public UI_RunInfoDetailsWindow(string detailsText)
        {
            this.InitializeComponent();
            this.txtDetails.Text = detailsText ?? string.Empty;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void TopBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                this.DragMove();
            }
        }
    }
}
