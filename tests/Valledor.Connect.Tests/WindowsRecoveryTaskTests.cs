/*
 * Exercises the validation rules for the recovery scheduled task by building its XML with
 * `WindowsRecoveryTask.BuildTaskXml`, then checking how `ValidateExistingTaskXml` treats the XML
 * unchanged, edited or pointing at another version. A valid task returns the executable path it
 * names, and any refusal surfaces as an `IOException`. Separate tests cover the executable path
 * pattern, matching a completed installation location, and the principal identity checks.
 */
using System.IO;
using Xunit;

namespace Valledor.Connect.Tests;

public class WindowsRecoveryTaskTests
{
    /// <summary>
    /// Expected executable under a versioned `app-` folder, and below it the same install one
    /// version earlier.
    /// </summary>
    private const string Executable = @"C:\Program Files\LorriLin\GEO5Connect\app-0.1.15\Valledor.Connect.exe";
    private const string Previous = @"C:\Program Files\LorriLin\GEO5Connect\app-0.1.14\Valledor.Connect.exe";

    [Fact]
    public void TheBuiltTaskIsAcceptedAsTheContract() =>
        Assert.Equal(Executable, WindowsRecoveryTask.ValidateExistingTaskXml(WindowsRecoveryTask.BuildTaskXml(Executable), Executable));

    /// <summary>
    /// Each case swaps one fragment of freshly built XML, changing a value, duplicating an element,
    /// adding an unexpected one or moving the command path, and every such change must be refused.
    /// </summary>
    [Theory]
    [InlineData("<Arguments>--recover-silent</Arguments>", "<Arguments>--recover</Arguments>")]
    [InlineData("<Author>LorriLin VALLEDOR Connect</Author>", "<Author>Someone else</Author>")]
    [InlineData("<UserId>S-1-5-18</UserId>", "<UserId>S-1-5-32-545</UserId>")]
    [InlineData("<Hidden>false</Hidden>", "<Hidden>false</Hidden><Hidden>true</Hidden>")]
    [InlineData("<Priority>7</Priority>", "<Priority>7</Priority><DeleteExpiredTaskAfter>PT0S</DeleteExpiredTaskAfter>")]
    [InlineData(@"GEO5Connect\app-0.1.15\Valledor.Connect.exe</Command>", @"Other\app-0.1.15\Valledor.Connect.exe</Command>")]
    public void ATamperedOrForeignTaskIsRefused(string part, string replacement)
    {
        var xml = WindowsRecoveryTask.BuildTaskXml(Executable);
        // Confirms the fragment is present, so a builder change fails here with a clear message
        // instead of at the replace-and-throw step.
        Assert.Contains(part, xml);

        Assert.Throws<IOException>(() => WindowsRecoveryTask.ValidateExistingTaskXml(xml.Replace(part, replacement), Executable));
    }

    [Fact]
    public void SchedulerDefaultsAndSpellingsAreAccepted()
    {
        // Drops `Priority` and respells the user, time limit and principal id; 2 minutes and 120
        // seconds are the same duration, so all of these edits must still pass.
        var xml = WindowsRecoveryTask.BuildTaskXml(Executable)
            .Replace("<Priority>7</Priority>", "")
            .Replace("<UserId>S-1-5-18</UserId>", "<UserId>NT AUTHORITY\\SYSTEM</UserId>")
            .Replace("<ExecutionTimeLimit>PT2M</ExecutionTimeLimit>", "<ExecutionTimeLimit>PT120S</ExecutionTimeLimit>")
            .Replace("id=\"Recovery\"", "id=\"Author\"").Replace("Context=\"Recovery\"", "Context=\"Author\"");

        Assert.Equal(Executable, WindowsRecoveryTask.ValidateExistingTaskXml(xml, Executable));
    }

    [Fact]
    public void APreviousVersionIsAcceptedOnlyWhereAllowed()
    {
        var xml = WindowsRecoveryTask.BuildTaskXml(Previous);

        // Without the flag, XML for 0.1.14 is refused when 0.1.15 is expected; with it, the older
        // path is returned.
        Assert.Throws<IOException>(() => WindowsRecoveryTask.ValidateExistingTaskXml(xml, Executable));
        Assert.Equal(Previous, WindowsRecoveryTask.ValidateExistingTaskXml(xml, Executable, allowPreviousVersion: true));
    }

