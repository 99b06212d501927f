using System.Diagnostics;
using Valledor.Connect.Core;
using Xunit;

namespace Valledor.Connect.Tests;

public class ProtectedStateFileTests
{
    [Fact]
    public void CreatesAFileOnlyItsOwnerCanReadAndRefusesAnExistingOne()
    {
        var path = Path.Combine(TestFiles.Directory(), "state.json");
        using (var stream = ProtectedStateFile.CreateNew(path)) stream.WriteByte((byte)'{');

        using var stat = Process.Start(new ProcessStartInfo("stat", $"-c %a \"{path}\"") { UseShellExecute = false, RedirectStandardOutput = true })!;
        Assert.Equal("600", stat.StandardOutput.ReadToEnd().Trim());
        Assert.Throws<IOException>(() => ProtectedStateFile.CreateNew(path));
        Assert.Equal("{", File.ReadAllText(path));
    }
}
