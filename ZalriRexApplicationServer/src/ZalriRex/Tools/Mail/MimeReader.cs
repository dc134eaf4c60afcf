/*
 * Turns a raw mail text into a BaseMailItem. Read splits the headers from the body, decodes
 * encoded words in every header, and fills the sender, receivers, subject and date. ReadPart then
 * walks the body, recursing into each multipart part, and decodes every leaf by its transfer
 * encoding. The first unattached text/plain and text/html leaves become the two bodies, and every
 * other leaf becomes an attachment. Raw octets travel as Latin-1 characters, so each character
 * maps back to one byte before the part's own charset is applied.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Net.Mime;
using System.Text;
using System.Text.RegularExpressions;

namespace ZalriRex.Tools.Mail
{
	/// <summary>
	/// Reads a mail as fetched (RFC 5322 with MIME, its octets as Latin-1 characters): headers, sender,
	/// receivers, date, subject, the text and HTML bodies, and the other parts as attachments.
	/// </summary>
	internal static class MimeReader
	{
		private static readonly Encoding s_Latin1 = Encoding.GetEncoding(28591);
		/// <summary>
		/// The groups are the charset, B or Q, and the encoded text. Whitespace that lies between
		/// two encoded words is consumed, so adjacent words join without a space.
		/// </summary>
		private static readonly Regex s_EncodedWord = new Regex(@"=\?([^?]+)\?([BbQq])\?([^?]*)\?=(\s+(?==\?))?");

		public static BaseMailItem Read(IMailContext context, string raw)
		{
			BaseMailItem item = new BaseMailItem(context);
			string body;
			NameValueCollection headers = ReadHeaders(raw, out body);

			// Stores every header decoded; the raw values remain in headers for the fields parsed
			// below.
			foreach (string name in headers.AllKeys)
				item.Headers[name] = Decode(headers[name]);

			if (headers["From"] != null)
				item.From = new BaseMailAddress(Decode(headers["From"]));

			// Receivers are split on commas outside quotes. An absent To header yields one
			// receiver with empty text and a null Address.
			foreach (string receiver in SplitAddresses(Decode(headers["To"] ?? "")))
				item.To.Add(new BaseMailAddress(receiver));

			item.Subject = Decode(headers["Subject"] ?? "");
			item.SendTime = ReadDate(headers["Date"]);
			ReadPart(item, headers, body);
			return item;
		}

		private static NameValueCollection ReadHeaders(string text, out string body)
		{
			NameValueCollection headers = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
			// The headers end at the first blank line; without one, the whole text is headers and
			// the body is empty.
			int end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
			string head = end < 0 ? text : text.Substring(0, end);
			body = end < 0 ? "" : text.Substring(end + 4);

			// Continuation lines, a CRLF followed by a space or tab, are joined first, so a folded
			// header reads as one line. Lines without a colon, or starting with one, are ignored,
			// and a repeated header keeps only its last value.
			foreach (string line in Regex.Replace(head, @"\r\n(?=[ \t])", "").Split(new [] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
			{
				int colon = line.IndexOf(':');

				if (colon > 0)
					headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
			}

			return headers;
		}

		private static void ReadPart(BaseMailItem item, NameValueCollection headers, string body)
		{
			ContentType type = ReadContentType(headers["Content-Type"]);

			// A multipart without a boundary is handled as a single leaf.
			if (type.MediaType.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(type.Boundary))
			{
				// The text before the first boundary is parts[0] and is skipped. A piece starting
				// with "--" follows the closing boundary and ends the loop.
				string [] parts = body.Split(new [] { "--" + type.Boundary }, StringSplitOptions.None);

				for (int index = 1; index < parts.Length; index++)
				{
					if (parts[index].StartsWith("--", StringComparison.Ordinal))
						break;

					// The boundary line's end, then the part's headers (none when a blank line comes first).
					string part = parts[index].Substring(Math.Max(0, parts[index].IndexOf("\r\n", StringComparison.Ordinal) + 2));
					string partBody;
					NameValueCollection partHeaders;

					// A part with no headers starts with the blank line itself, and
					// ReadContentType then treats it as text/plain.
					if (part.StartsWith("\r\n", StringComparison.Ordinal))
					{
						partHeaders = new NameValueCollection();
						partBody = part.Substring(2);
					}
					else
					{
						partHeaders = ReadHeaders(part, out partBody);
					}

					// The CRLF before the next boundary belongs to the boundary and is cut off.
					// For example, the piece "\r\nH: v\r\n\r\nx\r\n" yields header H and body "x".
					ReadPart(item, partHeaders, partBody.EndsWith("\r\n", StringComparison.Ordinal) ? partBody.Substring(0, partBody.Length - 2) : partBody);
				}

				return;
			}

			byte [] content = DecodeTransfer(headers["Content-Transfer-Encoding"], body);
			string disposition = headers["Content-Disposition"];
			// A filename in the disposition, or else the content type's name parameter, makes even
			// inline text an attachment.
			string name = Parameter(disposition, "filename") ?? type.Name;
			bool attached = (disposition != null && disposition.TrimStart().StartsWith("attachment", StringComparison.OrdinalIgnoreCase)) || name != null;

			// Only the first plain and the first HTML body are kept, and later ones become
			// attachments. Each attachment gets a new random id, and a missing disposition is
			// recorded as inline.
			if (!attached && type.MediaType.Equals("text/plain", StringComparison.OrdinalIgnoreCase) && item.TextBody == null)
				item.TextBody = Charset(type.CharSet).GetString(content);
			else if (!attached && type.MediaType.Equals("text/html", StringComparison.OrdinalIgnoreCase) && item.HtmlBody == null)
				item.HtmlBody = Charset(type.CharSet).GetString(content);
			else
				item.Attachments.Add(new BaseMailAttachment
				{
					AttachmentId = Guid.NewGuid().ToString("N"),
					Name = name == null ? null : Decode(name),
					Disposition = disposition == null ? "inline" : disposition.Split(';')[0].Trim(),
					ContentType = type.MediaType,
					Content = content,
				});
		}

		private static ContentType ReadContentType(string value)
		{
			try
			{
				// A missing Content-Type means text/plain; an unparsable one becomes
				// application/octet-stream and so ends up an attachment.
				return new ContentType(string.IsNullOrEmpty(value) ? "text/plain" : value);
			}
			catch (FormatException)
			{
				return new ContentType("application/octet-stream");
			}
		}

		private static string Parameter(string header, string name)
		{
			// Matches name=value after a ';', quoted or not. Group 2 holds a quoted value without
			// its quotes, and group 1 holds a bare value.
			Match match = header == null ? Match.Empty : Regex.Match(header, ";\\s*" + name + "\\s*=\\s*(\"([^\"]*)\"|[^;\\s]+)", RegexOptions.IgnoreCase);
			return match.Success ? (match.Groups[2].Success ? match.Groups[2].Value : match.Groups[1].Value) : null;
		}

		private static byte [] DecodeTransfer(string encoding, string body)
		{
			switch ((encoding ?? "").Trim().ToLowerInvariant())
			{
				case "base64":
					// Characters outside the base64 alphabet, such as line breaks, are removed
					// before decoding.
					return Convert.FromBase64String(Regex.Replace(body, @"[^A-Za-z0-9+/=]", ""));
				case "quoted-printable":
					// Soft line breaks ("=" at the end of a line) are removed so the encoded lines
					// join again.
					return QuotedPrintable(Regex.Replace(body, "=\r\n", ""));
				default:
					// Any other or absent encoding turns the characters back into bytes through
					// Latin-1.
					return s_Latin1.GetBytes(body);
			}
		}

		private static byte [] QuotedPrintable(string text)
		{
			MemoryStream bytes = new MemoryStream();

			for (int index = 0; index < text.Length; index++)
			{
				int value;

				// An "=" followed by two hex digits becomes that byte and skips two characters, so
				// "=3D" gives 0x3D. Anything else, including a lone "=", is written as its own
				// byte.
				if (text[index] == '=' && index + 2 < text.Length && int.TryParse(text.Substring(index + 1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value))
				{
					bytes.WriteByte((byte) value);
					index += 2;
				}
				else
				{
					bytes.WriteByte((byte) text[index]);
				}
			}

			return bytes.ToArray();
		}

		private static Encoding Charset(string name)
		{
			try
			{
				// An empty or unknown charset falls back to Latin-1.
				return string.IsNullOrEmpty(name) ? s_Latin1 : Encoding.GetEncoding(name);
			}
			catch (ArgumentException)
			{
				return s_Latin1;
			}
		}

		/// <summary>Decodes RFC 2047 words (=?charset?B|Q?...?=) of a header.</summary>
		private static string Decode(string value)
		{
			return s_EncodedWord.Replace(value, match =>
			{
				string text = match.Groups[3].Value;
				// Q encoding writes spaces as "_", so these are turned back before the
				// quoted-printable step.
				byte [] bytes = match.Groups[2].Value.ToUpperInvariant() == "B" ? Convert.FromBase64String(text) : QuotedPrintable(text.Replace('_', ' '));
				return Charset(match.Groups[1].Value).GetString(bytes);
			});
		}

		private static string [] SplitAddresses(string value)
		{
			// Splits on a comma only when an even number of quotes follows it, which keeps quoted
			// names whole: "\"Doe, J\" <j@x>, k@y" gives two addresses.
			return Regex.Split(value, ",(?=(?:[^\"]*\"[^\"]*\")*[^\"]*$)");
		}

		private static DateTime ReadDate(string value)
		{
			DateTimeOffset date;

			// Strips a leading weekday such as "Tue," and a trailing comment such as "(UTC)"
			// before parsing, and converts the result to local time. A missing or unparsable date
			// gives the current time.
			if (value != null && DateTimeOffset.TryParse(Regex.Replace(value, @"^\s*\w+,|\s*\([^)]*\)\s*$", "").Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out date))
				return date.LocalDateTime;

			return DateTime.Now;
		}
	}
}
