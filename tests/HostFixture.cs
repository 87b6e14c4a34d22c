/*
 * Starts two in-process hosts shared by the whole "host" collection. One is the device cloud app,
 * which answers from a temporary folder. The other is the application under test, whose named HTTP
 * client is routed into the cloud's test server. Before either host starts, the fixture drops the
 * test schema so the message store begins empty. Tests write files into Readings, trigger pulls or
 * pushes, and then inspect HardwareStore through Stored and WaitFor.
 */
using DotNetCore.CAP;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using VelraTro.Security.Model;

/// <summary>
/// The example host with CAP on PostgreSQL (its own schema, dropped first) and the device cloud
/// stand-in answering from a fresh folder that the tests write readings into.
/// </summary>
public class HostFixture : IAsyncLifetime
{
    /// <summary>
    /// A new temporary subdirectory is made per fixture, so files left by earlier runs are never
    /// read.
    /// </summary>
    public string Readings { get; } = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Null until InitializeAsync runs.
    /// </summary>
    public WebApplicationFactory<Program> Host { get; private set; }
    WebApplicationFactory<DeviceCloud.Program> _cloud;

    public async Task InitializeAsync()
    {
        // IF EXISTS lets a first run succeed, and CASCADE removes every table in the schema along
        // with it.
        await using (var source = NpgsqlDataSource.Create("Host=127.0.0.1;Port=5432;Username=postgres;Database=postgres"))
            await source.CreateCommand("DROP SCHEMA IF EXISTS cap_test CASCADE").ExecuteNonQueryAsync();
        // The cloud's Folder setting points at Readings, so each file name becomes a channel it
        // can answer for.
        _cloud = new WebApplicationFactory<DeviceCloud.Program>().WithWebHostBuilder(b => b.UseSetting("Folder", Readings));
        // Sets a one-hour pull interval, since the tests trigger their pulls themselves. The
        // ENV-BANDS thresholds are the ones the environment band cases are graded against.
        Host = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b
            .UseSetting("PullIntervalSeconds", "3600")
            .UseSetting("AlarmThresholds:ENV-BANDS:TemperatureMaxAlarm", "40")
            .UseSetting("AlarmThresholds:ENV-BANDS:TemperatureMaxPerAlarm", "35")
            .UseSetting("AlarmThresholds:ENV-BANDS:TemperatureMinAlarm", "-10")
            .UseSetting("AlarmThresholds:ENV-BANDS:TemperatureMinPerAlarm", "5")
            .UseSetting("AlarmThresholds:ENV-BANDS:HumidityMaxAlarm", "95")
            .UseSetting("AlarmThresholds:ENV-BANDS:HumidityMaxPerAlarm", "85")
            .UseSetting("AlarmThresholds:ENV-BANDS:HumidityMinAlarm", "10")
            .UseSetting("AlarmThresholds:ENV-BANDS:HumidityMinPerAlarm", "20")
            .ConfigureTestServices(services =>
            {
                // Points the message store at the schema dropped above.
                services.Configure<PostgreSqlOptions>(o => o.Schema = "cap_test");
                // The named client's requests go to the cloud's in-memory server handler instead
                // of the network.
                services.AddHttpClient("MIRIREN").ConfigurePrimaryHttpMessageHandler(() => _cloud.Server.CreateHandler());
            }));
        // Creating a client starts the host before the first test uses it.
        Host.CreateClient();
    }

    /// <summary>
    /// Disposes both hosts at the same time.
    /// </summary>
    public Task DisposeAsync() => Task.WhenAll(Host.DisposeAsync().AsTask(), _cloud.DisposeAsync().AsTask());

    /// <summary>The records of exactly type T stored for the channel.</summary>
    public List<T> Stored<T>(string channel) where T : IHardwareEntity
        => Host.Services.GetRequiredService<HardwareStore>().Records.OfType<T>().Where(r => r.GetType() == typeof(T) && r.Channel == channel).ToList();

    /// <summary>
    /// Checks every 100 ms, up to 100 times (about 10 seconds). It returns whatever is stored even
    /// if that is fewer than count, so callers fail on their assertions rather than hang.
    /// </summary>
    public async Task<List<T>> WaitFor<T>(string channel, int count) where T : IHardwareEntity
    {
        for (int i = 0; i < 100 && Stored<T>(channel).Count < count; i++) await Task.Delay(100);
        return Stored<T>(channel);
    }

    /// <summary>
    /// Resolves the hardware service for the device type and producer code, then returns its pull
    /// result.
    /// </summary>
    public Task<bool> PullAsync(DeviceType type, string channel)
        => Host.Services.GetHardwareService(new DeviceModel { DeviceType = type, ProducerCode = "MIRIREN" }).PullDataAsync(new PullDataRequest { Channel = channel });
}

[CollectionDefinition("host")]
public class HostCollection : ICollectionFixture<HostFixture> { }
