/*
 * Runs the frozenportal console command through PortalPreviewStart.Console and checks that each
 * subcommand changes its setting, writes it to the settings file, clamps values that are out of
 * range, and answers bad input with a usage line. All tests share the plugin's static config, so a
 * test that changes a setting puts it back before it ends.
 */
using System.IO;
using PortalPreview;
using Xunit;

public class PortalPreviewConsoleTests
{
    [Fact]
    public void FrozenportalChangesSettingsAndSavesThem()
    {
        // Plugin() also performs the one-time start, so the path and Cfg exist before the first
        // command.
        string cfg = PortalPreviewStart.Plugin().Config.ConfigFilePath;
        Assert.Contains(PortalPreviewStart.Console("frozenportal status"), line => line.StartsWith("Frozen portals (scene-v20): "));
        PortalPreviewStart.Console("frozenportal mode always");
        Assert.True(PortalPreviewPlugin.Cfg.FrozenPortalAlwaysVisible.Value);
        PortalPreviewStart.Console("frozenportal count 4");
        Assert.Equal(4, PortalPreviewPlugin.Cfg.FrozenPortalMaxVisible.Value);
        // The file is read back to show the new count was saved to disk, not just held in memory.
        Assert.Contains("Max visible portals = 4", File.ReadAllText(cfg));
        PortalPreviewStart.Console("frozenportal count 99");
        // 99 is above the highest count accepted, so it is stored as 16.
        Assert.Equal(16, PortalPreviewPlugin.Cfg.FrozenPortalMaxVisible.Value);
        PortalPreviewStart.Console("frozenportal radius 0,5");
        Assert.Equal(1f, PortalPreviewPlugin.Cfg.FrozenPortalApproachRadius.Value);
        PortalPreviewStart.Console("frozenportal load minimal");
        Assert.Equal(MeasuredLoad.Minimal, HardwareProfile.ForcedLoad);
        PortalPreviewStart.Console("frozenportal load auto");
        // "auto" takes the forced load away again, leaving HardwareProfile.ForcedLoad null.
        Assert.Null(HardwareProfile.ForcedLoad);
        PortalPreviewStart.Console("frozenportal profile low");
        Assert.Equal(HardwareProfileSetting.Low, PortalPreviewPlugin.Cfg.HardwareProfile.Value);
        // Choosing a profile also rewrites the limits under it: after "low" the visible-portal
        // count reads 0.
        Assert.Equal(0, PortalPreviewPlugin.Cfg.FrozenPortalMaxVisible.Value);
        // These three commands put the shared settings back for the tests that run later.
        PortalPreviewStart.Console("frozenportal profile auto");
        PortalPreviewStart.Console("frozenportal mode approach");
        PortalPreviewStart.Console("frozenportal radius 15");
    }

    [Fact]
    public void AProfileNumberThatNamesNoTierFollowsTheMachine()
    {
        // 9 names no tier, so the regex's \1 back-reference requires the tier in use to be the
        // detected one.
        PortalPreviewStart.Console("frozenportal profile 9");
        string line = Assert.Single(PortalPreviewStart.Console("frozenportal status"), l => l.StartsWith("Hardware profile 9: "));
        Assert.Matches(@"^Hardware profile 9: tier (\w+) \(detected \1:", line);
        PortalPreviewStart.Console("frozenportal profile auto");
    }

    [Fact]
    public void BadInputGetsTheUsageLine()
    {
        // Records the limit first, so the last assert can show that no bad line changed it.
        int visible = PortalPreviewStart.Plugin() != null ? PortalPreviewPlugin.Cfg.FrozenPortalMaxVisible.Value : 0;
        Assert.Equal(["Usage: frozenportal count <number>"], PortalPreviewStart.Console("frozenportal count abc"));
        Assert.Equal(["Usage: frozenportal count <number>"], PortalPreviewStart.Console("frozenportal count NaN"));
        Assert.Equal(["Usage: frozenportal profile auto|low|medium|high|ultra|custom"], PortalPreviewStart.Console("frozenportal profile x"));
        // 5 lies outside the 0.02-1 range given in the usage text, so it is refused like a
        // non-number.
        Assert.Equal(["Usage: frozenportal recapture <metres, 0.02-1; 0.3 by default>"], PortalPreviewStart.Console("frozenportal recapture 5"));
        Assert.Equal(["Usage: frozenportal log on|off"], PortalPreviewStart.Console("frozenportal log"));
        // An unknown subcommand gets the general usage line, checked here only by its start.
        Assert.StartsWith("Usage: frozenportal on|off|status", Assert.Single(PortalPreviewStart.Console("frozenportal bogus")));
        Assert.Equal(visible, PortalPreviewPlugin.Cfg.FrozenPortalMaxVisible.Value);
    }
}
