/*
 * Window that shows one of two bundled infographic images, chosen by the current UI culture, and
 * swaps the image when the language changes. The constructor loads the image first and then
 * subscribes to the localization manager's PropertyChanged. The subscription is removed on Closed,
 * so the shared instance keeps no reference to a closed window.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using CalleBex.Localization;

namespace CalleBex
{
    /// <summary>
    /// Non-modal window displaying the downpipe workflow infographic.
    /// </summary>
    public partial class UI_InfographicWindow : Window
    {
        private static readonly Uri InfographicEnUri = new Uri(
            "pack://application:,,,/Garvetia;component/Resources/Infographics/infographics_tooltip1.png",
            UriKind.Absolute);

        private static readonly Uri InfographicNoUri = new Uri(
            "pack://application:,,,/Garvetia;component/Resources/Infographics/infographics_tooltip1_no.png",
            UriKind.Absolute);

        public UI_InfographicWindow()
        {
            InitializeComponent();
            UpdateInfographicImage();
            LocalizationManager.Instance.PropertyChanged += OnLanguageChanged;
            Closed += (_, __) => LocalizationManager.Instance.PropertyChanged -= OnLanguageChanged;
        }

        private void OnLanguageChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a null or empty property name, or "Item[]" (the name raised for indexer
            // changes), counts as a language change. Any other property change is ignored.
            if (!string.IsNullOrEmpty(e?.PropertyName) && e.PropertyName != "Item[]") return;

            // The event may arrive off the UI thread. BeginInvoke queues the update on this
            // window's dispatcher, because the Image may only be touched there.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(UpdateInfographicImage));
                return;
            }

            UpdateInfographicImage();
        }

        /// <summary>Chooses the correct infographic for the current UI culture.</summary>
        private void UpdateInfographicImage()
        {
            try
            {
                // Only "nb-NO", compared ignoring case, selects the Norwegian image. For example,
                // "NB-no" matches, but "nn-NO", any other culture, or a null manager or culture
                // falls back to the English image.
                bool useNorwegian = string.Equals(
                    LocalizationManager.Instance?.CurrentCulture?.Name,
                    "nb-NO",
                    StringComparison.OrdinalIgnoreCase);

                imgInfographic.Source = new BitmapImage(useNorwegian ? InfographicNoUri : InfographicEnUri);
            }
            catch
            {
                // Leave existing image if pack loading fails
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void TopBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }
    }
}