    [Fact]
    public void OnlyAnOlderContractMayLackTheSchedulingEngineFlag()
    {
        var flag = "<UseUnifiedSchedulingEngine>true</UseUnifiedSchedulingEngine>";

        // XML without the scheduling-engine flag is accepted for 0.1.14 but refused for 0.1.15.
        Assert.Equal(Previous, WindowsRecoveryTask.ValidateExistingTaskXml(WindowsRecoveryTask.BuildTaskXml(Previous).Replace(flag, ""), Previous));
        Assert.Throws<IOException>(() => WindowsRecoveryTask.ValidateExistingTaskXml(WindowsRecoveryTask.BuildTaskXml(Executable).Replace(flag, ""), Executable));
    }

    /// <summary>
    /// Cases: another drive and lower-case file name pass; a leading-zero or two-part version, a
    /// trailing space in a folder, an extra extension and a network share path all fail.
    /// </summary>
    [Theory]
    [InlineData(Executable, true)]
    [InlineData(@"D:\Apps\LorriLin\GEO5Connect\app-10.0.0\valledor.connect.exe", true)]
    [InlineData(@"C:\Program Files\LorriLin\GEO5Connect\app-01.2.3\Valledor.Connect.exe", false)]
    [InlineData(@"C:\Program Files\LorriLin\GEO5Connect\app-0.1\Valledor.Connect.exe", false)]
    [InlineData(@"C:\Program Files \LorriLin\GEO5Connect\app-0.1.15\Valledor.Connect.exe", false)]
    [InlineData(@"C:\Program Files\LorriLin\GEO5Connect\app-0.1.15\Valledor.Connect.exe.bak", false)]
    [InlineData(@"\\server\share\LorriLin\GEO5Connect\app-0.1.15\Valledor.Connect.exe", false)]
    public void ValidVersionedExecutable(string path, bool valid) =>
        Assert.Equal(valid, WindowsRecoveryTask.ValidVersionedExecutable(path));

    /// <summary>
    /// Only the install root matches, compared case-insensitively, and the version must equal the
    /// executable's 0.1.15; the `app-` folder itself and a null location do not match.
    /// </summary>
    [Theory]
    [InlineData(@"C:\Program Files\LorriLin\GEO5Connect", "0.1.15", true)]
    [InlineData(@"c:\program files\lorrilin\geo5connect", "0.1.15", true)]
    [InlineData(@"C:\Program Files\LorriLin\GEO5Connect", "0.1.14", false)]
    [InlineData(@"C:\Program Files\LorriLin\GEO5Connect\app-0.1.15", "0.1.15", false)]
    [InlineData(null, "0.1.15", false)]
    public void CompletedInstallationMatches(string? location, string version, bool matches) =>
        Assert.Equal(matches, WindowsRecoveryTask.CompletedInstallationMatches(location, version, Executable));

    [Fact]
    public void ValidatePrincipalIdentityAcceptsOnlySystemAsAServiceAtTheHighestLevel()
    {
        WindowsRecoveryTask.ValidatePrincipalIdentity("S-1-5-18", 5, 1);
        // When a name is given, the resolver's result is what gets checked, so only names
        // resolving to S-1-5-18 pass.
        WindowsRecoveryTask.ValidatePrincipalIdentity("SYSTEM", 5, 1, _ => "S-1-5-18");

        // A different second or third argument, another SID, or a name resolving elsewhere all
        // throw.
        Assert.Throws<IOException>(() => WindowsRecoveryTask.ValidatePrincipalIdentity("S-1-5-18", 3, 1));
        Assert.Throws<IOException>(() => WindowsRecoveryTask.ValidatePrincipalIdentity("S-1-5-18", 5, 0));
        Assert.Throws<IOException>(() => WindowsRecoveryTask.ValidatePrincipalIdentity("S-1-5-19", 5, 1, _ => "S-1-5-18"));
        Assert.Throws<IOException>(() => WindowsRecoveryTask.ValidatePrincipalIdentity("Administrator", 5, 1, _ => "S-1-5-32-544"));
    }
}
