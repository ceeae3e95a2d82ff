using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace FenraTia;

public static class HwidManager
{
    /// <summary>
    /// A SHA-256 hex of identifiers of this machine, the same from call to call and from launch
    /// to launch.
    /// </summary>
    public static string GetHwid()
    {
        var ids = $"{Environment.MachineName}|{Environment.ProcessorCount}|{RuntimeInformation.OSArchitecture}|{Environment.OSVersion.Platform}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(ids)));
    }
}
