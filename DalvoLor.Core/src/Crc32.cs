/// <summary>
/// Builds once, in the static constructor, a 256-entry CRC-32 lookup table holding each byte
/// value's remainder.
/// </summary>
public static class Crc32
{
    private static uint[] table;
    static Crc32()
    {
        table = new uint[256];
        for (int e = 0; e < table.Length; e++)
        {
            uint b = (uint)e;
            for (int f = 0; f < 8; f++)
            {
                if ((b & 1) == 1)
                {
                    // 0xEDB88320 is the bit-reversed standard CRC-32 polynomial, so bits are
                    // processed least-significant first.
                    b = (b >> 1) ^ 0xEDB88320u;
                }
                else
                {
                    b >>= 1;
                }
            }
            table[e] = b;
        }
    }
}
