using System.Text;

namespace ZenriVel.DotNetShared;

public static class TextUtils
{
    /// <summary>
    /// Turns hex text such as "0A1F" into bytes; throws FormatException on an odd length or a
    /// character that is not a hex digit.
    /// </summary>
    public static byte[] HexStringToByteArray(string hex)
    {
        if (hex is null)
            throw new ArgumentNullException(nameof(hex));
        if (hex.Length % 2 != 0)
            throw new FormatException("Hex text must have an even length");

        byte[] bytes = new byte[hex.Length / 2];
        for (int i = 0; i < bytes.Length; i++)
        {
            bytes[i] = (byte)((HexDigit(hex[2 * i]) << 4) | HexDigit(hex[2 * i + 1]));
        }
        return bytes;
    }

    /// <summary>
    /// Upper-case hex text of count bytes from start (fewer when the array ends first), with the
    /// separator between bytes.
    /// </summary>
    public static string ByteArrayToHexString(byte[] bytes, string separator = "", int start = 0, int count = int.MaxValue)
    {
        int end = start + Math.Min(count, bytes.Length - start);
        var sb = new StringBuilder();
        for (int i = start; i < end; i++)
        {
            if (i > start)
                sb.Append(separator);
            sb.Append(bytes[i].ToString("X2"));
        }
        return sb.ToString();
    }

    private static int HexDigit(char c) => c switch
    {
        >= '0' and <= '9' => c - '0',
        >= 'A' and <= 'F' => c - 'A' + 10,
        >= 'a' and <= 'f' => c - 'a' + 10,
        _ => throw new FormatException($"'{c}' is not a hex digit"),
    };
}
