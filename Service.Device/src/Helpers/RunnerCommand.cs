using System;

namespace Service.Device.Helpers
{
    /// <summary>
    /// A command the device submits again each time its interval has passed since its last run
    /// </summary>
    public class RunnerCommand
    {
        public SerialCommand SerialCommand { get; set; }
        public TimeSpan Interval { get; set; }
        public DateTime LastRun { get; set; }
    }
}
