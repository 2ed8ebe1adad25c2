/*
 * A sealed FormatException carrying only its message, so FormatException handlers also catch it.
 */
namespace BraneNia.OData;

internal sealed class ODataUndefinedVariableException(string message) : FormatException(message);
