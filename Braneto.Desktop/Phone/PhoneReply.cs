/*
 * Carries one HTTP answer: status, media type, body bytes, and optional raw header lines ending in
 * CRLF.
 */
using System.Net;

namespace Braneto.Desktop.Phone;

internal readonly record struct PhoneReply(HttpStatusCode Status, string Type, byte[] Content, string Extra = "");
