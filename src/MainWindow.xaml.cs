/*
 * Starts a companion executable from the launcher's own folder, picked by process architecture,
 * after its SHA-256 matches text fetched over HTTP, then guards it while it runs. At startup it
 * fetches license text and asks for agreement when that text is new or changed, stops under a
 * debugger, and then branches on the command line: "--watchdog <pid> [gamePid]" runs the watchdog
 * mode, and anything else runs the launcher path. The launcher path starts the game, copies its
 * own executable into the app-data folder and starts that copy as a watchdog. It then polls the
 * game's loaded modules against an allowlist and rehashes its main module file. Instance fields
 * _appProcess, _dllMonitorCts and _watchdogProcess carry state between these steps, and
 * ShowErrorAndClose ends the whole process on any failure.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace torlaro
{
    public partial class MainWindow
    {
        #region Config

        /// <summary>
        /// Feeds the app-data folder name, the window title, labels and message box captions, so
        /// changing it also moves the folder holding the license copy, agree marker, logs and
        /// watchdog copy.
        /// </summary>
        private static readonly String AppName = "Mono";
        /// <summary>
        /// Evaluated once at type initialization, so the PID is this launcher's own; the launched
        /// executable receives it as "--ac &lt;pid&gt;".
        /// </summary>
        private static readonly String CustomLaunchArgs = $"--ac {Process.GetCurrentProcess().Id}";

        /// <summary>
        /// The text at this address is compared as the hex SHA-256 of the 64-bit executable, after
        /// VerifySha256Async trims and lowercases it.
        /// </summary>
        private static readonly String RemoteShaUrlX64 =
            "https://raw.githubusercontent.com/example-vendor/CDN/refs/heads/main/api/static/mono/versions/1.0.1.a/Mono.x86_64.exe.txt";

        /// <summary>
        /// Used instead of the 64-bit address when this process runs as X86.
        /// </summary>
        private static readonly String RemoteShaUrlX32 =
            "https://raw.githubusercontent.com/example-vendor/CDN/refs/heads/main/api/static/mono/versions/1.0.1.a/Mono.x86_32.exe.txt";

        /// <summary>
        /// Looked up in AppDomain.CurrentDomain.BaseDirectory by GetLocalName; both names are also
        /// in AllowedDlls, so the game's own main module passes the module check.
        /// </summary>
        private static readonly String LocalAppNameX64 = "Mono.x86_64.exe";
        private static readonly String LocalAppNameX32 = "Mono.x86_32.exe";

        /// <summary>
        /// Case-insensitive set of bare file names; MonitorDllsAsync compares Path.GetFileName of
        /// each module, so the folder a module came from plays no part, and the first name not
        /// found here gets the game killed.
        /// </summary>
        private static readonly HashSet<String> AllowedDlls = new(StringComparer.OrdinalIgnoreCase)
        {
            LocalAppNameX64,
            LocalAppNameX32,
            "ADVAPI32.dll",
            "amsi.dll",
            "apphelp.dll",
            "AUDIOSES.DLL",
            "AVRT.dll",
            "bcrypt.dll",
            "bcryptPrimitives.dll",
            "cfgmgr32.dll",
            "clbcatq.dll",
            "combase.dll",
            "CoreMessaging.dll",
            "coreclr.dll",
            "CRYPT32.dll",
            "CRYPTBASE.DLL",
            "CRYPTSP.dll",
            "dataexchange.dll",
            "dbghelp.dll",
            "dwmapi.dll",
            "devobj.dll",
            "DINPUT8.dll",
            "drvstore.dll",
            "DWrite.dll",
            "dxcore.dll",
            "dxgi.dll",
            "fastprox.dll",
            "GDI32.dll",
            "gdi32full.dll",
            "GLU32.dll",
            "GodotSharp.dll",
            "HID.DLL",
            "hostfxr.dll",
            "hostpolicy.dll",
            "icu.dll",
            "IconCodecService.dll",
            "IMM32.dll",
            "imagehlp.dll",
            "inputhost.dll",
            "IPHLPAPI.DLL",
            "kernel.appcore.dll",
            "KERNEL32.DLL",
            "KERNELBASE.dll",
            "Microsoft.Win32.Primitives.dll",
            "MMDevApi.dll",
            "Mono.dll",
            "MpOav.dll",
            "msasn1.dll",
            "msvcp_win.dll",
            "msvcrt.dll",
            "MSCTF.dll",
            "ntdll.dll",
            "ntmarta.dll",
            "nvapi.dll",
            "nvapi64.dll",
            "nvgpucomp32.dll",
            "nvgpucomp64.dll",
            "nvoglv32.dll",
            "nvoglv64.dll",
            "nvspcap.dll",
            "nvspcap64.dll",
            "ole32.dll",
            "Oleacc.dll",
            "OLEAUT32.dll",
            "opengl32.dll",
            "powrprof.dll",
            "PROPSYS.dll",
            "profapi.dll",
            "RPCRT4.dll",
            "rsaenh.dll",
            "SHELL32.dll",
            "SETUPAPI.dll",
            "sechost.dll",
            "shcore.dll",
            "SHLWAPI.dll",
            "SspiCli.dll",
            "System.Collections.Concurrent.dll",
            "System.Collections.dll",
            "System.ComponentModel.Primitives.dll",
            "System.Console.dll",
            "System.Diagnostics.Process.dll",
            "System.Diagnostics.TraceSource.dll",
            "System.Linq.dll",
            "System.Memory.dll",
            "System.Private.CoreLib.dll",
            "System.Runtime.dll",
            "System.Runtime.InteropServices.dll",
            "System.Runtime.Loader.dll",
            "System.Threading.dll",
            "textinputframework.dll",
            "twinapi.appcore.dll",
            "uiautomationcore.dll",
            "ucrtbase.dll",
            "UMPDC.dll",
            "USER32.dll",
            "USERENV.dll",
            "uxtheme.dll",
            "VERSION.dll",
            "wbemcomn.dll",
            "wbemprox.dll",
            "wbemsvc.dll",
            "win32u.dll",
            "windows.staterepositorycore.dll",
            "windows.storage.dll",
            "WindowsCodecs.dll",
            "WINMM.DLL",
            "WINSTA.dll",
            "WINTRUST.dll",
            "wintypes.dll",
            "wldp.dll",
            "wow64.dll",
            "wow64base.dll",
            "wow64con.dll",
            "wow64cpu.dll",
            "wow64win.dll",
            "WS2_32.dll",
            "WSOCK32.dll",
            "XInput1_4.dll"
        };

        #endregion

        #region File Paths

        /// <summary>
        /// Written into each log line through the enum's name, for example "[Warn]".
        /// </summary>
        private enum LogLevel
        {
            Debug,
            Info,
            Warn,
            Error
        }

        // %APPDATA%/AppName
        private static readonly String AppDataFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppName);

        /// <summary>
        /// The name holds the construction time to the second, so each launcher and watchdog run
        /// gets its own file unless two start within the same second.
        /// </summary>
        private readonly String _logPath = Path.Combine(AppDataFolder,
            $"guardpoint-anticheat_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.log");

        /// <summary>
        /// Holds the last license text fetched; CheckLicenseAsync compares it to the fresh text by
        /// exact ordinal equality.
        /// </summary>
        private static readonly String LocalLicensePath = Path.Combine(AppDataFolder, "LICENSE.txt");
        /// <summary>
        /// Static and set in RunAntiCheatAsync before any launch; LaunchApp and the game's Exited
        /// handler read it.
        /// </summary>
        private static String _localApp;

        /// <summary>
        /// Lives as long as the window, so each module name is logged at Debug level only the first
        /// time it appears.
        /// </summary>
        private readonly HashSet<String> _discoveredDlls = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Set by LaunchApp and read by LaunchWatchdog for the game PID, by the watchdog exit
        /// handler and by both monitors.
        /// </summary>
        private Process _appProcess;
        /// <summary>
        /// Created only after the game starts; the game's Exited handler cancels it to stop both
        /// monitor loops.
        /// </summary>
        private CancellationTokenSource _dllMonitorCts;
        /// <summary>
        /// Holds the watchdog whose Exited handler kills the game and exits this launcher.
        /// </summary>
        private Process _watchdogProcess;

        #endregion

        /// <summary>
        /// Creates the app-data folder before any log or license write, then starts InitAsync
        /// without awaiting it, so construction returns while the checks continue as async
        /// continuations.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            Window.Title = $"GuardPoint AntiCheat - {AppName}";
            Label.Content = $"Starting {AppName}...";
            Directory.CreateDirectory(AppDataFolder);
            InitAsync();
        }

        /// <summary>
        /// Order matters: license check, agree marker, debugger check, then mode. Because
        /// ShowErrorAndClose exits, a declined agreement or a debugger stops the process before
        /// either mode runs.
        /// </summary>
        private async Task InitAsync()
        {
            await CheckLicenseAsync();
            // When CheckLicenseAsync has just prompted and the user said yes, the marker now
            // exists and no second prompt appears; the prompt here covers a failed fetch or an
            // unchanged license with no marker.
            if (!File.Exists(Path.Combine(AppDataFolder, "agree"))) ShowAgreeUi();
            if (CheckDebugger())
            {
                ShowErrorAndClose("Debugger detected. Exiting.");
                return;
            }

            var args = Environment.GetCommandLineArgs();
            // Index 0 is the executable path, so "--watchdog 4120 5300" gives four entries: mode,
            // launcher PID and optional game PID, matching the Arguments LaunchWatchdog builds.
            if (args.Length >= 3 && args[1] == "--watchdog")
            {
                // The watchdog copy never shows its window.
                Hide();
                if (!int.TryParse(args[2], out var targetPid))
                {
                    // A non-numeric launcher PID ends the watchdog with exit code 1.
                    Environment.Exit(1);
                }

                await RunWatchdogAsync(targetPid);
            }
            else
            {
                await RunAntiCheatAsync();
            }
        }

        /// <summary>
        /// On first run, or whenever the fetched text differs from the stored copy, it clears the
        /// agree marker, stores the new text and prompts. Any exception, such as no network, is
        /// logged at Warn and skipped, so an offline start relies on the existing marker checked in
        /// InitAsync.
        /// </summary>
        private async Task CheckLicenseAsync()
        {
            try
            {
                using var client = new HttpClient();
                var licenseUrl = "https://cdn.vendor.example/license/torlaro/LICENSE.txt";
                var remoteHash = await client.GetStringAsync(licenseUrl);
                if (File.Exists(LocalLicensePath))
                {
                    var localContent = File.ReadAllText(LocalLicensePath);

                    // Exact ordinal comparison, so even a whitespace or line-ending difference
                    // counts as a change and brings a new prompt.
                    if (!localContent.Equals(remoteHash, StringComparison.Ordinal))
                    {
                        var agreePath = Path.Combine(AppDataFolder, "agree");
                        // Deleting the marker first means that if the user declines, which exits
                        // the process, the next start prompts again.
                        if (File.Exists(agreePath)) File.Delete(agreePath);

                        if (File.Exists(LocalLicensePath)) File.Delete(LocalLicensePath);

                        File.WriteAllText(LocalLicensePath, remoteHash);

                        ShowAgreeUi();
                        return;
                    }
                }
                else
                {
                    File.WriteAllText(LocalLicensePath, remoteHash);
                    ShowAgreeUi();
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warn, $"Failed to check license: {ex.Message}");
            }
        }

        /// <summary>
        /// Yes writes "true" to the agree marker. Any other result, including closing the box, goes
        /// to ShowErrorAndClose and ends the process. Elsewhere only the marker's existence is
        /// checked, never its content.
        /// </summary>
        private void ShowAgreeUi()
        {
            var result = MessageBox.Show("Do you agree to the Terms of Service and Privacy Policy?" +
                                         "\n\nYou can read the license here:" +
                                         "\nhttps://www.vendor.example/legal/torlaro", $"GuardPoint AntiCheat - {AppName}",
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            var agreePath = Path.Combine(AppDataFolder, "agree");
            switch (result)
            {
                case MessageBoxResult.Yes:
                    File.WriteAllText(agreePath, "true");
                    break;
                default:
                    ShowErrorAndClose("You must agree to the Terms of Service and Privacy Policy to continue.");
                    break;
            }
        }

        [DllImport("kernel32.dll")]
        private static extern Boolean IsDebuggerPresent();

        [DllImport("kernel32.dll")]
        private static extern Boolean CheckRemoteDebuggerPresent(IntPtr hProcess, ref Boolean isDebuggerPresent);

        /// <summary>
        /// True when either the Win32 check for a debugger on this process or the remote check on
        /// the current process handle reports one. If the remote call fails, the flag keeps its
        /// initial false.
        /// </summary>
        private Boolean CheckDebugger()
        {
            if (IsDebuggerPresent())
            {
                Log(LogLevel.Warn, "Kernel debugger detected.");
                return true;
            }

            var remoteDebugger = false;
            CheckRemoteDebuggerPresent(Process.GetCurrentProcess().Handle, ref remoteDebugger);
            if (!remoteDebugger) return false;
            Log(LogLevel.Warn, "Remote debugger detected.");
            return true;
        }

        /// <summary>
        /// Each line reads "[&lt;local time&gt;] [&lt;level&gt;] &lt;message&gt;". Append failures
        /// are swallowed so logging never throws, and the line is also written to the console.
        /// </summary>
        private void Log(LogLevel level, String message)
        {
            var logContent = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{level}] {message}";

            try
            {
                File.AppendAllText(_logPath, logContent + Environment.NewLine);
            }
            catch
            {
                // ignored, can't do anything
            }

            Console.WriteLine(logContent);
        }
        /// <summary>
        /// Follows the architecture of this process, not the OS; any other architecture throws
        /// NotSupportedException, which RunAntiCheatAsync's catch turns into an error and exit.
        /// </summary>
        private String GetLocalName()
        {
            return RuntimeInformation.ProcessArchitecture switch
            {
                Architecture.X64 => LocalAppNameX64,
                Architecture.X86 => LocalAppNameX32,
                _ => throw new NotSupportedException($"Unsupported architecture: {RuntimeInformation.ProcessArchitecture}")
            };
        }

        /// <summary>
        /// Uses the same mapping as GetLocalName, so the chosen file and its checksum address
        /// always match.
        /// </summary>
        private String GetRemoteShaUrl()
        {
            return RuntimeInformation.ProcessArchitecture switch
            {
                Architecture.X64 => RemoteShaUrlX64,
                Architecture.X86 => RemoteShaUrlX32,
                _ => throw new NotSupportedException($"Unsupported architecture: {RuntimeInformation.ProcessArchitecture}")
            };
        }
        
        /// <summary>
        /// Resolves the path, rejects an architecture mismatch, requires the file, verifies its
        /// hash, then starts the game and the watchdog. Any failure or exception ends the process
        /// through ShowErrorAndClose.
        /// </summary>
        private async Task RunAntiCheatAsync()
        {
            try
            {
                await Task.Delay(100);
                Log(LogLevel.Info, "AntiCheat starting...");
                _localApp = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, GetLocalName());
                
                Log(LogLevel.Info, $"Running on architecture: {RuntimeInformation.ProcessArchitecture}, using {_localApp}");
                // Rejects a 32-bit launcher on 64-bit Windows and a 64-bit launcher on 32-bit
                // Windows, so on a 64-bit OS only the 64-bit executable is ever chosen.
                if ((Environment.Is64BitOperatingSystem && RuntimeInformation.ProcessArchitecture == Architecture.X86) || (!Environment.Is64BitOperatingSystem && RuntimeInformation.ProcessArchitecture == Architecture.X64))
                {
                    ShowErrorAndClose("Architecture mismatch. Exiting.");
                    return;
                }

                // The existence check, the hash and the start all use this path in the launcher's
                // own folder.
                if (!File.Exists(_localApp))
                {
                    ShowErrorAndClose($"{_localApp} is missing. Exiting.");
                    return;
                }

                if (!await VerifySha256Async(_localApp))
                {
                    ShowErrorAndClose("SHA256 verification failed for main executable.");
                    return;
                }

                await Task.Delay(500);
                // LaunchApp runs first so _appProcess.Id exists for the watchdog arguments; if
                // every start attempt fails, ShowErrorAndClose exits and no watchdog starts.
                LaunchApp();
                LaunchWatchdog();
            }
            catch (Exception e)
            {
                ShowErrorAndClose("Exception occurred: " + e.Message);
            }
        }

        /// <summary>
        /// The local hash comes from ComputeSha256 as lowercase hex, and the remote text is
        /// trimmed, lowercased and compared ignoring case. A non-null customRemoteUrl replaces the
        /// architecture-based address. HTTP or file errors propagate to the caller's catch.
        /// </summary>
        private async Task<Boolean> VerifySha256Async(String filePath, String customRemoteUrl = null)
        {
            Log(LogLevel.Debug, $"Computing local SHA256 for {filePath}...");
            var localHash = ComputeSha256(filePath);
            Log(LogLevel.Info, $"Local SHA256: {localHash}");

            using var client = new HttpClient();
            var remoteHash = (await client.GetStringAsync(customRemoteUrl ?? GetRemoteShaUrl()))
                .Trim().ToLowerInvariant();
            Log(LogLevel.Info, $"Remote SHA256: {remoteHash}");

            if (!localHash.Equals(remoteHash, StringComparison.OrdinalIgnoreCase)) return false;
            Log(LogLevel.Info, $"SHA256 verification passed for {filePath}.");
            return true;
        }

        /// <summary>
        /// Launcher PID 4120 and game PID 5300 give "--watchdog 4120 5300". A null _appProcess
        /// gives game PID 0, which the watchdog skips when killing. If the launcher's own path
        /// can't be read, no watchdog starts.
        /// </summary>
        private void LaunchWatchdog()
        {
            var acPid = Process.GetCurrentProcess().Id;
            var gamePid = _appProcess?.Id ?? 0;
            var exePath = Process.GetCurrentProcess().MainModule?.FileName;
            if (string.IsNullOrEmpty(exePath)) return;

            var watchdogPath = Path.Combine(AppDataFolder, "torlaro-watchdog.exe");
            // The copy is made when absent, and made again when the launcher executable has
            // changed since, so an updated launcher never starts an old watchdog.
            if (!File.Exists(watchdogPath) || ComputeSha256(watchdogPath) != ComputeSha256(exePath))
            {
                // The third argument overwrites an existing copy.
                File.Copy(exePath, watchdogPath, true);
            }

            _watchdogProcess = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = watchdogPath,
                    Arguments = $"--watchdog {acPid} {gamePid}",
                    UseShellExecute = true,
                    CreateNoWindow = true
                },
                EnableRaisingEvents = true
            };

            // Any end of the watchdog while this launcher runs triggers this handler, which kills
            // the game if it can and exits with code 1.
            _watchdogProcess.Exited += (s, e) =>
            {
                Log(LogLevel.Warn, "Watchdog closed unexpectedly. Killing game + self.");
                try
                {
                    _appProcess?.Kill();
                }
                catch
                {
                    // ignored
                }

                Environment.Exit(1);
            };

            _watchdogProcess.Start();
            Log(LogLevel.Info, $"Watchdog started (PID: {_watchdogProcess.Id}).");
        }

        /// <summary>
        /// Polls the launcher every 500 ms until it exits. If the PID no longer exists,
        /// GetProcessById throws, the catch swallows it, and the watchdog goes straight to killing
        /// the game. The watchdog always ends with exit code 1.
        /// </summary>
        private async Task RunWatchdogAsync(Int32 targetPid)
        {
            var args = Environment.GetCommandLineArgs();
            // The fourth argument is optional; a missing or non-numeric value gives 0, which skips
            // the kill.
            var gamePid = args.Length >= 4 && int.TryParse(args[3], out var p) ? p : 0;
            Log(LogLevel.Info, $"Watchdog monitoring AntiCheat PID {targetPid}, Game PID {gamePid}");

            try
            {
                var targetProcess = Process.GetProcessById(targetPid);
                while (!targetProcess.HasExited) await Task.Delay(500);
            }
            catch
            {
                // ignored
            }

            if (gamePid > 0)
            {
                try
                {
                    Process.GetProcessById(gamePid).Kill();
                }
                catch
                {
                    //ignored
                }
            }

            Environment.Exit(1);
        }

        /// <summary>
        /// Starts the executable with "--ac &lt;launcherPid&gt;" and the launcher folder as working
        /// directory. It tries three times: a plain start, a start after deleting the
        /// Zone.Identifier stream, then a start with the "runas" verb. It shows the error and exits
        /// only when all three fail. After a start it hides the window and starts both monitors
        /// sharing one token.
        /// </summary>
        private void LaunchApp()
        {
            Log(LogLevel.Info, "Launching " + _localApp + " process...");
            _appProcess = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = _localApp,
                    Arguments = CustomLaunchArgs,
                    WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                    UseShellExecute = true
                },
                EnableRaisingEvents = true
            };

            // Exited is raised off the UI thread, so the handler cancels the monitors and then
            // moves window work onto the Dispatcher, showing "Closing" for half a second before
            // closing.
            _appProcess.Exited += async (s, e) =>
            {
                Log(LogLevel.Info, _localApp + " exited.");
                _dllMonitorCts?.Cancel();

                await Dispatcher.InvokeAsync(async () =>
                {
                    Show();
                    WindowState = WindowState.Normal;
                    Activate();
                    Label.Content = $"Closing {AppName}...";

                    await Task.Delay(500);

                    Close();
                });
            };

            try
            {
                _appProcess.Start();
            }
            catch (Exception ex)
            {
                Log(LogLevel.Warn, "Initial process start failed: " + ex.Message + ". Attempting fallback methods.");
                try
                {
                    // The "file:Zone.Identifier" form names the NTFS alternate data stream that
                    // Windows uses to mark downloaded files; deleting it removes that mark.
                    var zonePath = _localApp + ":Zone.Identifier";
                    if (File.Exists(zonePath))
                    {
                        File.Delete(zonePath);
                        Log(LogLevel.Info, "Unblocked " + _localApp + ". Retrying start.");
                    }
                    else
                    {
                        Log(LogLevel.Info, "No block found on " + _localApp + ".");
                    }

                    _appProcess.Start();
                }
                catch (Exception ex2)
                {
                    Log(LogLevel.Warn, "Unblock and start failed: " + ex2.Message + ". Attempting to run as administrator.");
                    try
                    {
                        // The verb takes effect only with UseShellExecute set to true, which
                        // StartInfo already sets.
                        _appProcess.StartInfo.Verb = "runas";
                        _appProcess.Start();
                    }
                    catch (Exception ex3)
                    {
                        Log(LogLevel.Error,
                            "Failed to start " + _localApp + " as admin: " + ex3.Message);
                        ShowErrorAndClose($"Failed to start {_localApp}.\n\nError: {ex3.Message}");
                        return;
                    }
                }
            }

            Log(LogLevel.Info, $"{_localApp} started successfully (PID: {_appProcess.Id}).");
            Hide();

            _dllMonitorCts = new CancellationTokenSource();
            // Started without awaiting, so exceptions from either monitor stay inside the
            // discarded tasks.
            _ = MonitorDllsAsync(_dllMonitorCts.Token);
            _ = MonitorMemoryAsync(_dllMonitorCts.Token);
        }

        /// <summary>
        /// Every 500 ms it walks the game's modules. A new name is logged once; the first name
        /// outside AllowedDlls logs a warning, kills the game and ends monitoring for good. Errors
        /// while enumerating, for example while the process is exiting, are swallowed and retried
        /// next round. Cancellation during the delay throws out of the method, so the "stopped"
        /// line is logged only when the loop condition ends it.
        /// </summary>
        private async Task MonitorDllsAsync(CancellationToken token)
        {
            Log(LogLevel.Info, "Starting DLL monitoring...");

            while (!token.IsCancellationRequested && _appProcess is { HasExited: false })
            {
                try
                {
                    foreach (ProcessModule module in _appProcess.Modules)
                    {
                        var name = Path.GetFileName(module.FileName);
                        // Add returns false for a name already seen, which suppresses repeat
                        // logging.
                        if (_discoveredDlls.Add(name))
                            Log(LogLevel.Debug, "Detected module: " + name);
                        if (AllowedDlls.Contains(name)) continue;
                        Log(LogLevel.Warn, "Unauthorized DLL detected: " + name);
                        try
                        {
                            _appProcess.Kill();
                        }
                        catch
                        {
                            // ignored
                        }

                        return;
                    }
                }
                catch
                {
                    // ignored
                }

                await Task.Delay(500, token);
            }

            Log(LogLevel.Info, "DLL monitoring stopped.");
        }

        /// <summary>
        /// After one second it hashes the file at the main module's path as a baseline, then
        /// rehashes that path every two seconds and kills the game when the hash differs. It reads
        /// the file on disk, not process memory. Without a baseline the loop keeps waiting but
        /// compares nothing.
        /// </summary>
        private async Task MonitorMemoryAsync(CancellationToken token)
        {
            Log(LogLevel.Info, "Starting memory integrity checks...");

            var process = _appProcess;
            String initialHash = null;
            try
            {
                await Task.Delay(1000, token);
                var path = process?.MainModule?.FileName;
                if (path != null) initialHash = ComputeSha256(path);
                else Log(LogLevel.Warn, "Could not get initial hash of the main module.");
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Log(LogLevel.Warn, $"Could not get initial hash of the main module: {ex.Message}");
            }

            while (!token.IsCancellationRequested && process is { HasExited: false })
            {
                await Task.Delay(2000, token);

                if (initialHash != null)
                {
                    try
                    {
                        // MainModule is read again each round, and any error from it or from
                        // hashing is swallowed.
                        if (ComputeSha256(process.MainModule.FileName) != initialHash)
                        {
                            Log(LogLevel.Warn, "Memory tampering detected! Terminating process.");
                            try
                            {
                                process.Kill();
                            }
                            catch
                            {
                                // ignored
                            }

                            return;
                        }
                    }
                    catch
                    {
                        // ignored
                    }
                }
            }

            Log(LogLevel.Info, "Memory integrity monitoring stopped.");
        }

        /// <summary>
        /// Hashes the whole file through a read stream; File.OpenRead throws when the file is
        /// missing or can't be opened. It serves the launched executable, the watchdog copy and the
        /// running module file.
        /// </summary>
        private String ComputeSha256(String filePath)
        {
            using var sha256 = SHA256.Create();
            using var stream = File.OpenRead(filePath);
            // Hex text with dashes removed and lowercased. For example, bytes 3F A0 become "3F-A0",
            // then "3FA0" and then "3fa0". A full SHA-256 gives 64 characters.
            return BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Logs at Error, shows a modal box, then exits with code 1, so it never returns to its
        /// caller.
        /// </summary>
        private void ShowErrorAndClose(String message)
        {
            Label.Content = "Error occurred!";
            Log(LogLevel.Error, message);
            MessageBox.Show(message, $"GuardPoint AntiCheat - {AppName}", MessageBoxButton.OK, MessageBoxImage.Error);
            Environment.Exit(1);
        }

        /// <summary>
        /// DragMove lets the borderless window be moved while the left button is held down.
        /// </summary>
        private void Window_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }
    }
}
