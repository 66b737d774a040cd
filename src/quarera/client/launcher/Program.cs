/*
 * Starts a local Node server as a hidden child process, opens its web page in the system browser
 * once it answers, and stays in the tray until the user exits. Main holds a named mutex so a
 * second launch only opens the page. Otherwise it finds node, walks up to ten ports upward from
 * the base port, and for each free one starts server.mjs and polls its api/state endpoint. The
 * static port field is shared by StartServer, IsUp and BaseUrl, so it must be set before the
 * server starts. Background threads copy child output into client.log, and Shutdown kills the
 * whole process tree after the message loop ends.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;

/*
  VALLANIA 桌面客户端（WinForms 托盘程序）
  行为：
  1) 单例：已经开着就只把浏览器打开那一个页面，不重复起服务
  2) 后台只拉起一个 Node (= server.mjs)，通过 127.0.0.1 访问,
     带 QUARERA_NO_OPEN=1 —— 不用它自己开浏览器
  3) 等健康检查通过后才 自己开 系统浏览器 —— 不会出现“空白+一直加载”
  4) 托盘图标右键菜单: 打开界面 / 打开日志 / 退出；退出会连 Node 一起关掉
  5) 健康检查超时会把日志摊出来，而不是无声失败
*/
static class Program
{
    /// <summary>
    /// Main changes this during the port search; every URL and the child's PORT variable are built
    /// from its current value.
    /// </summary>
    static int port = 7777; // 可被 PORT 环境变量覆盖
    static NotifyIcon tray;
    /// <summary>
    /// Holds the most recent child; each StartServer call replaces it, and WaitReady, the Exited
    /// handler and Shutdown all read it.
    /// </summary>
    static Process server;
    static StreamWriter log; // 上一次尝试的日志, 重试前先关掉
    static string appDir;
    static string logPath;

    [STAThread]
    static void Main(string[] args)
    {
        // 1) 单例：已经开着就只把浏览器打开那一个页面，不重复起服务
        bool createdNew;
        // The mutex stays owned for the whole using block, including Application.Run, so any later
        // launch sees createdNew as false until this instance ends.
        using (new Mutex(true, "QuareraAI.Client.Launcher", out createdNew))
        {
            if (!createdNew) { OpenPage(); return; }

            appDir = AppDomain.CurrentDomain.BaseDirectory;
            logPath = Path.Combine(appDir, "client.log");
            string env = Environment.GetEnvironmentVariable("PORT");
            // Only values from 1 to 65535 are accepted; for example PORT=80000 or PORT=abc leaves
            // the default 7777.
            int p; if (!string.IsNullOrEmpty(env) && int.TryParse(env, out p) && p > 0 && p < 65536) port = p;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // 2) 看看是不是已经有人在跑了
            if (IsUp()) { OpenPage(); return; }

            // 3) 找 node
            string node = FindNode();
            if (node == null)
            {
                MessageBox.Show(
                    "找不到 Node.js。\n\n包里本该带 node\\node.exe；如果被杀毒软件删了，\n请重新解压整个文件夹，或安装 Node.js 22+（https://nodejs.org/）。",
                    "VALLANIA", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // 4) 起来：最多重试 10 个端口（被占用时依次往后找）
            bool ok = false;
            // The base is fixed, so candidates run from base to base+9; for example, if 7777 is
            // busy and 7778 is free, the server runs on 7778. A failed StartServer (no server.mjs,
            // or a start error) ends the search instead of trying the next port.
            int basePort = port;
            for (int i = 0; i < 10 && !ok; i++)
            {
                int next = basePort + i;
                if (!IsPortFree(next)) continue;
                port = next;
                if (!StartServer(node)) break;
                if (WaitReady(20000)) { ok = true; break; }
                // A child that started but never answered is killed before the next port is tried.
                try { if (server != null && !server.HasExited) server.Kill(); } catch { }
            }
            if (!ok)
            {
                MessageBox.Show("本地服务没起来（端口被占用或启动超时）。\n\n点「打开日志」看原因：\n" + logPath,
                                "VALLANIA", MessageBoxButtons.OK, MessageBoxIcon.Error);
                ShowLog(); return;
            }

            // 5) 托盘
            MakeTray();
            // 6) 用系统浏览器打开网页（等它真能用才打开）
            if (WaitReady(5000)) OpenPage(); else { tray.ShowBalloonTip(5000, "VALLANIA", "启动超时，请点托盘图标看日志。", ToolTipIcon.Warning); ShowLog(); }

            // Exited only fires with EnableRaisingEvents set; the handler just warns, and the tray
            // stays until the user picks Exit.
            server.EnableRaisingEvents = true;
            server.Exited += delegate
            {
                if (tray != null) tray.ShowBalloonTip(4000, "VALLANIA", "本地服务已停止，点托盘「退出」再重新打开。", ToolTipIcon.Warning);
            };
            // With no form, the loop runs until Application.Exit from the tray menu, then the
            // child is stopped.
            Application.Run();
            Shutdown();
        }
    }

    static string BaseUrl() { return "http://127.0.0.1:" + port + "/"; }

    static bool IsUp()
    {
        try
        {
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(BaseUrl() + "api/state");
            r.Timeout = 1200; r.Method = "GET";
            // GetResponse throws on error statuses, timeouts over 1.2 s and refused connections,
            // so all of these count as not up.
            using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse()) { return resp.StatusCode == HttpStatusCode.OK; }
        }
        catch { return false; }
    }

    static bool IsPortFree(int p)
    {
        // Briefly binding the loopback port tests whether it is free; a bind failure means it is
        // taken.
        try { var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, p); l.Start(); l.Stop(); return true; }
        catch { return false; }
    }

