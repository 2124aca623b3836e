/*
 * Creates multiplayer identities. The name comes from an MD5 hash over the machine's
 * DigitalProductId registry bytes, the user name and a time-based suffix; the signature comes from
 * an MD5 hash of that name. Both hashes are printed as four 8-digit hex groups joined by dashes.
 */
using System;
using System.Text;

namespace GameLauncher.Services.Accounts;

public static class FreelancerAccountGenerator
{
    public static string GenerateMpAccountName()
    {
        var dp = ReadDigitalProductId();
        // Non-ASCII characters in the user name become '?' under ASCII encoding.
        var userNameBytes = Encoding.ASCII.GetBytes(Environment.UserName);
        var extraBytes = Encoding.ASCII.GetBytes(GetExtra());

        var total = dp.Length + userNameBytes.Length + extraBytes.Length;
        // Small inputs go on the stack and larger ones on the heap; either way the three parts sit
        // back to back in that order.
        Span<byte> buffer = total <= 512 ? stackalloc byte[total] : new byte[total];

        dp.CopyTo(buffer);
        userNameBytes.CopyTo(buffer[dp.Length..]);
        extraBytes.CopyTo(buffer[(dp.Length + userNameBytes.Length)..]);

        Span<byte> hash = stackalloc byte[16];
        System.Security.Cryptography.MD5.HashData(buffer, hash);
        return FormatHash(hash);
    }

    public static string GenerateMpAccountNameSig(string name)
    {
        // The signature depends only on the name text, so the same name always gives the same
        // signature.
        var raw = MD5Bytes(Encoding.ASCII.GetBytes(name));
        return FormatHash(raw);
    }

    public static (string Name, string Sig) GeneratePair()
    {
        var name = GenerateMpAccountName();
        var sig = GenerateMpAccountNameSig(name);
        return (name, sig);
    }

    /// <summary>
    /// Reads the 16 bytes as four unsigned 32-bit words in machine byte order; on a little-endian
    /// machine, bytes 01 00 00 00 become "00000001".
    /// </summary>
    private static string FormatHash(ReadOnlySpan<byte> hash)
    {
        uint d1 = BitConverter.ToUInt32(hash);
        uint d2 = BitConverter.ToUInt32(hash.Slice(4));
        uint d3 = BitConverter.ToUInt32(hash.Slice(8));
        uint d4 = BitConverter.ToUInt32(hash.Slice(12));
        return $"{d1:x8}-{d2:x8}-{d3:x8}-{d4:x8}";
    }

    /// <summary>
    /// Two tick counts joined as decimal text, so names made at different moments usually differ;
    /// calls within the same millisecond can repeat a name.
    /// </summary>
    private static string GetExtra()
    {
        uint v1 = unchecked((uint)Environment.TickCount);
        uint v2 = unchecked((uint)Environment.TickCount64);
        return $"{v1}{v2}";
    }

    private static byte[] MD5Bytes(byte[] data)
    {
        return System.Security.Cryptography.MD5.HashData(data);
    }

    /// <summary>
    /// Tries the second registry path only when the first yields nothing, and throws if neither
    /// does.
    /// </summary>
    private static byte[] ReadDigitalProductId()
    {
        return ReadDigitalProductIdFromPath(@"Software\Microsoft\Windows\CurrentVersion")
            ?? ReadDigitalProductIdFromPath(@"Software\Microsoft\Windows NT\CurrentVersion")
            ?? throw new InvalidOperationException("DigitalProductId not found in the registry.");
    }

    internal static byte[]? ReadDigitalProductIdFromPath(string path)
    {
        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(path);
        // Null when the key is missing or the value is not a byte array.
        return key?.GetValue("DigitalProductId") as byte[];
    }
}
