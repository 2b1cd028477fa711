// Stand-in for the bank card terminal (a device), for running BPOS1Lib without one.
// Listens on 127.0.0.1 at the port given as the first argument (default 2000) until stopped.
// One merchant, one open batch in memory and one test card; each request is one JSON line
// {"Command":..., "Args":[...]} from stubs/ECRCommXLib, each answer one JSON line of its properties.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Terminal
{
    class Program
    {
        const string TerminalID = "T0000001";
        const string MerchantID = "M00000000000001";
        const byte PurchaseType = 1, RefundType = 2, VoidType = 3;

        static readonly object lockObj = new object();
        static readonly Random random = new Random();
        static List<JObject> batch = new List<JObject>();
        static JObject pending;
        static string receipt;
        static uint lastInvoice;
        static long lastRrn;

        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 2000;
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("Terminal listening on 127.0.0.1:" + port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        static void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var reader = new StreamReader(client.GetStream());
                    var writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        JObject request = JObject.Parse(line);
                        JObject answer;
                        lock (lockObj) answer = Handle((string)request["Command"], (JArray)request["Args"]);
                        answer["TerminalID"] = TerminalID;
                        answer["MerchantID"] = MerchantID;
                        answer["TerminalInfo"] = new JObject { ["TerminalID"] = TerminalID, ["MerchantID"] = MerchantID }.ToString(Formatting.None);
                        if (answer["ResponseCode"] == null) answer["ResponseCode"] = 0;
                        writer.WriteLine(answer.ToString(Formatting.None));
                    }
                }
                catch (Exception) { }
            }
        }

        static JObject Handle(string command, JArray args)
        {
            switch (command)
            {
                case "Purchase":
                case "Refund":
                    return Authorize(command == "Purchase" ? PurchaseType : RefundType, (uint)args[0], command == "Refund" ? (string)args[3] : null);
                case "Confirm":
                    if (pending == null) return Declined(12);
                    batch.Add(pending);
                    pending = null;
                    return new JObject();
                case "Void":
                    return Void((uint)args[0]);
                case "GetBatchTotals":
                    return Totals();
                case "PrintBatchTotals":
                case "Settlement":
                    JObject totals = Totals();
                    receipt = Report(command == "Settlement" ? "Z-ЗВІТ" : "X-ЗВІТ", totals);
                    if (command == "Settlement") batch = new List<JObject>();
                    return totals;
                case "ReqCurrReceipt":
                    return new JObject { ["Receipt"] = receipt };
                case "CheckConnection":
                    return new JObject();
                case "GetTxnNum":
                    return new JObject { ["TxnNum"] = batch.Count };
                default:
                    return Declined(12);
            }
        }

        static JObject Authorize(byte txnType, uint amount, string originalRrn)
        {
            if (amount == 0) return Declined(13);
            lastRrn = Math.Max(lastRrn + 1, long.Parse(System.DateTime.Now.ToString("yyMMddHHmmss")));
            pending = new JObject
            {
                ["TxnType"] = txnType,
                ["Amount"] = amount,
                ["InvoiceNum"] = ++lastInvoice,
                ["rrn"] = lastRrn.ToString(),
                ["AuthCode"] = random.Next(1000000).ToString("D6"),
                ["DateTime"] = Now(),
                ["pan"] = "4111111111111111",
                ["ExpDate"] = "12/30",
                ["CardHolder"] = "TEST CARDHOLDER",
                ["IssuerName"] = "VISA",
                ["emvAID"] = "A0000000031010",
                ["EntryMode"] = 5
            };
            receipt = Receipt(txnType == PurchaseType ? "ОПЛАТА" : "ПОВЕРНЕННЯ", pending)
                + (originalRrn == null ? "" : "RRN ОПЛАТИ: " + originalRrn + Environment.NewLine);
            return new JObject(pending);
        }

        static JObject Void(uint invoiceNum)
        {
            JObject txn = batch.FirstOrDefault(t => (uint)t["InvoiceNum"] == invoiceNum && t["Cancelled"] == null);
            if (txn == null) return Declined(25);
            var answer = new JObject(txn) { ["TxnType"] = VoidType, ["DateTime"] = Now() };
            txn["Cancelled"] = true;
            receipt = Receipt("СКАСУВАННЯ", answer);
            return answer;
        }

        static JObject Totals()
        {
            var totals = new JObject();
            AddTotals(totals, "Debit", batch.Where(t => t["Cancelled"] == null && (byte)t["TxnType"] == PurchaseType));
            AddTotals(totals, "Credit", batch.Where(t => t["Cancelled"] == null && (byte)t["TxnType"] == RefundType));
            AddTotals(totals, "Cancelled", batch.Where(t => t["Cancelled"] != null));
            return totals;
        }

        static void AddTotals(JObject totals, string name, IEnumerable<JObject> txns)
        {
            totals["Totals" + name + "Num"] = txns.Count();
            totals["Totals" + name + "Amt"] = txns.Sum(t => (long)t["Amount"]);
        }

        static string Now() => System.DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");

        static JObject Declined(uint responseCode) => new JObject { ["ResponseCode"] = responseCode };

        static string Money(JToken amount) => ((uint)amount / 100m).ToString("0.00", CultureInfo.InvariantCulture) + " UAH";

        static string Receipt(string operation, JObject txn)
        {
            string pan = (string)txn["pan"];
            return new StringBuilder()
                .AppendLine(operation)
                .AppendLine("ТЕРМІНАЛ: " + TerminalID + " МЕРЧАНТ: " + MerchantID)
                .AppendLine("ДАТА: " + txn["DateTime"])
                .AppendLine("СУМА: " + Money(txn["Amount"]))
                .AppendLine("КАРТКА: " + (pan == null ? "" : pan.Substring(0, 6) + new string('*', pan.Length - 10) + pan.Substring(pan.Length - 4)))
                .AppendLine("RRN: " + txn["rrn"])
                .AppendLine("КОД АВТОРИЗАЦІЇ: " + txn["AuthCode"])
                .AppendLine("ЧЕК: " + txn["InvoiceNum"])
                .ToString();
        }

        static string Report(string title, JObject totals)
        {
            return new StringBuilder()
                .AppendLine(title)
                .AppendLine("ТЕРМІНАЛ: " + TerminalID + " МЕРЧАНТ: " + MerchantID)
                .AppendLine("ДАТА: " + Now())
                .AppendLine("ОПЛАТИ: " + totals["TotalsDebitNum"] + " / " + Money(totals["TotalsDebitAmt"]))
                .AppendLine("ПОВЕРНЕННЯ: " + totals["TotalsCreditNum"] + " / " + Money(totals["TotalsCreditAmt"]))
                .AppendLine("СКАСУВАННЯ: " + totals["TotalsCancelledNum"] + " / " + Money(totals["TotalsCancelledAmt"]))
                .ToString();
        }
    }
}
