/*
 * Builds the side panel's control at run time: it loads a separate UI assembly by name, then uses
 * reflection to create its control type, passing the Word application object to the constructor.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using Word = Microsoft.Office.Interop.Word;

namespace IxreLin.WordAddin.Beta
{
    internal static class TaskPaneLoader
    {
        private const string UiAssemblyName = "IxreLin.WordAddin.Beta.UI";
        private const string ControlTypeName = "IxreLin.WordAddin.Beta.UI.IxreLinTaskPaneControl";

        public static UserControl Create(Word.Application application)
        {
            Assembly assembly = Assembly.Load(new AssemblyName(UiAssemblyName));
            Type controlType = assembly.GetType(ControlTypeName, throwOnError: true);
            return (UserControl)Activator.CreateInstance(controlType, application);
        }
    }
}
