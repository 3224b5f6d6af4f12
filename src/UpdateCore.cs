// 更新用到的公共部分：已装版本、JSON、整份写文件。
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

public static class UpdateCore
{
    /// <summary>
    /// The installed version, as the version file shipped beside the program holds it.
    /// </summary>
    public static string Installed(string root)
    {
        return File.ReadAllText(Path.Combine(root, "version.txt")).Trim();
    }
    public static JavaScriptSerializer Json()
    {
        return new JavaScriptSerializer();
    }
    /// <summary>
    /// The text goes to a temporary file beside the target first and is then moved over it, so a
    /// reader never sees a half-written file.
    /// </summary>
    public static void AtomicText(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        string temp = path + ".tmp";
        File.WriteAllText(temp, text, new UTF8Encoding(false));
        if (File.Exists(path)) File.Replace(temp, path, null);
        else File.Move(temp, path);
    }
}
