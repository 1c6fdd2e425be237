// Stand-in for the NiceIO library, over System.IO.
using System.IO;

namespace NiceIO;

public class NPath
{
    readonly string _path;

    public NPath(string path)
    {
        _path = path;
    }

    public NPath MakeAbsolute() => new NPath(Path.GetFullPath(_path));

    public NPath Combine(string part) => new NPath(Path.Combine(_path, part));

    public NPath EnsureParentDirectoryExists()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
        return this;
    }

    /// <summary>
    /// Deletes files only here; NiceIO's DeleteIfExists also removes an existing directory.
    /// </summary>
    public NPath DeleteIfExists()
    {
        File.Delete(_path);
        return this;
    }

    public override string ToString() => _path;
}

public static class Extensions
{
    public static NPath ToNPath(this string path) => new NPath(path);
}
