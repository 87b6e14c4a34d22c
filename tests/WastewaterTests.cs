/*
 * Tests wastewater logs by three routes: pulled JSON from the readings folder, XML pushed to the
 * endpoint, and the XML model binder called directly. A pulled log without a Channel is not
 * stored, even though the pull still reports success. Broken XML gets a 400 over HTTP and leaves
 * the binding result unset when bound directly.
 */
using System.Net;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using VelraTro.Security.Hardware.MIRIREN;
using VelraTro.Security.Hardware.MIRIREN.ModelBinding;
using VelraTro.Security.Model;

[Collection("host")]
public class WastewaterTests(HostFixture fixture)
{
    const string GoodXml = "<WastewaterLog><Channel>WW-PUSH</Channel><Time>2026-12-13T11:00:00</Time></WastewaterLog>";
    /// <summary>
    /// Cut off partway through a closing tag, so it is not well-formed.
    /// </summary>
    const string BrokenXml = "<WastewaterLog><Channel>WW-PUSH</Chan";

    [Fact]
    public async Task PulledLogsAreStoredUnlessTheyLackAChannel()
    {
        File.WriteAllText(Path.Combine(fixture.Readings, "WW-NOCHANNEL.json"), "{ \"Time\": \"2026-12-13T10:00:00\" }");
        File.WriteAllText(Path.Combine(fixture.Readings, "WW-PULL.json"), "{ \"Channel\": \"WW-PULL\", \"Time\": \"2026-12-13T10:00:00\" }");
        // Both pulls report success, so the missing channel only shows in the store.
        Assert.True(await fixture.PullAsync(DeviceType.Wastewater, "WW-NOCHANNEL"));
        Assert.True(await fixture.PullAsync(DeviceType.Wastewater, "WW-PULL"));

        var log = Assert.Single(await fixture.WaitFor<WastewaterLog>("WW-PULL", 1));
        Assert.Equal(new DateTime(2026, 12, 13, 10, 0, 0), log.Time);
        // Stored(null) matches records whose Channel is null.
        Assert.Empty(fixture.Stored<WastewaterLog>(null));
    }

    [Fact]
    public async Task PushedXmlIsStoredAndBrokenXmlIsRefused()
    {
        var client = fixture.Host.CreateClient();
        // StringContent sends text/plain, so the endpoint has to bind XML without an XML media
        // type.
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/Wastewater/MIRIREN", new StringContent(GoodXml))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("/Wastewater/MIRIREN", new StringContent(BrokenXml))).StatusCode);
        // Both posts name WW-PUSH, so Single also proves the broken post stored nothing.
        var log = Assert.Single(fixture.Stored<WastewaterLog>("WW-PUSH"));
        Assert.Equal(new DateTime(2026, 12, 13, 11, 0, 0), log.Time);
    }

    [Fact]
    public async Task BinderReadsGoodXmlFromStringAndStreamAndFailsOnBrokenXml()
    {
        // The binder is built from RealtimeAsync's first parameter, so it targets that parameter's
        // type.
        var parameter = typeof(WastewaterService).GetMethod(nameof(WastewaterService.RealtimeAsync)).GetParameters()[0];
        var binder = new XmlModelBinderFactory(NullLoggerFactory.Instance).CreateBinder(parameter);
        Stream StreamOf(string xml) => new MemoryStream(Encoding.UTF8.GetBytes(xml));

        var fromString = await binder.BindModelAsync(GoodXml);
        // The string overload and the stream-plus-encoding overload must give the same model.
        var fromStream = await binder.BindModelAsync(StreamOf(GoodXml), Encoding.UTF8);
        Assert.Equal("WW-PUSH", Assert.IsType<WastewaterLog>(fromString.Model).Channel);
        Assert.Equal("WW-PUSH", Assert.IsType<WastewaterLog>(fromStream.Model).Channel);
        // A parse failure shows as IsModelSet false instead of an exception.
        Assert.False((await binder.BindModelAsync(BrokenXml)).IsModelSet);
        Assert.False((await binder.BindModelAsync(StreamOf(BrokenXml), Encoding.UTF8)).IsModelSet);
    }
}
