/*
 * Parses one HTTP/1.x response from a raw stream into an HttpResponseMessage. ReadResponse reads
 * the status line and headers through Line, one byte at a time. It then reads the body through
 * CopyBody, using chunked framing, Content-Length or end of stream, and finally decompresses gzip,
 * deflate or Brotli content. Both the received body and its decoded form are capped at 32 MiB.
 */
namespace ObroZo.Core
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.IO;
	using System.IO.Compression;
	using System.Net;
	using System.Net.Http;
	using System.Text;
	using System.Threading;
	using System.Threading.Tasks;

	internal sealed class HttpResponseReader
	{
		private Stream input;
		private CancellationToken token;
		private const int BodyLimit = 32 * 1024 * 1024;
		/// <summary>
		/// Shared by every line this instance reads, including lines of skipped 1xx responses, so
		/// the metadata as a whole is bounded.
		/// </summary>
		private int metadataRemaining;
		/// <summary>
		/// Reading one byte at a time means Line never consumes past the LF, so the body bytes stay
		/// in the stream.
		/// </summary>
		private readonly byte[] single;

		public HttpResponseReader(Stream stream, CancellationToken cancellation)
		{
			input = stream;
			token = cancellation;
			metadataRemaining = 256 * 1024;
			single = new byte[1];
		}

		internal static Task<HttpResponseMessage> Read(Stream stream, HttpRequestMessage request, CancellationToken cancellation = default)
		{ return new HttpResponseReader(stream, cancellation).ReadResponse(request); }

		private async Task<string> Line()
		{
			using var line = new MemoryStream();
			while (true)
			{
				// Each byte costs one unit of the budget, and a single line fails once it has
				// buffered more than 8192 bytes.
				if (--metadataRemaining < 0 || line.Length > 8192) throw new IOException("HTTP metadata exceeds the size limit");
				await input.ReadExactlyAsync(single, token);
				if (single[0] == 10)
				{
					var bytes = line.ToArray();
					// Requires CRLF, so a bare LF throws; the CR is stripped from the returned
					// text.
					if (bytes.Length == 0 || bytes[^1] != '\r') throw new IOException("Invalid HTTP line ending");
					return Encoding.ASCII.GetString(bytes, 0, bytes.Length - 1);
				}
				line.WriteByte(single[0]);
			}
		}

		private async Task CopyBody(Stream source, MemoryStream output, long? length)
		{
			// A declared length that cannot fit fails before any read, so 3 MiB owed after 30 MiB
			// already buffered throws at once; a null length passes.
			if (length > BodyLimit - output.Length) throw new IOException("Response exceeds the size limit");
			var buffer = new byte[8192];
			while (length is null || length > 0)
			{
				// Asks for no more than the bytes still owed, so the CRLF after a chunk stays
				// unread for Line.
				var read = await source.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, length ?? buffer.Length)), token);
				if (read == 0)
				{
					// End of stream is the normal end of an unframed body, but an error while
					// declared bytes remain.
					if (length > 0) throw new EndOfStreamException("Incomplete HTTP response");
					break;
				}
				if (output.Length + read > BodyLimit) throw new IOException("Response exceeds the size limit");
				output.Write(buffer, 0, read);
				if (length is not null) length -= read;
			}
		}

		private async Task<HttpResponseMessage> ReadResponse(HttpRequestMessage request)
		{
			var status = (await Line()).Split(' ', 3);
			// Splitting into three parts keeps the reason phrase, spaces included, in a part that
			// is ignored.
			if (status.Length < 2 || status[0] is not ("HTTP/1.1" or "HTTP/1.0") || !int.TryParse(status[1], NumberStyles.None, CultureInfo.InvariantCulture, out var code) || code < 100 || code > 599 || code == 101)
				throw new IOException("Invalid HTTP status");
			var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			for (string line; (line = await Line()).Length > 0;)
			{
				var separator = line.IndexOf(':');
				if (separator <= 0) throw new IOException("Invalid HTTP header");
				var name = line[..separator];
				var value = line[(separator + 1)..].Trim();
				// Repeated headers are joined in arrival order, so Vary lines "A" and "B" become
				// "A, B".
				headers[name] = headers.TryGetValue(name, out var current) ? current + ", " + value : value;
			}
			// Interim 1xx responses are dropped by recursing to the next status line.
			if (code < 200) return await ReadResponse(request);

			using var body = new MemoryStream();
			// HEAD replies, 204 and 304 carry no body, whatever their framing headers say.
			if (request.Method != HttpMethod.Head && code is not (204 or 304))
			{
				if (headers.TryGetValue("Transfer-Encoding", out var transfer))
				{
					if (!transfer.Equals("chunked", StringComparison.OrdinalIgnoreCase) || headers.ContainsKey("Content-Length")) throw new IOException("Unsupported or ambiguous HTTP framing");
					while (true)
					{
						var sizeLine = await Line();
						// Extensions after ';' are ignored and the size is hex, so "1a;x=y" means
						// 26 bytes.
						if (!long.TryParse(sizeLine.Split(';', 2)[0].Trim(), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var size) || size < 0) throw new IOException("Invalid HTTP chunk size");
						// A zero-size chunk ends the body; trailer lines up to the empty line are
						// read and discarded.
						if (size == 0) { while (await Line() is { Length: > 0 }) { } break; }
						await CopyBody(input, body, size);
						if (await Line() is { Length: > 0 }) throw new IOException("Invalid HTTP chunk ending");
					}
				}
				else if (headers.TryGetValue("Content-Length", out var raw))
				{
					// NumberStyles.None rejects signs and spaces, so a negative length fails here.
					if (!long.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out var length)) throw new IOException("Invalid HTTP content length");
					await CopyBody(input, body, length);
				}
				else await CopyBody(input, body, null);
			}

			var encoded = body.ToArray();
			if (encoded.Length > 0 && headers.TryGetValue("Content-Encoding", out var encoding) && !encoding.Equals("identity", StringComparison.OrdinalIgnoreCase))
			{
				using var raw = new MemoryStream(encoded);
				// "deflate" is read as zlib-wrapped data; a list such as "gzip, br" throws.
				Stream decoder = encoding.ToLowerInvariant() switch
				{
					"gzip" => new GZipStream(raw, CompressionMode.Decompress),
					"deflate" => new ZLibStream(raw, CompressionMode.Decompress),
					"br" => new BrotliStream(raw, CompressionMode.Decompress),
					_ => throw new IOException("Unsupported HTTP content encoding"),
				};
				using var decoded = new MemoryStream();
				using (decoder) await CopyBody(decoder, decoded, null);
				encoded = decoded.ToArray();
			}
			var response = new HttpResponseMessage((HttpStatusCode)code) { Content = new ByteArrayContent(encoded), RequestMessage = request };
			foreach (var header in headers)
				if (!header.Key.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase) && !header.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase) && !header.Key.Equals("Content-Encoding", StringComparison.OrdinalIgnoreCase) && !response.Headers.TryAddWithoutValidation(header.Key, header.Value))
					response.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
			return response;
		}
	}
}
