/*
 * Drives the busy overlay shown while components are generated. Progress reports are marshalled
 * onto the window's UI thread, and the dispatcher is pumped so the Cancel button stays usable
 * while a build holds that thread. The first progress change of a build snapshots component-state
 * counts from the component list and starts a stopwatch. ReportBuildTelemetry adds up counts over
 * several calls and schedules one background FlushBuildTelemetry, which sends one or two reports
 * and then resets the shared accumulator fields. The remaining code handles transient status: a
 * fading info message, a picking banner with a delayed hide, warning icons, Esc deselection,
 * option checkboxes saved through a SaveSettings external event, and drain-point buttons that
 * queue handler actions.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Threading;
using DrateNex;
using CalleBex.Telemetry;

namespace CalleBex
{
    /// <summary>
    /// Ikkje-modale vindauge for redigeringsmodus.
    /// </summary>
    public partial class UI_EditMode : Window,
        IActionButtonsPanelHost,
        IComponentsListPanelHost,
        IEdgesListPanelHost,
        IFlashingPanelHost,
        IOptionsPanelHost,
        IPointsListPanelHost,
        IRunsListPanelHost,
        IDownpipePanelHost,
        IGutterRunPanelHost,
        IDebugPanelHost
    {
        #region Progress overlay

        /// <summary>
        /// Subscribed to progress.Changed by AttachExternalProgress, so it can be raised off the UI
        /// thread. Dispatcher.Invoke blocks the reporting thread until the UI update has run, then
        /// the method runs again with the same progress.
        /// </summary>
        private void HandleProgressChanged(GenerationProgress progress)
        {
            if (progress == null) return;
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new System.Action(() => HandleProgressChanged(progress)));
                return;
            }

            // The overlay opens on the first change rather than when progress is attached, so a
            // build that never reports progress never shows it.
            if (!_busyOverlayActive)
                ShowBusyOverlay();

            // _telemetryTimerRunning marks that a build is under way. Only the first change after
            // HandleProgressEnded starts the stopwatch and captures the pre-build counts.
            if (!_telemetryTimerRunning)
            {
                _telemetryTimerRunning = true;
                _telemetryStopwatch = Stopwatch.StartNew();
                // These counts are taken before components change. FlushBuildTelemetry prefers
                // them over a recount done after the build, as long as the captured total is above
                // zero.
                GetRunComponentStateCounts(
                    out _telemetryPreTotal,
                    out _telemetryPreToBeGenerated,
                    out _telemetryPreToBeRepaired,
                    out _telemetryPreUnchanged,
                    out _telemetryPreMissingLibrary);
                _telemetryPreStateCaptured = true;
            }

            if (txtBusyProgress != null)
                txtBusyProgress.Text = FormatProgressText(progress);

            // Without this pump, a build that keeps the UI thread busy would leave the new text
            // unrendered and the Cancel click unprocessed until it finished.
            PumpDispatcher();
        }

        /// <summary>
        /// Clearing _telemetryTimerRunning here lets the next build's first progress change capture
        /// fresh counts and restart the stopwatch.
        /// </summary>
        private void HandleProgressEnded()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new System.Action(HideBusyOverlay));
                _telemetryTimerRunning = false;
                return;
            }

            HideBusyOverlay();
            _telemetryTimerRunning = false;
        }

        /// <summary>
        /// Samlar byggetal frå fleire kall og planlegg éin FlushBuildTelemetry på dispatcheren
        /// med bakgrunnsprioritet.
        /// </summary>
        private void ReportBuildTelemetry(
            int generatedCount,
            int failedCount,
            IEnumerable<string> errors,
            long? durationMsOverride = null,
            EditModeAction? actionOverride = null)
        {
            try
            {
                // Totals add up until the flush runs. For example, two calls reporting 3 and then
                // 2 generated produce a single report with 5.
                _telemetryAccumGenerated += generatedCount;
                _telemetryAccumFailed += failedCount;
                if (errors != null) _telemetryAccumErrors.AddRange(errors);
                // Once a flush is pending, later calls only add to the totals. Their
                // durationMsOverride and actionOverride are ignored, because the first call
                // captured them.
                if (_telemetryFlushScheduled) return;
                // The action is resolved in this order: explicit override, then the handler's last
                // completed action, then None.
                _telemetryPendingAction = actionOverride ?? _handler?.LastCompletedAction ?? EditModeAction.None;
                _telemetryFlushScheduled = true;
                // Background priority runs after higher-priority queued work. Further
                // ReportBuildTelemetry calls queued by the same operation can therefore still join
                // this flush.
                Dispatcher.BeginInvoke(
                    new System.Action(() => FlushBuildTelemetry(durationMsOverride)),
                    DispatcherPriority.Background);
            }
            catch { }
        }

        /// <summary>
        /// Reads the accumulated totals and sends the reports. The finally block resets every
        /// accumulator and flag even if reporting throws, so the next ReportBuildTelemetry
        /// schedules a new flush.
        /// </summary>
        private void FlushBuildTelemetry(long? durationMsOverride = null)
        {
            int generatedCount = _telemetryAccumGenerated;
            int failedCount = _telemetryAccumFailed;
            // errors is the same list instance that the finally block clears. It must be fully
            // consumed (string.Join below) before the try block ends.
            var errors = _telemetryAccumErrors;
            try
            {
                // Duration comes from the override if given, else the stopwatch started at the
                // first progress change, else 0.
                long durationMs = durationMsOverride ?? _telemetryStopwatch?.ElapsedMilliseconds ?? 0L;
                // The outcome reads the cancel flag of the handler's current progress, falling
                // back to the attached external progress. When neither exists, the build counts as
                // finished.
                var progressForOutcome = _handler?.CurrentProgress ?? _activeExternalProgress;
                bool cancelled = progressForOutcome != null && progressForOutcome.IsCancellationRequested;
                string outcome = cancelled ? "TransactionCancelled" : "TransactionFinished";

                // Brukarnamnet vert berre brukt til å rekne ut ein anonym brukar-ID.
                string username = null;
                try
                {
                    // Each environment lookup has its own try, so one failing value becomes null
                    // while the report is still sent.
                    username = _uiApp?.ActiveUIDocument?.Document?.Application?.Username;
                }
                catch { username = null; }
                string userId = null;
                try
                {
                    // The user ID is derived from the username and formatted with the "D"
                    // specifier. Any exception leaves it null.
                    userId = CalleBex.Telemetry.TelemetryUserHash.ComputeUserId(username).ToString("D");
                }
                catch { userId = null; }
                string revitVersion = null;
                try { revitVersion = _uiApp?.Application?.VersionNumber; } catch { revitVersion = null; }
                string revitVersionDetail = null;
                try { revitVersionDetail = _uiApp?.Application?.SubVersionNumber; } catch { revitVersionDetail = null; }
                string garvetiaVersion = null;
                try { garvetiaVersion = "1.0.1"; } catch { garvetiaVersion = null; }

                EditModeAction action = _telemetryPendingAction;
                // PickDrainPoint is reported under its own trigger name. Every other action is
                // reported by its enum name.
                string triggerAction = action == EditModeAction.PickDrainPoint ? "AddNewDrainpoint" : action.ToString();
                // For these four align actions, the report moves every regenerated component into
                // RepairedCount and sets GeneratedCount to 0.
                bool isAlignAction = action == EditModeAction.AlignDownpipeToPickedVerticalSurface
                    || action == EditModeAction.AlignToFirstWallByAngle
                    || action == EditModeAction.AlignEndHorizontallyByAngle
                    || action == EditModeAction.AlignEndHorizontally;
                bool autoRepairRunOnDrift = EditModeManager.AutoRepairRunOnDrift;
                bool autoAlignDownpipes = EditModeManager.AutoAlignDownpipes;
                bool regeneratePerElement = GarvetiaConfig.RegeneratePerElement;
                // Reports "NO" only when the current culture name equals nb-NO, ignoring case. Any
                // other culture, or a missing manager or culture, reports "EN".
                string language = string.Equals(CalleBex.Localization.LocalizationManager.Instance?.CurrentCulture?.Name, "nb-NO", System.StringComparison.OrdinalIgnoreCase) ? "NO" : "EN";
                bool isOneClickSolution = action == EditModeAction.GenerateRunForRoof;

                // Bruk tilstanden som vart fanga før bygginga starta; elles tel opp no og juster mot generert tal.
                int totalComponentCount, toBeGeneratedCount, toBeRepairedCount, unchangedCount, missingLibraryCount;
                // The captured pre-build counts are used only when a capture happened and found
                // items. An empty list at build start falls through to a live recount.
                if (_telemetryPreStateCaptured && _telemetryPreTotal > 0)
                {
                    totalComponentCount = _telemetryPreTotal;
                    toBeGeneratedCount = _telemetryPreToBeGenerated;
                    toBeRepairedCount = _telemetryPreToBeRepaired;
                    unchangedCount = _telemetryPreUnchanged;
                    missingLibraryCount = _telemetryPreMissingLibrary;
                }
                else
                {
                    // This recount runs after the build, so components that were just generated
                    // may no longer appear as needing generation. The adjustments below pull the
                    // numbers back toward what was built.
                    GetRunComponentStateCounts(
                        out totalComponentCount,
                        out toBeGeneratedCount,
                        out toBeRepairedCount,
                        out unchangedCount,
                        out missingLibraryCount);

                    // Example: 8 generated, recount total 5, 1 missing library. The result is
                    // total 9, toBeGenerated 8, repaired 0, unchanged 0.
                    if (generatedCount > totalComponentCount)
                    {
                        totalComponentCount = generatedCount + missingLibraryCount;
                        toBeGeneratedCount = generatedCount;
                        toBeRepairedCount = 0;
                        unchangedCount = 0;
                    }
                    else
                    {
                        // An empty list with something generated still reports a total equal to
                        // the generated count.
                        if (totalComponentCount == 0 && generatedCount > 0)
                        {
                            totalComponentCount = generatedCount;
                            unchangedCount = 0;
                        }
                        // Example: 4 generated, toBeGenerated 1, unchanged 5. Min(3, 5) = 3 moves
                        // over, leaving unchanged 2 and toBeGenerated 4. No more than unchanged
                        // holds can move.
                        if (generatedCount > toBeGeneratedCount)
                        {
                            int fromUnchanged = Math.Min(generatedCount - toBeGeneratedCount, unchangedCount);
                            unchangedCount -= fromUnchanged;
                            toBeGeneratedCount += fromUnchanged;
                        }
                    }
                }

                // Ved justering vert dei regenererte komponentane rapporterte som reparerte.
                TelemetryService.Report(new TelemetryExecutionDetails(success: !cancelled)
                {
                    UserId = userId,
                    ElementActionCount = generatedCount,
                    DurationMs = durationMs,
                    Outcome = outcome,
                    FailedCount = failedCount,
                    RevitVersion = revitVersion,
                    RevitVersionDetail = revitVersionDetail,
                    GarvetiaAddinVersion = garvetiaVersion,
                    TriggerAction = triggerAction,
                    IsAutoBuildRun = autoRepairRunOnDrift,
                    AutoAlignDownpipes = autoAlignDownpipes,
                    RegeneratePerElement = regeneratePerElement,
                    Language = language,
                    IsOneClickSolution = isOneClickSolution,
                    TotalComponentCount = totalComponentCount,
                    GeneratedCount = isAlignAction ? 0 : toBeGeneratedCount,
                    RepairedCount = isAlignAction ? generatedCount : toBeRepairedCount,
                    UnchangedCount = unchangedCount,
                    MissingLibraryCount = missingLibraryCount
                });

                // A second, separate report is sent only when something failed. It carries the
                // same fields plus the failed-component text.
                if (failedCount > 0)
                {
                    // Only the first 20 error strings are joined with " | ", which keeps the field
                    // bounded.
                    string failedComponents = errors == null
                        ? null
                        : string.Join(" | ", errors.Take(20));
                    TelemetryService.Report(new TelemetryExecutionDetails(
                        "GarvetiaGutter.FailedComponents",
                        "GarvetiaGutter",
                        success: false)
                    {
                        UserId = userId,
                        ElementActionCount = generatedCount,
                        DurationMs = durationMs,
                        Outcome = outcome,
                        FailedCount = failedCount,
                        FailedComponents = failedComponents,
                        RevitVersion = revitVersion,
                        RevitVersionDetail = revitVersionDetail,
                        GarvetiaAddinVersion = garvetiaVersion,
                        TriggerAction = triggerAction,
                        IsAutoBuildRun = autoRepairRunOnDrift,
                        AutoAlignDownpipes = autoAlignDownpipes,
                        RegeneratePerElement = regeneratePerElement,
                        Language = language,
                        IsOneClickSolution = isOneClickSolution,
                        TotalComponentCount = totalComponentCount,
                        GeneratedCount = isAlignAction ? 0 : toBeGeneratedCount,
                        RepairedCount = isAlignAction ? generatedCount : toBeRepairedCount,
                        UnchangedCount = unchangedCount,
                        MissingLibraryCount = missingLibraryCount
                    });
                }
            }
            catch { }
            finally
            {
                // Clearing the capture flag makes the next flush recount, unless a new build
                // captures again first.
                _telemetryPreStateCaptured = false;
                _telemetryPreMissingLibrary = 0;
                _telemetryFlushScheduled = false;
                _telemetryPendingAction = EditModeAction.None;
                _telemetryAccumGenerated = 0;
                _telemetryAccumFailed = 0;
                _telemetryAccumErrors.Clear();
            }
        }

        /// <summary>
        /// Every non-null item falls into exactly one bucket, checked in this order: missing
        /// library, needs generation, repairable, unchanged. Null items count toward total but no
        /// bucket, so the buckets can sum below total.
        /// </summary>
        private void GetRunComponentStateCounts(out int total, out int toBeGenerated, out int toBeRepaired, out int unchanged, out int missingLibrary)
        {
            total = 0;
            toBeGenerated = 0;
            toBeRepaired = 0;
            unchanged = 0;
            missingLibrary = 0;
            try
            {
                // If ItemsSource is not a List<ComponentListItem>, or anything throws, the counts
                // reached so far are returned (all zero if it failed before counting).
                var items = lstComponents?.ItemsSource as List<ComponentListItem>;
                if (items == null) return;
                total = items.Count;
                foreach (var item in items)
                {
                    if (item == null) continue;
                    if (item.MissingLibraryComponent) missingLibrary++;
                    else if (item.NeedsGeneration) toBeGenerated++;
                    else if (item.IsRepairable) toBeRepaired++;
                    else unchanged++;
                }
            }
            catch { }
        }

        /// <summary>
        /// Registers the progress as the fallback source for cancellation and the telemetry
        /// outcome, then listens for its changes. Pair every call with DetachExternalProgress.
        /// </summary>
        public void AttachExternalProgress(GenerationProgress progress)
        {
            if (progress == null) return;
            _activeExternalProgress = progress;
            progress.Changed += HandleProgressChanged;
        }

        /// <summary>
        /// Unsubscribes, and clears the fallback only if it is this same instance. The overlay is
        /// ended in every case, even for null.
        /// </summary>
        public void DetachExternalProgress(GenerationProgress progress)
        {
            if (progress != null)
                progress.Changed -= HandleProgressChanged;
            if (ReferenceEquals(_activeExternalProgress, progress))
                _activeExternalProgress = null;
            HandleProgressEnded();
        }

        /// <summary>
        /// The handler's own progress takes precedence over the attached external one.
        /// </summary>
        private void BtnBusyCancel_Click(object sender, RoutedEventArgs e)
        {
            var progress = _handler?.CurrentProgress ?? _activeExternalProgress;
            if (progress != null)
            {
                // RequestCancel only sets the flag. From then on FormatProgressText returns the
                // cancelling text for every later progress change.
                progress.RequestCancel();
                if (txtBusyProgress != null)
                    txtBusyProgress.Text = CalleBex.Localization.Strings.Get("Generation_Overlay_Cancelling");
            }
            // The button is disabled even when no progress was found. ShowBusyOverlay enables it
            // again for the next build.
            if (btnBusyCancel != null)
                btnBusyCancel.IsEnabled = false;
        }

        /// <summary>
        /// Each time the overlay opens, the Cancel button is re-enabled and the text is reset. A
        /// cancelled earlier build therefore leaves no state behind.
        /// </summary>
        private void ShowBusyOverlay()
        {
            _busyOverlayActive = true;
            if (btnBusyCancel != null)
                btnBusyCancel.IsEnabled = true;
            if (txtBusyProgress != null)
                txtBusyProgress.Text = CalleBex.Localization.Strings.Get("Generation_Overlay_Preparing");
            if (busyOverlay != null)
                busyOverlay.Visibility = Visibility.Visible;
        }

        private void HideBusyOverlay()
        {
            _busyOverlayActive = false;
            if (busyOverlay != null)
                busyOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Text is chosen in this order: preparing (no progress or phase), cancelling, the
        /// regenerating phase without counts, and otherwise the phase key used as a format string.
        /// </summary>
        private static string FormatProgressText(GenerationProgress progress)
        {
            if (progress == null || string.IsNullOrEmpty(progress.PhaseKey))
                return CalleBex.Localization.Strings.Get("Generation_Overlay_Preparing");
            if (progress.IsCancellationRequested)
                return CalleBex.Localization.Strings.Get("Generation_Overlay_Cancelling");

            if (progress.PhaseKey == "Generation_Phase_Regenerating")
                return CalleBex.Localization.Strings.Get("Generation_Phase_Regenerating");

            // The phase key names a localized format string and receives Completed and Total as
            // its two arguments.
            return CalleBex.Localization.Strings.GetFormat(progress.PhaseKey, progress.Completed, progress.Total);
        }

        /// <summary>
        /// Pump window messages so WPF animations, mouse events and the Cancel button
        /// stay responsive while a long-running transaction occupies the UI thread.
        /// </summary>
        private void PumpDispatcher()
        {
            // The nested frame ends once this Background-priority callback runs, which happens
            // after all higher-priority queued work such as input and rendering has been
            // processed.
            var frame = new DispatcherFrame();
            Dispatcher.BeginInvoke(DispatcherPriority.Background,
                new DispatcherOperationCallback(f =>
                {
                    ((DispatcherFrame)f).Continue = false;
                    return null;
                }), frame);
            // PushFrame blocks here, processing messages, until the callback sets Continue to
            // false.
            Dispatcher.PushFrame(frame);
        }

        #endregion

        private void OnWindowDeactivated(object sender, System.EventArgs e)
        {
            // When the window is deactivated, commit any pending textbox edit
            // before the user can trigger an action that reads stale values.
            if (Keyboard.FocusedElement is not System.Windows.Controls.TextBox focused) return;

            // Each offset field is committed with its own one-letter key. The spacing and slope
            // fields have dedicated commit methods.
            if (focused == txtHorizontalOffset) CommitOffsetField(txtHorizontalOffset, "H");
            else if (focused == txtVerticalOffset) CommitOffsetField(txtVerticalOffset, "V");
            else if (focused == txtStartExtension) CommitOffsetField(txtStartExtension, "S");
            else if (focused == txtEndExtension) CommitOffsetField(txtEndExtension, "E");
            else if (focused == txtDrainSpacing) CommitDrainSpacingMeters();
            else if (focused == txtMinSlopePercent) CommitMinSlopePercent();
            else
            {
                // Downpipe param TextBoxes use Tag = paramName.
                var tag = focused.Tag as string;
                // Any other TextBox is committed only when it has a non-empty string Tag and sits
                // inside downpipePanel.
                if (tag != null && !string.IsNullOrEmpty(tag)
                    && downpipePanel.IsAncestorOf(focused))
                {
                    ApplyDownpipeParamFromTextBox(focused);
                }
            }
        }
        #region Infoboks

        /// <summary>
        /// Viser ei kort statusmelding nedst i vindauget; meldinga tonar ut etter fem sekund.
        /// </summary>
        /// <param name="message">Meldingstekst.</param>
        public void ShowInfoMessage(string message)
        {
            // An empty message is ignored, so any message already showing keeps its timer.
            if (string.IsNullOrEmpty(message))
                return;

            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new System.Action(() => ShowInfoMessage(message)));
                return;
            }

            // Stopping the old timer and removing the running animation restarts the full 5
            // seconds. Without removing the animation, the local Opacity = 1 below would be
            // overridden by an in-progress fade.
            _infoMessageTimer?.Stop();
            pnlInfoMessage.BeginAnimation(OpacityProperty, null);
            txtInfoMessage.Text = message;
            pnlInfoMessage.Opacity = 1;
            pnlInfoMessage.Visibility = Visibility.Visible;

            _infoMessageTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(5)
            };
            // After 5 seconds the panel fades from 1 to 0 over 800 ms, and only then collapses.
            _infoMessageTimer.Tick += (s, args) =>
            {
                _infoMessageTimer.Stop();
                var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(800));
                fade.Completed += (_, __) => pnlInfoMessage.Visibility = Visibility.Collapsed;
                pnlInfoMessage.BeginAnimation(OpacityProperty, fade);
            };
            _infoMessageTimer.Start();
        }

        #endregion

        #region Rendering-respons / desktop kompositor

        /// <summary>
        /// Viser banneret for picking og den raude ramma rundt
        /// heile vindauget så brukaren tydeleg ser at ein er i picking-modus.
        /// </summary>
        public void ShowPickingBanner()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new System.Action(ShowPickingBanner));
                return;
            }
            // A pending delayed hide is cancelled. A hide followed by a show within 220 ms
            // therefore leaves the banner visible without flicker.
            _pickingHideDelayTimer?.Stop();
            txtPickingBanner.Text = CalleBex.Localization.Strings.Get("EditMode_PickingInProgress");
            pnlPickingBanner.Visibility = Visibility.Visible;
            borderPickingFrame.Visibility = Visibility.Visible;
        }

        public void HidePickingBanner()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new System.Action(HidePickingBanner));
                return;
            }
            // The timer is created once and reused. Stop followed by Start restarts the full 220
            // ms delay on every hide call.
            if (_pickingHideDelayTimer == null)
            {
                _pickingHideDelayTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(220)
                };
                _pickingHideDelayTimer.Tick += (s, e) =>
                {
                    _pickingHideDelayTimer.Stop();
                    // The banner is set to Hidden, which keeps its layout space, while the frame
                    // is Collapsed.
                    pnlPickingBanner.Visibility = Visibility.Hidden;
                    borderPickingFrame.Visibility = Visibility.Collapsed;
                };
            }
            _pickingHideDelayTimer.Stop();
            _pickingHideDelayTimer.Start();
        }

        /// <summary>
        /// Viser varselikonet når visningsmodus ikkje er Realistisk
        /// (som biblioteksmodellane treng for ekte materialvisning).
        /// </summary>
        public void ShowRealisticWarning()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new System.Action(ShowRealisticWarning));
                return;
            }
            // The icon is looked up by name on every call, not cached.
            var el = ResolveWarningIconElement("iconVisualizationRealisticWarning");
            if (el == null)
            {
                TraceLogUi("UI_EditMode.ShowRealisticWarning", "warning icon element is null");
                return;
            }
            el.Visibility = Visibility.Visible;
            // Det gamle tekstbanneret skal ikkje lenger visast.
            pnlRealisticWarning.Visibility = Visibility.Collapsed;
            TraceLogUi("UI_EditMode.ShowRealisticWarning", "set Visible (header icon)");
        }

        public void HideRealisticWarning()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new System.Action(HideRealisticWarning));
                return;
            }
            var el = ResolveWarningIconElement("iconVisualizationRealisticWarning");
            if (el == null)
            {
                TraceLogUi("UI_EditMode.HideRealisticWarning", "warning icon element is null");
                return;
            }
            el.Visibility = Visibility.Collapsed;
            pnlRealisticWarning.Visibility = Visibility.Collapsed;
            TraceLogUi("UI_EditMode.HideRealisticWarning", "set Collapsed (header icon)");
        }

        /// <summary>
        /// This warning has only the icon; no text panel is involved.
        /// </summary>
        public void ShowVisualizationAcceleratedWarning()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new System.Action(ShowVisualizationAcceleratedWarning));
                return;
            }
            var el = ResolveWarningIconElement("iconVisualizationAcceleratedWarning");
            if (el == null)
            {
                TraceLogUi("UI_EditMode.ShowVisualizationAcceleratedWarning", "warning element is null");
                return;
            }
            el.Visibility = Visibility.Visible;
            TraceLogUi("UI_EditMode.ShowVisualizationAcceleratedWarning", "set Visible");
        }

        public void HideVisualizationAcceleratedWarning()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new System.Action(HideVisualizationAcceleratedWarning));
                return;
            }
            var el = ResolveWarningIconElement("iconVisualizationAcceleratedWarning");
            if (el == null)
            {
                TraceLogUi("UI_EditMode.HideVisualizationAcceleratedWarning", "warning element is null");
                return;
            }
            el.Visibility = Visibility.Collapsed;
            TraceLogUi("UI_EditMode.HideVisualizationAcceleratedWarning", "set Collapsed");
        }

        /// <summary>
        /// FindName searches this window's name scope first. The visual-tree walk handles elements
        /// that lookup does not return.
        /// </summary>
        private FrameworkElement ResolveWarningIconElement(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            var fromName = FindName(name) as FrameworkElement;
            if (fromName != null) return fromName;
            return FindNamedDescendant(this, name);
        }

        /// <summary>
        /// Searches depth-first, checking each child before its descendants, and returns the first
        /// element whose Name matches exactly (ordinal). If counting children throws, that branch
        /// yields null.
        /// </summary>
        private static FrameworkElement FindNamedDescendant(DependencyObject parent, string name)
        {
            if (parent == null || string.IsNullOrWhiteSpace(name)) return null;
            int count;
            try { count = VisualTreeHelper.GetChildrenCount(parent); }
            catch { return null; }
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is FrameworkElement fe && string.Equals(fe.Name, name, StringComparison.Ordinal))
                    return fe;
                var hit = FindNamedDescendant(child, name);
                if (hit != null) return hit;
            }
            return null;
        }
        #endregion

        #region Hjelpevindauge

        /// <summary>
        /// A new window is created when none exists or the previous one is not loaded. It opens at
        /// the mouse position, offset by this window's Left and Top.
        /// </summary>
        private void BtnInfographicHint_Click(object sender, RoutedEventArgs e)
        {
            if (_infographicWindow == null || !_infographicWindow.IsLoaded)
            {
                var p = Mouse.GetPosition(this);
                _infographicWindow = new UI_InfographicWindow
                {
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.Manual,
                    Left = Left + p.X,
                    Top = Top + p.Y
                };
                // Clearing the field on close makes the next click build a fresh window.
                _infographicWindow.Closed += (_, __) => _infographicWindow = null;
                _infographicWindow.Show();
            }
            else if (!_infographicWindow.IsVisible)
            {
                _infographicWindow.Show();
            }

            // In every branch the window is restored if minimized and then brought to the front.
            if (_infographicWindow.WindowState == WindowState.Minimized)
                _infographicWindow.WindowState = WindowState.Normal;
            _infographicWindow.Activate();
        }

        #endregion

        #region Tastatur / ESC

        /// <summary>
        /// Esc ends current selection only (no panel switch, no relay to Revit for the key).
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // The key is marked handled only when something was cleared. Otherwise Esc keeps
            // routing normally.
            if (e.Key != Key.Escape) return;
            if (HandleEscapeDeselect())
                e.Handled = true;
        }

        /// <summary>
        /// Clears the narrowest selection: drain / high point → line / edge → block / run (then run edge list and drain list sync). Then refreshes model renderer. **No** Revit `ShowElements`. Returns **true** if something was cleared.
        /// </summary>
        public bool HandleEscapeDeselect()
        {
            bool didSomething = false;
            // A drain point and a high point are cleared together, since either counts as the
            // narrowest selection.
            if (!string.IsNullOrEmpty(EditModeManager.SelectedDrainPointId)
                || !string.IsNullOrEmpty(EditModeManager.SelectedHighPointWindowKey))
            {
                EditModeManager.SelectedDrainPointId = null;
                EditModeManager.SelectedHighPointWindowKey = null;
                // _isRefreshing stays raised while lists are changed in code, so it is set
                // whenever their change handlers fire during this step.
                _isRefreshing = true;
                lstDrainPoints.SelectedItem = null;
                _isRefreshing = false;
                RefreshInfoPanel();
                UpdateButtonStates();
                didSomething = true;
            }
            else if (!string.IsNullOrEmpty(EditModeManager.SelectedEdgeId))
            {
                EditModeManager.SelectedEdgeId = null;
                _isRefreshing = true;
                lstEdges.SelectedItem = null;
                RefreshDrainPointList();
                _isRefreshing = false;
                // Clearing the edge also removes its highlight line from the renderer.
                DcRenderCoreServices.ClearHighlightLine();
                RefreshEdgeInfoPanel();
                RefreshInfoPanel();
                UpdateButtonStates();
                didSomething = true;
            }
            else if (!string.IsNullOrEmpty(EditModeManager.SelectedRunId))
            {
                // Clearing the run rebuilds the edge, drain-point and component lists, since they
                // depend on the selected run.
                EditModeManager.SelectedRunId = null;
                _isRefreshing = true;
                lstRuns.SelectedItem = null;
                RefreshEdgeListForRun();
                RefreshDrainPointList();
                RefreshComponentList();
                _isRefreshing = false;
                RefreshRunInfoPanel();
                RefreshEdgeInfoPanel();
                RefreshInfoPanel();
                UpdateButtonStates();
                didSomething = true;
            }

            if (didSomething)
            {
                // The renderer data and the active view are refreshed only when a selection was
                // actually cleared.
                EditModeManager.RefreshRendererData(true);
                _uiApp?.ActiveUIDocument?.RefreshActiveView();
            }

            return didSomething;
        }

        /// <summary>
        /// While the pulse is active, the 30 ms timer requests a view refresh about 33 times a
        /// second. The timer is created once, and Start is skipped if it is already running.
        /// </summary>
        private void StartPulse()
        {
            DcRenderCoreServices.IsPulseActive = true;
            if (_pulseTimer == null)
            {
                _pulseTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
                _pulseTimer.Tick += (s, e) => EditModeManager.RequestActiveViewRefresh();
            }
            if (!_pulseTimer.IsEnabled)
                _pulseTimer.Start();
        }

        private void StopPulse()
        {
            _pulseTimer?.Stop();
            DcRenderCoreServices.IsPulseActive = false;
        }

        /// <summary>
        /// _isLoadingOptionFlags skips saving while checkbox states are being set from stored
        /// values.
        /// </summary>
        private void ChkAutoRepairRun_Changed(object sender, RoutedEventArgs e)
        {
            if (_isLoadingOptionFlags) return;
            // IsChecked == true treats an indeterminate (null) state as off.
            EditModeManager.AutoRepairRunOnDrift = chkAutoRepairRun.IsChecked == true;
            PersistAutoRepairFlags();
        }

        private void ChkAutoAlignDownpipes_Changed(object sender, RoutedEventArgs e)
        {
            if (_isLoadingOptionFlags) return;
            EditModeManager.AutoAlignDownpipes = chkAutoAlignDownpipes.IsChecked == true;
            PersistAutoRepairFlags();
        }

        private void ChkSyncRoofGeometry_Changed(object sender, RoutedEventArgs e)
        {
            if (_isLoadingOptionFlags) return;
            EditModeManager.AutoRepairOnGeometryChange = chkSyncRoofGeometry.IsChecked == true;
            PersistAutoRepairFlags();
        }

        private void ChkSyncSelection_Changed(object sender, RoutedEventArgs e)
        {
            if (_isLoadingOptionFlags) return;
            bool on = chkSyncSelection.IsChecked == true;
            EditModeManager.SyncSelectionWithRevit = on;
            // If Params is null, the runtime flag has already changed but nothing is saved.
            if (GarvetiaConfig.Params == null) return;
            if (GarvetiaConfig.Params.SyncSelectionWithRevit == null)
                GarvetiaConfig.Params.SyncSelectionWithRevit = new Param { Name = "SyncSelectionWithRevit" };
            // Stored as lowercase "true" or "false". The Param is created under its name if it is
            // missing.
            GarvetiaConfig.Params.SyncSelectionWithRevit.Value = on.ToString().ToLowerInvariant();
            // Saving runs later in the handler, when the external event is processed.
            _handler.RequestedAction = EditModeAction.SaveSettings;
            _externalEvent.Raise();
        }

        private void ChkAutoZoomToRun_Changed(object sender, RoutedEventArgs e)
        {
            if (_isLoadingOptionFlags) return;
            bool on = chkAutoZoomToRun.IsChecked == true;
            EditModeManager.AutoZoomToSelectedRun = on;
            if (GarvetiaConfig.Params == null) return;
            if (GarvetiaConfig.Params.AutoZoomToSelectedRun == null)
                GarvetiaConfig.Params.AutoZoomToSelectedRun = new Param { Name = "AutoZoomToSelectedRun" };
            GarvetiaConfig.Params.AutoZoomToSelectedRun.Value = on.ToString().ToLowerInvariant();
            _handler.RequestedAction = EditModeAction.SaveSettings;
            _externalEvent.Raise();
            // Turning the option on zooms to the currently selected run straight away.
            if (on && !string.IsNullOrEmpty(EditModeManager.SelectedRunId))
                EditModeManager.ZoomToRunSourceGeometry(EditModeManager.SelectedRunId);
        }

        /// <summary>
        /// All three auto flags are written from EditModeManager, so a change to any one checkbox
        /// saves the full set.
        /// </summary>
        private void PersistAutoRepairFlags()
        {
            if (GarvetiaConfig.Params == null) return;
            if (GarvetiaConfig.Params.AutoRepairOnGeometryChange == null)
                GarvetiaConfig.Params.AutoRepairOnGeometryChange = new Param { Name = "AutoRepairOnGeometryChange" };
            GarvetiaConfig.Params.AutoRepairOnGeometryChange.Value = EditModeManager.AutoRepairOnGeometryChange.ToString().ToLowerInvariant();
            if (GarvetiaConfig.Params.AutoRepairRunOnDrift == null)
                GarvetiaConfig.Params.AutoRepairRunOnDrift = new Param { Name = "AutoRepairRunOnDrift" };
            GarvetiaConfig.Params.AutoRepairRunOnDrift.Value = EditModeManager.AutoRepairRunOnDrift.ToString().ToLowerInvariant();
            if (GarvetiaConfig.Params.AutoAlignDownpipes == null)
                GarvetiaConfig.Params.AutoAlignDownpipes = new Param { Name = "AutoAlignDownpipes" };
            GarvetiaConfig.Params.AutoAlignDownpipes.Value = EditModeManager.AutoAlignDownpipes.ToString().ToLowerInvariant();
            _handler.RequestedAction = EditModeAction.SaveSettings;
            _externalEvent.Raise();
        }

        public void NotifyAutoRepairCompleted(List<string> createdIds, List<string> errors, ComponentInstanceRepair.RepairResult repairResult = null)
        {
            // Rapporter genererte og reparerte komponentar til telemetrien.
            int generatedTotal = (createdIds?.Count ?? 0)
                + (repairResult != null ? (repairResult.Moved + repairResult.Regenerated) : 0);
            // Example: 2 created IDs with 1 moved and 3 regenerated gives generatedTotal 6.
            // Failures come only from repairResult, so errors without a repairResult never trigger
            // the failed-components report.
            int failedTotal = repairResult != null ? repairResult.Failed : 0;
            ReportBuildTelemetry(
                generatedTotal,
                failedTotal,
                errors,
                actionOverride: _handler?.LastCompletedAction ?? EditModeAction.None);

            // Marker nyleg genererte komponentar i lista ei kort stund.
            if (createdIds != null)
            {
                // IDs added here stay marked until a flash timer removes them.
                foreach (var cid in createdIds)
                    _recentlyGeneratedCids.Add(cid);
            }

            // The list is refreshed even when nothing was created, so repair changes are still
            // shown.
            _isRefreshing = true;
            RefreshComponentList();
            _isRefreshing = false;

            if (createdIds == null || createdIds.Count == 0)
                return;

            // A new result replaces the old timer. flashIds snapshots every ID currently marked,
            // including those left by the stopped timer, so they are removed together.
            _generateFlashTimer?.Stop();
            var flashIds = _recentlyGeneratedCids.ToList();
            _generateFlashTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.2) };
            _generateFlashTimer.Tick += (s, ev) =>
            {
                ((DispatcherTimer)s).Stop();
                // Only the snapshot IDs are removed. IDs added by a later call stay for that
                // call's own timer.
                foreach (var cid in flashIds)
                    _recentlyGeneratedCids.Remove(cid);
                _isRefreshing = true;
                RefreshComponentList();
                _isRefreshing = false;
            };
            _generateFlashTimer.Start();
        }

        private void BtnDeleteDrainPointRow_Click(object sender, RoutedEventArgs e)
        {
            // High-point rows cannot be deleted. A drain-point row first becomes the selected
            // drain point, which the handler then deletes.
            if ((sender as Button)?.Tag is DrainPointListItem item)
            {
                if (item.IsHighPoint) return;
                if (!string.IsNullOrEmpty(item.DrainPoint?.Id))
                    EditModeManager.SelectedDrainPointId = item.DrainPoint.Id;
            }

            // Without a row tag, the current drain-point selection is used. If there is none,
            // nothing is requested.
            if (string.IsNullOrEmpty(EditModeManager.SelectedDrainPointId)) return;
            _handler.RequestedAction = EditModeAction.DeleteDrainPoint;
            _externalEvent.Raise();
        }

        /// <summary>
        /// The handler runs the pick when the external event is processed.
        /// </summary>
        private void BtnAddDrainPoint_Click(object sender, RoutedEventArgs e)
        {
            _handler.RequestedAction = EditModeAction.PickDrainPoint;
            _externalEvent.Raise();
        }

        private void BtnSelectDrainPoint_Click(object sender, RoutedEventArgs e)
        {
            _handler.RequestedAction = EditModeAction.SelectDrainPoint;
            _externalEvent.Raise();
        }

        private void BtnMoveDrainPoint_Click(object sender, RoutedEventArgs e)
        {
            // A selected high point takes precedence: its key is passed to the handler along with
            // MoveHighPoint.
            if (!string.IsNullOrEmpty(EditModeManager.SelectedHighPointWindowKey))
            {
                _handler.RequestedMoveHighPointWindowKey = EditModeManager.SelectedHighPointWindowKey;
                _handler.RequestedAction = EditModeAction.MoveHighPoint;
            }
            else
                _handler.RequestedAction = EditModeAction.MoveDrainPoint;
            _externalEvent.Raise();
        }

        #endregion

    }
}
