/*
 * Drives getHealthCard through reader lists written to winscard.txt: each test first writes the
 * lines, then establishes a context into the shared static ContextHandle, connects to a reader and
 * sends commands whose responses and status words are checked. Because that state is static,
 * Readers must run before Establish, and Connect relies on both.
 */
using System;
using System.IO;
using HealthControl;
using Xunit;

// One class: getHealthCard keeps its state in statics. The stand-in reads winscard.txt in the working directory.
public class CardTests
{
    const string Empty = "Reader 0";
    const string T1Card = "Reader 1|NHI IC Card|T1|000012345678|CHEN TA-WEN|A123456789|0750101|M|1100601";
    const string T0Card = "Reader 1|SIM|T0|000012345678|CHEN TA-WEN|A123456789|0750101|M|1100601";
    const string SelectNhi = "00A4040010D1580000010000000000000000001100";
    const string SelectOther = "00A4040010D1580000010000000000000000009900";

    /// <summary>
    /// Overwrites the file on each call; with no arguments it leaves the file empty, which the
    /// no-card test expects to fail.
    /// </summary>
    static void Readers(params string[] lines) => File.WriteAllLines("winscard.txt", lines);

    static void Establish(string card)
    {
        Readers(Empty, card);
        getHealthCard.SCardEstablishContext(getHealthCard.SCARD_SCOPE_USER, IntPtr.Zero, IntPtr.Zero, ref getHealthCard.ContextHandle);
    }

    static void Connect(string card)
    {
        Establish(card);
        Assert.Equal(0, getHealthCard.ConnectCard("Reader 1"));
    }

    static void AssertRecord(byte[] record)
    {
        // A record is 57 bytes, with the 10-character ID at offset 32.
        Assert.Equal(57, record.Length);
        Assert.Equal("A123456789", System.Text.Encoding.ASCII.GetString(record, 32, 10));
    }

    [Fact]
    public void GetCardPidReadsTheIdFromTheReaderHoldingTheCard()
    {
        Readers(Empty, T1Card);
        Assert.Equal("A123456789", new getHealthCard().getCardPid());
    }

    [Fact]
    public void GetCardPidFailsWithoutACard()
    {
        Readers();
        // An empty file fails with this code, and a reader line with no card fields fails too.
        Assert.Equal("Error #8010002E", Assert.Throws<Exception>(() => new getHealthCard().getCardPid()).Message);
        Readers(Empty, "Reader 1");
        Assert.Throws<Exception>(() => new getHealthCard().getCardPid());
    }

    [Fact]
    public void GetTodayDateStringIsTodayAtMidnight()
    {
        var today = DateTime.Today;
        Assert.Equal($"{today.Year:D4}/{today.Month:D2}/{today.Day:D2} 00:00:00", new getHealthCard().GetTodayDateString());
    }

    [Fact]
    public void ReaderHelpersListAndConnect()
    {
        Establish(T1Card);
        Assert.Equal(new[] { Empty, "Reader 1" }, getHealthCard.ListReaders());
        Assert.Equal(new[] { "NHI IC Card" }, getHealthCard.ListCards());
        // Connecting to a reader without a card throws rather than returning a code.
        Assert.Equal("Error #80100069", Assert.Throws<Exception>(() => getHealthCard.ConnectCard(Empty)).Message);
        Assert.Equal(0, getHealthCard.ConnectCard("Reader 1"));
        Assert.Equal(0, getHealthCard.DisconnectCard());
    }

    [Fact]
    public void TransmitApduReadsTheRecordAndChecksTheStatusWord()
    {
        Connect(T1Card);
        // Selects first, so the following read returns the record.
        getHealthCard.TransmitAPDU(SelectNhi);
        AssertRecord(getHealthCard.TransmitAPDU("00CA1100020000"));
        // SW12 keeps the status word of the last exchange.
        Assert.Equal(0x9000, getHealthCard.SW12);
        // With true, a failing status word becomes an exception carrying it in parentheses.
        Assert.Equal("(6A82) Error.", Assert.Throws<Exception>(() => getHealthCard.TransmitAPDU(SelectOther, true)).Message);
    }

    [Fact]
    public void TransmitSimGetsTheResponseOfAT0Card()
    {
        Connect(T0Card);
        Assert.True(getHealthCard.TransmitSIM("A0A4040010D1580000010000000000000000001100", true));
        Assert.True(getHealthCard.TransmitSIM("A0CA1100020000", true));
        AssertRecord(getHealthCard.RecvBuffer);
        // Each transmit method words its failure message differently.
        Assert.Equal("(6D00)unknown instruction code given in the command",
            Assert.Throws<Exception>(() => getHealthCard.TransmitSIM("A0B0000000", true)).Message);
    }

    [Fact]
    public void TransmitNfcGetsTheResponseOfAT0Card()
    {
        Connect(T0Card);
        // A T0 card is also read through TransmitNFC, with the response left in RecvBuffer.
        getHealthCard.TransmitNFC(SelectNhi, true);
        getHealthCard.TransmitNFC("00CA1100020000", true);
        AssertRecord(getHealthCard.RecvBuffer);
        Assert.Equal("error(6A82)", Assert.Throws<Exception>(() => getHealthCard.TransmitNFC(SelectOther, true)).Message);
    }
}
