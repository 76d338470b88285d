namespace Microsoft.Office.Interop.Word { }
