using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace PreviewMonitorSetup
{
    sealed class AdobeHost
    {
        public const string Premiere = "premiere";
        public const string AfterEffects = "aftereffects";

        public string Id;          // "pr:25.0" / "ae:25.3"
        public string App;         // premiere, aftereffects
        public string Version;     // 25.0 / 25.3
        public string Name;        // folder name, e.g. "Adobe Premiere Pro 2026"
        public string ExePath;
        public bool Ready;         // has ever been opened - prefs exist
        public bool Enabled;
    }
    sealed class EnableResult { public int Code; public string Text; }

    // Premiere and After Effects are found in different folders and keep their settings in
    // different prefs files; the After Effects key is derived from the plugin's install path.
    // The enable script (enable-in-premiere.ps1) handles both.
    static class AdobeHosts
    {
        const int MinMajor = 22;
        const string ControlSurfaceId = "com.premierelive.controlsurface";

        static string ProgramFiles
        {
            get { return Environment.GetEnvironmentVariable("ProgramW6432") ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles); }
        }
        public static string EnableScript { get { return Path.Combine(ProgramFiles, "PreviewMonitor", "enable-in-premiere.ps1"); } }
        static string PrmPath { get { return Path.Combine(ProgramFiles, @"Adobe\Common\Plug-ins\7.0\MediaCore\PremiereLive.prm"); } }

        static readonly Regex PremiereFolder = new Regex(@"^Adobe Premiere Pro (\d{4})$");
        static readonly Regex AfterEffectsFolder = new Regex(@"^Adobe After Effects (\d{4})$");
        static readonly Regex HostId = new Regex(@"^(pr|ae):\d{2}\.\d{1,2}$");

        public static bool IsId(string s) { return s != null && HostId.IsMatch(s); }

        public static List<AdobeHost> Find()
        {
            var found = new List<AdobeHost>();
            string root = Path.Combine(ProgramFiles, "Adobe");
            try
            {
                if (!Directory.Exists(root)) return found;
                foreach (string dir in Directory.GetDirectories(root, "Adobe *"))
                {
                    AdobeHost host = Premiere(dir) ?? AfterEffects(dir);
                    if (host != null) found.Add(host);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Log.Write("Adobe scan: " + ex.Message);
            }
            // Premiere first, then by ascending version.
            return found.OrderBy(h => h.App == AdobeHost.Premiere ? 0 : 1)
                        .ThenBy(h => Version.Parse(h.Version))
                        .ToList();
        }

        static AdobeHost Premiere(string dir)
        {
            string folder = new DirectoryInfo(dir).Name;
            var match = PremiereFolder.Match(folder);
            string exe = Path.Combine(dir, "Adobe Premiere Pro.exe");
            if (!match.Success || !File.Exists(exe)) return null;
            // The four-digit year in the folder name maps to the major version, so "Adobe Premiere
            // Pro 2025" gives 25; hosts below MinMajor are dropped.
            int major = int.Parse(match.Groups[1].Value) - 2000;
            if (major < MinMajor) return null;

            string version = major + ".0"; // prefs folders are named "major.0"
            return new AdobeHost
            {
                Id = "pr:" + version,
                App = AdobeHost.Premiere,
                Version = version,
                Name = folder,
                ExePath = exe,
                Ready = PremiereHasPrefs(version),
                Enabled = PremiereIsOn(version),
            };
        }

        static AdobeHost AfterEffects(string dir)
        {
            string folder = new DirectoryInfo(dir).Name;
            string exe = Path.Combine(dir, "Support Files", "AfterFX.exe");
            if (!AfterEffectsFolder.IsMatch(folder) || !File.Exists(exe)) return null;
            var info = FileVersionInfo.GetVersionInfo(exe);
            if (info.FileMajorPart < MinMajor) return null;

            // Unlike Premiere, the version comes from the executable's file version, so "25.3"
            // keeps its minor part and matches the prefs folder name.
            string version = info.FileMajorPart + "." + info.FileMinorPart;
            string prefs = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Adobe", "After Effects", version,
                "Adobe After Effects " + version + " MC Prefs");
            return new AdobeHost
            {
                Id = "ae:" + version,
                App = AdobeHost.AfterEffects,
                Version = version,
                Name = folder,
                ExePath = exe,
                Ready = File.Exists(prefs),
                Enabled = AfterEffectsIsOn(prefs),
            };
        }

        // The active plugin ids follow the ActivePluginIDs key in a prop.list, which is
        // self-closing when empty.
        static readonly Regex ActivePlugins = new Regex(
            @"<key>ActivePluginIDs</key>\s*(<prop\.list\s*/>|<prop\.list>(.*?)</prop\.list>)",
            RegexOptions.Singleline);

        // The control surface counts as on only when it is listed under ActivePluginIDs.
        static bool PremiereIsOn(string version)
        {
            string text = ReadPrefs(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Adobe", "Premiere Pro", version, "ControlSurface", "ControlSurfaceSettings.xml"));
            if (text == null) return false;
            var m = ActivePlugins.Match(text);
            // Group 2 is empty for the self-closing form, so an empty list reads as off rather
            // than failing.
            return m.Success && m.Groups[2].Value.Contains("<ustring>" + ControlSurfaceId + "</ustring>");
        }

        // Both the global transmit switch and the plugin's own video output must be on.
        static bool AfterEffectsIsOn(string prefsFile)
        {
            string text = ReadPrefs(prefsFile);
            if (text == null || !text.Contains("<TransmitEnabledKey>true</TransmitEnabledKey>")) return false;
            // The key embeds the plugin path encoded by PrefsKey, so a change to PrmPath or its
            // encoding no longer matches the key the app wrote.
            string key = "TransmitSerializedData" + PrefsKey(PrmPath) + "0EnabledVideo";
            return text.Contains("<" + key + ">true</" + key + ">");
        }

        // Every character other than a letter, a digit or '.' is written as _code_.
        static string PrefsKey(string path)
        {
            var sb = new StringBuilder();
            foreach (char c in path)
                if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '.') sb.Append(c);
                else sb.Append('_').Append((int)c).Append('_');
            return sb.ToString();
        }

        static string ReadPrefs(string file)
        {
            try
            {
                // Latin-1 maps bytes 1:1.
                return File.Exists(file) ? Encoding.GetEncoding(28591).GetString(File.ReadAllBytes(file)) : null;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Log.Write("reading " + file + ": " + ex.Message);
                return null;
            }
        }

        // "Ready" means a profile folder with Premiere's prefs exists, i.e. it has been opened once.
        static bool PremiereHasPrefs(string version)
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                "Adobe", "Premiere Pro", version);
            try
            {
                return Directory.Exists(dir) &&
                       Array.Exists(Directory.GetDirectories(dir, "Profile-*"),
                                    p => File.Exists(Path.Combine(p, "Adobe Premiere Pro Prefs")));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { return false; }
        }

        // Runs the enable script for the selected hosts with the current process's rights.
        public static EnableResult Enable(IEnumerable<string> ids)
        {
            // Ids that fail IsId are dropped before being joined into the quoted -Targets
            // argument, so a quote or comma inside an id never reaches the command line.
            var list = string.Join(",", ids.Where(IsId).ToArray());
            // An empty or fully filtered selection returns code 1 without starting PowerShell.
            if (list.Length == 0) return new EnableResult { Code = 1, Text = "No Adobe app was selected." };

            var psi = new ProcessStartInfo(
                Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe"),
                "-NoProfile -NonInteractive -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" +
                EnableScript + "\" -Targets \"" + list + "\" -PrmPath \"" + PrmPath + "\"")
                { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };

            Log.Write("enable: " + psi.FileName + " " + psi.Arguments);
            try
            {
                using (var p = Process.Start(psi))
                {
                    // Read both before waiting: a full pipe buffer otherwise blocks the child.
                    var err = p.StandardError.ReadToEndAsync();
                    var @out = p.StandardOutput.ReadToEndAsync();
                    // On timeout the child is killed and -1 is returned; both -1 paths mean the
                    // script gave no exit code of its own.
                    if (!p.WaitForExit(120000)) { p.Kill(); Log.Write("enable: timed out"); return new EnableResult { Code = -1, Text = "Turning PreviewMonitor on in your Adobe apps took too long and was stopped." }; }
                    // The parameterless wait also lets redirected output finish after the timed
                    // wait returns true.
                    p.WaitForExit();
                    var outText = @out.Result.Trim();
                    var errText = err.Result.Trim();
                    Log.Write(string.Format("enable: exit {0}\n{1}{2}", p.ExitCode, outText, errText.Length > 0 ? "\n" + errText : ""));
                    // The script's own output is the message; error output is shown only when it printed nothing.
                    return new EnableResult { Code = p.ExitCode, Text = outText.Length > 0 ? outText : errText };
                }
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception || ex is InvalidOperationException)
            {
                Log.Write("enable: " + ex.Message);
                return new EnableResult { Code = -1, Text = ex.Message };
            }
        }
    }

    // An Adobe app that is open and may hold the installed files.
    sealed class RunningApp
    {
        public string Name;
        public string ExePath;    // null when the process cannot be opened
        public bool Busy;         // one of its visible windows is disabled
    }

    // Finds the Adobe apps that are open, and asks them to close.
    static class AdobeApps
    {
        delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr param);
        [DllImport("user32.dll")] extern static bool EnumWindows(EnumWindowsProc proc, IntPtr param);
        [DllImport("user32.dll")] extern static uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
        [DllImport("user32.dll")] extern static bool IsWindowVisible(IntPtr hwnd);
        [DllImport("user32.dll")] extern static bool IsWindowEnabled(IntPtr hwnd);

        [DllImport("kernel32.dll", SetLastError = true)] extern static IntPtr OpenProcess(uint access, bool inherit, int pid);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        extern static bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder name, ref int size);
        [DllImport("kernel32.dll")] extern static bool CloseHandle(IntPtr handle);
        const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

        // These hold the installed files open.
        static readonly (string Proc, string Name)[] Blockers =
        {
            ("Adobe Premiere Pro", "Adobe Premiere Pro"),
            ("Adobe Media Encoder", "Adobe Media Encoder"),
            ("AfterFX", "Adobe After Effects"),
        };

        public static RunningApp[] Running()
        {
            // Only the first process seen for each name is kept, so with several instances open
            // the path and busy state come from one of them.
            var pids = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in Process.GetProcesses())
            {
                // Names are compared without case, matching the case-insensitive process names
                // used by GetProcessesByName.
                if (!pids.ContainsKey(p.ProcessName)) pids[p.ProcessName] = p.Id;
                p.Dispose();
            }

            var list = new List<RunningApp>();
            foreach (var b in Blockers)
                if (pids.ContainsKey(b.Proc))
                    list.Add(new RunningApp { Name = b.Name, ExePath = ImagePath(pids[b.Proc]), Busy = HasDisabledWindow(pids[b.Proc]) });
            return list.ToArray();
        }

        // A visible but disabled window means the app sits under a modal dialog, such as a
        // running export or render.
        static bool HasDisabledWindow(int pid)
        {
            bool found = false;
            EnumWindows((h, _) =>
            {
                uint owner;
                GetWindowThreadProcessId(h, out owner);
                // Stops enumeration at the first match by returning false.
                if ((int)owner == pid && IsWindowVisible(h) && !IsWindowEnabled(h))
                { found = true; return false; }
                return true;
            }, IntPtr.Zero);
            return found;
        }

        // The full path of the process's executable, or null when it cannot be queried.
        static string ImagePath(int pid)
        {
            var h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (h == IntPtr.Zero) return null;
            try
            {
                var sb = new StringBuilder(1024);
                // The size goes in as the buffer capacity and comes back as the number of
                // characters written.
                int size = sb.Capacity;
                return QueryFullProcessImageName(h, 0, sb, ref size) ? sb.ToString() : null;
            }
            finally { CloseHandle(h); }
        }

        // Asks each app to close through its main window; never kills it.
        public static void AskToClose()
        {
            foreach (var b in Blockers)
                foreach (var p in Process.GetProcessesByName(b.Proc))
                {
                    try
                    {
                        // CloseMainWindow returns false when the process has no main window, and
                        // that result is logged as is.
                        Log.Write(string.Format("asking {0} (pid {1}) to close: {2}", b.Name, p.Id, p.CloseMainWindow()));
                    }
                    catch (InvalidOperationException) { }
                    finally { p.Dispose(); }
                }
        }
    }

    static class AppIcons
    {
        const int Size = 64;
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        extern static uint PrivateExtractIcons(string file, int index, int cx, int cy, IntPtr[] icons, int[] ids, uint count, uint flags);
        [DllImport("user32.dll")] extern static bool DestroyIcon(IntPtr icon);

        /// <summary>
        /// Guarded by a lock because DataUrl may be called from more than one thread; failures are
        /// cached as null too, so a bad path is not retried.
        /// </summary>
        static readonly Dictionary<string, string> cache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // The app's first icon at 64x64 as a PNG data URL, cached per path; null when it cannot be read.
        public static string DataUrl(string exePath)
        {
            if (string.IsNullOrEmpty(exePath)) return null;
            lock (cache)
            {
                string hit;
                if (cache.TryGetValue(exePath, out hit)) return hit;
                string url = null;
                var handles = new IntPtr[1];
                try
                {
                    // Exactly one icon is requested; any other count or a zero handle leaves url
                    // null.
                    if (PrivateExtractIcons(exePath, 0, Size, Size, handles, new int[1], 1, 0) == 1 && handles[0] != IntPtr.Zero)
                        using (var icon = Icon.FromHandle(handles[0]))
                        using (Bitmap pixels = icon.ToBitmap())
                        using (var png = new MemoryStream())
                        {
                            pixels.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                            url = "data:image/png;base64," + Convert.ToBase64String(png.ToArray());
                        }
                }
                catch (Exception ex) when (ex is ArgumentException || ex is ExternalException)
                {
                    Log.Write("icon of " + exePath + ": " + ex.Message);
                }
                finally { if (handles[0] != IntPtr.Zero) DestroyIcon(handles[0]); }
                // The result, null included, is stored before returning.
                return cache[exePath] = url;
            }
        }
    }

    // For UI work without a clean Windows machine per pass: pretends to install and enable,
    // using the real host list.
    sealed class DryRun
    {
        /// <summary>
        /// The host list is found once, when the object is built, and not refreshed.
        /// </summary>
        public List<AdobeHost> Hosts { get; } = AdobeHosts.Find();

        int attempts;
        /// <summary>
        /// Apps start as open so the close-apps step always shows at least once; the Premiere entry
        /// has a null ExePath when no Premiere host was found.
        /// </summary>
        bool appsOpen = true;
        public RunningApp[] RunningApps
        {
            get { return !appsOpen ? new RunningApp[0] : new[] { new RunningApp { Name = "Adobe Premiere Pro", ExePath = Hosts.FirstOrDefault(h => h.App == AdobeHost.Premiere)?.ExePath } }; }
        }
        public async Task CloseApps() { await Task.Delay(1500); appsOpen = false; }
        public string LastError { get; private set; }

        // The first attempt fails at 60%, so the panel's retry path is exercised.
        public async Task<int> Install(IProgress<double> fraction, IProgress<string> step)
        {
            // Only the first call fails; every later call runs to 100%.
            bool fail = attempts++ == 0;
            LastError = null;
            // Forty 100 ms steps take about four seconds; the failure at step 24 reports 24/40 =
            // 60% before returning.
            for (int i = 1; i <= 40; i++)
            {
                await Task.Delay(100);
                fraction.Report(i / 40.0);
                if (i == 10) step.Report(SetupSteps.Plugin);
                if (i == 16) step.Report(SetupSteps.ControlSurface);
                // 1603 is returned as the exit code, mirroring an installer failure.
                if (fail && i == 24) { LastError = "Error 1603. A fatal error occurred during installation. (dry run)"; return 1603; }
                if (i == 30) step.Report(SetupSteps.Firewall);
            }
            return MsiEngine.Success;
        }

        // Only hosts that have been opened once count as turned on; the others are reported
        // as having nothing to change.
        public async Task<EnableResult> Enable(IEnumerable<string> ids)
        {
            await Task.Delay(600);
            var chosen = Hosts.Where(h => ids.Contains(h.Id)).ToList();
            var ready = chosen.Where(r => r.Ready).Select(r => r.Name).ToList();
            var skipped = chosen.Where(r => !r.Ready).Select(r => r.Name).ToList();
            var lines = new List<string>();
            if (ready.Count > 0) lines.Add("PreviewMonitor is turned on in: " + string.Join(", ", ready) + ".");
            if (skipped.Count > 0) lines.Add("Not opened yet, so nothing to change: " + string.Join(", ", skipped) + ". Open it once, quit, then run \"Turn on PreviewMonitor in Adobe apps\" from the Start menu.");
            // Code 0 as soon as one chosen host is ready; 1 when none is, including an empty
            // selection, whose text is then empty.
            return new EnableResult { Code = ready.Count > 0 ? 0 : 1, Text = string.Join("\n\n", lines) };
        }
    }

    // The setup log, so that runs can be compared and reported failures read afterwards.
    static class Log
    {
        static readonly object Gate = new object();
        public static string Path { get; private set; }

        /// <summary>
        /// The log is cleared at each start so it holds one run; if clearing fails the run appends
        /// to the old content.
        /// </summary>
        public static void Start(string path, string version, Options options)
        {
            // Path must be set before Write is used; until then Write fails on a null path.
            Path = path;
            try { File.WriteAllText(path, string.Empty); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
            // The flags are written into the first line so a reported log shows how setup was run.
            Write("PreviewMonitor Setup " + version + (options.Update ? " --update" : "") + (options.DryRun ? " --dry-run" : "") + (options.Dev ? " --dev" : ""));
        }

        public static void Write(string line)
        {
            // The lock keeps lines from different threads of this process whole and in order.
            lock (Gate)
            {
                // Opened shared so other writers are not shut out; a locked log must not sink the install.
                try
                {
                    // The file is reopened per line so each line is on disk even if setup ends
                    // abruptly.
                    using (var f = new FileStream(Path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                    using (var w = new StreamWriter(f, new UTF8Encoding(false)))
                        w.WriteLine("[setup " + DateTime.Now.ToString("HH:mm:ss") + "] " + line);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
            }
        }
    }
}
