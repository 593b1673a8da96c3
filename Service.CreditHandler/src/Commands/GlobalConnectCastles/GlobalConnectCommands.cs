/*
 * Builds and parses serial frames for a payment device that replies with a start byte, an ASCII
 * status byte, optional length-prefixed fields, an end byte 0x03 and a trailing LRC byte. Each
 * command class builds its outgoing frame in its constructor. It then receives reply chunks
 * through SetResponse, which appends them to the inherited response buffer until the extension
 * checks find the frame whole and its LRC matching. Parsing then sets Result and other properties
 * and calls Complete; true means the frame was read, whatever status it carried. The extension
 * methods supply frame checks, amount encoding and status mapping shared by the three commands.
 */
#region

using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using NLog;
using Service.Device.Helpers;

#endregion

namespace Service.CreditHandler.Commands.GlobalConnectCastles
{
    /// <summary>
    /// Helpers used by the command classes for frame checks, digit encoding and status mapping.
    /// </summary>
    public static class GCCastlesExtension
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Returns false for null or for fewer than four bytes. Otherwise the frame counts as whole
        /// only when the first 0x03 in the buffer sits second from the end, which leaves exactly
        /// one byte for the LRC. Example: {0x02,'1',0x03,x} has 0x03 at index 2, which equals 4-2,
        /// so the result is true. While chunks are still arriving and no 0x03 has been seen,
        /// IndexOf gives -1 and the result is false.
        /// </summary>
        public static bool ResponseComplete(this byte[] response)
        {
            /*
             * Response must be a min of 4 bytes <STX> <Status> <TransactionCode> <ETX>
             */
            if (response != null && response.Length >= 4)
            {
                return Array.IndexOf(response, (byte)0x03) == response.Length - 2;
            }
            else
                return false;
        }

        /// <summary>
        /// Converts a money amount to whole hundredths, rounding halves away from zero: 12.345
        /// becomes 1234.5 and then 1235, and -0.005 becomes -1.
        /// </summary>
        public static int ToIntegerCurrency(this decimal value)
        {
            return (int)Math.Round((100 * value), MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Writes the absolute value as ASCII decimal digits, left-padded with '0' up to minlength
        /// when that is longer; a negative minlength is used as its absolute value. Example: 7 with
        /// minlength 2 gives "07", the bytes 0x30 0x37, while 1250 with minlength 2 stays "1250".
        /// </summary>
        public static byte[] ToByteDigits(this int value, int minlength = 0)
        {
            value = Math.Abs(value);
            minlength = Math.Abs(minlength);
            var stringDigit = value.ToString();

            if (minlength > 0 & minlength > stringDigit.Length)
            {
                stringDigit = stringDigit.PadLeft(minlength, '0');
            }

            return Encoding.ASCII.GetBytes(stringDigit);
        }

        /// <summary>
        /// Recomputes the LRC over every byte except the last and compares it with the last byte.
        /// The callers run ResponseComplete first, so the buffer already has at least four bytes.
        /// </summary>
        public static bool ResponseLRC(this byte[] response) {
            //check lrc
            var lRC = SerialCommand.CalculateLRC(response.Take(response.Length - 1).ToArray());
            var responseLRC = response[response.Length - 1];
            return lRC == responseLRC;
        }

        /// <summary>
        /// Maps the ASCII status character at frame index 1 to a result. '1' to '5' give SUCCESS,
        /// DECLINED, CANCELLED, OFFLINE and HEARTBEAT; any other byte, including a raw 1 rather
        /// than '1', falls back to ERROR.
        /// </summary>
        public static GCCastlesTransactionResult GetResponseResult(byte resultByte) {
            var result = GCCastlesTransactionResult.ERROR;
            switch (resultByte) {
                case (byte)'1':
                    result = GCCastlesTransactionResult.SUCCESS;
                    break;
                case (byte)'2':
                    result = GCCastlesTransactionResult.DECLINED;
                    break;
                case (byte)'3':
                    result = GCCastlesTransactionResult.CANCELLED;
                    break;
                case (byte)'4':
                    result = GCCastlesTransactionResult.OFFLINE;
                    break;
                case (byte)'5':
                    result = GCCastlesTransactionResult.HEARTBEAT;
                    break;
            }
            return result;
        }

        /// <summary>
        /// Maps an ASCII reason character the same way: '1' to '3' give the three specific reasons,
        /// and anything else gives ERROR.
        /// </summary>
        public static GCCastlesDeclineReason GetDeclineReason(byte declineByte)
        {
            var result = GCCastlesDeclineReason.ERROR;
            switch (declineByte) {
                case (byte)'1':
                    result = GCCastlesDeclineReason.INSUFFICIENT_FUNDS;
                    break;
                case (byte)'2':
                    result = GCCastlesDeclineReason.ACCOUNT_ERROR;
                    break;
                case (byte)'3':
                    result = GCCastlesDeclineReason.CREDIT_DECLINED;
                    break;
            }
            return result;
        }
    }

    /// <summary>
    /// Parses a reply that carries either a stored value card number on success or a run of
    /// heartbeat setting records.
    /// </summary>
    public class SessionBeginCommand : SerialCommand, iSerialCommand
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public GCCastlesTransactionResult Result { get; set; }
        public string StoredValueCardNumber { get; set; }
        public bool Offline { get; set;}
        public int PendingTransactions { get; set; }
        public int CellularReception { get; set; }
        public string IpAddress { get; set; }

        /// <summary>
        /// Clears the card number after base initialization, so a reused instance does not report
        /// an earlier card; this override resets only that property.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();
            StoredValueCardNumber = string.Empty;
        }

