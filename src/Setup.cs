/*
 * Installs a per-user copy of a browser built on the Electron runtime. It downloads the runtime
 * archive, checks its SHA-256, unpacks it into a uniquely named staging folder, then downloads and
 * checks each app file that Release lists into resources/app. The staging folder becomes the
 * versioned install folder only if that folder is absent. A Start menu shortcut is written, and
 * the app starts unless --no-launch is passed. Any exception shows a message box and returns 1,
 * and the finally block removes the archive and any leftover staging folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Windows.Forms;

static class Setup
{
    // Settings point the downloads at a stand-in where these hosts can't be reached. The digest
    // gets none, so the checksum check stays in force.
    static readonly string Origin = Environment.GetEnvironmentVariable("FENTETEC_ORIGIN") ?? "https://downloads.example", RuntimeUrl = Environment.GetEnvironmentVariable("FENTETEC_RUNTIME_URL") ?? "https://github.com/electron/electron/releases/download/v45.7.0/electron-v45.7.0-win32-x64.zip";
    const string RuntimeHash = "911cf1d9f6f0af55971f53a3e316b5c22706eaba6c54095f976446932c3cfd82";
    [STAThread]
    static int Main(string[] args)
    {
        // The GUID suffix keeps repeated runs from sharing a staging folder, and the archive sits
        // beside it, e.g. ...\1.0.0-<guid>.zip.
        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs"), install = Path.Combine(root, "Fentetec Browser", Release.Version), staging = install + "-" + Guid.NewGuid().ToString("N"), archive = staging + ".zip";
        try
        {
            if (!Environment.Is64BitOperatingSystem) throw new InvalidOperationException("Fentetec Browser requires 64-bit Windows.");
            // Only the parent folder is created here, because the install folder itself comes from
            // the later move.
            Directory.CreateDirectory(Path.GetDirectoryName(install));
            // Sets the process-wide protocol to TLS 1.2 alone for every later request.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            using (WebClient client = new WebClient())
            {
                client.Headers[HttpRequestHeader.UserAgent] = "FentetecBrowserSetup/" + Release.Version;
                client.DownloadFile(RuntimeUrl, archive);
                // Checking before extraction means a mismatched archive is never unpacked, and the
                // throw still reaches finally, which deletes it.
                Verify(archive, RuntimeHash);
                ZipFile.ExtractToDirectory(archive, staging);
                string app = Path.Combine(staging, "resources", "app");
                Directory.CreateDirectory(app);
                foreach (string[] file in Release.Files)
                {
                    // Paths use forward slashes, which Windows accepts, so desktop/main.cjs lands
                    // in resources\app\desktop.
                    string target = Path.Combine(app, file[0]);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    client.DownloadFile(Origin + "/release/" + Release.Version + "/" + file[0], target);
                    Verify(target, file[1]);
                }
            }
            // When this version already exists, the fresh copy stays in staging and finally
            // deletes it, and the existing install is the one launched.
            if (!Directory.Exists(install)) Directory.Move(staging, install);
            string executable = Path.Combine(install, "electron.exe"), startMenu = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
            string shortcut = "[InternetShortcut]\r\nURL=" + new Uri(executable).AbsoluteUri + "\r\nIconFile=" + executable + "\r\nIconIndex=0\r\n";
            File.WriteAllText(Path.Combine(startMenu, "Fentetec Browser.url"), shortcut);
            if (Array.IndexOf(args, "--no-launch") < 0)
            {
                ProcessStartInfo start = new ProcessStartInfo(executable);
                start.WorkingDirectory = install;
                start.UseShellExecute = true;
                Process.Start(start);
            }
            return 0;
        }
        catch (Exception exception)
        {
            MessageBox.Show(exception.Message, "Fentetec Browser setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
        finally
        {
            // Runs on both success and failure, and after a successful move only the archive is
            // left to remove.
            if (File.Exists(archive)) File.Delete(archive);
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
        }
    }
    static void Verify(string file, string expected)
    {
        using (SHA256 sha = SHA256.Create()) using (FileStream stream = File.OpenRead(file))
        {
            // BitConverter yields uppercase pairs like AB-CD, so once the dashes are removed the
            // 64 characters are compared case-insensitively.
            string actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
            if (!actual.Equals(expected, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The download did not match its expected checksum.");
        }
    }
}
static class Release
{
    public const string Version = "1.0.0";
    /// <summary>
    /// Each entry is {relative path, SHA-256 hex}, and the array order is the download order.
    /// </summary>
    public static readonly string[][] Files = { new string[] { "package.json", "ae531ff147b6084e9f278abbc8e8c5a04e4f50e5235c0489478f0d0c9a10ddea" }, new string[] { "desktop/main.cjs", "3090e9b6477c7b927b48733f7c9010b6c8942757b09a92779798173073a4115a" }, new string[] { "desktop/preload.cjs", "8479257819c7ddf408865becfbbfcaccde55dc3d75dabf6fd134f324eb510eff" }, new string[] { "desktop/chrome.html", "18c807198ef84ebfa67354f1f2b2ee70601d5f876a92a80b9d12d10975ac776f" }, new string[] { "desktop/chrome.js", "29cca16012ffd950e910e16fb9734dba9ebf709ba1aa4d8e3f3d267b855e52a3" }, new string[] { "desktop/chrome.css", "6348097e0016658d7fe2a0fbe351d0b599b21657dba492d91bb9f9f9f9e505a0" } };
}
