using System.IO.Pipes;
using RENLAVO.Backup.Core;
using RENLAVO.Backup.DeviceBroker;
using RENLAVO.Backup.DeviceMaintenance;

namespace RENLAVO.Backup.Tests;

public class DeviceBrokerTests
{
    static readonly string Broker = Path.Combine(AppContext.BaseDirectory, "RENLAVO Backup Device Broker.dll");

    // The client's exchange with the broker's own connection handling, over a local pipe.
    static async Task<DeviceBrokerResponse> Send(DeviceBrokerRequest request, string worker)
    {
        var name = "broker-" + Guid.NewGuid().ToString("N");
        using var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        using var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        var serving = Task.Run(async () =>
        {
            await server.WaitForConnectionAsync();
            await new MaintenanceBroker(Path.GetTempPath(), worker).ServeAsync(server, default);
        });
        await client.ConnectAsync(10_000);
        var response = await MaintenanceDeviceBrokerClient.ExchangeAsync(client, request, default);
        await serving;
        return response;
    }

    [Fact]
    public async Task ProbeIsReadyOnlyWhenTheWorkerIsTheBrokersVersion()
    {
        var probe = DeviceBrokerProtocol.CreateProbe();
        // Every part of the product is built at one version; the broker's own file carries it.
        Assert.True(DeviceBrokerProtocol.IsReadyProbeResponse(await Send(probe, Broker), probe));
        Assert.Equal("Blocked", (await Send(probe, Path.Combine(AppContext.BaseDirectory, "xunit.core.dll"))).State);
    }

    [Fact]
    public async Task MalformedRequestIsBlockedWithItsReason()
    {
        var response = await Send(DeviceBrokerProtocol.CreateProbe() with { Kind = DeviceBrokerKind.Package }, Broker);
        Assert.Equal("Blocked", response.State);
        Assert.Equal("The readiness probe cannot contain an update scope or command.", response.BlockedReason);
    }

    [Fact]
    public async Task UsbEraseWithAnUndecodableSelectionReportsTheDriveUnidentified()
    {
        var result = await ChildProcess.RunAsync("dotnet", [Broker, "--bios-erase-usb", "not-a-selection"], timeout: TimeSpan.FromMinutes(1));
        Assert.Equal(61, result.ExitCode);
    }
}
