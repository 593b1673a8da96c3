/*
 * Holds one probe's configured limits and lock state; TempThreshold starts at construction time
 * and is reset by the monitor loop whenever the probe is not over Max, so Shutdown minutes are
 * counted from it.
 */
using System;
using System.Collections.Generic;

namespace Service.TemperatureMonitor
{
	public class TemperatureMonitor
	{
        public int Id { get; set; }
        public decimal Offset { get; set; }
        public decimal Max { get; set; }
        public int Shutdown { get; set; }
        public DateTime TempThreshold { get; set; }
        public bool Locked { get; set; }
        public List<string> AreaNames { get; set; }

        public TemperatureMonitor(int id)
		{
			this.Id = id;
			this.AreaNames = new List<string>();
			this.TempThreshold = DateTime.Now;
		}
	}
}
