/*
 * Finds the parameters a FetchXML document declares and fills them in. A scalar parameter is a
 * {{name}} placeholder inside an attribute value, {{name:default}} when it declares a default; an
 * element parameter is a <param name="..."> element whose content is its default XML and which the
 * supplied fragment replaces whole. These are the forms the grammar and the metadata binding leave
 * unchecked as parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Language.Xml;

namespace BraneNia.FetchXml.Model
{
	internal sealed record FetchParameter(string Name, bool IsElementParameter, bool HasExplicitDefault, string DefaultValue);

	internal static class FetchXmlParameterParser
	{
		private static readonly Regex Placeholder = new(@"\{\{\s*([^{}:\s]+)\s*(?::([^{}]*))?\}\}", RegexOptions.CultureInvariant);

		/// <summary>
		/// Returns the text with every parameter that has a supplied value or a default filled in,
		/// the parameters left without a value, and every parameter in document order (one entry
		/// per use). Supplied values are keyed by name and kind; scalar values are escaped for the
		/// attribute, XML fragments go in as they are. With <paramref name="supplied"/> null only
		/// defaults are used.
		/// </summary>
		internal static (string Text, List<FetchParameter> Unresolved, List<FetchParameter> Parameters) ParseParameters(
			XmlDocumentSyntax document, string text, IReadOnlyDictionary<(string Name, bool IsElement), string> supplied)
		{
			var parameters = new List<FetchParameter>();
			var unresolved = new List<FetchParameter>();
			var edits = new List<(int Start, int End, string Text)>();
			// Document order; the content of a <param> is its default, so the walk does not go into it.
			foreach (var element in document.DescendantNodes(node => node is not IXmlElementSyntax { Name: "param" }).OfType<IXmlElementSyntax>())
			{
				if (element.Name == "param")
				{
					string inner = element is XmlElementSyntax full
						? text[full.StartTag.Span.End..full.EndTag.Span.Start]
						: null;
					var parameter = new FetchParameter(element.GetAttribute("name")?.Value ?? "", true,
						!string.IsNullOrWhiteSpace(inner), inner);
					parameters.Add(parameter);
					var span = element.AsNode.Span;
					edits.Add((span.Start, span.End, Resolve(parameter, supplied, unresolved) ?? inner ?? ""));
					continue;
				}
				foreach (var attribute in element.Attributes)
				{
					var value = attribute.ValueNode;
					int start = value.StartQuoteToken.Span.End;
					string raw = text[start..value.EndQuoteToken.Span.Start];
					foreach (Match match in Placeholder.Matches(raw))
					{
						var parameter = new FetchParameter(match.Groups[1].Value, false, match.Groups[2].Success,
							match.Groups[2].Success ? WebUtility.HtmlDecode(match.Groups[2].Value) : null);
						parameters.Add(parameter);
						if (Resolve(parameter, supplied, unresolved) is string resolved)
							edits.Add((start + match.Index, start + match.Index + match.Length, SecurityElement.Escape(resolved)));
					}
				}
			}

			var result = new StringBuilder(text);
			foreach (var edit in edits.OrderByDescending(edit => edit.Start))
				result.Remove(edit.Start, edit.End - edit.Start).Insert(edit.Start, edit.Text);
			return (result.ToString(), unresolved, parameters);
		}

		private static string Resolve(FetchParameter parameter,
			IReadOnlyDictionary<(string Name, bool IsElement), string> supplied, List<FetchParameter> unresolved)
		{
			if (supplied != null && supplied.TryGetValue((parameter.Name, parameter.IsElementParameter), out string value))
				return value;
			if (!parameter.HasExplicitDefault)
				unresolved.Add(parameter);
			return parameter.DefaultValue;
		}
	}
}
