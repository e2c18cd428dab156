/*
 * End-to-end tests run Launcher.exe under mono against a local Python file server, then check its
 * console output and the files it leaves behind. Each test gets its own temp folder, passed as
 * XDG_DATA_HOME, so the launcher's data lands in data/Launcher with the game unpacked into its
 * game folder. The constructor copies IN.exe into the served folder, Serve must run before Launch
 * whenever a test needs the server, and Dispose stops the server and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Xunit;

public class LauncherTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts with an empty random folder.
    /// </summary>
    readonly string data = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
    string Served => Directory.CreateDirectory(Path.Combine(data, "served")).FullName;
    string Game => Path.Combine(data, "Launcher", "game");
    Process server;

    public LauncherTests() => File.Copy("IN.exe", Path.Combine(Served, "IN.exe"));

    void Serve()
    {
        // Serves the Served folder on port 18080, the port named in the launcher's URLs.
        server = Process.Start(new ProcessStartInfo("python3", "../../../../stubs/server.py 18080 1 1 " + Served) { UseShellExecute = false, RedirectStandardError = true });
        // Polls until a connection succeeds. If the server process has exited, the SocketException
        // is no longer caught and fails the test.
        while (true)
            try { new TcpClient("127.0.0.1", 18080).Close(); return; }
            catch (SocketException) when (!server.HasExited) { Thread.Sleep(50); }
    }

    // Ends the input once `until` is printed; with none, the launcher must quit by itself.
    string Launch(string until, string input = "")
    {
        // exec makes mono replace the shell, so Kill stops the launcher itself. 2>&1 puts logged
        // errors into the read output.
        var start = new ProcessStartInfo("sh", "-c \"exec mono Launcher.exe http://127.0.0.1:18080/common/version http://127.0.0.1:18080/Standalone.zip 2>&1\"")
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
        start.EnvironmentVariables["XDG_DATA_HOME"] = data;
        var launcher = Process.Start(start);
        var killed = false;
        // After 60 s the launcher is killed, and the assertion below fails with the output
        // gathered so far.
        using var watchdog = new Timer(_ => { killed = true; launcher.Kill(); }, null, 60000, Timeout.Infinite);
        // Input stays open until the marker appears, so the host does not see end of input and
        // close early.
        launcher.StandardInput.Write(input);
        var output = "";
        for (string line; (line = launcher.StandardOutput.ReadLine()) != null;)
        {
            output += line + "\n";
            if (until != null && output.Contains(until)) break;
        }
        // Closing input ends the host's reader thread, which closes the host. ReadToEnd then
        // collects the rest of the output.
        launcher.StandardInput.Close();
        output += launcher.StandardOutput.ReadToEnd();
        Assert.False(killed, output);
        return output;
    }

    public void Dispose()
    {
        server?.Kill();
        server?.WaitForExit();
        Directory.Delete(data, true);
    }

    [Fact]
    public void VersionRequestErrorIsLoggedAndNothingIsDownloaded()
    {
        // No server is started, so the version request is refused.
        Assert.DoesNotContain("Play shows", Launch("Connection refused"));
        Assert.False(Directory.Exists(Game));
    }

    [Fact]
    public void FirstStartDownloadsWithProgressUnpacksAndStoresZeroVersions()
    {
        // Random bytes barely compress, which keeps the download long enough to print progress
        // between 0 and 100%.
        var bytes = new byte[30_000_000];
        new Random().NextBytes(bytes);
        File.WriteAllBytes(Path.Combine(Served, "data.bin"), bytes);
        Serve();

        // Expects a line such as "42.17%", then any lines, then "100%" just before Play shows.
        Assert.Matches(@"\n\d\d?\.\d\d%\n(.*\n)*100%\nPlay shows", Launch("Play shows"));
        Assert.True(File.Exists(Path.Combine(Game, "data.bin")));
        // Both stored versions must be "0", so together they read "00".
        Assert.Equal("00", File.ReadAllText(Game + "/../PlayerPrefs.server_version") + File.ReadAllText(Game + "/../PlayerPrefs.client_version"));
    }

    [Fact]
    public void NewVersionsReplaceTheGameAndAreStoredAndAMissingGameIsFetchedAgain()
    {
        Serve();
        Launch("Play shows");
        File.WriteAllText(Path.Combine(Game, "stale.txt"), "");
        // With the served folder gone, the archive download fails and is logged.
        Directory.Move(Served, data + "/away");
        Assert.Contains("Error downloading archive", Launch("Download completed."));
        Directory.Move(data + "/away", data + "/served");
        Launch("Play shows");
        // Once the files are served again, the new download replaces the whole game folder, so the
        // extra file is gone.
        Assert.False(File.Exists(Path.Combine(Game, "stale.txt")));
        Assert.True(File.Exists(Path.Combine(Game, "IN.exe")));

        // With unchanged versions, a further start downloads nothing, until the game's executable
        // is deleted.
        var same = Launch("Play shows");
        Assert.Contains("No update req", same);
        Assert.DoesNotContain("Download started", same);
        File.Delete(Path.Combine(Game, "IN.exe"));
        Assert.Contains("Download started", Launch("Play shows"));
    }

    [Fact]
    public void PlayStartsTheGameAndQuits()
    {
        Serve();

        // With no marker, one Play click and end of input must start the game stub from the game
        // folder and let the launcher quit.
        Assert.Contains("IN started from " + Game, Launch(null, "\n"));
        File.WriteAllText(Served + "/IN.exe", "");
        // An empty IN.exe is served. The start must fail without the launched message.
        Assert.DoesNotContain("Executable launched", Launch("Failed to execute", "\n"));
    }

    [Fact]
    public void PlayWithoutTheGameLogsItAndDownloadsAgain()
    {
        File.Delete(Path.Combine(Served, "IN.exe"));
        Serve();

        // (?s) lets .* span lines, so the not-found message must come before the new download
        // starts.
        Assert.Matches("(?s)Executable file not found.*Download started", Launch("Executable file not found", "\n"));
    }
}
