/*
 * Lists Revit extensible storage schemas with a count of how many elements in the given document
 * carry each one, and lets the user erase a chosen schema together with its data. The constructor
 * fills in carrier counts on the incoming rows before binding them. Deletion asks for
 * confirmation, looks the schema up and runs TryEraseSchemaAndEntities inside one transaction.
 * That routine first tries a static Schema erase method found by reflection, and otherwise removes
 * entities element by element and then attempts a Document-level erase. After a successful commit
 * it shows a per-category summary and rebuilds the list from the schemas in the session through
 * RefreshFromSession, with _document shared by counting and deleting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using DrateNex;
using CalleBex.Localization;

namespace CalleBex
{
    public partial class UI_ExtensibleStorageSchemas : System.Windows.Window
    {
        /// <summary>
        /// Target of both carrier counting and the delete transaction; when null,
        /// UpdateCarrierCounts leaves counts as given and the confirmation text falls back to the
        /// NotSet string.
        /// </summary>
        private readonly Autodesk.Revit.DB.Document _document;

        public UI_ExtensibleStorageSchemas(Autodesk.Revit.DB.Document document, IList<SchemaRow> rows)
        {
            // Assigned before UpdateCarrierCounts runs, because counting reads this field.
            _document = document;
            InitializeComponent();
            ApplyLocalization();

            // A null list becomes an empty one, so the summary reports 0; the row objects
            // themselves are the caller's, so their CarrierCount values are overwritten in place.
            var safeRows = rows != null ? rows.ToList() : new List<SchemaRow>();
            // Counts are filled before binding because SchemaRow raises no change notifications,
            // so values set after binding would not reach the list.
            UpdateCarrierCounts(safeRows);
            SetRows(safeRows);

            // Centering waits for Loaded, when the window has its final size.
            Loaded += (s, e) => WindowHelper.CenterWindowOnActiveScreen(this);
        }

        private void ApplyLocalization()
        {
            Title = CalleBex.Localization.Strings.Get("DebugSchemas_WindowTitle");

            txtHeader.Text = CalleBex.Localization.Strings.Get("DebugSchemas_Header");

            colSchemaName.Header = CalleBex.Localization.Strings.Get("DebugSchemas_ColumnSchemaName");
            colCarrierCount.Header = CalleBex.Localization.Strings.Get("DebugSchemas_ColumnCarrierCount");
            colVendor.Header = CalleBex.Localization.Strings.Get("DebugSchemas_ColumnVendor");
            colDescription.Header = CalleBex.Localization.Strings.Get("DebugSchemas_ColumnDescription");
            colGuid.Header = CalleBex.Localization.Strings.Get("DebugSchemas_ColumnGuid");

            // Looked up by name so the layout may omit this button; if it is absent, the step is
            // skipped without error.
            if (FindName("btnDeleteSelected") is System.Windows.Controls.Button deleteBtn)
                deleteBtn.Content = CalleBex.Localization.Strings.Get("DebugSchemas_DeleteSelected");

            btnClose.Content = CalleBex.Localization.Strings.Get("DebugSchemas_Close");
        }

        private void SetRows(List<SchemaRow> rows)
        {
            lstSchemas.ItemsSource = rows;
            // The summary counts schema rows, not carrier elements.
            txtSummary.Text = CalleBex.Localization.Strings.GetFormat("DebugSchemas_Summary_Format", rows.Count);
        }

        private void DeleteSelected_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!(lstSchemas.SelectedItem is SchemaRow row))
            {
                System.Windows.MessageBox.Show(
                    this,
                    CalleBex.Localization.Strings.Get("DebugSchemas_SelectRowFirst"),
                    CalleBex.Localization.Strings.Get("Common_DialogTitle"),
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
                return;
            }

            // Rows built by RefreshFromSession store the GUID in "D" form, which parses here; any
            // other text stops the delete before anything is asked.
            if (!Guid.TryParse(row.Guid, out var schemaGuid))
            {
                System.Windows.MessageBox.Show(
                    this,
                    CalleBex.Localization.Strings.Get("DebugSchemas_InvalidGuid"),
                    CalleBex.Localization.Strings.Get("Common_DialogTitle"),
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                return;
            }

            // No is the default result, so pressing Enter or dismissing the box cancels; the
            // format receives the document title (or NotSet), the schema name and a newline.
            var confirm = System.Windows.MessageBox.Show(
                this,
                CalleBex.Localization.Strings.GetFormat("DebugSchemas_ConfirmDelete_Format", _document?.Title ?? CalleBex.Localization.Strings.Get("DebugSchemas_NotSet"), row.SchemaName, Environment.NewLine),
                CalleBex.Localization.Strings.Get("DebugSchemas_ConfirmDeleteTitle"),
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning,
                System.Windows.MessageBoxResult.No);

            if (confirm != System.Windows.MessageBoxResult.Yes)
                return;

            try
            {
                // The row may be stale, since the schema can be gone from the session; in that
                // case the list is rebuilt instead of deleting.
                var schema = Schema.Lookup(schemaGuid);
                if (schema == null || !schema.IsValidObject)
                {
                    System.Windows.MessageBox.Show(
                        this,
                        CalleBex.Localization.Strings.Get("DebugSchemas_SchemaNotFound"),
                        CalleBex.Localization.Strings.Get("Common_DialogTitle"),
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Information);
                    RefreshFromSession();
                    return;
                }

                // Model changes need an open transaction; every erase path runs inside this one,
                // so they are committed together.
                using (var tx = new Transaction(_document, CalleBex.Localization.Strings.Get("DebugSchemas_DeleteTransactionName")))
                {
                    tx.Start();
                    if (!TryEraseSchemaAndEntities(_document, schema, out string error, out var deletedByCategory))
                    {
                        // Rolled back explicitly before throwing, so the catch below reports the
                        // error and nothing half-done is committed.
                        tx.RollBack();
                        throw new InvalidOperationException(error);
                    }
                    tx.Commit();
                    // Shown only after Commit succeeds, so the counts reflect changes that were
                    // actually kept.
                    ShowDeleteSummary(deletedByCategory);
                }

                // Reached only on success; an exception jumps to the catch and the list is left as
                // it was.
                RefreshFromSession();
            }
            catch (Exception ex)
            {
                ErrorLog.ReportError("UI-002", "UI_ExtensibleStorageSchemas.Delete", ex);
                System.Windows.MessageBox.Show(
                    this,
                    CalleBex.Localization.Strings.GetFormat("DebugSchemas_DeleteError_Format", ex.Message),
                    CalleBex.Localization.Strings.Get("DebugSchemas_ErrorTitle"),
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// An empty dictionary yields the "none" message; this also happens when the reflected
        /// static erase succeeds, because that path records no per-category counts.
        /// </summary>
        private void ShowDeleteSummary(Dictionary<string, int> deletedByCategory)
        {
            if (deletedByCategory == null || deletedByCategory.Count == 0)
            {
                System.Windows.MessageBox.Show(
                    this,
                    CalleBex.Localization.Strings.Get("DebugSchemas_DeleteSummaryNone"),
                    CalleBex.Localization.Strings.Get("DebugSchemas_DeleteSummaryTitle"),
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
                return;
            }

            var sb = new System.Text.StringBuilder();
            sb.AppendLine(CalleBex.Localization.Strings.Get("DebugSchemas_DeleteSummaryHeader"));
            // Sorted case-insensitively by label, e.g. {"Walls":3, "DataStorage":1} lists
            // DataStorage first.
            foreach (var kv in deletedByCategory.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
                sb.AppendLine(CalleBex.Localization.Strings.GetFormat("DebugSchemas_DeleteSummaryLine_Format", kv.Key, kv.Value));

            System.Windows.MessageBox.Show(
                this,
                sb.ToString(),
                CalleBex.Localization.Strings.Get("DebugSchemas_DeleteSummaryTitle"),
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
        }

        /// <summary>
        /// Searches for a public static Schema method named EraseSchemaAndAllEntities and invokes
        /// the first overload whose parameters match a known shape, passing true for any bool.
        /// Exceptions from Invoke propagate to the caller. The per-element fallback runs only when
        /// no overload matches, and error is set only if that fallback also fails.
        /// </summary>
        private static bool TryEraseSchemaAndEntities(Autodesk.Revit.DB.Document document, Schema schema, out string error, out Dictionary<string, int> deletedByCategory)
        {
            error = null;
            // Keys compare case-insensitively, so labels that differ only in case share one count.
            deletedByCategory = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            // Resolved by name at run time, so an API without this method simply falls through to
            // the per-element path.
            var statics = typeof(Schema).GetMethods(BindingFlags.Public | BindingFlags.Static)
                .Where(m => m.Name == "EraseSchemaAndAllEntities")
                .ToArray();

            foreach (var method in statics)
            {
                var ps = method.GetParameters();
                object[] args = null;
                if (ps.Length == 1 && ps[0].ParameterType == typeof(Schema))
                    args = new object[] { schema };
                else if (ps.Length == 2 && ps[0].ParameterType == typeof(Schema) && ps[1].ParameterType == typeof(bool))
                    args = new object[] { schema, true };
                else if (ps.Length == 2 && ps[0].ParameterType == typeof(Autodesk.Revit.DB.Document) && ps[1].ParameterType == typeof(Schema))
                    args = new object[] { document, schema };
                else if (ps.Length == 3 && ps[0].ParameterType == typeof(Autodesk.Revit.DB.Document) && ps[1].ParameterType == typeof(Schema) && ps[2].ParameterType == typeof(bool))
                    args = new object[] { document, schema, true };

                // Overloads with any other parameter list are skipped.
                if (args == null)
                    continue;

                // Static method, so the target is null; the first successful match ends the
                // search.
                method.Invoke(null, args);
                return true;
            }

            if (TryDeleteSchemaEntitiesFromDocument(document, schema, out string docError, deletedByCategory))
                return true;

            // If the fallback gave no message, a generic "delete API not available" text is used.
            error = string.IsNullOrWhiteSpace(docError) ? CalleBex.Localization.Strings.Get("DebugSchemas_DeleteApiNotAvailable") : docError;
            return false;
        }

        /// <summary>
        /// Collects every element that carries an entity of the schema, removes that entity through
        /// Element.DeleteEntity(Schema) resolved by reflection, and deletes DataStorage elements
        /// outright. Each handled element adds one to its category count. It returns true even when
        /// no carriers are found, and exceptions from DeleteEntity or Delete propagate before
        /// Commit is called.
        /// </summary>
        private static bool TryDeleteSchemaEntitiesFromDocument(Autodesk.Revit.DB.Document document, Schema schema, out string error, Dictionary<string, int> deletedByCategory)
        {
            error = null;
            if (document == null || schema == null)
            {
                error = CalleBex.Localization.Strings.Get("DebugSchemas_DeleteApiNotAvailable");
                return false;
            }

            // Exact signature lookup: a public instance method taking one Schema; without it the
            // method fails with the generic error.
            var elementDeleteEntity = typeof(Element).GetMethod(
                "DeleteEntity",
                BindingFlags.Instance | BindingFlags.Public,
                binder: null,
                types: new[] { typeof(Schema) },
                modifiers: null);
            if (elementDeleteEntity == null)
            {
                error = CalleBex.Localization.Strings.Get("DebugSchemas_DeleteApiNotAvailable");
                return false;
            }

            // A set, so an element found by both the filter and the DataStorage scan is processed
            // and counted once.
            var targetIds = new HashSet<ElementId>();

            try
            {
                // Any failure in this filtered query is swallowed and only the DataStorage scan
                // below supplies carriers.
                var filterBySchema = new ExtensibleStorageFilter(schema.GUID);
                var ids = new FilteredElementCollector(document)
                    .WherePasses(filterBySchema)
                    .ToElementIds();
                foreach (var id in ids)
                {
                    if (id != null && id != ElementId.InvalidElementId)
                        targetIds.Add(id);
                }
            }
            catch
            {
                // Fallback below.
            }

            foreach (var dataStorage in new FilteredElementCollector(document)
                         .OfClass(typeof(DataStorage))
                         .Cast<DataStorage>())
            {
                if (dataStorage == null || !dataStorage.IsValidObject)
                    continue;
                try
                {
                    var entity = dataStorage.GetEntity(schema);
                    // An entity whose Schema is null is treated as absent, so only DataStorage
                    // elements that really hold data are added.
                    if (entity?.Schema != null)
                        targetIds.Add(dataStorage.Id);
                }
                catch
                {
                    // Ignore entities that cannot be read in this context.
                }
            }

            foreach (var id in targetIds)
            {
                // Ids that no longer resolve to a valid element are skipped and not counted.
                var element = document.GetElement(id);
                if (element == null || !element.IsValidObject)
                    continue;

                // DataStorage exists only to hold entities, so it is deleted after its entity is
                // removed; other elements keep existing and only lose the entity.
                if (element is DataStorage)
                {
                    elementDeleteEntity.Invoke(element, new object[] { schema });
                    document.Delete(id);
                }
                else
                {
                    elementDeleteEntity.Invoke(element, new object[] { schema });
                }

                // The label comes from the element fetched before deletion, so a deleted
                // DataStorage is still counted.
                IncrementCategoryCount(deletedByCategory, GetElementCategoryLabel(element));
            }

            // Best-effort; its outcome does not change the true result.
            TryDocumentEraseSchemaAndAllEntities(document, schema);
            return true;
        }

        /// <summary>
        /// Tries public instance Document methods named EraseSchemaAndAllEntities with a known
        /// parameter shape; the first call that does not throw ends the loop, and all failures are
        /// silently ignored.
        /// </summary>
        private static void TryDocumentEraseSchemaAndAllEntities(Autodesk.Revit.DB.Document document, Schema schema)
        {
            if (document == null || schema == null)
                return;

            var candidates = typeof(Autodesk.Revit.DB.Document).GetMethods(BindingFlags.Instance | BindingFlags.Public)
                .Where(m => m.Name == "EraseSchemaAndAllEntities")
                .ToArray();

            foreach (var method in candidates)
            {
                var ps = method.GetParameters();
                object[] args = null;
                if (ps.Length == 1 && ps[0].ParameterType == typeof(Schema))
                    args = new object[] { schema };
                else if (ps.Length == 2 && ps[0].ParameterType == typeof(Schema) && ps[1].ParameterType == typeof(bool))
                    args = new object[] { schema, true };

                if (args == null)
                    continue;

                try
                {
                    method.Invoke(document, args);
                    break;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Label priority: "DataStorage", then the category name, then the runtime type name; a
        /// null element yields NotSet.
        /// </summary>
        private static string GetElementCategoryLabel(Element element)
        {
            if (element is DataStorage)
                return "DataStorage";
            if (!string.IsNullOrWhiteSpace(element?.Category?.Name))
                return element.Category.Name;
            return element?.GetType().Name ?? CalleBex.Localization.Strings.Get("DebugSchemas_NotSet");
        }

        /// <summary>
        /// A null dictionary is ignored; a blank label is counted under NotSet, and the first
        /// occurrence goes from 0 to 1.
        /// </summary>
        private static void IncrementCategoryCount(Dictionary<string, int> counts, string category)
        {
            if (counts == null)
                return;

            string key = string.IsNullOrWhiteSpace(category) ? CalleBex.Localization.Strings.Get("DebugSchemas_NotSet") : category;
            if (!counts.ContainsKey(key))
                counts[key] = 0;

            counts[key]++;
        }

        /// <summary>
        /// Rows with unparseable GUIDs get 0, and a GUID with no schema in the session also gives 0
        /// through CountCarriersInActiveDocument.
        /// </summary>
        private void UpdateCarrierCounts(List<SchemaRow> rows)
        {
            if (_document == null || rows == null)
                return;

            foreach (var row in rows)
            {
                if (row == null)
                    continue;

                if (!Guid.TryParse(row.Guid, out var schemaGuid))
                {
                    row.CarrierCount = 0;
                    continue;
                }

                var schema = Schema.Lookup(schemaGuid);
                row.CarrierCount = CountCarriersInActiveDocument(_document, schema);
            }
        }

        /// <summary>
        /// Counts distinct elements holding an entity of the schema: instances and element types
        /// are queried separately, and DataStorage elements are scanned directly. A HashSet merges
        /// duplicates, so a DataStorage found by both the filter and the scan counts once. A
        /// failure in the filter phase keeps whatever was already added and still runs the scan.
        /// </summary>
        private static int CountCarriersInActiveDocument(Autodesk.Revit.DB.Document document, Schema schema)
        {
            if (document == null || schema == null || !schema.IsValidObject)
                return 0;

            var uniqueCarrierIds = new HashSet<ElementId>();

            try
            {
                // Catch entities stored on regular elements.
                var filterBySchema = new ExtensibleStorageFilter(schema.GUID);
                // Together with the element-type query below, this splits the collector so both
                // instances and types are covered.
                var nonTypeIds = new FilteredElementCollector(document)
                    .WhereElementIsNotElementType()
                    .WherePasses(filterBySchema)
                    .ToElementIds();
                foreach (var id in nonTypeIds)
                {
                    if (id != null && id != ElementId.InvalidElementId)
                        uniqueCarrierIds.Add(id);
                }

                var typeIds = new FilteredElementCollector(document)
                    .WhereElementIsElementType()
                    .WherePasses(filterBySchema)
                    .ToElementIds();
                foreach (var id in typeIds)
                {
                    if (id != null && id != ElementId.InvalidElementId)
                        uniqueCarrierIds.Add(id);
                }
            }
            catch
            {
                // Fallback to DataStorage scan below.
            }

            foreach (var dataStorage in new FilteredElementCollector(document)
                         .OfClass(typeof(DataStorage))
                         .Cast<DataStorage>())
            {
                if (dataStorage == null || !dataStorage.IsValidObject)
                    continue;

                try
                {
                    var entity = dataStorage.GetEntity(schema);
                    if (entity != null && entity.Schema != null)
                        uniqueCarrierIds.Add(dataStorage.Id);
                }
                catch
                {
                    // Ignore entities that cannot be read in this context.
                }
            }

            return uniqueCarrierIds.Count;
        }

        /// <summary>
        /// Rebuilds every row from all schemas loaded in the session, sorted case-insensitively by
        /// name (a null name sorts as empty) with ties broken by GUID. Blank name, vendor and
        /// description become NotSet, and carrier counts are recomputed against _document.
        /// </summary>
        internal void RefreshFromSession()
        {
            var schemas = Schema.ListSchemas()
                .OrderBy(s => s.SchemaName ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ThenBy(s => s.GUID)
                .ToList();

            var rows = schemas.Select(s => new SchemaRow
            {
                SchemaName = string.IsNullOrWhiteSpace(s.SchemaName) ? CalleBex.Localization.Strings.Get("DebugSchemas_NotSet") : s.SchemaName,
                CarrierCount = CountCarriersInActiveDocument(_document, s),
                Vendor = string.IsNullOrWhiteSpace(s.VendorId) ? CalleBex.Localization.Strings.Get("DebugSchemas_NotSet") : s.VendorId,
                Description = string.IsNullOrWhiteSpace(s.Documentation) ? CalleBex.Localization.Strings.Get("DebugSchemas_NotSet") : s.Documentation,
                Guid = s.GUID.ToString("D")
            }).ToList();

            SetRows(rows);
        }

        private void Close_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Only closes the window; deletions are already committed and nothing is returned.
            Close();
        }

        /// <summary>
        /// Plain bound row; Guid is kept as text and is parsed again wherever a Schema is needed.
        /// </summary>
        public sealed class SchemaRow
        {
            public string SchemaName { get; set; }
            /// <summary>
            /// Not read from the schema; it is filled by UpdateCarrierCounts or RefreshFromSession.
            /// </summary>
            public int CarrierCount { get; set; }
            public string Vendor { get; set; }
            public string Description { get; set; }
            public string Guid { get; set; }
        }
    }
}
