/*
 * Runs TemperatureMonitorService against the SensorBoard device, with up to five probes configured
 * through the TEMPMONITOR_n settings. A helper builds a kiosk with the board attached and three
 * products, each in its own area; the area a probe watches decides which products it locks. The
 * tests set board readings, start the service and wait for its events, log lines and the products'
 * TempLocked flags, and stop it in finally so its timer never outlives the test. One test swaps in
 * a board whose first reading throws, to show that the monitor keeps going after the failure.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DataModel;
using NLog;
using NLog.Targets;
using Service.Configuration.Enums;
using Service.Device;
using Service.TemperatureMonitor;
using Xunit;

namespace Kiosk.Tests
{
    public class TemperatureMonitorTests
    {
        /// <summary>
        /// DEVICES_ATTACHED is appended to the caller's settings, and TestKiosk's ToDictionary
        /// throws on a duplicate name, so callers must not pass it themselves.
        /// </summary>
        private static TestKiosk Kiosk(params (SettingNames, string)[] settings)
        {
            var kiosk = new TestKiosk(settings.Append((SettingNames.DEVICES_ATTACHED, "SensorBoard")).ToArray());
            // Milk sits in Cooler, Ice in Freezer and Chips in Shelf, so locking Cooler and
            // Freezer locks Ice and Milk and leaves Chips.
            kiosk.AddProducts(
                new Product { Code = "1", Name = "Milk", Price = 1.5M, Area = "Cooler" },
                new Product { Code = "2", Name = "Ice", Price = 2M, Area = "Freezer" },
                new Product { Code = "3", Name = "Chips", Price = 1M, Area = "Shelf" });
            return kiosk;
        }

        /// <summary>
        /// The board, and the devices that hold it, failing its first reading
        /// </summary>
        private class BoardFailingOnce : SensorBoard, ISensorBoard, IDeviceService
        {
            private int readings;

            /// <summary>
            /// The `new` method hides the base one; because the class names ISensorBoard again,
            /// calls made through that interface reach this method. The first call throws, and
            /// later calls read the real values.
            /// </summary>
            public new Dictionary<int, decimal?> GetTemperatures(Dictionary<int, decimal?> offsets) =>
                Interlocked.Increment(ref readings) == 1 ? throw new TimeoutException("the board did not answer") : base.GetTemperatures(offsets);

            /// <summary>
            /// Hands back the board itself for any T, so the board also acts as the device service;
            /// a T that it doesn't implement fails the cast.
            /// </summary>
            public T GetDevice<T>() => (T)(object)this;

            public long GetTeamViewerId() => 0;
        }

        /// <summary>
        /// Names of the locked products, sorted, so they can be compared with a fixed list.
        /// </summary>
        private static List<string> Locked(TestKiosk kiosk) => kiosk.Repository.GetProducts().Where(x => x.TempLocked).Select(x => x.Name).OrderBy(x => x).ToList();

        [Fact]
        public void StartBuildsTheProbesFromSettingsAndReadsThemWithOffsets()
        {
            // The space after the comma in "Cooler, Freezer" must be trimmed away (see AreaNames
            // below); only probe 2 gets an offset.
            using var kiosk = Kiosk((SettingNames.TEMPMONITOR_1_AREAS, "Cooler, Freezer"), (SettingNames.TEMPMONITOR_1_MAX, "41"),
                (SettingNames.TEMPMONITOR_1_SHUTDOWN, "30"), (SettingNames.TEMPMONITOR_2_OFFSET, "-2.5"));
            var board = kiosk.Devices.GetDevice<SensorBoard>();
            board.SetTemperature(1, 38M);
            // Probe 2 reads 10 on the board and 10 + (-2.5) = 7.5 after its offset; probe 1 at 38
            // stays under its max of 41.
            board.SetTemperature(2, 10M);
            var service = new TemperatureMonitorService(kiosk.Devices, kiosk.Configuration, kiosk.Repository);
            var ticks = new ConcurrentQueue<int>();
            service.CountDownStart += (s, t) => ticks.Enqueue(t);
            service.Start();
            try
            {
                // All five probes exist even though only two have settings.
                Assert.Equal(new[] { 1, 2, 3, 4, 5 }, service.TemperatureMonitors.Select(x => x.Id));
                var probe = service.TemperatureMonitors[0];
                Assert.Equal(new[] { "Cooler", "Freezer" }, probe.AreaNames);
                Assert.Equal((41M, 30), (probe.Max, probe.Shutdown));

                var temps = service.GetTemperatures();
                // Probes with no reading come back null and are written as "OFF" in the log text.
                Assert.Equal(new decimal?[] { 38M, 7.5M, null, null, null }, temps.Values);
                Assert.Equal("Current Temperatures T1: 38°F T2: 7.5°F T3: OFF T4: OFF T5: OFF ", service.TempLogOutput(temps));
                // A CountDownStart event carrying 59 must arrive within Eventually's default of
                // five seconds.
                Assert.True(TestKiosk.Eventually(() => ticks.Contains(59)));
            }
            finally
            {
                service.Stop();
            }
        }

        [Fact]
        public void ProbeOverMaxWithNoShutdownPeriodLocksItsAreasAtOnce()
        {
            var log = new MemoryTarget { Layout = "${logger}|${message}" };
            // Replaces NLog's global configuration so that every logger writes to the memory
            // target, as "logger|message".
            LogManager.Setup().LoadConfiguration(c => c.ForLogger().WriteTo(log));
            using var kiosk = Kiosk((SettingNames.TEMPMONITOR_1_AREAS, "Cooler,Freezer"), (SettingNames.TEMPMONITOR_1_MAX, "41"),
                (SettingNames.TEMPERATURELOGINTERVAL, "1"));
            // 45 is over the max of 41, and with no shutdown period set the lock follows the
            // threshold event at once.
            kiosk.Devices.GetDevice<SensorBoard>().SetTemperature(1, 45M);
            var service = new TemperatureMonitorService(kiosk.Devices, kiosk.Configuration, kiosk.Repository);
            var events = new ConcurrentQueue<string>();
            service.TemperatureThresholdExceeded += (s, m) => events.Enqueue(m);
            service.TemperatureLockoutTriggered += (s, m) => events.Enqueue(m);
            service.Start();
            try
            {
                // Exactly two events are expected: the threshold event first, then the lockout.
                Assert.True(TestKiosk.Eventually(() => events.Count == 2));
                Assert.Equal("Max Temperature (41)° Exceeded shutdown time limit for Cooler, Freezer", events.Last());
                Assert.Equal(new[] { "Ice", "Milk" }, Locked(kiosk));
                Assert.True(service.IsTempSensorLocked(1));
                // A log interval of 1 makes the temperature logger write this line while the test
                // is waiting.
                Assert.True(TestKiosk.Eventually(() => log.Logs.Contains("temperatureLogger|Current Temperatures T1: 45°F T2: OFF T3: OFF T4: OFF T5: OFF ")));

                service.ResetTempSensorLock(1);
                Assert.Empty(Locked(kiosk));
                Assert.False(service.IsTempSensorLocked(1));

                // Locks Shelf straight through the repository, where no probe is involved;
                // ResetAllTempLocks must clear it too.
                kiosk.Repository.SetTempLockByAreas(new List<string> { "Shelf" }, true);
                service.ResetAllTempLocks();
                Assert.Empty(Locked(kiosk));

                // An unknown probe id is logged, not thrown.
                service.ResetTempSensorLock(9);
                Assert.Contains(log.Logs, x => x.EndsWith("ResetTempSensorLock - No Temperature Probe exists with Id: 9"));
            }
            finally
            {
                service.Stop();
            }
        }

        [Fact]
        public void NoLockBeforeTheShutdownPeriodAndMaxZeroDisablesAProbe()
        {
            using var kiosk = Kiosk((SettingNames.TEMPMONITOR_1_AREAS, "Cooler"), (SettingNames.TEMPMONITOR_1_MAX, "41"), (SettingNames.TEMPMONITOR_1_SHUTDOWN, "5"),
                (SettingNames.TEMPMONITOR_2_AREAS, "Freezer"), (SettingNames.TEMPMONITOR_2_MAX, "0"));
            var board = kiosk.Devices.GetDevice<SensorBoard>();
            board.SetTemperature(1, 45M);
            board.SetTemperature(2, 100M);
            var service = new TemperatureMonitorService(kiosk.Devices, kiosk.Configuration, kiosk.Repository);
            var events = new ConcurrentQueue<string>();
            service.TemperatureThresholdExceeded += (s, m) => events.Enqueue(m);
            service.TemperatureLockoutTriggered += (s, m) => events.Enqueue(m);
            service.Start();
            try
            {
                // The first event is awaited, then a further second must pass with no second
                // event, so no lockout follows within that time.
                Assert.True(TestKiosk.Eventually(() => events.Count > 0));
                Assert.False(TestKiosk.Eventually(() => events.Count > 1, 1));
                Assert.StartsWith("Temperature Probe #1 Max Temperature Value Exceeded", events.Single());
                // The shutdown period of 5 has not passed, so nothing is locked yet.
                Assert.Empty(Locked(kiosk));
                Assert.False(service.IsTempSensorLocked(1));
            }
            finally
            {
                service.Stop();
            }
        }

        [Fact]
        public void AFailedReadingLeavesTheMonitorRunning_ItsNextReadingLocks()
        {
            using var kiosk = Kiosk((SettingNames.TEMPMONITOR_1_AREAS, "Cooler"), (SettingNames.TEMPMONITOR_1_MAX, "41"));
            // Built directly, not through kiosk.Devices, so that the monitor reads from the board
            // that throws.
            var board = new BoardFailingOnce();
            board.SetTemperature(1, 45M);
            // The board is passed as the device service; its GetDevice returns the board itself.
            var service = new TemperatureMonitorService(board, kiosk.Configuration, kiosk.Repository);
            service.Start();
            try
            {
                // the monitor reads the board once a minute
                Assert.True(TestKiosk.Eventually(() => Locked(kiosk).SequenceEqual(new[] { "Milk" }), 70));
            }
            finally
            {
                service.Stop();
            }
        }
    }
}
