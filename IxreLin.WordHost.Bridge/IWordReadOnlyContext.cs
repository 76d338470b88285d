/*
 * Six basic reads every host provides; the dispatcher serves them without the core write
 * interface.
 */
namespace IxreLin.WordHost.Bridge
{
    public interface IWordReadOnlyContext
    {
        object Ready();
        object ReadSelection();
        object ReadSelectionSnapshot();
        string ReadSelectionText();
        object ReadCurrentParagraph();
        object ReadDocumentContext();
    }
}
