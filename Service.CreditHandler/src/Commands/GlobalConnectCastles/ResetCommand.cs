/*
 * Sends a fixed reset frame of 0x02, 0x37, 0x03 plus its LRC and records the device's reply code.
 * SetResponse appends chunks until GCCastlesExtension.ResponseComplete accepts the buffer. It then
 * checks the LRC, stores the byte at index 1 in Result and calls Complete(true); an LRC mismatch
 * or a parse exception calls Complete(false).
 */
using NLog;
using Service.Device.Helpers;
using System;
using System.Linq;
using System.Text;

namespace Service.CreditHandler.Commands.GlobalConnectCastles
{
    public class ResetCommand : SerialCommand, iSerialCommand
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public GCCastlesTransactionResult Result { get; set; }

        public ResetCommand()
        {
            timeout = 60000;

            command = new byte[] { 0x02, 0x37, 0x03 };
            command = command.Concat(new byte[] { SerialCommand.CalculateLRC(command) }).ToArray();
        }

        public override void SetResponse(byte[] response)
        {
            if (this.response == null)
            {
                this.response = response;
            }
            else
            {
                this.response = this.response.Concat(response).ToArray();
            }

            if (GCCastlesExtension.ResponseComplete(this.response))
            {
                if (GCCastlesExtension.ResponseLRC(this.response))
                {
                    try
                    {
                        this.Result = GCCastlesExtension.GetResponseResult(this.response[1]);
                        // This completes as true for any result code, so callers must check Result
                        // to learn whether the reset succeeded.
                        Complete(true);
                    }
                    catch (Exception e)
                    {
                        logger.Error(e, "An unhandled exception occurred while parsing response");
                        Complete(false);
                    }
                }
                else
                {
                    logger.Error("Error - response failed LRC " + Encoding.ASCII.GetString(this.response));
                    Complete(false);
                }
            }
        }
    }
}
