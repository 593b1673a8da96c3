/*
 * Drives a card terminal over a serial link, where each request is a fixed or assembled byte frame
 * and each reply arrives in two stages. While responseMode is false, a single-byte chunk acts as
 * an acceptance check: 0x06 switches into response mode, and anything else ends the command with
 * Complete(false). Later chunks are appended to the inherited response buffer, and each command
 * parses the buffer once it reaches the length that command expects. Only the sale command builds
 * its frame at run time, packing amount, quantity, date and time as decimal digits two per byte,
 * and it records its outcome in a SwipeSale.
 */
#region

using System;
using System.Linq;
using System.Text;
using NLog;
using Service.Device.Helpers;

#endregion

namespace Service.CreditHandler.Commands.Swipe
{
    /// <summary>
    /// Outcome of a swipe sale: the result status, a printable copy of the request frame, and the
    /// card brand, Stan and four card number characters read from the reply.
    /// </summary>
    public class SwipeSale
    {
        public SwipeSaleTransactionResult TransactionResult { get; set; }
        public string TransactionData { get; set; }
        public string CardBrand { get; set; }
        public string Stan { get; set; }
        public string CardNumber { get; set; }
    }

    /// <summary>
    /// Queries terminal status and reads a connection flag, a vend limit and a maximum amount from
    /// a 31-byte reply.
    /// </summary>
    public class GetStatusCommand : SerialCommand, iSerialCommand
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Set once the terminal accepts the request; it decides whether a one-byte chunk is taken
        /// as the acceptance reply or as reply data.
        /// </summary>
        private bool responseMode;

        public bool IsAciConnected { get; set; }
        public int MaxVends { get; set; }

        public decimal MaxAmount { get; set; }

        public GetStatusCommand()
        {
            timeout = 30000;
            command = new byte[] {2, 2, 3, 0, 0, 15, 1, 2, 3, 0, 0, 9, 223, 121, 0, 223, 122, 0, 223, 123, 0, 3, 163};
        }

        /// <summary>
        /// Resets the acceptance state and the connection flag before base initialization, so a
        /// reused instance starts again at the acceptance stage.
        /// </summary>
        public override void Initialize()
        {
            responseMode = false;
            IsAciConnected = false;
            base.Initialize();
        }

        public override void SetResponse(byte[] response)
        {
            // A chunk longer than one byte that arrives before acceptance skips this check and is
            // appended as reply data.
            if (!responseMode && response.Length == 1)
            {
                if (response[0] == 0x06)
                {
                    responseMode = true;
                }
                else
                {
                    logger.Error("Problem with GetStatusCommand, transmission failed");
                    Complete(false);
                }
            }
            else
            {
                if (this.response == null) this.response = response;
                else this.response = this.response.Concat(response).ToArray();

                // Parsing runs only when the accumulated buffer is exactly 31 bytes long.
                if (this.response.Length == 31)
                {
                    // A zero byte at index 15 sets the connection flag; any other value leaves it
                    // unchanged.
                    if (this.response[15] == 0x0)
                    {
                        IsAciConnected = true;
                    }

                    // The byte is read as two decimal digits taken from its hex form: 0x12 gives
                    // "12" and so 12 vends.
                    MaxVends = int.Parse(BitConverter.ToString(new[] {this.response[19]}));

                    // The six bytes at indexes 23 to 28 hold twelve decimal digits in hundredths.
                    // Example: 00 00 00 01 25 00 becomes "000000012500", then "12500" after
                    // trimming zeros, then 125.00 after dividing by 100. All zeros trim to an
                    // empty string, which PadLeft turns back into "0".
                    var max = BitConverter.ToString(this.response.Skip(23).Take(6).ToArray());
                    max = max.Replace("-", string.Empty).TrimStart(new[] {'0'}).PadLeft(1, '0');
                    MaxAmount = decimal.Parse(max) / 100;

                    Complete(true);
                }
            }
        }

        event EventHandler<bool> iSerialCommand.CommandComplete
        {
            add => CommandComplete += value;
            remove => CommandComplete -= value;
        }

        byte[] iSerialCommand.GetCommand() => GetCommand();
        byte[] iSerialCommand.GetResponse() => GetResponse();
        int iSerialCommand.GetTimeout() => GetTimeout();

