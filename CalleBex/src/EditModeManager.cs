using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Interop;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using CalleBex.Telemetry;
using DrateNex;

namespace CalleBex
{
    /// <summary>
    /// Session state of Edit Mode, shared by the window (WPF thread) and the event handler (Revit
    /// API context): the selection, the display and behaviour flags, and the overlay data the
    /// renderer draws. Also the Edit Mode start (RunExternal) and its exit.
    /// </summary>
    public static class EditModeManager
    {
        /// <summary>Length of the offset normal stubs drawn in the overlay, in feet.</summary>
        private const double OffsetNormalStubLengthFeet = 1.0;

        // ── Selection (null means nothing selected) ──────────────────────────
        public static string SelectedRunId { get; set; }
        public static string SelectedEdgeId { get; set; }
        public static string SelectedDrainPointId { get; set; }
        public static string SelectedHighPointWindowKey { get; set; }
        /// <summary>A pending component selection; the window consumes it once.</summary>
        public static string SelectedComponentId { get; set; }
        /// <summary>Element the add-in itself selected in Revit, so its echo is not taken as a user selection.</summary>
        public static int SelfInitiatedSelectionRevitId { get; set; } = -1;

        // ── Window and session ───────────────────────────────────────────────
        /// <summary>
        /// Kept as object so that code running without a window (the handler on Revit's side)
        /// never needs the WPF window type; only the window paths cast it.
        /// </summary>
        private static object _editWindow;
        public static UI_EditMode EditWindow
        {
            get => (UI_EditMode)_editWindow;
            set => _editWindow = value;
        }
        private static bool HasWindow => _editWindow != null;

        // Written on the Revit thread while a pick runs, read on the WPF thread.
        private static volatile bool _isPickActive;
        public static bool IsPickActive
        {
            get => _isPickActive;
            set => _isPickActive = value;
        }

        /// <summary>Bumped on every document change that is not suppressed; caches compare it.</summary>
        public static long DocumentRevision { get; private set; }

        private static int _suppressDocumentChangedDepth;
        private static volatile bool _suppressNextEscapeDeselect;

        // ── Display flags ────────────────────────────────────────────────────
        public static bool ShowGeometry { get; set; } = true;
        public static bool ShowHighPoints { get; set; }
        public static bool ShowOffsetCurve { get; set; }
        public static bool ShowOffsetNormals { get; set; }
        public static bool ShowSlopeProfile { get; set; }
        public static bool ShowFlashingChain { get; set; }

        // ── Behaviour flags (persisted by UI_EditMode) ───────────────────────
        public static bool AutoRepairOnGeometryChange { get; set; } = true;
        public static bool AutoRepairRunOnDrift { get; set; }
        public static bool AutoAlignDownpipes { get; set; }
        public static bool SyncSelectionWithRevit { get; set; } = true;
        public static bool AutoZoomToSelectedRun { get; set; }

        // ── Revit side of the session ────────────────────────────────────────
        private static UIApplication _uiApp;
        private static ExternalEvent _apiEvent;
        private static readonly Queue<Action<UIApplication>> _pendingApiWork = new Queue<Action<UIApplication>>();
        private static bool _viewRefreshPending;
        private static string _lastRevitSelectionKey;

        // The model last handed to the renderer, and the stored JSON it was built from.
        private static (string edges, string runs, string points, string links) _modelKey;
        private static List<GutterRun> _modelRuns;
        private static List<GutterEdge> _modelEdges;
        private static List<DrainPoint> _modelPoints;

        #region Start and exit

        /// <summary>
        /// The Edit Mode start, called by reflection from DrateNex.CoreGlobals.ExecuteExternal.
        /// A second start while the window is open only brings that window forward.
        /// </summary>
        public static void RunExternal(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (HasWindow)
            {
                EditWindow.Activate();
                return;
            }

            UIApplication uiApp = commandData.Application;
            Document doc = uiApp.ActiveUIDocument?.Document;
            if (doc == null) return;

            Globals.App = uiApp;
            Globals.Docu = doc;
            TelemetryService.RegisterErrorReporter();
            // The window constructor reads Params and the stored runs, so the document's
            // settings are loaded first.
            GarvetiaConfig.LoadParamsForDocument(doc);
            ClearSelection();
            DcRenderCoreServices.Renderer = new Dc3dRenderer();

            var window = new UI_EditMode(uiApp);
            new WindowInteropHelper(window).Owner = uiApp.MainWindowHandle;
            EditWindow = window;
            Start(uiApp);
            window.Show();
        }