        public SessionBeginCommand()
        {
        }

        /// <summary>
        /// Each call appends the new chunk to the buffer, so a frame split across several serial
        /// reads is parsed once it is whole; until then the method returns without calling
        /// Complete. A parse exception, such as non-digit length characters, is logged and reported
        /// as Complete(false), and an LRC mismatch is reported the same way.
        /// </summary>
        [SuppressMessage("ReSharper", "PossibleNullReferenceException")]
        public override void SetResponse(byte[] response) {

            //read into current response buffer
            if (base.response == null) base.response = response;
            else base.response = base.response.Concat(response).ToArray();

            if (base.response.ResponseComplete()) {
                if (base.response.ResponseLRC()) {
                    try {
                        Result = GCCastlesExtension.GetResponseResult(base.response[1]);

                        var totalParsedLength = 0;
                        if (Result == GCCastlesTransactionResult.SUCCESS) {
                            // On success, bytes 2 and 3 are a two-digit ASCII length and the card
                            // number follows from byte 4. Example: 0x02 '1' '0' '4' '1' '2' '3'
                            // '4' 0x03 lrc gives length 4 and card number "1234"; a length of 00
                            // leaves the card number unchanged.
                            totalParsedLength = int.Parse(Encoding.ASCII.GetString(base.response.Skip(2).Take(2).ToArray()));
                            if (totalParsedLength > 0) {
                                StoredValueCardNumber = Encoding.ASCII.GetString(base.response.Skip(4).Take(totalParsedLength).ToArray());
                            }
                        } else if (Result == GCCastlesTransactionResult.HEARTBEAT) {
                            // A heartbeat body is a run of records, each made of one type byte, a
                            // two-digit ASCII data length and that many data bytes; ptr walks them
                            // from index 2, moving past one record at a time.
                            var ptr = 2; //skip first two indicator bytes
                            var settingTypeLength = 1; //start
                            var lengthOfLength = 2; //content-length
                            // The loop runs while a full type-and-length header still fits, so it
                            // stops at the trailing 0x03 and LRC, where only two bytes remain.
                            // Example: 0x02 '5' T '0' '1' '0' 0x03 lrc is 8 bytes; at ptr 2 the
                            // length "01" is read, bytes 2 to 5 go to readSettingData, ptr becomes
                            // 6, and 6 + 3 > 8 ends the loop.
                            while (ptr + settingTypeLength + lengthOfLength <= base.response.Length) {
                                totalParsedLength = int.Parse(Encoding.ASCII.GetString(base.response.Skip(ptr + settingTypeLength).Take(lengthOfLength).ToArray()));
                                readSettingData(base.response.Skip(ptr).Take(settingTypeLength + lengthOfLength + totalParsedLength).ToArray());
                                ptr += settingTypeLength + lengthOfLength + totalParsedLength;
                            }
                        }
                        // True here means the frame was read and checked; the device outcome,
                        // including DECLINED or ERROR, is held in Result.
                        Complete(true);
                    } catch (Exception ex) {
                        logger.Error(ex, "An unhandled exception occurred while parsing response");
                        Complete(false);
                    }
                } else {
                    logger.Error($"Error - response failed LRC {Encoding.ASCII.GetString(base.response)}");
                    Complete(false);
                }
            }
        }

