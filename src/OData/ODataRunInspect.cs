/*
 * Immutable records that pair a run document with either a line's text and a column or an
 * expression, plus the shape of an inspection preview result.
 */
namespace BraneNia.OData;
using System;
using System.IO;
using System.Text;
using System.Text.Json;

internal sealed record ODataRunCompleteReference(ODataRunDocument Document, string Line, int Column);
internal sealed record ODataRunInspect(ODataRunDocument Document, string Expression);
internal sealed record ODataInspectionPreview(string Source, string Preview, string Description, bool IsValue);
