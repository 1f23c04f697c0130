using DravoRio.Service;
using DravoRio.Service.Networking;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

// A Windows service named DravoRio.Service on Windows, a console program elsewhere.
var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddWindowsService(options => options.ServiceName = "DravoRio.Service");
builder.Services.AddSingleton<WindowsKillSwitch>();
builder.Services.AddSingleton<OpenVpnConnection>();
builder.Services.AddHostedService<VpnPipeServer>();

// On stop the container disposes in reverse order of creation: the connection ends the tunnel,
// then the kill switch closes its session.
builder.Build().Run();
