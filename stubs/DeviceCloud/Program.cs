// Stand-in for the vendor's device clouds: answers the 4G cloud's status request and the IoT
// cloud's data request from the files in the folder given as --Folder (<uid>.xml, <uid>.json).
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using System.IO;

namespace DeviceCloud
{
    public class Program
    {
        public static void Main(string[] args)
        {
            WebApplication app = WebApplication.Create(args);
            string folder = app.Configuration["Folder"];
            IResult Answer(string file, string contentType)
                => File.Exists(file) ? Results.Text(File.ReadAllText(file), contentType) : Results.NotFound();
            app.MapGet("/Eps.McuDeviceStatusSimple.xml", (string uids) => Answer(Path.Combine(folder, uids + ".xml"), "application/xml"));
            app.MapGet("/data.json", (string uid) => Answer(Path.Combine(folder, uid + ".json"), "application/json"));
            app.Run();
        }
    }
}
