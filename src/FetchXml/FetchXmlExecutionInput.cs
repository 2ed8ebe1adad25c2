/*
 * What the Visual Studio FetchXML editor runs: the query's table (logical name) and its FetchXML with the
 * parameters filled in. The CLI reads the same two values from a file as FetchXmlRunInput (Cli/FetchXml),
 * which checks its files and options with the CLI's exceptions and is built only there.
 */
namespace BraneNia.FetchXml
{
	internal sealed record FetchXmlExecutionInput(string EntityName, string Xml);
}
