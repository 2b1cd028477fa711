// Plays the cash register: one purchase through BPOS1Lib.POS.
// Usage: example <receipts folder> <terminal ip> <port> <amount>
using BPOS1Lib;
using System;
using System.Threading.Tasks;

namespace Example
{
    class Program
    {
        static async Task Main(string[] args)
        {
            // Arguments past the fourth are ignored.
            if (args.Length < 4)
            {
                Console.WriteLine("Usage: example <receipts folder> <terminal ip> <port> <amount>");
                return;
            }
            var pos = new POS(args[0], args[1], args[2]);
            pos.PrintOnRro += (text, text2) => Console.WriteLine(text2 + Environment.NewLine + text);
            // uint.Parse throws on a sign, a non-digit or a value over uint.MaxValue, before
            // Purchase runs.
            await pos.Purchase(uint.Parse(args[3]));
            Console.WriteLine("Response code: " + pos.PosStatus.ResponseCode + " " + pos.GetResponseMsg(pos.PosStatus.ResponseCode));
            Console.WriteLine("RRN: " + pos.PosStatus.rrn);
            Console.WriteLine("Invoice: " + pos.PosStatus.InvoiceNum);
        }
    }
}
