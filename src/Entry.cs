/*
 * Draws a splash screen and runs a local Python web service for the desktop launcher. Splash
 * paints everything itself, scaling to the window size and DPI, and changes its status line when
 * Say is called. Service first checks whether a healthy service is already listening on the
 * configured port and, if so, only attaches to it. Otherwise it starts server.py with its output
 * redirected into a shared log file, and places the child in a job object. Healthy, Busy and Tail
 * poll the service or read the log, and Dispose stops only a child that this instance started
 * itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

/// <summary>
/// Full-window splash control. Before Say is first called it shows the initial note as one small
/// line near the bottom; after that it shows the note wrapped below the tagline, tinted when it is
/// an error.
/// </summary>
internal sealed class Splash : Control
{
    private readonly Image mascot;
    private readonly string version;
    private bool longNote;
    private bool error;
    private string note = "正在启动工作台…";
    /// <summary>
    /// The mascot image is scaled so that MascotBody image pixels span 150*d screen pixels.
    /// </summary>
    const float MascotBody = 360f, MascotPad = 144f;
    public Splash()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        // A missing or unreadable embedded image leaves mascot null, and OnPaint then skips
        // drawing it.
        try { using (Stream s = typeof(Splash).Assembly.GetManifestResourceStream("splash-mascot.png")) { if (s != null) using (Image i = Image.FromStream(s)) mascot = new Bitmap(i); } }
        catch { }
        // The regex drops a trailing ".0" only from a three-part version, so "1.2.0" becomes
        // "v1.2" and "1.2.3" stays "v1.2.3". If the lookup throws, the version label stays empty.
        try { version = "v" + System.Text.RegularExpressions.Regex.Replace(UpdateCore.Installed(Entry.Root), @"^(\d+\.\d+)\.0$", "$1"); }
        catch { version = ""; }
    }
    /// <summary>
    /// This can be called from any status update. Setting longNote switches OnPaint to the wrapped
    /// layout for good, and Invalidate queues a repaint.
    /// </summary>
    public void Say(string text, bool isError)
    {
        note = text ?? "";
        error = isError;
        longNote = true;
        Invalidate();
    }
    /// <summary>
    /// Clamps the pixel size to at least 1, because tiny windows can scale sizes toward zero and
    /// Font rejects sizes of zero or less.
    /// </summary>
    static Font F(string family, float px, FontStyle st)
    {
        return new Font(family, Math.Max(1f, px), st, GraphicsUnit.Pixel);
    }
    /// <summary>
    /// Radial glow whose colour fades from c at the centre to fully transparent at radius r. The
    /// Blend factors keep most of the fade near the centre.
    /// </summary>
    static void Glow(Graphics g, float cx, float cy, float r, Color c)
    {
        using (GraphicsPath p = new GraphicsPath())
        {
            p.AddEllipse(cx - r, cy - r, r * 2, r * 2);
            using (PathGradientBrush brush = new PathGradientBrush(p))
            {
                brush.CenterPoint = new PointF(cx, cy);
                brush.CenterColor = c;
                brush.SurroundColors = new[] { Color.FromArgb(0, c) };
                brush.Blend = new Blend { Positions = new[] { 0f, .25f, .5f, .75f, 1f }, Factors = new[] { 0f, .08f, .35f, .75f, 1f } };
                g.FillEllipse(brush, cx - r, cy - r, r * 2, r * 2);
            }
        }
    }
    /// <summary>
    /// Left empty because OnPaint clears the whole client area itself, and erasing here as well
    /// would only add flicker.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e) { }
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        int w = ClientSize.Width, h = ClientSize.Height;
        g.Clear(Shell.Dark);
        // Very small windows keep the background colour only.
        if (w < 10 || h < 10) return;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;

        // The window is measured against 1440x860, and the scale is clamped to [0.8, 1.6]. At
        // 1440x860 this gives min(1,1)*1.05 = 1.05.
        float nativeScale = Math.Max(0.8f, Math.Min(1.6f, Math.Min(w / 1440f, h / 860f) * 1.05f));
        // Adds DPI scaling, slightly damped above 96 DPI. At 144 DPI, 1.05*1.5/1.10 ≈ 1.43; at 96
        // DPI, d stays 1.05.
        float d = nativeScale * Math.Max(1, g.DpiX / 96f) / (g.DpiX > 96 ? 1.10f : 1f);
        float cx = w / 2f, cy = h / 2f;
        Glow(g, cx, cy - 40 * d, 560 * d, Color.FromArgb(235, 58, 30, 112));
        Glow(g, cx, cy - 60 * d, 260 * d, Color.FromArgb(130, 118, 62, 190));
        if (mascot != null)
        {
            float pixelScale = 150 * d / MascotBody;
            // At d=1, a 720-pixel-wide image is drawn 720*150/360 = 300 pixels wide.
            float mascotWidth = mascot.Width * pixelScale, mascotHeight = mascot.Height * pixelScale;
            g.DrawImage(mascot, cx - mascotWidth / 2, cy - 92 * d - mascotHeight / 2, mascotWidth, mascotHeight);
        }
        using (StringFormat typographic = StringFormat.GenericTypographic)
        using (StringFormat centerAlign = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
        {
            using (Font f1 = F("Segoe UI Semibold", 38 * d, FontStyle.Regular), f2 = F("Segoe UI Light", 22 * d, FontStyle.Regular))
            {
                // The 4000-pixel layout width effectively stops wrapping, so these measurements
                // give single-line widths for centring.
                SizeF s1 = g.MeasureString("H3-tela", f1, 4000, typographic);
                SizeF s2 = g.MeasureString("Studio", f2, 4000, typographic);
                // Centres the two title words and the gap between them as one group around cx.
                float gap = 10 * d, left = cx - (s1.Width + gap + s2.Width) / 2f;
                float baseY = cy + 50 * d;
                // Ascent in pixels (size times cell ascent over em height). Drawing at baseY minus
                // the ascent puts both differently sized fonts on the same baseline.
                float a1 = f1.Size * f1.FontFamily.GetCellAscent(f1.Style) / f1.FontFamily.GetEmHeight(f1.Style);
                float a2 = f2.Size * f2.FontFamily.GetCellAscent(f2.Style) / f2.FontFamily.GetEmHeight(f2.Style);
                using (System.Drawing.Drawing2D.LinearGradientBrush b = new System.Drawing.Drawing2D.LinearGradientBrush(
                    new RectangleF(left - 1f, baseY - a1, s1.Width + 2, s1.Height), Color.White, Color.FromArgb(196, 160, 255), 0f))
                    g.DrawString("H3-tela", f1, b, left, baseY - a1, typographic);
                using (SolidBrush b = new SolidBrush(Color.FromArgb(150, 132, 190)))
                    g.DrawString("Studio", f2, b, left + s1.Width + gap, baseY - a2, typographic);
            }
            using (Font f3 = F("Microsoft YaHei UI", 12 * d, FontStyle.Regular))
            using (SolidBrush b = new SolidBrush(Color.FromArgb(190, 170, 228)))
                g.DrawString("示  例  坊", f3, b, cx, cy + 82 * d, centerAlign);
            if (longNote)
                using (Font f3 = F("Microsoft YaHei UI", 13 * d, FontStyle.Regular))
                using (SolidBrush b = new SolidBrush(error ? Color.FromArgb(255, 190, 170) : Color.FromArgb(200, 188, 228)))
                using (StringFormat wrap = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Near })
                {
                    // The width is capped at 980*d and also kept 40 pixels in from each side; the
                    // height never drops below 20.
                    float noteWidth = Math.Min(w - 80, 980 * d);
                    g.DrawString(note, f3, b, new RectangleF(cx - noteWidth / 2, cy + 118 * d, noteWidth, Math.Max(20, h - (cy + 118 * d) - 24)), wrap);
                }
            else
                using (Font f3 = F("Microsoft YaHei UI", 12 * d, FontStyle.Regular))
                using (SolidBrush b = new SolidBrush(Color.FromArgb(150, 135, 185)))
                    g.DrawString(note, f3, b, cx, h - 58 * d, centerAlign);
            using (StringFormat ver = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center })
            using (Font f3 = F("Segoe UI", 11 * d, FontStyle.Regular))
            using (SolidBrush b = new SolidBrush(Color.FromArgb(95, 84, 125)))
                g.DrawString(version, f3, b, w - 36 * d, h - 34 * d, ver);
        }
    }
}

/// <summary>
/// Owns the background web service process, or a record that an existing one was attached, plus its
/// log writer and job handle. Write and Dispose share the gate lock.
/// </summary>
internal sealed class Service : IDisposable
{
    public Process Child;
    public bool Attached;
    public string LogFile;
    private IntPtr job;
    private StreamWriter log;
    readonly object gate = new object();

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr CreateJobObject(IntPtr attrs, string name);
    [DllImport("kernel32.dll")]
    static extern bool SetInformationJobObject(IntPtr job, int cls, IntPtr info, uint length);
    [DllImport("kernel32.dll")]
    static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
    [DllImport("kernel32.dll")]
    static extern bool CloseHandle(IntPtr handle);
    [StructLayout(LayoutKind.Sequential)]
    struct Basic { public long perProcessUserTimeLimit, perJobUserTimeLimit; public uint flags; public UIntPtr minimumWorkingSetSize, maximumWorkingSetSize; public uint activeProcessLimit; public UIntPtr affinity; public uint priorityClass, schedulingClass; }
    [StructLayout(LayoutKind.Sequential)]
    struct Counters { public ulong readOperationCount, writeOperationCount, otherOperationCount, readTransferCount, writeTransferCount, otherTransferCount; }
    [StructLayout(LayoutKind.Sequential)]
    struct Extended { public Basic basic; public Counters io; public UIntPtr processMemoryLimit, jobMemoryLimit, peakProcessMemoryUsed, peakJobMemoryUsed; }

    /// <summary>
    /// The default port is used when settings.json is missing, unreadable or has no webui_port key.
    /// </summary>
    public int Port = 8770;
    public string Url { get { return "http://127.0.0.1:" + Port + "/"; } }
    /// <summary>
    /// HasExited can throw, for example for a process that was never started, so any failure reads
    /// as not running.
    /// </summary>
    public bool Running { get { try { return Child != null && !Child.HasExited; } catch { return false; } } }

    public Service(string root)
    {
        LogFile = Path.Combine(root, "webui", "data", "launcher.log");
        try
        {
            // Any failure here, including a non-numeric port, is swallowed and the default port is
            // kept.
            Dictionary<string, object> s = UpdateCore.Json().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(root, "webui", "data", "settings.json")));
            if (s.ContainsKey("webui_port")) Port = Convert.ToInt32(s["webui_port"]);
        }
        catch { }
    }
    /// <summary>
    /// A non-success status makes GetResponse throw, and timeouts and refused connections throw as
    /// well; all of these return false. A 200 answer also has to contain "webui_port" to count, so
    /// that some other server on the port is not taken for this one.
    /// </summary>
    public bool Healthy(int timeoutMs = 1500)
    {
        try
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Url + "api/settings");
            request.Timeout = timeoutMs;
            request.ReadWriteTimeout = timeoutMs;
            // A null proxy makes the loopback request go directly to the service.
            request.Proxy = null;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                return response.StatusCode == HttpStatusCode.OK && reader.ReadToEnd().Contains("webui_port");
        }
        catch { return false; }
    }
    /// <summary>
    /// Output and error callbacks run on separate pool threads, so lines are written under the
    /// lock. Each line is flushed so that Tail, which opens the file separately, sees it right
    /// away.
    /// </summary>
    void Write(string line)
    {
        lock (gate)
            try { if (log != null) { log.WriteLine(line); log.Flush(); } }
            catch { }
    }
    public void Start(string root)
    {
        // When a service already answers, no child, log writer or job is created. Attached then
        // also tells Dispose to leave that service alone.
        if (Healthy(1500))
        {
            Attached = true;
            return;
        }
        string python = Path.Combine(root, "python", "python.exe");
        // Without a bundled interpreter, "python" is resolved through PATH.
        if (!File.Exists(python)) python = "python";
        Directory.CreateDirectory(Path.GetDirectoryName(LogFile));
        // A log over 2 MiB is deleted, so each start appends to a bounded file.
        try { if (File.Exists(LogFile) && new FileInfo(LogFile).Length > 2097152) File.Delete(LogFile); } catch { }
        // FileShare.ReadWrite lets Tail read the file while it is held open for appending.
        try { log = new StreamWriter(new FileStream(LogFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite), new System.Text.UTF8Encoding(false)); } catch { }
        Write("---- " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " 启动后台：" + python);
        // -X utf8 forces Python's UTF-8 mode, and -B stops it writing bytecode files next to the
        // sources.
        ProcessStartInfo si = new ProcessStartInfo(python, "-X utf8 -B \"" + Path.Combine(root, "webui", "server.py") + "\" --no-browser");
        si.WorkingDirectory = Path.Combine(root, "webui");
        si.UseShellExecute = false;
        si.CreateNoWindow = true;
        si.RedirectStandardOutput = true;
        si.RedirectStandardError = true;
        si.StandardOutputEncoding = System.Text.Encoding.UTF8;
        si.StandardErrorEncoding = System.Text.Encoding.UTF8;
        si.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";
        // Unbuffered output makes server lines reach the log as they are printed rather than in
        // blocks.
        si.EnvironmentVariables["PYTHONUNBUFFERED"] = "1";
        si.EnvironmentVariables["TELA_STUDIO_LAUNCHER_PID"] = Process.GetCurrentProcess().Id.ToString();
        try { Child = Process.Start(si); }
        catch (Exception ex) { throw new Exception("后台起不来：找不到 Python。\n完整包里应该有 python 文件夹；自己搭的环境请先装 Python 3.10 以上。\n\n" + ex.Message); }
        // The handlers are attached before BeginOutputReadLine and BeginErrorReadLine so no early
        // lines are missed; a null Data marks end of stream.
        Child.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { if (e.Data != null) Write(e.Data); };
        Child.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) { if (e.Data != null) Write(e.Data); };
        Child.BeginOutputReadLine();
        Child.BeginErrorReadLine();
        // Any failure while setting up the job is swallowed, and the child keeps running outside a
        // job.
        try
        {
            job = CreateJobObject(IntPtr.Zero, null);
            Extended info = new Extended();
            info.basic.flags = 0x2800; // kill on job close + breakaway allowed
            int length = Marshal.SizeOf(typeof(Extended));
            IntPtr buffer = Marshal.AllocHGlobal(length);
            try
            {
                // The struct is copied into unmanaged memory for the call, and the buffer is freed
                // even if the call throws.
                Marshal.StructureToPtr(info, buffer, false);
                SetInformationJobObject(job, 9, buffer, (uint)length);
            }
            finally { Marshal.FreeHGlobal(buffer); }
            AssignProcessToJobObject(job, Child.Handle);
        }
        catch { }
    }
    /// <summary>
    /// Example: for "a\nb\nc\n" with lines=2, Split gives a, b, c and an empty string; the last two
    /// are "c" and "", which join and trim to "c". Any read error, such as no log yet, returns "".
    /// </summary>
    public string Tail(int lines = 12)
    {
        try
        {
            using (FileStream stream = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader reader = new StreamReader(stream, System.Text.Encoding.UTF8))
                return string.Join("\n", reader.ReadToEnd().Split('\n').Reverse().Take(lines).Reverse()).Trim();
        }
        catch { return ""; }
    }
    /// <summary>
    /// Spaces are removed before matching, so both "busy": true and "busy":true match. An
    /// unreachable service counts as not busy.
    /// </summary>
    public bool Busy()
    {
        try
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Url + "api/busy");
            request.Timeout = 1200;
            request.Proxy = null;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                return reader.ReadToEnd().Replace(" ", "").Contains("\"busy\":true");
        }
        catch { return false; }
    }
    public void Dispose()
    {
        if (Attached) return; // service was started elsewhere: leave it running
        // Waits up to 3 seconds for the killed child to exit before the job handle is closed.
        try { if (Running) { Child.Kill(); Child.WaitForExit(3000); } } catch { }
        // Closing the handle is when the kill-on-close flag set in Start takes effect for any
        // processes still in the job.
        try { if (job != IntPtr.Zero) { CloseHandle(job); job = IntPtr.Zero; } } catch { }
        // Runs under the same lock as Write, so a callback that arrives late finds log null and
        // writes nothing.
        lock (gate)
        {
            try { if (log != null) log.Dispose(); } catch { }
            log = null;
        }
    }
}

/// <summary>
/// Starts the program once per machine session. A second start only signals Activate, which the
/// first window's watcher thread waits on, and exits.
/// </summary>
internal static class Entry
{
    /// <summary>
    /// The folder the program runs from, where Launcher.exe, version.txt and webui lie.
    /// </summary>
    public static string Root = AppDomain.CurrentDomain.BaseDirectory;
    static bool first;
    public static readonly System.Threading.EventWaitHandle Activate = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, "Launcher.Activate", out first);
    /// <summary>
    /// The WebView2 package lays its loader out under runtimes\win-x64, win-x86 or win-arm64\native.
    /// </summary>
    public static string Lib
    {
        get
        {
            Architecture arch = RuntimeInformation.ProcessArchitecture;
            return Path.Combine(Root, "runtimes", arch == Architecture.Arm64 ? "win-arm64" : arch == Architecture.X86 ? "win-x86" : "win-x64", "native");
        }
    }
    [STAThread]
    static void Main()
    {
        if (!first)
        {
            Activate.Set();
            return;
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new Shell());
    }
}
