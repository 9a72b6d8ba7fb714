// Stand-in for the Revit API, written from this project's calls (not Autodesk's code).
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    public class UIApplication
    {
        public UIApplication(Autodesk.Revit.ApplicationServices.Application application)
        {
            Application = application;
        }

        public Autodesk.Revit.ApplicationServices.Application Application { get; }

        public UIDocument ActiveUIDocument { get; private set; }

        // No Revit main window exists here.
        public IntPtr MainWindowHandle => IntPtr.Zero;

        public event EventHandler<IdlingEventArgs> Idling;

        public event EventHandler<ViewActivatedEventArgs> ViewActivated;

        /// <summary>Stand-in only: the host makes a document the active one (as a person switching windows does).</summary>
        public void StandInActivate(UIDocument uiDocument)
        {
            View previous = ActiveUIDocument?.ActiveView;
            ActiveUIDocument = uiDocument;
            uiDocument.UIApplication = this;
            RaiseViewActivated(previous, uiDocument.ActiveView, uiDocument.Document);
        }

        /// <summary>Stand-in only: the host reports that Revit is idle.</summary>
        public void StandInRaiseIdling() => Idling?.Invoke(this, new IdlingEventArgs());

        internal void RaiseViewActivated(View previous, View current, Document document) =>
            ViewActivated?.Invoke(this, new ViewActivatedEventArgs(previous, current, document));
    }

    public class UIControlledApplication
    {
        private readonly UIApplication _uiApplication;
        private readonly Dictionary<string, List<RibbonPanel>> _tabs = new Dictionary<string, List<RibbonPanel>>();

        /// <summary>Stand-in only: the host starts add-ins with this; events are those of uiApplication.</summary>
        public UIControlledApplication(UIApplication uiApplication) { _uiApplication = uiApplication; }

        public event EventHandler<IdlingEventArgs> Idling
        {
            add { _uiApplication.Idling += value; }
            remove { _uiApplication.Idling -= value; }
        }

        /// <summary>
        /// Only the duplicate name is checked here, with no cap on how many tabs can be made. Revit
        /// also refuses a new custom tab once its maximum number of custom tabs is reached.
        /// </summary>
        public void CreateRibbonTab(string tabName)
        {
            if (_tabs.ContainsKey(tabName))
                throw new ArgumentException($"The tab {tabName} already exists.");
            _tabs.Add(tabName, new List<RibbonPanel>());
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            List<RibbonPanel> panels = PanelsOf(tabName);
            if (panels.Exists(p => p.Name == panelName))
                throw new ArgumentException($"The panel {panelName} already exists.");
            var panel = new RibbonPanel(panelName);
            panels.Add(panel);
            return panel;
        }

        public List<RibbonPanel> GetRibbonPanels(string tabName) => new List<RibbonPanel>(PanelsOf(tabName));

        private List<RibbonPanel> PanelsOf(string tabName)
        {
            if (!_tabs.TryGetValue(tabName, out List<RibbonPanel> panels))
                throw new ArgumentException($"The tab {tabName} does not exist.");
            return panels;
        }
    }
}
