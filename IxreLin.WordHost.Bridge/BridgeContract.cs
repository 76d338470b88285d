/*
 * Lists the method names of the ixrelin.wordhost.v1 bridge and sorts them into categories that
 * BridgeDispatcher checks before calling into Word. All lookups are ordinal, so case must match
 * exactly. A name is known when it is in either set. Write names can be switched off per
 * installation, and all but six read names also need the core host interface.
 */
using System;
using System.Collections.Generic;

namespace IxreLin.WordHost.Bridge
{
    public static class BridgeContract
    {
        /// <summary>
        /// Requests must carry this exact string in their contract field, and every response echoes
        /// it.
        /// </summary>
        public const string Name = "ixrelin.wordhost.v1";

        /// <summary>
        /// The core write switch never blocks these names; only the first six are served by
        /// IWordReadOnlyContext alone.
        /// </summary>
        private static readonly HashSet<string> ReadOnlyMethods = new HashSet<string>(StringComparer.Ordinal)
        {
            "ready",
            "readSelection",
            "readSelectionSnapshot",
            "readSelectionText",
            "readCurrentParagraph",
            "readDocumentContext",
            "findAnchor",
            "listAnchors",
            "readCitationFields",
            "verifyCitationAnchor",
            "readSelectedAnchorTag",
            "findBibliographyBlock",
            "supportsWordNotes",
            "detectCitationRenderMode",
            "readDocumentLibraryBinding",
            "readDocumentIdentityV2",
            "readCompressedDocumentFile",
            "readCitationRenderModeSetting",
            "readCitationNoteGroupingSetting",
            "readCitationRecoveryJournal",
            "readDocumentRegistrySnapshot",
            "readDocumentSessionIdFromAnchors",
            "newAnchorClientId"
        };

        /// <summary>
        /// These are refused with core_write_disabled unless core write is enabled, and failures in
        /// them report word_write_failed.
        /// </summary>
        private static readonly HashSet<string> CoreWriteMethods = new HashSet<string>(StringComparer.Ordinal)
        {
            "insertCitationText",
            "deleteAnchor",
            "syncCitationControls",
            "selectCitationAnchor",
            "convertCitationAnchor",
            "saveDocumentLibraryBinding",
            "saveWordDocument",
            "writeDocumentIdentityV2UploadMarker",
            "persistDocumentIdentityV2",
            "saveCitationRenderModeSetting",
            "saveCitationNoteGroupingSetting",
            "saveCitationRecoveryJournal",
            "saveDocumentRegistrySnapshot",
            "createOrReplaceBibliographyBlock",
            "deleteBibliographyBlock"
        };

        /// <summary>
        /// Null or whitespace names return false before the lookup, and "ReadSelection" does not
        /// match "readSelection" because the comparison is ordinal.
        /// </summary>
        public static bool IsReadOnlyMethod(string method)
        {
            return !string.IsNullOrWhiteSpace(method) && ReadOnlyMethods.Contains(method);
        }

        public static bool IsCoreWriteMethod(string method)
        {
            return !string.IsNullOrWhiteSpace(method) && CoreWriteMethods.Contains(method);
        }

        public static bool IsKnownMethod(string method)
        {
            return IsReadOnlyMethod(method) || IsCoreWriteMethod(method);
        }

        /// <summary>
        /// True for every write name and every read-only name except the six served by
        /// IWordReadOnlyContext; null gives false. A new name whose handler uses
        /// IWordCoreWriteContext must also be listed here, or the dispatcher would call it on a
        /// null context for read-only hosts.
        /// </summary>
        public static bool RequiresCoreHostContext(string method)
        {
            return IsCoreWriteMethod(method)
                || string.Equals(method, "findAnchor", StringComparison.Ordinal)
                || string.Equals(method, "listAnchors", StringComparison.Ordinal)
                || string.Equals(method, "readCitationFields", StringComparison.Ordinal)
                || string.Equals(method, "verifyCitationAnchor", StringComparison.Ordinal)
                || string.Equals(method, "readSelectedAnchorTag", StringComparison.Ordinal)
                || string.Equals(method, "findBibliographyBlock", StringComparison.Ordinal)
                || string.Equals(method, "supportsWordNotes", StringComparison.Ordinal)
                || string.Equals(method, "detectCitationRenderMode", StringComparison.Ordinal)
                || string.Equals(method, "readDocumentLibraryBinding", StringComparison.Ordinal)
                || string.Equals(method, "readCitationRenderModeSetting", StringComparison.Ordinal)
                || string.Equals(method, "readCitationNoteGroupingSetting", StringComparison.Ordinal)
                || string.Equals(method, "readCitationRecoveryJournal", StringComparison.Ordinal)
                || string.Equals(method, "readDocumentSessionIdFromAnchors", StringComparison.Ordinal)
                || string.Equals(method, "readDocumentIdentityV2", StringComparison.Ordinal)
                || string.Equals(method, "readDocumentRegistrySnapshot", StringComparison.Ordinal)
                || string.Equals(method, "readCompressedDocumentFile", StringComparison.Ordinal)
                || string.Equals(method, "newAnchorClientId", StringComparison.Ordinal);
        }
    }
}
