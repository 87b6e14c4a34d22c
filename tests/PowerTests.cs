/*
 * Tests power box readings posted as JSON to the push endpoint. It covers grading against PB-001's
 * example thresholds, the status change log and single closed alarm record, the array and
 * single-field fallbacks, time parsing, and a failed write surfacing as FailException. PushAsync
 * checks for a 200 response and waits for the count-th item on the channel, so each test numbers
 * its pushes in order on its own channel.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using VelraTro;
using VelraTro.Security.Hardware.MIRIREN;
using VelraTro.Security.Model;

[Collection("host")]
public class PowerTests(HostFixture fixture)
{
    /// <summary>
    /// count is the total number of PowerItems expected on the channel after this push, and the
    /// newest one sits at index count-1.
    /// </summary>
    async Task<PowerItem> PushAsync(object reading, string channel, int count)
    {
        var response = await fixture.Host.CreateClient().PostAsJsonAsync("/MIRIREN/Power", reading);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return (await fixture.WaitFor<PowerItem>(channel, count))[count - 1];
    }

    [Fact]
    public async Task PushedReadingsAreGradedAndTheAlarmRecordIsStoredOnceWhenClosed()
    {
        // PB-001's thresholds in the example: box 70/60, voltage 250/240, leak current 30 with its pre-alarm 0 (off).
        var clear = await PushAsync(new { Channel = "PB-001", Time = "2026-12-13 10:00:00", Temperatures = new[] { 40.0, 50, 50, 50 }, Voltages = new[] { 220.0, 220, 220 }, LeakCurrent = 20 }, "PB-001", 1);
        Assert.True(clear.NoAlarm);
        // Leak current 20 is below the alarm level of 30, and the pre-alarm of 0 is off, so the
        // level is None rather than PerAlarm.
        Assert.Equal(AlarmLevel.None, clear.ALeakCurrentAlarm);
        var pre = await PushAsync(new { Channel = "PB-001", Time = "2026-12-13 10:01:00", Temperatures = new[] { 65.0, 50, 50, 50 }, Voltages = new[] { 220.0, 245, 220 } }, "PB-001", 2);
        // Box temperature 65 lies between 60 and 70, and B voltage 245 lies between 240 and 250,
        // so both give PerAlarm.
        Assert.Equal((AlarmLevel.PerAlarm, AlarmLevel.PerAlarm, false), (pre.BoxTemperatureAlarm, pre.BVoltageAlarm, pre.NoAlarm));
        var alarm = await PushAsync(new { Channel = "PB-001", Time = "2026-12-13 10:02:00", Temperatures = new[] { 75.0, 50, 50, 50 }, Voltages = new[] { 220.0, 220, 220 } }, "PB-001", 3);
        // Box temperature 75 is above 70, giving Alarm. B voltage is back at 220, giving None.
        Assert.Equal((AlarmLevel.Alarm, AlarmLevel.None), (alarm.BoxTemperatureAlarm, alarm.BVoltageAlarm));
        Assert.True((await PushAsync(new { Channel = "PB-001", Time = "2026-12-13 10:03:00", Temperatures = new[] { 40.0, 50, 50, 50 }, Voltages = new[] { 220.0, 220, 220 } }, "PB-001", 4)).NoAlarm);

        var changes = fixture.Stored<PowerAlarmStatusChangeLog>("PB-001").Select(c => (c.AlarmType, c.AlarmAction));
        // The clear first push adds no entries. The pre-alarm push adds two, the alarm push adds
        // two (B voltage is logged as Release once it returns to normal), and the clearing push
        // adds one.
        Assert.Equal(new[]
        {
            (PowerAlarmType.BoxTemperatureAlarm, AlarmAction.Release), (PowerAlarmType.BVoltageAlarm, AlarmAction.Release),
            (PowerAlarmType.BoxTemperatureAlarm, AlarmAction.Warn), (PowerAlarmType.BVoltageAlarm, AlarmAction.Release),
            (PowerAlarmType.BoxTemperatureAlarm, AlarmAction.Release),
        }, changes);
        // One record spans the non-normal period: it opens at the 10:01 push, closes at the 10:03
        // push, and keeps each type's highest level.
        var record = Assert.Single(fixture.Stored<PowerAlarmLog>("PB-001"));
        Assert.Equal(new DateTime(2026, 12, 13, 10, 1, 0), record.Time);
        Assert.Equal(new DateTime(2026, 12, 13, 10, 3, 0), record.EndTime);
        Assert.Equal((AlarmLevel.Alarm, AlarmLevel.PerAlarm), (record.BoxTemperatureAlarm, record.BVoltageAlarm));

        // A body that is not JSON is refused with 400.
        var bad = await fixture.Host.CreateClient().PostAsync("/MIRIREN/Power", new StringContent("not json", null, "application/json"));
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
    }

    [Fact]
    public async Task ArraysFallBackToSingleFieldsAndTimesFallBackToReceipt()
    {
        // Temperatures holds two values, so the third and fourth come from Temperature3/4.
        // Voltages holds one value, and the empty Currents array falls back to Current1–3. The
        // time in dotted form still parses.
        var shortArrays = await PushAsync(new { Channel = "PB-FORMS", Time = "2026.12.13 08:30:00", Temperatures = new[] { 1.0, 2 }, Temperature3 = 3, Temperature4 = 4, Voltages = new[] { 230.0 }, Voltage2 = 231, Voltage3 = 232, Currents = Array.Empty<double>(), Current1 = 5, Current2 = 6, Current3 = 7 }, "PB-FORMS", 1);
        Assert.Equal(new[] { 1.0, 2, 3, 4, 230, 231, 232, 5, 6, 7 }, new[] { shortArrays.BoxTemperature, shortArrays.ATemperature, shortArrays.BTemperature, shortArrays.CTemperature, shortArrays.AVoltage, shortArrays.BVoltage, shortArrays.CVoltage, shortArrays.ACurrent, shortArrays.BCurrent, shortArrays.CCurrent });
        Assert.Equal(new DateTime(2026, 12, 13, 8, 30, 0), shortArrays.Time);

        // With no arrays at all, Temperature1 maps to BoxTemperature, Temperature4 to
        // CTemperature, Voltage3 to CVoltage, Current2 to BCurrent and LeakCurrent to
        // ALeakCurrent.
        var singles = await PushAsync(new { Channel = "PB-FORMS", Time = "2026-12-13 08:31:00", Temperature1 = 11, Temperature4 = 14, Voltage3 = 233, Current2 = 8, LeakCurrent = 9, Power = 1.5 }, "PB-FORMS", 2);
        Assert.Equal(new[] { 11.0, 14, 233, 8, 9, 1.5 }, new[] { singles.BoxTemperature, singles.CTemperature, singles.CVoltage, singles.BCurrent, singles.ALeakCurrent, singles.Power });
        Assert.Equal(new DateTime(2026, 12, 13, 8, 31, 0), singles.Time);

        // The time cannot be parsed, so the item should carry its receipt time. The range allows
        // one second of slack before the push.
        var before = DateTime.Now;
        var unparsed = await PushAsync(new { Channel = "PB-FORMS", Time = "13/13/2026 99:00" }, "PB-FORMS", 3);
        Assert.InRange(unparsed.Time, before.AddSeconds(-1), DateTime.Now);
    }

    [Fact]
    public async Task AWriteThatTheHardwareServiceFailsThrows()
    {
        // Builds a minimal container apart from the host, whose power handle reports every write
        // as failed.
        var provider = new ServiceCollection().AddLogging()
            .AddSingleton<IPowerHandle, FailingHandle>()
            .AddSingleton<HardwareServiceBase, PowerService>()
            .BuildServiceProvider();
        var subscriber = new PowerSubscriberService(NullLogger<PowerSubscriberService>.Instance, provider, null);
        // The handle's false result has to surface as FailException.
        await Assert.ThrowsAsync<FailException>(() => subscriber.WritePowerRealtimeAsync(new PowerItem { Channel = "PB-FAIL" }));
    }

    /// <summary>
    /// WriteAsync returns false for any item, and DownstreamService is never read here.
    /// </summary>
    class FailingHandle : IPowerHandle
    {
        public HardwareServiceBase DownstreamService { get; set; }
        public Task<bool> WriteAsync<T>(T item) where T : IHardwareEntity => Task.FromResult(false);
    }
}
