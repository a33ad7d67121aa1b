/*
 * Derives short lowercase alphanumeric names from an identity by hashing, and checks names for
 * exact length, allowed characters and Windows reserved device names.
 */
using System.Security.Cryptography;
using System.Text;

namespace Telsatec.RimWorld.Shared;

public static class CompactNames
{
    public static bool IsValid(string value, int length)
    {
        if (value.Length != length || !value.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9'))
            return false;

        // The first clause rejects any four-character com or lpt name that ends in a digit,
        // including com0. The list catches con, prn, aux and nul.
        return (value.Length != 4 || ((!value.StartsWith("com") && !value.StartsWith("lpt")) || !char.IsAsciiDigit(value[3]))) &&
               Array.IndexOf(["con", "prn", "aux", "nul", "com1", "com2", "com3", "com4", "com5", "com6", "com7", "com8", "com9", "lpt1", "lpt2", "lpt3", "lpt4", "lpt5", "lpt6", "lpt7", "lpt8", "lpt9"], value) < 0;
    }

    public static string Candidate(string identity, int length, int attempt = 0)
    {
        const string alphabet = "0123456789abcdefghijklmnopqrstuvwxyz";
        // Hashes the identity, a NUL and the attempt number, then maps each of the first length
        // bytes to alphabet[b % 36]; for example, byte 200 gives 'k'. A length above 32 yields
        // only 32 characters.
        return new(SHA256.HashData(Encoding.UTF8.GetBytes(identity + "\0" + attempt)).Take(length).Select(b => alphabet[b % alphabet.Length]).ToArray());
    }
}
