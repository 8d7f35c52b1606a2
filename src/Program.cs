using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

internal static class Program
{
    /// <summary>
    /// Used for the bind test and for the child's port variables. The URLs and messages in this
    /// class spell 3010 out literally, so all of them must be changed together with this value.
    /// </summary>
    private const int Port = 3010;
    /// <summary>
    /// Loopback only, so IsPortAvailable tests the same address the probe URLs point at, not other
    /// network interfaces.
    /// </summary>
    private const string Host = "127.0.0.1";
    private const string LaunchUrl = "http://127.0.0.1:3010/launch";
    /// <summary>
    /// A second probe, used when the launch page does not answer 200 but something may still be
    /// serving on the port.
    /// </summary>
    private const string LicenseUrl = "http://127.0.0.1:3010/license";
    /// <summary>
    /// Folder name under the per-user local application data folder; GetProfitPilotDataRoot joins
    /// the two, and the logs folder is created beneath it.
    /// </summary>
    private const string DataDirectoryName = "ProfitPilotData";
    /// <summary>
    /// Shown verbatim; the %LOCALAPPDATA% text in it is not expanded by the code.
    /// </summary>
    private const string PortOccupiedMessage = "ProfitPilot cannot start because port 3010 is used by another program.\r\n" +
        "Please close that program or restart Windows, then start ProfitPilot again.\r\n" +
        "Logs: %LOCALAPPDATA%\\ProfitPilotData\\logs";