        /// <summary>
        /// Subscribes to the Revit events the session follows and flags the session as active.
        /// Must run in an API context, because it creates the manager's external event.
        /// </summary>
        private static void Start(UIApplication uiApp)
        {
            _uiApp = uiApp;
            if (_apiEvent == null)
                _apiEvent = ExternalEvent.Create(new ApiWorkHandler());
            _lastRevitSelectionKey = null;
            uiApp.Application.DocumentChanged += OnDocumentChanged;
            uiApp.ViewActivated += OnViewActivated;
            uiApp.Idling += OnIdling;
            CoreGlobals.IsEditModeActive = true;
        }

        /// <summary>
        /// Ends the session: unsubscribes, clears the overlay and the selection, and closes the
        /// window through CloseFromExit so its OnClosing lets the close through.
        /// </summary>
        public static void Exit(UIApplication uiApp)
        {
            UIApplication app = _uiApp ?? uiApp;
            if (app != null)
            {
                app.Application.DocumentChanged -= OnDocumentChanged;
                app.ViewActivated -= OnViewActivated;
                app.Idling -= OnIdling;
            }
            _uiApp = null;
            CoreGlobals.IsEditModeActive = false;

            ClearSelection();
            ClearRendererData();
            DcRenderCoreServices.ClearHighlightLine();
            DcRenderCoreServices.ClearHoverHighlight();
            DcRenderCoreServices.ClearHoverDrainPoint();
            DcRenderCoreServices.ClearComponentPointer();
            DcRenderCoreServices.ClearDownpipeProjectionDebug();
            DcRenderCoreServices.ClearDownpipeAutoWallProjectionDebug();
            DcRenderCoreServices.IsRenderReady = false;
            DcRenderCoreServices.Renderer = null;
            _modelRuns = null;

            if (HasWindow) CloseWindowFromExit();
            try { uiApp?.ActiveUIDocument?.RefreshActiveView(); } catch { }
        }

        private static void CloseWindowFromExit()
        {
            var window = EditWindow;
            EditWindow = null;
            window.CloseFromExit();
        }

        /// <summary>
        /// Makes the given document the session's document: loads its settings, drops the
        /// selection and the overlay of the previous one, and refreshes the window.
        /// </summary>
        public static void HandleDocumentSwitch(Document doc)
        {
            if (doc == null) return;
            Globals.Docu = doc;
            GarvetiaConfig.LoadParamsForDocument(doc);
            ClearSelection();
            DocumentRevision++;
            _lastRevitSelectionKey = null;
            ClearRendererData();
            if (HasWindow) RefreshWindow();
        }

        private static void RefreshWindow()
        {
            EditWindow.Refresh();
        }

        private static void ClearSelection()
        {
            SelectedRunId = null;
            SelectedEdgeId = null;
            SelectedDrainPointId = null;
            SelectedHighPointWindowKey = null;
            SelectedComponentId = null;
        }

        #endregion

        #region Document changes and Revit selection

        /// <summary>
        /// While the returned scope is open, document changes are not taken as user edits. Scopes
        /// nest.
        /// </summary>
        public static IDisposable SuppressDocumentChanged()
        {
            _suppressDocumentChangedDepth++;
            return new SuppressScope();
        }

        private sealed class SuppressScope : IDisposable
        {
            private bool _disposed;

            public void Dispose()
            {
                if (_disposed) return;
                _disposed = true;
                _suppressDocumentChangedDepth--;
            }
        }

