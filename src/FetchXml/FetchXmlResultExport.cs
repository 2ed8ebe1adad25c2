/*
 * Writes query result rows as CSV, JSON or Markdown, either from one page already held in memory
 * or by walking every page of a FetchXmlRun. Whole-run exports fetch page after page through
 * VisitRowsAsync, which hands each JSON row to a format-specific writer and reports a running
 * count. CSV and Markdown cannot know their columns until every row has been seen, so rows are
 * first staged in a temporary file and written out in a second pass. Saving to disk always goes
 * through SaveAtomicallyAsync, so the target file only changes once the whole export has
 * succeeded.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BraneNia.FetchXml
{
	internal sealed class FetchXmlResultExport
	{
		private readonly IReadOnlyList<FetchXmlResultColumn> columns;
		private readonly IReadOnlyList<FetchXmlResultRow> rows;

		public FetchXmlResultExport(IReadOnlyList<FetchXmlResultColumn> columns, IReadOnlyList<FetchXmlResultRow> rows)
		{
			this.columns = columns;
			this.rows = rows;
		}

		internal string GetText(FetchXmlExportFormat format)
		{
			using var output = new StringWriter(CultureInfo.InvariantCulture);
			Write(output, format);
			return output.ToString();
		}

		/// <summary>
		/// Blocks on the shared atomic save. The writer runs synchronously over the rows held in
		/// memory, so no cancellation token is needed.
		/// </summary>
		internal void Save(string path, FetchXmlExportFormat format)
		{
			SaveAtomicallyAsync(path, format,
				output =>
				{
					Write(output, format);
					return Task.CompletedTask;
				},
				CancellationToken.None).GetAwaiter().GetResult();
		}

		internal static Task SaveAllAsync(string path, FetchXmlExportFormat format, FetchXmlRun run,
			IProgress<long> progress, CancellationToken token) =>
			SaveAllAsync(path, format, run, progress, token, null);

		/// <summary>
		/// validateCount runs after every row is written but before the temporary file replaces the
		/// target. If it throws, the existing file stays untouched.
		/// </summary>
		internal static Task SaveAllAsync(string path, FetchXmlExportFormat format, FetchXmlRun run,
			IProgress<long> progress, CancellationToken token, Action<long> validateCount)
		{
			return SaveAtomicallyAsync(path, format,
				async output =>
				{
					long count = await WriteAllAsync(output, format, run, progress, token).ConfigureAwait(false);
					validateCount?.Invoke(count);
				},
				token);
		}

		internal static Task<long> WriteAllAsync(TextWriter output, FetchXmlExportFormat format, FetchXmlRun run,
			IProgress<long> progress, CancellationToken token) =>
			format == FetchXmlExportFormat.Json ?
				WriteAllJsonAsync(output, run, progress, token) :
				WriteAllTableAsync(output, format, run, progress, token);

		/// <summary>
		/// The temporary file goes in the target's own directory so that File.Replace or File.Move
		/// stays on one volume. A failed or cancelled write leaves a partial temporary file, and
		/// the finally block removes it. After a successful replace or move, the temporary path no
		/// longer exists and the delete does nothing. Only CSV gets a UTF-8 byte order mark.
		/// </summary>
		private static async Task SaveAtomicallyAsync(string path, FetchXmlExportFormat format,
			Func<TextWriter, Task> write, CancellationToken token)
		{
			string directory = Path.GetDirectoryName(path) ??
				throw new ArgumentException("Choose a destination file.", nameof(path));
			string temporary = Path.Combine(directory, $".branenia-{Guid.NewGuid():N}.tmp");
			bool overwrite = File.Exists(path);
			try
			{
				token.ThrowIfCancellationRequested();
				using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write,
					FileShare.None, 65536))
				using (var output = new StreamWriter(stream, new UTF8Encoding(format == FetchXmlExportFormat.Csv), 65536))
					await write(output).ConfigureAwait(false);
				token.ThrowIfCancellationRequested();
				if (overwrite)
					File.Replace(temporary, path, null);
				else
					File.Move(temporary, path);
			}
			finally
			{
				try { File.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { }
			}
		}

		/// <summary>
		/// The first fetch starts at run.ExportStart. Each later page uses the cookie decoded from
		/// the previous response and the next page number. A run limited by top is a single
		/// request, so it stops after the first page. The loop ends when a page reports no more
		/// rows. It throws when the server stops advancing, meaning an empty page that still claims
		/// more rows, or the same cookie returned again. It also throws when it reaches the
		/// 50,000-row limit without a cookie, for example after 100 pages of 500 rows.
		/// </summary>
		private static async Task<long> VisitRowsAsync(FetchXmlRun run, Action<JObject> writeRow,
			IProgress<long> progress, CancellationToken token)
		{
			(int page, string cookie) = run.ExportStart;
			long count = 0;
			while (true)
			{
				FetchXmlQueryPage result = await run.FetchAsync(page, cookie, token).ConfigureAwait(false);
				foreach (JObject row in result.Rows.OfType<JObject>())
				{
					token.ThrowIfCancellationRequested();
					writeRow(row);
					count++;
				}
				progress?.Report(count);
				if (run.IsLimitedByTop)
					return count;

				string nextCookie = FetchXmlRun.DecodeCookie(result.Cookie);
				if (nextCookie == null && (cookie == null || result.More) && count >= FetchXmlRun.SimplePagingLimit)
				{
					throw new InvalidOperationException(
						"Dataverse reached the 50,000-row simple paging limit without a " +
						"paging cookie. Narrow the query or change its sort to support paging cookies.");
				}
				if (!result.More)
					return count;
				if (result.Rows.Count == 0 || (nextCookie != null && nextCookie == cookie))
					throw new InvalidOperationException("Dataverse did not advance to the next page.");

				cookie = nextCookie;
				// A page number past int.MaxValue throws OverflowException instead of wrapping to
				// a negative page.
				page = checked(page + 1);
			}
		}

		private static async Task<long> WriteAllJsonAsync(TextWriter output, FetchXmlRun run,
			IProgress<long> progress, CancellationToken token)
		{
			// With AutoCompleteOnClose off, disposing after a failure does not append closing
			// brackets to a half-written array. CloseOutput off leaves the stream open for the
			// caller to dispose.
			using (var json = new JsonTextWriter(output)
			{
				CloseOutput = false,
				AutoCompleteOnClose = false,
				Formatting = Formatting.Indented
			})
			{
				json.WriteStartArray();
				long count = await VisitRowsAsync(run,
					row =>
					{
						json.WriteStartObject();
						foreach (var property in row.Properties())
						{
							if (FetchXmlResultSet.IsAnnotation(property.Name))
								continue;
							property.WriteTo(json);
						}
						json.WriteEndObject();
					},
					progress, token).ConfigureAwait(false);
				json.WriteEndArray();
				output.WriteLine();
				return count;
			}
		}

		/// <summary>
		/// Each row can carry a different set of properties. Columns are collected in first-seen
		/// order while every row is spooled as one compact JSON line, and the table is written
		/// after the last page. For example, rows {a,b} then {b,c} give columns a,b,c, and the
		/// first row gets an empty c.
		/// </summary>
		private static async Task<long> WriteAllTableAsync(TextWriter output, FetchXmlExportFormat format,
			FetchXmlRun run, IProgress<long> progress, CancellationToken token)
		{
			var columns = new List<string>();
			var names = new HashSet<string>(StringComparer.Ordinal);
			string spoolPath = Path.Combine(Path.GetTempPath(), $"branenia-fetchxml-{Guid.NewGuid():N}.tmp");
			// DeleteOnClose removes the spool file whenever this method exits, including on
			// failure or cancellation.
			using var spool = new FileStream(spoolPath, FileMode.CreateNew, FileAccess.ReadWrite,
				FileShare.None, 65536, FileOptions.DeleteOnClose | FileOptions.SequentialScan);
			long count;
			// leaveOpen is true, so disposing this writer flushes the staged lines without closing
			// the spool, which is then rewound and read back.
			using (var staged = new StreamWriter(spool, new UTF8Encoding(false), 65536, true))
			{
				count = await VisitRowsAsync(run,
					row =>
					{
						var values = new JObject();
						foreach (var property in row.Properties())
						{
							if (FetchXmlResultSet.IsAnnotation(property.Name))
								continue;
							if (names.Add(property.Name))
								columns.Add(property.Name);
							// The formatted-value annotation is preferred over the raw value
							// whenever the row has one.
							values[property.Name] = FetchXmlResultSet.ToDisplayText(
								row[property.Name + "@OData.Community.Display.V1.FormattedValue"] ?? property.Value);
						}
						staged.WriteLine(values.ToString(Formatting.None));
					},
					progress, token).ConfigureAwait(false);
			}

			spool.Position = 0;
			using var rows = new StreamReader(spool);

			// No rows means no stated result shape, so leave the empty file as the empty answer.
			if (columns.Count == 0)
				return count;

			var writeValues = format == FetchXmlExportFormat.Csv ?
				new Action<TextWriter, IEnumerable<string>>(WriteCsvRow) :
				WriteMarkdownRow;
			writeValues(output, columns);
			if (format == FetchXmlExportFormat.Markdown)
				WriteMarkdownRow(output, columns.Select(_ => "---"));

			string line;
			while ((line = rows.ReadLine()) != null)
			{
				token.ThrowIfCancellationRequested();
				// DateParseHandling.None keeps date strings exactly as staged instead of turning
				// them into DateTime values and reformatting them.
				var row = JObject.Load(new JsonTextReader(new StringReader(line)) { DateParseHandling = DateParseHandling.None });
				writeValues(output, columns.Select(column => (string)row[column] ?? ""));
			}
			return count;
		}

		/// <summary>
		/// Writes the page held in memory, using the column order and each column's Index into the
		/// row. Header rows use column names.
		/// </summary>
		private void Write(TextWriter output, FetchXmlExportFormat format)
		{
			switch (format)
			{
				case FetchXmlExportFormat.Csv:
					WriteCsvRow(output, columns.Select(column => column.Name));
					foreach (FetchXmlResultRow row in rows)
						WriteCsvRow(output, columns.Select(column => row[column.Index]));
					break;

				case FetchXmlExportFormat.Json:
					WriteJson(output);
					break;

				case FetchXmlExportFormat.Markdown:
					WriteMarkdownRow(output, columns.Select(column => column.Name));
					WriteMarkdownRow(output, columns.Select(_ => "---"));
					foreach (FetchXmlResultRow row in rows)
						WriteMarkdownRow(output, columns.Select(column => row[column.Index]));
					break;

				default:
					throw new ArgumentOutOfRangeException(nameof(format));
			}
		}

		private static readonly char[] CsvSpecialCharacters = { ',', '"', '\r', '\n' };

		/// <summary>
		/// A value is quoted only when it contains a comma, quote, CR or LF, and inner quotes are
		/// doubled, so a"b becomes "a""b". Rows always end with CRLF.
		/// </summary>
		private static void WriteCsvRow(TextWriter output, IEnumerable<string> values)
		{
			output.Write(string.Join(",", values.Select(value =>
				value.IndexOfAny(CsvSpecialCharacters) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"")));
			output.Write("\r\n");
		}

		/// <summary>
		/// Unlike the full-run JSON, every column appears in every object. A missing raw value is
		/// written as null.
		/// </summary>
		private void WriteJson(TextWriter output)
		{
			using var json = new JsonTextWriter(output)
			{
				CloseOutput = false,
				Formatting = Formatting.Indented
			};
			json.WriteStartArray();
			foreach (FetchXmlResultRow row in rows)
			{
				json.WriteStartObject();
				foreach (FetchXmlResultColumn column in columns)
				{
					json.WritePropertyName(column.Name);
					JToken value = row.GetRawValue(column.Index);
					if (value == null || value.Type == JTokenType.Null)
						json.WriteNull();
					else
						value.WriteTo(json);
				}
				json.WriteEndObject();
			}
			json.WriteEndArray();
			output.WriteLine();
		}

		/// <summary>
		/// Each cell is framed by "| " and " |", and characters that Markdown or HTML would
		/// interpret are escaped. A CRLF pair collapses to a single &lt;br&gt;, so "a|b\r\nc"
		/// becomes "a\|b&lt;br&gt;c".
		/// </summary>
		private static void WriteMarkdownRow(TextWriter output, IEnumerable<string> values)
		{
			output.Write("|");
			foreach (string value in values)
			{
				output.Write(' ');
				for (int i = 0; i < value.Length; i++)
				{
					switch (value[i])
					{
						case '\r':
							if (i + 1 < value.Length && value[i + 1] == '\n')
								i++;
							output.Write("<br>");
							break;
						case '\n':
							output.Write("<br>");
							break;
						case '<':
							output.Write("&lt;");
							break;
						case '>':
							output.Write("&gt;");
							break;
						case '&':
							output.Write("&amp;");
							break;
						case '\\': case '|':
						case '*': case '_': case '`': case '[': case ']': case '~':
							output.Write('\\');
							output.Write(value[i]);
							break;
						default:
							output.Write(value[i]);
							break;
					}
				}
				output.Write(" |");
			}
			output.WriteLine();
		}
	}
}
