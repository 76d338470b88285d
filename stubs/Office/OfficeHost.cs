/*
 * STAND-IN for Word's window and Office's add-in loader: creates the add-in class marked
 * StartupObject with a factory and a service provider that hands over the Word application, runs
 * its start in Office's order, builds the ribbon tab from the add-in's GetCustomUI XML with a real
 * button per <button> whose click calls the onAction method by name, shows task panes docked at
 * the right, and runs the add-in's shutdown when the window closes. It renders no document.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Office.Core;
using Microsoft.Office.Tools;
using Microsoft.VisualStudio.Tools.Applications.Runtime;
using Word = Microsoft.Office.Interop.Word;

namespace OfficeStandIn
{
    public sealed class OfficeHost : Form, IServiceProvider
    {
        private readonly Word.Application application;
        private readonly TextBox documentView;

        public OfficeHost(Word.Application application, Assembly addInAssembly)
        {
            this.application = application;
            Text = application.ActiveDocument.Name + " - Word";
            Size = new Size(1100, 700);
            documentView = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical };
            Ribbon = new TabControl { Dock = DockStyle.Top, Height = 90 };
            Controls.Add(documentView);
            Controls.Add(Ribbon);
            System.Windows.Forms.Application.Idle += ShowDocument;

            Type addInType = addInAssembly.GetTypes().Single(type => type.IsDefined(typeof(StartupObjectAttribute), false));
            AddIn = (AddInBase)Activator.CreateInstance(addInType, new Factory(this), (IServiceProvider)this);
            AddIn.Load();
            // Here the ribbon object is asked for only after Load has run the add-in's
            // initialization, while Office calls CreateRibbonExtensibilityObject before the
            // add-in's Startup handler runs.
            BuildRibbon(AddIn.Ribbon());
            FormClosed += (sender, e) =>
            {
                System.Windows.Forms.Application.Idle -= ShowDocument;
                AddIn.Unload();
            };
        }

        public AddInBase AddIn { get; }

        public TabControl Ribbon { get; }

        object IServiceProvider.GetService(Type serviceType)
        {
            return serviceType == typeof(Word.Application) ? application : null;
        }

        private void BuildRibbon(IRibbonExtensibility extensibility)
        {
            if (extensibility == null)
            {
                return;
            }
            // Only tabs, groups and buttons in the 2009/07 customui namespace become controls
            // here, though Office also accepts the 2006/01 namespace and shows the other control
            // kinds. A tab given by idMso becomes a new, unlabeled page, where Office would add
            // the groups to its built-in tab.
            XNamespace ns = "http://schemas.microsoft.com/office/2009/07/customui";
            XDocument markup = XDocument.Parse(extensibility.GetCustomUI("Microsoft.Word.Document"));
            foreach (XElement tab in markup.Descendants(ns + "tab"))
            {
                var page = new TabPage((string)tab.Attribute("label"));
                var groups = new FlowLayoutPanel { Dock = DockStyle.Fill };
                foreach (XElement group in tab.Elements(ns + "group"))
                {
                    var box = new GroupBox { Text = (string)group.Attribute("label"), AutoSize = true };
                    var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
                    foreach (XElement element in group.Descendants(ns + "button"))
                    {
                        var button = new Button { Text = (string)element.Attribute("label"), AutoSize = true, Name = (string)element.Attribute("id") };
                        string action = (string)element.Attribute("onAction");
                        var control = new RibbonControl((string)element.Attribute("id"));
                        button.Click += (sender, e) => extensibility.GetType().GetMethod(action).Invoke(extensibility, new object[] { control });
                        buttons.Controls.Add(button);
                    }
                    box.Controls.Add(buttons);
                    groups.Controls.Add(box);
                }
                page.Controls.Add(groups);
                Ribbon.TabPages.Add(page);
            }
        }

        private void ShowDocument(object sender, EventArgs e)
        {
            string text = application.Documents.Count == 0 ? string.Empty : application.ActiveDocument.Content.Text.Replace("\r", Environment.NewLine);
            if (documentView.Text != text)
            {
                documentView.Text = text;
            }
        }

        private sealed class RibbonControl : IRibbonControl
        {
            public RibbonControl(string id)
            {
                Id = id;
            }

            public string Id { get; }
        }
    }
}
