/*
 * Drives a scripted smoke run: opens free ride on a route, injects fake rider looks and world
 * messages into the bridge client, logs reports at 1 s and 9 s, hides active canvases and saves a
 * screenshot before quitting. The world message is re-sent every 0.1 s so the riders stay present
 * through the capture.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using GarvoRia.Core;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace GarvoRia
{
    public partial class SmokeRunner : MonoBehaviour
    {
        IEnumerator LookShotRoutine()
        {
            // Gives the scene time to create its managers before the lookups below.
            yield return new WaitForSeconds(3f);
            var rides = UnityEngine.Object.FindFirstObjectByType<RouteManager>();
            var bridge = UnityEngine.Object.FindFirstObjectByType<BridgeClient>(FindObjectsInactive.Include);
            // Without either object there is nothing to drive, so the run exits with code 1.
            if (rides == null || bridge == null)
            {
                Debug.LogError("[lookshot] brak RouteManagera/mostka");
                Application.Quit(1);
                yield break;
            }
            var menu = UnityEngine.Object.FindFirstObjectByType<MainMenuController>(FindObjectsInactive.Include);
            if (menu != null)
                menu.UiFreeRide();
            yield return new WaitForSeconds(1.5f);
            // Prefers the route with id "malbork"; a null id array or a missing id both fall back
            // to index 0.
            int li = rides.routeIds != null ? Array.IndexOf(rides.routeIds, "malbork") : -1;
            if (li < 0)
                li = 0;
            yield return SelectWait(rides, li, 60f);
            yield return new WaitForSeconds(2f);
            // Rider placement starts from the local rider's visual distance, or 0 when there is no
            // rider.
            float z = rides.rider != null ? rides.rider.VisualDistance : 0f;
            const string looks =
                "{\"type\":\"looks\",\"looks\":[" +
                "{\"id\":901,\"look\":{\"suit\":\"remote:1788681625-3202\"," +
                "\"suitUrl\":\"https://cdn.example/wp-content/uploads/2026/09/lotto.png\"," +
                "\"skin\":\"tint:3\",\"helmet\":\"road\",\"plec\":\"K\"}}," +
                "{\"id\":903,\"look\":{\"suit\":\"remote:lookshot-903\"," +
                "\"suitUrl\":\"https://cdn.example/wp-content/uploads/2026/09/goral.png\"," +
                "\"skin\":\"tint:1\",\"helmet\":\"tt\"}}," +
                "{\"id\":904,\"look\":{\"suit\":\"remote:666\"," +
                "\"suitUrl\":\"https://evil.example/x.png\"}}]}";
            // Backslashes are escaped before quotes, so the looks JSON fits as a string value in
            // the envelope; the reverse order would double the backslashes added for quotes.
            bridge.InjectLocal(
                "{\"type\":\"worldmsg\",\"json\":\"" +
                looks.Replace("\\", "\\\\").Replace("\"", "\\\"") +
                "\"}");
            // Each Arc call gets z by reference, so any change it makes carries into the next
            // call.
            string world =
                "{\"type\":\"world\",\"riders\":[" +
                Arc(901, "LOTTO SZOSOWY", 4f, ref z) + "," +
                Arc(902, "BEZ STROJU", 6.5f, ref z) + "," +
                Arc(903, "GORAL TT", 9f, ref z) + "," +
                Arc(904, "ADRES SPOZA LIGI", 11.5f, ref z) +
                "],\"total\":5}";
            float t0 = Time.realtimeSinceStartup;
            bool midShot = false;
            // Sends world about 90 times; the first report fires once, on the first pass past 1 s.
            while (Time.realtimeSinceStartup - t0 < 9f)
            {
                bridge.InjectLocal(world);
                if (!midShot && Time.realtimeSinceStartup - t0 > 1f)
                {
                    midShot = true;
                    LookShotReport("po 1 s");
                }
                yield return new WaitForSeconds(0.1f);
            }
            LookShotReport("po 9 s");
            foreach (var cv in FindObjectsByType<Canvas>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                cv.enabled = false;
            // One frame lets the hidden canvases leave the image before capture.
            yield return null;
            string shotPath = Path.Combine(Application.persistentDataPath, "lookshot.png");
            ScreenCapture.CaptureScreenshot(shotPath);
            Debug.Log("[lookshot] zrzut -> " + shotPath);
            // Keeps the riders fed for another second while the capture is written, then exits
            // with code 0.
            for (int i = 0; i < 10; i++)
            {
                bridge.InjectLocal(world);
                yield return new WaitForSeconds(0.1f);
            }
            Application.Quit(0);
        }
    }
}
