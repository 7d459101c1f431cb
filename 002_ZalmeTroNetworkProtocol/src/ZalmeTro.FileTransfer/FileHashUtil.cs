/*
 * Computes a SHA-256 digest of a file's contents or of a byte array and returns it as 64 lowercase
 * hex characters.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace ZalmeTro.FileTransfer;

public static class FileHashUtil
{
    public static string ComputeSHA256(string filePath)
    {
        using var sha = SHA256.Create();
        using var stream = File.OpenRead(filePath);
        var hash = sha.ComputeHash(stream);
        // BitConverter yields dash-separated uppercase pairs, and stripping the dashes and
        // lowering the case makes both overloads give matching text.
        return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
    }

    public static string ComputeSHA256(byte[] data)
    {
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(data);
        return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
    }
}