        private static void OnDocumentChanged(object sender, DocumentChangedEventArgs e)
        {
            if (_suppressDocumentChangedDepth > 0) return;
            Document doc = e.GetDocument();
            if (!GarvetiaConfig.IsOwnedBy(doc)) return;
            DocumentRevision++;

            // A change to an element that hosts stored edges moves or removes their source
            // geometry.
            var changedIds = new HashSet<long>(e.GetModifiedElementIds().Concat(e.GetDeletedElementIds()).Select(id => id.Value));
            List<string> affectedRunIds = GutterDataStore.GetEdges()
                .Where(edge => edge.RoofElementId > 0 && changedIds.Contains(edge.RoofElementId)
                    && !string.IsNullOrEmpty(edge.ParentRunId))
                .Select(edge => edge.ParentRunId)
                .Distinct()
                .ToList();
            if (affectedRunIds.Count == 0) return;

            // The change is applied later in an API context of its own: no transaction may be
            // opened while Revit reports a change.
            PostApiWork(app =>
            {
                Document current = app.ActiveUIDocument?.Document;
                if (!GarvetiaConfig.IsOwnedBy(current)) return;
                if (AutoRepairOnGeometryChange)
                {
                    foreach (string runId in affectedRunIds)
                        ApplyGeometryDriftForRun(current, runId);
                }
                if (HasWindow) RefreshWindow();
                app.ActiveUIDocument.RefreshActiveView();
            });
        }

        private static void OnViewActivated(object sender, ViewActivatedEventArgs e)
        {
            Document doc = e.Document;
            if (doc != null && !GarvetiaConfig.IsOwnedBy(doc))
                HandleDocumentSwitch(doc);
        }

        /// <summary>
        /// Revit has no selection event here, so the selection is compared on every idle tick. A
        /// new single selection of a placed component selects that component in Edit Mode; a
        /// selection cleared in Revit (Escape) clears one level of the Edit Mode selection.
        /// </summary>
        private static void OnIdling(object sender, IdlingEventArgs e)
        {
            if (!SyncSelectionWithRevit || IsPickActive) return;
            UIDocument uidoc = _uiApp?.ActiveUIDocument;
            if (uidoc == null || !GarvetiaConfig.IsOwnedBy(uidoc.Document)) return;

            ICollection<ElementId> ids = uidoc.Selection.GetElementIds();
            string key = string.Join(",", ids.Select(id => id.Value).OrderBy(v => v));
            string previousKey = _lastRevitSelectionKey;
            if (key == previousKey) return;
            _lastRevitSelectionKey = key;

            // The Escape posted to cancel a pick is not a deselect: the empty selection it makes is
            // swallowed. The flag is cleared at the first change either way.
            bool escapeDeselect = _suppressNextEscapeDeselect && ids.Count == 0;
            _suppressNextEscapeDeselect = false;
            if (escapeDeselect) return;

            if (ids.Count == 0)
            {
                if (!string.IsNullOrEmpty(previousKey) && HasWindow) DeselectOneLevelInWindow();
                return;
            }
            if (ids.Count != 1) return;

            long revitId = ids.First().Value;
            if (revitId == SelfInitiatedSelectionRevitId)
            {
                SelfInitiatedSelectionRevitId = -1;
                return;
            }

            string componentId = GutterDataStore.GetComponentLinks()
                .FirstOrDefault(kv => kv.Value == revitId).Key;
            if (string.IsNullOrEmpty(componentId)) return;
            string runId = FindRunIdOfComponent(componentId);
            if (string.IsNullOrEmpty(runId)) return;

            SelectedRunId = runId;
            SelectedComponentId = componentId;
            if (HasWindow) ApplySelectionToWindow();
        }

        private static void DeselectOneLevelInWindow()
        {
            EditWindow.HandleEscapeDeselect();
        }

        private static void ApplySelectionToWindow()
        {
            EditWindow.ApplyExternalSelection();
        }

        private static string FindRunIdOfComponent(string componentId)
        {
            Downpipe downpipe = GutterDataStore.GetDownpipes().Find(d => d != null && d.ComponentId == componentId);
            if (downpipe != null) return downpipe.ParentRunId;
            LoadModel(false);
            GutterRun run = _modelRuns.Find(r =>
                r.Connectors.Any(c => c.ComponentId == componentId)
                || r.Segments.Any(s => s.ComponentId == componentId)
                || r.FlashingSegments.Any(f => f.ComponentId == componentId));
            return run?.Id;
        }

