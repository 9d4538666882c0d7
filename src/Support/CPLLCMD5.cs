using System;
using System.Security.Cryptography;

namespace SOLNOTEC.Support;

public static class CPLLCMD5
{
    /// <summary>The MD5 hash of data as hex digits.</summary>
    public static string computeHex(byte[] data, bool upperCase)
    {
        string hex = Convert.ToHexString(MD5.HashData(data));
        return upperCase ? hex : hex.ToLowerInvariant();
    }
}
