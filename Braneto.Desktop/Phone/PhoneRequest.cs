namespace Braneto.Desktop.Phone;

// One parsed request: the line, the headers, and the body's raw bytes.
internal sealed record PhoneRequest(string Method, string Path, Dictionary<string, string> Headers, byte[] Body);
