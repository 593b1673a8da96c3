// Stand-in for the temperature sensor board, which is hardware not present here.
// A run sets the probe readings; the board answers them with the offsets applied,
// and null for a probe that reads nothing.
using System.Collections.Generic;
using System.Linq;

namespace Service.Device
{
    public class SensorBoard : ISensorBoard
    {
        private readonly Dictionary<int, decimal?> readings = new Dictionary<int, decimal?>();

        public void SetTemperature(int probe, decimal? temperature)
        {
            lock (readings) readings[probe] = temperature;
        }

        public Dictionary<int, decimal?> GetTemperatures(Dictionary<int, decimal?> offsets)
        {
            lock (readings)
            {
                return offsets.ToDictionary(x => x.Key, x => readings.TryGetValue(x.Key, out var t) && t != null ? t + (x.Value ?? 0) : null);
            }
        }
    }
}
