/*
 * The start: does the host's part and no more. It opens the document named on the command line
 * (none: a new, never-saved document), starts the Office stand-in with the add-in and runs its
 * window until it closes.
 */
using System;
using OfficeStandIn;
using Word = Microsoft.Office.Interop.Word;

namespace IxreLin.WordAddin.Example
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            var application = new Word.Application();
            if (args.Length > 0)
            {
                application.Documents.Open(args[0]);
            }
            else
            {
                application.Documents.Add();
            }
            System.Windows.Forms.Application.Run(new OfficeHost(application, typeof(IxreLin.WordAddin.Beta.ThisAddIn).Assembly));
        }
    }
}
