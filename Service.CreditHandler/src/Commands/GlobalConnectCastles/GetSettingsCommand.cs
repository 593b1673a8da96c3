/*
 * Queries the device over a framed serial exchange for one setting or, with no selector byte, a
 * request carrying none, and parses the reply into typed properties. The constructor builds the
 * request bytes, and SetResponse is fed reply chunks until GCCastlesExtension.ResponseComplete
 * accepts the buffer. A complete reply is LRC-checked and its byte at index 1 becomes Result. On
 * SUCCESS the bytes from index 2 are walked as records of one type byte, two ASCII length digits
 * and that many data bytes. Each record goes to readSettingData, which sets the matching property,
 * and Complete(true) or Complete(false) then ends the command.
 */
using NLog;
using Service.Device.Helpers;
using System;
using System.Linq;
using System.Text;

namespace Service.CreditHandler.Commands.GlobalConnectCastles
{
    public class GetSettingsCommand : SerialCommand, iSerialCommand
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private GctSetting? setting { get; set; }

        public GCCastlesTransactionResult Result { get; set; }
        public string SerialNumber { get; set; }
        public bool OfflineCC { get; set; }
        public int RetryInterval { get; set; }
        public int MaxRetries { get; set; }
        public int PiggybackRetries { get; set; }
        public string AssetID { get; set; }
        public string LicenseID { get; set; }
        public string SiteID { get; set; }
        public string DeviceID { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string MacAddress { get; set; }
        public string IccID { get; set; }
        public string Version { get; set; }
        public bool Endpoint { get; set; }
        public string OperatorID { get; set; }

        public GetSettingsCommand(GctSetting? setting = null)
        {
            // Starts non-null so callers see an empty serial number when the reply carries none;
            // the other string properties stay null in that case.
            SerialNumber = String.Empty;
            timeout = 60000;

            // The frame is 0x02, 0x36, an optional setting byte, 0x03, then the LRC; for SITEID
            // that is 02 36 38 03 followed by the LRC of those four bytes.
            command = new byte[] { 0x02, 0x36 };
            if (setting != null)
            {
                command = command.Concat(new byte[] { (byte)setting }).ToArray();
                this.setting = setting;
            }

            command = command.Concat(new byte[] { 0x03 }).ToArray();
            // The LRC is computed after ETX is appended, so it covers every byte before it.
            command = command.Concat(new byte[] { SerialCommand.CalculateLRC(command) }).ToArray();
        }

        public override void SetResponse(byte[] response)
        {
            // A reply can span several calls, so chunks are appended. The buffer is never cleared
            // here, so reusing an instance would mix replies.
            if (this.response == null)
            {
                this.response = response;
            }
            else
            {
                this.response = this.response.Concat(response).ToArray();
            }

            // Until the buffer forms a complete frame, the method returns without calling
            // Complete.
            if (GCCastlesExtension.ResponseComplete(this.response))
            {
                if (GCCastlesExtension.ResponseLRC(this.response))
                {
                    try
                    {
                        this.Result = GCCastlesExtension.GetResponseResult(this.response[1]);
                        if (this.Result == GCCastlesTransactionResult.SUCCESS)
                        {
                            int pos = 2;
                            int settingTypeLength = 1;
                            int lengthOfLength = 2;
                            int dataLength = 0;
                            // The walk stops once fewer than three bytes remain from pos, so up to
                            // two trailing bytes are never read as a record. Example: bytes 0x38
                            // '0' '4' 'S' 'I' 'T' 'E' give length 4, a 7-byte record, and pos
                            // moves from 2 to 9.
                            while (pos + settingTypeLength + lengthOfLength <= this.response.Length)
                            {
                                // A length field that is not ASCII digits throws here; the catch
                                // below logs it and calls Complete(false), stopping the walk.
                                dataLength = int.Parse(Encoding.ASCII.GetString(this.response.Skip(pos + settingTypeLength).Take(lengthOfLength).ToArray()));
                                readSettingData(this.response.Skip(pos).Take(settingTypeLength + lengthOfLength + dataLength).ToArray());
                                pos += settingTypeLength + lengthOfLength + dataLength;
                            }
                        }
                        // This is reached for every result code, not only SUCCESS, so callers must
                        // read Result to tell success from other outcomes.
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

        private void readSettingData(byte[] setting)
        {
            try
            {
                int settingTypeLength = 1;
                int lengthOfLength = 2;
                // The length is re-read from the record. Exceptions in this method are caught
                // locally, so one bad value leaves earlier properties set and the walk continues.
                int dataLength = int.Parse(Encoding.ASCII.GetString(setting.Skip(settingTypeLength).Take(lengthOfLength).ToArray()));
                byte[] data = setting.Skip(settingTypeLength + lengthOfLength).Take(dataLength).ToArray();

                switch ((GctSetting)setting[0])
                {
                    case GctSetting.SERIALNUMBER:
                        this.SerialNumber = Encoding.ASCII.GetString(data);
                        break;
                    case GctSetting.OFFLINECC:
                        // Only a first data byte of 0x30 gives false; empty data yields 0, so it
                        // reads as true.
                        this.OfflineCC = data.FirstOrDefault() == 0x30 ? false : true;
                        break;
                    case GctSetting.RETRYINTERVAL:
                        // Non-numeric data throws, is logged below, and leaves the property at its
                        // prior value.
                        this.RetryInterval = int.Parse(Encoding.ASCII.GetString(data));
                        break;
                    case GctSetting.MAXRETRIES:
                        this.MaxRetries = int.Parse(Encoding.ASCII.GetString(data));
                        break;
                    case GctSetting.PIGGYBACKRETRIES:
                        this.PiggybackRetries = int.Parse(Encoding.ASCII.GetString(data));
                        break;
                    case GctSetting.ASSETID:
                        this.AssetID = Encoding.ASCII.GetString(data);
                        break;
                    case GctSetting.LICENSEID:
                        this.LicenseID = Encoding.ASCII.GetString(data);
                        break;
                    case GctSetting.SITEID:
                        this.SiteID = Encoding.ASCII.GetString(data);
                        break;
                    case GctSetting.DEVICEID:
                        this.DeviceID = Encoding.ASCII.GetString(data);
                        break;
                    case GctSetting.USERNAME:
                        this.Username = Encoding.ASCII.GetString(data);
                        break;
                    case GctSetting.PASSWORD:
                        this.Password = Encoding.ASCII.GetString(data);
                        break;
                    case GctSetting.MACADDRESS:
                        this.MacAddress = Encoding.ASCII.GetString(data);
                        break;
                    case GctSetting.ICCID:
                        this.IccID = Encoding.ASCII.GetString(data);
                        break;
                    case GctSetting.VERSION:
                        this.Version = Encoding.ASCII.GetString(data);
                        break;
                    case GctSetting.ENDPOINT:
                        this.Endpoint = data.FirstOrDefault() == 0x30 ? false : true;
                        break;
                    case GctSetting.OPERATORID:
                        this.OperatorID = Encoding.ASCII.GetString(data);
                        break;
                    // Unknown codes are only logged; SetResponse already advances past the record
                    // by its declared length.
                    default:
                        logger.Error("Unrecognized GctSetting Type");
                        break;
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "An unhandled exception has occurred");
            }
        }
    }
}