    [STAThread]
    private static int Main(string[] args)
    {
        // Checked first because the temporary uninstall copy is started with this flag and must
        // run without taking the single-instance mutex or starting the service.
        if (HasArg(args, "--finish-uninstall"))
        {
            return FinishUninstall(args);
        }

        if (HasArg(args, "--uninstall") || HasArg(args, "--quiet-uninstall"))
        {
            // A quiet uninstall skips both the confirmation prompt and the error box.
            return BeginUninstall(args, HasArg(args, "--quiet-uninstall"));
        }

        bool createdNew;

        // The mutex is requested as already owned. createdNew is false when another process holds
        // a mutex of this name, and the using block keeps the handle alive for the whole start
        // sequence.
        using (new Mutex(true, "ProfitPilotSingleInstanceMutex", out createdNew))
        {
            if (!createdNew)
            {
                // The second instance still writes its own log file, because OpenBrowser records
                // each launch attempt in it.
                string dataRoot = GetProfitPilotDataRoot();
                string logsDir = Path.Combine(dataRoot, "logs");
                Directory.CreateDirectory(logsDir);
                string logPath = Path.Combine(logsDir, "ProfitPilot-launcher-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");

                // Either endpoint answering 200 counts as a live service; each probe is limited to
                // 1500 ms.
                if (IsHttpStatusOk(LaunchUrl, 1500) || IsHttpStatusOk(LicenseUrl, 1500))
                {
                    if (!OpenBrowser(LaunchUrl, logPath))
                    {
                        ShowInfo("ProfitPilot 已在运行，但未能自动打开浏览器。\r\n\r\n" +
                                 "请在浏览器中访问：\r\n" +
                                 "http://127.0.0.1:3010/launch");
                    }
                    return 0;
                }

                // Reached when the mutex is held but neither URL answers, for instance while the
                // first launcher is still inside WaitForReady.
                MessageBox.Show(
                    "ProfitPilot is already running.\r\n" +
                    "Close the existing instance before starting again.",
                    "ProfitPilot",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return 0;
            }

            return StartProfitPilot();
        }
    }

    /// <summary>
    /// Returns 0 when a browser is pointed at a ready service, 2 when the port is held by something
    /// that answers neither probe, 3 when the service exits or times out, and 1 for any exception,
    /// including the missing-file checks below.
    /// </summary>
    private static int StartProfitPilot()
    {
        string installRoot = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        string dataRoot = GetProfitPilotDataRoot();
        string logsDir = Path.Combine(dataRoot, "logs");
        Directory.CreateDirectory(logsDir);
        string logPath = Path.Combine(logsDir, "ProfitPilot-launcher-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");

        try
        {
            Log(logPath, "Launcher started from " + installRoot);

            // A service left running from an earlier launch is reused rather than started a second
            // time.
            if (IsHttpStatusOk(LaunchUrl, 1500))
            {
                Log(logPath, "existing ProfitPilot instance detected, opened browser");
                Log(logPath, "Existing ProfitPilot responded 200 at http://127.0.0.1:3010/launch.");
                if (!OpenBrowser(LaunchUrl, logPath))
                {
                    ShowInfo("ProfitPilot 已在运行，但未能自动打开浏览器。\r\n\r\n" +
                             "请在浏览器中访问：\r\n" +
                             "http://127.0.0.1:3010/launch");
                }
                return 0;
            }

            // The bind test runs only after the launch probe has failed, so a busy port here means
            // something that is not serving the launch page.
            if (!IsPortAvailable(Port))
            {
                if (IsHttpStatusOk(LicenseUrl, 1500))
                {
                    Log(logPath, "existing ProfitPilot instance detected, opened browser");
                    Log(logPath, "Existing ProfitPilot responded 200 at http://127.0.0.1:3010/license. Opening http://127.0.0.1:3010/launch.");
                    if (!OpenBrowser(LaunchUrl, logPath))
                    {
                        ShowInfo("ProfitPilot 已在运行，但未能自动打开浏览器。\r\n\r\n" +
                                 "请在浏览器中访问：\r\n" +
                                 "http://127.0.0.1:3010/launch");
                    }
                    return 0;
                }

                // Both probes have failed. The netstat lookup below adds owner PIDs to the log but
                // not to the message box.
                Log(logPath, "Port 3010 is occupied and http://127.0.0.1:3010/launch did not return HTTP 200.");
                Log(logPath, "Port 3010 is occupied and http://127.0.0.1:3010/license did not return HTTP 200.");
                Log(logPath, "Port 3010 owners: " + FormatPortOwners(GetPortOwners(Port, logPath)));
                ShowError(PortOccupiedMessage);
                return 2;
            }

            // Expected layout next to the executable: app-runtime holds the runtime, the startup
            // script and a BUILD_ID marker, and all three are checked before any process is
            // started.
            string appDir = Path.Combine(installRoot, "app-runtime");
            string nodeExe = Path.Combine(appDir, "runtime", "node.exe");
            string portableScript = Path.Combine(appDir, "scripts", "start-portable.js");
            string buildId = Path.Combine(appDir, ".next-build", "BUILD_ID");

            if (!File.Exists(nodeExe))
            {
                throw new FileNotFoundException("Bundled Node runtime is missing.", nodeExe);
            }
            if (!File.Exists(portableScript))
            {
                throw new FileNotFoundException("ProfitPilot startup script is missing.", portableScript);
            }
            if (!File.Exists(buildId))
            {
                throw new FileNotFoundException("ProfitPilot build output is missing.", buildId);
            }

            // Changing data lives under the per-user data root rather than the install folder, and
            // the same dataDir is passed as both APP_DATA_DIR and PROFITPILOT_DATA_DIR.
            string dataDir = Path.Combine(dataRoot, "runtime-data");
            string licenseFile = Path.Combine(dataRoot, "license.json");
            Directory.CreateDirectory(dataDir);
            // Must run before startInfo.EnvironmentVariables is first read, because that
            // collection is filled from the current process environment on first access.
            NormalizeCurrentProcessPathVariable(logPath);

            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = nodeExe;
            // Quote wraps the script path so that spaces in the install folder do not split it
            // into several arguments.
            startInfo.Arguments = Quote(portableScript);
            startInfo.WorkingDirectory = appDir;
            // UseShellExecute must be false for the EnvironmentVariables set below to reach the
            // child process.
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo.EnvironmentVariables["APP_DATA_DIR"] = dataDir;
            startInfo.EnvironmentVariables["LICENSE_RUNTIME_ROLE"] = "client";
            startInfo.EnvironmentVariables["NEXT_DISABLE_WEBPACK_BUILD_WORKER"] = "1";
            startInfo.EnvironmentVariables["NEXT_DIST_DIR"] = ".next-build";
            startInfo.EnvironmentVariables["PORT"] = Port.ToString();
            startInfo.EnvironmentVariables["PRISMA_CLIENT_ENGINE_TYPE"] = "library";
            startInfo.EnvironmentVariables["PROFITPILOT_DATA_DIR"] = dataDir;
            startInfo.EnvironmentVariables["PROFITPILOT_INSTALL_ROOT"] = installRoot;
            startInfo.EnvironmentVariables["PROFITPILOT_LICENSE_FILE"] = licenseFile;
            startInfo.EnvironmentVariables["PROFITPILOT_LOGS_DIR"] = logsDir;
            // Set to 1 here, while the launcher itself opens the browser once WaitForReady
            // succeeds.
            startInfo.EnvironmentVariables["PROFITPILOT_NO_BROWSER"] = "1";
            startInfo.EnvironmentVariables["PROFITPILOT_PORT"] = Port.ToString();
            startInfo.EnvironmentVariables["PROFITPILOT_PORTABLE_CLIENT"] = "1";
            startInfo.EnvironmentVariables["LICENSE_SERVER_BASE_URL"] = "https://license.vendor.example";
            startInfo.EnvironmentVariables["NODE_ENV"] = "production";

            // The child is not awaited or stopped here; on success it keeps running after the
            // launcher returns.
            Process child = Process.Start(startInfo);
            if (child == null)
            {
                throw new InvalidOperationException("Failed to create the ProfitPilot service process.");
            }

            Log(logPath, "Started service process PID " + child.Id);

            // Polls for up to 90000 ms and returns false early as soon as the child exits.
            bool ready = WaitForReady(child, LaunchUrl, 90000, logPath);
            if (!ready)
            {
                // HasExited tells a service that exited apart from one that is still starting, and
                // ExitCode is read only in the exited case.
                string detail = child.HasExited ? "The service exited with code " + child.ExitCode + "." : "The service did not become ready within 90 seconds.";
                ShowError(
                    "ProfitPilot failed to start.\r\n\r\n" +
                    detail + "\r\n\r\n" +
                    "Please check logs in:\r\n" +
                    logsDir);
                Log(logPath, "Startup failed. " + detail);
                return 3;
            }

            Log(logPath, "Service ready. Opening " + LaunchUrl);
            // A failed browser launch is not treated as an error: the service is up, so the user
            // is shown the URL to open by hand and the exit code stays 0.
            if (!OpenBrowser(LaunchUrl, logPath))
            {
                ShowInfo("ProfitPilot 已启动，但未能自动打开浏览器。\r\n\r\n" +
                         "请在浏览器中访问：\r\n" +
                         "http://127.0.0.1:3010/launch");
            }

            return 0;
        }
        catch (Exception exc)
        {
            // exc.ToString keeps the stack trace in the log, while the dialog shows only the
            // message.
            Log(logPath, exc.ToString());
            ShowError(
                "ProfitPilot failed to start.\r\n\r\n" +
                exc.Message + "\r\n\r\n" +
                "Please check logs in:\r\n" +
                logsDir);
            return 1;
        }
    }

    /// <summary>
    /// Runs in the installed executable, which cannot delete its own file while running, so it
    /// hands the removal to a copy and returns at once.
    /// </summary>
    private static int BeginUninstall(string[] args, bool quiet)
    {
        string installRoot = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        string logsDir = Path.Combine(GetProfitPilotDataRoot(), "logs");
        Directory.CreateDirectory(logsDir);
        string logPath = Path.Combine(logsDir, "ProfitPilot-uninstall-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");

        try
        {
            if (!quiet)
            {
                // Button2 makes No the default button, so pressing Enter cancels the uninstall.
                DialogResult result = MessageBox.Show(
                    "Uninstall ProfitPilot from this Windows account?",
                    "ProfitPilot Uninstall",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2);

                if (result != DialogResult.Yes)
                {
                    return 0;
                }
            }

            // A fresh GUID-named folder under the temp path keeps each helper copy apart from
            // earlier ones and outside the install folder that is about to be deleted.
            string helperDir = Path.Combine(Path.GetTempPath(), "ProfitPilot-Uninstall-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(helperDir);
            string helperPath = Path.Combine(helperDir, "ProfitPilotUninstall.exe");
            File.Copy(Assembly.GetExecutingAssembly().Location, helperPath, true);

            ProcessStartInfo helperInfo = new ProcessStartInfo();
            helperInfo.FileName = helperPath;
            // Example: an install root of C:\Apps\X and PID 4200 give --finish-uninstall
            // --install-root "C:\Apps\X" --parent-pid 4200, which FinishUninstall reads back
            // through GetArgValue.
            helperInfo.Arguments = "--finish-uninstall --install-root " + Quote(installRoot) + " --parent-pid " + Process.GetCurrentProcess().Id;
            helperInfo.UseShellExecute = false;
            helperInfo.CreateNoWindow = true;
            helperInfo.WindowStyle = ProcessWindowStyle.Hidden;
            // The helper is not waited on. This process returns right away, which ends the
            // helper's wait on its PID.
            Process.Start(helperInfo);

            Log(logPath, "Started uninstall helper.");
            return 0;
        }
        catch (Exception exc)
        {
            Log(logPath, exc.ToString());
            if (!quiet)
            {
                ShowError("ProfitPilot uninstall failed.\r\n\r\n" + exc.Message + "\r\n\r\nLogs: " + logsDir);
            }
            return 1;
        }
    }

    /// <summary>
    /// Runs in the temp copy. Returns 0 without deleting anything when the install root is missing
    /// or does not exist, and returns 1 only if an exception escapes the per-item helpers.
    /// </summary>
    private static int FinishUninstall(string[] args)
    {
        string installRoot = GetArgValue(args, "--install-root") ?? "";
        int parentPid = 0;
        // A missing or non-numeric PID leaves parentPid at 0, which skips the wait.
        int.TryParse(GetArgValue(args, "--parent-pid") ?? "0", out parentPid);

        if (string.IsNullOrWhiteSpace(installRoot) || !Directory.Exists(installRoot))
        {
            return 0;
        }

        try
        {
            if (parentPid > 0)
            {
                try
                {
                    // GetProcessById throws when the parent has already exited, and that case is
                    // ignored. A parent still running after 15000 ms is also ignored, and deletion
                    // goes ahead.
                    Process parent = Process.GetProcessById(parentPid);
                    parent.WaitForExit(15000);
                }
                catch
                {
                }
            }

            // Shortcuts and the per-user uninstall registry entry are removed first, then the
            // named items inside the install root. The root itself is removed only if nothing else
            // is left in it.
            DeleteShortcuts();
            DeleteUninstallEntry();
            TryDeleteDirectory(Path.Combine(installRoot, "app-runtime"));
            TryDeleteFile(Path.Combine(installRoot, "README-START-HERE.txt"));
            TryDeleteFile(Path.Combine(installRoot, "LICENSE-INSTALL-NOTES.txt"));
            TryDeleteFile(Path.Combine(installRoot, "ProfitPilot.exe"));
            // Only the listed items are removed. The per-user data root from
            // GetProfitPilotDataRoot, with its logs, runtime data and license file, is left in
            // place.
            TryDeleteDirectory(Path.Combine(installRoot, "logs"));
            TryDeleteDirectory(Path.Combine(installRoot, "data"));
            TryDeleteDirectoryIfEmpty(installRoot);
            return 0;
        }
        catch
        {
            return 1;
        }
    }

    /// <summary>
    /// Each pass checks for exit first, then probes with a 2000 ms timeout, then sleeps 1000 ms.
    /// The deadline is checked only between passes, so the real wait can exceed timeoutMs by up to
    /// one probe and one sleep.
    /// </summary>
    private static bool WaitForReady(Process child, string url, int timeoutMs, string logPath)
    {
        Stopwatch timer = Stopwatch.StartNew();
        while (timer.ElapsedMilliseconds < timeoutMs)
        {
            if (child.HasExited)
            {
                Log(logPath, "Service exited before readiness. ExitCode=" + child.ExitCode);
                return false;
            }

            if (IsHttpStatusOk(url, 2000))
            {
                return true;
            }

            Thread.Sleep(1000);
        }

        return false;
    }

    /// <summary>
    /// Answers the question by trying to bind the loopback address. A SocketException, such as
    /// address already in use, means the port is unavailable.
    /// </summary>
    private static bool IsPortAvailable(int port)
    {
        TcpListener listener = null;
        try
        {
            listener = new TcpListener(IPAddress.Parse(Host), port);
            listener.Start();
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
        finally
        {
            // Stop releases the socket immediately, so the child can bind the same port
            // afterwards. It runs on the success path as well.
            if (listener != null)
            {
                listener.Stop();
            }
        }
    }

    /// <summary>
    /// Returns true only for status 200. Any other status, a timeout, a refused connection or any
    /// other exception gives false.
    /// </summary>
    private static bool IsHttpStatusOk(string url, int timeoutMs)
    {
        try
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            request.Timeout = timeoutMs;
            request.ReadWriteTimeout = timeoutMs;
            // Redirects are not followed, so a 3xx answer counts as not OK instead of being judged
            // by its target.
            request.AllowAutoRedirect = false;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                return response.StatusCode == HttpStatusCode.OK;
            }
        }
        catch (WebException exc)
        {
            // Error statuses arrive as a WebException with the response attached. That response is
            // closed in finally so its connection is released.
            HttpWebResponse response = exc.Response as HttpWebResponse;
            if (response != null)
            {
                try
                {
                    return response.StatusCode == HttpStatusCode.OK;
                }
                finally
                {
                    response.Close();
                }
            }
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Per-user LocalApplicationData, so each Windows account gets its own logs and data.
    /// </summary>
    private static string GetProfitPilotDataRoot()
    {
        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(localAppData, DataDirectoryName);
    }

    /// <summary>
    /// Reads the value under Path, falling back to PATH, then removes the variable and sets it
    /// again as Path. This leaves the environment that is copied into the child with a single entry
    /// of that exact name.
    /// </summary>
    private static void NormalizeCurrentProcessPathVariable(string logPath)
    {
        try
        {
            string value = Environment.GetEnvironmentVariable("Path", EnvironmentVariableTarget.Process);
            if (string.IsNullOrEmpty(value))
            {
                value = Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.Process);
            }
            if (!string.IsNullOrEmpty(value))
            {
                Environment.SetEnvironmentVariable("PATH", null, EnvironmentVariableTarget.Process);
                Environment.SetEnvironmentVariable("Path", value, EnvironmentVariableTarget.Process);
            }
        }
        catch (Exception exc)
        {
            // A failure is only logged; startup goes on with the environment unchanged.
            Log(logPath, "Failed to normalize process Path variable: " + exc.Message);
        }
    }

    /// <summary>
    /// One LISTENING row from netstat for the port, used only to build the log line.
    /// </summary>
    private sealed class PortOwner
    {
        public int Pid;
        public string ProcessName;
        public string LocalAddress;
        public string State;
    }

    /// <summary>
    /// Runs netstat -ano -p tcp and parses its rows. Returns an empty list if netstat cannot start,
    /// runs longer than 5000 ms or throws. A non-zero exit code is logged, but the output is still
    /// parsed.
    /// </summary>
    private static List<PortOwner> GetPortOwners(int port, string logPath)
    {
        List<PortOwner> owners = new List<PortOwner>();
        try
        {
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = "netstat.exe";
            startInfo.Arguments = "-ano -p tcp";
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            startInfo.CreateNoWindow = true;
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;

            using (Process process = new Process())
            {
                StringBuilder outputBuilder = new StringBuilder();
                StringBuilder errorBuilder = new StringBuilder();
                process.StartInfo = startInfo;
                // Output is read through events into builders, so a full pipe buffer cannot block
                // netstat while this thread waits.
                process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs args)
                {
                    if (args.Data != null)
                    {
                        outputBuilder.AppendLine(args.Data);
                    }
                };
                process.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs args)
                {
                    if (args.Data != null)
                    {
                        errorBuilder.AppendLine(args.Data);
                    }
                };

                if (!process.Start())
                {
                    Log(logPath, "Unable to start netstat.exe for port owner lookup.");
                    return owners;
                }

                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                if (!process.WaitForExit(5000))
                {
                    try { process.Kill(); } catch { }
                    Log(logPath, "netstat.exe timed out while looking up port 3010 owners.");
                    return owners;
                }

                // The second, untimed WaitForExit waits for the asynchronous output handlers to
                // finish, so outputBuilder is complete before it is read.
                process.WaitForExit();
                string output = outputBuilder.ToString();
                string error = errorBuilder.ToString();
                if (process.ExitCode != 0)
                {
                    Log(logPath, "netstat.exe exited with code " + process.ExitCode + ". " + error.Trim());
                }

                ParseNetstatOwners(output, port, owners);
            }
        }
        catch (Exception exc)
        {
            Log(logPath, "Failed to look up port 3010 owners: " + exc.Message);
        }

        return owners;
    }

