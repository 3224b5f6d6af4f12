/*
 * Exercises the background service against a throwaway program folder from Harness.Root, which
 * holds a settings file naming a free port and a server script. Most tests start the real script,
 * wait until it answers health checks or writes to its log, and then dispose the service so its
 * server stops. Two services on one folder share one server, and disposing the one that attached
 * leaves the server running.
 */
using System.IO;
using Xunit;

public class ServiceTests
{
    [Fact]
    public void StartRunsServerAndSecondServiceAttaches()
    {
        string root = Harness.Root();
        Service first = new Service(root);
        first.Start(root);
        Assert.True(Harness.Wait(delegate { return first.Healthy(); }));
        Assert.True(Harness.Wait(delegate { return first.Tail().Contains("workbench listening"); }));
        Assert.Contains("启动后台：", first.Tail());

        Service second = new Service(root);
        second.Start(root);
        // The second service finds the first one's server already answering on the same port and
        // attaches instead of starting another, so disposing it must not stop the first, as the
        // next assert checks.
        Assert.True(second.Attached);
        second.Dispose();
        Assert.True(first.Healthy());

        first.Dispose();
        Assert.False(first.Running);
        Assert.False(first.Healthy());
    }

    [Fact]
    public void BusyWhileQueueHoldsAFile()
    {
        string root = Harness.Root();
        using (Service service = new Service(root))
        {
            service.Start(root);
            Assert.True(Harness.Wait(delegate { return service.Healthy(); }));
            Assert.False(service.Busy());
            Directory.CreateDirectory(Path.Combine(root, "webui", "data", "queue"));
            File.WriteAllText(Path.Combine(root, "webui", "data", "queue", "job.json"), "{}");
            Assert.True(service.Busy());
        }
    }

    [Fact]
    public void PortDefaultsWhenSettingsMissingOrWithoutKey()
    {
        string root = Harness.Root();
        string settings = Path.Combine(root, "webui", "data", "settings.json");
        File.WriteAllText(settings, "{}");
        // 8770 is the fallback both when settings lack webui_port and when the settings file is
        // gone.
        Assert.Equal(8770, new Service(root).Port);
        File.Delete(settings);
        Assert.Equal(8770, new Service(root).Port);
    }

    [Fact]
    public void LogOver2MiBIsDeletedAtStartAndSmallerKept()
    {
        // An empty server script ends at once, so each start writes its log marker without leaving
        // a server behind.
        string root = Harness.Root(server: "");
        string log = Path.Combine(root, "webui", "data", "launcher.log");
        // 2097153 characters is one byte over 2 MiB (2097152), the smallest log that start must
        // delete.
        File.WriteAllText(log, new string('x', 2097153));
        using (Service service = new Service(root)) service.Start(root);
        Assert.True(new FileInfo(log).Length < 1000);
        using (Service service = new Service(root)) service.Start(root);
        // Splitting on the start marker and subtracting one counts the markers; two means the
        // small log was kept and appended to.
        Assert.Equal(2, File.ReadAllText(log).Split(new[] { "启动后台：" }, System.StringSplitOptions.None).Length - 1);
    }

    [Fact]
    public void TailGivesLastLinesOrEmpty()
    {
        string root = Harness.Root();
        Service service = new Service(root);
        Assert.Equal("", service.Tail());
        File.WriteAllText(service.LogFile, "1\n2\n3\n");
        // The trailing newline leaves an empty last line, so the last two lines of "1\n2\n3\n"
        // give only "3".
        Assert.Equal("3", service.Tail(2));
        Assert.Equal("2\n3", service.Tail(3));
    }
}
