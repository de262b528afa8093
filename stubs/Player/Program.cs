// Stand-in for Unity's player: runs the game headless, paced to real time, and takes screen/tap/type/scroll/key/wait/quit lines on stdin.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace GarvoRia.Player
{
    public static class Program
    {
        const float Fps = 30f;

        public static int Main()
        {
            // The game reads its own -garvoria-... flags from Environment.GetCommandLineArgs.
            string data = Environment.GetEnvironmentVariable("PLAYER_DATA");
            Application.SetPaths(string.IsNullOrEmpty(data) ? Path.Combine(Path.GetTempPath(), "GarvoRia-player") : Path.GetFullPath(data), AppContext.BaseDirectory);
            PlayerScene.Load();
            // The bridge follows WEB_HOST_REDIRECT to the Panel stand-in (its WebSocket on the same port).
            string redirect = Environment.GetEnvironmentVariable("WEB_HOST_REDIRECT");
            if (!string.IsNullOrEmpty(redirect)) UnityEngine.Object.FindFirstObjectByType<GarvoRia.BridgeClient>().url = "ws" + redirect.TrimEnd('/').Substring(4) + "/mostek";
            new Thread(ReadCommands) { IsBackground = true }.Start();
            var clock = Stopwatch.StartNew();
            long frame = 0;
            while (!PlayerHost.QuitRequested)
            {
                // Each frame advances the game by a fixed 1/30 second, however long it really
                // took, unlike Unity's player, whose Time.deltaTime follows the measured frame
                // time. When frames fall behind the real clock, no sleep is taken, so the frames
                // run back to back until they catch up.
                PlayerHost.Frame(1f / Fps);
                frame++;
                int ms = (int)(frame * 1000 / Fps - clock.ElapsedMilliseconds);
                if (ms > 0) Thread.Sleep(ms);
            }
            PlayerHost.Frame(1f / Fps);  // OnApplicationQuit and the last Destroy calls
            Console.Out.Flush();
            return PlayerHost.ExitCode;
        }

        // One line at a time, each run on the frame loop; the next one is read two frames later.
        static void ReadCommands()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0) continue;
                if (line.StartsWith("wait ")) { Thread.Sleep((int)(1000 * float.Parse(line.Substring(5), System.Globalization.CultureInfo.InvariantCulture))); continue; }
                var done = new ManualResetEventSlim();
                int f = 0;
                PlayerHost.Post(() => { try { Execute(line); } catch (Exception e) { Console.WriteLine("! " + e.Message); } f = Time.frameCount; done.Set(); });
                done.Wait();
                while (Time.frameCount < f + 2 && !PlayerHost.QuitRequested) Thread.Sleep(5);
                Console.Out.Flush();
            }
        }

        public static void Execute(string line)
        {
            int sp = line.IndexOf(' ');
            string cmd = sp < 0 ? line : line.Substring(0, sp), arg = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            switch (cmd)
            {
                case "screen": PrintScreen(); break;
                case "tap":
                    var go = FindTarget(arg);
                    if (go == null) { Console.WriteLine("! nothing on the screen matches: " + arg); break; }
                    var at = UiHost.ScreenCenter((RectTransform)go.transform);
                    var hit = UiHost.Raycast(at);
                    Console.WriteLine("tap " + PathOf(go) + (Reaches(go) ? "" : " (covered by " + (hit != null ? PathOf(hit) : "nothing") + ")"));
                    UiHost.Click(at);
                    break;
                case "type":
                    int s2 = arg.IndexOf(' ');
                    var target = FindTarget(s2 < 0 ? arg : arg.Substring(0, s2));
                    var field = target != null ? target.GetComponentInParent<TMP_InputField>() ?? target.GetComponentInChildren<TMP_InputField>() : null;
                    if (field == null) { Console.WriteLine("! no input field: " + arg); break; }
                    field.text = "";
                    UiHost.Type(field, s2 < 0 ? "" : arg.Substring(s2 + 1), false);
                    break;
                case "scroll":   // a mouse wheel over the object: N notches, up (away) when positive
                    int s3 = arg.LastIndexOf(' ');
                    var over = s3 < 0 ? null : FindTarget(arg.Substring(0, s3));
                    if (over == null || !float.TryParse(arg.Substring(s3 + 1), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float n))
                    { Console.WriteLine("! scroll PATH N: nothing on the screen matches " + arg); break; }
                    UiHost.Scroll(UiHost.ScreenCenter((RectTransform)over.transform), n);
                    break;
                case "key":
                    var pad = PadButton(arg);
                    if (pad != null) { InputHost.Press(pad); InputHost.Release(pad); }
                    else if (Enum.TryParse<Key>(arg, true, out var k) || Enum.TryParse(arg + "Arrow", true, out k)) InputHost.Tap(k);
                    else Console.WriteLine("! no such key: " + arg);
                    break;
                case "quit": Application.Quit(); break;
                default: Console.WriteLine("! commands: screen, tap TEXT-OR-PATH, type PATH TEXT, scroll PATH N, key NAME, wait SECONDS, quit"); break;
            }
        }

        // A gamepad's D-pad (PadUp, PadDown, PadLeft, PadRight) or button (PadSouth, PadEast, PadWest, PadNorth, PadStart,
        // PadSelect); the pad is plugged in at its first press.
        static UnityEngine.InputSystem.Controls.ButtonControl PadButton(string name)
        {
            var pick = new Dictionary<string, Func<Gamepad, UnityEngine.InputSystem.Controls.ButtonControl>>(StringComparer.OrdinalIgnoreCase)
            {
                ["PadUp"] = g => g.dpad.up, ["PadDown"] = g => g.dpad.down, ["PadLeft"] = g => g.dpad.left, ["PadRight"] = g => g.dpad.right,
                ["PadSouth"] = g => g.buttonSouth, ["PadEast"] = g => g.buttonEast, ["PadWest"] = g => g.buttonWest,
                ["PadNorth"] = g => g.buttonNorth, ["PadStart"] = g => g.startButton, ["PadSelect"] = g => g.selectButton,
            };
            return pick.TryGetValue(name, out var f) ? f(Gamepad.current ?? InputHost.AddGamepad("Gamepad")) : null;
        }

        // Visible objects in drawing order: canvases by sorting order, then the hierarchy.
        static IEnumerable<GameObject> Visible()
        {
            var canvases = PlayerHost.AllObjects().Select(g => g.GetComponent<Canvas>())
                .Where(c => c != null && c.isRootCanvas && c.isActiveAndEnabled).OrderBy(c => c.sortingOrder);
            foreach (var c in canvases)
                foreach (var go in Walk(c.transform)) yield return go;
        }

        static IEnumerable<GameObject> Walk(Transform t)
        {
            if (!t.gameObject.activeInHierarchy) yield break;
            var cv = t.GetComponent<Canvas>();
            var grp = t.GetComponent<CanvasGroup>();
            if ((cv != null && !cv.enabled) || (grp != null && grp.enabled && grp.alpha <= 0.01f)) yield break;
            yield return t.gameObject;
            for (int i = 0; i < t.childCount; i++)
                foreach (var g in Walk(t.GetChild(i))) yield return g;
        }

        static string TextOf(GameObject go)
        {
            var t = go.GetComponent<TMP_Text>();
            // As drawn: through the text's preprocessor (the game's language switch renders through it).
            string s = t == null ? null : t.textPreprocessor != null ? t.textPreprocessor.PreprocessText(t.text ?? "") : t.text;
            return t != null && t.enabled && t.color.a > 0.01f ? Regex.Replace(s ?? "", "<[^>]*>", "").Replace("\n", " ").Trim() : "";
        }

        static string PathOf(GameObject go)
        {
            var s = go.name;
            for (var t = go.transform.parent; t != null; t = t.parent) s = t.name + "/" + s;
            return s;
        }

        static void PrintScreen()
        {
            foreach (var go in Visible())
            {
                var g = go.GetComponent<Graphic>();
                string text = TextOf(go);
                bool target = g != null && g.enabled && g.raycastTarget;
                if (text.Length == 0 && !target) continue;
                string kind = go.GetComponent<TMP_InputField>() != null ? "input" : go.GetComponent<Toggle>() != null ? "toggle"
                    : go.GetComponent<Slider>() != null ? "slider" : go.GetComponent<Button>() != null ? "button"
                    : go.GetComponent<TMP_Text>() != null ? "text" : go.GetComponent<Selectable>() != null ? "selectable" : "image";
                string state = go.GetComponent<Toggle>() is Toggle tg ? " [" + (tg.isOn ? "on" : "off") + "]"
                    : go.GetComponent<Slider>() is Slider sl ? " [" + sl.value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "]"
                    : go.GetComponent<TMP_InputField>() is TMP_InputField f ? " [" + f.text + "]" : "";
                Console.WriteLine(PathOf(go) + " | " + kind + (text.Length > 0 ? " | " + text : "") + state);
            }
            Console.WriteLine(".");
        }

        // By path (whole or its end), else by visible text (whole, then part); the one a tap at its centre reaches first.
        static GameObject FindTarget(string q)
        {
            var all = Visible().Where(g => g.transform is RectTransform).ToList();
            var found = all.Where(g => PathOf(g) == q || PathOf(g).EndsWith("/" + q)).ToList();
            if (found.Count == 0) found = all.Where(g => string.Equals(TextOf(g), q, StringComparison.OrdinalIgnoreCase)).ToList();
            if (found.Count == 0) found = all.Where(g => TextOf(g).IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            found.Reverse();  // topmost first
            return found.FirstOrDefault(g => Reaches(g)) ?? found.FirstOrDefault();
        }

        static bool Reaches(GameObject g)
        {
            var hit = UiHost.Raycast(UiHost.ScreenCenter((RectTransform)g.transform));
            return hit != null && (hit == g || hit.transform.IsChildOf(g.transform) || g.transform.IsChildOf(hit.transform));
        }
    }
}
