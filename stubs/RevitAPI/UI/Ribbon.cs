// Stand-in for the Revit API, written from this project's calls (not Autodesk's code).
// Ribbon panels and push buttons keep what the add-in gives them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace Autodesk.Revit.UI
{
    public class RibbonItemData
    {
        internal RibbonItemData(string name) { Name = name; }

        public string Name { get; set; }
    }

    public class ButtonData : RibbonItemData
    {
        internal ButtonData(string name, string text) : base(name) { Text = text; }

        public string Text { get; set; }
    }

    public class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
        {
            AssemblyName = assemblyName;
            ClassName = className;
        }

        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
        public string AvailabilityClassName { get; set; }
    }

    public class RibbonItem
    {
        internal RibbonItem(string name, string itemText) { Name = name; ItemText = itemText; }

        public string Name { get; }
        public string ItemText { get; set; }
        public string ToolTip { get; set; }
        public bool Visible { get; set; } = true;
    }

    public class RibbonButton : RibbonItem
    {
        internal RibbonButton(string name, string itemText) : base(name, itemText) { }

        public ImageSource LargeImage { get; set; }
    }

    public class PushButton : RibbonButton
    {
        internal PushButton(PushButtonData data) : base(data.Name, data.Text)
        {
            AssemblyName = data.AssemblyName;
            ClassName = data.ClassName;
            AvailabilityClassName = data.AvailabilityClassName;
        }

        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
        public string AvailabilityClassName { get; set; }
    }

    public class RibbonPanel
    {
        private readonly List<RibbonItem> _items = new List<RibbonItem>();

        internal RibbonPanel(string name) { Name = name; }

        public string Name { get; set; }

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            // Revit's AddItem also takes the other item data kinds, such as pulldown, split
            // button, combo box and text box data; this stub accepts only PushButtonData and
            // throws an ArgumentException for anything else.
            if (!(itemData is PushButtonData data))
                throw new ArgumentException("Only push buttons can be added here.");
            if (_items.Any(i => i.Name == data.Name))
                throw new ArgumentException($"The panel already has an item named {data.Name}.");
            var button = new PushButton(data);
            _items.Add(button);
            return button;
        }

        public IList<RibbonItem> GetItems() => new List<RibbonItem>(_items);
    }
}
