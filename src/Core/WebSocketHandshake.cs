/*
 * Performs both sides of the WebSocket opening handshake over a raw stream. The client path writes
 * an upgrade GET carrying a random key, reads the reply head, parses it into ServerResponse (which
 * checks the accept hash against that key) and then reads any Content-Length body. The server path
 * reads a request head into ClientRequest, which parses method, path, headers and cookies and sets
 * a 200 or 400 Status; the caller then answers with ServerAcceptAsync, using the client's key, or
 * with SendPlainTextResponseAsync. Both directions share ReadHttpAsync, which stops reading at the
 * blank line so later reads start right after the head.
 */
using System;
using System.Buffers;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

using Obrotro.Diagnostics.Tracing;

#pragma warning disable SA1652

namespace Obrotro.Networking.WebSocket.Core
{
    internal static class WebSocketHandshake
    {
        /// <summary>
        /// Character buffer size for the StreamWriters below; their text reaches the stream when
        /// the buffer fills or when the writer is disposed.
        /// </summary>
        private const int c_bufferSize = 8192;

        /// <summary>
        /// Sends the upgrade request, then reads and parses the reply; a rejected or malformed
        /// reply is returned rather than thrown, so callers must check ServerResponse.Success.
        /// </summary>
        public static async Task<ServerResponse> ClientRequestUpgradeAsync(Stream stream, Uri baseUri, IEnumerable<string> subProtocols = null,
                                                                      IEnumerable<KeyValuePair<string, string>> headers = null, CancellationToken cancellationToken = default)
        {
            // The same key is handed to ServerResponse later so the server's Sec-WebSocket-Accept
            // can be checked against it.
            var secWebSocketKey = MakeSecWebSocketKey();

            // leaveOpen is true, so disposing the writer flushes its buffer into the stream
            // without closing it; the stream is still needed for the reply and later traffic.
            using (var sw = new StreamWriter(stream, WebSocket.TextEncoding, c_bufferSize, true))
            {
                await sw.WriteAsync("GET ").ConfigureAwait(false);
                // Only the path goes on the request line; any query string or fragment of baseUri
                // is not sent.
                await sw.WriteAsync(baseUri.AbsolutePath).ConfigureAwait(false);
                await sw.WriteAsync(" HTTP/1.1\r\nConnection: Upgrade\r\nUpgrade: websocket\r\nSec-WebSocket-Key: ").ConfigureAwait(false);
                await sw.WriteAsync(secWebSocketKey).ConfigureAwait(false);
                await sw.WriteAsync("\r\nSec-WebSocket-Version: 13\r\nHost: ").ConfigureAwait(false);
                await sw.WriteAsync(baseUri.Authority).ConfigureAwait(false);
                await sw.WriteAsync("\r\nUser-Agent: Obrotro.Networking.WebSocket/").ConfigureAwait(false);
                await sw.WriteAsync(Hub.RpcHubClient.RpcHubVersion.ToString()).ConfigureAwait(false);
                if (subProtocols != null)
                {
                    // Every name is checked before the Sec-WebSocket-Protocol line is written, so
                    // one bad name throws ArgumentException before that line is written.
                    foreach (var subProtocol in subProtocols)
                        ValidateSubprotocol(subProtocol);

                    await sw.WriteAsync("\r\nSec-WebSocket-Protocol: ").ConfigureAwait(false);
                    await sw.WriteAsync(string.Join(",", subProtocols)).ConfigureAwait(false);
                }

                if (headers != null)
                {
                    // Extra headers are appended as given, one "Key: Value" line each, after the
                    // fixed ones.
                    foreach (var header in headers)
                        await sw.WriteAsync("\r\n" + header.Key + ": " + header.Value).ConfigureAwait(false);
                }

                // The blank line ends the head; the request carries no body.
                await sw.WriteAsync("\r\n\r\n").ConfigureAwait(false);
            }

            // Pushes what the writer passed down, so the request is sent before the reply is
            // awaited.
            await stream.FlushAsync().ConfigureAwait(false);

            // 15 + 4 = 19; the first read asks for no more than this, and ReadHttpAsync then
            // continues in steps of at most four bytes.
            int initialRead = "HTTP/1.1 101 OK".Length + "\r\n\r\n".Length; // Should be at least: "HTTP/1.1 200\r\n\r\n"
            var str = await ReadHttpAsync(stream, cancellationToken, initialRead: initialRead).ConfigureAwait(false);
            // A reply that does not match the status-line-and-headers pattern still yields a
            // ServerResponse, with Status 400 and null Headers.
            var serverResponse = new ServerResponse(str, secWebSocketKey);
            var contentLength = serverResponse.ContentLength;
            // ContentLength is 0 when the header is absent or not a number, so such a reply skips
            // the body read.
            if (contentLength > 0)
            {
                // The body starts right where ReadHttpAsync stopped, at the byte after the blank
                // line, so it is read from the same stream position.
                str = await ReadBodyAsync(stream, contentLength, cancellationToken).ConfigureAwait(false);
                serverResponse.Body = str;
            }

            return serverResponse;
        }

