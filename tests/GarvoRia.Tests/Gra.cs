using System.Net.Sockets;
using GarvoRia.Player;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace GarvoRia.Tests
{
    // The game as the Player runs it: the Panel stand-in in-process on a copy of its data, the Player's scene,
    // frames stepped by the stand-in's loop, and the Player's own input lines (screen, tap, type, key).
    public static class Gra
    {
        public static readonly int Port = int.Parse(Environment.GetEnvironmentVariable("GARVORIA_TEST_PORT") ?? "7391");
        // The Panel's copy of its data; a test that reads it before its first game starts one.
        public static string PanelData { get { if (!panel) Start(); return panelData; } }
        static string panelData;
        static bool panel;
        static StreamWriter panelIn;

        // A line on the Panel's standard input (e.g. "treadmill 8").
        public static void Panel(string line) => panelIn.WriteLine(line);

        // What the Panel printed on its standard output: it writes from its own threads, Do takes the Player's lines on the test's.
        static readonly StringWriter panelOut = new();
        [ThreadStatic] static StringWriter playerOut;
        public static string PanelOut() { lock (panelOut) return panelOut.ToString(); }
        sealed class Wyjscie : TextWriter
        {
            public override System.Text.Encoding Encoding => System.Text.Encoding.UTF8;
            public override void Write(char c) { var w = playerOut ?? panelOut; lock (w) w.Write(c); }
        }

        // dane: files the player put in the game's data folder before the start (e.g. menu2.txt).
        public static void Start(Action<string> dane = null)
        {
            var dir = Directory.CreateTempSubdirectory("garvoria-test-").FullName;
            if (!panel)
            {
                StartPanel();
                Application.SetPaths(dir, AppContext.BaseDirectory);   // the statics' first values read an empty PlayerPrefs
                PlayerHost.Statics(PlayerScene.Game, typeof(GarvoRia.Core.Gears).Assembly, typeof(GarvoRia.Events.StartGrid).Assembly);
            }
            Panel("reset");   // no ride or device left on the Panel by the last game
            Environment.SetEnvironmentVariable("WEB_HOST_REDIRECT", "http://127.0.0.1:" + Port);
            PlayerHost.Reset();   // a fresh game, as a new Player process
            Application.SetPaths(dir, AppContext.BaseDirectory);
            dane?.Invoke(dir);
            PlayerScene.Load();
            UnityEngine.Object.FindFirstObjectByType<BridgeClient>().url = $"ws://127.0.0.1:{Port}/mostek";
        }

        static void StartPanel()
        {
            panel = true;
            var src = Repo("stubs/Panel/data");
            panelData = Directory.CreateTempSubdirectory("garvoria-panel-").FullName;
            foreach (var f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
            {
                var to = Path.Combine(panelData, Path.GetRelativePath(src, f));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to);
            }
            var pipe = new System.IO.Pipes.AnonymousPipeServerStream(System.IO.Pipes.PipeDirection.Out);
            Console.SetIn(new StreamReader(new System.IO.Pipes.AnonymousPipeClientStream(System.IO.Pipes.PipeDirection.In, pipe.ClientSafePipeHandle)));
            panelIn = new StreamWriter(pipe) { AutoFlush = true };
            Console.SetOut(new Wyjscie());
            var main = System.Reflection.Assembly.Load("Panel").EntryPoint;
            new Thread(() => main.Invoke(null, new object[] { new[] { "--port", Port.ToString(), "--data", panelData } })) { IsBackground = true }.Start();
            for (int i = 0; i < 200; i++)
            {
                try { using (new TcpClient("127.0.0.1", Port)) return; } catch (SocketException) { Thread.Sleep(50); }
            }
            throw new InvalidOperationException("the Panel stand-in did not start");
        }

        public static string Repo(string rel)
        {
            for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
                if (File.Exists(Path.Combine(d.FullName, "GarvoRia.sln"))) return Path.Combine(d.FullName, rel);
            throw new DirectoryNotFoundException(rel);
        }

        public static void Frames(int n) { for (int i = 0; i < n; i++) PlayerHost.Frame(1f / 30f); }

        // A frame paced to real time, as the Player paces them: the game's clock keeps up with the Panel's.
        static readonly System.Diagnostics.Stopwatch zegar = System.Diagnostics.Stopwatch.StartNew();
        static double gra;
        static void Klatka()
        {
            double teraz = zegar.Elapsed.TotalSeconds;
            gra = Math.Max(gra + 1.0 / 30, teraz - 0.1);
            if (gra > teraz) Thread.Sleep(TimeSpan.FromSeconds(gra - teraz));
            PlayerHost.Frame(1f / 30f);
        }

        // Frames until the condition holds, or the time (real seconds) runs out; replies from the Panel come in real time.
        public static bool Until(Func<bool> cond, float seconds = 15f)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            while (sw.Elapsed.TotalSeconds < seconds)
            {
                if (cond()) return true;
                Klatka();
                Thread.Sleep(3);
            }
            return cond();
        }

        // One of the Player's input lines, and what it printed.
        public static string Do(string line)
        {
            // A tap waits, as a user does, until the fader's black screen no longer takes clicks.
            if (line.StartsWith("tap ")) Until(() => GameObject.Find("ScreenFader/Black")?.GetComponent<UnityEngine.UI.Image>().raycastTarget != true, 5f);
            var w = playerOut = new StringWriter();
            try { GarvoRia.Player.Program.Execute(line); } finally { playerOut = null; }
            Klatka(); Klatka();
            return w.ToString();
        }

        public static bool Shows(string text, float seconds = 15f) => Until(() => Do("screen").Contains(text), seconds);

        // Through the sign-in gate with the Panel's demo account, to the main menu.
        public static void SignIn(string login = "jan", string pass = "rower123")
        {
            if (!Shows("ZALOGUJ") && !Shows("WEJDŹ", 1f)) throw new Xunit.Sdk.XunitException("no sign-in gate:\n" + Do("screen"));
            if (Shows("TO NIE JA", 2f)) Do("tap BtnNotMe");   // the Panel remembers the last account
            Do("type EmailInput " + login); Do("type PassInput " + pass); Do("tap BtnEnter");
            if (!Until(() => LoginGate.Current.Unlocked) || !Shows("JADĘ")) throw new Xunit.Sdk.XunitException("not signed in:\n" + Do("screen"));
            Do("tap JADĘ");
            if (Shows("GOTOWE", 2f)) Do("tap GOTOWE");
        }
    }
}
