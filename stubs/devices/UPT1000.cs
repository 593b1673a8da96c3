// Stand-in for the Castles UPT1000 payment terminal, which is hardware not present here.
// It answers the bytes of each command submitted (Swipe frames and GlobalConnect frames) with the ACK and reply
// frames the command classes parse, built from the request, its state (which a run sets) and the clock, and it
// submits the runner commands at their interval. A request it does not know gets no answer and times out.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Service.Device.Helpers;

namespace Service.Device
{
    public class UPT1000 : ICastlesTerminal
    {
        public enum SaleOutcome { Approved, Declined, Cancelled, NoAnswer }

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly object port = new object();
        private readonly Timer runner;
        private readonly Dictionary<byte, string> settings = new Dictionary<byte, string>();
        private int stan;

        public string SerialNumber { get; set; } = "UPT1000";
        public bool Offline { get; set; }
        public string IpAddress { get; set; } = string.Empty;
        public int PendingTransactions { get; set; }
        // what the terminal reports in its heartbeat; Offline, PendingTransactions and IpAddress hold what the client last read of it
        public (bool Offline, int PendingTransactions, string IpAddress) Heartbeat { get; set; } = (false, 0, string.Empty);
        public bool AciConnected { get; set; } = true;
        public decimal MaxAmount { get; set; } = 50M;
        public int MaxVends { get; set; } = 10;
        public SaleOutcome Outcome { get; set; }
        public string CardBrand { get; set; } = "VISA";
        public string CardNumber { get; set; } = "4111111111111111";
        public int Reboots { get; private set; }
        public Dictionary<string, RunnerCommand> RunnerCommands { get; } = new Dictionary<string, RunnerCommand>();

        public UPT1000()
        {
            runner = new Timer(_ => RunDueCommands(), null, 1000, 1000);
        }

        public void AddRunnerCommand(string name, RunnerCommand command)
        {
            lock (RunnerCommands) RunnerCommands[name] = command;
        }

        public void SubmitCommand(SerialCommand command)
        {
            command.Initialize();
            Task.Run(() =>
            {
                lock (port)
                {
                    try
                    {
                        var reply = Answer(command.GetCommand());
                        if (reply == null)
                        {
                            Thread.Sleep(command.GetTimeout());
                            command.Complete(false);
                        }
                        reply?.ForEach(command.SetResponse);
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, "UPT1000 - the command failed on its reply");
                    }
                }
            });
        }

        private void RunDueCommands()
        {
            lock (RunnerCommands)
            {
                foreach (var runnerCommand in RunnerCommands.Values.Where(x => DateTime.Now - x.LastRun >= x.Interval))
                {
                    runnerCommand.LastRun = DateTime.Now;
                    SubmitCommand(runnerCommand.SerialCommand);
                }
            }
        }

        #region Swipe frames: 02 | 02 03 00 00 LEN 01 CMD SUB 00 00 TLVLEN TLVs 03 | LRC of all after STX

        private List<byte[]> Answer(byte[] request)
        {
            if (request == null)   // a listening command: the heartbeat
            {
                return new List<byte[]> { GcFrame('5', Record('1', Heartbeat.Offline ? "0" : "1") + Record('2', Heartbeat.PendingTransactions.ToString()) + Record('4', Heartbeat.IpAddress)) };
            }
            if (request.Length <= 12 || request[1] != 0x02 || request[2] != 0x03)
            {
                return AnswerGlobalConnect(request);
            }
            if (SerialCommand.CalculateLRC(request[1..^1]) != request[^1])
            {
                return new List<byte[]> { new byte[] { 0x15 } };
            }
            byte[] frame;
            switch ((request[7], request[8]))
            {
                case (0x02, 0x03):
                    frame = SwipeFrame(0x02, 0x03, Tlv(0xDF, 0x79, AciConnected ? (byte)0x00 : (byte)0x01)
                        .Concat(Tlv(0xDF, 0x7A, Bcd(MaxVends, 1))).Concat(Tlv(0xDF, 0x7B, Bcd((long)(MaxAmount * 100), 6))));
                    break;
                case (0x02, 0x00):   // the serial number, then the terminal's clock
                    frame = SwipeFrame(0x02, 0x00, Tlv(0xDF, 0x02, Encoding.ASCII.GetBytes(SerialNumber.PadLeft(16, '0')))
                        .Concat(Tlv(0x9A, Convert.FromHexString(DateTime.Now.ToString("yyMMddHHmmss")))));
                    break;
                case (0x00, 0x01):
                    Reboots++;
                    frame = SwipeFrame(0x00, 0x01, Array.Empty<byte>());
                    break;
                case (0xD2, 0x00):
                    frame = Sale(Tlvs(request));
                    break;
                default:
                    return null;
            }
            return new List<byte[]> { new byte[] { 0x06 }, frame };
        }

