/*
 * STAND-IN for the VSTO runtime (Microsoft.Office.Tools, Microsoft.VisualStudio.Tools.Applications
 * .Runtime) and the ribbon interfaces of Microsoft.Office.Core, which can't be had here: only what
 * ThisAddIn and IxreLinRibbon call. OfficeHost (OfficeHost.cs) drives them as Office does.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Office.Core;

namespace Microsoft.VisualStudio.Tools.Applications.Runtime
{
    /// <summary>Marks the class that the host creates as the add-in.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class StartupObjectAttribute : Attribute
    {
        public StartupObjectAttribute(int index)
        {
        }
    }
}

namespace Microsoft.Office.Core
{
    public interface IRibbonExtensibility
    {
        string GetCustomUI(string ribbonID);
    }

    public interface IRibbonControl
    {
        string Id { get; }
    }
}

namespace Microsoft.Office.Tools
{
    /// <summary>The add-in's base: the host calls Load, Ribbon and Unload in Office's order.</summary>
    public abstract class AddInBase : ISupportInitialize
    {
        protected AddInBase(Factory factory, IServiceProvider serviceProvider, string primaryCookie, string identifier)
        {
            HostContext = serviceProvider;
            ItemProvider = serviceProvider;
        }

        public event EventHandler Startup;
        public event EventHandler Shutdown;

        protected IServiceProvider HostContext { get; }
        protected IServiceProvider ItemProvider { get; }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        protected virtual void Initialize()
        {
        }

        protected virtual void InitializeDataBindings()
        {
        }

        protected virtual void FinishInitialization()
        {
        }

        protected virtual void OnStartup()
        {
            Startup?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void OnShutdown()
        {
            Shutdown?.Invoke(this, EventArgs.Empty);
        }

        protected virtual IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            return null;
        }

        protected T GetHostItem<T>(Type type, string primaryCookie)
        {
            return (T)HostContext.GetService(type);
        }

        internal void Load()
        {
            Initialize();
            InitializeDataBindings();
            FinishInitialization();
        }

        internal IRibbonExtensibility Ribbon() => CreateRibbonExtensibilityObject();

        internal void Unload() => OnShutdown();
    }

    public sealed class Factory
    {
        private readonly Control window;

        internal Factory(Control window)
        {
            this.window = window;
        }

        public CustomTaskPaneCollection CreateCustomTaskPaneCollection(IServiceProvider hostContext, IServiceProvider itemProvider, string primaryCookie, string identifier, object containerComponent)
        {
            return new CustomTaskPaneCollection(window);
        }
    }

    public sealed class CustomTaskPaneCollection : ISupportInitialize, IDisposable
    {
        private readonly Control window;
        private readonly List<CustomTaskPane> panes = new List<CustomTaskPane>();

        internal CustomTaskPaneCollection(Control window)
        {
            this.window = window;
        }

        public CustomTaskPane Add(UserControl control, string title)
        {
            var pane = new CustomTaskPane(window, control, title);
            panes.Add(pane);
            return pane;
        }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        public void Dispose()
        {
            panes.ForEach(pane => pane.Dispose());
            panes.Clear();
        }
    }

    /// <summary>A pane docked at the right of the window: its title above the add-in's control.</summary>
    public sealed class CustomTaskPane : IDisposable
    {
        private readonly Panel panel;

        internal CustomTaskPane(Control window, UserControl control, string title)
        {
            Control = control;
            // The pane stays fixed at the right at the width code gives it, unlike Office's pane,
            // which the user can drag wider or move to another side.
            panel = new Panel { Dock = DockStyle.Right, Visible = false, BorderStyle = BorderStyle.FixedSingle };
            panel.Controls.Add(control);
            // The title is a plain label, while Office's title bar also has a close button that
            // hides the pane, so here only code changes Visible.
            panel.Controls.Add(new Label { Text = title, Dock = DockStyle.Top, Height = 24, Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold) });
            window.Controls.Add(panel);
        }

        private UserControl Control { get; }

        public int Width
        {
            get { return panel.Width; }
            set { panel.Width = value; }
        }

        public bool Visible
        {
            get { return panel.Visible; }
            set { panel.Visible = value; }
        }

        /// <summary>The add-in's control is its own to dispose; only the pane goes.</summary>
        public void Dispose()
        {
            panel.Controls.Remove(Control);
            panel.Parent?.Controls.Remove(panel);
            panel.Dispose();
        }
    }
}
