/*
 * Tests the launcher executable end to end by running it under Mono as a separate process, each
 * time in a fresh temporary install root and a fresh HOME, then checking its exit code, whether it
 * showed a dialog, the log files it wrote under that HOME and what is left on disk. NewInstallRoot
 * builds the install folder, RunLauncher starts the launcher and presses Enter on any dialog
 * through xdotool, and ReadLogs collects its logs afterwards. Port 3010 is shared state:
 * StartListener occupies it to play another server, and StopServer frees it by killing the service
 * a start left running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// Every test uses port 3010, the dialogs of one display, or both, so none may run beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LauncherTests
{
    /// <summary>
    /// Names the quiet uninstall must remove; each counts as gone only when it exists neither as a
    /// file nor as a directory.
    /// </summary>
    private static readonly string[] InstallerItems = new string[]
    {
        "app-runtime", "README-START-HERE.txt", "LICENSE-INSTALL-NOTES.txt", "ProfitPilot.exe", "logs", "data"
    };

    /// <summary>
    /// Runs twice: without a foreign file the emptied root itself must disappear, with one that
    /// file must survive.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void QuietUninstallRemovesInstallerItemsAndEmptyRoot(bool withForeignFile)
    {
        // Only the executable is copied here; the test builds the installer items by hand and
        // leaves the executable among them.
        string root = NewInstallRoot(false);
        Directory.CreateDirectory(Path.Combine(root, "app-runtime"));
        File.WriteAllText(Path.Combine(root, "app-runtime", "file.txt"), "x");
        File.WriteAllText(Path.Combine(root, "README-START-HERE.txt"), "x");
        File.WriteAllText(Path.Combine(root, "LICENSE-INSTALL-NOTES.txt"), "x");
        Directory.CreateDirectory(Path.Combine(root, "logs"));
        Directory.CreateDirectory(Path.Combine(root, "data"));
        string foreignFile = Path.Combine(root, "notes-of-the-user.txt");
        if (withForeignFile)
        {
            File.WriteAllText(foreignFile, "keep me");
        }

        bool dialogShown;
        Assert.Equal(0, RunLauncher(root, NewDirectory(), "--quiet-uninstall", new StringBuilder(), out dialogShown));

        Assert.False(dialogShown);
        // Polled for up to 20 seconds rather than checked once, so the removal may still finish
        // after the launcher has exited.
        Assert.True(WaitFor(() => Array.TrueForAll(InstallerItems, item => !File.Exists(Path.Combine(root, item)) && !Directory.Exists(Path.Combine(root, item))), 20000));
        if (withForeignFile)
        {
            Assert.True(File.Exists(foreignFile));
        }
        else
        {
            // The root is only expected to vanish when nothing foreign kept it non-empty.
            Assert.True(WaitFor(() => !Directory.Exists(root), 5000));
        }
    }

    [Fact]
    public void UninstallQuestionAnsweredByEnterRemovesNothing()
    {
        string root = NewInstallRoot(true);
        string home = NewDirectory();

        bool dialogShown;
        // The dialog watcher presses Enter, so this test requires the dialog's default answer to
        // be the one that keeps everything.
        Assert.Equal(0, RunLauncher(root, home, "--uninstall", new StringBuilder(), out dialogShown));

        Assert.True(dialogShown);
        Assert.DoesNotContain("Started uninstall helper.", ReadLogs(home));
        Assert.True(File.Exists(Path.Combine(root, "ProfitPilot.exe")));
        Assert.True(File.Exists(Path.Combine(root, "app-runtime", "scripts", "start-portable.js")));
    }

    [Fact]
    public void StartRunsServerAndOpensBrowserAtLaunch()
    {
        string home = NewDirectory();
        StringBuilder output = new StringBuilder();
        try
        {
            bool dialogShown;
            // Empty arguments mean a plain start.
            Assert.Equal(0, RunLauncher(NewInstallRoot(true), home, "", output, out dialogShown));

            Assert.False(dialogShown);
            string log = ReadLogs(home);
            Assert.Contains("Started service process PID ", log);
            Assert.Contains("Service ready. Opening http://127.0.0.1:3010/launch", log);
            Assert.Contains("Opened browser via cmd start.", log);
            // The collected output doubles as the assertion message, and the wait covers the
            // browser opener writing after the launcher has exited.
            Assert.True(WaitFor(() => OutputText(output).Contains("cmd.exe stand-in: http://127.0.0.1:3010/launch HTTP 200"), 10000), OutputText(output));
        }
        finally
        {
            // Runs even when an assertion fails, so port 3010 is free for the next test.
            StopServer(home);
        }
    }

    [Fact]
    public void StartWithoutNodeRuntimeShowsErrorAndExits1()
    {
        string home = NewDirectory();

        bool dialogShown;
        // No app-runtime folder is copied, so there is no Node runtime to find; exit code 1 is
        // expected.
        Assert.Equal(1, RunLauncher(NewInstallRoot(false), home, "", new StringBuilder(), out dialogShown));

        Assert.True(dialogShown);
        Assert.Contains("Bundled Node runtime is missing.", ReadLogs(home));
    }

    [Fact]
    public void StartWhenServerExitsEarlyShowsErrorAndExits3()
    {
        string root = NewInstallRoot(true);
        // Replaces the server script with one that quits at once with code 7; the launcher must
        // report that code in its log and exit with 3.
        File.WriteAllText(Path.Combine(root, "app-runtime", "scripts", "start-portable.js"), "process.exit(7);\n");
        string home = NewDirectory();

        bool dialogShown;
        Assert.Equal(3, RunLauncher(root, home, "", new StringBuilder(), out dialogShown));

        Assert.True(dialogShown);
        Assert.Contains("Startup failed. The service exited with code 7.", ReadLogs(home));
    }

    [Fact]
    public void SecondLaunchReusesRunningServer()
    {
        string root = NewInstallRoot(true);
        string firstHome = NewDirectory();
        try
        {
            bool dialogShown;
            // Both runs share one install root but use separate HOMEs, so the second run's log
            // holds only its own lines.
            Assert.Equal(0, RunLauncher(root, firstHome, "", new StringBuilder(), out dialogShown));
            string secondHome = NewDirectory();

            Assert.Equal(0, RunLauncher(root, secondHome, "", new StringBuilder(), out dialogShown));

            string log = ReadLogs(secondHome);
            Assert.Contains("existing ProfitPilot instance detected", log);
            Assert.Contains("Opened browser via cmd start.", log);
            Assert.DoesNotContain("Started service process", log);
        }
        finally
        {
            // Only the first run started a service, so only its PID is looked up.
            StopServer(firstHome);
        }
    }

    [Fact]
    public void BusyPortAnsweringAtLicenseCountsAsRunningServer()
    {
        string home = NewDirectory();
        // /launch answers 503 and /license 200; the launcher must still treat the port as its own
        // running server and exit with 0.
        TcpListener listener = StartListener(503, 200);
        try
        {
            bool dialogShown;
            Assert.Equal(0, RunLauncher(NewInstallRoot(true), home, "", new StringBuilder(), out dialogShown));
        }
        finally
        {
            listener.Stop();
        }

        string log = ReadLogs(home);
        Assert.Contains("Existing ProfitPilot responded 200 at http://127.0.0.1:3010/license.", log);
        Assert.DoesNotContain("Started service process", log);
    }

    [Fact]
    public void PortHeldByAnotherProgramIsRefusedNamingItsOwner()
    {
        string home = NewDirectory();
        // Both paths answer 404, so the port counts as foreign and exit code 2 is expected.
        TcpListener listener = StartListener(404, 404);
        try
        {
            bool dialogShown;
            Assert.Equal(2, RunLauncher(NewInstallRoot(true), home, "", new StringBuilder(), out dialogShown));

            Assert.True(dialogShown);
        }
        finally
        {
            listener.Stop();
        }

        string log = ReadLogs(home);
        // The listener lives in this test process, so its PID must be named; the trailing space
        // stops a longer PID that merely begins with these digits from matching.
        Assert.Contains("Port 3010 owners: PID=" + Process.GetCurrentProcess().Id + " ", log);
        Assert.DoesNotContain("Started service process", log);
    }

    private static string NewDirectory()
    {
        // The "N" format gives 32 hex digits without hyphens, so each call yields a new folder.
        string dir = Path.Combine(Path.GetTempPath(), "ProfitPilotTest-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static string StubsDirectory()
    {
        // The tests run from tests/bin/<configuration>/net48, below the checkout that holds stubs/.
        DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
        {
            dir = dir.Parent;
        }
        return Path.Combine(dir.FullName, "stubs");
    }

    private static string NewInstallRoot(bool withAppRuntime)
    {
        string root = NewDirectory();
        // Each root gets its own copy of the executable built into the test output folder.
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ProfitPilot.exe"), Path.Combine(root, "ProfitPilot.exe"));
        if (withAppRuntime)
        {
            // cp keeps the execute bit of the stand-in node.exe.
            Process copy = Process.Start("cp", "-r \"" + Path.Combine(StubsDirectory(), "app-runtime") + "\" \"" + root + "\"");
            copy.WaitForExit();
            Assert.Equal(0, copy.ExitCode);
        }
        return root;
    }

    // Starts ProfitPilot.exe under mono as a user would, with stubs/ as its working directory so that
    // it finds the stand-ins there, and presses Enter on the dialog it shows.
    private static int RunLauncher(string installRoot, string home, string arguments, StringBuilder output, out bool dialogShown)
    {
        // The arguments follow the quoted executable path; empty arguments leave only a trailing
        // space.
        ProcessStartInfo startInfo = new ProcessStartInfo("mono", "\"" + Path.Combine(installRoot, "ProfitPilot.exe") + "\" " + arguments);
        startInfo.UseShellExecute = false;
        startInfo.WorkingDirectory = StubsDirectory();
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;
        startInfo.EnvironmentVariables["HOME"] = home;
        // With XDG_DATA_HOME removed, Mono resolves the data folder from HOME as
        // HOME/.local/share, which is where ReadLogs looks.
        startInfo.EnvironmentVariables.Remove("XDG_DATA_HOME");

        dialogShown = false;
        // The Process is not disposed: that would close the output pipe, which the server and the
        // cmd.exe stand-in still write to after the launcher exits.
        Process launcher = new Process();
        launcher.StartInfo = startInfo;
        // One handler serves both streams; its events may come on different threads, so it takes
        // the same lock as OutputText. The null line sent at end of stream is appended as an empty
        // line.
        DataReceivedEventHandler append = delegate(object sender, DataReceivedEventArgs args)
        {
            lock (output)
            {
                output.AppendLine(args.Data);
            }
        };
        launcher.OutputDataReceived += append;
        launcher.ErrorDataReceived += append;
        launcher.Start();
        launcher.BeginOutputReadLine();
        launcher.BeginErrorReadLine();

        Process watcher = StartDialogWatcher();
        // The server and the cmd.exe stand-in inherit the output, so only the timed wait is
        // used: the untimed one would also wait for them.
        Stopwatch timer = Stopwatch.StartNew();
        // Polls every 500 ms; after 150 seconds the launcher is killed and the output so far goes
        // into the exception.
        while (!launcher.WaitForExit(500))
        {
            if (timer.ElapsedMilliseconds > 150000)
            {
                launcher.Kill();
                throw new TimeoutException("ProfitPilot.exe did not exit. Output: " + OutputText(output));
            }
            if (watcher.HasExited)
            {
                // The watcher exits with 0 only after it found the window and pressed Enter; a
                // fresh one is then started to catch any later dialog.
                dialogShown |= watcher.ExitCode == 0;
                watcher = StartDialogWatcher();
            }
        }
        // A watcher that is part-way through a key press gets 300 ms to finish; otherwise it is
        // killed so it stops waiting for a dialog once this run is over.
        if (watcher.WaitForExit(300))
        {
            dialogShown |= watcher.ExitCode == 0;
        }
        else
        {
            watcher.Kill();
        }
        return launcher.ExitCode;
    }

    // One xdotool waits for the dialog and presses its default button. It is not run once per
    // poll because Xvfb here drops a connection that opens while another closes.
    private static Process StartDialogWatcher()
    {
        // search --sync blocks until a window whose name matches appears, windowfocus --sync waits
        // until it has focus, and key Return then presses Enter on it.
        ProcessStartInfo startInfo = new ProcessStartInfo("xdotool", "search --sync --name ProfitPilot windowfocus --sync key Return");
        startInfo.UseShellExecute = false;
        return Process.Start(startInfo);
    }

    private static string OutputText(StringBuilder output)
    {
        lock (output)
        {
            return output.ToString();
        }
    }

    private static string ReadLogs(string home)
    {
        // Every file in the logs folder is concatenated; with no folder the result is empty, which
        // makes Contains fail and DoesNotContain pass.
        string logsDir = Path.Combine(home, ".local", "share", "ProfitPilotData", "logs");
        StringBuilder text = new StringBuilder();
        if (Directory.Exists(logsDir))
        {
            foreach (string logPath in Directory.GetFiles(logsDir))
            {
                text.Append(File.ReadAllText(logPath));
            }
        }
        return text.ToString();
    }

    // The server outlives the launcher, as on Windows, so each test stops the one it caused.
    private static void StopServer(string home)
    {
        const string marker = "Started service process PID ";
        string log = ReadLogs(home);
        // Only the first logged start is used. Example: "Started service process PID 4321 ..."
        // leaves start at the 4, end stops at the space, and 4321 is parsed.
        int at = log.IndexOf(marker, StringComparison.Ordinal);
        if (at < 0)
        {
            return;
        }
        int start = at + marker.Length;
        int end = start;
        while (end < log.Length && char.IsDigit(log[end]))
        {
            end++;
        }
        try
        {
            // GetProcessById throws ArgumentException when no such process runs; the empty catch
            // below covers a service that has already exited.
            using (Process server = Process.GetProcessById(int.Parse(log.Substring(start, end - start))))
            {
                server.Kill();
            }
            // Mono cannot wait for a process that it did not start, so the release of the port is
            // awaited instead: the next test may bind it.
            WaitFor(delegate()
            {
                try
                {
                    using (new TcpClient("127.0.0.1", 3010))
                    {
                        return false;
                    }
                }
                catch (SocketException)
                {
                    return true;
                }
            }, 5000);
        }
        catch (ArgumentException)
        {
        }
    }

    // A program of the test's own on port 3010, answering /launch and /license with the given codes.
    // A TcpListener is used because Mono's HttpListener cannot bind while an earlier test's
    // connection to the port is still in TIME_WAIT.
    private static TcpListener StartListener(int launchStatus, int licenseStatus)
    {
        // Binds the same loopback port the launcher uses, so the launcher finds it already taken.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 3010);
        listener.Start();
        Thread thread = new Thread(delegate()
        {
            try
            {
                while (true)
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    {
                        NetworkStream stream = client.GetStream();
                        StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                        // For a request line such as "GET /license HTTP/1.1" the second field is
                        // "/license"; the header lines are then read up to the blank line that
                        // ends them.
                        string path = reader.ReadLine().Split(' ')[1];
                        while (!string.IsNullOrEmpty(reader.ReadLine()))
                        {
                        }
                        // Any other path answers 404.
                        int status = path == "/launch" ? launchStatus : path == "/license" ? licenseStatus : 404;
                        // An empty body and Connection: close let the client finish once the using
                        // block closes the connection.
                        byte[] response = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + " Test\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                        stream.Write(response, 0, response.Length);
                    }
                }
            }
            catch (Exception)
            {
                // Stopping the listener ends AcceptTcpClient with an exception, which ends this thread.
            }
        });
        // A background thread does not keep the test process alive if the listener is never
        // stopped.
        thread.IsBackground = true;
        thread.Start();
        return listener;
    }

    /// <summary>
    /// Checks the condition before any sleep, so a condition already true returns at once; after
    /// that it re-checks every 200 ms and returns false once more than timeoutMs has elapsed.
    /// </summary>
    private static bool WaitFor(Func<bool> condition, int timeoutMs)
    {
        Stopwatch timer = Stopwatch.StartNew();
        while (!condition())
        {
            if (timer.ElapsedMilliseconds > timeoutMs)
            {
                return false;
            }
            Thread.Sleep(200);
        }
        return true;
    }
}
