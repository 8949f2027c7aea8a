// Part of the account server stand-in (see AccountServer.cs): time-based one-time passwords per RFC 6238
// (HMAC-SHA1, 30-second steps, 6 digits) with base32 secrets as authenticator apps read them.
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Clementine.Stubs.AccountServer;

public static class Totp
{
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    public static string Compute(string base32Secret, DateTimeOffset time)
    {
        Span<byte> counter = stackalloc byte[8];
        BinaryPrimitives.WriteInt64BigEndian(counter, time.ToUnixTimeSeconds() / 30);
        var hash = HMACSHA1.HashData(Base32Decode(base32Secret), counter);
        var offset = hash[^1] & 0x0F;
        var binary = BinaryPrimitives.ReadInt32BigEndian(hash.AsSpan(offset)) & 0x7FFFFFFF;
        return (binary % 1_000_000).ToString("D6");
    }

    /// <summary>Accepts the current step and one step either side, for clock drift.</summary>
    public static bool Verify(string base32Secret, string? code)
        => code is { Length: 6 } && Enumerable.Range(-1, 3).Any(step => Compute(base32Secret, DateTimeOffset.UtcNow.AddSeconds(step * 30)) == code);

    public static string Base32Encode(byte[] data)
    {
        var chars = new char[(data.Length * 8 + 4) / 5];
        for (var i = 0; i < chars.Length; i++)
        {
            var bit = i * 5;
            var value = (data[bit / 8] << 8 | (bit / 8 + 1 < data.Length ? data[bit / 8 + 1] : 0)) >> (11 - bit % 8) & 0x1F;
            chars[i] = Alphabet[value];
        }
        return new string(chars);
    }

    private static byte[] Base32Decode(string text)
    {
        var bits = string.Concat(text.TrimEnd('=').ToUpperInvariant().Select(c => Convert.ToString(Alphabet.IndexOf(c), 2).PadLeft(5, '0')));
        return Enumerable.Range(0, bits.Length / 8).Select(i => Convert.ToByte(bits.Substring(i * 8, 8), 2)).ToArray();
    }
}
