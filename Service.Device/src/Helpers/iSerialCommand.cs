/*
 * Exposes a serial command's bytes, timeout, reply and completion signal to callers.
 */
using System;

namespace Service.Device.Helpers
{
    public interface iSerialCommand
    {
        event EventHandler<bool> CommandComplete;
        byte[] GetCommand();
        byte[] GetResponse();
        int GetTimeout();
        void Complete(bool success);
    }
}
