// Built for net48 only (Messages.csproj): the .NET members that the shared files call and .NET
// Framework lacks, each doing the same work with what .NET Framework has. Internal, so the tray's
// own compat file does not clash with these.
using System.Collections.Concurrent;
using System.Text;

internal static class Net48Compat
{
    extension(File)
    {
        public static async Task WriteAllTextAsync(string path, string? contents, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // UTF-8 without a byte order mark, as on .NET.
            using var writer = new StreamWriter(path, false, new UTF8Encoding(false));
            await writer.WriteAsync(contents);
        }

        public static async Task<string> ReadAllTextAsync(string path, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var reader = new StreamReader(path, Encoding.UTF8, true);
            return await reader.ReadToEndAsync();
        }
    }

    extension(Enum)
    {
        public static T Parse<T>(string value) where T : struct, Enum => (T)Enum.Parse(typeof(T), value);
    }

    public static bool Remove<TKey, TValue>(this ConcurrentDictionary<TKey, TValue> dictionary, TKey key, out TValue value)
        => dictionary.TryRemove(key, out value);

    public static Task<int> ReadAsync(this Stream stream, byte[] buffer, CancellationToken cancellationToken)
        => stream.ReadAsync(buffer, 0, buffer.Length, cancellationToken);

    public static string[] Split(this string text, char separator, StringSplitOptions options)
        => text.Split(new[] { separator }, options);
}
