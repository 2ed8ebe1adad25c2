/*
 * Several holders share one temporary file. Retain adds an owner and Release removes one, and the
 * release that reaches zero deletes the file. Open and OpenText work only while owners remain, and
 * one lock on the instance guards the count across threads.
 */
using System;
using System.IO;
using System.Text;

namespace BraneNia.OData
{
    /// <summary>Reference-counted temporary response body. The final owner deletes the file.</summary>
    internal sealed class ODataStoredBody
    {
        private readonly string path;
        private readonly Encoding encoding;
        private int owners = 1;

        public ODataStoredBody(string path, Encoding encoding)
        {
            this.path = path;
            this.encoding = encoding;
        }

        public ODataStoredBody Retain()
        {
            lock (this)
            {
                if (owners == 0)
                    throw new ObjectDisposedException(nameof(ODataStoredBody));
                owners++;
                return this;
            }
        }

        public Stream Open()
        {
            lock (this)
            {
                if (owners == 0)
                    throw new FormatException("The captured response has expired. Send its named request again.");
                // FileShare.Delete lets the final Release delete the file while readers still hold
                // streams open.
                return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            }
        }

        public TextReader OpenText() => new StreamReader(Open(), encoding, true);

        public void Release()
        {
            lock (this)
            {
                if (--owners != 0)
                    return;
                // Delete failures are swallowed, so Release does not throw for these; the count
                // stays zero and later Open calls fail.
                try { File.Delete(path); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }
}
