/*
 * Buffers a repository download into a TemporaryStream and keeps its ETag, content type and a
 * direct-URI flag. The three generic factories are called by the concrete download types with a
 * constructor lambda. A plain stream is copied chunk by chunk. An HTTP response is either copied
 * whole or, when its body is JSON, parsed as a DirectUriResponse whose URI is fetched by a second
 * request. A URI alone is stored as that JSON record without fetching. The resulting object owns
 * the buffer: readers open streams over it, and Dispose releases it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Deployment.Common;
using Deployment.Repository.Internal;

using Newtonsoft.Json;

namespace Deployment.Repository
{
    /// <summary>
    /// Owns one TemporaryStream for its whole lifetime; subclasses only choose the content type and
    /// flag passed to this constructor.
    /// </summary>
    public abstract class RepositoryDownloadBase : IDisposable
    {
        private readonly TemporaryStream _stream;
        private bool _disposed;

        protected RepositoryDownloadBase(TemporaryStream stream, String etag, String contentType, Boolean wasCreatedFromDirectUri)
        {
            // A null buffer is rejected here, so OpenStream and Dispose can use _stream without
            // checks; ETag and content type may be null.
            _stream = stream ?? throw new ArgumentNullException("stream");
            ETag = etag;
            ContentType = contentType;
            WasCreatedFromDirectUri = wasCreatedFromDirectUri;
        }

        public Stream OpenStream()
        {
            // Once disposed, opening throws instead of reading from a released buffer; each
            // earlier call asks the buffer for another reading stream.
            if (_disposed) throw new ObjectDisposedException(GetType().Name);
            return _stream.CreateMultipleReadStream();
        }

        public String ETag { get; }
        public String ContentType { get; }
        /// <summary>
        /// True for URI-built instances and for HTTP responses whose JSON body pointed to a second
        /// URI; false for stream copies and plain HTTP bodies.
        /// </summary>
        internal Boolean WasCreatedFromDirectUri { get; }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(Boolean disposing)
        {
            // The buffer is disposed on every call; afterwards OpenStream throws
            // ObjectDisposedException.
            _stream.Dispose();
            _disposed = true;
        }



        /// <summary>
        /// Arguments are checked here, outside any async method, so a null stream, file system or
        /// context throws at once instead of inside the returned task.
        /// </summary>
        protected static Task<T> CreateFromStreamAsync<T>(Stream stream, String etag, IFileSystem fileSystem, Func<TemporaryStream, String, T> ctor, AsyncContext ctx)
        {
            if (stream == null) throw new ArgumentNullException("stream");
            if (fileSystem == null) throw new ArgumentNullException("fileSystem");
            if (ctx == null) throw new ArgumentNullException("ctx");

            // An input that already is a TemporaryStream is adopted without copying and completes
            // synchronously; the new download then owns and will dispose it.
            TemporaryStream s = stream as TemporaryStream;
            if (s != null)
                return Task.FromResult(ctor(s, etag));

            return DoCreateFromStreamAsync(stream, etag, fileSystem, ctor, ctx);
        }

        private static async Task<T> DoCreateFromStreamAsync<T>(Stream stream, String etag, IFileSystem fileSystem, Func<TemporaryStream, String, T> ctor, AsyncContext ctx)
        {
            TemporaryStream destination = new TemporaryStream(fileSystem, 1048576, true);

            // A non-seekable source gives a null total, meaning unknown size.
            Int64? totalBytes = stream.CanSeek ? (Int64?)(stream.Length) : null;
            Int64 receivedBytes = 0;

            // Reports 0 first, then the running total after each chunk; a seekable 200,000-byte
            // source whose reads fill the 80 KiB buffer yields 0, 81920, 163840, 200000, each
            // against a total of 200000.
            ctx.Progress.Report(new RepositoryProgressInfo(0, totalBytes, RepositoryProgressUnit.Bytes));

            const Int32 bufferSize = 80 * 1024;
            Byte[] buffer = new Byte[bufferSize];

            // Cancellation is checked before the first read and after each written chunk, not
            // while a ReadAsync is pending.
            ctx.CancellationToken.ThrowIfCancellationRequested();
            while (true)
            {
                Int32 read = await stream.ReadAsync(buffer, 0, buffer.Length);
                if (read <= 0)
                    break;

                destination.Write(buffer, 0, read);

                receivedBytes += read;
                ctx.Progress.Report(new RepositoryProgressInfo(receivedBytes, totalBytes, RepositoryProgressUnit.Bytes));

                ctx.CancellationToken.ThrowIfCancellationRequested();
            }

            // The source is closed once it has been read to the end, and the filled buffer is
            // passed to the lambda.
            stream.Close();

            return ctor(destination, etag);
        }



        /// <summary>
        /// Same split as the stream factory: null checks run eagerly, and the async work happens in
        /// the private method.
        /// </summary>
        protected static Task<T> CreateFromHttpResponseAsync<T>(HttpResponseMessage responseMessage, IFileSystem fileSystem, Func<TemporaryStream, String, Boolean, T> ctor, AsyncContext ctx)
        {
            if (responseMessage == null) throw new ArgumentNullException("responseMessage");
            if (fileSystem == null) throw new ArgumentNullException("fileSystem");
            if (ctx == null) throw new ArgumentNullException("ctx");

            return DoCreateFromHttpResponseMessageAsync(responseMessage, fileSystem, ctor, ctx);
        }

        private static async Task<T> DoCreateFromHttpResponseMessageAsync<T>(HttpResponseMessage responseMessage, IFileSystem fileSystem, Func<TemporaryStream, String, Boolean, T> ctor, AsyncContext ctx)
        {
            // On a failure status the body is read first so its text can go into the error.
            // EnsureSuccessStatusCode then throws, and its message is rethrown with the body
            // appended; a body of "not found" ends the message with " (Reason: not found)".
            if (!responseMessage.IsSuccessStatusCode)
            {
                String reason = await responseMessage.Content.ReadAsStringAsync();

                try
                {
                    responseMessage.EnsureSuccessStatusCode();
                }
                catch (Exception ex)
                {
                    throw new HttpRequestException(ex.Message + " (Reason: " + reason + ")");
                }
            }

            TemporaryStream destination = new TemporaryStream(fileSystem, 1048576, true);
            String etag;
            Boolean wasCreatedFromDirectUri;

            // A JSON media type means the body is a DirectUriResponse pointing elsewhere; any
            // other or missing content type is treated as the artifact bytes themselves.
            if (responseMessage.Content.Headers.ContentType?.MediaType == "application/json")
            {
                etag = await FillFromRedirectedHttpResponseMessageAsync(responseMessage, destination, ctx);
                wasCreatedFromDirectUri = true;
            }
            else
            {
                etag = await FillFromFullHttpReponseMessageAsync(responseMessage, destination, ctx);
                wasCreatedFromDirectUri = false;
            }

            return ctor(destination, etag, wasCreatedFromDirectUri);
        }

        /// <summary>
        /// Returns the first ETag response header, or null when there is none.
        /// </summary>
        private static async Task<String> FillFromFullHttpReponseMessageAsync(HttpResponseMessage responseMessage, TemporaryStream destination, AsyncContext ctx)
        {
            Boolean completed = false;
            Int64 receivedBytes = 0;
            Int64? totalBytes = responseMessage.Content.Headers.ContentLength;

            ctx.Progress.Report(new RepositoryProgressInfo(0, totalBytes, RepositoryProgressUnit.Bytes));

            // CopyToAsync gives no progress callbacks, so this background loop polls the buffer
            // length every 500 ms and reports only when it changed; the completed flag ends the
            // loop.
            _ = Task.Run(async () =>
            {
                while (!completed)
                {
                    await Task.Delay(500);

                    Int64 copiedBytes = destination.Length;

                    if (copiedBytes != receivedBytes)
                    {
                        receivedBytes = copiedBytes;
                        ctx.Progress.Report(new RepositoryProgressInfo(receivedBytes, totalBytes, RepositoryProgressUnit.Bytes));
                    }
                }
            });

            try
            {
                await responseMessage.Content.CopyToAsync(destination);
                completed = true;
                // A final report with the full buffer length follows the copy, because the poller
                // may not have seen the last bytes.
                ctx.Progress.Report(new RepositoryProgressInfo(destination.Length, totalBytes, RepositoryProgressUnit.Bytes));
            }
            catch
            {
                // The flag is also set on failure so the polling loop stops before the exception
                // propagates.
                completed = true;
                throw;
            }

            return responseMessage.Headers.TryGetValues("ETag", out IEnumerable<String> values) ? values.FirstOrDefault() : null;
        }

        /// <summary>
        /// Parses the JSON body into a DirectUriResponse, fetches its RequestUri with a separate
        /// HttpClient, and streams that body into the buffer in 80 KiB chunks, reporting progress
        /// as the stream copy does. ResponseHeadersRead lets the body be read as it arrives instead
        /// of after full buffering.
        /// </summary>
        private static async Task<String> FillFromRedirectedHttpResponseMessageAsync(HttpResponseMessage responseMessage, TemporaryStream destination, AsyncContext ctx)
        {
            String responseJson = await responseMessage.Content.ReadAsStringAsync();
            DirectUriResponse firstResponse = JsonConvert.DeserializeObject<DirectUriResponse>(responseJson);

            using HttpClient secondClient = new HttpClient();
            using HttpResponseMessage secondResponse = await secondClient.GetAsync(firstResponse.RequestUri, HttpCompletionOption.ResponseHeadersRead);
            secondResponse.EnsureSuccessStatusCode();

            Int64? totalBytes = secondResponse.Content.Headers.ContentLength;
            // A Content-Length of zero counts as unknown, so the total becomes null; a missing
            // length stays null.
            if (totalBytes <= 0)
                totalBytes = null;

            Int64 receivedBytes = 0;
            ctx.Progress.Report(new RepositoryProgressInfo(receivedBytes, totalBytes, RepositoryProgressUnit.Bytes));

            using Stream responseStream = await secondResponse.Content.ReadAsStreamAsync();

            const Int32 bufferSize = 80 * 1024;
            Byte[] buffer = new Byte[bufferSize];

            ctx.CancellationToken.ThrowIfCancellationRequested();
            while (true)
            {
                Int32 read = await responseStream.ReadAsync(buffer, 0, buffer.Length);
                if (read <= 0)
                    break;

                destination.Write(buffer, 0, read);

                receivedBytes += read;
                ctx.Progress.Report(new RepositoryProgressInfo(receivedBytes, totalBytes, RepositoryProgressUnit.Bytes));

                ctx.CancellationToken.ThrowIfCancellationRequested();
            }

            // The ETag comes from the JSON record, not from the second response's headers.
            return firstResponse.ETag;
        }



        /// <summary>
        /// Fetches nothing: the buffer gets the UTF-8 JSON of the URI and ETag in the same
        /// DirectUriResponse shape that JSON HTTP bodies are parsed into, and the lambda receives
        /// the ETag as given.
        /// </summary>
        protected static T CreateFromUri<T>(Uri requestUri, String etag, IFileSystem fileSystem, Func<TemporaryStream, String, T> ctor)
        {
            if (requestUri == null) throw new ArgumentNullException("requestUri");
            if (fileSystem == null) throw new ArgumentNullException("fileSystem");
            if (ctor == null) throw new ArgumentNullException("ctor");

            TemporaryStream destination = new TemporaryStream(fileSystem, 1048576, true);

            // AbsoluteUri needs an absolute Uri; a relative one throws InvalidOperationException
            // here.
            String json = JsonConvert.SerializeObject(new DirectUriResponse()
            {
                RequestUri = requestUri.AbsoluteUri,
                ETag = etag
            });

            Byte[] data = Encoding.UTF8.GetBytes(json);
            destination.Write(data, 0, data.Length);

            return ctor(destination, etag);
        }
    }



    /// <summary>
    /// The property names fix the JSON shape written by CreateFromUri and read from JSON HTTP
    /// bodies.
    /// </summary>
    internal class DirectUriResponse
    {
        public String RequestUri { get; set; }
        public String ETag { get; set; }
    }
}
