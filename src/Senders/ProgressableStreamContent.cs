/*
 * Serves a byte array as HTTP request content with a length known up front. HttpClient drives
 * SerializeToStreamAsync, which writes the array piece by piece and invokes the progress callback
 * after each piece.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace VelmeTo.Library.Senders
{
    // HTTP content of known length that is written in pieces of bufferSize, reporting (sentSoFar, total) after each
    public class ProgressableStreamContent : HttpContent
    {
        private readonly byte[] _content;
        private readonly Action<long, long> _progress;
        private readonly int _bufferSize;

        public ProgressableStreamContent(byte[] content, Action<long, long> progress, int bufferSize)
        {
            _content = content;
            _progress = progress;
            _bufferSize = bufferSize;
        }

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        {
            int sent = 0;
            // Empty content writes nothing and never calls the progress callback.
            while (sent < _content.Length)
            {
                // The last piece can be shorter, e.g. 10000 bytes with bufferSize 4096 go out as
                // 4096, 4096 and 1808, with progress reported at 4096, 8192 and 10000.
                int count = Math.Min(_bufferSize, _content.Length - sent);
                await stream.WriteAsync(_content.AsMemory(sent, count));
                sent += count;
                // The callback runs on the writing path, after each piece has been awaited.
                _progress(sent, _content.Length);
            }
        }

        protected override bool TryComputeLength(out long length)
        {
            // Returning true lets HttpClient send a Content-Length header rather than chunked
            // transfer encoding.
            length = _content.Length;
            return true;
        }
    }
}
