/*
 * Builds a throwaway install under a fresh temp folder for each test. It copies the built client,
 * publishes two releases with the publish script, and places the launcher beside the first
 * release. The second release is served over a local HTTP server, and that server's port is
 * written into the launcher's config. Run and Exec drive the child processes, and Dispose stops
 * the server and deletes everything.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace EchoLauncher.Tests;

// An install folder as a user lays it out: the built launcher, bundled.release and versions/1.0.0 from
// stubs/publish 1.0.0 of the stand-in client, and 1.1.0 published into a feed served on 127.0.0.1.
public sealed class Install : IDisposable
{
    /// <summary>
    /// Five levels up from the test project's bin/&lt;configuration&gt;/&lt;framework&gt;/ output
    /// folder, which is the repository root.
    /// </summary>
    private static readonly string Repo = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
    /// <summary>
    /// The folder above the output folder, for example Debug, so the stub and launcher builds are
    /// taken from the same configuration as the tests.
    /// </summary>
    private static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
    public readonly string Root = Directory.CreateTempSubdirectory().FullName;
    public string Dir => Path.Combine(Root, "install");
    public string Client => Path.Combine(Root, "client");
    public string Feed => Path.Combine(Root, "feed");
    private readonly Process server;

    public Install()
    {
        Directory.CreateDirectory(Client);
        foreach (string file in Directory.GetFiles(Path.Combine(Repo, "stubs/EchoRemote/bin", Configuration, "net48")))
            File.Copy(file, Path.Combine(Client, Path.GetFileName(file)));
        // Extracting 1.0.0 also creates Dir, which the copy of the launcher into Dir two lines
        // later needs.
        Publish("1.0.0", Path.Combine(Root, "release"));
        Publish("1.1.0", Feed);
        File.Copy(Path.Combine(Repo, "src/bin", Configuration, "net48/EchoLauncher.exe"), Path.Combine(Dir, "EchoLauncher.exe"));
        File.Copy(Path.Combine(Root, "release/stable.release"), Path.Combine(Dir, "bundled.release"));
        // Port 0 lets the operating system choose a free port. With -u, output is unbuffered, so
        // the first line, which carries the port, arrives while the server keeps running.
        server = Process.Start(new ProcessStartInfo("python3", ["-u", "-m", "http.server", "0", "--bind", "127.0.0.1", "--directory", Feed]) { RedirectStandardOutput = true })!;
        string port = Regex.Match(server.StandardOutput.ReadLine()!, @"port (\d+)").Groups[1].Value;
        File.WriteAllText(Path.Combine(Dir, "EchoLauncher.exe.config"),
            $"<configuration><appSettings><add key=\"Feed\" value=\"http://127.0.0.1:{port}/\" /></appSettings></configuration>");
    }

    // Publishes the client folder into feed and, unless it is the served feed, unpacks it into versions/<version>.
    public void Publish(string version, string feed)
    {
        Assert.Equal(0, Exec("bash", Path.Combine(Repo, "stubs/publish"), version, Client, feed).Code);
        // Plain string comparison, so only the exact Feed path counts as the served feed and is
        // left unextracted.
        if (feed != Feed) ZipFile.ExtractToDirectory(Path.Combine(feed, $"EchoRemote-{version}-payload.zip"), Path.Combine(Dir, "versions", version));
    }

    public (int Code, string Output, string Error) Run(params string[] args) => Exec("mono", [Path.Combine(Dir, "EchoLauncher.exe"), .. args]);

    // Without a display, a dialog fails the run instead of blocking it.
    private static (int Code, string Output, string Error) Exec(string program, params string[] args)
    {
        var start = new ProcessStartInfo(program, args) { RedirectStandardOutput = true, RedirectStandardError = true };
        start.Environment.Remove("DISPLAY");
        using Process process = Process.Start(start)!;
        // Stderr is drained in the background while stdout is read, so a full pipe on either
        // stream cannot stall the child.
        Task<string> error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output, error.Result);
    }

    public void Dispose()
    {
        // The server serves a folder inside Root, so it is stopped before Root is deleted.
        server.Kill();
        server.Dispose();
        Directory.Delete(Root, true);
    }
}