        /// <summary>
        /// Decodes one heartbeat record into the matching property. Its own catch logs bad data, so
        /// one malformed record, such as an empty pending count, does not fail the whole response;
        /// the caller has already used the same length to move to the next record.
        /// </summary>
        private void readSettingData(byte[] setting) {
            try {
                var settingTypeLength = 1;
                var lengthOfLength = 2;
                var dataLength = int.Parse(Encoding.ASCII.GetString(setting.Skip(settingTypeLength).Take(lengthOfLength).ToArray()));
                var data = setting.Skip(settingTypeLength + lengthOfLength).Take(dataLength).ToArray();

                // The type byte is cast straight to GctHeartbeat, so a value outside the handled
                // cases only logs an error and the record is skipped.
                switch ((GctHeartbeat)setting[0]) {
                    case GctHeartbeat.OFFLINE:
                        // Offline is true only when the first data byte is '0'; an empty data
                        // field yields the default 0 byte and so gives false.
                        Offline = data.FirstOrDefault() == (byte)'0';
                        break;
                    case GctHeartbeat.PENDING:
                        //Pending Transactions (eg 0)
                        PendingTransactions = int.Parse(Encoding.ASCII.GetString(data));
                        break;
                    case GctHeartbeat.RECEPTION:
                        //Cellular Reception (requested via Get Settings; blank otherwise)
                        CellularReception = data.Length > 0 ? int.Parse(Encoding.ASCII.GetString(data)) : 0;
                        break;
                    case GctHeartbeat.IPADDRESS:
                        //IP Address (requested via Get Settings; blank otherwise)
                        IpAddress = Encoding.ASCII.GetString(data);
                        break;
                    default:
                        logger.Error($"Unrecognized GctSetting Type");
                        break;
                }
            } catch (Exception ex) {
                logger.Error(ex, "An unhandled exception has occurred");
            }
        }

        /// <summary>
        /// The explicit interface members forward to the inherited SerialCommand members, so the
        /// command can run through iSerialCommand with no added behavior.
        /// </summary>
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
    /// Builds a sale frame for an amount and reads back the transaction identifier on success.
    /// </summary>
    public class SaleTransactionCommand : SerialCommand, iSerialCommand
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly decimal amount;

        public GCCastlesTransactionResult Result { get; set; }
        public string TransactionId { get; set; }

        public SaleTransactionCommand(decimal amount)
        {
            // Result reads as ERROR until a complete frame has been parsed.
            Result = GCCastlesTransactionResult.ERROR;
            timeout = 30000;
            this.amount = Math.Abs(amount);

            // The frame is built only for a non-negative amount; for a negative one this
            // constructor assigns no command, while the stored amount is still made positive.
            if (amount >= 0) {
                // Example: 12.50 becomes 1250 hundredths and the ASCII digits "1250". Its length 4
                // is sent as "04", giving 0x02 0x34 '0' '4' '1' '2' '5' '0' 0x03 followed by the
                // LRC.
                var amountDigits = amount.ToIntegerCurrency().ToByteDigits(2);
                command = new byte[] { 0x02, 0x34 };
                if (amount > 0) {
                    command = command.Concat(amountDigits.Length.ToByteDigits(2)).ToArray();
                    command = command.Concat(amountDigits).ToArray();
                } else {
                    // A zero amount sends two raw 0x00 bytes in the length position, not ASCII
                    // "00", and no amount digits.
                    command = command.Concat(new byte[] { 0x00, 0x00 }).ToArray();
                }
                command = command.Concat(new byte[] { 0x03 }).ToArray();

                //add lrc
                var lrc = CalculateLRC(command);
                // The LRC covers every byte from the leading 0x02 through 0x03, which is the same
                // span ResponseLRC checks on replies.
                command = command.Concat(new[] { lrc }).ToArray();
            }
        }

