/*
 * Launches a locally installed client and then checks a remote feed for a newer signed release,
 * which it installs for the next start. Each release is described by a small envelope signed with
 * an embedded RSA key, and Verify turns it into a version, a package hash and a size. Main picks
 * the newest usable release through Current and starts it through Launch. Under a per-folder mutex
 * it then runs Update, which downloads, hash-checks and unpacks the package into versions and
 * records its envelope as active.release. Exit codes report the result: 0 nothing newer, 10
 * installed, 11 locked by another run, 20 any error.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

internal static class EchoLauncher
{
    private static readonly string Feed = ConfigurationManager.AppSettings["Feed"] ?? "https://updates.example/downloads/";
    /// <summary>
    /// Cap on a package's declared size: 192 MiB (192 × 1,048,576 bytes).
    /// </summary>
    private const int MaxPackage = 201326592;
    private static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
    private static readonly string Active = Path.Combine(Root, "active.release");
    private static readonly string Versions = Path.Combine(Root, "versions");

    /// <summary>
    /// Holds a verified release; Envelope keeps the raw signed bytes so Update can write them out
    /// unchanged as active.release.
    /// </summary>
    private sealed class Release
    {
        public Version Version; public string Hash; public int Size; public byte[] Envelope;
        /// <summary>
        /// A version parsed from "1.2.3" yields the folder versions\1.2.3 under the base directory.
        /// </summary>
        public string Folder { get { return Path.Combine(Versions, Version.ToString()); } }
        public string Exe { get { return Path.Combine(Folder, "EchoRemote.exe"); } }
    }

    /// <summary>
    /// Reads an embedded resource fully into memory; here it supplies only the publisher's public
    /// key in XML form.
    /// </summary>
    private static byte[] Resource(string name)
    {
        using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
        using (MemoryStream output = new MemoryStream()) { input.CopyTo(output); return output.ToArray(); }
    }

    private static Release Verify(byte[] envelope)
    {
        if (envelope.Length > 8192) throw new InvalidDataException("Manifest too large");
        // The envelope is two Base64 strings joined by a dot, the payload and its RSA signature;
        // trailing line breaks are ignored.
        string text = Encoding.ASCII.GetString(envelope).TrimEnd('\r', '\n');
        string[] parts = text.Split('.');
        if (parts.Length != 2) throw new InvalidDataException("Invalid release");
        byte[] payload = Convert.FromBase64String(parts[0]), signature = Convert.FromBase64String(parts[1]);
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
        {
            // The key is loaded only for this check and is not kept in the machine's key store.
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(Encoding.ASCII.GetString(Resource("publisher.xml")));
            if (!rsa.VerifyData(payload, "SHA256", signature)) throw new CryptographicException("Invalid release signature");
        }
        // The payload must be exactly four newline-terminated lines: the fixed
        // product/platform/channel line, a three-part version, a lowercase 64-hex-digit SHA-256,
        // and a size of at most nine digits without a leading zero, so int.Parse cannot overflow.
        Match match = Regex.Match(Encoding.ASCII.GetString(payload),
            @"\AEchoRemote/windows-x64/stable\n([0-9]{1,5}\.[0-9]{1,5}\.[0-9]{1,5})\n([a-f0-9]{64})\n([1-9][0-9]{0,8})\n\z");
        if (!match.Success) throw new InvalidDataException("Invalid release fields");
        Release release = new Release { Version = Version.Parse(match.Groups[1].Value), Hash = match.Groups[2].Value, Size = int.Parse(match.Groups[3].Value), Envelope = envelope };
        // A size such as 300000000 passes the pattern but exceeds 201326592 and is rejected here.
        if (release.Size > MaxPackage) throw new InvalidDataException("Package too large");
        return release;
    }

    private static void Download(string file, Stream output, int limit)
    {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Feed + file);
        // With redirects off, a redirect response is not followed and then fails the status check
        // below.
        request.AllowAutoRedirect = false; request.Timeout = 12000; request.ReadWriteTimeout = 30000;
        request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
        using (Stream input = response.GetResponseStream())
        {
            // ContentLength is -1 when the server sends none, which passes this test; the running
            // total in the loop enforces the limit either way.
            if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > limit) throw new IOException("Unexpected response");
            byte[] buffer = new byte[65536]; int read, total = 0;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                total += read; if (total > limit) throw new IOException("Download exceeds limit"); output.Write(buffer, 0, read);
            }
        }
    }

    /// <summary>
    /// Uses active.release when it is at least as new as the bundled release and its executable
    /// exists, and otherwise uses the bundled release; either file failing verification throws to
    /// the caller.
    /// </summary>
    private static Release Current()
    {
        Release release = Verify(File.ReadAllBytes(Path.Combine(Root, "bundled.release")));
        if (File.Exists(Active))
        {
            Release active = Verify(File.ReadAllBytes(Active));
            if (active.Version >= release.Version && File.Exists(active.Exe)) return active;
        }
        return release;
    }

    /// <summary>
    /// Bytes 0xAB, 0x01 give "AB-01" and then "ab01", matching the lowercase hash format Verify
    /// accepts.
    /// </summary>
    private static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); }

    private static bool Update(Release current)
    {
        Release release;
        using (MemoryStream buffer = new MemoryStream()) { Download("stable.release", buffer, 8192); release = Verify(buffer.ToArray()); }
        // Returns false without touching disk when the feed's release is not newer.
        if (release.Version <= current.Version) return false;
        // A uniquely named staging folder keeps partial downloads apart, and the finally block
        // deletes it whether or not the update succeeds.
        string stage = Path.Combine(Root, ".stage-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        try
        {
            string archive = Path.Combine(stage, "package.zip");
            using (FileStream output = new FileStream(archive, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
            {
                Download("EchoRemote-" + release.Version + "-payload.zip", output, release.Size);
                // Rewinds the file so the hash covers exactly the bytes just written.
                output.Position = 0;
                using (SHA256 sha = SHA256.Create()) if (output.Length != release.Size || Hex(sha.ComputeHash(output)) != release.Hash) throw new CryptographicException("Package mismatch");
            }
            string extracted = Path.Combine(stage, "app");
            // Before extracting, the archive may hold at most 30000 entries totalling at most 4 ×
            // MaxPackage (768 MiB).
            using (ZipArchive zip = ZipFile.OpenRead(archive))
            {
                // Entry lengths are the sizes the archive declares once unpacked.
                if (zip.Entries.Count > 30000 || zip.Entries.Sum(e => e.Length) > 4L * MaxPackage) throw new InvalidDataException("Invalid archive");
                zip.ExtractToDirectory(extracted);
            }
            // Both files must be present before the release is moved into place.
            if (!File.Exists(Path.Combine(extracted, "EchoRemote.exe")) || !File.Exists(Path.Combine(extracted, "librustdesk.dll"))) throw new InvalidDataException("Incomplete client");
            Directory.CreateDirectory(Versions);
            // An existing folder for this version is kept as it is, and only the envelope is
            // updated.
            if (!Directory.Exists(release.Folder)) Directory.Move(extracted, release.Folder);
            string envelopeFile = Path.Combine(stage, "active.release");
            File.WriteAllBytes(envelopeFile, release.Envelope);
            // The envelope is written inside the staging folder first, then swapped in over
            // active.release, or moved there if none exists yet.
            if (File.Exists(Active)) File.Replace(envelopeFile, Active, null); else File.Move(envelopeFile, Active);
            return true;
        }
        finally { if (Directory.Exists(stage)) Directory.Delete(stage, true); }
    }

    private static void Launch(Release current)
    {
        string target = current.Exe;
        // If a client is already running from under the versions folder, that executable is
        // started instead of the current release's.
        foreach (Process process in Process.GetProcessesByName("EchoRemote"))
        using (process) try
        {
            string file = process.MainModule.FileName;
            if (file.StartsWith(Versions + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) { target = file; break; }
        }
        catch (Win32Exception) { } catch (InvalidOperationException) { }
        Process.Start(new ProcessStartInfo(target) { WorkingDirectory = Path.GetDirectoryName(target), UseShellExecute = false });
    }

    [STAThread]
    private static int Main(string[] args)
    {
        bool check = args.Length == 1 && args[0] == "--check";
        try
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            Release current = Current();
            // The client starts before any update check, so a newly installed release is used from
            // the next start on; --check only runs the update.
            if (!check) Launch(current);
            string scope;
            // Hashing the upper-cased base directory gives each install folder its own mutex name,
            // so copies in different folders do not block each other.
            using (SHA256 sha = SHA256.Create()) scope = Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(Root.ToUpperInvariant())));
            using (Mutex mutex = new Mutex(false, "Local\\EchoRelease-" + scope))
            {
                // Returns 11 at once if another run holds the lock; an abandoned mutex still
                // grants ownership, so the run continues.
                try { if (!mutex.WaitOne(0)) return 11; } catch (AbandonedMutexException) { }
                // Current is read again under the lock so that a release another run has just
                // installed counts as current.
                try { return Update(Current()) ? 10 : 0; } finally { mutex.ReleaseMutex(); }
            }
        }
        catch (Exception exception)
        {
            // The message box appears only on a normal start and only when the bundled envelope or
            // the versions folder is missing; the error text always goes to standard error.
            if (!check && (!File.Exists(Path.Combine(Root, "bundled.release")) || !Directory.Exists(Versions)))
                MessageBox.Show("请完整解压 Echo 远程后再启动。", "Echo 远程");
            Console.Error.WriteLine(exception.Message);
            return 20;
        }
    }
}
