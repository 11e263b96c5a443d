using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace BravoTro.MigrationAssistant.Helpers.Logging
{
    /// <summary>
    /// Writes trace output to one file that never grows past maxSizeKB: when a write would pass
    /// the cap, the oldest lines are dropped so that the newest half of the file is kept. The file
    /// stays open, shared for reading, so it can be uploaded while the program logs.
    /// </summary>
    public class CircularTraceListener : TraceListener
    {
        private readonly FileStream _stream;
        private readonly long _maxBytes;
        private readonly object _lock = new object();
        private static readonly Encoding Utf8 = new UTF8Encoding(false);

        public CircularTraceListener(string filePathAndName, string name, int maxSizeKB)
            : base(name)
        {
            _maxBytes = Math.Max(1, maxSizeKB) * 1024L;
            _stream = new FileStream(filePathAndName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            _stream.Seek(0, SeekOrigin.End);
        }

        public override void Write(string message)
        {
            Append(Utf8.GetBytes(message ?? string.Empty));
        }

        public override void WriteLine(string message)
        {
            Append(Utf8.GetBytes((message ?? string.Empty) + Environment.NewLine));
        }

        public override void Flush()
        {
            lock (_lock)
            {
                _stream.Flush();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                lock (_lock)
                {
                    _stream.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        private void Append(byte[] bytes)
        {
            lock (_lock)
            {
                if (_stream.Length + bytes.Length > _maxBytes)
                {
                    KeepNewest(_maxBytes / 2 - Math.Min(bytes.Length, _maxBytes / 2));
                }
                // A single entry larger than the cap keeps only its end.
                int skip = (int)Math.Max(0, bytes.Length - _maxBytes);
                _stream.Seek(0, SeekOrigin.End);
                _stream.Write(bytes, skip, bytes.Length - skip);
            }
        }

        /// <summary>
        /// Rewrites the file with at most keepBytes of its end, starting after a line break.
        /// </summary>
        private void KeepNewest(long keepBytes)
        {
            long start = _stream.Length - keepBytes;
            var tail = new byte[keepBytes];
            _stream.Seek(start, SeekOrigin.Begin);
            int read = 0;
            while (read < tail.Length)
            {
                int n = _stream.Read(tail, read, tail.Length - read);
                if (n == 0) break;
                read += n;
            }
            int lineStart = start == 0 ? 0 : Array.IndexOf(tail, (byte)'\n', 0, read) + 1;
            _stream.SetLength(0);
            _stream.Write(tail, lineStart, read - lineStart);
        }
    }
}
