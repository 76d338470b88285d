/*
 * Turns one JSON request string into one JSON response string for the ixrelin.wordhost.v1 bridge.
 * Dispatch deserializes the request and runs a fixed sequence of checks. It then routes the method
 * name to the matching call on the Word context and wraps the returned object in a BridgeResponse.
 * Malformed input, refused methods and exceptions thrown by Word calls all come back as serialized
 * responses with ok set to false and an error code. The lower-case properties of BridgeRequest and
 * BridgeResponse are the JSON keys on the wire.
 */
using System;
using System.Collections.Generic;

namespace IxreLin.WordHost.Bridge
{
    public sealed class BridgeDispatcher
    {
        /// <summary>
        /// Serves the six basic reads and is never null after construction.
        /// </summary>
        private readonly IWordReadOnlyContext wordContext;
        /// <summary>
        /// Holds the same object as wordContext when it also implements IWordCoreWriteContext,
        /// otherwise null. When it is null, every method in RequiresCoreHostContext fails with
        /// host_capability_unavailable.
        /// </summary>
        private readonly IWordCoreWriteContext coreWriteContext;
        /// <summary>
        /// Fixed at construction; when false, every core write method is refused before any Word
        /// call, whatever the host supports.
        /// </summary>
        private readonly bool coreWriteEnabled;
        private readonly System.Web.Script.Serialization.JavaScriptSerializer serializer;

        public BridgeDispatcher(IWordReadOnlyContext wordContext, bool coreWriteEnabled = false)
        {
            this.wordContext = wordContext ?? throw new ArgumentNullException(nameof(wordContext));
            // The type test runs once, so a host's capability is decided by its type at
            // construction and not per request.
            this.coreWriteContext = wordContext as IWordCoreWriteContext;
            this.coreWriteEnabled = coreWriteEnabled;
            // MaxJsonLength is raised to its maximum because the serializer's default limit would
            // reject large requests and results. The limit applies to both Deserialize and
            // Serialize.
            serializer = new System.Web.Script.Serialization.JavaScriptSerializer
            {
                MaxJsonLength = int.MaxValue
            };
        }

