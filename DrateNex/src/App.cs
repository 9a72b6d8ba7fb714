/*
 * Sets up the add-in's ribbon tab and buttons in English and Norwegian, shows one language set,
 * and registers a DirectContext3D server with Revit at startup, undoing that registration at
 * shutdown. OnStartup builds one panel, creates four buttons per language (all hidden), then calls
 * ApplyRibbonLanguage with the language read from the user config so that one set becomes visible.
 * It also hooks the ribbon component manager's PreviewExecute event to record each pressed ribbon
 * button's cookie in CoreGlobals.PushedButtonCookie. The DC3D server is kept in the static Server
 * property so OnShutdown can deactivate and remove the same instance.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.DB.ExternalService;
using Autodesk.Revit.DB.ExternalService.ExternalServices;
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace DrateNex
{
    /// <summary>
    /// Revit loads this class as the external application. The two static button lists hold each
    /// language's buttons so ApplyRibbonLanguage, which is public, can switch them at any time
    /// after startup.
    /// </summary>
    public class App : IExternalApplication
    {
        /// <summary>
        /// The DC3D server created at startup; it stays set until OnShutdown unregisters it and
        /// sets it back to null.
        /// </summary>
        public static MyDC3DServer Server { get; private set; } = null;
        /// <summary>
        /// English buttons in creation order. Both lists are cleared before refilling so a repeated
        /// OnStartup doesn't keep buttons from an earlier call.
        /// </summary>
        private static readonly List<PushButton> _enButtons = new List<PushButton>();
        private static readonly List<PushButton> _noButtons = new List<PushButton>();

        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        public Result OnStartup(UIControlledApplication a)
        {
            // Creates or finds the Garvetia tab and panel. The same panel holds both language
            // sets, each hidden until the language is applied below.
            RibbonPanel panel = RibbonPanel(a);

            string thisAssemblyPath = Assembly.GetExecutingAssembly().Location;
            _enButtons.Clear();
            // Each command is added twice, once per language, with distinct button codes ending in
            // _EN or _NO because button names must be unique within a panel. Both buttons of a
            // pair run the same command class and use the same icon.
            _enButtons.Add(AddSimpleButtonToPanel(panel, thisAssemblyPath, "TELLERIA_GARVETIA_EDITMODE_EN", "Edit Mode", "Open gutter system edit mode.", "DrateNex.EditMode", "RibbonResources.Garvetia_32.png"));
            _enButtons.Add(AddSimpleButtonToPanel(panel, thisAssemblyPath, "TELLERIA_GARVETIA_CALCULATOR_EN", "Calculator", "Open gutter system capacity calculator in the browser.", "DrateNex.Calculator", "RibbonResources.GarvetiaCalculator_32.png"));
            // The configuration button passes an availability class name, which takes precedence
            // over alwaysAvailable in AddSimpleButtonToPanel.
            _enButtons.Add(AddSimpleButtonToPanel(panel, thisAssemblyPath, "TELLERIA_GARVETIA_CONFIG_EN", "Configuration", "Open configuration dialog.", "DrateNex.Config", "RibbonResources.GarvetiaConfig_32.png", false, "DrateNex.ConfigButtonAvailability"));
            _enButtons.Add(AddSimpleButtonToPanel(panel, thisAssemblyPath, "TELLERIA_GARVETIA_ABOUT_EN", "About", "Show information about the add-in.", "DrateNex.About", "RibbonResources.GarvetiaAbout_32.png"));

            _noButtons.Clear();
            _noButtons.Add(AddSimpleButtonToPanel(panel, thisAssemblyPath, "TELLERIA_GARVETIA_EDITMODE_NO", "Redigeringsmodus", "Åpne redigeringsmodus for takrennesystem.", "DrateNex.EditMode", "RibbonResources.Garvetia_32.png"));
            _noButtons.Add(AddSimpleButtonToPanel(panel, thisAssemblyPath, "TELLERIA_GARVETIA_CALCULATOR_NO", "Kalkulator", "Åpne kapasitetskalkulator for takrennesystem i nettleseren.", "DrateNex.Calculator", "RibbonResources.GarvetiaCalculator_32.png"));
            _noButtons.Add(AddSimpleButtonToPanel(panel, thisAssemblyPath, "TELLERIA_GARVETIA_CONFIG_NO", "Konfigurasjon", "Åpne konfigurasjonsdialog.", "DrateNex.Config", "RibbonResources.GarvetiaConfig_32.png", false, "DrateNex.ConfigButtonAvailability"));
            _noButtons.Add(AddSimpleButtonToPanel(panel, thisAssemblyPath, "TELLERIA_GARVETIA_ABOUT_NO", "Om", "Vis informasjon om tillegg.", "DrateNex.About", "RibbonResources.GarvetiaAbout_32.png"));

            // A null config store or a null or blank UiLanguage gives false, so the English set is
            // shown by default.
            ApplyRibbonLanguage(IsNorwegianCulture(GarvetiaUserConfigStore.LoadOrCreate()?.UiLanguage));

            a.Idling += new EventHandler<IdlingEventArgs>(A_Idling);

            // The ribbon raises this before a ribbon button's command executes, so the pressed
            // button's cookie is stored first.
            Autodesk.Windows.ComponentManager.PreviewExecute += ComponentManager_PreviewExecute;

            // Registration comes last, so a failure returns Failed after the ribbon has already
            // been built.
            Server = new MyDC3DServer();
            if (!RegisterDc3dServer(Server))
                return Result.Failed;

            return Result.Succeeded;
        }

        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        public Result OnShutdown(UIControlledApplication a)
        {
            // Removing a newly constructed delegate works because delegates with the same target
            // and method compare equal.
            a.Idling -= new EventHandler<IdlingEventArgs>(A_Idling);

            // CLEANUP
            Autodesk.Windows.ComponentManager.PreviewExecute -= ComponentManager_PreviewExecute;
            // Deactivates and removes the server before the reference is dropped; a null Server
            // makes this return without doing anything.
            UnregisterDc3dServer(Server);
            Server = null;

            return Result.Succeeded;
        }

        /// <summary>
        /// Looks up Revit's DirectContext3D external service. If the cast gives null,
        /// RegisterDc3dServer reports failure and UnregisterDc3dServer does nothing.
        /// </summary>
        private static MultiServerService GetDc3dService()
        {
            return ExternalServiceRegistry.GetService(BuiltInExternalServices.DirectContext3DService) as MultiServerService;
        }

        /// <summary>
        /// Adds the server only if its id isn't registered yet and appends its id to the active
        /// list only if missing, so a second call changes nothing. The changed id list is written
        /// back through SetActiveServers. Returns false only for a null server or a missing
        /// service.
        /// </summary>
        private static bool RegisterDc3dServer(MyDC3DServer server)
        {
            if (server == null)
                return false;

            MultiServerService service = GetDc3dService();
            if (service == null)
                return false;

            if (!service.IsRegisteredServerId(server.GetServerId()))
                service.AddServer(server);

            IList<Guid> activeServerIds = service.GetActiveServerIds();
            if (!activeServerIds.Contains(server.GetServerId()))
            {
                activeServerIds.Add(server.GetServerId());
                service.SetActiveServers(activeServerIds);
            }

            return true;
        }

        /// <summary>
        /// Reverses registration in the opposite order: the id is first taken out of the active
        /// set, then the server is removed from the service if still registered.
        /// </summary>
        private static void UnregisterDc3dServer(MyDC3DServer server)
        {
            if (server == null)
                return;

            MultiServerService service = GetDc3dService();
            if (service == null)
                return;

            IList<Guid> activeServerIds = service.GetActiveServerIds();
            if (activeServerIds.Contains(server.GetServerId()))
            {
                activeServerIds.Remove(server.GetServerId());
                service.SetActiveServers(activeServerIds);
            }

            if (service.IsRegisteredServerId(server.GetServerId()))
                service.RemoveServer(server.GetServerId());
        }

        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        private void ComponentManager_PreviewExecute(object sender, EventArgs e)
        {
            // Only RibbonButton senders are recorded; any other sender leaves the last stored
            // cookie unchanged.
            if (sender is Autodesk.Windows.RibbonButton item)
            {
                CoreGlobals.PushedButtonCookie = item.Cookie;
            }
        }

        private void A_Idling(object sender, IdlingEventArgs e)
        {
        }

        /// <summary>
        /// Builds a push button that runs the command class externalAppPath from this assembly,
        /// attaches its tooltip and a large icon from an embedded resource, and returns it hidden.
        /// </summary>
        public static PushButton AddSimpleButtonToPanel(RibbonPanel panel, string thisAssemblyPath, string buttonCode, string buttonTitle, string toolTip, string externalAppPath, string iconPath, bool alwaysAvailable = false, string availabilityClassName = null)
        {
            var btnData = new PushButtonData(buttonCode, buttonTitle, thisAssemblyPath, externalAppPath);

            //can pass a custom class that has an IsCommandAvailable(UIApplication, CategorySet) method,
            //or simply set alwaysAvailable == true if the button should always be available
            if (!String.IsNullOrEmpty(availabilityClassName))
            {
                // A non-empty availability class name wins; alwaysAvailable is consulted only when
                // none is given, and with neither set Revit's default availability applies.
                btnData.AvailabilityClassName = availabilityClassName;
            }
            else if (alwaysAvailable)
            {
                // Evaluates to DrateNex.RibbonButtonAlwaysAvailable, whose check returns true in
                // every context.
                btnData.AvailabilityClassName = $"{nameof(DrateNex)}.{nameof(RibbonButtonAlwaysAvailable)}";
            }

            PushButton btn = panel.AddItem(btnData) as PushButton;
            btn.ToolTip = toolTip;

            Assembly myAssembly = Assembly.GetExecutingAssembly();
            // Resource names are prefixed with this class's namespace and a dot, e.g. iconPath
            // RibbonResources.Garvetia_32.png is looked up as
            // DrateNex.RibbonResources.Garvetia_32.png.
            string AssemblyName = typeof(App).Namespace + ".";
            System.IO.Stream myStream = myAssembly.GetManifestResourceStream(AssemblyName + iconPath);

            System.Windows.Media.Imaging.BitmapImage btnImg = new System.Windows.Media.Imaging.BitmapImage();
            btnImg.BeginInit();
            btnImg.StreamSource = myStream;
            // OnLoad decodes the whole image during EndInit, so the bitmap no longer needs the
            // resource stream afterwards.
            btnImg.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            btnImg.EndInit();

            btn.LargeImage = btnImg;

            // Hidden until the ribbon language is applied.
            btn.Visible = false;
            return btn;
        }

        /// <summary>
        /// Shows the English buttons when norwegian is false and the Norwegian buttons when it is
        /// true. Each button is set inside its own try, so one failing button doesn't stop the
        /// others from being updated.
        /// </summary>
        public static void ApplyRibbonLanguage(bool norwegian)
        {
            foreach (PushButton button in _enButtons)
            {
                try
                {
                    button.Visible = !norwegian;
                }
                catch
                {
                    // Ignore ribbon update failures and keep the plugin running.
                }
            }

            foreach (PushButton button in _noButtons)
            {
                try
                {
                    button.Visible = norwegian;
                }
                catch
                {
                    // Ignore ribbon update failures and keep the plugin running.
                }
            }
        }

        /// <summary>
        /// True for names starting with nb or nn in any case, such as nb-NO or NN, and for exactly
        /// no. For example, no-NO gives false because no is matched only as the whole string. Null,
        /// empty or whitespace input gives false.
        /// </summary>
        public static bool IsNorwegianCulture(string? cultureName)
        {
            if (string.IsNullOrWhiteSpace(cultureName))
            {
                return false;
            }

            return cultureName.StartsWith("nb", StringComparison.OrdinalIgnoreCase) ||
                   cultureName.StartsWith("nn", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(cultureName, "no", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The tab and the panel share the name Garvetia. Creation errors, such as when the tab or
        /// panel already exists, are swallowed, and the panel is then found by name. Returns null
        /// if the tab has no panel with that name.
        /// </summary>
        private RibbonPanel RibbonPanel(UIControlledApplication a)
        {
            string tabName = "Garvetia";
            string panelName = "Garvetia";

            try { a.CreateRibbonTab(tabName); } catch { }
            try { a.CreateRibbonPanel(tabName, panelName); } catch { }

            foreach (var p in a.GetRibbonPanels(tabName))
                if (p.Name == panelName)
                    return p;

            return null;
        }
    }
}
