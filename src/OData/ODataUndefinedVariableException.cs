/*
 * Marks an unknown-placeholder request error; handlers for FormatException also catch it.
 */
using System;

namespace BraneNia.OData
{
	/// <summary>A recoverable request error caused by an unknown placeholder.</summary>
	internal sealed class ODataUndefinedVariableException : FormatException
	{
		public ODataUndefinedVariableException(string message) : base(message)
		{
		}
	}
}
