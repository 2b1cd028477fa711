using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace BPOS1Lib.Tests
{
    // Each test drives POS against its own stand-in terminal (stubs/Terminal) on a free loopback port,
    // with its own receipts folder. The tests stay in this one class, so that they run one after another:
    // POS fills a static list of response codes in its constructor.
    public class POSTests : IDisposable
    {
        readonly Process terminal;
        readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
        readonly POS pos;

        public POSTests()
        {
            // Port 0 makes the OS choose a free loopback port; the listener is stopped again so
            // the terminal process can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
            listener.Stop();
            terminal = Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Terminal.exe"), port)
            { UseShellExecute = false, RedirectStandardOutput = true });
            // Reading the first line waits until the terminal is listening, so POS does not
            // connect before the port is bound.
            terminal.StandardOutput.ReadLine(); // "Terminal listening on ..."
            Directory.CreateDirectory(folder);
            pos = new POS(folder, "127.0.0.1", port);
        }

        public void Dispose()
        {
            // The culture theory sets the default for new threads; resetting it keeps later tests
            // from running in that culture.
            CultureInfo.DefaultThreadCurrentCulture = null;
            // The unreachable-terminal test kills the process itself, so it may already have
            // exited here.
            if (!terminal.HasExited) terminal.Kill();
            Directory.Delete(folder, true);
        }

        // POS joins its paths with '\': on Windows the receipt is in a subfolder, elsewhere the file's name holds it.
        string Receipt(string kind) => File.ReadAllText(Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Single(f => f.Contains(kind + @"\receipt_")));

        /// <summary>
        /// Single throws unless exactly one file in the folder matches the log pattern.
        /// </summary>
        string Log() => File.ReadAllText(Directory.GetFiles(folder, "*log_*").Single());

        [Fact]
        public async Task Purchase_IsApprovedWithReceiptAndLoggedWithMaskedPan()
        {
            string printed = null;
            pos.PrintOnRro += (text, text2) => printed = text;
            await pos.Purchase(1500);
            Assert.Equal(0u, pos.PosStatus.ResponseCode);
            Assert.Equal(1500u, pos.PosStatus.Amount);
            string receipt = Receipt("Receipts");
            Assert.Contains("RRN: " + pos.PosStatus.rrn, receipt);
            Assert.Equal(receipt, printed);
            // The masked form keeps the first six and last four digits of the test card.
            Assert.Contains("\"pan\":\"411111******1111\"", Log());
            Assert.DoesNotContain("4111111111111111", Log());
        }

        [Fact]
        public async Task Void_CancelsTheInvoice()
        {
            await pos.Purchase(1500);
            await pos.Void(pos.PosStatus.InvoiceNum, 1);
            Assert.Equal(0u, pos.PosStatus.ResponseCode);
            Assert.Contains("СКАСУВАННЯ", Receipt("Voids"));
            await pos.XBalance();
            // A voided purchase leaves the debit totals and is counted in the cancelled totals.
            Assert.Equal(0u, pos.PosStatus.TotalsDebitNum);
            Assert.Equal(1500u, pos.PosStatus.TotalsCancelledAmt);
        }

        [Fact]
        public async Task Void_OfAnInvoiceNotInTheBatch_IsDeclined()
        {
            await pos.Void(99, 1);
            Assert.Equal(4, pos.PosStatus.LastErrorCode);
            Assert.Equal(25u, pos.PosStatus.ResponseCode);
        }

        [Fact]
        public async Task Refund_WritesReceiptNamingTheOriginalRrn()
        {
            await pos.Refund(700, 1, "261210000001");
            Assert.Equal(700u, pos.PosStatus.Amount);
            Assert.Contains("RRN ОПЛАТИ: 261210000001", Receipt("Refunds"));
        }

        [Fact]
        public async Task XBalance_GivesTheBatchTotals()
        {
            await pos.Purchase(1500);
            await pos.XBalance();
            Assert.Equal(1u, pos.PosStatus.TotalsDebitNum);
            Assert.Equal(1500u, pos.PosStatus.TotalsDebitAmt);
            Assert.Contains("X-ЗВІТ", Receipt("XBalances"));
        }

        [Fact]
        public async Task ZBalance_SettlesAndStartsANewBatch()
        {
            await pos.Purchase(1500);
            await pos.ZBalance(1);
            Assert.Equal(1500u, pos.PosStatus.TotalsDebitAmt);
            Assert.Contains("Z-ЗВІТ", Receipt("ZBalances"));
            await pos.GetTxnNum();
            // Settlement empties the batch, so the transaction count starts again from zero.
            Assert.Equal(0u, pos.PosStatus.TxnNum);
        }

        [Fact]
        public async Task ZBalance_WithTheTerminalUnreachable_ReportsTheFailedConnectionAndSettlesNothing()
        {
            // WaitForExit makes sure the port is closed before ZBalance tries to connect.
            terminal.Kill();
            terminal.WaitForExit();
            bool? connected = null;
            // connectionState(false) comes just before the MessageBox, which needs a display: stop there.
            pos.connectionState += c => { connected = c; if (!c) throw new OperationCanceledException(); };
            // The exception thrown from the connectionState handler propagates out of ZBalance and
            // stops it before a Z report is written.
            await Assert.ThrowsAsync<OperationCanceledException>(() => pos.ZBalance(1));
            Assert.False(connected);
            Assert.DoesNotContain(Directory.GetFiles(folder, "*", SearchOption.AllDirectories), f => f.Contains("ZBalances"));
        }

        [Fact]
        public async Task GetTerminalInfo_ChecksTheHostLinkAndLogsTerminalInfo()
        {
            await pos.GetTerminalInfo();
            Assert.Equal(0u, pos.PosStatus.ResponseCode);
            Assert.Equal("T0000001", pos.PosStatus.TerminalID);
            Assert.Contains("{\"TerminalID\":\"T0000001\"", Log());
        }

        [Fact]
        public async Task CheckConnection_ReportsConnectedWithBatchTotals()
        {
            await pos.Purchase(1500);
            bool? connected = null;
            pos.connectionState += c => connected = c;
            await pos.CheckConnection();
            Assert.True(connected);
            Assert.Equal(1500u, pos.PosStatus.TotalsDebitAmt);
            Assert.Contains("{\"TerminalID\":\"T0000001\"", Log());
        }

        [Fact]
        public async Task GetTxnNum_CountsTheBatch()
        {
            await pos.Purchase(1500);
            await pos.GetTxnNum();
            Assert.Equal(1u, pos.PosStatus.TxnNum);
        }

        [Fact]
        public void GetResponseMsg_GivesTheTextOfTheCode()
        {
            Assert.Equal("Підтверджено", pos.GetResponseMsg(0));
        }

        // The log's times are written in the current culture: a 12-hour one puts "AM: " or "PM: " before the status.
        [Theory]
        [InlineData("uk-UA")]
        [InlineData("en-US")]
        public async Task TodaysLog_FindsTheInvoiceByRrnAndTotalsTheDayLessVoidsAndRefunds(string culture)
        {
            // CurrentCulture covers this thread; the default also covers threads that start later
            // without a culture of their own.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = new CultureInfo(culture);
            await pos.Purchase(1500);
            string rrn = pos.PosStatus.rrn;
            uint invoice = pos.PosStatus.InvoiceNum;
            await pos.Purchase(700);
            await pos.Void(pos.PosStatus.InvoiceNum, 1);
            await pos.Refund(300, 1, rrn);
            Assert.Equal(invoice, pos.GetInvoiceNumberByRrn(rrn));
            // An RRN absent from today's log gives 0.
            Assert.Equal(0u, pos.GetInvoiceNumberByRrn("000000000000"));
            Assert.Equal(1200m, pos.GetTotalToday()); // 1500 + 700, less the void of 700 and the refund of 300
        }
    }
}
