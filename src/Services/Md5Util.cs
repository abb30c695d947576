/*
 * Computes the MD5 of a file's contents, read as a stream, and returns it as a 32-character
 * lowercase hex string.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace EvlaTra.Launcher.Services;

public static class Md5Util
{
    public static string Compute(string path)
    {
        using var md5 = MD5.Create();
        using var fs = File.OpenRead(path);
        var hash = md5.ComputeHash(fs);
        var sb = new StringBuilder(hash.Length * 2);
        foreach (var b in hash)
            sb.Append(b.ToString("x2"));
        return sb.ToString();
    }
}
