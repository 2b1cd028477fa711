/*
 * Drives a payment terminal through the ECRCommXLib library over TCP. Each public operation runs
 * on a worker thread under one lock. It builds a new library object, opens the connection with
 * retries, sends one command, waits for the command to finish, copies the results into PosStatus
 * and closes the connection. ReturnValues writes each result to a daily log in receiptsFolder as a
 * masked JSON line, and GetInvoiceNumberByRrn and GetTotalToday later parse that same log.
 * Operations that produce receipts save the receipt text to a subfolder and pass it to PrintOnRro.
 */
using ECRCommXLib;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using BPOS1Lib.Models;

namespace BPOS1Lib
{
    public class POS
    {
        /// <summary>
        /// Base path for the receipt subfolders and for the daily log and exception files.
        /// Subfolder names are appended to it directly, while log and exception file names begin
        /// with a backslash.
        /// </summary>
        public string receiptsFolder;
        /// <summary>
        /// Every public operation holds this for its whole run, so only one terminal exchange per
        /// instance runs at a time. This also keeps BPOS1Lib and PosStatus from being replaced in
        /// the middle of an exchange.
        /// </summary>
        private object lockObj = new object();

        #region Entryes

        public string ipAddress = "10.88.1.182";
        public string port = "2000";
        public byte merchantID = 1;
        int BaudRate = 115200;
        /// <summary>
        /// Updated by WaitResponse with the most recent status message code from the terminal.
        /// </summary>
        private int LastStatMsgCode = 0;
        private string LastStatMsgDescription = "";
        /// <summary>
        /// Replaced by a new instance at the start of each operation, so no library state from an
        /// earlier exchange carries over.
        /// </summary>
        ECRCommXLib.BPOS1Lib BPOS1Lib = new ECRCommXLib.BPOS1Lib();

        #endregion Entryes