        void iSerialCommand.Complete(bool success) => Complete(success);
    }

    /// <summary>
    /// Reads a 16-character ASCII serial number from a 41-byte reply.
    /// </summary>
    public class GetSerialNumberCommand : SerialCommand, iSerialCommand
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private bool responseMode;

        public string SerialNumber { get; set; }

        public GetSerialNumberCommand()
        {
            timeout = 30000;
            command = new byte[] {0x02, 0x02, 0x03, 0x00, 0x00, 0x09, 0x01, 0x02, 0x00, 0x00, 0x00, 0x03, 0xDF, 0x02, 0x00, 0x03, 0xD6};
            SerialNumber = string.Empty;
        }

        public override void SetResponse(byte[] response)
        {
            if (!responseMode && response.Length == 1)
            {
                if (response[0] == 0x06)
                {
                    responseMode = true;
                }
                else
                {
                    logger.Error("Problem with GetSerialNumberCommand, transmission failed");
                    Complete(false);
                }
            }
            else
            {
                if (this.response == null) this.response = response;
                else this.response = this.response.Concat(response).ToArray();

                // Completes only when exactly 41 bytes have accumulated, then takes ASCII bytes 15
                // to 30 as the serial number.
                if (this.response.Length == 41)
                {
                    SerialNumber = Encoding.ASCII.GetString(this.response.Skip(15).Take(16).ToArray());
                    Complete(true);
                }
            }
        }

        event EventHandler<bool> iSerialCommand.CommandComplete
        {
            add => CommandComplete += value;
            remove => CommandComplete -= value;
        }

        byte[] iSerialCommand.GetCommand() => GetCommand();
        byte[] iSerialCommand.GetResponse() => GetResponse();
        int iSerialCommand.GetTimeout() => GetTimeout();

        void iSerialCommand.Complete(bool success) => Complete(success);
    }

    /// <summary>
    /// Asks the terminal to reboot; only the length of the reply is checked, not its content.
    /// </summary>
    public class RebootTerminalCommand : SerialCommand, iSerialCommand
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private bool responseMode;

        public RebootTerminalCommand()
        {
            timeout = 3000;
            command = new byte[] {0x02, 0x02, 0x03, 0x00, 0x00, 0x06, 0x01, 0x00, 0x01, 0x00, 0x00, 0x00, 0x03, 0x04};
        }

        public override void SetResponse(byte[] response)
        {
            if (!responseMode && response.Length == 1)
            {
                if (response[0] == 0x06)
                {
                    responseMode = true;
                }
                else
                {
                    logger.Error("Problem with Reboot device command, transmission failed");
                    Complete(false);
                }
            }
            else
            {
                if (this.response == null) this.response = response;
                else this.response = this.response.Concat(response).ToArray();

                // Any 14-byte reply counts as success once the request has been accepted.
                if (this.response.Length == 14)
                {
                    Complete(true);
                }
            }
        }

        event EventHandler<bool> iSerialCommand.CommandComplete
        {
            add => CommandComplete += value;
            remove => CommandComplete -= value;
        }

        byte[] iSerialCommand.GetCommand() => GetCommand();
        byte[] iSerialCommand.GetResponse() => GetResponse();
        int iSerialCommand.GetTimeout() => GetTimeout();

        void iSerialCommand.Complete(bool success) => Complete(success);
    }

    /// <summary>
    /// Runs a card sale for an amount and quantity, then reads either a completion record or a
    /// cancel record.
    /// </summary>
    public class SaleTransactionCommand : SerialCommand, iSerialCommand
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly decimal amount;
        private readonly int quantity;

        private bool responseMode;

        public SwipeSale Result { get; set; }

        public SaleTransactionCommand(decimal amount, int quantity)
        {
            timeout = 120000;
            this.amount = amount;
            this.quantity = quantity;
            Result = new SwipeSale();

            var amt = new byte[] {0x00, 0x00};
            var qty = quantity.ToString();
            // The quantity is packed as decimal digits two per byte, padded to an even digit
            // count: 5 gives "05" and the byte 0x05, and 123 gives "0123" and the bytes 0x01 0x23.
            var xqty = Convert.FromHexString(qty.PadLeft(qty.Length + qty.Length % 2, '0'));

            // A frame is built only for a positive amount; zero or a negative amount leaves
            // command unassigned here and sets the result to ERROR.
            if (amount > 0.00m)
            {
                // The amount becomes six bytes: ten zero-padded dollar digits packed into five
                // bytes, plus the two cent digits parsed as hex so they stay packed digits.
                // Example: 12.50 gives "0000000012" as 00 00 00 00 12, and "50" as 0x50.
                var split = amount.ToString("F2").Split('.');
                var dollars = Convert.FromHexString(split[0].PadLeft(10, '0'));
                var cents = int.Parse(split[1], System.Globalization.NumberStyles.HexNumber);
                amt = dollars.Concat(new[] {(byte) cents}).ToArray();

                // The date and time fields use the same packing from the local clock, one byte per
                // two-digit value: hour 9 gives 0x09 and minute 45 gives 0x45.
                var year = Convert.FromHexString((DateTime.Now.Year % 100).ToString("D2"));
                var month = Convert.FromHexString(DateTime.Now.Month.ToString("D2"));
                var day = Convert.FromHexString(DateTime.Now.Day.ToString("D2"));

                var hour = Convert.FromHexString(DateTime.Now.Hour.ToString("D2"));
                var minutes = Convert.FromHexString(DateTime.Now.Minute.ToString("D2"));
                var sec = Convert.FromHexString(DateTime.Now.Second.ToString("D2"));

                // Both length bytes grow with the number of packed quantity bytes, which keeps
                // them in step with the variable-length quantity field appended below.
                var cmd = new byte[] {0x02, 0x02, 0x03, 0x00, 0x00, (byte) (0x1D + xqty.Length), 0x01, 0xD2, 0x00, 0x00, 0x00, (byte) (0x17 + xqty.Length), 0x9F, 0x02, 0x06};
                cmd = cmd.Concat(amt).ToArray();
                cmd = cmd.Concat(new byte[] {0x9A, 0x03}).Concat(year).Concat(month).Concat(day).ToArray();
                cmd = cmd.Concat(new byte[] {0x9F, 0x21, 0x03}).Concat(hour).Concat(minutes).Concat(sec).ToArray();
                cmd = cmd.Concat(new byte[] {0xDF, 0x48, (byte) xqty.Length}).Concat(xqty).ToArray();
                cmd = cmd.Concat(new byte[] {0x03}).ToArray();

                // This LRC leaves out the leading byte and covers everything from the second byte
                // through the closing 0x03.
                var lrc = new[] {CalculateLRC(cmd.Skip(1).Take(cmd.Length - 1).ToArray())};
                command = cmd.Concat(lrc).ToArray();

                // A printable form of the finished frame is kept in the result and written to the
                // info log.
                Result.TransactionData = SerialCommandRunner.PrintByteArray(command);
                logger.Info(Result.TransactionData);
            }
            else
            {
                Result.TransactionResult = SwipeSaleTransactionResult.ERROR;
            }
        }

        /// <summary>
        /// After acceptance, each chunk is appended and the buffer is then tested against two reply
        /// shapes in the same call.
        /// </summary>
        public override void SetResponse(byte[] response)
        {
            if (!responseMode && response.Length == 1)
            {
                if (response[0] == 0x06)
                {
                    logger.Info("UPT1000 has accepted the SaleTransactionCommand");
                    responseMode = true;
                }
                else
                {
                    logger.Error("Problem with SaleTransactionCommand, UPT1000 has rejected command, transaction failed");
                    Result.TransactionResult = SwipeSaleTransactionResult.ERROR;
                    Complete(false);
                }
            }
            else
            {
                if (this.response == null) this.response = response;
                else this.response = this.response.Concat(response).ToArray();

                // The completion record is whole once index 27, which holds the card brand length,
                // is present and the buffer has at least 37 plus that many bytes. Example: a brand
                // length of 4 needs 41 bytes.
                if (this.response.Length > 27 && this.response.Length >= 37 + this.response[27])
                {
                    // 0x05 at index 15 counts as success, and any other value counts as a decline;
                    // Complete(true) follows either way because the reply was read.
                    if (this.response[15] == 0x05)
                    {
                        logger.Info($"Reports transaction success for amount {amount} qty {quantity}");
                        Result.TransactionResult = SwipeSaleTransactionResult.SUCCESS;
                    }
                    else
                    {
                        logger.Error("Transaction was declined by provider, transaction failed");
                        Result.TransactionResult = SwipeSaleTransactionResult.DECLINED;
                    }

                    // Stan is six ASCII bytes starting at index 19. The brand runs from index 28
                    // for len bytes, and the four card number characters start three bytes after
                    // it. Example: len 4 puts the brand at 28 to 31 and the card characters at 35
                    // to 38.
                    Result.Stan = Encoding.ASCII.GetString(this.response.Skip(19).Take(6).ToArray());
                    var len = this.response[27];
                    Result.CardBrand = Encoding.ASCII.GetString(this.response.Skip(28).Take(len).ToArray());
                    Result.CardNumber = Encoding.ASCII.GetString(this.response.Skip(31 + len).Take(4).ToArray());

                    Complete(true);
                }

                // An 18-byte buffer with 0xDA at index 7 is read as a cancel record; it is too
                // short to also meet the completion check above, which needs at least 37 bytes.
                if (this.response.Length == 18 && this.response[7] == 0xDA)
                {
                    logger.Error("Cancel transaction received, transaction failed");

                    // 0x01 at index 15 marks a timeout; any other value there counts as a
                    // cancellation.
                    if (this.response[15] == 0x01)
                        Result.TransactionResult = SwipeSaleTransactionResult.TIMEOUT;
                    else
                        Result.TransactionResult = SwipeSaleTransactionResult.CANCELLED;

                    Complete(true);
                }
            }
        }

        event EventHandler<bool> iSerialCommand.CommandComplete
        {
            add => CommandComplete += value;
            remove => CommandComplete -= value;
        }

        byte[] iSerialCommand.GetCommand() => GetCommand();
        byte[] iSerialCommand.GetResponse() => GetResponse();
        int iSerialCommand.GetTimeout() => GetTimeout();

        void iSerialCommand.Complete(bool success) => Complete(success);
    }
}
