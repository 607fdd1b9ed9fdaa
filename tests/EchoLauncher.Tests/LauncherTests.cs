/*
 * Each test builds a fresh Install, runs the launcher under mono, and checks the exit code, the
 * output, the error text and the files left behind. The tests expect exit 10 when a newer release
 * was installed, 0 when there was none, and 20 when a release or the bundled manifest is refused.
 */
using System.Text;

namespace EchoLauncher.Tests;

public class LauncherTests
{
    [Fact]
    public void StartRunsTheCurrentClientThenInstallsTheNewerRelease()
    {
        using var install = new Install();
        var run = install.Run();
        // Exit 10 means the bundled 1.0.0 ran and 1.1.0 was then fetched from the feed and
        // installed.
        Assert.Equal(10, run.Code);
        Assert.Contains("versions/1.0.0/", run.Output);
        // Only sorted file names are compared, against the client folder that 1.1.0 was published
        // from.
        Assert.Equal(Directory.GetFiles(install.Client).Select(Path.GetFileName).Order(),
            Directory.GetFiles(Path.Combine(install.Dir, "versions/1.1.0")).Select(Path.GetFileName).Order());
        Assert.Equal(File.ReadAllBytes(Path.Combine(install.Feed, "stable.release")), File.ReadAllBytes(Path.Combine(install.Dir, "active.release")));

        // The second run starts the now active 1.1.0. With nothing newer on the feed, it exits 0.
        run = install.Run();
        Assert.Equal(0, run.Code);
        Assert.Contains("versions/1.1.0/", run.Output);
    }

    [Fact]
    public void CheckInstallsWithoutStartingTheClient()
    {
        using var install = new Install();
        var run = install.Run("--check");
        Assert.Equal(10, run.Code);
        // With --check the launcher only installs, so the client's startup line never appears.
        Assert.DoesNotContain("EchoRemote", run.Output);
    }

    [Fact]
    public void RefusesTamperedOrIncompleteReleases()
    {
        foreach (var (tamper, reason) in new (Action<Install>, string)[]
        {
            (install =>
            {
                string manifest = Path.Combine(install.Feed, "stable.release");
                // The manifest has two dot-separated parts. The version inside the Base64 first
                // part is changed while the second part is kept, so the two no longer match.
                string[] parts = File.ReadAllText(manifest).Split('.');
                string payload = Encoding.ASCII.GetString(Convert.FromBase64String(parts[0])).Replace("1.1.0", "1.2.0");
                File.WriteAllText(manifest, Convert.ToBase64String(Encoding.ASCII.GetBytes(payload)) + "." + parts[1]);
            }, "Invalid release signature"),
            (install =>
            {
                string zip = Path.Combine(install.Feed, "EchoRemote-1.1.0-payload.zip");
                byte[] bytes = File.ReadAllBytes(zip);
                // Flips the lowest bit of the zip's last byte.
                bytes[^1] ^= 1;
                File.WriteAllBytes(zip, bytes);
            }, "Package mismatch"),
            (install =>
            {
                foreach (string dll in Directory.GetFiles(install.Client, "*.dll")) File.Delete(dll);
                // Republishes 1.1.0 from a client without its DLLs, so the feed's manifest
                // describes the reduced client.
                install.Publish("1.1.0", install.Feed);
            }, "Incomplete client"),
        })
        {
            using var install = new Install();
            tamper(install);
            var run = install.Run("--check");
            // Each case must exit 20, report its reason on stderr, and leave neither
            // active.release nor versions/1.1.0 behind.
            Assert.Equal(20, run.Code);
            Assert.Contains(reason, run.Error);
            Assert.False(File.Exists(Path.Combine(install.Dir, "active.release")));
            Assert.False(Directory.Exists(Path.Combine(install.Dir, "versions/1.1.0")));
        }
    }

    [Fact]
    public void StartPassesOverAnOlderActiveReleaseOrOneWithoutItsExe()
    {
        foreach (bool older in new[] { true, false })
        {
            using var install = new Install();
            // When older is true, 0.9.0 is published into a side folder and extracted, so
            // active.release names a version below the bundled 1.0.0. Otherwise active.release
            // names 1.1.0, whose versions folder was never extracted. Either way, 1.0.0 must be
            // the one that runs.
            string feed = older ? Path.Combine(install.Root, "old") : install.Feed;
            if (older) install.Publish("0.9.0", feed);
            File.Copy(Path.Combine(feed, "stable.release"), Path.Combine(install.Dir, "active.release"));
            Assert.Contains("versions/1.0.0/", install.Run().Output);
        }
    }

    [Fact]
    public void CheckWithoutBundledReleaseFailsWithoutDialog()
    {
        using var install = new Install();
        // With DISPLAY removed, a missing bundled.release must end in exit 20 and an error naming
        // the file, rather than in a blocking dialog.
        File.Delete(Path.Combine(install.Dir, "bundled.release"));
        var run = install.Run("--check");
        Assert.Equal(20, run.Code);
        Assert.Contains("bundled.release", run.Error);
    }
}