        /// <summary>
        /// Reads one request head and parses it; the caller checks ClientRequest.Status (200 or
        /// 400) before answering.
        /// </summary>
        public static async Task<ClientRequest> ServerParseRequestAsync(Stream stream, CancellationToken cancellationToken)
        {
            // The first read asks for up to 140 bytes at once before the loop falls back to its
            // small look-ahead reads.
            const int initialRead = 140;
            var str = await ReadHttpAsync(stream, cancellationToken, initialRead: initialRead).ConfigureAwait(false);
            return new ClientRequest(str);
        }

        /// <summary>
        /// Writes the 101 reply that completes the handshake; secKey is the client's
        /// Sec-WebSocket-Key, and a null selectedSubProtocol leaves the protocol header out.
        /// </summary>
        public static async Task ServerAcceptAsync(Stream stream, string secKey, string selectedSubProtocol, CancellationToken cancellationToken)
        {
            using (var sw = new StreamWriter(stream, WebSocket.TextEncoding, c_bufferSize, true))
            {
                await sw.WriteAsync("HTTP/1.1 101 OK\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: ").ConfigureAwait(false);
                await sw.WriteAsync(CalculateSecWebSocketAccept(secKey)).ConfigureAwait(false);
                if (selectedSubProtocol != null)
                {
                    await sw.WriteAsync("\r\nSec-WebSocket-Protocol: ").ConfigureAwait(false);
                    await sw.WriteAsync(selectedSubProtocol).ConfigureAwait(false);
                }

                await sw.WriteAsync("\r\n\r\n").ConfigureAwait(false);
            }

            await stream.FlushAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Writes a complete plain-text HTTP reply with Connection: close, for requests that are
        /// answered without an upgrade.
        /// </summary>
        public static async Task SendPlainTextResponseAsync(Stream stream, int statusCode, string message)
        {
            try
            {
                // Five common codes get fixed reason text; any other code uses the HttpStatusCode
                // member name, e.g. 401 gives Unauthorized, and a value with no member such as 299
                // prints as its number.
                var statusText = statusCode switch
                {
                    200 => "OK",
                    400 => "Bad Request",
                    404 => "Not Found",
                    500 => "Internal Server Error",
                    503 => "Service Unavailable",
                    _ => ((HttpStatusCode)statusCode).ToString()
                };
                var statusLine = $"HTTP/1.1 {statusCode} {statusText}";

                // Content-Length counts UTF-8 bytes, not characters: "héllo" is 5 characters but 6
                // bytes, matching the bytes written below.
                var headers = $"Content-Type: text/plain\r\n" + $"Content-Length: {Encoding.UTF8.GetByteCount(message)}\r\n" + "Connection: close\r\n";

                // The blank line between headers and body comes from the CRLF ending the headers
                // plus the one added here.
                var fullResponse = $"{statusLine}\r\n{headers}\r\n{message}";
                var responseBytes = Encoding.UTF8.GetBytes(fullResponse);
                await stream.WriteAsync(responseBytes, 0, responseBytes.Length);
                await stream.FlushAsync();
            }
            finally
            {
                // Runs whether the write succeeds or throws, passing this method's reference to
                // the stream to StaticDeferredDisposer.Instance.AddAndNull.
                StaticDeferredDisposer.Instance.AddAndNull(ref stream);
            }
        }

        /// <summary>
        /// 16 random bytes from WebSocket.Rng, Base64-encoded into a 24-character key ending in
        /// "==".
        /// </summary>
        private static string MakeSecWebSocketKey()
        {
            byte[] buffer = new byte[16];
            WebSocket.Rng.GetBytes(buffer);
            return Convert.ToBase64String(buffer);
        }

        /// <summary>
        /// SHA-1 over the key followed by the fixed GUID of the WebSocket protocol; the 20-byte
        /// hash Base64-encodes to 28 characters. Both sides call this, so the server's header
        /// matches only if both hashed the same key.
        /// </summary>
        private static string CalculateSecWebSocketAccept(string secWebSocketKey)
        {
            using (var sha1 = SHA1.Create())
            {
                var sha1Hash = sha1.ComputeHash(WebSocket.TextEncoding.GetBytes(secWebSocketKey + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11"));
                return Convert.ToBase64String(sha1Hash);
            }
        }

        /// <summary>
        ///     Read the incoming stream for an http response ending in "CRLF CRLF".
        // It do this in chunks, rather than one byte at a time.
        // Performance data says that reading from a network stream 1-byte-at-a-time
        // will cause us to receive less than 5Mb/sec from the network normally (for that single stream it's pretty low),
        // while reading in chunks will drive us over 1Gb/sec from a local host (for that single stream it's quite good)
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="cancellationToken"></param>
        /// <param name="initialRead"></param>
        /// <returns></returns>
        internal static async Task<string> ReadHttpAsync(Stream stream, CancellationToken cancellationToken, int initialRead)
        {
            // The segment goes back to the pool in the finally block; decoded text is already held
            // in the string builder by then, so nothing refers to the segment after release.
            ArraySegmentPool.Acquire(out var sSegment);
            var sArray = sSegment.Array;
            var sBegin = sSegment.Offset;
            var sLength = sSegment.Count - 4; // We always must reserve as much room as our longest read (including our look back nuance below).
            var sEnd = sBegin + sLength;
            // Each chunk is decoded into this array before being appended. One decoder is kept for
            // all chunks, so a multibyte character split across a chunk boundary is still decoded
            // whole.
            var chars = new char[sSegment.Count + 4];

            var sb = ThreadStaticStringBuilder.Acquire(192);
            try
            {
                var decoder = WebSocket.TextEncoding.GetDecoder();

                // An empty first read means the peer closed before sending anything, reported as
                // EndOfStreamException.
                var bytesRead = await stream.ReadAsync(sArray, sBegin, Math.Min(initialRead, sLength), cancellationToken).ConfigureAwait(false);
                if (bytesRead == 0)
                    throw new EndOfStreamException();
                var offset = sBegin + bytesRead;
                var last1Byte = sArray[offset - 1];
                while (true)
                {
                    // We have to be super careful to not miss the double-CRLF.
                    // So we implement the below trick to look back 4 bytes every time we have enough room to do so.
                    // If we're lucky, we find the double CRLFs we're looking for and can jump out of the loop quickly.
                    // If not, we'll decode chars from the bytes we've already found (minus 4, in the error case - avoiding a copy, that we'd have to have done anyway).
                    // Then we'll move the last 4 bytes to the front of the array, and recalculate our offset accordingly.
                    // We should never need to do 2 back-shifts of 4 bytes in a row.  Because we've calculated the sLength to avoid doing that.
                    if (last1Byte == 13)
                    {
                        // Newest byte CR with another CR three back means the tail reads \r\n\r,
                        // so one more byte completes the terminator and the loop ends.
                        if (sArray[offset - 3] == 13)
                        {
                            // With throwOnEndOfStream true, ReadAtLeastAsync throws
                            // EndOfStreamException instead of returning short if the peer closes
                            // here.
                            bytesRead = await stream.ReadAtLeastAsync(sArray.AsMemory(offset, 1), 1, true, cancellationToken).ConfigureAwait(false);
                            offset += bytesRead;
                            break;
                        }
                        // A lone CR, e.g. the end of "OK\r"; three more bytes could be "\n\r\n",
                        // and if the last of them is LF the head is taken as complete.
                        bytesRead = await stream.ReadAtLeastAsync(sArray.AsMemory(offset, 3), 3, true, cancellationToken).ConfigureAwait(false);
                        offset += bytesRead;
                        if (sArray[offset - 1] == 10)
                            break;
                    }
                    else if (last1Byte == 10)
                    {
                        // Newest byte LF with CR four back is read as \r\n\r\n, the end of the
                        // head.
                        if (sArray[offset - 4] == 13)
                        {
                            break;
                        }
                        // Otherwise the LF ends a header line such as "Host: a\r\n"; the next two
                        // bytes are either "\r\n", ending the head, or the start of another
                        // header.
                        bytesRead = await stream.ReadAtLeastAsync(sArray.AsMemory(offset, 2), 2, true, cancellationToken).ConfigureAwait(false);
                        offset += bytesRead;
                        if (sArray[offset - 1] == 10)
                            break;
                    }

                    // Shift data & keep reading
                    if (offset >= sEnd)
                    {
                        // Once data reaches sEnd, the first sLength bytes are decoded and
                        // appended, freeing the array for reuse.
                        var charCount = decoder.GetChars(sArray, sBegin, sLength, chars, 0);
                        sb.Append(chars, 0, charCount);
                        if (offset > sEnd)
                        {
                            // Bytes past sEnd move to the front and offset drops by sLength; e.g.
                            // with sLength 100 and offset sBegin + 102, two bytes move and offset
                            // becomes sBegin + 2.
                            Buffer.BlockCopy(sArray, sEnd, sArray, sBegin, offset - sEnd);
                            offset -= sLength;
                        }
                        else
                        {
                            // Exactly full: nothing carries over, so filling restarts at the
                            // front.
                            offset = sBegin;
                        }
                    }

                    // When the newest byte is neither CR nor LF, the whole four-byte terminator is
                    // still ahead, so at most four bytes are requested; together with the branch
                    // reads above, each read asks for no more than the terminator could still
                    // need. A zero-byte read means the stream ended mid-head.
                    bytesRead = await stream.ReadAsync(sArray, offset, 4, cancellationToken).ConfigureAwait(false);
                    if (bytesRead == 0)
                        throw new EndOfStreamException();
                    offset += bytesRead;
                    last1Byte = sArray[offset - 1];
                }

                // The bytes not yet decoded, from sBegin up to the end of the terminator, form the
                // last chunk.
                var finCharCount = decoder.GetChars(sArray, sBegin, offset - sBegin, chars, 0);
                sb.Append(chars, 0, finCharCount);
            }
            finally
            {
                ArraySegmentPool.Release(ref sSegment);
            }

            // Returns the head text including the final blank line; parsing it is left to
            // ClientRequest or ServerResponse.
            return ThreadStaticStringBuilder.ReleaseToString(sb);
        }

        /// <summary>
        /// Reads until charLength characters have been decoded or the stream ends; an early end
        /// gives a shorter string rather than an exception.
        /// </summary>
        private static async Task<string> ReadBodyAsync(Stream stream, int charLength, CancellationToken cancellationToken)
        {
            var buffer = new ArraySegment<Byte>(new Byte[6]);
            var bufferArray = buffer.Array;
            var bufferOffset = buffer.Offset;
            var bufferSize = buffer.Count;

            // GetMaxCharCount(6) bounds the characters any six-byte chunk, plus bytes the decoder
            // held back, can produce.
            var charBuffer = new char[WebSocket.TextEncoding.GetMaxCharCount(bufferSize)];

            var sb = new StringBuilder();
            var decoder = WebSocket.TextEncoding.GetDecoder();
            var totalCharsDecoded = 0;

            // Requests never exceed the characters still wanted, e.g. Content-Length 10 reads 6
            // then 4 bytes when each byte decodes to one character.
            var bytesToRead = Math.Min(charLength, bufferSize);

            while (totalCharsDecoded < charLength)
            {
                var bytesRead = await stream.ReadAsync(bufferArray, bufferOffset, bytesToRead, cancellationToken).ConfigureAwait(false);
                if (bytesRead == 0)
                    break;

                // The decoder keeps a partial multibyte sequence from one read and completes it on
                // the next, so charsDecoded can be less than bytesRead.
                var charsDecoded = decoder.GetChars(bufferArray, bufferOffset, bytesRead, charBuffer, 0);
                sb.Append(charBuffer, 0, charsDecoded);
                totalCharsDecoded += charsDecoded;

                if (totalCharsDecoded < charLength)
                    bytesToRead = Math.Min(charLength - totalCharsDecoded, bufferSize);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Throws ArgumentException for a null, empty or whitespace-only name, for any character
        /// outside printable ASCII 0x21-0x7E, and for separators such as ',' or ';'; a comma inside
        /// a name would split it once the names are joined with commas.
        /// </summary>
        private static void ValidateSubprotocol(string subProtocol)
        {
            if (string.IsNullOrWhiteSpace(subProtocol))
                throw new ArgumentException(nameof(subProtocol));

            foreach (var ch in subProtocol.ToCharArray())
            {
                if (ch < 0x21 || ch > 0x7e)
                    throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "SubProtocol: \"{0}\" contains invalid character: [{1}]", subProtocol, (int)ch), nameof(subProtocol));

                if (!Char.IsLetterOrDigit(ch) && "()<>@,;:\\\"/[]?={} ".IndexOf(ch) >= 0)
                    throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "SubProtocol: \"{0}\" contains invalid character: '{1}'", subProtocol, ch), nameof(subProtocol));
            }
        }

        /// <summary>
        ///     Instances of this structure track errors when doing certain work.  Consumers of WebsocketHandshake should treat
        ///     these in the same manner as exceptions because the consumer is really doing that machinations as part of his own
        ///     logic.
        /// </summary>
        public struct ClientRequest
        {
            // Spec Notes: https://developer.mozilla.org/en-US/docs/Web/HTTP/Messages
            //   1) It is conventional to capitalize each word in the name of an HTTP header
            //
            private const string c_pattern = @"^(?<method>[^\s]+)\s(?<path>[^\s]+)\sHTTP\/1\.1\r\n((?<field_name>[^:\r\n]+):\s(?<field_value>[^\r\n]*)\r\n)+\r\n";
            /// <summary>
            /// Matches name=value pairs separated by "; "; a name runs up to '=' and a value up to
            /// the next ';'.
            /// </summary>
            private const string c_cookiePattern = @"((;\s)*(?<cookie_name>[^=]+)=(?<cookie_value>[^\;]+))+";

            public readonly string ReceivedString;
            public readonly int Status;
            public readonly string Method;
            public readonly string Path;
            /// <summary>
            /// Case-insensitive, so the method token and header names match in any case; the
            /// request pattern needs at least one header line and the terminating blank line.
            /// </summary>
            private static readonly Regex s_regex = new Regex(c_pattern, RegexOptions.Compiled | RegexOptions.IgnoreCase);
            private static readonly Regex s_cookieRegex = new Regex(c_cookiePattern, RegexOptions.Compiled);
            public readonly NameValueCollection Headers;
            public readonly CookieCollection Cookies;

            /// <summary>
            /// Parses the head text; on a mismatch Status is 400 and Method, Path, Headers and
            /// Cookies stay null.
            /// </summary>
            public ClientRequest(string requestString)
            {
                ReceivedString = requestString;
                Cookies = null;

                var match = s_regex.Match(requestString);
                if (!match.Success)
                {
                    Status = (int)HttpStatusCode.BadRequest;
                    Method = Path = null;
                    Headers = null;
                    return;
                }

                Method = match.Groups["method"].Value;
                Path = match.Groups["path"].Value;
                var fields = match.Groups["field_name"].Captures;
                var values = match.Groups["field_value"].Captures;
                Headers = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
                // Each repetition of the header group captures one name and one value, possibly
                // empty, so the two capture lists line up by index.
                for (var i = 0; i < fields.Count; i++)
                {
                    var field = fields[i].ToString();
                    // Values are split on commas and spaces, so "Connection: keep-alive, Upgrade"
                    // is stored as keep-alive and Upgrade; the indexer later joins them with
                    // commas.
                    var valueArray = values[i].ToString().Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var value in valueArray)
                        Headers.Add(field, value);
                }

                // The header's values were split on commas and spaces above; joined with a space, the
                // "; " between cookies comes back.
                var cookieString = Headers.GetValues("Cookie") is { } cookieValues ? string.Join(" ", cookieValues) : null;
                if (cookieString != null)
                {
                    // With the stored values "a=1;" and "b=2" rejoined as "a=1; b=2", the pattern
                    // captures names a and b with values 1 and 2; a Cookie header that does not
                    // match leaves an empty collection.
                    match = s_cookieRegex.Match(cookieString);
                    fields = match.Groups["cookie_name"].Captures;
                    values = match.Groups["cookie_value"].Captures;

                    Cookies = new CookieCollection();
                    for (var i = 0; i < fields.Count; i++)
                        Cookies.Add(new Cookie(fields[i].ToString(), values[i].ToString()));
                }

                // 200 only when Connection has a value exactly "Upgrade" (case-sensitive), Upgrade
                // is websocket and Sec-WebSocket-Version is 13; anything else, including a second
                // Upgrade value, gives 400.
                Status = Headers.GetValues("Connection")?.Contains("Upgrade") == true && "websocket".Equals(Headers["Upgrade"], StringComparison.OrdinalIgnoreCase) && "13".Equals(Headers["Sec-WebSocket-Version"], StringComparison.OrdinalIgnoreCase) ? (int)HttpStatusCode.OK : (int)HttpStatusCode.BadRequest;
            }

            public readonly int ContentLength
            {
                get
                {
                    // The indexer joins repeated values with commas, so a repeated Content-Length
                    // fails to parse and gives 0, as does a missing one.
                    if (!int.TryParse(Headers["Content-Length"], out var length))
                        return 0;
                    return length;
                }
            }

            /// <summary>
            /// Stored values were split on commas and spaces; the indexer rejoins them with commas
            /// and this splits them again into names, or gives null when the header is absent.
            /// </summary>
            public string[] SubProtocols => Headers["Sec-WebSocket-Protocol"]?.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);

