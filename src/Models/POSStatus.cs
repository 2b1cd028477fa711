/*
 * Holds one operation's result as POS.ReturnValues copies it from the terminal library. The same
 * shape is serialized to JSON log lines and parsed back for invoice lookups and daily totals.
 */
using System;

namespace BPOS1Lib.Models
{
    public class POSStatus
    {
        /// <summary>
        /// Left at 0 unless an error was reported. Daily totals count only entries where it is 0.
        /// </summary>
        public byte LastErrorCode;
        public string LastErrorDescription;
        public UInt32 ResponseCode;
        public string TerminalID;
        public string MerchantID;
        public string pan;
        public string rrn;
        public string AuthCode;
        public string DateTime;
        public UInt32 InvoiceNum;
        public string ExpDate;
        public string CardHolder;
        public string IssuerName;
        public UInt32 TotalsDebitNum;
        public UInt32 TotalsDebitAmt;
        public UInt32 TotalsCreditNum;
        public UInt32 TotalsCreditAmt;
        public UInt32 TotalsCancelledNum;
        public UInt32 TotalsCancelledAmt;
        public byte SignVerif;
        public UInt32 TxnNum;
        public UInt32 Amount;
        public UInt32 AddAmount;
        public byte TxnType;
        public byte EntryMode;
        public string emvAID;
    }
}