        /// <summary>
        /// Called before an Escape is posted to Revit to cancel a pick, so that Escape does not
        /// also clear the Edit Mode selection.
        /// </summary>
        public static void SuppressNextEscapeDeselect()
        {
            _suppressNextEscapeDeselect = true;
        }

        #endregion

        #region Rendering and view

        /// <summary>
        /// Fills the overlay state in DcRenderCoreServices from the stored edges, runs and drain
        /// points and the current selection. The model is rebuilt when the stored data changed or
        /// when any flag asks for it; requestRedraw and pickAfter only name what the caller does
        /// next (the caller redraws the view itself).
        /// </summary>
        public static void RefreshRendererData(bool force = false, bool forceImmediate = false, bool refreshModels = false,
            bool updateVisuals = false, bool forceGuidelineRerender = false, bool forceModelReload = false,
            bool requestRedraw = false, bool pickAfter = false)
        {
            LoadModel(force || forceImmediate || refreshModels || updateVisuals || forceGuidelineRerender || forceModelReload);

            ClearRendererData();
            DcRenderCoreServices.SelectedRunId = SelectedRunId;
            DcRenderCoreServices.SelectedDrainPointId = SelectedDrainPointId;
            DcRenderCoreServices.ShowOffsetCurve = ShowGeometry && ShowOffsetCurve;
            DcRenderCoreServices.ShowOffsetNormals = ShowGeometry && ShowOffsetNormals;
            DcRenderCoreServices.ShowSlopeProfile = ShowGeometry && ShowSlopeProfile;
            DcRenderCoreServices.ShowFlashingChain = ShowGeometry && ShowFlashingChain;
            if (!ShowGeometry) return;

            bool hasSelectedRun = !string.IsNullOrEmpty(SelectedRunId);
            var anchors = new List<RunLabelAnchor>();
            for (int k = 0; k < _modelRuns.Count; k++)
            {
                GutterRun run = _modelRuns[k];
                bool isSelected = hasSelectedRun && run.Id == SelectedRunId;
                bool dimmed = hasSelectedRun && !isSelected;
                var (r, g, b) = isSelected ? GutterRun.ColorSelectedRun : GutterRun.GetBaseColor(run.ColorIndex);

                List<GutterEdge> runEdges = _modelEdges
                    .Where(e => e.ParentRunId == run.Id)
                    .OrderBy(e => e.OrderInRun)
                    .ToList();
                foreach (GutterEdge edge in runEdges)
                {
                    var start = new XYZ(edge.StartX, edge.StartY, edge.StartZ);
                    var end = new XYZ(edge.EndX, edge.EndY, edge.EndZ);
                    if (start.DistanceTo(end) < 1e-6) continue;
                    var line = new ColoredLine { Line = Line.CreateBound(start, end), R = r, G = g, B = b, IsDimmed = dimmed };
                    DcRenderCoreServices.AddColoredEdgeLine(line);
                    if (edge.Id == SelectedEdgeId) DcRenderCoreServices.HighlightedColoredEdge = line;
                }

                var runEdgeIds = new HashSet<string>(runEdges.Select(e => e.Id));
                foreach (DrainPoint point in _modelPoints.Where(p => p.ParentEdgeId != null && runEdgeIds.Contains(p.ParentEdgeId)))
                {
                    var position = new XYZ(point.X, point.Y, point.Z);
                    DcRenderCoreServices.AddColoredDrainPoint(new ColoredPoint { Position = position, R = r, G = g, B = b, IsDimmed = dimmed });
                    if (point.Id == SelectedDrainPointId) DcRenderCoreServices.SelectedDrainPointPosition = position;
                }

                // High points that lost their connector to a neighbour are drawn as absorbed.
                var keptHighPointIds = new HashSet<string>(run.Connectors.OfType<HighPointConnector>().Select(c => c.SourceHighPointId));
                foreach (HighPoint hp in run.HighPoints)
                {
                    var position = new XYZ(hp.X, hp.Y, hp.Z);
                    if (keptHighPointIds.Contains(hp.Id)) DcRenderCoreServices.AddHighPoint(position);
                    else DcRenderCoreServices.AddAbsorbedHighPoint(position);
                    if (hp.WindowKey != null && hp.WindowKey == SelectedHighPointWindowKey)
                        DcRenderCoreServices.SelectedHighPointPosition = position;
                }

                List<GutterRunMetrics.OrientedEdge> oriented = GutterRunMetrics.OrientChain(runEdges);
                if (oriented.Count == 0) continue;
                GutterRunOffsetBuilder.OffsetChain chain = GutterRunOffsetBuilder.Compute(run, oriented, run.IsClosed);
                List<XYZ> vertices = chain.Vertices;
                for (int i = 0; i + 1 < vertices.Count; i++)
                    DcRenderCoreServices.AddOffsetCurveSegment(vertices[i], vertices[i + 1]);
                if (run.IsClosed && vertices.Count > 2)
                    DcRenderCoreServices.AddOffsetCurveSegment(vertices[vertices.Count - 1], vertices[0]);
                foreach (XYZ vertex in vertices)
                    DcRenderCoreServices.AddOffsetConnectorMarker(vertex);
                for (int i = 0; i < chain.Outwards.Count; i++)
                {
                    XYZ mid = (chain.EdgeInOffsets[i] + chain.EdgeOutOffsets[i]) * 0.5;
                    DcRenderCoreServices.AddOffsetNormalSegment(mid, mid + chain.Outwards[i] * OffsetNormalStubLengthFeet);
                }

                // The slope profile is the gutter segments lowered by their elevation offsets.
                foreach (GutterSegment segment in run.Segments)
                {
                    DcRenderCoreServices.AddSlopeProfileSegment(
                        new XYZ(segment.StartX, segment.StartY, segment.StartZ + segment.StartElevationOffsetFeet),
                        new XYZ(segment.EndX, segment.EndY, segment.EndZ + segment.EndElevationOffsetFeet));
                }
                foreach (FlashingSegment flashing in run.FlashingSegments)
                {
                    DcRenderCoreServices.AddFlashingChainSegment(
                        new XYZ(flashing.StartX, flashing.StartY, flashing.StartZ),
                        new XYZ(flashing.EndX, flashing.EndY, flashing.EndZ));
                }

                // Run numbers are 1-based positions in the run list, as in the runs panel.
                if (chain.TryEvaluateRunParam(0.5, out XYZ labelPosition))
                    anchors.Add(new RunLabelAnchor { Number = k + 1, Position = labelPosition, RunId = run.Id });
            }
            DcRenderCoreServices.SetRunLabelAnchors(anchors);
        }

