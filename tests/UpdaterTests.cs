/*
 * Runs each built updater under Mono from a throwaway helper folder and checks how it replaces an
 * installed exe and what it leaves behind. Each test writes its inputs with Helper and may start a
 * renamed copy of sleep for the updater to wait on. StartUpdater copies the exe into the helper
 * folder and launches it. The assert helpers then check timing, exit code and file contents.
 */
using System.Diagnostics;
using Xunit;

// Each test runs a built updater under Mono from a fresh helper folder, as its user does.
public class UpdaterTests : IDisposable
{
    /// <summary>
    /// Fresh for every test, since xUnit builds a new class instance per test. It holds the
    /// installed exe, the helper folder and any version folder.
    /// </summary>
    readonly string root = Directory.CreateTempSubdirectory("updater").FullName;

    /// <summary>
    /// The recursive delete also removes whatever the updater moved or left behind.
    /// </summary>
    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// Writes under root/helper, creating subfolders such as update/ first, and returns the full
    /// path.
    /// </summary>
    string Helper(string file, string text)
    {
        var path = Path.Combine(root, "helper", file);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    Process StartUpdater(string name)
    {
        // Given a BaseDirectory of tests/bin/Debug/net8.0/, Parent is tests/bin/Debug, so Name
        // yields Debug for the net48 output path, and ../../../src climbs to the folder holding
        // tests.
        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!;
        var exe = Path.Combine(configuration.FullName, "../../../src", name, "bin", configuration.Name, "net48", name + ".exe");
        var helper = Path.Combine(root, "helper");
        File.Copy(exe, Path.Combine(helper, name + ".exe"));
        // Running from the helper folder makes relative file names the updater uses resolve there.
        var start = new ProcessStartInfo("mono", name + ".exe") { WorkingDirectory = helper };
        // MONO_IOMAP=all makes Mono accept backslash separators and match paths regardless of
        // case.
        start.Environment["MONO_IOMAP"] = "all";
        return Process.Start(start)!;
    }

    // A copy of sleep under the name of the program that the updater waits for.
    Process StartWaitedProgram(string name)
    {
        var path = Path.Combine(root, name);
        // The process name is the file name, such as Client Keeper, and the argument 2 keeps it
        // alive about two seconds.
        File.Copy("/bin/sleep", path);
        return Process.Start(path, "2");
    }

    static void AssertExitsZero(Process updater)
    {
        // The wait is bounded at 60 s, and a hung updater is killed with its child processes so
        // nothing outlives the test.
        var exited = updater.WaitForExit(60000);
        if (!exited) updater.Kill(true);
        Assert.True(exited, "the updater hung");
        Assert.Equal(0, updater.ExitCode);
    }

    void AssertWaitsFor(Process waited, Process updater, string installed)
    {
        // One second in, the sleep copy is still running, so the updater must still be waiting and
        // the installed file unchanged.
        Thread.Sleep(1000);
        Assert.False(updater.HasExited);
        Assert.Equal("old", File.ReadAllText(installed));
        waited.WaitForExit();
        AssertExitsZero(updater);
    }

    [Fact]
    public void CrmUpdaterReplacesTheInstalledExeOnceCrmHasClosed()
    {
        var installed = Path.Combine(root, "CRM.exe");
        File.WriteAllText(installed, "old");
        // An extra second line is present, yet the replacement must land on the first-line path.
        Helper("appPath.dat", installed + "\nignored\n");
        Helper("update/CRM.exe", "new");
        var waited = StartWaitedProgram("CRM");

        AssertWaitsFor(waited, StartUpdater("ConsoleApplication1"), installed);

        Assert.Equal("new", File.ReadAllText(installed));
    }

    [Fact]
    public void ClientKeeperUpdaterReplacesTheInstalledExeOnceClientKeeperHasClosed()
    {
        var installed = Path.Combine(root, "Client Keeper.exe");
        File.WriteAllText(installed, "old");
        Helper("appPath.dat", installed);
        var info = Helper("updateinfo.dat", "2.0");
        var update = Helper("update/ClientKeeper.exe", "new");
        var waited = StartWaitedProgram("Client Keeper");

        AssertWaitsFor(waited, StartUpdater("updateClientKeeper"), installed);

        Assert.Equal("new", File.ReadAllText(installed));
        // Both the update file and updateinfo.dat must be gone after installing.
        Assert.False(File.Exists(update));
        Assert.False(File.Exists(info));
    }

    [Fact]
    public void ClientKeeperUpdaterFilesTheHelperFolderAwayUnderTheVersion()
    {
        // No waited process or installed exe exists here, so only the filing of helper files is
        // checked.
        Helper("appPath.dat", Path.Combine(root, "Client Keeper.exe"));
        Helper("updateinfo.dat", "2.0");
        Helper("update/ClientKeeper.exe", "new");
        var moved = new[] { "notes.txt", "data/a.txt", "data/deep/b.txt" };
        foreach (var file in moved) Helper(file, file);
        var clash = Helper("clash.txt", "helper's");
        // The folder is named from updateinfo.dat's contents. Its existing clash.txt checks that a
        // name clash leaves both copies untouched.
        var version = Path.Combine(root, "2.0");
        Directory.CreateDirectory(version);
        File.WriteAllText(Path.Combine(version, "clash.txt"), "version's");

        AssertExitsZero(StartUpdater("updateClientKeeper"));

        foreach (var file in moved)
        {
            Assert.Equal(file, File.ReadAllText(Path.Combine(version, file)));
            Assert.False(File.Exists(Path.Combine(root, "helper", file)));
        }
        Assert.Equal("helper's", File.ReadAllText(clash));
        Assert.Equal("version's", File.ReadAllText(Path.Combine(version, "clash.txt")));
    }
}
