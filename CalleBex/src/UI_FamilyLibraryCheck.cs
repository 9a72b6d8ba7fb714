/*
 * Lists how each entry returned by FamilySymbolLibrary.ValidateProject for the given Revit
 * document was resolved: by type ID, by fallback family and type, or not at all. The constructor
 * runs Populate once. Populate maps each entry to a coloured display row and writes a summary of
 * the counts. Clicking a column header sorts the list's default view by that column's bound
 * property, and repeated clicks on the same header toggle the direction.
 */
using Autodesk.Revit.DB;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace CalleBex
{
    public partial class UI_FamilyLibraryCheck : Window
    {
        /// <summary>
        /// Display-only projection of one resolution entry. The list's columns bind to these
        /// property names, and header sorting uses the same names.
        /// </summary>
        private sealed class SpecRow
        {
            public string Role { get; set; }
            public string CrossSection { get; set; }
            public string TypeId { get; set; }
            public string FallbackFamily { get; set; }
            public string FallbackType { get; set; }
            public string StatusText { get; set; }
            public FamilySymbolLibrary.SpecResolutionStatus Status { get; set; }
            public Brush RowBrush { get; set; }

            /// <summary>
            /// Any status other than ByTypeId or ByFallback falls into the red "Missing" case. Null
            /// spec strings become empty, except TypeId, which is shown as a dash.
            /// </summary>
            public static SpecRow From(FamilySymbolLibrary.SpecResolution e)
            {
                Brush brush;
                string description;
                switch (e.Status)
                {
                    case FamilySymbolLibrary.SpecResolutionStatus.ByTypeId:
                        brush = Brushes.Green;
                        description = "Type ID";
                        break;
                    case FamilySymbolLibrary.SpecResolutionStatus.ByFallback:
                        brush = Brushes.Black;
                        description = "Fallback";
                        break;
                    default:
                        brush = Brushes.Red;
                        description = "Missing";
                        break;
                }
                return new SpecRow
                {
                    Role = e.Spec.Role.ToString(),
                    CrossSection = e.Spec.CrossSection ?? "",
                    TypeId = e.Spec.TypeId ?? "—",
                    FallbackFamily = e.Spec.FallbackFamilyName ?? "",
                    FallbackType = e.Spec.FallbackTypeName ?? "",
                    StatusText = description,
                    Status = e.Status,
                    RowBrush = brush
                };
            }
        }

        public UI_FamilyLibraryCheck(Document doc)
        {
            InitializeComponent();
            Populate(doc);
        }

        private void Populate(Document doc)
        {
            var result = FamilySymbolLibrary.ValidateProject(doc);
            // The rows list becomes the ItemsSource, so ColumnHeader_Click later sorts this same
            // collection through its default view.
            var rows = result.Entries.Select(SpecRow.From).ToList();
            lstSpecs.ItemsSource = rows;

            int total = rows.Count;
            int byTypeId = rows.Count(r => r.Status == FamilySymbolLibrary.SpecResolutionStatus.ByTypeId);
            int byFallback = rows.Count(r => r.Status == FamilySymbolLibrary.SpecResolutionStatus.ByFallback);
            int missing = rows.Count(r => r.Status == FamilySymbolLibrary.SpecResolutionStatus.Missing);

            txtSummary.Text = string.Format(
                "{0} entries — {1} by Type ID, {2} by fallback, {3} missing.",
                total, byTypeId, byFallback, missing);
        }

        /// <summary>
        /// Only columns whose DisplayMemberBinding is a Binding with a non-empty path can be
        /// sorted. Any other header returns early and leaves the order unchanged.
        /// </summary>
        private void ColumnHeader_Click(object sender, RoutedEventArgs e)
        {
            var header = e.OriginalSource as GridViewColumnHeader;
            if (header == null) return;
            if (header.Column == null) return;
            var binding = header.Column.DisplayMemberBinding as System.Windows.Data.Binding;
            if (binding == null) return;
            var propName = binding.Path?.Path;
            if (string.IsNullOrEmpty(propName)) return;

            var view = CollectionViewSource.GetDefaultView(lstSpecs.ItemsSource);
            if (view == null) return;

            // Example: the first click on Role sorts ascending. A second click finds Role
            // ascending and switches to descending. A third click finds descending and goes back
            // to ascending. Clicking a different column always starts ascending.
            var direction = System.ComponentModel.ListSortDirection.Ascending;
            if (view.SortDescriptions.Count > 0
                && view.SortDescriptions[0].PropertyName == propName
                && view.SortDescriptions[0].Direction == System.ComponentModel.ListSortDirection.Ascending)
            {
                direction = System.ComponentModel.ListSortDirection.Descending;
            }
            // Clearing first keeps a single sort key, so the newest header replaces the previous
            // ordering instead of adding to it.
            view.SortDescriptions.Clear();
            view.SortDescriptions.Add(new System.ComponentModel.SortDescription(propName, direction));
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
