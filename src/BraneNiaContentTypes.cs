/*
 * The editor content types that the OData and FetchXML parts are exported for, and the file
 * extensions that open in them. Both derive from the base content type that Visual Studio's
 * language-server client requires, so the language clients start for them.
 */
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.LanguageServer.Client;
using Microsoft.VisualStudio.Utilities;

namespace BraneNia
{
    internal static class BraneNiaContentTypes
    {
        internal const string OData = "BraneNia.OData";
        internal const string FetchXml = "BraneNia.FetchXmlLsp";

        [Export]
        [Name(OData)]
        [BaseDefinition(CodeRemoteContentDefinition.CodeRemoteContentTypeName)]
        internal static ContentTypeDefinition ODataContentType;

        [Export]
        [FileExtension(".odata")]
        [ContentType(OData)]
        internal static FileExtensionToContentTypeDefinition ODataFiles;

        [Export]
        [Name(FetchXml)]
        [BaseDefinition(CodeRemoteContentDefinition.CodeRemoteContentTypeName)]
        internal static ContentTypeDefinition FetchXmlContentType;

        [Export]
        [FileExtension(".fetch")]
        [ContentType(FetchXml)]
        internal static FileExtensionToContentTypeDefinition FetchFiles;

        [Export]
        [FileExtension(".fetchxml")]
        [ContentType(FetchXml)]
        internal static FileExtensionToContentTypeDefinition FetchXmlFiles;
    }
}