        /// <summary>
        /// Static, so all POS instances share it, and Init appends to it on every construction.
        /// </summary>
        public static List<KeyValuePair<uint, string>> responseCodes = new List<KeyValuePair<uint, string>>();
        /// <summary>
        /// Holds the result of the latest operation. Each operation first assigns a new instance,
        /// so after an early connection failure it holds only defaults.
        /// </summary>
        public POSStatus PosStatus = new POSStatus();
        /// <summary>
        /// ipAddress is trimmed before use, and port is passed unchanged to CommOpenTCP.
        /// </summary>
        public POS(string receiptFolder, string ipAddress, string port) {
            this.ipAddress = ipAddress.Trim();
            this.port = port;
            Init();
            receiptsFolder = receiptFolder;
        }
        #region EventHandler
        public delegate void DataHandler(byte[] data);
        public delegate void ConnectionHandler(bool connected);
        /// <summary>
        /// Raised by LogData with each logged text encoded as UTF-16 bytes, without the time
        /// prefix.
        /// </summary>
        public event DataHandler received;
        /// <summary>
        /// Raised by checkErrorCode with false when the connection could not be opened and with
        /// true otherwise.
        /// </summary>
        public event ConnectionHandler connectionState;
        public delegate void PrintHand(string text, string text2 = "");
        /// <summary>
        /// Raised by WriteToATextFile with the receipt text and a title containing the current
        /// time. Exceptions from handlers are caught and written to the exception file.
        /// </summary>
        public event PrintHand PrintOnRro;
        #endregion
        /// <summary>
        /// Sells for amount, passing 0 as the second library argument and the merchantID field as
        /// the merchant. The sale is confirmed only when LastResult is 0, but the current receipt
        /// is requested and saved in either case.
        /// </summary>
        public async Task Purchase(UInt32 amount)
        {

            await Task.Run(() =>
            {
                lock (lockObj)
                {
                    PosStatus = new POSStatus();
                    BPOS1Lib = new ECRCommXLib.BPOS1Lib();
                    this.BPOS1Lib.SetErrorLang(0);
                    BPOS1Lib.CommClose();
                    BPOS1Lib.CommOpenTCP(this.ipAddress, this.port);
                    // After the first open, up to 10 more close-and-reopen attempts are made 300
                    // ms apart while LastErrorCode is nonzero, about 3 s at most. checkErrorCode
                    // then decides whether to continue.
                    int tries = 0;
                    while (this.BPOS1Lib.LastErrorCode != 0 && tries < 10)
                    {
                        BPOS1Lib.CommClose();
                        BPOS1Lib.CommOpenTCP(this.ipAddress, this.port);
                        if (tries < 10) tries++;
                        Thread.Sleep(300);
                    }

                    // On a connection error this returns before any command is sent, leaving
                    // PosStatus at its fresh defaults.
                    if (checkErrorCode())
                        return;

                    BPOS1Lib.Purchase(amount, 0, merchantID);
                    // ReturnValues first waits for LastResult to leave 2, so the LastResult tested
                    // below is the final outcome of the purchase.
                    ReturnValues();

                    if (this.BPOS1Lib.LastResult == 0)
                    {
                        // Confirm is sent only after an approved sale, and WaitResponse then holds
                        // until the terminal finishes it.
                        BPOS1Lib.Confirm();
                        WaitResponse();
                    }

                    // The receipt is requested even when the sale was not approved, so a failed
                    // attempt is also passed to WriteToATextFile.
                    BPOS1Lib.ReqCurrReceipt();
                    WaitResponse();
                    WriteToATextFile(this.BPOS1Lib.Receipt,LogType.Purchase);

                    
                    BPOS1Lib.CommClose();
                }
            });
        }
        /// <summary>
        /// Cancels the transaction identified by invoiceNum for merchantId, then saves the current
        /// receipt under Voids. Unlike Purchase, there is no Confirm step.
        /// </summary>
        public async Task Void(UInt32 invoiceNum, byte merchantId)
        {

            await Task.Run(() =>
            {
                lock (lockObj)
                {
                    PosStatus = new POSStatus();
                    BPOS1Lib = new ECRCommXLib.BPOS1Lib();
                    this.BPOS1Lib.SetErrorLang(0);
                    BPOS1Lib.CommClose();
                    BPOS1Lib.CommOpenTCP(this.ipAddress, this.port);
                    int tries = 0;
                    while (this.BPOS1Lib.LastErrorCode != 0 && tries < 10)
                    {
                        BPOS1Lib.CommClose();
                        BPOS1Lib.CommOpenTCP(this.ipAddress, this.port);
                        if (tries < 10) tries++;
                        Thread.Sleep(300);
                    }

                    if (checkErrorCode())
                        return;


                    BPOS1Lib.Void(invoiceNum, merchantId);
                    // WaitResponse runs here and again inside ReturnValues. The second call
                    // returns after one check because LastResult has already left 2, but on
                    // success it adds another 1.8 s pause.
                    WaitResponse();
                    ReturnValues();
                    BPOS1Lib.ReqCurrReceipt();
                    WaitResponse();
                    WriteToATextFile(this.BPOS1Lib.Receipt, LogType.Void);
                    BPOS1Lib.CommClose();
                }
            });
        }
        /// <summary>
        /// Asks the terminal to print batch totals for the merchantID field and saves the resulting
        /// receipt under XBalances.
        /// </summary>
        public async Task XBalance()
        {
            await Task.Run(() =>
            {
                lock (lockObj)
                {
                    PosStatus = new POSStatus();
                    BPOS1Lib = new ECRCommXLib.BPOS1Lib();
                    this.BPOS1Lib.SetErrorLang(0);
                    BPOS1Lib.CommClose();
                    BPOS1Lib.CommOpenTCP(this.ipAddress, this.port);
                    int tries = 0;
                    while (this.BPOS1Lib.LastErrorCode != 0 && tries < 10)
                    {
                        BPOS1Lib.CommClose();
                        BPOS1Lib.CommOpenTCP(this.ipAddress, this.port);
                        if (tries < 10) tries++;
                        Thread.Sleep(300);
                    }

                    if (checkErrorCode())
                        return;


                    BPOS1Lib.PrintBatchTotals(merchantID);
                    WaitResponse();
                    ReturnValues();
                    BPOS1Lib.ReqCurrReceipt();
                    WaitResponse();
                    WriteToATextFile(this.BPOS1Lib.Receipt, LogType.XBalance);

                    
                    BPOS1Lib.CommClose();
                }
            });
        }
        /// <summary>
        /// Runs settlement for the given merchant and saves the receipt under ZBalances.
        /// </summary>
        public async Task ZBalance(byte merchant)
        {
            await Task.Run(() =>
            {
                lock (lockObj)
                {
                    PosStatus = new POSStatus();
                    BPOS1Lib = new ECRCommXLib.BPOS1Lib();
                    this.BPOS1Lib.SetErrorLang(0);
                    BPOS1Lib.CommClose();
                    BPOS1Lib.CommOpenTCP(this.ipAddress, this.port);
                    int tries = 0;
                    while (BPOS1Lib.LastErrorCode != 0 && tries < 10)
                    {
                        BPOS1Lib.CommClose();
                        BPOS1Lib.CommOpenTCP(this.ipAddress, this.port);
                        if (tries < 10) tries++;
                        Thread.Sleep(300);
                    }

                    if (checkErrorCode())
                        return;
                    // After the connection check succeeds, the connection is closed and opened
                    // once more. The result of this second open is not checked before Settlement
                    // is sent.
                    BPOS1Lib.CommClose();
                    BPOS1Lib.CommOpenTCP(this.ipAddress, this.port);
                    BPOS1Lib.Settlement(merchant); 
                    // Settlement has no WaitResponse of its own, so the waiting happens inside
                    // ReturnValues.
                    ReturnValues();
                    BPOS1Lib.ReqCurrReceipt();
                    WaitResponse();
                    WriteToATextFile(this.BPOS1Lib.Receipt, LogType.ZBalance);
                    BPOS1Lib.CommClose();
                }
            });
        }
        /// <summary>
        /// Refunds amount for merchant, passing bsRRN through to the library, and always confirms.
        /// It then reconnects on a new library instance with a much longer retry loop before
        /// fetching the receipt.
        /// </summary>
        public async Task Refund(UInt32 amount, byte merchant, string bsRRN)
        {

            await Task.Run(() =>
            {
                lock (lockObj)
                {
                    PosStatus = new POSStatus();
                    BPOS1Lib = new ECRCommXLib.BPOS1Lib();
                    this.BPOS1Lib.SetErrorLang(0);
                    // This check runs on the freshly created instance before any connection is
                    // opened. A LastResult of 1 shows the connection error box and ends the
                    // refund.
                    if (BPOS1Lib.LastResult == 1)
                    {
                        MessageBox.Show("Помилка підключення до POS терміналу");
                        return;
                    }
                    BPOS1Lib.CommClose();
                    BPOS1Lib.CommOpenTCP(this.ipAddress, this.port);
                    int tries = 0;
                    while (this.BPOS1Lib.LastErrorCode != 0 && tries < 10)
                    {
                        BPOS1Lib.CommClose();
                        BPOS1Lib.CommOpenTCP(this.ipAddress, this.port);
                        if (tries < 10) tries++;
                        Thread.Sleep(300);
                    }

                    if (checkErrorCode())
                        return;
                    BPOS1Lib.Refund(amount, 0, merchant, bsRRN);
                    ReturnValues();
                    // Unlike Purchase, Confirm is sent whatever LastResult the refund produced.
                    BPOS1Lib.Confirm();
                    WaitResponse();
                    // The receipt is read over a new instance and a new connection. Here up to 100
                    // reopen attempts are allowed, 2000 ms apart, about 200 s at most.
                    BPOS1Lib = new ECRCommXLib.BPOS1Lib();
                    this.BPOS1Lib.SetErrorLang(0);
                    BPOS1Lib.CommClose();
                    BPOS1Lib.CommOpenTCP(this.ipAddress, this.port);
                    tries = 0;
                    while (this.BPOS1Lib.LastErrorCode != 0 && tries < 100)
                    {
                        BPOS1Lib.CommClose();
                        BPOS1Lib.CommOpenTCP(this.ipAddress, this.port);
                        if (tries < 100) tries++;
                        Thread.Sleep(2000);
                    }
                    // If reconnecting fails here, the refund and Confirm have already been sent,
                    // but no receipt is saved.
                    if (checkErrorCode())
                        return;
                    BPOS1Lib.ReqCurrReceipt();
                    WaitResponse();
                    WriteToATextFile(this.BPOS1Lib.Receipt,LogType.Refund);
                    BPOS1Lib.CommClose();
                }
            });
        }
        /// <summary>
        /// Sends CheckConnection(3), pauses 500 ms, copies the results and logs TerminalInfo. No
        /// receipt is saved.
        /// </summary>
        public async Task GetTerminalInfo()
        {

            await Task.Run(() =>
            {
                lock (lockObj)
                {
                    PosStatus = new POSStatus();
                    BPOS1Lib = new ECRCommXLib.BPOS1Lib();
                    this.BPOS1Lib.SetErrorLang(0);
                    BPOS1Lib.CommClose();
                    BPOS1Lib.CommOpenTCP(this.ipAddress, this.port);
                    int tries = 0;
                    while (this.BPOS1Lib.LastErrorCode != 0 && tries < 10)
                    {
                        BPOS1Lib.CommClose();
                        BPOS1Lib.CommOpenTCP(this.ipAddress, this.port);
                        if (tries < 10) tries++;
                        Thread.Sleep(300);
                    }

                    //Test ECR to host connection
                    if (checkErrorCode())
                        return;
                    BPOS1Lib.CheckConnection(3);
                    Thread.Sleep(500);
                    ReturnValues();
                    
                    // LogData ignores null, so nothing is logged when TerminalInfo is null.
                    LogData(BPOS1Lib.TerminalInfo);
                    BPOS1Lib.CommClose();
                }
            });
        }
        /// <summary>
        /// Connects with a shorter 100 ms retry interval and logs connection diagnostics. It then
        /// requests batch totals for merchant 1 and logs TerminalInfo.
        /// </summary>
        public async Task CheckConnection()
        {
            await Task.Run(() =>
            {
                lock (lockObj)
                {
                    PosStatus = new POSStatus();
                    LogData("CheckConnection: start");
                    BPOS1Lib = new ECRCommXLib.BPOS1Lib();
                    this.BPOS1Lib.SetErrorLang(0);
                    BPOS1Lib.CommClose();
                    LogData("CheckConnection: language changed successful");
                    BPOS1Lib.CommOpenTCP(this.ipAddress, this.port);
                    int tries = 0;
                    while (this.BPOS1Lib.LastErrorCode != 0 && tries < 10)
                    {
                        BPOS1Lib.CommClose();
                        BPOS1Lib.CommOpenTCP(this.ipAddress, this.port);
                        if (tries < 10) tries++;
                        Thread.Sleep(100);
                    }
                    // These two lines are logged whether or not the connection succeeded. tries
                    // shows how many reopen attempts were used, from 0 to 10.
                    LogData("CheckConnection: LastErrorDescription = "+this.BPOS1Lib.LastErrorDescription);
                    LogData("CheckConnection: tries = " + tries.ToString());
                    if (checkErrorCode())
                        return;
                    BPOS1Lib.GetBatchTotals(1);
                    WaitResponse();
                    ReturnValues();
                    LogData(BPOS1Lib.TerminalInfo);
                    BPOS1Lib.CommClose();
                }
            });
        }
        /// <summary>
        /// Requests the transaction number and pauses 100 ms. ReturnValues then waits and copies
        /// the library's fields, including TxnNum, into PosStatus.
        /// </summary>
        public async Task GetTxnNum()
        {

            await Task.Run(() =>
            {
                lock (lockObj)
                {
                    PosStatus = new POSStatus();
                    BPOS1Lib = new ECRCommXLib.BPOS1Lib();
                    this.BPOS1Lib.SetErrorLang(0);
                    BPOS1Lib.CommClose();
                    BPOS1Lib.CommOpenTCP(this.ipAddress, this.port);
                    int tries = 0;
                    while (this.BPOS1Lib.LastErrorCode != 0 && tries < 10)
                    {
                        BPOS1Lib.CommClose();
                        BPOS1Lib.CommOpenTCP(this.ipAddress, this.port);
                        if (tries < 10) tries++;
                        Thread.Sleep(300);
                    }

                    if (checkErrorCode())
                        return;
                    BPOS1Lib.GetTxnNum();
                    Thread.Sleep(100);
                    ReturnValues();
                    LogData(BPOS1Lib.TerminalInfo);
                    BPOS1Lib.CommClose();
                }
            });
        }
        /// <summary>
        /// Reports the outcome of the last connection attempt. On a nonzero LastErrorCode it raises
        /// connectionState(false), shows the library's error description in a message box and
        /// returns true so the caller stops. MessageBox.Show blocks the worker thread, and with it
        /// lockObj, until the box is closed. Otherwise it raises connectionState(true) and returns
        /// false.
        /// </summary>
        private bool checkErrorCode()
        {
            if (BPOS1Lib.LastErrorCode != 0)
            {
                if (connectionState != null) connectionState(false);
                MessageBox.Show("Помилка підключення до POS терміналу." + Environment.NewLine + BPOS1Lib.LastErrorDescription);
                return true;
            }
            if (connectionState != null) connectionState(true);
            return false;
        }
        /// <summary>
        /// Waits for the current command to finish, then copies the library's result fields into
        /// PosStatus and logs a masked copy as one JSON line.
        /// </summary>
        public void ReturnValues()
        {
            WaitResponse();
            // LastResult 1 counts as an error except when ResponseCode is 20, which takes the
            // no-error branch. In the error branch the transaction fields are copied only for
            // LastErrorCode 4; any other error code leaves them at the PosStatus defaults.
            if (this.BPOS1Lib.LastResult == 1 && this.BPOS1Lib.ResponseCode != 20)
            {
                //Error
                PosStatus.LastErrorCode = this.BPOS1Lib.LastErrorCode;
                PosStatus.LastErrorDescription = this.BPOS1Lib.LastErrorDescription;
                if (this.BPOS1Lib.LastErrorCode == 4)
                {
                    //Response error
                    PosStatus.ResponseCode = this.BPOS1Lib.ResponseCode;
                    PosStatus.TerminalID = this.BPOS1Lib.TerminalID;
                    PosStatus.MerchantID = this.BPOS1Lib.MerchantID;
                    PosStatus.pan = this.BPOS1Lib.pan;
                    PosStatus.rrn = this.BPOS1Lib.rrn;
                    PosStatus.AuthCode = this.BPOS1Lib.AuthCode;
                    PosStatus.DateTime = this.BPOS1Lib.DateTime;
                    PosStatus.InvoiceNum = this.BPOS1Lib.InvoiceNum;
                    PosStatus.ExpDate = this.BPOS1Lib.ExpDate;
                    PosStatus.CardHolder = this.BPOS1Lib.CardHolder;
                    PosStatus.IssuerName = this.BPOS1Lib.IssuerName;
                    PosStatus.TotalsDebitNum = this.BPOS1Lib.TotalsDebitNum;
                    PosStatus.TotalsDebitAmt = this.BPOS1Lib.TotalsDebitAmt;
                    PosStatus.TotalsCreditNum = this.BPOS1Lib.TotalsCreditNum;
                    PosStatus.TotalsCreditAmt = this.BPOS1Lib.TotalsCreditAmt;
                    PosStatus.TotalsCancelledNum = this.BPOS1Lib.TotalsCancelledNum;
                    PosStatus.TotalsCancelledAmt = this.BPOS1Lib.TotalsCancelledAmt;
                    Thread.Sleep(500);
                    PosStatus.SignVerif = this.BPOS1Lib.SignVerif;
                    PosStatus.TxnNum = this.BPOS1Lib.TxnNum;
                    PosStatus.Amount = this.BPOS1Lib.Amount;
                    PosStatus.AddAmount = this.BPOS1Lib.AddAmount;
                    PosStatus.TxnType = this.BPOS1Lib.TxnType;
                    PosStatus.EntryMode = this.BPOS1Lib.EntryMode;
                    PosStatus.emvAID = this.BPOS1Lib.emvAID;
                }
            }
            else
            {
                //No error
                PosStatus.ResponseCode = this.BPOS1Lib.ResponseCode;
                // The error fields are not copied in this branch, so LastErrorCode keeps the 0 of
                // the fresh PosStatus. GetTotalToday relies on that 0 to count the entry.
                PosStatus.TerminalID = this.BPOS1Lib.TerminalID;
                PosStatus.MerchantID = this.BPOS1Lib.MerchantID;
                PosStatus.pan = this.BPOS1Lib.pan;
                PosStatus.rrn = this.BPOS1Lib.rrn;
                PosStatus.AuthCode = this.BPOS1Lib.AuthCode;
                PosStatus.DateTime = this.BPOS1Lib.DateTime;
                PosStatus.InvoiceNum = this.BPOS1Lib.InvoiceNum;
                PosStatus.ExpDate = this.BPOS1Lib.ExpDate;
                PosStatus.CardHolder = this.BPOS1Lib.CardHolder;
                PosStatus.IssuerName = this.BPOS1Lib.IssuerName;
                PosStatus.TotalsDebitNum = this.BPOS1Lib.TotalsDebitNum;
                PosStatus.TotalsDebitAmt = this.BPOS1Lib.TotalsDebitAmt;
                PosStatus.TotalsCreditNum = this.BPOS1Lib.TotalsCreditNum;
                PosStatus.TotalsCreditAmt = this.BPOS1Lib.TotalsCreditAmt;
                PosStatus.TotalsCancelledNum = this.BPOS1Lib.TotalsCancelledNum;
                PosStatus.TotalsCancelledAmt = this.BPOS1Lib.TotalsCancelledAmt;
                PosStatus.SignVerif = this.BPOS1Lib.SignVerif;
                PosStatus.TxnNum = this.BPOS1Lib.TxnNum;
                PosStatus.Amount = this.BPOS1Lib.Amount;
                PosStatus.AddAmount = this.BPOS1Lib.AddAmount;
                PosStatus.TxnType = this.BPOS1Lib.TxnType;
                PosStatus.EntryMode = this.BPOS1Lib.EntryMode;
                PosStatus.emvAID = this.BPOS1Lib.emvAID;
            }
            // A JSON round trip makes an independent copy, so the masking and clearing below
            // change only the logged version and not PosStatus.
            POSStatus logStatus = JsonConvert.DeserializeObject<POSStatus>(JsonConvert.SerializeObject(PosStatus));
            // The PAN is masked, and ExpDate and CardHolder are dropped, before the line reaches
            // the log file and the received event.
            logStatus.pan = MaskPan(logStatus.pan);
            logStatus.ExpDate = null;
            logStatus.CardHolder = null;
            // The line is plain JSON starting with '{', which is what GetInvoiceNumberByRrn and
            // GetTotalToday look for when they read the log back.
            string msg = JsonConvert.SerializeObject(logStatus);
            LogData(msg);
        }
        /// <summary>
        /// Keeps the first 6 and last 4 characters of the trimmed PAN and replaces the rest with
        /// asterisks, so a 16-character PAN becomes 6 characters, 6 asterisks and 4 characters. At
        /// 10 characters or fewer every character becomes an asterisk, and null or empty input is
        /// returned unchanged.
        /// </summary>
        private static string MaskPan(string pan)
        {
            if (string.IsNullOrEmpty(pan)) return pan;
            string p = pan.Trim();
            if (p.Length <= 10) return new string('*', p.Length);
            return p.Substring(0, 6) + new string('*', p.Length - 10) + p.Substring(p.Length - 4);
        }
        /// <summary>
        /// Polls the library with no delay while LastResult is 2, logging a status message whenever
        /// its nonzero code differs from the last one seen. A success result then adds a fixed 1.8
        /// s pause.
        /// </summary>
        public void WaitResponse()
        {
            // Starts at 0 on every call, so the first nonzero status message seen in a call is
            // logged even if an earlier call already logged it.
            int currLastStatMsgCode = 0;
            do
            {
                if (this.BPOS1Lib.LastStatMsgCode != 0 && this.BPOS1Lib.LastStatMsgCode != currLastStatMsgCode)
                {
                    LogData(this.BPOS1Lib.LastStatMsgCode + ":" + this.BPOS1Lib.LastStatMsgDescription);
                    LastStatMsgCode = this.BPOS1Lib.LastStatMsgCode;
                    LastStatMsgDescription = this.BPOS1Lib.LastStatMsgDescription;
                    currLastStatMsgCode = this.BPOS1Lib.LastStatMsgCode;
                }
            } while (BPOS1Lib.LastResult == 2);
            if (BPOS1Lib.LastResult == 0)
            {
                Thread.Sleep(1800); // Additional waiting for complete confirmation 
            }
        }

