/*
 * Runs the add-in's lifecycle around one side panel. At startup it reads a per-user registry flag
 * and opens the panel once if the flag is not set, while the ribbon button opens it at any time.
 * Both routes go through ShowTaskPane, which builds the pane on first use, makes it visible and
 * only then writes the flag. Registry read and write failures are traced and ignored, so an
 * unreadable flag just shows the panel again. At shutdown the control is disposed and the pane
 * reference is dropped.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Microsoft.Office.Tools;
using Microsoft.VisualStudio.Tools.Applications.Runtime;
using Word = Microsoft.Office.Interop.Word;
using Microsoft.Win32;

namespace IxreLin.WordAddin.Beta
{
    [System.ComponentModel.ToolboxItem(false)]
    [System.ComponentModel.DesignTimeVisible(false)]
    [global::Microsoft.VisualStudio.Tools.Applications.Runtime.StartupObjectAttribute(0)]
    public sealed class ThisAddIn : Microsoft.Office.Tools.AddInBase
    {
        private const string FirstLaunchCompletedValue = "TaskPaneFirstLaunchCompletedV1";
        private const string ProductRegistryPath = @"Software\IxreLin\WordAddin";
        private UserControl taskPaneControl;
        private CustomTaskPane taskPane;

        private void ThisAddIn_Startup(object sender, System.EventArgs e)
        {
            if (IsFirstLaunchCompleted())
            {
                return;
            }

            // A failure to load the panel must not stop the add-in from starting. ShowTaskPane
            // throws before MarkFirstLaunchCompleted runs, so the flag stays unset and the panel
            // is tried again on the next launch.
            try
            {
                ShowTaskPane();
            }
            catch (Exception ex)
            {
                Trace.TraceError("IxreLin first-launch task pane initialization failed: {0}", ex);
            }
        }

        private static bool IsFirstLaunchCompleted()
        {
            try
            {
                // OpenSubKey returns null when the key is absent. The null-conditional then passes
                // null to Convert.ToString, which does not equal "true", so a missing key or value
                // counts as not yet launched. Because the comparison ignores case, a stored "TRUE"
                // also counts as done.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(ProductRegistryPath, writable: false))
                {
                    return string.Equals(
                        Convert.ToString(key?.GetValue(FirstLaunchCompletedValue)),
                        "true",
                        StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("IxreLin could not read first-launch state: {0}", ex);
                return false;
            }
        }

        private static void MarkFirstLaunchCompleted()
        {
            try
            {
                // CreateSubKey opens the key for writing, or creates it if it does not exist.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(ProductRegistryPath))
                {
                    key?.SetValue(FirstLaunchCompletedValue, "true", RegistryValueKind.String);
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("IxreLin could not persist first-launch state: {0}", ex);
            }
        }

        private void EnsureTaskPane()
        {
            // Later calls reuse the existing pane, so repeated clicks never add a second one. If
            // loading throws, taskPane stays null and the next call tries again.
            if (taskPane != null)
            {
                return;
            }

            taskPaneControl = TaskPaneLoader.Create(Application);
            taskPane = this.CustomTaskPanes.Add(taskPaneControl, "IxreLin 文献助手");
            taskPane.Width = 420;
        }

        protected override IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            // Passing the method group means a button click takes the same ShowTaskPane path as
            // the first launch.
            return new IxreLinRibbon(ShowTaskPane);
        }

        internal void ShowTaskPane()
        {
            EnsureTaskPane();
            taskPane.Visible = true;
            // Writing the flag after showing the pane means a failed show never records
            // completion. Every click rewrites the same value.
            MarkFirstLaunchCompleted();
        }

        private void ThisAddIn_Shutdown(object sender, System.EventArgs e)
        {
            // The pane object itself belongs to CustomTaskPanes, which OnShutdown disposes.
            if (taskPaneControl != null)
            {
                taskPaneControl.Dispose();
                taskPaneControl = null;
            }
            taskPane = null;
        }

        #region VSTO generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InternalStartup()
        {
            this.Startup += new System.EventHandler(ThisAddIn_Startup);
            this.Shutdown += new System.EventHandler(ThisAddIn_Shutdown);
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public ThisAddIn(global::Microsoft.Office.Tools.Factory factory, global::System.IServiceProvider serviceProvider)
            : base(factory, serviceProvider, "AddIn", "ThisAddIn")
        {
            this.factory = factory;
        }

        /// <summary>
        /// This is null until Initialize runs and again after OnShutdown.
        /// </summary>
        internal Word.Application Application
        {
            get
            {
                return this.application;
            }
        }

        internal Microsoft.Office.Tools.CustomTaskPaneCollection CustomTaskPanes
        {
            get
            {
                return this.customTaskPanes;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        protected override void Initialize()
        {
            base.Initialize();
            // Initialize sets both the application and the pane collection before
            // FinishInitialization raises Startup, which needs them.
            this.application = this.GetHostItem<global::Microsoft.Office.Interop.Word.Application>(typeof(global::Microsoft.Office.Interop.Word.Application), "Application");
            this.customTaskPanes = this.factory.CreateCustomTaskPaneCollection(this.HostContext, base.ItemProvider, "CustomTaskPanes", "CustomTaskPanes", this);
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        protected override void FinishInitialization()
        {
            // The handlers must be attached before OnStartup raises the Startup event.
            this.InternalStartup();
            this.OnStartup();
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        protected override void InitializeDataBindings()
        {
            this.BeginInit();
            this.customTaskPanes.BeginInit();
            this.customTaskPanes.EndInit();
            this.EndInit();
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        protected override void OnShutdown()
        {
            // The null check and reset make a second shutdown call harmless.
            if (this.customTaskPanes != null)
            {
                this.customTaskPanes.Dispose();
                this.customTaskPanes = null;
            }
            this.application = null;
            base.OnShutdown();
        }

        private readonly Microsoft.Office.Tools.Factory factory;
        private Microsoft.Office.Tools.CustomTaskPaneCollection customTaskPanes;
        private global::Microsoft.Office.Interop.Word.Application application;

        #endregion
    }
}