    static bool StartServer(string node)
    {
        string srv = Path.Combine(appDir, "server.mjs");
        if (!File.Exists(srv)) return false;
        if (node == null) return false;
        // The script path is quoted so an app folder with spaces passes as one argument.
        ProcessStartInfo psi = new ProcessStartInfo(node, "\"" + srv + "\"");
        psi.WorkingDirectory = appDir; psi.UseShellExecute = false; psi.CreateNoWindow = true;
        psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
        psi.EnvironmentVariables["QUARERA_NO_OPEN"] = "1";          // server.mjs 本来会自己开浏览器, 这里关掉
        psi.EnvironmentVariables["PORT"] = port.ToString();       // 万一改端口, 和 IsUp/BaseUrl 保持一致
        server = new Process(); server.StartInfo = psi;
        // 日志：把 node 的 stdout/stderr 都落盘, 出问题能查
        if (log != null) lock (log) log.Close();
        // Overwriting rather than appending means the log holds only the current attempt.
        StreamWriter sw = log = new StreamWriter(logPath, false, System.Text.Encoding.UTF8);
        sw.WriteLine("=== VALLANIA 客户端 " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " ===");
        sw.WriteLine("node: " + node); sw.WriteLine("port: " + port); sw.Flush();
        try
        {
            server.Start();
            var outReader = new StreamReader(server.StandardOutput.BaseStream, System.Text.Encoding.UTF8);
            var errReader = new StreamReader(server.StandardError.BaseStream, System.Text.Encoding.UTF8);
            // Each line is flushed at once so the log can be read while the server runs; locking
            // sw keeps the stdout and stderr threads from interleaving mid-line.
            var t1 = new Thread(() => { string l; while ((l = outReader.ReadLine()) != null) lock (sw) { try { sw.WriteLine(l); sw.Flush(); } catch { } } });
            var t2 = new Thread(() => { string l; while ((l = errReader.ReadLine()) != null) lock (sw) { try { sw.WriteLine("[err] " + l); sw.Flush(); } catch { } } });
            // Background threads do not keep the process alive after Main returns.
            t1.IsBackground = true; t2.IsBackground = true; t1.Start(); t2.Start();
            return true;
        }
        catch { return false; }
    }

    static string FindNode()
    {
        // 包里随带的优先（用户机器上没有 node 也能跑）
        string bundled = Path.Combine(appDir, @"node\node.exe");
        if (File.Exists(bundled)) return bundled;
        // 退到系统的 node
        try
        {
            ProcessStartInfo psi = new ProcessStartInfo("where", "node");
            psi.UseShellExecute = false; psi.CreateNoWindow = true; psi.RedirectStandardOutput = true;
            Process p = Process.Start(psi);
            string outp = p.StandardOutput.ReadToEnd(); p.WaitForExit(5000);
            // where prints one match per line; the first path that exists wins.
            foreach (string line in outp.Split('\n'))
            {
                string s = line.Trim(); if (s.Length == 0) continue;
                if (File.Exists(s)) return s;
            }
        }
        catch { }
        return null;
    }

    static bool WaitReady(int ms)
    {
        // Polls every 400 ms; 20000 ms allows up to 50 probes, and each probe can itself wait 1.2
        // s, so real time can be longer.
        for (int i = 0; i < ms; i += 400)
        {
            if (IsUp()) return true;
            // Stops early if the child has already died, instead of waiting out the full timeout.
            if (server != null && server.HasExited) return false;
            Thread.Sleep(400);
        }
        return false;
    }

    static void OpenPage()
    {
        // Shell execute hands the URL to the default browser.
        try { Process.Start(new ProcessStartInfo(BaseUrl()) { UseShellExecute = true }); } catch { }
    }

    static void ShowLog()
    {
        try { if (File.Exists(logPath)) Process.Start(new ProcessStartInfo("notepad.exe", "\"" + logPath + "\"") { UseShellExecute = true }); } catch { }
    }

    static void MakeTray()
    {
        tray = new NotifyIcon();
        try
        {
            string ico = Path.Combine(appDir, "quarera.ico");
            // Falls back to the stock application icon if the file is missing or cannot be read.
            tray.Icon = File.Exists(ico) ? new System.Drawing.Icon(ico) : System.Drawing.SystemIcons.Application;
        }
        catch { tray.Icon = System.Drawing.SystemIcons.Application; }
        tray.Text = "VALLANIA";
        tray.Visible = true;
        ContextMenuStrip m = new ContextMenuStrip();
        m.Items.Add("打开界面", null, delegate { OpenPage(); });
        m.Items.Add("打开日志", null, delegate { ShowLog(); });
        m.Items.Add(new ToolStripSeparator());
        // Exit ends Application.Run in Main, which then calls Shutdown.
        m.Items.Add("退出破军AI", null, delegate { Application.Exit(); });
        tray.ContextMenuStrip = m;
        tray.DoubleClick += delegate { OpenPage(); };
    }

    static void Shutdown()
    {
        try
        {
            if (server != null && !server.HasExited)
            {
                // 把整棵子进程树带走（node 自己可能再拉子进程）
                Process.Start(new ProcessStartInfo("taskkill", "/PID " + server.Id + " /T /F") { UseShellExecute = false, CreateNoWindow = true });
                // Waits up to 4 s so the child is gone before the tray icon is removed.
                server.WaitForExit(4000);
            }
        }
        catch { }
        try { if (tray != null) { tray.Visible = false; tray.Dispose(); } } catch { }
    }
}