            public string Version => Headers["Sec-WebSocket-Version"];

            public string SecKey => Headers["Sec-WebSocket-Key"];

            public string Host => Headers["Host"];
        }

        /// <summary>
        ///     Instances of this structure track errors when doing certain work.  Consumers of WebsocketHandshake should treat
        ///     these in the same manner as exceptions because the consumer is really doing that machinations as part of his own
        ///     logic.
        /// </summary>
        public struct ServerResponse
        {
            /// <summary>
            /// Unlike the request pattern, headers may be absent and the match need not start at
            /// the beginning of the text.
            /// </summary>
            private const string c_pattern = @"HTTP\/1\.1\s(?<status>[^\s]+)\s(?<status_description>[^\r\n]+)\r\n((?<field_name>[^:\r\n]+):\s(?<field_value>[^\r\n]*)\r\n)*\r\n";
            public readonly string ReceivedString;
            private static readonly Regex s_regex = new Regex(c_pattern, RegexOptions.Compiled | RegexOptions.IgnoreCase);
            public readonly int Status;
            public readonly string StatusDescription;
            public readonly NameValueCollection Headers;
            public readonly bool Success;
            public string Body;

            /// <summary>
            /// secWebSocketKey is the key this client sent; on a mismatch Status is 400, Headers is
            /// null and Success is false.
            /// </summary>
            public ServerResponse(string responseString, string secWebSocketKey)
            {
                Success = false;
                ReceivedString = responseString;
                StatusDescription = null;
                Body = null;

                var match = s_regex.Match(responseString);
                if (!match.Success)
                {
                    Status = (int)HttpStatusCode.BadRequest;
                    Headers = null;
                    return;
                }

                var fields = match.Groups["field_name"].Captures;
                var values = match.Groups["field_value"].Captures;
                Headers = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
                for (var i = 0; i < fields.Count; i++)
                {
                    var field = fields[i].ToString();
                    var valueArray = values[i].ToString().Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var value in valueArray)
                        Headers.Add(field, value);
                }

