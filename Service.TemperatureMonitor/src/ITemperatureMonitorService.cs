/*
 * Contract for a temperature monitoring service: readings keyed by sensor id, querying and
 * resetting per-sensor lockouts, start/stop control, and events for threshold, lockout, start and
 * a countdown.
 */
using System;
using System.Collections.Generic;

namespace Service.TemperatureMonitor
{
    public interface ITemperatureMonitorService
    {
		event EventHandler<string> TemperatureLockoutTriggered;
		event EventHandler<string> TemperatureThresholdExceeded;
		event EventHandler ServiceStarted;
        event EventHandler<int> CountDownStart;

        List<TemperatureMonitor> TemperatureMonitors { get; }

		Dictionary<int, decimal?> GetTemperatures();
		void ResetAllTempLocks();
		void ResetTempSensorLock(int id);
		bool IsTempSensorLocked(int id);
		void Start();
		void Stop();
	}
}
