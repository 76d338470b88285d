/*
 * Supplies ribbon markup that adds one tab holding a group with a single large button, and routes
 * that button's click to a callback given by the add-in. The host reads the markup through
 * GetCustomUI, then calls OnOpenTaskPane by the name written in onAction, and that method runs the
 * stored callback.
 */
using System;
using Microsoft.Office.Core;

namespace IxreLin.WordAddin.Beta
{
    [System.Runtime.InteropServices.ComVisible(true)]
    public sealed class IxreLinRibbon : IRibbonExtensibility
    {
        private const string TabId = "IxreLin.Tab";
        private const string TabLabel = "IxreLin";

        /// <summary>
        /// The tab id and label are joined in from constants, so the whole string is still a
        /// compile-time constant. The onAction value must match the public method name
        /// OnOpenTaskPane exactly.
        /// </summary>
        private const string RibbonXml = @"<?xml version=""1.0"" encoding=""UTF-8""?>
<customUI xmlns=""http://schemas.microsoft.com/office/2009/07/customui"">
  <ribbon>
    <tabs>
      <tab id=""" + TabId + @""" label=""" + TabLabel + @""">
        <group id=""IxreLin.TaskPaneGroup"" label=""文献助手"">
          <button id=""IxreLin.OpenTaskPane""
                  label=""打开文献助手""
                  screentip=""打开 IxreLin 文献助手""
                  supertip=""在 Word 右侧显示 IxreLin 文献助手。""
                  size=""large""
                  imageMso=""FileOpen""
                  onAction=""OnOpenTaskPane"" />
        </group>
      </tab>
    </tabs>
  </ribbon>
</customUI>";

        private readonly Action showTaskPane;

        public IxreLinRibbon(Action showTaskPane)
        {
            // Rejecting null here means OnOpenTaskPane can call the callback without a check.
            this.showTaskPane = showTaskPane ?? throw new ArgumentNullException(nameof(showTaskPane));
        }

        /// <summary>
        /// Every ribbonId gets the same markup.
        /// </summary>
        public string GetCustomUI(string ribbonId)
        {
            return RibbonXml;
        }

        public void OnOpenTaskPane(IRibbonControl control)
        {
            showTaskPane();
        }
    }
}
