/*
 * Checks that Options.Parse matches switches in any case, skips unknown ones, makes the log path
 * absolute and throws when --log has no value.
 */
using System;
using System.IO;
using Xunit;

namespace PreviewMonitorSetup.Tests {

public class OptionsTests
{
    [Fact]
    public void SwitchesInAnyCase()
    {
        var options = Options.Parse(new[] { "--DRY-RUN", "--Update", "--whatever", "--dev", "--LOG", "setup.log" });
        Assert.True(options.DryRun);
        Assert.True(options.Update);
        Assert.True(options.Dev);
        Assert.Equal(Path.GetFullPath("setup.log"), options.LogPath);
        Assert.Throws<ArgumentException>(() => Options.Parse(new[] { "--dry-run", "--log" }));
    }
}

}
