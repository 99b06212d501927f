using Valledor.Connect.Core;
using Xunit;

namespace Valledor.Connect.Tests;

public class ProgramTests
{
    [Fact]
    public void CommandLineModesExitWithTheirCodes()
    {
        Assert.Equal((int)new HostsFileManager(Program.HostsPath, Program.StateDirectory).CheckAccess().Status,
            Program.Main(["--check-hosts-silent"]));
        Assert.Equal(1, Program.Main(["--register-recovery-task"]));
        Assert.Equal(1, Program.Main(["--unregister-recovery-task"]));
        Assert.Equal(2, Program.Main(["--watchdog", "not-a-process"]));
        Assert.Equal(2, Program.Main(["--unknown"]));
    }
}
