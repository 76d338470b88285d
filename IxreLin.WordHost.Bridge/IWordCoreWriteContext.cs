/*
 * Declares the Word calls beyond the basic reads: anchor lookup and citation editing, document
 * settings, identity, journal and registry storage, and bibliography blocks. It extends
 * IWordReadOnlyContext, so one host object serves both. The dispatcher reaches these members only
 * when that object implements this interface.
 */
using System.Collections.Generic;

namespace IxreLin.WordHost.Bridge
{
    public interface IWordCoreWriteContext : IWordReadOnlyContext
    {
        /// <summary>
        /// Every method taking parameters receives the request's dictionary from the dispatcher,
        /// never null. Its return value becomes the response result, and an exception becomes
        /// word_read_failed or word_write_failed.
        /// </summary>
        object InsertCitationText(Dictionary<string, object> parameters);
        object FindAnchor(Dictionary<string, object> parameters);
        object ListAnchors(Dictionary<string, object> parameters);
        object ReadCitationFields(Dictionary<string, object> parameters);
        object DeleteAnchor(Dictionary<string, object> parameters);
        object VerifyCitationAnchor(Dictionary<string, object> parameters);
        object ReadSelectedAnchorTag();
        object SupportsWordNotes();
        object DetectCitationRenderMode(Dictionary<string, object> parameters);
        object ReadDocumentLibraryBinding();
        object SaveDocumentLibraryBinding(Dictionary<string, object> parameters);
        object ReadDocumentIdentityV2();
        object SaveWordDocument();
        object WriteDocumentIdentityV2UploadMarker(Dictionary<string, object> parameters);
        object PersistDocumentIdentityV2(Dictionary<string, object> parameters);
        object ReadCompressedDocumentFile();
        object ReadCitationRenderModeSetting();
        object SaveCitationRenderModeSetting(Dictionary<string, object> parameters);
        object ReadCitationNoteGroupingSetting();
        object SaveCitationNoteGroupingSetting(Dictionary<string, object> parameters);
        object ReadCitationRecoveryJournal();
        object SaveCitationRecoveryJournal(Dictionary<string, object> parameters);
        object ReadDocumentRegistrySnapshot();
        object SaveDocumentRegistrySnapshot(Dictionary<string, object> parameters);
        object SyncCitationControls(Dictionary<string, object> parameters);
        object SelectCitationAnchor(Dictionary<string, object> parameters);
        object ConvertCitationAnchor(Dictionary<string, object> parameters);
        object FindBibliographyBlock();
        object CreateOrReplaceBibliographyBlock(Dictionary<string, object> parameters);
        object DeleteBibliographyBlock();
        object ReadDocumentSessionIdFromAnchors();
        /// <summary>
        /// Unlike the other members, this returns a string, which becomes the JSON result directly.
        /// </summary>
        string NewAnchorClientId();
    }
}
