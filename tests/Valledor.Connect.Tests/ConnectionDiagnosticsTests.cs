using System.ComponentModel;
using Valledor.Connect.Core;
using Xunit;

namespace Valledor.Connect.Tests;

public class ConnectionDiagnosticsTests
{
    private static readonly DateTimeOffset Start = new(2026, 12, 1, 10, 0, 0, TimeSpan.Zero);

    private static ConnectionAttemptDiagnostic Attempt(ConnectionOperation operation, ConnectionState state, Exception? failure = null,
        bool cancelled = false, DateTimeOffset? checkedUtc = null, params ProbeResult[] probes) =>
        ConnectionDiagnostics.Capture(1, operation, Start, Start.AddSeconds(5),
            new ConnectionStatus(state, "", checkedUtc, probes), failure, cancelled);

    [Fact]
    public void SecretsAreMaskedBeforeTheLengthCut()
    {
        // Cut first, 47 of the 64 hex digits would stay visible; masked first, the whole fits.
        var message = new string('x', 2000) + " token=s3cr3t " + new string('a', 64);

        var safe = ConnectionDiagnostics.SafeMessage(message);

        Assert.Equal(new string('x', 2000) + " token=[скрыто] [скрыто]", safe);
        Assert.Equal("ключ=[скрыто]", ConnectionDiagnostics.SafeMessage("ключ: -----BEGIN PRIVATE KEY-----\nAAAA"));
        Assert.Equal(2049, ConnectionDiagnostics.SafeMessage(new string('y', 3000)).Length);
    }

    [Fact]
    public void RetainFailureKeepsTheLastFailureUntilAConnectSucceeds()
    {
        var failed = Attempt(ConnectionOperation.Connect, ConnectionState.Error, new IOException("[VALLEDOR-NRPT-CONFLICT] x"));
        var cancelled = Attempt(ConnectionOperation.Connect, ConnectionState.Disconnected, cancelled: true);
        var faultedProbe = Attempt(ConnectionOperation.Probe, ConnectionState.Faulted, checkedUtc: Start.AddSeconds(1));
        var staleFault = Attempt(ConnectionOperation.Probe, ConnectionState.Faulted, checkedUtc: Start.AddSeconds(-1));
        var connected = Attempt(ConnectionOperation.Connect, ConnectionState.Connected);

        Assert.Same(failed, ConnectionDiagnostics.RetainFailure(null, failed));
        Assert.Same(failed, ConnectionDiagnostics.RetainFailure(failed, cancelled));
        Assert.Same(faultedProbe, ConnectionDiagnostics.RetainFailure(failed, faultedProbe));
        Assert.Same(failed, ConnectionDiagnostics.RetainFailure(failed, staleFault));
        Assert.Null(ConnectionDiagnostics.RetainFailure(failed, connected));
    }

    [Fact]
    public void FormatAttemptNamesTheStageCodeOrTheMissingProbes()
    {
        var enrolment = Attempt(ConnectionOperation.Connect, ConnectionState.Error, new EnrollmentConnectionException(EnrollmentStage.Tls, timedOut: true));
        var probed = Attempt(ConnectionOperation.Probe, ConnectionState.Checking, checkedUtc: Start.AddSeconds(2),
            probes: new ProbeResult("www.geo5.example", 443, false, "password=hunter2", 12));

        var withCode = ConnectionDiagnostics.FormatAttempt("Последняя операция", enrolment);
        var withProbes = ConnectionDiagnostics.FormatAttempt("Последняя операция", probed);

        Assert.Contains("Этап: VALLEDOR-TLS-TIMEOUT", withCode);
        Assert.Contains("Результаты проверки адресов для этой попытки отсутствуют. Это не успешная проверка.", withCode);
        Assert.Contains("Этап: Проверка адресов VALLEDOR", withProbes);
        Assert.Contains("www.geo5.example:443\r\nОшибка: password=[скрыто] (12 мс)", withProbes);
    }

    [Fact]
    public void ExceptionCodesFollowTheInnerChainAndTheTransportCodes()
    {
        var error = new EnrollmentConnectionException(EnrollmentStage.Tcp, transportError: new IOException("x", new Win32Exception(10061)));

        var codes = ConnectionDiagnostics.ExceptionCodes(error);

        Assert.Equal("EnrollmentConnectionException 0x80131620 → Transport=0x80131620,0x0000274D", codes);
    }
}
