// The host's part: sets up the platform stand-in and CAP, loads the plug-in through its start, maps
// its controller, pulls the devices listed in appsettings.json on a timer, and maps the platform's
// push route for wastewater.
using InMemoryQueue;
using VelraTro;
using VelraTro.Security.Hardware.MIRIREN;
using VelraTro.Security.Model;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddVelraTroPlatform();
builder.Services.AddMIRIREN();
builder.Services.AddCap(x =>
{
    x.UsePostgreSql(builder.Configuration.GetConnectionString("Cap"));
    x.UseInMemoryQueue();
});

var app = builder.Build();
app.MapControllers();
app.MapPost("/Wastewater/{producer}", async (string producer, HttpRequest request) =>
{
    var service = (WastewaterServiceBase)app.Services.GetHardwareService(new DeviceModel { DeviceType = DeviceType.Wastewater, ProducerCode = producer });
    string body = await new StreamReader(request.Body).ReadToEndAsync();
    return await service.PushAsync(body) ? Results.Ok("Stored") : Results.BadRequest("Failed: the body did not bind to a reading");
});
app.Lifetime.ApplicationStarted.Register(() => Task.Run(async () =>
{
    using var timer = new PeriodicTimer(TimeSpan.FromSeconds(app.Configuration.GetValue("PullIntervalSeconds", 60)));
    while (await timer.WaitForNextTickAsync(app.Lifetime.ApplicationStopping))
    {
        foreach (IConfigurationSection device in app.Configuration.GetSection("Devices").GetChildren())
        {
            await app.Services.GetHardwareService(device.Get<DeviceModel>()).PullDataAsync(device.Get<PullDataRequest>());
        }
    }
}));
app.Run();
