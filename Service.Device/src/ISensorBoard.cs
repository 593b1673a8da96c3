using System.Collections.Generic;

namespace Service.Device
{
    /// <summary>
    /// Offsets and results share the same int keys, one per probe.
    /// </summary>
    public interface ISensorBoard
    {
        /// <summary>
        /// Probe temperatures with the offsets applied; null where a probe reads nothing
        /// </summary>
        Dictionary<int, decimal?> GetTemperatures(Dictionary<int, decimal?> offsets);
    }
}