        /// <summary>
        /// Loads the stored model and recomputes its runs, unless the stored data is unchanged
        /// since the last load and no reload is asked for.
        /// </summary>
        private static void LoadModel(bool reload)
        {
            Params p = GarvetiaConfig.Params;
            var key = (p?.GutterEdgesJson?.Value, p?.GutterRunsJson?.Value, p?.DrainPointsJson?.Value, p?.ComponentLinksJson?.Value);
            if (!reload && _modelRuns != null && key == _modelKey) return;

            List<GutterEdge> edges = GutterDataStore.GetEdges();
            List<GutterRun> runs = GutterDataStore.GetRuns();
            List<DrainPoint> points = GutterDataStore.GetDrainPoints();
            GutterRunMetrics.Recompute(runs, edges, points);
            GutterComponentBuilder.Recompute(runs, edges, points);
            _modelEdges = edges;
            _modelPoints = points;
            _modelRuns = runs;
            _modelKey = key;
        }

        private static void ClearRendererData()
        {
            DcRenderCoreServices.ClearColoredEdgeLines();
            DcRenderCoreServices.HighlightedColoredEdge = null;
            DcRenderCoreServices.ClearColoredDrainPoints();
            DcRenderCoreServices.ClearHighPoints();
            DcRenderCoreServices.ClearAbsorbedHighPoints();
            DcRenderCoreServices.ClearOffsetCurveSegments();
            DcRenderCoreServices.ClearOffsetConnectorMarkers();
            DcRenderCoreServices.ClearOffsetNormalSegments();
            DcRenderCoreServices.ClearSlopeProfileSegments();
            DcRenderCoreServices.ClearFlashingChainSegments();
            DcRenderCoreServices.SetRunLabelAnchors(null);
            DcRenderCoreServices.SelectedDrainPointPosition = null;
            DcRenderCoreServices.SelectedHighPointPosition = null;
        }

