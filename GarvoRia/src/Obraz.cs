/*
 * Configures image quality for a URP camera: dithering, the choice between MSAA, TAA and STP, TAA
 * parameters, the upscaling filter, and an optional depth-of-field and vignette volume. Settings
 * come from key=value pairs after Flaga on the command line, parsed once on first use and read
 * through V with a default for each key. Zastosuj applies them to the given pipeline asset and
 * camera data and then calls Proba, which keeps a single global volume across scenes. Shared
 * static state holds the parsed values, the off flag, the asset's original upscaling filter and
 * the volume. Zastosuj logs its summary only when it changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace GarvoRia
{
    /// <summary>Potok obrazu: dithering, wygładzanie (MSAA, TAA, STP) i próba głębi ostrości z winietą.</summary>
    public static class Obraz
    {
        /// <summary>Stroiki obrazu z linii poleceń ("-garvoria-obraz", pary klucz=wartość po przecinku):
        /// off, aa (0/1/2), chip (próg tieru), dither, taaJakosc, taaOstrosc, taaHistoria, taaDrganie,
        /// dof, dofOd, dofDo, dofR, dofHQ, winieta, winietaM.</summary>
        public const string Flaga = "-garvoria-obraz";
        /// <summary>
        /// Stays null when the flag is absent, has no value, or is "off", so V returns its
        /// defaults.
        /// </summary>
        private static Dictionary<string, float> cli; private static bool parsed;
        private static bool off;
        /// <summary>
        /// Upscaling filter the asset had before the first Zastosuj; TAA and MSAA put it back after
        /// STP.
        /// </summary>
        private static UpscalingFilterSelection filtrBazowy; private static bool filtrZlapany;
        private static Volume volProba; private static VolumeProfile profProba;
        private static string ostatni = "";

        private static void Cli()
        {
            // Parsing runs once per process, so later calls reuse the first result.
            if (parsed) return;
            parsed = true;
            // When RealizmObrazu.Wlaczony is false, off is set and the command line is never read.
            if (!RealizmObrazu.Wlaczony) { off = true; return; }
            string[] a = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(a, Flaga);
            // The flag needs a following argument; as the last argument it is ignored.
            if (i < 0 || i + 1 >= a.Length) return;
            if (a[i + 1] == "off")
            {
                off = true;
                Debug.Log("[obraz] -garvoria-obraz off (MSAA + SMAA, bez ditheringu)");
                return;
            }
            cli = new Dictionary<string, float>();
            // Example: "aa=1,dither=0,taaJakosc=x" stores aa=1 and dither=0; the x fails to parse
            // and is dropped.
            foreach (string para in a[i + 1].Split(','))
            {
                string[] kv = para.Split('=');
                if (kv.Length == 2 && float.TryParse(kv[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var f))
                    cli[kv[0].Trim()] = f;
            }
            Debug.Log("[obraz] -garvoria-obraz " + a[i + 1] + $" (kluczy: {cli.Count})");
        }

        private static float V(string klucz, float d)
        {
            Cli();
            return cli != null && cli.TryGetValue(klucz, out var v) ? v : d;
        }

        /// <summary>0 = MSAA, 1 = TAA, 2 = STP.</summary>
        public static int Tryb(int chip)
        {
            Cli();
            // With the default threshold of 1, chip 0 always gets MSAA, as do off and mobile.
            if (off || BramevelPlatforma.Mobilna || chip < (int)V("chip", 1f)) return 0;
            // Rounded and clamped: aa=1.6 gives 2 (STP), and aa=5 also gives 2.
            return Mathf.Clamp(Mathf.RoundToInt(V("aa", 0f)), 0, 2);
        }

        public static void Zastosuj(UniversalRenderPipelineAsset rp, UniversalAdditionalCameraData ucd, int chip)
        {
            Cli();
            if (rp == null || ucd == null || BramevelPlatforma.Mobilna) return;
            // Captured before anything here changes the filter, so restoring returns the asset's
            // own value.
            if (!filtrZlapany) { filtrBazowy = rp.upscalingFilter; filtrZlapany = true; }
            ucd.dithering = !off && chip != 0 && V("dither", 1f) > 0.5f;
            int aa = Tryb(chip);
            // The MSAA branch leaves the sample count and antialiasing mode untouched and only
            // restores the filter.
            if (aa == 0) { if (rp.upscalingFilter != filtrBazowy) rp.upscalingFilter = filtrBazowy; }
            else
            {
                rp.msaaSampleCount = 1;
                ucd.antialiasing = AntialiasingMode.TemporalAntiAliasing;
                // The ref local writes the TAA settings straight into ucd rather than into a copy.
                ref var taa = ref ucd.taaSettings;
                taa.quality = (TemporalAAQuality)Mathf.Clamp(Mathf.RoundToInt(V("taaJakosc", 3f)), 0, 4);
                taa.contrastAdaptiveSharpening = Mathf.Clamp01(V("taaOstrosc", 0.45f));
                // Example: taaHistoria=1 is clamped to 0.98 and 0.2 to 0.5.
                taa.baseBlendFactor = Mathf.Clamp(V("taaHistoria", 0.9f), 0.5f, 0.98f);
                taa.jitterScale = Mathf.Clamp01(V("taaDrganie", 1f));
                // TAA (1) keeps the base filter, so switching back from STP restores it.
                var filtr = aa == 2 ? UpscalingFilterSelection.STP : filtrBazowy;
                if (rp.upscalingFilter != filtr) rp.upscalingFilter = filtr;
            }
            Proba(ucd, chip);
            string opis = aa == 1 ? "TAA"
                : aa == 0 ? "MSAA " + rp.msaaSampleCount + " + " + ucd.antialiasing
                : "STP";
            string log = string.Format("chip {0}: dithering {1}, wygładzanie {2}",
                chip, ucd.dithering ? "tak" : "nie", opis);
            log += string.Format(", skala {0:F2}, filtr {1}", rp.renderScale, rp.upscalingFilter);
            // Comparing with the previous line stops repeated calls with the same settings from
            // flooding the log.
            if (log != ostatni) { ostatni = log; Debug.Log("[obraz] " + log + (cli != null ? string.Format(" [CLI {0}]", cli.Count) : "")); }
        }

        /// <summary>Próba: głębia ostrości i winieta w globalnym wolumenie; wyłączona, gdy nie zamówiona.</summary>
        private static void Proba(UniversalAdditionalCameraData ucd, int chip)
        {
            // DoF is off by default, and a negative winieta means the vignette is left alone.
            bool dof = V("dof", 0f) > 0.5f;
            float winieta = V("winieta", -1f);
            // Off, chip 0, or no request disables the volume but keeps it for later.
            bool wlacz = !off && chip != 0 && (dof || winieta >= 0f);
            if (!wlacz)
            {
                if (volProba != null) volProba.enabled = false;
                return;
            }
            if (volProba == null)
            {
                var go = new GameObject("ObrazProba");
                // Created once and kept across scene loads, so later calls reuse the same volume.
                UnityEngine.Object.DontDestroyOnLoad(go);
                volProba = go.AddComponent<Volume>();
                volProba.isGlobal = true;
                // A higher priority lets these overrides win over lower-priority global volumes.
                volProba.priority = 60f;
                profProba = ScriptableObject.CreateInstance<VolumeProfile>();
                volProba.sharedProfile = profProba;
            }
            volProba.enabled = true;
            // Each override component is added once and reused; active follows the current
            // request.
            if (!profProba.TryGet<DepthOfField>(out var glebia)) glebia = profProba.Add<DepthOfField>(false);
            glebia.active = dof;
            if (dof)
            {
                // Example: dofOd=0 becomes 1; with dofOd=40 and dofDo=20 the end becomes 50,
                // keeping at least 10 m of range.
                float od = Mathf.Max(1f, V("dofOd", 40f));
                glebia.mode.Override(DepthOfFieldMode.Gaussian);
                glebia.gaussianStart.Override(od);
                glebia.gaussianEnd.Override(Mathf.Max(od + 10f, V("dofDo", 260f)));
                glebia.gaussianMaxRadius.Override(Mathf.Clamp(V("dofR", 1f), 0.5f, 1.5f));
                glebia.highQualitySampling.Override(V("dofHQ", 1f) > 0.5f);
            }
            if (!profProba.TryGet<Vignette>(out var vin)) vin = profProba.Add<Vignette>(false);
            // An inactive vignette leaves the value from other volumes in effect, which the log
            // calls the route profile.
            vin.active = winieta >= 0f;
            if (winieta >= 0f)
            {
                // Intensity is capped at 0.6, so winieta=1 applies 0.6.
                vin.intensity.Override(Mathf.Clamp(winieta, 0f, 0.6f));
                vin.smoothness.Override(Mathf.Clamp(V("winietaM", 0.45f), 0.05f, 1f));
            }
            // Unlike the summary in Zastosuj, this line is logged on every call that gets this
            // far.
            Debug.Log("[obraz] próba: głębia ostrości "
                + (dof ? string.Format("{0:F0}–{1:F0} m, promień {2:F2}", glebia.gaussianStart.value, glebia.gaussianEnd.value, glebia.gaussianMaxRadius.value) : "wył.")
                + ", winieta " + (winieta >= 0f ? winieta.ToString("F2", CultureInfo.InvariantCulture) : "z profilu trasy"));
        }
    }
}