        /// <summary>
        /// Chooses the receipt subfolder in WriteToATextFile.
        /// </summary>
        private enum LogType
        {
            Purchase,
            XBalance,
            ZBalance,
            Refund,
            Void
        }


        /// <summary>
        /// Saves the receipt under receiptsFolder plus the subfolder for logType, creating the
        /// subfolder when absent, then hands the receipt to PrintOnRro.
        /// </summary>
        private void WriteToATextFile(string Receipt, LogType logType)
        {
            string ReceiptOrOperationType = string.Empty;

            switch (logType)
            {
                case  LogType.Purchase:
                    ReceiptOrOperationType = "Receipts";
                    break;
                case LogType.Refund:
                    ReceiptOrOperationType = "Refunds";
                    break;
                case LogType.XBalance:
                    ReceiptOrOperationType = "XBalances";
                    break;
                case LogType.ZBalance:
                    ReceiptOrOperationType = "ZBalances";
                    break;
                case LogType.Void:
                    ReceiptOrOperationType = "Voids";
                    break;
                default:
                    break;
            }
            if (!Directory.Exists(receiptsFolder + ReceiptOrOperationType))
            {
                Directory.CreateDirectory(receiptsFolder + ReceiptOrOperationType);
            }
            // The file name has one-second resolution, and File.WriteAllText replaces an existing
            // file. Two receipts of one kind within the same second therefore leave only the later
            // one.
            string nameDoc1 = receiptsFolder + ReceiptOrOperationType + @"\receipt_" + DateTime.Now.ToString("HH-mm-ss dd-MM-yyyy") + ".txt";

            // A write failure is recorded in the day's exception file together with the receipt
            // text. WriteAllText replaces that file, so it keeps only the latest failure, and
            // errors while writing it are swallowed.
            try { File.WriteAllText(nameDoc1, Receipt); } catch (Exception ex) {

                try
                {
                    File.WriteAllText(receiptsFolder + @"\exeption_" + DateTime.Now.ToString("dd-MM-yyyy") + ".txt", DateTime.Now.ToLongTimeString() + ": " + ex.Message + Environment.NewLine + Receipt + Environment.NewLine);
                }
                catch (Exception) { }
            }

            // A null receipt still reaches the file write above but is not passed to the print
            // handler.
            if (PrintOnRro != null && Receipt != null)
            {
                try { PrintOnRro(Receipt, @"Чек від " + DateTime.Now.ToString("HH-mm-ss dd-MM-yyyy")); }
                catch (Exception ex2)
                {
                    try
                    {
                        File.WriteAllText(receiptsFolder + @"\exeption_" + DateTime.Now.ToString("dd-MM-yyyy") + ".txt", DateTime.Now.ToLongTimeString() + ": " + ex2.Message + Environment.NewLine + Receipt + Environment.NewLine);
                    }
                    catch (Exception) { }
                }
            }
        }
        /// <summary>
        /// Serializes appends to the log file and the raising of received. It is separate from
        /// lockObj, which an operation already holds when it logs.
        /// </summary>
        private object lockLogObj = new object();
        /// <summary>
        /// Appends data with a time prefix to today's log file. Null data is ignored, and file
        /// errors are swallowed so a failed write does not stop the caller.
        /// </summary>
        private void LogData(string data)
        {
            if(data!=null)
            lock (lockLogObj)
            {
                    try {  File.AppendAllText(receiptsFolder + @"\log_" + DateTime.Now.ToString("dd-MM-yyyy") + ".txt", DateTime.Now.ToLongTimeString() + ": " + data + Environment.NewLine);
                }
                    catch (Exception) { }
                // Raised even when the file write failed, with the text alone and not the time
                // prefix.
                if (received != null)
                received(Encoding.Unicode.GetBytes(data));
            }
        }
        /// <summary>
        /// Searches today's log from the newest line back for a JSON status whose trimmed rrn
        /// equals the trimmed argument, and returns its InvoiceNum. A return of 0 means no match or
        /// that the log could not be read.
        /// </summary>
        public uint GetInvoiceNumberByRrn(string rrn)
        {
            uint lastInvoice = 0;
            try
            {
                POSStatus posStatus = new POSStatus();
                // Each line is split once on its first space to drop the time. If the time text
                // carries a marker, "10:15:00 PM: {...}" leaves "PM: {...}", and Remove(0, 4)
                // below turns it into "{...}". A line without a space makes the indexing throw;
                // the outer catch logs it and 0 is returned.
                string[] lines = File.ReadAllLines(receiptsFolder + @"\log_" + DateTime.Now.ToString("dd-MM-yyyy") + ".txt").Select(e => e.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries)[1]).ToArray();
                for (int i = lines.Length - 1; i >= 0; i--)
                {
                    try
                    {
                        if (lines[i].StartsWith(@"PM: ")|| lines[i].StartsWith(@"AM: "))
                        {
                            lines[i] = lines[i].Remove(0, 4);
                        }
                        // Only lines starting with '{' are parsed. A line that fails to parse is
                        // logged and skipped, and the scan continues.
                        if (lines[i].StartsWith(@"{"))
                        {
                            posStatus = JsonConvert.DeserializeObject<POSStatus>(lines[i]);
                            if (posStatus != null)
                            {
                                if (posStatus.rrn != null)
                                {
                                    // Because the scan runs backwards, the most recent entry with
                                    // this RRN wins.
                                    if (posStatus.rrn.Trim() == rrn.Trim())
                                    {
                                        lastInvoice = posStatus.InvoiceNum;
                                        break;
                                    }
                                }
                            }

                        }
                    }
                    catch (Exception ex)
                    {
                        LogData(ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                LogData(ex.Message);
            }
            return lastInvoice;
        }
        /// <summary>
        /// Sums Amount over today's logged status lines that pass the filter below. Types 2 and 3
        /// are subtracted and every other type is added. Returns 0 when the log cannot be read.
        /// </summary>
        public decimal GetTotalToday() {
            decimal totalAmount = 0;
            try
            {
                POSStatus posStatus = new POSStatus();
                string[] lines = File.ReadAllLines(receiptsFolder + @"\log_" + DateTime.Now.ToString("dd-MM-yyyy") + ".txt").Select(e => e.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries)[1]).ToArray();
                for (int i = lines.Length - 1; i >= 0; i--)
                {
                    try
                    {
                        if (lines[i].StartsWith(@"PM: ")|| lines[i].StartsWith(@"AM: "))
                        {
                            lines[i] = lines[i].Remove(0, 4);
                        }
                        if (lines[i].StartsWith(@"{"))
                        {
                            posStatus = JsonConvert.DeserializeObject<POSStatus>(lines[i]);
                            if (posStatus != null)
                            {
                                // An entry counts only if it has no error code, has an rrn, pan
                                // and emvAID, has a nonzero Amount, and its AuthCode is not the
                                // literal UNKNOW. For example, entries of 100 with type 1, 30 with
                                // type 2, and 100 with LastErrorCode 4 give 100 − 30 = 70.
                                if (posStatus.LastErrorCode == 0
                                    && posStatus.AuthCode != @"UNKNOW"
                                    && posStatus.rrn != null
                                    && posStatus.pan != null
                                    && posStatus.Amount != 0
                                    && posStatus.emvAID!=null)
                                {
                                    if (posStatus.TxnType == 2 || posStatus.TxnType == 3) // refund, void
                                        totalAmount -= posStatus.Amount;
                                    else
                                        totalAmount += posStatus.Amount;
                                }
                            }

                        }
                    }
                    catch (Exception ex)
                    {
                        LogData(ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                LogData(ex.Message);
            }
            return totalAmount;
        }

        #region Response codes
        /// <summary>
        /// Does a linear search in responseCodes. Returns null for an unknown code and the first
        /// match when a code appears more than once.
        /// </summary>
        public string GetResponseMsg(uint code)
        {
            return responseCodes.Where(val => val.Key == code).Select(val => val.Value).FirstOrDefault();
        }
        /// <summary>
        /// Called from every constructor, so each new POS adds another entry for code 0 to the
        /// shared static list. GetResponseMsg still returns the first one.
        /// </summary>
        private void Init()
        {
            Add(00, "Підтверджено");
        }

        /// <summary>
        /// Appends without checking whether the key already exists.
        /// </summary>
        private void Add(uint key, string val)
        {
            responseCodes.Add(new KeyValuePair<uint, string>(key, val));
        }
        #endregion
    }
}