        /// <summary>Redraws the active view; callable from the WPF thread.</summary>
        public static void RequestActiveViewRefresh()
        {
            // Requests made before the first one ran share its redraw.
            if (_viewRefreshPending || _apiEvent == null) return;
            _viewRefreshPending = true;
            PostApiWork(app =>
            {
                _viewRefreshPending = false;
                app.ActiveUIDocument?.RefreshActiveView();
            });
        }

        /// <summary>Zooms the active view to the roof elements the run's edges come from.</summary>
        public static void ZoomToRunSourceGeometry(string runId)
        {
            if (string.IsNullOrEmpty(runId)) return;
            PostApiWork(app =>
            {
                UIDocument uidoc = app.ActiveUIDocument;
                Document doc = uidoc?.Document;
                if (!GarvetiaConfig.IsOwnedBy(doc)) return;
                List<ElementId> ids = GutterDataStore.GetEdges()
                    .Where(e => e.ParentRunId == runId && e.RoofElementId > 0)
                    .Select(e => new ElementId((long)e.RoofElementId))
                    .Distinct()
                    .Where(id => doc.GetElement(id) != null)
                    .ToList();
                if (ids.Count > 0) uidoc.ShowElements(ids);
            });
        }

        /// <summary>
        /// Shows the header warning when the active view is not drawn Realistic, which the
        /// library models need to show their materials.
        /// </summary>
        public static void RefreshViewGraphicStyleViewWarnings()
        {
            PostApiWork(app =>
            {
                View view = app.ActiveUIDocument?.ActiveView;
                if (view == null || !HasWindow) return;
                ShowRealisticWarningInWindow(view.DisplayStyle != DisplayStyle.Realistic
                    && view.DisplayStyle != DisplayStyle.RealisticWithEdges);
            });
        }

        private static void ShowRealisticWarningInWindow(bool show)
        {
            if (show) EditWindow.ShowRealisticWarning();
            else EditWindow.HideRealisticWarning();
        }

        /// <summary>
        /// Queues work for the manager's own external event, so it runs in an API context.
        /// Without a session there is no event and the work is dropped.
        /// </summary>
        private static void PostApiWork(Action<UIApplication> work)
        {
            if (_apiEvent == null) return;
            lock (_pendingApiWork) _pendingApiWork.Enqueue(work);
            _apiEvent.Raise();
        }

        private sealed class ApiWorkHandler : IExternalEventHandler
        {
            public void Execute(UIApplication app)
            {
                while (true)
                {
                    Action<UIApplication> work;
                    lock (_pendingApiWork)
                    {
                        if (_pendingApiWork.Count == 0) return;
                        work = _pendingApiWork.Dequeue();
                    }
                    try { work(app); }
                    catch (Exception ex) { ErrorLog.ReportError("EDIT-006", "EditModeManager.ApiWork", ex); }
                }
            }

            public string GetName() => "Garvetia Edit Mode Manager";
        }

        #endregion

        #region Repair and drift

