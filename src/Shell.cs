/*
 * Runs the workbench inside this window. The constructor restores the saved bounds, shows the
 * splash and creates the service. On the first Shown event, Boot starts the service off the UI
 * thread and, unless it attached to one already running, polls its health for up to 60 seconds;
 * OpenView then creates the WebView2 and navigates to the service URL, hiding the splash after the
 * first completed navigation. A background thread brings the window forward each time
 * Entry.Activate is signalled. The quitting flag is shared by the exit-watch timer and OnClosing,
 * so once one of them starts closing the other skips its prompt.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

// 窗口壳：默认把工作台嵌进自己窗口里显示（这就是“单独软件”，关掉它就结束程序）。
sealed class Shell : Form {
    /// <summary>
    /// Used for the form background and as the WebView2 default background.
    /// </summary>
    internal static readonly Color Dark = Color.FromArgb(9, 7, 15);
    [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

    readonly Service service;
    readonly Splash splash;
    WebView2 view;
    /// <summary>
    /// True while the window is stretched for page fullscreen; the three old fields below hold what
    /// SetFull puts back.
    /// </summary>
    bool full;
    FormBorderStyle oldBorder;
    FormWindowState oldState;
    Rectangle oldBounds;
    bool quitting;
    readonly string boundsFile;

    public Shell() {
        Text = "alvovo H3-tela Studio";
        BackColor = Dark;
        ForeColor = Color.White;
        MinimumSize = new Size(1100, 700);
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        // Read by LoadBounds and written by SaveBounds; LoadBounds must run after this path is
        // set.
        boundsFile = Path.Combine(Entry.Root, "webui", "data", "window.json");
        LoadBounds();
        splash = new Splash { Dock = DockStyle.Fill };
        Controls.Add(splash);
        service = new Service(Entry.Root);
        Shown += async delegate { await Boot(); };
        FormClosing += OnClosing;
        // 外面再双击一次安装包 = 唤醒已经开着的窗口
        Thread watcher = new Thread(delegate() {
            Action act = delegate {
                if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                Activate();
            };
            try {
                // The form must not be touched from this thread, so BeginInvoke queues act onto
                // the UI thread; failures (for example, no handle yet) are swallowed, and
                // IsBackground keeps this thread from holding the process open.
                while (Entry.Activate.WaitOne()) {
                    try { BeginInvoke(act); } catch { }
                }
            } catch { }
        });
        watcher.IsBackground = true;
        watcher.Start();
    }

    protected override void OnHandleCreated(EventArgs e) {
        base.OnHandleCreated(e);
        try {
            int on = 1;
            // Attribute 20 is tried first; only if that call returns nonzero is attribute 19
            // tried, each with the value 1.
            if (DwmSetWindowAttribute(Handle, 20, ref on, 4) != 0) DwmSetWindowAttribute(Handle, 19, ref on, 4);
        } catch { }
    }

    void LoadBounds() {
        Rectangle wa = Screen.PrimaryScreen.WorkingArea;
        // The default is centred with a 30 px margin: a 1920x1040 working area gives w = 1680, h =
        // 980 and left = 120.
        int w = Math.Min(1680, wa.Width - 60), h = Math.Min(1020, wa.Height - 60);
        StartPosition = FormStartPosition.Manual;
        Bounds = new Rectangle(wa.Left + (wa.Width - w) / 2, wa.Top + (wa.Height - h) / 2, w, h);
        try {
            var d = UpdateCore.Json().Deserialize<Dictionary<string, object>>(File.ReadAllText(boundsFile));
            Rectangle r = new Rectangle(Convert.ToInt32(d["x"]), Convert.ToInt32(d["y"]), Convert.ToInt32(d["w"]), Convert.ToInt32(d["h"]));
            // 记的位置得真能看见（换过显示器就别飞到屏幕外去）
            if (r.Width >= 900 && r.Height >= 600 && Array.Exists(Screen.AllScreens, delegate(Screen s) { return s.WorkingArea.IntersectsWith(r); })) Bounds = r;
            // The maximized flag is applied even when the saved rectangle was rejected.
            if (Convert.ToBoolean(d["max"])) WindowState = FormWindowState.Maximized;
        } catch { }
    }

    void SaveBounds() {
        try {
            if (full) return;  // 全屏是壳造的局促窗口，大小位置都不该记下来
            // When maximized or minimized, RestoreBounds gives the normal-state rectangle, so a
            // real size is stored rather than the maximized one.
            Rectangle r = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            // The keys written here are the ones LoadBounds reads back.
            UpdateCore.AtomicText(boundsFile, UpdateCore.Json().Serialize(new { x = r.X, y = r.Y, w = r.Width, h = r.Height, max = WindowState == FormWindowState.Maximized }));
        } catch { }
    }

    async Task Boot() {
        try {
            await Task.Run(delegate { service.Start(Entry.Root); });  // 起服务会等端口，别卡界面线程
            // 老的那份已经在另外跑时：这边的服务没起来不算错（服务只认端口）
            if (!service.Attached) {
                Stopwatch sw = Stopwatch.StartNew();
                bool ok = false;
                // Each round checks the process is alive, allows Healthy 1000 ms, then waits 250
                // ms; it stops early if the process exits.
                while (sw.ElapsedMilliseconds < 60000) {
                    if (!service.Running) break;
                    if (await Task.Run<bool>(delegate { return service.Healthy(1000); })) { ok = true; break; }
                    await Task.Delay(250);
                }
                // The message carries the last 12 log lines and the log path; the catch below
                // shows it on the splash.
                if (!ok) throw new Exception((service.Running ? "后台 60 秒内没有响应。" : "后台刚启动就退出了。") + "\n\n" + service.Tail(12) + "\n\n完整日志：" + service.LogFile);
            }
            await OpenView();
        } catch (Exception ex) {
            splash.Say("没能启动：\n" + ex.Message, true);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    async Task OpenView() {
        string userData = Path.Combine(Entry.Root, "webui", "data", "webview2");
        CoreWebView2Environment env;
        try {
            // The loader DLL comes from Entry.Lib and the profile lives under webui\data\webview2;
            // if the runtime is missing, this throws and the fallback below runs.
            CoreWebView2Environment.SetLoaderDllFolderPath(Entry.Lib);
            env = await CoreWebView2Environment.CreateAsync(null, userData,
                // 语音合成的预览要自动响
                new CoreWebView2EnvironmentOptions("--autoplay-policy=no-user-gesture-required --disable-features=msSmartScreenProtection"));
        } catch (Exception ex) {
            // In the fallback, the service keeps running and the window stays on the splash;
            // closing the window still disposes the service.
            Process.Start(new ProcessStartInfo(service.Url) { UseShellExecute = true });
            splash.Say("这台电脑没有 WebView2 运行库，已改用浏览器打开工作台。\n关闭这个窗口会同时停止后台。\n\n（装上 Microsoft Edge WebView2 Runtime 后，工作台会直接显示在这个窗口里）\n" + ex.Message, false);
            return;
        }
        // The view stays hidden until the first navigation completes, so the splash remains in
        // front meanwhile.
        view = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Dark, Visible = false };
        Controls.Add(view);
        await view.EnsureCoreWebView2Async(env);
        CoreWebView2 core = view.CoreWebView2;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.AreDefaultContextMenusEnabled = true;
        core.Settings.IsPasswordAutosaveEnabled = false;
        core.Settings.IsGeneralAutofillEnabled = false;
        core.DocumentTitleChanged += delegate { try { string t = core.DocumentTitle; Text = string.IsNullOrWhiteSpace(t) ? "alvovo H3-tela Studio" : t; } catch { } };
        core.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e) {
            // window.open / target=_blank 不在壳里开新窗口，交给系统默认浏览器
            e.Handled = true;
            try {
                Uri u;
                // Only absolute http or https addresses are opened; anything else is dropped,
                // because Handled is already true.
                if (Uri.TryCreate(e.Uri, UriKind.Absolute, out u) && (u.Scheme == "http" || u.Scheme == "https")) Process.Start(new ProcessStartInfo(e.Uri) { UseShellExecute = true });
            } catch { }
        };
        core.PermissionRequested += delegate(object s, CoreWebView2PermissionRequestedEventArgs e) {
            // 通知和剪贴板读取直接放行，其余照默认处理
            if (e.PermissionKind == CoreWebView2PermissionKind.Notifications || e.PermissionKind == CoreWebView2PermissionKind.ClipboardRead) e.State = CoreWebView2PermissionState.Allow;
        };
        core.ContainsFullScreenElementChanged += delegate { SetFull(core.ContainsFullScreenElement); };
        // After a browser process failure, a reload is queued on the UI thread.
        core.ProcessFailed += delegate { try { BeginInvoke(new Action(delegate { try { core.Reload(); } catch { } })); } catch { } };
        bool shown = false;
        // The shown flag makes this run once; later navigations change nothing.
        core.NavigationCompleted += delegate {
            if (shown) return;
            shown = true;
            view.Visible = true;
            view.BringToFront();
            splash.Visible = false;
            view.Focus();
        };
        core.Navigate(service.Url);
        // This runs only for a service this shell launched: every 1500 ms the timer checks whether
        // it is still running.
        if (!service.Attached) {
            // 我们自己起的后台退出了，给句明白话（别让人对着一块灰窗口干等）
            System.Windows.Forms.Timer watch = new System.Windows.Forms.Timer { Interval = 1500 };
            watch.Tick += delegate {
                if (quitting || service.Running) return;
                watch.Stop();
                // An update job file means the stop was expected, so the window closes without a
                // message.
                if (File.Exists(Path.Combine(Entry.Root, ".updates", "job.json"))) { quitting = true; Close(); return; }  // 更新步骤已经把新版拉起来了，这边悄悄走
                MessageBox.Show(this, "后台已经停止运行。\n\n" + service.Tail(12) + "\n\n完整日志：" + service.LogFile, "alvovo H3-tela Studio", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                quitting = true;
                Close();
            };
            watch.Start();
        }
    }

    // 浏览器的全屏（看视频）：窗口自己也撑成全屏；退出全屏再还原
    void SetFull(bool on) {
        // A repeated state is ignored, so the saved old values are never overwritten with
        // fullscreen ones.
        if (on == full) return;
        if (on) {
            oldBorder = FormBorderStyle; oldState = WindowState; oldBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            full = true;
            WindowState = FormWindowState.Normal;             // 无边框留着最大化会盖住任务栏之外的地方
            FormBorderStyle = FormBorderStyle.None;
            // This uses the full bounds (not the working area) of the screen currently showing the
            // window.
            Bounds = Screen.FromControl(this).Bounds;
        } else {
            // The border is restored before the bounds, then the window state.
            FormBorderStyle = oldBorder; Bounds = oldBounds; WindowState = oldState;
            full = false;
        }
    }

    /// <summary>
    /// The prompt appears only when every condition holds; choosing Cancel, which is the default
    /// button, cancels the close.
    /// </summary>
    void OnClosing(object sender, FormClosingEventArgs e) {
        // 自己起的后台还有任务时先问一声；更新步骤已经把新版拉起来了就不问
        if (!quitting && !service.Attached && e.CloseReason == CloseReason.UserClosing && !File.Exists(Path.Combine(Entry.Root, ".updates", "job.json"))
            && service.Running && service.Busy()
            && MessageBox.Show(this, "还有任务在生成或排队。\n现在关掉会中断它们，确定要退出吗？", "alvovo H3-tela Studio", MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.OK) { e.Cancel = true; return; }
        // Any close that is not cancelled sets quitting, saves the bounds (skipped while full) and
        // disposes the view and the service.
        quitting = true;
        SaveBounds();
        try { if (view != null) view.Dispose(); } catch { }
        service.Dispose();
    }
}
