// Replacement for the bank's ECRCommX library (ECRCommXLib.BPOS1Lib), written from its callers in src/POSClass.cs.
// A TCP client of the card terminal: each command sends one JSON line (its name and arguments)
// and fills the properties from the terminal's one JSON answer. Calls are synchronous.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace ECRCommXLib
{
    public class BPOS1Lib
    {
        private TcpClient client;
        private StreamReader reader;
        private StreamWriter writer;
        private JObject answer = new JObject();
        private byte errorLang;

        public int LastResult { get; private set; }
        public byte LastErrorCode { get; private set; }
        public string LastErrorDescription { get; private set; } = "";
        public int LastStatMsgCode { get; private set; }
        public string LastStatMsgDescription { get; private set; } = "";

        public UInt32 ResponseCode => Get<UInt32>();
        public string TerminalID => Get<string>();
        public string MerchantID => Get<string>();
        public string TerminalInfo => Get<string>();
        public string Receipt => Get<string>();
        public string pan => Get<string>();
        public string rrn => Get<string>();
        public string AuthCode => Get<string>();
        public string DateTime => Get<string>();
        public UInt32 InvoiceNum => Get<UInt32>();
        public string ExpDate => Get<string>();
        public string CardHolder => Get<string>();
        public string IssuerName => Get<string>();
        public UInt32 TotalsDebitNum => Get<UInt32>();
        public UInt32 TotalsDebitAmt => Get<UInt32>();
        public UInt32 TotalsCreditNum => Get<UInt32>();
        public UInt32 TotalsCreditAmt => Get<UInt32>();
        public UInt32 TotalsCancelledNum => Get<UInt32>();
        public UInt32 TotalsCancelledAmt => Get<UInt32>();
        public byte SignVerif => Get<byte>();
        public UInt32 TxnNum => Get<UInt32>();
        public UInt32 Amount => Get<UInt32>();
        public UInt32 AddAmount => Get<UInt32>();
        public byte TxnType => Get<byte>();
        public byte EntryMode => Get<byte>();
        public string emvAID => Get<string>();

        private T Get<T>([CallerMemberName] string name = null)
        {
            JToken value = answer[name];
            return value == null || value.Type == JTokenType.Null ? default(T) : value.ToObject<T>();
        }

        public void SetErrorLang(byte lang)
        {
            errorLang = lang;
        }

        public void CommOpenTCP(string ip, string port)
        {
            CommClose();
            try
            {
                client = new TcpClient(ip, int.Parse(port));
                reader = new StreamReader(client.GetStream());
                writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
                SetResult(0, 0, "");
            }
            catch (Exception ex)
            {
                CommClose();
                SetResult(1, 1, "Немає з'єднання з терміналом " + ip + ":" + port + ": " + ex.Message);
            }
        }

        public void CommClose()
        {
            if (client != null) client.Close();
            client = null;
        }

        public void Purchase(UInt32 amount, UInt32 addAmount, byte merchantIdx) => Send(nameof(Purchase), amount, addAmount, merchantIdx);
        public void Refund(UInt32 amount, UInt32 addAmount, byte merchantIdx, string rrn) => Send(nameof(Refund), amount, addAmount, merchantIdx, rrn);
        public void Void(UInt32 invoiceNum, byte merchantIdx) => Send(nameof(Void), invoiceNum, merchantIdx);
        public void Confirm() => Send(nameof(Confirm));
        public void PrintBatchTotals(byte merchantIdx) => Send(nameof(PrintBatchTotals), merchantIdx);
        public void GetBatchTotals(byte merchantIdx) => Send(nameof(GetBatchTotals), merchantIdx);
        public void Settlement(byte merchantIdx) => Send(nameof(Settlement), merchantIdx);
        public void ReqCurrReceipt() => Send(nameof(ReqCurrReceipt));
        public void CheckConnection(byte merchantIdx) => Send(nameof(CheckConnection), merchantIdx);
        public void GetTxnNum() => Send(nameof(GetTxnNum));

        private void Send(string command, params object[] args)
        {
            answer = new JObject();
            if (client == null)
            {
                SetResult(1, 1, "Немає з'єднання з терміналом");
                return;
            }
            try
            {
                writer.WriteLine(new JObject { ["Command"] = command, ["Args"] = JArray.FromObject(args) }.ToString(Formatting.None));
                string line = reader.ReadLine();
                if (line == null) throw new IOException("термінал закрив з'єднання");
                answer = JObject.Parse(line);
            }
            catch (Exception ex)
            {
                CommClose();
                SetResult(1, 2, "Помилка обміну з терміналом: " + ex.Message);
                return;
            }
            if (ResponseCode == 0) SetResult(0, 0, "");
            else SetResult(1, 4, "Термінал відхилив операцію, код відповіді " + ResponseCode);
        }

        private void SetResult(int result, byte errorCode, string description)
        {
            LastResult = result;
            LastErrorCode = errorCode;
            LastErrorDescription = description;
        }
    }
}
