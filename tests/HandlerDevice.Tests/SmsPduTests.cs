/*
 * Pins the exact PDU hex produced by OutgoingMessage and the fields parsed by IncomingMessage and
 * StatusReportMessage. It covers 7-bit and UCS-2 text, multi-part splitting and status reports.
 * The expected strings are fixed, so any change to encoding, header layout or field order fails
 * here.
 */
using System.Linq;
using SRODL.ClassDefinition.SMS;
using Xunit;

namespace HandlerDevice.Tests
{
    public class SmsPduTests
    {
        [Fact]
        public void GetPDU_SingleMessage_IsAnSmsSubmitWithStatusReportAndNoValidity()
        {
            // o exemplo publicado 0011000B916407281553F80000AA0AE8329BFD4697D9EC37, com relatório pedido
            // (primeiro octeto 21) e sem período de validade
            OutgoingMessage msg = new OutgoingMessage("+46708251358", "hellohello");

            Assert.False(msg.IsBig());
            Assert.Equal("0021000B916407281553F800000AE8329BFD4697D9EC37", msg.GetPDU("", 0, 0));
            // With an SMSC number the PDU gains an SMSC field in front; only that prefix is
            // compared.
            Assert.StartsWith("079153911116161621", msg.GetPDU("+351911616161", 0, 0));
        }

        [Fact]
        public void GetPDU_MultiPartMessage_CarriesTheConcatenationHeaderAndFillBit()
        {
            // 200 letters of the GSM alphabet, more than one 7-bit message holds, so the text
            // needs two parts.
            string text = "";
            for (int i = 0; i < 200; i++)
                text += (char)('a' + i % 26);
            OutgoingMessage msg = new OutgoingMessage("+351912345678", text);

            Assert.True(msg.IsBig());
            Assert.Equal(2, msg.GetNoOfParts());
            // Both parts use reference 0x1234; the last argument chooses which part's PDU is
            // built.
            Assert.Equal("079153911116161661000C915391214365870000A006080412340201" +
                         "61F1985C369FD169F59ADD76BFE171F99C5EB7DFF1797D583C2697CD67745ABD66B7DD6F785C3EA7D7ED" +
                         "777C5E1F168FC965F3199D56AFD96DF71B1E97CFE975FB1D9FD787C56372D97C46A7D56B76DBFD86C7E5" +
                         "737ADD7EC7E7F561F1985C369FD169F59ADD76BFE171F99C5EB7DFF1797D583C2697CD67745ABD66B7DD" +
                         "6F785C3EA7D7ED",
                         msg.GetPDU("+351911616161", 0x1234, 1));
            Assert.Equal("079153911116161661000C9153912143658700003806080412340202777C5E1F168FC965F319" +
                         "9D56AFD96DF71B1E97CFE975FB1D9FD787C56372D97C46A7D56B76DBFD86C7E5",
                         msg.GetPDU("+351911616161", 0x1234, 2));
        }

        [Fact]
        public void GetPDU_TextOutsideTheGsmAlphabet_IsUcs2AndSplitAt70()
        {
            OutgoingMessage msg = new OutgoingMessage("912345678", "Olá €");

            Assert.Equal("002100098119325476F80008" + "0A004F006C00E1002020AC", msg.GetPDU(null, 0, 0));
            // A single € forces UCS-2 for the whole text: 70 UCS-2 characters fill the 140 octets
            // of one message, and 71 need two parts.
            Assert.False(new OutgoingMessage("912345678", new string('€', 70)).IsBig());
            Assert.Equal(2, new OutgoingMessage("912345678", new string('€', 71)).GetNoOfParts());

            // o emoji na fronteira das partes passa inteiro para a segunda
            OutgoingMessage emoji = new OutgoingMessage("912345678", new string('€', 65) + "😀" + new string('€', 66));
            Assert.Equal(3, emoji.GetNoOfParts());
            // Builds part 2 of 3 with reference 1; 0302 is the part count and part number just
            // ahead of the data.
            Assert.EndsWith("0302" + "D83DDE00" + string.Concat(Enumerable.Repeat("20AC", 64)), emoji.GetPDU(null, 1, 2));
        }

        [Fact]
        public void IncomingMessage_PublishedSevenBitDeliver()
        {
            IncomingMessage msg = new IncomingMessage(
                "07917283010010F5040BC87238880900F10000993092516195800AE8329BFD4697D9EC37", 3, "SM");

            Assert.Equal("27838890001", msg.Sender);
            Assert.Equal("hellohello", msg.Text);
            // A plain message carries no concatenation data, so MpRefNo is 0 and MpMemIndex is
            // empty.
            Assert.Equal(0, msg.MpRefNo);
            Assert.Equal("", msg.MpMemIndex);
        }

        [Fact]
        public void IncomingMessage_Ucs2Deliver()
        {
            IncomingMessage msg = new IncomingMessage(
                "0791539111161616040C915391125487680008621110214300000A004F006C00E1002020AC", 1, "SM");

            Assert.Equal("+351921457886", msg.Sender);
            Assert.Equal("Olá €", msg.Text);
        }

        [Fact]
        public void IncomingMessage_PartsOfAConcatenatedMessage()
        {
            IncomingMessage part1 = new IncomingMessage(
                "0791539111161616440C9153911254876800006211102143000011050003A70201A06139BD0CAAB75920", 1, "SM");
            IncomingMessage part2 = new IncomingMessage(
                "0791539111161616440C9153911254876800006211102143000011050003A70202E06139BD0C22BFD373", 2, "SM");

            // Both parts report the same reference, which is how parts of one message are matched.
            Assert.Equal(0xA7, part1.MpRefNo);
            Assert.Equal(part1.MpRefNo, part2.MpRefNo);
            Assert.Equal(2, part1.MpMaxNo);
            Assert.Equal(1, part1.MpSeqNo);
            Assert.Equal(2, part2.MpSeqNo);
            // Each part holds only its own text; this test joins them itself.
            Assert.Equal("Parte um, parte dois", part1.Text + part2.Text);
        }

        [Fact]
        public void StatusReportMessage_RecipientAndStatusWord()
        {
            StatusReportMessage delivered = new StatusReportMessage(
                "079153911116161606050C91539121436587621110214300006211102143000000", 4, "SM");
            StatusReportMessage failed = new StatusReportMessage(
                "079153911116161606050C91539121436587621110214300006211102143000041", 5, "SM");

            Assert.Equal("+351912345678", delivered.Recipient);
            // The three reports differ only in their last octet, which picks the status word.
            Assert.Equal("Entregue", delivered.Text);
            Assert.Equal("Falhou", failed.Text);
            Assert.Equal("Pendente", new StatusReportMessage(
                "079153911116161606050C91539121436587621110214300006211102143000020", 6, "SM").Text);
        }
    }
}
