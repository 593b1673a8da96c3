/*
 * Watches five configured temperature probes and locks their areas when one stays at or above its
 * maximum. Start builds the monitors from configuration, starts a one-second countdown timer and
 * launches RunMonitor as a long-running task; Stop cancels both. Each minute RunMonitor reads
 * offset-adjusted temperatures from the sensor board and raises a threshold event for each probe
 * over its Max. Once a probe has been over for Shutdown minutes, it persists a lock through the
 * repository and raises the lockout event. Lock state lives both in each monitor's Locked flag and
 * in the repository; the query and reset methods read or write one or both. Start must run before
 * Stop or GetTemperatures, because the sensor board and cancellation source are created there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

using NLog;

using Service.Configuration;
using Service.Configuration.Enums;
using Service.Device;
using DataModel.Repositories;

namespace Service.TemperatureMonitor
{
    public class TemperatureMonitorService : ITemperatureMonitorService
    {
        private const string SERVICE_NAME = "Temperature Monitor Service";

		#region Events
		public event EventHandler<string> TemperatureLockoutTriggered;
		public event EventHandler<string> TemperatureThresholdExceeded;
		public event EventHandler ServiceStarted;
        public event EventHandler<int> CountDownStart;
        #endregion Events

        #region Private Members
        private Logger logger = LogManager.GetCurrentClassLogger();
		/// <summary>
		/// Separate NLog logger for the periodic temperature readings, written on the
		/// TempLogInterval schedule.
		/// </summary>
		private Logger temperatureLogger = NLog.LogManager.GetLogger("temperatureLogger");
		/// <summary>
		/// Minutes between temperature log entries; the constructor keeps it above zero.
		/// </summary>
		private int TempLogInterval;
		private IDeviceService deviceService;
		private ISensorBoard sensorBoard;
		private IConfigurationService configurationService;
		private IEquipmentRepository repository;
		private CancellationTokenSource cts;
		private TaskScheduler scheduler;
        /// <summary>
        /// Seconds left in the UI countdown, cycling 60 down to 1; the cycle matches the one-minute
        /// wait between monitor passes.
        /// </summary>
        private int timeStart;
        private System.Timers.Timer tForUiUpdate;
        #endregion

        #region Public Properties
        /// <summary>
        /// Replaced with a new list on every Start, so a reference taken earlier keeps the old
        /// monitors.
        /// </summary>
        public List<TemperatureMonitor> TemperatureMonitors { get; private set; }
        #endregion

        public TemperatureMonitorService(IDeviceService deviceService, IConfigurationService configurationService, IEquipmentRepository repository)
		{
			logger.Info($"{SERVICE_NAME} - Creating new instance and initializing Settings");
			this.deviceService = deviceService;
			this.configurationService = configurationService;
			this.repository = repository;
			this.TempLogInterval = this.configurationService.GetValue(SettingNames.TEMPERATURELOGINTERVAL, defaultValue: 0);
			// A missing, zero or negative setting falls back to 15 minutes, so the modulo in
			// RunMonitor never divides by zero.
			this.TempLogInterval = (this.TempLogInterval > 0) ? this.TempLogInterval : 15;
			this.TemperatureMonitors = new List<TemperatureMonitor>();
			this.scheduler = TaskScheduler.Default;
            // 1000 ms interval; it is created here but only starts ticking in Start.
            this.tForUiUpdate = new System.Timers.Timer(1000);
            this.timeStart = 60;
		}

		/// <summary>
		/// Parses area names out of comma separated string
		/// </summary>
		private List<string> parseAreas(string areas)
		{
			List<string> retval = new List<string>();
			try
			{
				if (!String.IsNullOrEmpty(areas))
				{
					// Entries are trimmed but empty ones are kept, e.g. "A, B ,,C" gives "A", "B",
					// "", "C"; null or empty input gives an empty list.
					retval = areas.Split(',').Select(y => y.Trim()).ToList();
				}
			}
			catch (Exception ex)
			{
				logger.Error(ex, $"An unhandled exception has occurred parsing areas {areas}");
			}
			return retval;
		}

        /// <summary>
        /// Decrements our countdown and updates our UI
        /// </summary>
        private void UpdateUI(object sender, ElapsedEventArgs e)
        {
            // Starting from 60, the published values run 59, 58 … 1, then 60 again when the
            // counter reaches zero.
            timeStart--;
            if (timeStart == 0)
            {
                timeStart = 60;
            }
            // Raised on the timer's thread-pool thread, not on the thread that called Start.
            CountDownStart?.Invoke(this, timeStart);           
        }

        /// <summary>
        /// Starts the Temperature monitor
        /// </summary>
        public void Start()
		{
            // Stop removes this handler with a new delegate instance, which matches because
            // delegates compare by target and method.
            tForUiUpdate.Elapsed += new ElapsedEventHandler(UpdateUI);
            tForUiUpdate.Start();

            this.sensorBoard = deviceService.GetDevice<ISensorBoard>();
			this.cts = new CancellationTokenSource();
			// Inside this initializer IsTempSensorLocked still searches the previous list, so a
			// restart carries over earlier in-memory locks while a first start always gets false.
			this.TemperatureMonitors = new List<TemperatureMonitor>()
			{
				new TemperatureMonitor(id: 1)
				{
					AreaNames = parseAreas(configurationService.GetValue(SettingNames.TEMPMONITOR_1_AREAS)),
					Locked = IsTempSensorLocked(1),
					Max = configurationService.GetValue(SettingNames.TEMPMONITOR_1_MAX, defaultValue: decimal.Zero),
					Offset = configurationService.GetValue(SettingNames.TEMPMONITOR_1_OFFSET, defaultValue: decimal.Zero),
					Shutdown = configurationService.GetValue(SettingNames.TEMPMONITOR_1_SHUTDOWN, defaultValue: 0)
				},
				new TemperatureMonitor(id: 2)
				{

					AreaNames = parseAreas(configurationService.GetValue(SettingNames.TEMPMONITOR_2_AREAS)),
					Locked = IsTempSensorLocked(2),
					Max = configurationService.GetValue(SettingNames.TEMPMONITOR_2_MAX, defaultValue: decimal.Zero),
					Offset = configurationService.GetValue(SettingNames.TEMPMONITOR_2_OFFSET, defaultValue: decimal.Zero),
					Shutdown = configurationService.GetValue(SettingNames.TEMPMONITOR_2_SHUTDOWN, defaultValue: 0)
				},
				new TemperatureMonitor(id: 3)
				{

					AreaNames = parseAreas(configurationService.GetValue(SettingNames.TEMPMONITOR_3_AREAS)),
					Locked = IsTempSensorLocked(3),
					Max = configurationService.GetValue(SettingNames.TEMPMONITOR_3_MAX, defaultValue: decimal.Zero),
					Offset = configurationService.GetValue(SettingNames.TEMPMONITOR_3_OFFSET, defaultValue: decimal.Zero),
					Shutdown = configurationService.GetValue(SettingNames.TEMPMONITOR_3_SHUTDOWN, defaultValue: 0)
				},
				new TemperatureMonitor(id: 4)
				{

					AreaNames = parseAreas(configurationService.GetValue(SettingNames.TEMPMONITOR_4_AREAS)),
					Locked = IsTempSensorLocked(4),
					Max = configurationService.GetValue(SettingNames.TEMPMONITOR_4_MAX, defaultValue: decimal.Zero),
					Offset = configurationService.GetValue(SettingNames.TEMPMONITOR_4_OFFSET, defaultValue: decimal.Zero),
					Shutdown = configurationService.GetValue(SettingNames.TEMPMONITOR_4_SHUTDOWN, defaultValue: 0)
				},
				new TemperatureMonitor(id: 5)
				{

					AreaNames = parseAreas(configurationService.GetValue(SettingNames.TEMPMONITOR_5_AREAS)),
					Locked = IsTempSensorLocked(5),
					Max = configurationService.GetValue(SettingNames.TEMPMONITOR_5_MAX, defaultValue: decimal.Zero),
					Offset = configurationService.GetValue(SettingNames.TEMPMONITOR_5_OFFSET, defaultValue: decimal.Zero),
					Shutdown = configurationService.GetValue(SettingNames.TEMPMONITOR_5_SHUTDOWN, defaultValue: 0)
				}
			};
			// Re-evaluates each lock against the new list, which now lets the repository lookup in
			// IsTempSensorLocked find the monitor.
			this.TemperatureMonitors.ForEach(x => x.Locked = IsTempSensorLocked(x.Id));
            // Passing the token means the loop never starts if cancellation already happened;
            // LongRunning asks the default scheduler for a dedicated thread.
            Task.Factory.StartNew(RunMonitor, cts.Token, TaskCreationOptions.LongRunning, this.scheduler);

			// Fires right after the loop is queued, possibly before the first reading.
			ServiceStarted?.Invoke(this, EventArgs.Empty);
        }

		/// <summary>
		/// Stops the Temperature monitor
		/// </summary>
		public void Stop()
		{
			// Cancelling also wakes the one-minute wait in RunMonitor, so the loop exits without
			// finishing its sleep.
			cts.Cancel();
            tForUiUpdate.Stop();
            tForUiUpdate.Elapsed -= new ElapsedEventHandler(UpdateUI);
        }

        /// <summary>
        /// Offsets are read from configuration on every call rather than taken from each monitor's
        /// Offset, so changed settings apply without a restart.
        /// </summary>
        public Dictionary<int, decimal?> GetTemperatures()
		{
			// Retrieve Temperatures and apply Offset
			return this.sensorBoard.GetTemperatures(new Dictionary<int, decimal?>
			{
				{1, configurationService.GetValue(SettingNames.TEMPMONITOR_1_OFFSET, decimal.Zero) },
				{2, configurationService.GetValue(SettingNames.TEMPMONITOR_2_OFFSET, decimal.Zero) },
				{3, configurationService.GetValue(SettingNames.TEMPMONITOR_3_OFFSET, decimal.Zero) },
				{4, configurationService.GetValue(SettingNames.TEMPMONITOR_4_OFFSET, decimal.Zero) },
				{5, configurationService.GetValue(SettingNames.TEMPMONITOR_5_OFFSET, decimal.Zero) }
			});
		}

		/// <summary>
		/// Monitors the temperature values
		/// </summary>
		public void RunMonitor()
		{
			while (!cts.IsCancellationRequested)
			{
				try
				{
					// Every key the board returns is checked, and keys with no matching monitor
					// are ignored.
					Dictionary<int, decimal?> temps = GetTemperatures();
					foreach (var temp in temps)
					{
						TemperatureMonitor temperatureMonitor = TemperatureMonitors.Where(x => x.Id == temp.Key).FirstOrDefault();
						// 0 is disabled
						// if the temp is above our threshold and has been for the shutdown interval then shut down areas
						if (temperatureMonitor != null && !temperatureMonitor.Locked && temperatureMonitor.Max != 0 && temp.Value != null && temperatureMonitor.Max <= temp.Value)
						{
							logger.Warn($"{SERVICE_NAME} - Temperature Probe #{temperatureMonitor.Id} Max Temperature Value Exceeded - Max: {temperatureMonitor.Max}° Current: {temp.Value}°");
							//Notify we hit our max temp
							TemperatureThresholdExceeded?.Invoke(this, $"Temperature Probe #{temperatureMonitor.Id} Max Temperature Value Exceeded - Max: {temperatureMonitor.Max}° Current: {temp.Value}°");
							// If shutdown is zero we shut down right away, otherwise we wait till the shutdown period has been exceeded and we are still over our max temp
							if (temperatureMonitor.Shutdown <= 0 || temperatureMonitor.TempThreshold.AddMinutes(temperatureMonitor.Shutdown) < DateTime.Now)
							{
								logger.Error($"{SERVICE_NAME} - Max Temperature ({temperatureMonitor.Max})° Exceeded shutdown time limit for {String.Join(", ", temperatureMonitor.AreaNames)}");
								// Set Locks on areas
                                repository.SetTempLockByAreas(temperatureMonitor.AreaNames, true);
								// The in-memory flag stops this probe from raising events or
								// writing locks again until ResetTempSensorLock clears it.
								temperatureMonitor.Locked = true;
								TemperatureLockoutTriggered?.Invoke(this, $"Max Temperature ({temperatureMonitor.Max})° Exceeded shutdown time limit for {String.Join(", ", temperatureMonitor.AreaNames)}");
							}
						}
						else
						// If we are not over our threshold reset the DateTime of the last threshold encountered
						{
							// Also taken for locked, disabled (Max 0) and offline (null) probes,
							// so any new excursion above Max starts a full Shutdown wait.
							temperatureMonitor.TempThreshold = DateTime.Now;
						}
					}
					// Every TempLogInterval minutes write our out put to the templog
					if (TempLogInterval > 0)
					{
						// Minutes since midnight modulo the interval; with 15, 13:30 gives 810 %
						// 15 = 0 and is logged. Each pass takes slightly over a minute, so a
						// matching minute can occasionally be skipped.
						if (((DateTime.Now.Hour * 60) + DateTime.Now.Minute) % TempLogInterval == 0)
						{
							temperatureLogger.Info(TempLogOutput(temps));
						}
					}
				}
				catch (Exception ex)
				{
					// A failed pass is only logged; the loop waits and tries again.
					logger.Error(ex, $"{SERVICE_NAME} - RunMonitor - An unhandled exception has occurred");
				}

				// Blocks for up to one minute; it returns early once Stop cancels the token.
				cts.Token.WaitHandle.WaitOne(new TimeSpan(0, 1, 0));
			}
		}

        /// <summary>
        /// Helper method that builds out out put for the temperatures logs
        /// </summary>
        /// <param name="temps"></param>
        /// <returns></returns>
        public string TempLogOutput(Dictionary<int, decimal?> temps)
		{
			string output = "Current Temperatures ";
			string formattedNext = String.Empty;
			// Produces text such as "Current Temperatures T1: 72.5°F T2: OFF ", with a trailing
			// space, in the dictionary's enumeration order.
			foreach (var sensor in temps)
			{
				// Check if null, if value is null then we are offline
				formattedNext = sensor.Value != null ? $"{sensor.Value}°F" : "OFF";
				output += $"T{sensor.Key}: {formattedNext} ";
			}

			return output;
		}

		/// <summary>
		/// Checks if a temp sensor is locked, if so, return latest, if not check any given areas associated with the probe
		/// </summary>
		public bool IsTempSensorLocked(int id)
		{
			bool locked = false;
			// An id with no monitor reports unlocked.
			TemperatureMonitor monitor = TemperatureMonitors.Where(x => x.Id == id).FirstOrDefault();
			if (monitor != null)
			{
				// A cached true is returned without querying the repository; only
				// ResetTempSensorLock clears it.
				if (monitor.Locked)
				{
					locked = true;
				}
				else if (monitor.Max > 0 && monitor.Shutdown > 0)
				{
					// If all are false check the reset our locked flag and check the DB
					monitor.Locked = locked = repository.IsTempProbeLocked(monitor.AreaNames);
				}
			}
			return locked;
		}

		/// <summary>
		/// Resets all locks for a temperature sensor based on its Id
		/// </summary>
		public void ResetTempSensorLock(int id)
		{

			try
			{
				TemperatureMonitor monitor = TemperatureMonitors.Where(x => x.Id == id).FirstOrDefault();
				if (monitor != null)
				{
					// The repository is cleared first, so if that throws, the in-memory lock stays
					// set and the probe remains locked.
					repository.SetTempLockByAreas(monitor.AreaNames, false);
					monitor.Locked = false;
					logger.Info($"{SERVICE_NAME} - ResetTempSensorLock - Resetting locks on {String.Join(", ", monitor.AreaNames)}");
				}
				else
				{
					logger.Error($"{SERVICE_NAME} - ResetTempSensorLock - No Temperature Probe exists with Id: {id}");
				}
			}
			catch (Exception ex)
			{
				logger.Error(ex, $"{SERVICE_NAME} - ResetTempSensorLock - An unhandled Exception has occurred");
			}
		}

		/// <summary>
		/// When launching the application we reset all locks on products
		/// </summary>
		public void ResetAllTempLocks()
		{
			try
			{
				// Only persisted locks are cleared; the Locked flags of existing monitors stay as
				// they are.
				this.repository.ResetTempLocks();
				logger.Info($"{SERVICE_NAME} - ResetAllTempLocks - Resetting all Temperature locks on Products");
			}
			catch (Exception ex)
			{
				logger.Error(ex, $"{SERVICE_NAME} - ResetAllTempLocks - An unhandled exception has occurred");
			}
		}
    }
}
