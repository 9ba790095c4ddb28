namespace LensControlService.Utilities.Wrappers;

/// <summary>
/// The file and directory calls of System.IO, behind an interface that tests can replace.
/// </summary>
public interface IFileSystem
{
    bool FileExists(string path);
    bool DirectoryExists(string path);
    string ReadAllText(string path);
    byte[] ReadAllBytes(string path);
    void WriteAllText(string path, string contents);
    string[] GetFiles(string path);
    string[] GetFiles(string path, string searchPattern);
    string[] GetDirectories(string path);
    IEnumerable<string> EnumerateFiles(string path, string searchPattern);
    string? GetFileName(string? path);
    string? GetDirectoryName(string? path);
    string? GetExtension(string? path);
    string Combine(string first, string second);
    DateTime GetLastWriteTime(string path);
    void DeleteFile(string path);
    void CreateDirectory(string path);
    void DeleteDirectory(string path);
    bool IsDirectoryEmpty(string path);
    void CopyFile(string sourceFileName, string destFileName, bool overwrite);

    /// <summary>
    /// Opens an existing file for reading and writing, shared with no other process.
    /// </summary>
    Stream OpenFile(string path);
    Stream OpenRead(string path);
    bool IsFileEmpty(Stream stream);
    bool IsFileEmpty(string path);
}
