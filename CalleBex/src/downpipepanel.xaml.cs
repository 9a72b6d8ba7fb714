using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CalleBex
{
    /// <summary>
    /// Downpipe parameter panel shown in edit mode. On commit (focus loss or Enter) it calls
    /// back to the host window through <see cref="IDownpipePanelHost"/>.
    ///
    /// Mouse-wheel scrolling is handled internally: when the content overflows, the wheel
    /// scrolls the inner ScrollViewer; once pinned at a top/bottom boundary, or when content
    /// fits without overflowing, the event is forwarded to the parent.
    /// </summary>
    public partial class DownpipePanel : UserControl
    {
        public DownpipePanel()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The host window. When null the panel resolves its hosting <see cref="Window"/> from
        /// the logical tree at event time.
        /// </summary>
        public IDownpipePanelHost Host { get; set; }

        /// <summary>
        /// Resolved on every event rather than cached, because Window.GetWindow returns null until
        /// the panel is attached to a window. If neither source yields a host, commits are silently
        /// dropped.
        /// </summary>
        private IDownpipePanelHost EffectiveHost => Host ?? Window.GetWindow(this) as IDownpipePanelHost;

        // ----- Commit wiring -------------------------------------------------------------------

        private void TxtDpParam_LostFocus(object sender, RoutedEventArgs e)
        {
            EffectiveHost?.OnDownpipeTextCommitted(sender as TextBox);
        }

        private void TxtDpParam_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Marking Enter handled keeps it from bubbling to the host window. A later focus
                // loss commits again, so the host can receive the same value twice.
                EffectiveHost?.OnDownpipeTextCommitted(sender as TextBox);
                e.Handled = true;
            }
        }

        private void CmbDpParam_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            EffectiveHost?.OnDownpipeSelectionChanged(sender as ComboBox);
        }

        /// <summary>
        /// Digits-only input gate for the unsigned numeric downpipe fields.
        /// </summary>
        private void TxtDpParam_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !IsAllDigits(e.Text);
        }

        /// <summary>
        /// Signed angle fields accept a leading minus and at most one decimal digit.
        /// </summary>
        private void TxtDpParamSigned_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !IsValidSignedOneDecimalInput(sender as TextBox, e.Text);
        }

        /// <summary>
        /// Empty input returns false, so an empty composition is rejected. char.IsDigit also
        /// accepts non-ASCII decimal digits.
        /// </summary>
        internal static bool IsAllDigits(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            foreach (char c in text)
            {
                if (!char.IsDigit(c))
                {
                    return false;
                }
            }

            return true;
        }

        internal static bool IsValidSignedIntegerInput(TextBox box, string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            string current = box?.Text ?? string.Empty;
            int selectionStart = box?.CaretIndex ?? current.Length;
            int selectionLength = box?.SelectionLength ?? 0;
            string withoutSelection = selectionLength > 0
                ? current.Remove(selectionStart, System.Math.Min(selectionLength, current.Length - selectionStart))
                : current;
            // Builds the text as it would be after the keystroke, with any selection replaced. For
            // example, with "-1" and the caret at 2, typing "2" gives "-12".
            string candidate = withoutSelection.Substring(0, selectionStart)
                + text
                + withoutSelection.Substring(selectionStart);
            // Allows a bare "-" or an empty string, so a value can be typed from scratch.
            return Regex.IsMatch(candidate, @"^-?\d*$");
        }

        internal static bool IsValidSignedOneDecimalInput(TextBox box, string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            string current = box?.Text ?? string.Empty;
            int selectionStart = box?.CaretIndex ?? current.Length;
            int selectionLength = box?.SelectionLength ?? 0;
            string withoutSelection = selectionLength > 0
                ? current.Remove(selectionStart, System.Math.Min(selectionLength, current.Length - selectionStart))
                : current;
            // The same candidate construction as the integer check above.
            string candidate = withoutSelection.Substring(0, selectionStart)
                + text
                + withoutSelection.Substring(selectionStart);
            // Either '.' or ',' is accepted as the separator. "12." plus "5" gives "12.5" and
            // passes; "12.5" plus "6" gives "12.56" and fails.
            return Regex.IsMatch(candidate, @"^-?\d*(?:[.,]\d?)?$");
        }
        // ----- Field and selector access --------------------------------------------------------

        private System.Collections.Generic.IEnumerable<FrameworkElement> InputControls()
        {
            yield return txtDpLength;
            yield return txtDpHeight;
            yield return txtDpAngle;
            yield return txtDpTopSegmentHeight;
            yield return txtDpGooseneckCustomHeight;
            yield return txtDpFitting1Height;
            yield return txtDpFitting1Angle;
            // Optional controls are looked up by name and yielded only if the XAML defines them.
            if (FindName("txtDpBranch1CustomAngle") is FrameworkElement branch1CustomAngle)
            {
                yield return branch1CustomAngle;
            }

            yield return txtDpFitting2Height;
            yield return txtDpFitting2Angle;
            if (FindName("txtDpBranch2CustomAngle") is FrameworkElement branch2CustomAngle)
            {
                yield return branch2CustomAngle;
            }

            yield return txtDpBottomFittingAngle;
            yield return cmbDpElbowAngleSelector;
            yield return cmbDpTopFittingType;
            yield return cmbDpFitting1Type;
            if (FindName("cmbDpBranch1AngleSelector") is FrameworkElement branch1AngleSelector)
            {
                yield return branch1AngleSelector;
            }

            yield return cmbDpFitting2Type;
            if (FindName("cmbDpBranch2AngleSelector") is FrameworkElement branch2AngleSelector)
            {
                yield return branch2AngleSelector;
            }

            yield return cmbDpBottomFittingType;
            if (FindName("cmbDpAdapterProfileSelector") is FrameworkElement adapterProfileSelector)
            {
                yield return adapterProfileSelector;
            }
        }

        /// <summary>Find the TextBox whose Tag matches the given model parameter name, or null.</summary>
        public TextBox FindTextBox(string paramName)
        {
            foreach (var control in InputControls())
            {
                if (control is TextBox tb && string.Equals(tb.Tag as string, paramName, System.StringComparison.Ordinal))
                {
                    return tb;
                }
            }
            return null;
        }

        /// <summary>Find the ComboBox whose Tag matches the given model parameter name, or null.</summary>
        public ComboBox FindComboBox(string paramName)
        {
            foreach (var control in InputControls())
            {
                if (control is ComboBox cb && string.Equals(cb.Tag as string, paramName, System.StringComparison.Ordinal))
                {
                    return cb;
                }
            }
            return null;
        }

        /// <summary>Set the text of the TextBox with the given Tag. No-op if not found.</summary>
        public void SetFieldText(string paramName, string text)
        {
            var tb = FindTextBox(paramName);
            if (tb != null)
            {
                // Setting Text does not commit; only focus loss or Enter notifies the host.
                tb.Text = text ?? string.Empty;
            }
        }

        /// <summary>Get the current (trimmed) text of the TextBox with the given Tag, or empty string.</summary>
        public string GetFieldText(string paramName)
        {
            var tb = FindTextBox(paramName);
            return tb != null ? (tb.Text ?? string.Empty).Trim() : string.Empty;
        }

        /// <summary>Select the ComboBoxItem inside the named ComboBox whose Tag equals the given tag, or clear the selection if not found.</summary>
        public void SetSelectorByTag(string paramName, string tag)
        {
            var cb = FindComboBox(paramName);
            if (cb == null)
            {
                return;
            }
            foreach (var item in cb.Items)
            {
                if (item is ComboBoxItem cbi && string.Equals(cbi.Tag as string, tag, System.StringComparison.Ordinal))
                {
                    // Assigning the selection raises SelectionChanged, so the host is notified for
                    // programmatic changes too.
                    cb.SelectedItem = cbi;
                    return;
                }
            }
            // An unknown or null tag clears the selection, which also raises SelectionChanged.
            cb.SelectedIndex = -1;
        }

        /// <summary>Return the Tag of the currently selected ComboBoxItem in the named combo box, or null.</summary>
        public string GetSelectorTag(string paramName)
        {
            var cb = FindComboBox(paramName);
            return (cb?.SelectedItem as ComboBoxItem)?.Tag as string;
        }

        /// <summary>Enable or disable the editable content grid.</summary>
        public void SetContentEnabled(bool enabled)
        {
            gridDownpipePanel.IsEnabled = enabled;
        }

        // ----- Mouse wheel scrolling / forwarding  ---------------------------------------------

        private void ScrollDownpipe_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // If an inner control has already consumed the wheel, nothing is scrolled or
            // forwarded.
            if (e.Handled)
            {
                return;
            }

            if (scrollDownpipe.ScrollableHeight <= 0d)
            {
                // Content fits within the panel; let the parent handle the wheel.
                ForwardMouseWheelToParent(e);
                return;
            }

            bool wheelUp = e.Delta > 0;
            bool atTop = scrollDownpipe.VerticalOffset <= 0d;
            // Uses >= so an offset at or past ScrollableHeight counts as the bottom.
            bool atBottom = scrollDownpipe.VerticalOffset >= scrollDownpipe.ScrollableHeight;

            if ((wheelUp && atTop) || (!wheelUp && atBottom))
            {
                // Already at a boundary; let the parent handle the wheel.
                ForwardMouseWheelToParent(e);
                return;
            }

            // Delta is positive for wheel-up, so one notch of +120 moves the offset up by 120.
            scrollDownpipe.ScrollToVerticalOffset(scrollDownpipe.VerticalOffset - e.Delta);
            e.Handled = true;
        }

        private void ForwardMouseWheelToParent(MouseWheelEventArgs e)
        {
            // The original event is marked handled so the ScrollViewer does not also scroll. A
            // fresh MouseWheel event then bubbles from the logical Parent. If there is no Parent,
            // the wheel is swallowed.
            e.Handled = true;
            var newEventArgs = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
            {
                RoutedEvent = MouseWheelEvent,
                Source = this
            };
            (Parent as UIElement)?.RaiseEvent(newEventArgs);
        }
    }
}
