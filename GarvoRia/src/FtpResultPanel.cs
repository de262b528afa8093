/*
 * Displays one FTP test result and lets the rider store it. ShowOutcome fills the card from an
 * FtpOutcome, with text that depends on the ramp or 20-minute protocol and on validity. It also
 * compares the new value with the stored one and brings the panel to the front. UiApply writes the
 * value to PlayerPrefs, sends it with the stored weight through the bridge, and posts a change
 * message. The applied flag limits this to one apply per shown outcome. UiClose only hides the
 * panel.
 */
using GarvoRia.Ftp;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    public class FtpResultPanel : MonoBehaviour
    {
        public BridgeClient bridge;
        public GameObject panel;
        public TMP_Text ftpBig;
        public TMP_Text subText;
        public TMP_Text altText;
        public TMP_Text deltaText;
        public TMP_Text applyLabel;
        public Button applyBtn;

        private FtpOutcome outcome;
        /// <summary>
        /// Reset by every ShowOutcome and set by UiApply, so repeated presses store and send the
        /// value only once.
        /// </summary>
        private bool applied;
        // Etykieta karty zależy od protokołu testu (FtpOutcome.Ramp):
        // klasyczny → 95 % średniej z 20 min, rampa → 75 % najlepszej minuty.
        private TMP_Text ftpLabel;
        public void ShowOutcome(FtpOutcome o)
        {
            outcome = o;
            applied = false;
            // The outcome is kept even when the panel is missing. UiApply can then still store a
            // valid result.
            if (panel == null || o == null) return;

            bool ramp = o.Ramp;
            // The label is looked up lazily and cached. The lookup is retried on later calls while
            // it is still not found.
            if (ftpLabel == null)
            {
                var t = panel.transform.Find("Card/FtpLabel");
                ftpLabel = t != null ? t.GetComponent<TMP_Text>() : null;
            }
            if (ftpLabel != null)
                ftpLabel.text = ramp ? "TWOJE FTP (75% NAJLEPSZEJ MINUTY)"
                                     : "TWOJE FTP (95% ŚREDNIEJ Z 20 MINUT)";

            if (ftpBig != null)
                ftpBig.text = o.valid ? o.ftpW + " W" : "—";
            if (subText != null)
            {
                if (o.valid)
                    subText.text = ramp
                        ? string.Format("NAJLEPSZA 1 MIN: {0} W · {1} MIN RAMPY · OSTATNI PRÓG {2} W", o.best1MinW, o.minutes, o.lastStepW) + (o.protocol == FtpProtocol.RampLite ? " · LITE" : "")
                        : string.Format("ŚREDNIA Z 20 MINUT: {0} W · CAŁE 20 MINUT PRZEJECHANE", o.avg20W);
                else
                    subText.text = ramp
                        ? "TEST NIEWAŻNY — MNIEJ NIŻ 3 PEŁNE MINUTY RAMPY"
                        : string.Format("TEST NIEWAŻNY — PRZERWANY PRZED KOŃCEM 20 MINUT ({0} MIN Z 20)", o.minutes);
            }
            if (altText != null)
                altText.text = !o.valid ? "" :
                    (ramp ? string.Format("WZÓR: FTP = 75% × {0} W = {1} W", o.best1MinW, o.ftpW)
                          : string.Format("WZÓR: FTP = 95% × {0} W = {1} W", o.avg20W, o.ftpW));
            // Porównanie z poprzednim FTP (zmiana [W] i [%]) bez zmiany logiki zapisu
            float przed = PlayerPrefs.GetFloat("bramevel.ftp", 0f);
            if (deltaText != null)
            {
                // A previous value under 50 W, including the default of 0, counts as none, so no
                // comparison is shown.
                if (!o.valid || przed < 50f)
                    deltaText.text = "";
                else
                {
                    // The difference is against the rounded previous value. With 250 W before and
                    // 262 W now, d is 12 and pct is 4.8, giving +12 W (+4.8%).
                    int d = o.ftpW - Mathf.RoundToInt(przed);
                    float pct = przed > 0f ? d * 100f / przed : 0f;
                    deltaText.text = d >= 0
                        ? string.Format("POPRZEDNIE FTP: {0:0} W · <color=#CAF603>+{1} W (+{2:0.#}%)</color>", przed, d, pct)
                        : string.Format("POPRZEDNIE FTP: {0:0} W · <color=#FF7359>{1} W ({2:0.#}%)</color>", przed, d, pct);
                }
            }
            if (applyBtn != null) applyBtn.interactable = o.valid;
            if (applyLabel != null) applyLabel.text = o.valid ? "USTAW JAKO NOWE FTP" : "WYNIK NIEWAŻNY";
            panel.SetActive(true);
            // Moving the panel to the last sibling draws it above the other UI under the same
            // parent.
            panel.transform.SetAsLastSibling();
        }

        public void UiApply()
        {
            if (outcome == null || !outcome.valid || applied) return;
            applied = true;
            // Read before it is overwritten, so KomunikatyJazdy.NoweFtp can report the old and new
            // values.
            float poprzednie = PlayerPrefs.GetFloat("bramevel.ftp", 0f); // do komunikatu o zmianie
            PlayerPrefs.SetFloat("bramevel.ftp", outcome.ftpW);
            PlayerPrefs.Save();
            // The stored weight, with a default of 0, is sent together with the new FTP.
            if (bridge != null) bridge.SendWpSetProfile(PlayerPrefs.GetFloat("bramevel.weightKg", 0f), outcome.ftpW);
            if (applyLabel != null) applyLabel.text = "USTAWIONO";
            if (applyBtn != null) applyBtn.interactable = false;
            KomunikatyJazdy.NoweFtp(outcome.ftpW, poprzednie);
            Debug.Log("[ftp] nowe FTP zapisane: " + outcome.ftpW + " W (PlayerPrefs + konto Ligi)");
        }

        public void UiClose()
        {
            if (panel != null) panel.SetActive(false);
        }
    }
}
