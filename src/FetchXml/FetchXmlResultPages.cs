/*
 * Runs one FetchXml query page by page through a caller-supplied fetch delegate, which takes the
 * request XML. It keeps a bookmark for each page it has reached: the paging cookie needed to
 * request that page. A page is shown by calling ReadAsync and then Show. Show records the next
 * page's bookmark from the response, caches the parsed result and moves CurrentPage. The cache
 * keeps at most five pages and 32 MiB, evicting the oldest first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace BraneNia.FetchXml
{
	internal sealed record FetchXmlQueryPage(JArray Rows, bool More, string Cookie);

	internal sealed class FetchXmlRun
	{
		internal const int DefaultPageSize = 500;
		internal const int SimplePagingLimit = 50000;
		private const int CachePageLimit = 5;
		private const long CacheSizeLimit = 32L * 1024 * 1024;

		private readonly XElement query;
		private readonly Func<string, CancellationToken, Task<FetchXmlQueryPage>> fetch;
		private readonly Dictionary<int, string> bookmarks = new Dictionary<int, string>();
		private readonly List<(int page, FetchXmlResultSet result, long size)> cache = new List<(int, FetchXmlResultSet, long)>();
		private readonly bool hasTop;

		/// <summary>
		/// A count attribute is added only when the query has neither top nor count, and a
		/// non-positive pageSize falls back to 500. A query with top always starts at page 1.
		/// Otherwise it starts at its own page attribute, and its paging-cookie becomes that page's
		/// bookmark, which may be null. Exports start at page 1 with no cookie unless
		/// exportFromQueryPage is set.
		/// </summary>
		internal FetchXmlRun(string xml, int pageSize, Func<string, CancellationToken, Task<FetchXmlQueryPage>> fetch, bool exportFromQueryPage = false)
		{
			this.fetch = fetch;
			query = XElement.Parse(xml, LoadOptions.PreserveWhitespace);
			hasTop = query.Attribute("top") != null;
			if (!hasTop && query.Attribute("count") == null)
				query.SetAttributeValue("count", pageSize > 0 ? pageSize : DefaultPageSize);

			FirstPage = hasTop ? 1 : (int?)query.Attribute("page") ?? 1;
			string start = query.Attribute("paging-cookie")?.Value;
			bookmarks.Add(FirstPage, start);
			ExportStart = exportFromQueryPage ? (FirstPage, start) : (1, null);
		}

		internal int FirstPage { get; }
		internal (int page, string cookie) ExportStart { get; }
		internal int CurrentPage { get; private set; }
		/// <summary>
		/// Next is only available once Show has recorded a bookmark for the following page.
		/// </summary>
		internal bool HasNext => !hasTop && CurrentPage < int.MaxValue && bookmarks.ContainsKey(CurrentPage + 1);
		internal bool HasPrevious => CurrentPage > FirstPage;
		internal bool IsLimitedByTop => hasTop;

		/// <summary>
		/// The page must already have a bookmark, or the lookup throws. A cache hit returns a null
		/// Page, so Show adds no bookmark for it. The size is the token estimate plus 16 per cell,
		/// for example 80,000 for 500 rows by 10 columns.
		/// </summary>
		internal async Task<(FetchXmlResultSet Result, FetchXmlQueryPage Page, long Size)> ReadAsync(
			int page, CancellationToken token)
		{
			token.ThrowIfCancellationRequested();
			int cacheIndex = cache.FindIndex(entry => entry.page == page);
			if (cacheIndex >= 0)
			{
				var cached = cache[cacheIndex];
				return (cached.result, null, cached.size);
			}

			FetchXmlQueryPage fetched = await FetchAsync(page, bookmarks[page], token).ConfigureAwait(false);
			token.ThrowIfCancellationRequested();
			var result = FetchXmlResultSet.Create(fetched.Rows);
			return (result, fetched,
				EstimateSize(fetched.Rows) + 16L * result.Rows.Count * result.Columns.Count);
		}

		internal void Show(int page, (FetchXmlResultSet Result, FetchXmlQueryPage Page, long Size) result)
		{
			FetchXmlQueryPage fetched = result.Page;
			if (!hasTop && fetched is { More: true } && page < int.MaxValue)
			{
				if (fetched.Rows.Count == 0)
					throw new InvalidOperationException("Dataverse reported more rows after returning an empty page.");
				string cookie = DecodeCookie(fetched.Cookie);
				if (cookie != null && string.Equals(cookie, bookmarks[page], StringComparison.Ordinal))
					throw new InvalidOperationException("Dataverse returned the same paging cookie twice.");
				if (!bookmarks.ContainsKey(page + 1))
					bookmarks.Add(page + 1, cookie);
			}

			// The shown page moves to the newest end of the cache. A result larger than the whole
			// budget is not cached at all.
			cache.RemoveAll(entry => entry.page == page);
			if (result.Size <= CacheSizeLimit)
				cache.Add((page, result.Result, result.Size));
			long retained = 0;
			// Sizes are summed from newest to oldest. At the first entry that makes more than five
			// pages or pushes the total over the byte limit, that entry and every older one are
			// dropped. With six entries of 1 MiB each, only the oldest goes.
			for (int i = cache.Count - 1; i >= 0; i--)
			{
				retained += cache[i].size;
				if (cache.Count - i > CachePageLimit || retained > CacheSizeLimit)
				{
					cache.RemoveRange(0, i + 1);
					break;
				}
			}
			CurrentPage = page;
		}

		internal Task<FetchXmlQueryPage> FetchAsync(int page, string cookie, CancellationToken token)
		{
			token.ThrowIfCancellationRequested();
			// The request is built on a copy so the stored query never gains page or cookie
			// attributes. A null cookie removes the paging-cookie attribute.
			var request = new XElement(query);
			if (!hasTop)
			{
				request.SetAttributeValue("page", page.ToString(CultureInfo.InvariantCulture));
				request.SetAttributeValue("paging-cookie", cookie);
			}
			return fetch(request.ToString(SaveOptions.DisableFormatting), token);
		}

		/// <summary>
		/// A blank annotation means there is no cookie. A bare cookie element with no pagingcookie
		/// attribute is returned as it is. Otherwise the attribute must be non-blank and is
		/// URL-decoded twice.
		/// </summary>
		internal static string DecodeCookie(string annotation)
		{
			if (string.IsNullOrWhiteSpace(annotation))
				return null;
			XElement cookie = XElement.Parse(annotation);
			string encoded = (string)cookie.Attribute("pagingcookie");
			if (cookie.Name == "cookie" && encoded == null)
				return annotation;
			if (string.IsNullOrWhiteSpace(encoded))
				throw new FormatException("Dataverse returned an invalid paging cookie.");
			return WebUtility.UrlDecode(WebUtility.UrlDecode(encoded));
		}

		// Estimates the result-set footprint of a page's parsed json rows.
		private static long EstimateSize(JArray rows)
		{
			// Each token, including containers and properties, counts 192. Each string adds 4 per
			// character, so a property holding "abc" adds 192 + 192 + 12 = 396.
			long size = 0;
			foreach (var token in rows.Descendants())
			{
				size += 192;
				if (token is JValue { Value: string text })
					size += 4L * text.Length;
			}
			return size;
		}
	}
}
