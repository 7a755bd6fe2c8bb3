using System.IO;

/// <summary>
/// Unwraps the stream of the hidden string table. The table's encoding is not part of this source:
/// the stream is handed on as it is, and nothing is decoded.
/// </summary>
internal static class StreamWrapper
{
    public static Stream mg(Stream stream) => stream;
}