        private byte[] Sale(Dictionary<string, byte[]> tlvs)
        {
            if (Outcome == SaleOutcome.Cancelled || Outcome == SaleOutcome.NoAnswer)
            {
                return SwipeFrame(0xDA, 0x00, Tlv(0xDF, 0x30, Outcome == SaleOutcome.NoAnswer ? (byte)0x01 : (byte)0x02));
            }
            var approved = Outcome == SaleOutcome.Approved && FromBcd(tlvs["9F-02"]) <= MaxAmount * 100 && FromBcd(tlvs["DF-48"]) <= MaxVends;
            return SwipeFrame(0xD2, 0x00, Tlv(0xDF, 0x30, approved ? (byte)0x05 : (byte)0x06)
                .Concat(Tlv(0xDF, 0x31, Encoding.ASCII.GetBytes((++stan).ToString("D6"))))
                .Concat(Tlv(0xDF, 0x32, Encoding.ASCII.GetBytes(CardBrand)))
                .Concat(Tlv(0xDF, 0x33, Encoding.ASCII.GetBytes(CardNumber[^4..]))));
        }

        private static Dictionary<string, byte[]> Tlvs(byte[] request)
        {
            var tlvs = new Dictionary<string, byte[]>();
            for (var i = 12; i < request.Length - 2;)
            {
                var tagLength = (request[i] & 0x1F) == 0x1F ? 2 : 1;
                var length = request[i + tagLength];
                tlvs[BitConverter.ToString(request, i, tagLength)] = request.Skip(i + tagLength + 1).Take(length).ToArray();
                i += tagLength + 1 + length;
            }
            return tlvs;
        }

        private static IEnumerable<byte> Tlv(byte tag1, byte tag2, params byte[] value) => new byte[] { tag1, tag2, (byte)value.Length }.Concat(value);

        private static IEnumerable<byte> Tlv(byte tag, byte[] value) => new byte[] { tag, (byte)value.Length }.Concat(value);

        private static byte[] Bcd(long value, int length) => Convert.FromHexString(value.ToString("D" + length * 2));

        private static long FromBcd(byte[] bcd) => long.Parse(Convert.ToHexString(bcd));

        private static byte[] SwipeFrame(byte cmd, byte sub, IEnumerable<byte> tlvs)
        {
            var data = tlvs.ToArray();
            var body = new byte[] { 0x02, 0x03, 0x00, 0x00, (byte)(data.Length + 6), 0x01, cmd, sub, 0x00, 0x00, (byte)data.Length }.Concat(data).Append((byte)0x03).ToArray();
            return new byte[] { 0x02 }.Concat(body).Append(SerialCommand.CalculateLRC(body)).ToArray();
        }

        #endregion

        #region GlobalConnect frames: 02 | CMD or result | ASCII data | 03 | LRC of all before it

        private List<byte[]> AnswerGlobalConnect(byte[] request)
        {
            if (SerialCommand.CalculateLRC(request[..^1]) != request[^1])
            {
                return new List<byte[]> { GcFrame('9', string.Empty) };
            }
            switch ((char)request[1])
            {
                case '4':
                    var cents = Encoding.ASCII.GetString(request, 4, request.Length - 6);
                    var amount = cents.Length == 0 ? 0 : decimal.Parse(cents) / 100;
                    var transactionId = (++stan).ToString("D6");
                    switch (Outcome)
                    {
                        case SaleOutcome.Approved when amount <= MaxAmount:
                            return new List<byte[]> { GcFrame('1', transactionId.Length.ToString("D2") + transactionId) };
                        case SaleOutcome.Cancelled:
                            return new List<byte[]> { GcFrame('3', string.Empty) };
                        case SaleOutcome.NoAnswer:
                            return null;
                        default:
                            return new List<byte[]> { GcFrame('2', string.Empty) };
                    }
                case '5':
                    settings[request[2]] = request.Length > 5 ? Encoding.ASCII.GetString(request, 5, request.Length - 7) : string.Empty;
                    return new List<byte[]> { GcFrame('1', string.Empty) };
                case '6':
                    var values = new Dictionary<byte, string>(settings) { [0x31] = SerialNumber };
                    return new List<byte[]> { GcFrame('1', string.Concat(values.Where(x => request.Length == 4 || x.Key == request[2]).Select(x => Record((char)x.Key, x.Value)))) };
                case '7':
                    Reboots++;
                    return new List<byte[]> { GcFrame('1', string.Empty) };
                default:
                    return null;
            }
        }

        private static string Record(char type, string data) => type + data.Length.ToString("D2") + data;

        private static byte[] GcFrame(char result, string data)
        {
            var frame = Encoding.ASCII.GetBytes("\u0002" + result + data + "\u0003");
            return frame.Append(SerialCommand.CalculateLRC(frame)).ToArray();
        }

        #endregion
    }
}
