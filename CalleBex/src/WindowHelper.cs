using System.Windows;
using System.Windows.Media;

namespace CalleBex
{
    /// <summary>
    /// Placement shared by the add-in's windows.
    /// </summary>
    public static class WindowHelper
    {
        /// <summary>
        /// Centers the window in the working area of the screen that holds the mouse pointer. The
        /// window's size must be known, so callers run this from Loaded.
        /// </summary>
        public static void CenterWindowOnActiveScreen(Window window)
        {
            if (window == null) return;

            System.Drawing.Rectangle area = System.Windows.Forms.Screen.FromPoint(System.Windows.Forms.Cursor.Position).WorkingArea;
            // Screen bounds are in device pixels, while Left and Top are in device-independent
            // units, so the corners are converted with the window's DPI transform.
            Matrix fromDevice = PresentationSource.FromVisual(window)?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
            Point topLeft = fromDevice.Transform(new Point(area.Left, area.Top));
            Point bottomRight = fromDevice.Transform(new Point(area.Right, area.Bottom));

            window.Left = topLeft.X + (bottomRight.X - topLeft.X - window.ActualWidth) / 2;
            window.Top = topLeft.Y + (bottomRight.Y - topLeft.Y - window.ActualHeight) / 2;
        }

        /// <summary>
        /// Nearest element of type T at or above the given one in the visual tree, or null.
        /// </summary>
        public static T FindAncestor<T>(DependencyObject current) where T : DependencyObject
        {
            while (current != null)
            {
                if (current is T match) return match;
                // Content elements such as Run are not Visuals and have no visual parent.
                current = current is Visual || current is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(current)
                    : LogicalTreeHelper.GetParent(current);
            }
            return null;
        }
    }
}
