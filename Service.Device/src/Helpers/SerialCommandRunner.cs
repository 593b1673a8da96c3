/*
 * Formats bytes as hyphenated hex for logs, e.g. 02-1A; null gives empty.
 */
using System;

namespace Service.Device.Helpers
{
    public static class SerialCommandRunner
    {
        public static string PrintByteArray(byte[] bytes)
        {
            return bytes == null ? string.Empty : BitConverter.ToString(bytes);
        }
    }
}