    private static void ParseNetstatOwners(string output, int port, List<PortOwner> owners)
    {
        if (string.IsNullOrEmpty(output))
        {
            return;
        }

        string[] lines = output.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None);
        foreach (string rawLine in lines)
        {
            string line = rawLine.Trim();
            if (line.Length == 0)
            {
                continue;
            }

            // A null separator array splits on any whitespace, and RemoveEmptyEntries collapses
            // the padding between columns.
            string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 5 || !string.Equals(parts[0], "TCP", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            string localAddress = parts[1];
            string state = parts[3];
            int pid;
            if (!string.Equals(state, "LISTENING", StringComparison.OrdinalIgnoreCase) ||
                !LocalAddressUsesPort(localAddress, port) ||
                !int.TryParse(parts[4], out pid))
            {
                continue;
            }

            PortOwner owner = new PortOwner();
            owner.Pid = pid;
            owner.ProcessName = GetProcessName(pid);
            owner.LocalAddress = localAddress;
            owner.State = state;
            owners.Add(owner);
        }
    }

    private static bool LocalAddressUsesPort(string localAddress, int port)
    {
        return localAddress != null &&
            localAddress.EndsWith(":" + port.ToString(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Falls back to &lt;unavailable&gt; when the process has exited or cannot be opened.
    /// </summary>
    private static string GetProcessName(int pid)
    {
        try
        {
            using (Process process = Process.GetProcessById(pid))
            {
                return process.ProcessName;
            }
        }
        catch
        {
            return "<unavailable>";
        }
    }

    private static string FormatPortOwners(List<PortOwner> owners)
    {
        if (owners == null || owners.Count == 0)
        {
            return "no PID/process name found";
        }

        StringBuilder builder = new StringBuilder();
        for (int i = 0; i < owners.Count; i++)
        {
            if (i > 0) builder.Append("; ");
            PortOwner owner = owners[i];
            builder.Append("PID=");
            builder.Append(owner.Pid);
            builder.Append(" ProcessName=");
            builder.Append(owner.ProcessName);
            builder.Append(" LocalAddress=");
            builder.Append(owner.LocalAddress);
            builder.Append(" State=");
            builder.Append(owner.State);
        }
        return builder.ToString();
    }

    /// <summary>
    /// Tries four launch methods in order and stops at the first that yields a process: cmd start,
    /// the shell association for the URL, explorer, then rundll32 FileProtocolHandler. Success
    /// means a process was created, not that a page was shown.
    /// </summary>
    private static bool OpenBrowser(string url, string logPath)
    {
        // The empty quoted argument is the window title that start expects first; without it,
        // start would take the quoted URL as the title.
        if (TryStartProcess(new ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = "/c start \"\" " + Quote(url),
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        }, logPath, "cmd start"))
        {
            return true;
        }

        if (TryStartProcess(new ProcessStartInfo
        {
            FileName = url,
            UseShellExecute = true
        }, logPath, "shell url"))
        {
            return true;
        }

        if (TryStartProcess(new ProcessStartInfo
        {
            FileName = "explorer.exe",
            Arguments = Quote(url),
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        }, logPath, "explorer"))
        {
            return true;
        }

        if (TryStartProcess(new ProcessStartInfo
        {
            FileName = "rundll32.exe",
            Arguments = "url.dll,FileProtocolHandler " + Quote(url),
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        }, logPath, "rundll32"))
        {
            return true;
        }

        Log(logPath, "All browser open attempts failed. Manual URL: " + url);
        return false;
    }

    /// <summary>
    /// A null return from Process.Start counts as failure, so OpenBrowser moves on to its next
    /// method. Exceptions are logged with the label and then swallowed.
    /// </summary>
    private static bool TryStartProcess(ProcessStartInfo startInfo, string logPath, string label)
    {
        try
        {
            Process process = Process.Start(startInfo);
            if (process != null)
            {
                Log(logPath, "Opened browser via " + label + ". PID=" + process.Id);
                return true;
            }

            Log(logPath, "Browser open via " + label + " returned null process.");
        }
        catch (Exception exc)
        {
            Log(logPath, "Browser open via " + label + " failed: " + exc.Message);
        }

        return false;
    }

    /// <summary>
    /// Timestamps are UTC in the round-trip "o" format, while log file names use local time. Any
    /// write failure is swallowed, so logging never stops a start or an uninstall.
    /// </summary>
    private static void Log(string logPath, string message)
    {
        try
        {
            File.AppendAllText(logPath, DateTime.UtcNow.ToString("o") + " " + message + Environment.NewLine, Encoding.UTF8);
        }
        catch
        {
        }
    }

    private static void ShowError(string message)
    {
        MessageBox.Show(message, "ProfitPilot", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    private static void ShowInfo(string message)
    {
        MessageBox.Show(message, "ProfitPilot", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Matches whole arguments, ignoring case: --QUIET-UNINSTALL counts, but --quiet-uninstall=1
    /// does not.
    /// </summary>
    private static bool HasArg(string[] args, string name)
    {
        foreach (string arg in args)
        {
            if (string.Equals(arg, name, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Accepts both the "name value" and the "name=value" forms, and the first match wins. Example:
    /// --parent-pid 4200 and --parent-pid=4200 both return 4200. A name given last with no value
    /// after it does not match, and null is returned when nothing else matches.
    /// </summary>
    private static string GetArgValue(string[] args, string name)
    {
        for (int i = 0; i < args.Length; i++)
        {
            string arg = args[i];
            if (string.Equals(arg, name, StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                return args[i + 1];
            }

            if (arg.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase))
            {
                // Surrounding double quotes are trimmed only in the name=value form.
                return arg.Substring(name.Length + 1).Trim('"');
            }
        }

        return null;
    }

    private static void DeleteShortcuts()
    {
        // Removes the current user's Desktop and Start Menu shortcuts, then removes the Start Menu
        // folder only if it is empty.
        string[] paths = new string[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "ProfitPilot.lnk"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "ProfitPilot", "ProfitPilot.lnk")
        };

        foreach (string path in paths)
        {
            TryDeleteFile(path);
        }

        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "ProfitPilot");
        TryDeleteDirectoryIfEmpty(folder);
    }

    private static void DeleteUninstallEntry()
    {
        try
        {
            // Passing false means a missing key raises no exception, and any other error is
            // swallowed as well.
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\ProfitPilot", false);
        }
        catch
        {
        }
    }

    private static void TryDeleteFile(string filePath)
    {
        try
        {
            if (File.Exists(filePath))
            {
                // Clearing the attributes first lets File.Delete remove files marked read-only.
                File.SetAttributes(filePath, FileAttributes.Normal);
                File.Delete(filePath);
            }
        }
        catch
        {
        }
    }

    private static void TryDeleteDirectory(string dir)
    {
        // Makes up to five attempts 500 ms apart, about 2.5 s in all, for files that are still in
        // use. After the last failure it gives up silently.
        for (int i = 0; i < 5; i++)
        {
            try
            {
                if (Directory.Exists(dir))
                {
                    Directory.Delete(dir, true);
                }
                return;
            }
            catch
            {
                Thread.Sleep(500);
            }
        }
    }

    private static void TryDeleteDirectoryIfEmpty(string dir)
    {
        try
        {
            // Uses a non-recursive delete, and only when the folder has no files or subfolders
            // left.
            if (Directory.Exists(dir) && Directory.GetFileSystemEntries(dir).Length == 0)
            {
                Directory.Delete(dir, false);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Wraps the value in double quotes and backslash-escapes any inner quotes; null gives an empty
    /// quoted string. Example: a"b becomes "a\"b".
    /// </summary>
    private static string Quote(string value)
    {
        if (value == null)
        {
            return "\"\"";
        }
        return "\"" + value.Replace("\"", "\\\"") + "\"";
    }
}
