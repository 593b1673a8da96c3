using System;
using System.Threading;

namespace Service.Device.Helpers
{
    /// <summary>
    /// A command for a serial device: its bytes and timeout; the device feeds the reply back in chunks through SetResponse
    /// </summary>
    public abstract class SerialCommand
    {
        private readonly ManualResetEventSlim completed = new ManualResetEventSlim();

        protected int timeout;
        protected byte[] command;
        protected byte[] response;

        public event EventHandler<bool> CommandComplete;

        public virtual void Initialize()
        {
            response = null;
            completed.Reset();
        }

        public abstract void SetResponse(byte[] response);

        public void Complete(bool success)
        {
            completed.Set();
            CommandComplete?.Invoke(this, success);
        }

        public byte[] GetCommand() => command;

        public int GetTimeout() => timeout;

        /// <summary>
        /// The reply received, once the command completes or its timeout passes
        /// </summary>
        public byte[] GetResponse()
        {
            completed.Wait(timeout);
            return response;
        }

        public static byte CalculateLRC(byte[] bytes)
        {
            byte lrc = 0;
            foreach (var b in bytes)
            {
                lrc ^= b;
            }
            return lrc;
        }
    }
}
