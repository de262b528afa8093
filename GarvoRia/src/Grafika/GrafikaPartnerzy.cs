/*
 * Downloads the partner strip images as textures in the background and keeps them in memory by
 * URL, so the poster code can read them later without going to the network. Przygotuj starts
 * downloads for the dark and light URLs. Tekstura only reads the cache and returns null until a
 * download has finished. The cache and the in-flight set are shared static state for both methods.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace GarvoRia.Grafika
{
    // Tekstury pasków partnerów (jasny/ciemny) do wbudowania w grafikę.
    public static class GrafikaPartnerzy
    {
        static readonly Dictionary<string, Texture2D> gotowe = new Dictionary<string, Texture2D>();
        /// <summary>
        /// URLs whose request is still running, so a second Przygotuj call does not start a
        /// duplicate download. The callback removes the URL on success and on failure alike. A
        /// failed URL is not added to gotowe, so a later call tries it again.
        /// </summary>
        static readonly HashSet<string> wToku = new HashSet<string>();

        // Pobiera oba paski (raz na adres, trzymane w pamięci) — gdy już ściągnięte, bez sieci.
        public static void Przygotuj(EvPartnerzyDto p)
        {
            if (p == null || !p.Jest) return;
            Pobierz(p.ciemne);
            Pobierz(p.jasne);
        }

        // Tekstura paska danego adresu — null gdy nie ściągnięta.
        public static Texture2D Tekstura(string url)
        {
            Texture2D t;
            return !string.IsNullOrEmpty(url) && gotowe.TryGetValue(url, out t) ? t : null;
        }

        static void Pobierz(string url)
        {
            if (string.IsNullOrEmpty(url) || gotowe.ContainsKey(url) || wToku.Contains(url)) return;
            wToku.Add(url);
            // nonReadable keeps the texture GPU-only; it is used only for drawing here.
            UnityWebRequest req = UnityWebRequestTexture.GetTexture(url, nonReadable: true);
            req.SendWebRequest().completed += _ =>
            {
                wToku.Remove(url);
                if (req.result == UnityWebRequest.Result.Success)
                {
                    Texture2D t = DownloadHandlerTexture.GetContent(req);
                    if (t != null)
                    {
                        t.name = "partnerzy";
                        t.wrapMode = TextureWrapMode.Clamp;
                        gotowe[url] = t;
                    }
                }
                else Debug.LogWarning("[grafika] pasek partnerów: " + req.error + " (" + url + ")");
                // The request is disposed only inside the completion callback, after its content
                // has been read.
                req.Dispose();
            };
        }
    }
}
