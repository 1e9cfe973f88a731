using System.Security.Cryptography;

namespace Galvaza.Shared.Generic;

public static class BigRandomGenerator
{
    /// <summary>
    /// Returns the given number of cryptographically random bytes as lowercase hexadecimal text.
    /// </summary>
    public static string RandomBytes(int numberOfBytes)
        => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(numberOfBytes));
}