        public string Dispatch(string requestJson)
        {
            BridgeRequest request;
            try
            {
                // Malformed JSON or a null string throws here and is returned as invalid_json with
                // the parser's message and no id, since none could be read.
                request = serializer.Deserialize<BridgeRequest>(requestJson);
            }
            catch (Exception ex)
            {
                return SerializeError(null, "invalid_json", ex.Message);
            }

            // Reached when the JSON parses to nothing, such as the literal null.
            if (request == null)
            {
                return SerializeError(null, "invalid_request", "The bridge request is empty.");
            }

            // The contract is checked before the id, so a wrong contract is reported with whatever
            // id was sent, even a blank one.
            if (!string.Equals(request.contract, BridgeContract.Name, StringComparison.Ordinal))
            {
                return SerializeError(request.id, "unsupported_contract", "The native host only accepts ixrelin.wordhost.v1 requests.");
            }

            // An id made only of whitespace counts as missing, and the error carries a null id
            // rather than echoing the blank one.
            if (string.IsNullOrWhiteSpace(request.id))
            {
                return SerializeError(null, "missing_request_id", "The bridge request id is required.");
            }

            if (!BridgeContract.IsKnownMethod(request.method))
            {
                return SerializeError(request.id, "unsupported_method", "The requested Word host method is not part of ixrelin.wordhost.v1.");
            }

            // The write switch is checked before host capability. On a read-only host with core
            // write disabled, a write method therefore reports core_write_disabled, not
            // host_capability_unavailable.
            if (BridgeContract.IsCoreWriteMethod(request.method) && !coreWriteEnabled)
            {
                return SerializeError(request.id, "core_write_disabled", "IxreLin VSTO core write is disabled for this installation.");
            }

            // This guards every case below that calls coreWriteContext, so none of them can run
            // against a null context.
            if (coreWriteContext == null && BridgeContract.RequiresCoreHostContext(request.method))
            {
                return SerializeError(request.id, "host_capability_unavailable", "The active Word host does not provide this bridge capability.");
            }

            try
            {
                object result;
                // Contexts always receive a dictionary: a request without parameters gets an empty
                // one, and methods that take no parameters ignore it.
                var parameters = request.parameters ?? new Dictionary<string, object>();
                // Each known name has a case here. The default is reached only if a name is added
                // to BridgeContract without a matching case.
                switch (request.method)
                {
                    // The first six cases use the read-only context and work on any host.
                    case "ready":
                        result = wordContext.Ready();
                        break;
                    case "readSelection":
                        result = wordContext.ReadSelection();
                        break;
                    case "readSelectionSnapshot":
                        result = wordContext.ReadSelectionSnapshot();
                        break;
                    case "readSelectionText":
                        result = wordContext.ReadSelectionText();
                        break;
                    case "readCurrentParagraph":
                        result = wordContext.ReadCurrentParagraph();
                        break;
                    case "readDocumentContext":
                        result = wordContext.ReadDocumentContext();
                        break;
                    // From here on every case calls coreWriteContext, which the capability check
                    // above has shown to be non-null.
                    case "findAnchor":
                        result = coreWriteContext.FindAnchor(parameters);
                        break;
                    case "listAnchors":
                        result = coreWriteContext.ListAnchors(parameters);
                        break;
                    case "readCitationFields":
                        result = coreWriteContext.ReadCitationFields(parameters);
                        break;
                    case "verifyCitationAnchor":
                        result = coreWriteContext.VerifyCitationAnchor(parameters);
                        break;
                    case "readSelectedAnchorTag":
                        result = coreWriteContext.ReadSelectedAnchorTag();
                        break;
                    case "findBibliographyBlock":
                        result = coreWriteContext.FindBibliographyBlock();
                        break;
                    case "supportsWordNotes":
                        result = coreWriteContext.SupportsWordNotes();
                        break;
                    case "detectCitationRenderMode":
                        result = coreWriteContext.DetectCitationRenderMode(parameters);
                        break;
                    case "readDocumentLibraryBinding":
                        result = coreWriteContext.ReadDocumentLibraryBinding();
                        break;
                    case "readDocumentIdentityV2":
                        result = coreWriteContext.ReadDocumentIdentityV2();
                        break;
                    case "readCompressedDocumentFile":
                        result = coreWriteContext.ReadCompressedDocumentFile();
                        break;
                    case "readCitationRenderModeSetting":
                        result = coreWriteContext.ReadCitationRenderModeSetting();
                        break;
                    case "readCitationNoteGroupingSetting":
                        result = coreWriteContext.ReadCitationNoteGroupingSetting();
                        break;
                    case "readCitationRecoveryJournal":
                        result = coreWriteContext.ReadCitationRecoveryJournal();
                        break;
                    case "readDocumentRegistrySnapshot":
                        result = coreWriteContext.ReadDocumentRegistrySnapshot();
                        break;
                    case "readDocumentSessionIdFromAnchors":
                        result = coreWriteContext.ReadDocumentSessionIdFromAnchors();
                        break;
                    case "newAnchorClientId":
                        result = coreWriteContext.NewAnchorClientId();
                        break;
                    // Write cases, reachable only when coreWriteEnabled is true.
                    case "insertCitationText":
                        result = coreWriteContext.InsertCitationText(parameters);
                        break;
                    case "deleteAnchor":
                        result = coreWriteContext.DeleteAnchor(parameters);
                        break;
                    case "syncCitationControls":
                        result = coreWriteContext.SyncCitationControls(parameters);
                        break;
                    case "selectCitationAnchor":
                        result = coreWriteContext.SelectCitationAnchor(parameters);
                        break;
                    case "convertCitationAnchor":
                        result = coreWriteContext.ConvertCitationAnchor(parameters);
                        break;
                    case "saveDocumentLibraryBinding":
                        result = coreWriteContext.SaveDocumentLibraryBinding(parameters);
                        break;
                    case "saveWordDocument":
                        result = coreWriteContext.SaveWordDocument();
                        break;
                    case "writeDocumentIdentityV2UploadMarker":
                        result = coreWriteContext.WriteDocumentIdentityV2UploadMarker(parameters);
                        break;
                    case "persistDocumentIdentityV2":
                        result = coreWriteContext.PersistDocumentIdentityV2(parameters);
                        break;
                    case "saveCitationRenderModeSetting":
                        result = coreWriteContext.SaveCitationRenderModeSetting(parameters);
                        break;
                    case "saveCitationNoteGroupingSetting":
                        result = coreWriteContext.SaveCitationNoteGroupingSetting(parameters);
                        break;
                    case "saveCitationRecoveryJournal":
                        result = coreWriteContext.SaveCitationRecoveryJournal(parameters);
                        break;
                    case "saveDocumentRegistrySnapshot":
                        result = coreWriteContext.SaveDocumentRegistrySnapshot(parameters);
                        break;
                    case "createOrReplaceBibliographyBlock":
                        result = coreWriteContext.CreateOrReplaceBibliographyBlock(parameters);
                        break;
                    case "deleteBibliographyBlock":
                        result = coreWriteContext.DeleteBibliographyBlock();
                        break;
                    default:
                        return SerializeError(request.id, "unsupported_method", "The requested Word host method is not implemented.");
                }

                // The result object goes into the response as the context returned it, so its
                // shape becomes the JSON shape the caller sees.
                var response = new BridgeResponse
                {
                    contract = BridgeContract.Name,
                    id = request.id,
                    ok = true,
                    result = result
                };
                // Serialization sits inside the try, so a result that cannot be serialized is
                // reported like a failed Word call.
                return serializer.Serialize(response);
            }
            catch (Exception ex)
            {
                // The code follows the method's category, not where the exception came from: a
                // failing deleteAnchor gives word_write_failed and a failing findAnchor gives
                // word_read_failed.
                var code = BridgeContract.IsCoreWriteMethod(request.method) ? "word_write_failed" : "word_read_failed";
                return SerializeError(request.id, code, ex.Message);
            }
        }

        /// <summary>
        /// Builds the failure envelope: the contract name is always set, result is left null, and
        /// the id is null when none was usable.
        /// </summary>
        private string SerializeError(string requestId, string code, string message)
        {
            var response = new BridgeResponse
            {
                contract = BridgeContract.Name,
                id = requestId,
                ok = false,
                error = new BridgeError
                {
                    code = code,
                    message = message
                }
            };
            return serializer.Serialize(response);
        }
    }

    /// <summary>
    /// The property names are the JSON keys, so renaming one changes the wire format.
    /// </summary>
    public sealed class BridgeRequest
    {
        public string contract { get; set; }
        public string id { get; set; }
        public string method { get; set; }
        /// <summary>
        /// This is null when the request has no parameters field; Dispatch replaces that with an
        /// empty dictionary.
        /// </summary>
        public Dictionary<string, object> parameters { get; set; }
    }

    public sealed class BridgeError
    {
        public string code { get; set; }
        public string message { get; set; }
    }

    /// <summary>
    /// ok tells the caller whether to read result or error; Dispatch fills only one of them.
    /// </summary>
    public sealed class BridgeResponse
    {
        public string contract { get; set; }
        public string id { get; set; }
        public bool ok { get; set; }
        public object result { get; set; }
        public BridgeError error { get; set; }
    }
}
