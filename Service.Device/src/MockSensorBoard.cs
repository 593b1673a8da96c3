using System.Collections.Generic;
using System.Linq;

namespace Service.Device
{
    /// <summary>
    /// No sensor board attached: every probe reads nothing
    /// </summary>
    public class MockSensorBoard : ISensorBoard
    {
        public Dictionary<int, decimal?> GetTemperatures(Dictionary<int, decimal?> offsets)
        {
            return offsets.ToDictionary(x => x.Key, x => (decimal?)null);
        }
    }
}