        /// <summary>
        /// Uses the same buffering and checks as SessionBeginCommand. On success, bytes 2 and 3
        /// give the ASCII length of the transaction identifier that starts at byte 4, so '0' '6'
        /// followed by six characters sets a six-character TransactionId.
        /// </summary>
        [SuppressMessage("ReSharper", "PossibleNullReferenceException")]
        public override void SetResponse(byte[] response) {

            //read into current response buffer
            if (base.response == null) base.response = response;
            else base.response = base.response.Concat(response).ToArray();

            if (base.response.ResponseComplete()) {
                if (base.response.ResponseLRC()) {
                    try {
                        Result = GCCastlesExtension.GetResponseResult(base.response[1]);
                        if (Result == GCCastlesTransactionResult.SUCCESS) {
                            var lenL = int.Parse(Encoding.ASCII.GetString(base.response.Skip(2).Take(2).ToArray()));
                            TransactionId = Encoding.ASCII.GetString(base.response.Skip(4).Take(lenL).ToArray());
                        }
                        Complete(true);
                    } catch (Exception ex) {
                        logger.Error(ex, "An unhandled exception occurred while parsing response");
                        Complete(false);
                    }
                } else {
                    logger.Error($"Error - response failed LRC {Encoding.ASCII.GetString(base.response)}");
                    Complete(false);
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
    /// Sends one setting type byte with an optional length-prefixed ASCII value and reads back only
    /// the status byte.
    /// </summary>
    public class SetSettingsCommand : SerialCommand, iSerialCommand
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public GCCastlesTransactionResult Result { get; set; }

        /// <summary>
        /// Example: setting byte S with value 7 gives 0x02 0x35 S '0' '1' '7' 0x03 followed by the
        /// LRC; value 120 gives length "03" and the digits "120".
        /// </summary>
        public SetSettingsCommand(GctSetting setting, int value)
        {
            timeout = 60000;
            command = new byte[] { 0x02, 0x35 };
            command = command.Concat(new[] { (byte)setting }).ToArray();
            var valueBytes = value.ToByteDigits(1);

            // A negative value sends no length or digits, only the setting byte followed by 0x03,
            // even though valueBytes was computed from its absolute value.
            if (value >= 0) {
                command = command.Concat(valueBytes.Length.ToByteDigits(2)).ToArray();
                command = command.Concat(valueBytes).ToArray();
            }
            command = command.Concat(new byte[] { 0x03 }).ToArray();

            //add lrc
            var lrc = CalculateLRC(command);
            command = command.Concat(new[] { lrc }).ToArray();
        }

        /// <summary>
        /// Sends the ASCII bytes of value with a two-digit length; an empty string sends no length
        /// or data, the same as a negative number in the other constructor.
        /// </summary>
        public SetSettingsCommand(GctSetting setting, string value)
        {
            timeout = 60000;
            command = new byte[] { 0x02, 0x35 };
            command = command.Concat(new[] { (byte)setting }).ToArray();
            var valueBytes = Encoding.ASCII.GetBytes(value);

            if (value.Length > 0) {
                command = command.Concat(valueBytes.Length.ToByteDigits(2)).ToArray();
                command = command.Concat(valueBytes).ToArray();
            }
            command = command.Concat(new byte[] { 0x03 }).ToArray();

            //add lrc
            var lrc = CalculateLRC(command);
            command = command.Concat(new[] { lrc }).ToArray();
        }

        public override void SetResponse(byte[] response) {

            //read into current response buffer
            if (base.response == null) base.response = response;
            else base.response = base.response.Concat(response).ToArray();

            if (base.response.ResponseComplete()) {
                if (base.response.ResponseLRC()) {
                    try {
                        // Only the status byte is read; any further bytes before 0x03 are ignored.
                        Result = GCCastlesExtension.GetResponseResult(base.response[1]);
                        Complete(true);
                    } catch (Exception ex) {
                        logger.Error(ex, "An unhandled exception occurred while parsing response");
                        Complete(false);
                    }
                } else {
                    logger.Error($"Error - response failed LRC {Encoding.ASCII.GetString(base.response)}");
                    Complete(false);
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
