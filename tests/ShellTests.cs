/*
 * Drives the whole launcher window through Harness.Start, which runs Entry.Main on one shared STA
 * thread, and reads the window's private splash and service fields by reflection. Every change to
 * a form goes through Invoke because the form belongs to that UI thread. Each test closes its
 * window, since Start closes any leftover Shell and then takes the first visible one as the new
 * window.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class ShellTests
{
    [Fact]
    public void StartShowsSplashWithVersionFromVersionFile()
    {
        Shell shell = Harness.Start(Harness.Root("1.2.0"));
        Splash splash = Harness.Field<Splash>(shell, "splash");
        // The splash shows the version from version.txt cut to major and minor, so 1.2.0 becomes
        // v1.2.
        Assert.Equal("v1.2", Harness.Field<string>(splash, "version"));
        Assert.NotNull(Harness.Field<Image>(splash, "mascot"));
        Harness.Close(shell);
    }

    [Fact]
    public void BoundsSavedOnCloseComeBackUnlessTooSmall()
    {
        string root = Harness.Root();
        Rectangle saved = new Rectangle(40, 30, 1200, 750);
        Shell shell = Harness.Start(root);
        shell.Invoke(new Action(delegate { shell.Bounds = saved; }));
        Harness.Close(shell);
        shell = Harness.Start(root);
        // Closing saved the bounds, and the next start in the same folder puts the window back
        // exactly there.
        Assert.Equal(saved, shell.Bounds);
        Harness.Close(shell);

        // A saved size of 800 by 500 is treated as too small, so the saved position is dropped and
        // the window does not open at 100,50.
        File.WriteAllText(Path.Combine(root, "webui", "data", "window.json"), "{\"x\":100,\"y\":50,\"w\":800,\"h\":500,\"max\":false}");
        shell = Harness.Start(root);
        Assert.NotEqual(new Point(100, 50), shell.Location);
        Harness.Close(shell);
    }

    [Fact]
    public void ActivateRestoresMinimizedWindow()
    {
        Shell shell = Harness.Start(Harness.Root());
        Func<FormWindowState> state = delegate { return (FormWindowState)shell.Invoke(new Func<FormWindowState>(delegate { return shell.WindowState; })); };
        // The window manager takes the window a moment after it shows, and minimizes it only then.
        Assert.True(Harness.Wait(delegate
        {
            shell.Invoke(new Action(delegate { shell.WindowState = FormWindowState.Minimized; }));
            Thread.Sleep(300);
            return state() == FormWindowState.Minimized;
        }));
        // Watchers of closed windows may take a signal first, so it is given until one reaches this window.
        Assert.True(Harness.Wait(delegate
        {
            Entry.Activate.Set();
            Thread.Sleep(200);
            return state() == FormWindowState.Normal;
        }));
        Harness.Close(shell);
    }

    [Fact]
    public void ServiceThatExitsAtOnceIsReportedWithLogTail()
    {
        // A script that prints one line and ends makes the service exit at once; the note must
        // carry that printed line from the log tail and the label pointing to the full log.
        Shell shell = Harness.Start(Harness.Root(server: "print('no model found')\n"));
        Assert.True(Harness.Wait(delegate { return Harness.Note(shell).Contains("后台刚启动就退出了。"); }));
        Assert.Contains("no model found", Harness.Note(shell));
        Assert.Contains("完整日志：", Harness.Note(shell));
        Harness.Close(shell);
    }

    [Fact(Skip = "Mono 6.8 from Debian finds xdg-open for a URL but never runs it, so the fallback's Process.Start throws here")]
    public void WithoutWebView2TheBrowserOpensTheWorkbench()
    {
        string root = Harness.Root();
        Shell shell = Harness.Start(root);
        Assert.True(Harness.Wait(delegate { return Harness.Note(shell).Contains("WebView2"); }));
        Assert.Contains("\"GET / HTTP", File.ReadAllText(Path.Combine(root, "webui", "data", "launcher.log")));
        Harness.Close(shell);
    }

    [Fact]
    public void CloseStopsTheServiceItStarted()
    {
        Shell shell = Harness.Start(Harness.Root());
        Service service = Harness.Field<Service>(shell, "service");
        Assert.True(Harness.Wait(delegate { return service.Healthy(); }));
        Harness.Close(shell);
        // Closing the window disposes the service it started, so the server process is gone and
        // the health check fails.
        Assert.False(service.Running);
        Assert.False(service.Healthy());
    }
}
