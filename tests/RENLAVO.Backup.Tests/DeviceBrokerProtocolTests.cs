/*
 * Checks DeviceBrokerProtocol's rules for probes, package and device requests, their responses,
 * and job paths. Refusals surface as InvalidDataException, except that a probe response with a
 * wrong claim only reads as not ready.
 */
using RENLAVO.Backup.DeviceMaintenance;

namespace RENLAVO.Backup.Tests;

public class DeviceBrokerProtocolTests
{
    /// <summary>
    /// A Prepare request for a package that Validate accepts. The transaction id is 32 hex digits
    /// in N format, and the candidate id has 64 characters.
    /// </summary>
    static DeviceBrokerRequest Package(string id = "Git.Git") => new()
    {
        Operation = DeviceBrokerOperation.Prepare, Kind = DeviceBrokerKind.Package,
        TransactionId = Guid.NewGuid().ToString("N"), CandidateId = new string('a', 64),
        Domain = "Applications", TargetVersion = "2.47.0", PackageId = id,
    };

    [Fact]
    public void ReadinessProbeIsAnsweredReadyAndAnyClaimSpoilsIt()
    {
        var probe = DeviceBrokerProtocol.CreateProbe();
        var response = DeviceBrokerProtocol.CreateProbeResponse(probe);
        Assert.True(DeviceBrokerProtocol.IsReadyProbeResponse(response, probe));
        // Claiming a verified signature or another executor version makes the response not ready,
        // but a foreign transaction id throws.
        Assert.False(DeviceBrokerProtocol.IsReadyProbeResponse(response with { SignatureVerified = true }, probe));
        Assert.False(DeviceBrokerProtocol.IsReadyProbeResponse(response with { ExecutorVersion = "1.9" }, probe));
        Assert.Throws<InvalidDataException>(() => DeviceBrokerProtocol.IsReadyProbeResponse(
            response with { TransactionId = Guid.NewGuid().ToString("N") }, probe));
        // A probe response can only be built for a probe.
        Assert.Throws<InvalidDataException>(() => DeviceBrokerProtocol.CreateProbeResponse(Package()));
    }

    [Fact]
    public void RequestsOutsideTheirScopeAreRefused()
    {
        DeviceBrokerProtocol.Validate(Package());
        // A probe relabelled as a package request is refused. So are an id starting with -, a
        // device kind that still has a package id and no update fields, and a transaction id
        // holding path characters.
        Assert.Throws<InvalidDataException>(() => DeviceBrokerProtocol.Validate(DeviceBrokerProtocol.CreateProbe() with { Kind = DeviceBrokerKind.Package }));
        Assert.Throws<InvalidDataException>(() => DeviceBrokerProtocol.Validate(Package("-Git")));
        Assert.Throws<InvalidDataException>(() => DeviceBrokerProtocol.Validate(Package() with { Kind = DeviceBrokerKind.WindowsDevice, Domain = "Drivers" }));
        Assert.Throws<InvalidDataException>(() => DeviceBrokerProtocol.Validate(Package() with { TransactionId = "../x" }));
        // A device request clears PackageId and names an update id, a revision and a hardware id.
        var device = Package() with { Kind = DeviceBrokerKind.WindowsDevice, Domain = "Drivers", PackageId = "",
            UpdateId = Guid.NewGuid().ToString("D"), UpdateRevision = 1, HardwareId = @"PCI\VEN_10DE" };
        DeviceBrokerProtocol.Validate(device);
        var answer = new DeviceBrokerResponse { TransactionId = device.TransactionId, CandidateId = device.CandidateId };
        DeviceBrokerProtocol.Validate(answer, device);
        // Responses with another executor version, or a state such as Done, are refused.
        Assert.Throws<InvalidDataException>(() => DeviceBrokerProtocol.Validate(answer with { ExecutorVersion = "1.9.0.0" }, device));
        Assert.Throws<InvalidDataException>(() => DeviceBrokerProtocol.Validate(answer with { State = "Done" }, device));
    }

    [Fact]
    public void JobPathStaysInsideTheDataDirectory()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var id = Guid.NewGuid().ToString("N");
        // The id is combined directly under root, and .. is refused so that the path cannot leave
        // root.
        Assert.Equal(Path.Combine(root, id), DeviceBrokerProtocol.JobPath(root, id));
        Assert.Throws<InvalidDataException>(() => DeviceBrokerProtocol.JobPath(root, ".."));
    }
}