                // Enum.TryParse accepts numeric text, so "101" gives 101, even for codes
                // HttpStatusCode does not name; text that is neither a number nor a member name
                // gives 0.
                Status = Enum.TryParse(match.Groups["status"].Value, out HttpStatusCode httpStatusCode) ? (int)httpStatusCode : 0;
                StatusDescription = match.Groups["status_description"].Value;

                // Connection must be exactly Upgrade as a whole joined value, so "Upgrade,
                // keep-alive" fails; the accept value must equal the hash recomputed from the key
                // sent.
                Success = Status == 101 // Switching Protocol
                          && "Upgrade".Equals(Headers["Connection"], StringComparison.OrdinalIgnoreCase)
                          && "websocket".Equals(Headers["Upgrade"], StringComparison.OrdinalIgnoreCase)
                          && WebSocketHandshake.CalculateSecWebSocketAccept(secWebSocketKey) == Headers["Sec-WebSocket-Accept"];
            }

            public readonly int ContentLength
            {
                get
                {
                    // Headers? makes a reply that did not match give 0 rather than throw.
                    if (!int.TryParse(Headers?["Content-Length"], out var length))
                        return 0;
                    return length;
                }
            }

            public string[] SubProtocols => Headers["Sec-WebSocket-Protocol"]?.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);

            /// <summary>
            /// Returns the raw joined value; with several protocols listed this is the comma-joined
            /// list, not one name.
            /// </summary>
            public string SelectedSubProtocol => Headers["Sec-WebSocket-Protocol"];
        }
    }
}
