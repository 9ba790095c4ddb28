/*
 * Implements IFileSystem by passing each call straight to File, Directory, Path or FileInfo, so
 * their exceptions reach the caller unchanged. It holds no state, so one instance can serve the
 * whole process.
 */
namespace LensControlService.Utilities.Wrappers;

public class FileSystem : IFileSystem
{
    public bool FileExists(string path) => File.Exists(path);
    public bool DirectoryExists(string path) => Directory.Exists(path);
    public string ReadAllText(string path) => File.ReadAllText(path);
    public byte[] ReadAllBytes(string path) => File.ReadAllBytes(path);
    public void WriteAllText(string path, string contents) => File.WriteAllText(path, contents);
    public string[] GetFiles(string path) => Directory.GetFiles(path);
    public string[] GetFiles(string path, string searchPattern) => Directory.GetFiles(path, searchPattern);
    public string[] GetDirectories(string path) => Directory.GetDirectories(path);
    public IEnumerable<string> EnumerateFiles(string path, string searchPattern) => Directory.EnumerateFiles(path, searchPattern);
    public string? GetFileName(string? path) => Path.GetFileName(path);
    public string? GetDirectoryName(string? path) => Path.GetDirectoryName(path);
    public string? GetExtension(string? path) => Path.GetExtension(path);
    public string Combine(string first, string second) => Path.Combine(first, second);
    public DateTime GetLastWriteTime(string path) => File.GetLastWriteTime(path);
    public void DeleteFile(string path) => File.Delete(path);
    public void CreateDirectory(string path) => Directory.CreateDirectory(path);
    /// <summary>
    /// Deletes recursively, so all the files and subdirectories go with it.
    /// </summary>
    public void DeleteDirectory(string path) => Directory.Delete(path, true);
    /// <summary>
    /// Stops at the first entry, file or subdirectory alike. A missing directory throws instead of
    /// counting as empty.
    /// </summary>
    public bool IsDirectoryEmpty(string path) => !Directory.EnumerateFileSystemEntries(path).Any();
    public void CopyFile(string sourceFileName, string destFileName, bool overwrite) => File.Copy(sourceFileName, destFileName, overwrite);
    /// <summary>
    /// FileShare.None shuts out every other open until the stream is disposed. FileMode.Open throws
    /// if the file is missing.
    /// </summary>
    public Stream OpenFile(string path) => new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
    public Stream OpenRead(string path) => File.OpenRead(path);
    public bool IsFileEmpty(Stream stream) => stream.Length == 0;
    /// <summary>
    /// Reads the length from the file's metadata without opening it.
    /// </summary>
    public bool IsFileEmpty(string path) => new FileInfo(path).Length == 0;
}
