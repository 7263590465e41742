/*
 * Checks the pure converters of getHealthCard: hex formatting and parsing, 7-bit packing, and ADN
 * field composition.
 */
using HealthControl;
using Xunit;

public class ConverterTests
{
    [Fact]
    public void HexGroupsFromStartAndReadsBack()
    {
        var bytes = new byte[20];
        for (int i = 0; i < bytes.Length; ++i)
            bytes[i] = (byte)i;
        string hex = getHealthCard.BytesToHex(bytes);
        // Groups hold four bytes and lines hold four groups, so 20 bytes end with a line break
        // before the fifth group; HexToBytes parses that text back.
        Assert.Equal("00010203 04050607 08090A0B 0C0D0E0F\r\n10111213", hex);
        Assert.Equal(bytes, getHealthCard.HexToBytes(hex));
        Assert.Equal("223344", getHealthCard.BytesToHex(new byte[] { 0x11, 0x22, 0x33, 0x44, 0x55 }, 1, 3));
        // A count past the end stops at the last byte: offset 1 with count 9 yields four bytes.
        Assert.Equal("22334455", getHealthCard.BytesToHex(new byte[] { 0x11, 0x22, 0x33, 0x44, 0x55 }, 1, 9));
    }

    [Fact]
    public void Gsm7BitEncodesAndDecodes()
    {
        var packed = new byte[] { 0xE8, 0x32, 0x9B, 0xFD, 0x46, 0x97, 0xD9, 0xEC, 0x37 };
        // Ten 7-bit characters fill 70 bits, rounded up to nine bytes.
        Assert.Equal(packed, getHealthCard.Encode7bit("hellohello"));
        Assert.Equal("hellohello", getHealthCard.Decode7bit(packed, 0, 10));
        Assert.Null(getHealthCard.Encode7bit(""));
    }

    [Fact]
    public void AdnRecordsHoldNameAndNumber()
    {
        Assert.Equal("416C696365FFFFFFFFFFFFFFFFFFFFFF06819021436587FFFFFFFFFFFFFFFFFF", getHealthCard.ComposeADN("Alice", "0912345678"));
        Assert.Equal("80738B5C0F660E".PadRight(32, 'F'), getHealthCard.ComposeADNName("王小明"));
        Assert.Equal("810AE76162636465666768698B".PadRight(32, 'F'), getHealthCard.ComposeADNName("abcdefghi王"));
        Assert.Equal(new string('F', 32), getHealthCard.ComposeADNNumber("abc"));
    }
}
