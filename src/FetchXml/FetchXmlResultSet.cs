/*
 * One page of FetchXML results as a table: the columns are the row properties that are not OData
 * annotations, in first-seen order, and each row keeps both the raw JSON value of every column and
 * the text shown for it, which is the formatted-value annotation when Dataverse sent one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BraneNia.FetchXml
{
	internal enum FetchXmlExportFormat
	{
		Csv,
		Json,
		Markdown,
	}

	internal sealed record FetchXmlResultColumn(string Name, int Index);

	internal sealed class FetchXmlResultRow
	{
		private readonly JToken[] values;
		private readonly string[] texts;

		internal FetchXmlResultRow(JToken[] values, string[] texts)
		{
			this.values = values;
			this.texts = texts;
		}

		/// <summary>The display text of the column at <paramref name="index"/>.</summary>
		internal string this[int index] => texts[index];

		/// <summary>The raw JSON value of the column at <paramref name="index"/>, or null when the row lacks it.</summary>
		internal JToken GetRawValue(int index) => values[index];
	}

	internal sealed class FetchXmlResultSet
	{
		private const string FormattedValue = "@OData.Community.Display.V1.FormattedValue";

		private FetchXmlResultSet(IReadOnlyList<FetchXmlResultColumn> columns, IReadOnlyList<FetchXmlResultRow> rows)
		{
			Columns = columns;
			Rows = rows;
		}

		internal IReadOnlyList<FetchXmlResultColumn> Columns { get; }
		internal IReadOnlyList<FetchXmlResultRow> Rows { get; }

		internal static FetchXmlResultSet Create(JArray rows)
		{
			var columns = new List<FetchXmlResultColumn>();
			var indexes = new Dictionary<string, int>(StringComparer.Ordinal);
			var objects = rows.OfType<JObject>().ToList();
			foreach (var property in objects.SelectMany(row => row.Properties()))
			{
				if (!IsAnnotation(property.Name) && indexes.TryAdd(property.Name, columns.Count))
					columns.Add(new FetchXmlResultColumn(property.Name, columns.Count));
			}
			var result = objects.Select(row => new FetchXmlResultRow(
				columns.Select(column => row[column.Name]).ToArray(),
				columns.Select(column => ToDisplayText(row[column.Name + FormattedValue] ?? row[column.Name])).ToArray()));
			return new FetchXmlResultSet(columns, result.ToList());
		}

		/// <summary>OData annotations, such as @odata.etag or name@OData.Community.Display.V1.FormattedValue, carry an '@'.</summary>
		internal static bool IsAnnotation(string propertyName) => propertyName.Contains('@');

		/// <summary>Strings as they are, null and missing values as empty text, anything else as compact JSON.</summary>
		internal static string ToDisplayText(JToken value) => value switch
		{
			null => "",
			{ Type: JTokenType.Null } => "",
			JValue { Value: string text } => text,
			_ => value.ToString(Formatting.None),
		};
	}
}
