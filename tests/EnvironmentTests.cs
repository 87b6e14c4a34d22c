/*
 * Tests environment monitor readings from file to stored record. Each test writes an XML reading
 * into the fixture's readings folder, starts a pull either through the hardware service or
 * straight through the pull subscriber, then polls the host's store for the results. All tests
 * share one host through the "host" collection, so each test uses its own channel to keep its
 * stored records apart.
 */
using Microsoft.Extensions.DependencyInjection;
using VelraTro;
using VelraTro.Security.Hardware.MIRIREN;
using VelraTro.Security.Model;

[Collection("host")]
public class EnvironmentTests(HostFixture fixture)
{
    /// <summary>
    /// Writes one reading as &lt;channel&gt;.xml. The error and online arguments fill the
    /// document's Error and Online flags, and each sensor becomes a Name/Value pair. The update
    /// time is fixed, so the stored item's Time can be checked exactly.
    /// </summary>
    void Reading(string channel, int error, int online, params (string Name, double Value)[] sensors)
        => File.WriteAllText(Path.Combine(fixture.Readings, channel + ".xml"),
            $"<EnvironmentDocument><Error>{error}</Error><Item><Online>{online}</Online><LastUpdateTime>2026.12.13 09:00:00</LastUpdateTime><Sensors>"
            + string.Concat(sensors.Select(s => $"<Sensor><Name>{s.Name}</Name><Value>{s.Value}</Value></Sensor>")) + "</Sensors></Item></EnvironmentDocument>");

    /// <summary>
    /// Calls the pull subscriber from a new scope, bypassing the hardware service's boolean result.
    /// Any exception then reaches the caller, which the error case below depends on.
    /// </summary>
    Task PullDirectlyAsync(string channel)
        => fixture.Host.Services.CreateScope().ServiceProvider.GetRequiredService<IPullSubscriberService>().PullEnvironmentRealtimeDataAsync(channel);

    [Fact]
    public async Task PulledReadingIsGradedAndStored()
    {
        // ENV-001's thresholds in the example: PM2.5 75/50, noise 85/70, temperature minimum pre-alarm 5.
        Reading("ENV-001", 0, 1, ("PM25", 80), ("Temperature", 3.5), ("Humidity", 50), ("AudioDB", 72), ("Pressure", 1013));
        Assert.True(await fixture.PullAsync(DeviceType.Environment, "ENV-001"));

        // Assert.Single also confirms that the pull stored no second item.
        var item = Assert.Single(await fixture.WaitFor<EnvironmentItem>("ENV-001", 1));
        Assert.Equal((80, 3.5, 72), (item.PM25, item.Temperature, item.Noise));
        // PM2.5 80 is above the alarm level of 75, giving Alarm. Temperature 3.5 is below the
        // pre-alarm minimum of 5, and noise 72 lies between 70 and 85, so both give PreAlarm and
        // NoAlarm is false.
        Assert.Equal((AlarmLevel.Alarm, AlarmLevel.PreAlarm, AlarmLevel.PreAlarm, false), (item.PM25Alarm, item.TemperatureAlarm, item.NoiseAlarm, item.NoAlarm));
        Assert.Equal(new DateTime(2026, 12, 13, 9, 0, 0), item.Time);
        var changes = fixture.Stored<EnvironmentAlarmStatusChangeLog>("ENV-001").Select(c => (c.AlarmType, c.AlarmAction));
        // The order is fixed: the alarm-level PM2.5 entry maps to Siren, and the two pre-alarm
        // entries map to Normal.
        Assert.Equal(new[] { (EnvironmentAlarmType.PM25, AlarmAction.Siren), (EnvironmentAlarmType.Noise, AlarmAction.Normal), (EnvironmentAlarmType.Temperature, AlarmAction.Normal) }, changes);
    }

    [Fact]
    public async Task TemperatureAndHumidityAreGradedAgainstTheirMaximumAndMinimumBands()
    {
        // These are graded against the ENV-BANDS thresholds set by the fixture: temperature 40/35
        // maximum and -10/5 minimum, humidity 95/85 maximum and 10/20 minimum. For example, 45 is
        // above 40 (Alarm), 90 is above 85 but not above 95 (PreAlarm), and 0 is below 5 but above
        // -10 (PreAlarm).
        var cases = new[]
        {
            (45.0, 90.0, AlarmLevel.Alarm, AlarmLevel.PreAlarm),
            (36, 5, AlarmLevel.PreAlarm, AlarmLevel.Alarm),
            (-15, 15, AlarmLevel.Alarm, AlarmLevel.PreAlarm),
            (0, 96, AlarmLevel.PreAlarm, AlarmLevel.Alarm),
            (20, 50, AlarmLevel.Normal, AlarmLevel.Normal),
        };
        // Every round overwrites the same file and adds one item. Round i therefore waits for i+1
        // items and reads index i, which relies on Stored keeping insertion order.
        for (int i = 0; i < cases.Length; i++)
        {
            Reading("ENV-BANDS", 0, 1, ("Temperature", cases[i].Item1), ("Humidity", cases[i].Item2));
            await PullDirectlyAsync("ENV-BANDS");
            var item = (await fixture.WaitFor<EnvironmentItem>("ENV-BANDS", i + 1))[i];
            Assert.Equal((cases[i].Item3, cases[i].Item4), (item.TemperatureAlarm, item.HumidityAlarm));
        }
    }

    [Fact]
    public async Task OfflineMonitorStoresNothingAndACloudErrorThrows()
    {
        Reading("ENV-OFF", 0, 0, ("PM25", 80));
        await PullDirectlyAsync("ENV-OFF");
        Reading("ENV-ERR", 1, 1, ("PM25", 80));
        await Assert.ThrowsAsync<FailException>(() => PullDirectlyAsync("ENV-ERR"));
        // WaitFor cannot wait for something to be absent, so this gives any asynchronous store a
        // second before checking that both channels are empty.
        await Task.Delay(1000);
        Assert.Empty(fixture.Stored<EnvironmentItem>("ENV-OFF"));
        Assert.Empty(fixture.Stored<EnvironmentItem>("ENV-ERR"));
    }
}
