using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Builds a program folder in a temporary place and starts the program in it through Entry.Main,
/// on its own STA thread, as the exe would.
/// </summary>
internal static class Harness
{
    public static string Root(string version = "1.0.0", string server = null)
    {
        string root = Path.Combine(Path.GetTempPath(), "launcher-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "webui", "data"));
        File.WriteAllText(Path.Combine(root, "version.txt"), version);
        File.WriteAllText(Path.Combine(root, "webui", "data", "settings.json"), "{\"webui_port\": " + FreePort() + "}");
        string script = Path.Combine(root, "webui", "server.py");
        if (server == null) File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "webui", "server.py"), script);
        else File.WriteAllText(script, server);
        return root;
    }

    public static int FreePort()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static T Field<T>(object owner, string name)
    {
        return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
    }

    public static bool Wait(Func<bool> condition, int ms = 20000)
    {
        DateTime end = DateTime.Now.AddMilliseconds(ms);
        while (!condition())
        {
            if (DateTime.Now > end) return false;
            Thread.Sleep(100);
        }
        return true;
    }

    static readonly AutoResetEvent run = new AutoResetEvent(false);
    static Thread ui;

    public static Shell Start(string root)
    {
        // A window that a failed test left open would be taken for the new one.
        foreach (Shell left in Application.OpenForms.OfType<Shell>().ToList()) Close(left);
        Entry.Root = root;
        if (ui == null)
        {
            // Mono's WinForms posts each await's continuation to the first UI thread, so every
            // window runs on this one thread, as in the program.
            MethodInfo main = typeof(Entry).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
            ui = new Thread(delegate() { while (run.WaitOne()) main.Invoke(null, null); });
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
        }
        run.Set();
        Shell shell = null;
        Wait(delegate
        {
            shell = Application.OpenForms.OfType<Shell>().FirstOrDefault(f => f.Visible && f.IsHandleCreated);
            return shell != null;
        });
        return shell;
    }

    public static string Note(Shell shell)
    {
        return Field<string>(Field<Splash>(shell, "splash"), "note");
    }

    public static void Close(Shell shell)
    {
        shell.Invoke(new Action(shell.Close));
        Wait(delegate { return !Application.OpenForms.OfType<Shell>().Any(); });
    }
}