        /// <summary>
        /// Moves the run's stored edges and their drain points to where the source geometry now
        /// is, and persists the result. Returns the number of edges changed.
        /// </summary>
        public static int ApplyGeometryDriftForRun(Document doc, string runId)
        {
            if (doc == null || string.IsNullOrEmpty(runId)) return 0;
            List<GutterEdge> edges = GutterDataStore.GetEdges();
            List<DrainPoint> points = GutterDataStore.GetDrainPoints();
            List<GutterEdge> runEdges = edges.Where(e => e.ParentRunId == runId).ToList();
            var runEdgeIds = new HashSet<string>(runEdges.Select(e => e.Id));
            // Only the run's own edges and drain points are handed over, so points of other runs
            // keep their stored positions. The objects are shared with the full lists.
            List<GutterEdgeChangeTracker.EdgeChange> changes = GutterEdgeChangeTracker.DetectChanges(doc, runEdges);
            int applied = GutterEdgeChangeTracker.ApplyChanges(changes, runEdges,
                points.Where(p => p.ParentEdgeId != null && runEdgeIds.Contains(p.ParentEdgeId)).ToList());
            if (applied == 0) return 0;

            using (EditModeDebugSnapshot.Begin(doc, "ApplyGeometryDrift"))
            {
                // Moved edges can join or split runs, so the runs are rebuilt before the store is
                // written.
                List<GutterRun> runs = GutterRunBuilder.RebuildRuns(edges, GutterDataStore.GetRuns(), runId);
                GutterDataStore.SetEdges(edges);
                GutterDataStore.SetRuns(runs);
                GutterRunMetrics.Recompute(runs, edges, points);
                GutterComponentBuilder.Recompute(runs, edges, points);
                GutterDataStore.SetDrainPoints(points);

                using (SuppressDocumentChanged())
                using (var t = new Transaction(doc, "Garvetia - Apply Geometry Drift"))
                {
                    t.Start();
                    GutterDataStore.PersistToDataStorage();
                    TxTrace.CommitTraced(t);
                }
            }
            if (AutoRepairRunOnDrift) RaiseAutoRepairRuns(new[] { runId });
            return applied;
        }

        /// <summary>
        /// Queues a Build / Repair of each given run. It is called from inside a running handler
        /// action, so the repair runs afterwards, through a handler of its own, one run at a
        /// time with that run selected.
        /// </summary>
        public static void RaiseAutoRepairRuns(IEnumerable<string> runIds)
        {
            List<string> ids = runIds?.Where(id => !string.IsNullOrEmpty(id)).Distinct().ToList();
            if (ids == null || ids.Count == 0) return;
            PostApiWork(app => RunAutoRepair(app, ids));
        }

        private static void RunAutoRepair(UIApplication app, List<string> runIds)
        {
            var createdIds = new List<string>();
            var errors = new List<string>();
            var repair = new ComponentInstanceRepair.RepairResult();
            var handler = new EditModeEventHandler
            {
                OnGenerateCompleted = (created, errs) => { createdIds.AddRange(created); errors.AddRange(errs); },
                OnRepairCompleted = (result, _) =>
                {
                    repair.Moved += result.Moved;
                    repair.Regenerated += result.Regenerated;
                    repair.Failed += result.Failed;
                    repair.TypeChanged += result.TypeChanged;
                    repair.Errors.AddRange(result.Errors);
                },
            };
            if (HasWindow) ConnectAutoRepairToWindow(handler);

            string selectedRunId = SelectedRunId;
            try
            {
                foreach (string runId in runIds)
                {
                    SelectedRunId = runId;
                    handler.RequestedAction = EditModeAction.BuildRepairRun;
                    handler.Execute(app);
                }
            }
            finally
            {
                SelectedRunId = selectedRunId;
            }
            if (HasWindow) ReportAutoRepairToWindow(createdIds, errors, repair);
        }

        private static void ConnectAutoRepairToWindow(EditModeEventHandler handler)
        {
            UI_EditMode window = EditWindow;
            GenerationProgress attached = null;
            handler.OnInfoMessage = window.ShowInfoMessage;
            handler.OnProgressChanged = progress =>
            {
                if (ReferenceEquals(progress, attached)) return;
                attached = progress;
                window.AttachExternalProgress(progress);
            };
            handler.OnProgressEnded = () =>
            {
                if (attached != null) window.DetachExternalProgress(attached);
                attached = null;
            };
        }

        private static void ReportAutoRepairToWindow(List<string> createdIds, List<string> errors, ComponentInstanceRepair.RepairResult repair)
        {
            // The window reloads the repaired runs first; the component list is rebuilt from them.
            EditWindow.Refresh();
            EditWindow.NotifyAutoRepairCompleted(createdIds, errors, repair);
        }

        #endregion
    }
}
