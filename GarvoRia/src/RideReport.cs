/*
 * Builds and shows the report after a ride. NaTele keeps one telemetry sample per second of active
 * riding in zbior. NaWynik either chains a finished series part into the next route or passes the
 * result, summed over the parts, to Pokaz. Pokaz fills the Nowy* properties shared with
 * RaportNowy, then draws the text, the buttons and the zone chart. From the report the user makes
 * one save decision, can export a FIT file, open the ride graphic and send feedback through the
 * bridge or by mail. Bridge and event handlers are attached in OnEnable and removed in OnDisable.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using GarvoRia.Grafika;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    /// <summary>
    /// Raport po jeździe na HudCanvas: z wyniku mostka (sumy) i próbek telemetrii zebranych co sekundę
    /// jazdy — podsumowanie, wykres mocy w strefach, decyzja (ZAPISZ W LIDZE / NIE ZAPISUJ przez
    /// SendSaveDecision), eksport FIT (FitWriter), grafika z jazdy i opinia. Na mecie etapu i między
    /// trasami serii tryb „jedź dalej / zakończ”. RaportNowy rysuje nowy wygląd nad tym stanem.
    /// </summary>
    public class RideReport : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake. OnDestroy clears it only while it still points at this instance.
        /// </summary>
        public static RideReport Current { get; private set; }

        /// <summary>Sześć stref (moc względem FTP 55/75/90/105/120 % albo tempo biegu) — kolory i nazwy.</summary>
        public static readonly Color[] ZoneCol = {
            new Color32(124, 138, 165, 255), new Color32(61, 139, 235, 255), new Color32(60, 196, 107, 255),
            new Color32(242, 206, 59, 255), new Color32(242, 140, 40, 255), new Color32(229, 72, 77, 255) };
        public static readonly string[] ZoneName = { "REGENERACJA", "WYTRZYMAŁOŚĆ", "TEMPO", "PRÓG", "VO2MAX", "BEZTLENOWA" };

        public BridgeClient bridge;
        public RouteManager routes;
        public GameObject panel;
        public TMP_Text title, statusChip, xpText, uploadText, exportBtnText, feedbackHint, statsText;
        public GameObject saveBtn, closeBtn, exportBtn, continueBtn, feedbackSendBtn;
        public TMP_InputField feedbackInput;
        public RawImage timelineImg;

        /// <summary>
        /// activeInHierarchy also counts hidden parents, so a panel under an inactive canvas is not
        /// shown. NaZapis ignores upload replies in that state.
        /// </summary>
        public bool IsShown => panel != null && panel.activeInHierarchy;
        /// <summary>
        /// The sport of the shown result decides running mode. Without a result, the current
        /// discipline does.
        /// </summary>
        public bool Bieg => NowyWynik != null ? DyscyplinaGry.TrybBiegu(NowyWynik.sport) : DyscyplinaGry.Bieganie;
        public bool ZamknijWidoczny => closeBtn != null && closeBtn.activeSelf;

        public bool FeedbackBusy { get; private set; }
        public bool FeedbackDone { get; private set; }
        public bool FeedbackMailMode { get; private set; }
        public string FeedbackStatus { get; private set; } = "";
        /// <summary>
        /// Used as the input field's character limit, as the rejection bound in UiSendFeedback and
        /// as the truncation length in Decyzja.
        /// </summary>
        const int OpiniaMaks = 500;

        // Stan, który dzieli z RaportNowy.
        public BridgeMsg NowyWynik { get; private set; }
        public int NowyRodzaj { get; private set; }        // 0 wolna, 1 trening, 2 wyścig, 3 test FTP
        /// <summary>
        /// Incremented on every Pokaz after all the data is set, so readers can detect that a new
        /// report has arrived.
        /// </summary>
        public int NowyWersja { get; private set; }
        public int NowyKcal { get; private set; }
        public float[] NowyMoc { get; private set; } = new float[0];
        public float[] NowyPredkosc { get; private set; } = new float[0];
        public List<FitWriter.Sample> NowyProbki { get; private set; } = new List<FitWriter.Sample>();
        /// <summary>
        /// At least two samples are needed for the graphic. Export uses the same limit.
        /// </summary>
        public bool NowyGrafikaWlaczona => NowyProbki.Count > 1;

        // Próbki bieżącej jazdy, po jednej na sekundę czasu aktywnego.
        readonly List<FitWriter.Sample> zbior = new List<FitWriter.Sample>();
        /// <summary>
        /// startUtc restarts with each new ride. Pokaz copies it into startRaportu, so export and
        /// the graphic keep the start of the ride being shown even if a new ride begins.
        /// </summary>
        DateTime startUtc = DateTime.UtcNow, startRaportu = DateTime.UtcNow;
        /// <summary>
        /// poWyniku means a result has arrived, and the next telemetry then starts a new ride.
        /// decyzja allows one save decision per report, and meta marks a stage finish.
        /// </summary>
        bool poWyniku, decyzja, meta;
        float ostatniaV, ostatniaD;
        BridgeMsg czesci;   // seria: suma ukończonych części; następna część dokłada się do tej jazdy
        readonly List<GarvoRia.Core.KilkaTras.Podsumowanie> wynikiCzesci = new List<GarvoRia.Core.KilkaTras.Podsumowanie>();   // seria: wynik każdej części
        Texture2D wykresTex;
        OpiniaSheet arkusz;
        MainMenuController menu;

        void Awake()
        {
            Current = this;
            // RaportNowy is added only when the new menu is active and the object does not have
            // one yet.
            if (MenuNowe.Aktywne && GetComponent<RaportNowy>() == null) gameObject.AddComponent<RaportNowy>();
            // Without a panel from the scene, the view is built in code. It always starts hidden.
            if (panel == null) Zbuduj();
            panel.SetActive(false);
        }

        void OnDestroy() { if (Current == this) Current = null; }

        void OnEnable()
        {
            // Both lookups include inactive objects, so inactive bridge or route components are
            // still found.
            if (bridge == null) bridge = FindFirstObjectByType<BridgeClient>(FindObjectsInactive.Include);
            if (routes == null) routes = FindFirstObjectByType<RouteManager>(FindObjectsInactive.Include);
            // Each handler is removed before it is added, so enabling the component again never
            // subscribes twice.
            EventRun.Changed -= NaEtap; EventRun.Changed += NaEtap;
            // Without a bridge only the stage handler is attached, and no telemetry or results are
            // collected.
            if (bridge == null) return;
            bridge.OnTelemetry -= NaTele; bridge.OnTelemetry += NaTele;
            bridge.OnResult -= NaWynik; bridge.OnResult += NaWynik;
            bridge.OnWpResult -= NaZapis; bridge.OnWpResult += NaZapis;
        }

        void OnDisable()
        {
            EventRun.Changed -= NaEtap;
            if (bridge == null) return;
            bridge.OnTelemetry -= NaTele;
            bridge.OnResult -= NaWynik;
            bridge.OnWpResult -= NaZapis;
        }

        /// <summary>
        /// The menu controller is looked up once and cached.
        /// </summary>
        MainMenuController Menu => menu != null ? menu : (menu = FindFirstObjectByType<MainMenuController>(FindObjectsInactive.Include));

        // ——— zbieranie ———

        void NaTele(BridgeMsg m)
        {
            // Paused telemetry is ignored, so paused time adds no samples and cannot trigger a new
            // ride.
            if (m == null || m.paused) return;
            // Pierwsza telemetria po wyniku albo zegar cofnięty = nowa jazda (w serii: następna część, zegar i dystans dalej).
            float tPrzed = czesci != null ? czesci.timeSec : 0f;
            // A new ride starts on the first telemetry after a result, or when the clock falls
            // more than 1 s behind the last sample.
            if (poWyniku || (zbior.Count > 0 && m.t + tPrzed + 1f < zbior[zbior.Count - 1].t)) NowaJazda();
            // NowaJazda may have cleared czesci, in which case the offset drops back to zero.
            if (czesci == null) tPrzed = 0f;
            ostatniaV = m.v;
            ostatniaD = m.d;
            int s = Mathf.FloorToInt(Mathf.Max(0f, m.t + tPrzed));
            // Time is floored to whole seconds and only a later second is kept. Telemetry at 12.3
            // and 12.8 s yields one sample, at second 12.
            if (zbior.Count > 0 && s <= zbior[zbior.Count - 1].t) return;
            RoadPath p = routes != null ? routes.CurrentPath : null;
            zbior.Add(new FitWriter.Sample
            {
                t = s, power = Mathf.Max(0f, m.power), hr = m.hr > 0f ? m.hr : -1f,
                cadence = DyscyplinaGry.TrybBiegu(m.sport) && m.spm > 0f ? m.spm : Mathf.Max(0f, m.cadence),
                speed = Mathf.Max(0f, m.v), dist = m.RideD + (czesci != null ? czesci.distanceM : 0f), alt = p != null ? p.SamplePos(m.d).y : 0f,
            });
        }

        void NowaJazda()
        {
            poWyniku = false;
            // From the second series part on, the samples and the part totals are kept, so all
            // parts form one ride. Only poWyniku is cleared.
            if (czesci != null && KilkaTrasJazda.Idx > 0) return;
            czesci = null;
            zbior.Clear();
            startUtc = DateTime.UtcNow;
        }

        /// <summary>Strzał etapu: liczy się jazda od startu wyścigu, nie czekanie na linii.</summary>
        public void ResetForRaceStart() => NowaJazda();

        void NaWynik(BridgeMsg r)
        {
            if (r == null) return;
            poWyniku = true;
            // The ride end is noted at the last distance, wrapped onto the current path.
            if (routes != null && routes.CurrentPath != null) RideStart.NoteRideEnd(routes.SelectedId, routes.CurrentPath.Wrap(ostatniaD));
            // Seria to jedna jazda: wynik części dokłada się do poprzednich (raport, zapis i FIT obejmują wszystkie części).
            if (czesci == null || KilkaTrasJazda.Idx == 0) wynikiCzesci.Clear();
            wynikiCzesci.Add(new GarvoRia.Core.KilkaTras.Podsumowanie { TimeSec = r.timeSec, DistanceM = r.distanceM, AscentM = r.ascentM, Wkg = r.wkg,
                AvgW = r.avgW, MaxW = r.maxW, AvgHr = r.avgHr, MaxHr = r.maxHr, AvgCad = r.avgCadence, Completed = r.completed });
            // Summing is needed only when more than one part is recorded. A single result is used
            // as it came.
            BridgeMsg calosc = wynikiCzesci.Count > 1 ? Suma(r) : r;
            czesci = null;
            // The report gets a copy, so later telemetry cannot change the samples it shows.
            var probki = new List<FitWriter.Sample>(zbior);
            // Seria: ukończona część przechodzi w następną bez raportu.
            if (r.completed && KilkaTrasJazda.MaNastepna && !KilkaTrasJazda.Przejscie && !EventRun.Armed)
            {
                KilkaTrasJazda.DodajDoLicznika(r.timeSec, r.distanceM);
                KilkaTrasJazda.DodajWGore(r.ascentM);
                czesci = calosc;
                NastepnaTrasa();
                return;
            }
            // The kind of ride is chosen in priority order: FTP test 3, armed event 2, workout 1,
            // otherwise free ride 0.
            int rodzaj = FtpTestRun.Active ? 3 : EventRun.Armed ? 2 : WorkoutRun.Active ? 1 : 0;
            // Finish mode applies only to an armed event whose ride was completed.
            Pokaz(calosc, probki, rodzaj, EventRun.Armed && r.completed);
        }

        /// <summary>Części jednej jazdy sumą z Core (KilkaTras.Suma): średnie ważone czasem, tętno i kadencja tylko z części,
        /// które je miały; ukończenie i sport z ostatniej części.</summary>
        BridgeMsg Suma(BridgeMsg b)
        {
            var s = GarvoRia.Core.KilkaTras.Suma(wynikiCzesci);
            return new BridgeMsg
            {
                type = b.type, completed = b.completed, sport = b.sport, timeSec = s.TimeSec, distanceM = s.DistanceM, ascentM = s.AscentM,
                avgW = s.AvgW, maxW = s.MaxW, avgHr = s.AvgHr, maxHr = s.MaxHr, avgCadence = s.AvgCad, wkg = s.Wkg,
            };
        }

        void NaEtap()
        {
            // Meta etapu bez wyniku jazdy (jazda trwa dalej): raport w trybie mety.
            if (EventRun.Phase == EventRun.Stage.Finished && EventRun.Meta != null && !IsShown)
                Pokaz(EventRun.Meta, new List<FitWriter.Sample>(zbior), 2, true);
        }

        void NastepnaTrasa()
        {
            // The speed at the end of this route is handed on, so the next route can start from
            // it.
            KilkaTrasJazda.PredkoscMeta = ostatniaV;
            Ukryj();
            if (Menu != null) Menu.KilkaNastepna();
        }

        /// <summary>Jazda dev bez mostka: koniec trasy serii przechodzi do następnej.</summary>
        public void KilkaKoniecTrasyDev()
        {
            // Without a bridge result, this applies the same series rule as NaWynik.
            if (KilkaTrasJazda.MaNastepna && !KilkaTrasJazda.Przejscie) NastepnaTrasa();
        }

        // ——— pokazanie ———

        void Pokaz(BridgeMsg r, List<FitWriter.Sample> probki, int rodzaj, bool trybMety)
        {
            NowyWynik = r;
            NowyRodzaj = rodzaj;
            NowyProbki = probki;
            NowyMoc = new float[probki.Count];
            NowyPredkosc = new float[probki.Count];
            // Power and speed are copied into flat arrays for the new view.
            for (int i = 0; i < probki.Count; i++) { NowyMoc[i] = probki[i].power; NowyPredkosc[i] = probki[i].speed; }
            // Weight is at least 40 kg, with 75 as the default.
            float kg = Mathf.Max(40f, PlayerPrefs.GetFloat("bramevel.weightKg", 75f));
            // Running uses kg times km. Riding uses average watts times seconds over 1000, which
            // is kilojoules. For example, 200 W for 3600 s gives 720 kcal, and 75 kg over 10 km
            // gives 750.
            NowyKcal = Bieg ? Mathf.RoundToInt(kg * r.distanceM / 1000f) : Mathf.RoundToInt(r.avgW * r.timeSec / 1000f);
            startRaportu = startUtc;
            decyzja = false;
            meta = trybMety;
            // Feedback state starts fresh for every report.
            FeedbackBusy = FeedbackDone = FeedbackMailMode = false;
            FeedbackStatus = "";
            if (feedbackInput != null) feedbackInput.SetTextWithoutNotify("");
            if (exportBtnText != null) exportBtnText.text = "EKSPORTUJ TRENING (.FIT)";
            // Text, buttons and chart are all filled before the version bump and before the panel
            // is shown.
            LiniaPrzedDecyzja();
            Wypelnij();
            Przyciski();
            Wykres();
            NowyWersja++;
            panel.SetActive(true);
            // The report is drawn above its siblings. An open FTP result card is then raised above
            // it again.
            panel.transform.SetAsLastSibling();
            // The FTP test's result card stays on top while it is open (its USTAW JAKO NOWE FTP).
            var ftp = FindFirstObjectByType<FtpResultPanel>(FindObjectsInactive.Include);
            if (ftp != null && ftp.panel != null && ftp.panel.activeSelf) ftp.panel.transform.SetAsLastSibling();
            if (meta && EventsBootstrap.Board != null) EventsBootstrap.Board.ShowFinish();   // meta etapu: tablica fali nad raportem
            Debug.Log($"[raport] {r.distanceM:0} m, {r.timeSec:0} s, śr. {r.avgW} W, {probki.Count} próbek" + (meta ? " (meta)" : ""));
        }

        void Wypelnij()
        {
            BridgeMsg r = NowyWynik;
            bool bieg = Bieg;
            // The title uses the bridge route name, then the selected route name when Selected is
            // inside routeNames, and otherwise stays empty.
            string nazwa = bridge != null && !string.IsNullOrEmpty(bridge.routeName) ? bridge.routeName
                : routes != null && routes.Selected >= 0 && routes.Selected < routes.routeNames.Length ? routes.routeNames[routes.Selected] : "";
            // ile is the 1-based number of the current series part.
            int ile = KilkaTrasJazda.Idx + 1;
            if (title != null)
                title.text = KilkaTrasJazda.Pelna ? "PEŁNA TRASA · " + KilkaTrasJazda.PelnaCykl.ToUpperInvariant()
                    : NowyRodzaj == 3 ? "TEST FTP · " + nazwa.ToUpperInvariant() : nazwa.ToUpperInvariant();
            if (statusChip != null)
                statusChip.text = KilkaTrasJazda.Pelna ? ile + "/" + KilkaTrasJazda.Ile + " CZĘŚCI"
                    : KilkaTrasJazda.Aktywna ? ile + " " + GarvoRia.Core.KilkaTras.TrasySlowo(ile)
                    : r.completed ? "META" : "PRZERWANA";
            float km = r.distanceM / 1000f;
            if (xpText != null)
                xpText.text = (r.distanceM >= 500f && r.timeSec >= 60f ? "+" + Mathf.RoundToInt(km * RideLog.XpPerKm) + " XP" : "bez XP (za krótko)")
                    + "   ·   " + km.ToString("0.00", CultureInfo.InvariantCulture).Replace('.', ',') + " km";
            if (statsText != null)
            {
                // Average speed in m/s is 0 for rides of 0.5 s or less. For example, 10000 m in
                // 1200 s is 8.33 m/s, shown as 30,0 km/h.
                float v = r.timeSec > 0.5f ? r.distanceM / r.timeSec : 0f;
                statsText.text = "CZAS " + MenuNowe.Czas(r.timeSec) + "    DYSTANS " + km.ToString("0.00", CultureInfo.InvariantCulture).Replace('.', ',') + " km    "
                    + (bieg ? "TEMPO " + HudV3Controller.Tempo(v) + " /km" : "ŚR. MOC " + r.avgW + " W · MAKS " + r.maxW + " W")
                    + "\nŚR. PRĘDKOŚĆ " + (v * 3.6f).ToString("0.0", CultureInfo.InvariantCulture).Replace('.', ',') + " km/h    TĘTNO "
                    + (r.avgHr > 0 ? r.avgHr + " / " + r.maxHr + " bpm" : "–") + "    KADENCJA " + (r.avgCadence > 0 ? r.avgCadence.ToString() : "–")
                    + "    PRZEWYŻSZENIE " + Mathf.RoundToInt(Mathf.Max(0f, r.ascentM)) + " m    " + NowyKcal + " kcal";
            }
        }

        void Przyciski()
        {
            // In finish mode only the continue group is shown. Otherwise the save group shows
            // before the decision and the close button after it. These sit in the same slot, so
            // exactly one is visible.
            Wlacz(continueBtn, meta);
            Wlacz(saveBtn, !meta && !decyzja);
            Wlacz(closeBtn, !meta && decyzja);
            Wlacz(exportBtn, !meta && NowyProbki.Count > 1);
            // Feedback can be sent only outside finish mode and only until it has succeeded. The
            // send button also hides while a send is busy.
            bool opinia = !meta && !FeedbackDone;
            // Pole zostaje po wysłaniu (RaportNowy pokazuje pod nim stan opinii); gaśnie tylko przycisk.
            if (feedbackInput != null && feedbackInput.gameObject.activeSelf != !meta) feedbackInput.gameObject.SetActive(!meta);
            Wlacz(feedbackSendBtn, opinia && !FeedbackBusy);
            if (feedbackHint != null) feedbackHint.text = FeedbackStatus.Length > 0 ? FeedbackStatus : "Do " + OpiniaMaks + " znaków — co byś zmienił?";
            var t = feedbackSendBtn != null ? feedbackSendBtn.GetComponentInChildren<TMP_Text>(true) : null;
            // After a failed or impossible send, the button label switches to sending by mail.
            if (t != null) t.text = FeedbackMailMode ? "WYŚLIJ MAILEM" : "WYŚLIJ";
        }

        /// <summary>Linia nad przyciskami, dopóki raport czeka: na mecie etapu JEDŹ DALEJ / ZAKOŃCZ JAZDĘ, potem decyzja o zapisie.</summary>
        void LiniaPrzedDecyzja()
        {
            if (uploadText != null) uploadText.text = meta ? "• Meta! Jedź dalej albo zakończ jazdę." : "• Zapisz jazdę w Lidze albo zrezygnuj z zapisu.";
        }

        /// <summary>
        /// SetActive is called only when the state actually changes.
        /// </summary>
        static void Wlacz(GameObject go, bool on) { if (go != null && go.activeSelf != on) go.SetActive(on); }

        void Ukryj()
        {
            // Hiding also closes an open feedback sheet.
            if (arkusz != null) arkusz.Close();
            if (panel != null && panel.activeSelf) panel.SetActive(false);
        }

        void Update()
        {
            // Na telefonie pole opinii otwiera arkusz z własną klawiaturą.
            if (IsShown && arkusz == null && feedbackInput != null && feedbackInput.isFocused && UiCzytelnosc.Mobile)
            {
                feedbackInput.DeactivateInputField();
                arkusz = OpiniaSheet.Open(this);
            }
        }

        // ——— decyzje ———

        string Tytul() => title != null ? title.text : "";
        /// <summary>
        /// Text already sent as feedback is not attached to the decision again.
        /// </summary>
        string OpiniaZPola() => !FeedbackDone && feedbackInput != null ? (feedbackInput.text ?? "").Trim() : "";

        void Decyzja(bool zapis)
        {
            // Only the first decision per report counts, and only when a result exists.
            if (decyzja || NowyWynik == null) return;
            decyzja = true;
            string op = OpiniaZPola();
            if (op.Length > OpiniaMaks) op = op.Substring(0, OpiniaMaks);
            // Any feedback text travels with the decision. It is then marked as sent, so it is not
            // sent twice.
            if (bridge != null) bridge.SendSaveDecision(zapis, false, op, Tytul(), null, null);
            if (op.Length > 0) { FeedbackDone = true; FeedbackStatus = "Opinia wysłana razem z decyzją — dziękujemy!"; }
            if (zapis)
            {
                // The state before recording is taken first, so PoZapisie can compare it with the
                // state after the record.
                var przed = KomunikatyJazdy.StanPrzed(Bieg);
                RideLog.Record(Tytul(), NowyWynik.distanceM, NowyWynik.timeSec, NowyWynik.avgW, Bieg, PlayerPrefs.GetFloat("bramevel.weightKg", 0f));
                KomunikatyJazdy.PoZapisie(przed, bridge != null ? bridge.routeId : "", Tytul(), NowyWynik, Bieg);
                if (uploadText != null) uploadText.text = "• Zapisuję jazdę na koncie Ligi…";
            }
            else if (uploadText != null) uploadText.text = "• Jazda nie została zapisana.";
            Przyciski();
            Debug.Log("[raport] decyzja: " + (zapis ? "ZAPISZ" : "NIE ZAPISUJ"));
        }

        void NaZapis(BridgeMsg m)
        {
            // Replies are ignored while no report is shown.
            if (m == null || uploadText == null || !IsShown) return;
            // The text depends on the reply: ok, then ok and already stored, then queued, auth,
            // not_logged, and otherwise the error or reason.
            uploadText.text = m.ok ? (m.dedup ? "• Ta jazda była już zapisana ✓" : "• Jazda zapisana na koncie Ligi ✓")
                : m.reason == "queued" ? "• Jazda w kolejce — wyśle się, gdy wróci internet."
                : m.reason == "auth" ? "<color=#FF7359>• Sesja wygasła — zaloguj się ponownie.</color>"
                : m.reason == "not_logged" ? "• Jazda zapisana lokalnie — zaloguj się, by zapisywać w Lidze."
                : "<color=#FF7359>• Wysyłka nieudana: " + (string.IsNullOrEmpty(m.error) ? m.reason : m.error) + "</color>";
        }

        public void UiSaveToBramevel() => Decyzja(true);

        public void UiSaveAndExport()
        {
            // The decision comes first, so the export's file line is appended to the upload text
            // once decyzja is true.
            Decyzja(true);
            UiExportFit();
        }

        public void UiDiscard() => Decyzja(false);

        /// <summary>MENU GŁÓWNE po decyzji: raport znika, zdjęcia jazdy też, wracasz do menu.</summary>
        public void UiClose()
        {
            // Closing without a decision counts as not saving, except in finish mode.
            if (!decyzja && !meta) Decyzja(false);
            Ukryj();
            GrafikaZdjecia.NowaJazda();
            if (GrafikaOkno.Otwarte) GrafikaOkno.ZamknijBiezace();
            if (Menu != null) Menu.ShowMenu();
        }

        /// <summary>JEDŹ DALEJ: seria — następna trasa; etap — po mecie jazda trwa (albo, gdy już stoi, decyzja).</summary>
        public void UiContinue()
        {
            // In a series this goes on to the next route. Otherwise the stage continues. While the
            // ride is still running the report just hides, and after a result it waits for the
            // save decision.
            if (KilkaTrasJazda.MaNastepna && !KilkaTrasJazda.Przejscie && !EventRun.Armed) { NastepnaTrasa(); return; }
            EventRun.Continue();
            meta = false;
            if (!poWyniku) { Ukryj(); return; }
            LiniaPrzedDecyzja();
            Przyciski();
        }

        /// <summary>ZAKOŃCZ JAZDĘ: etap rozbrojony, jazda zatrzymana; raport czeka na decyzję o zapisie.</summary>
        public void UiEndRide()
        {
            EventRun.Disarm();
            KilkaTrasJazda.Koniec();
            meta = false;
            // If no result has arrived yet, the report hides and the bridge is sent an abort.
            // Otherwise the save decision is shown.
            if (!poWyniku && bridge != null) { Ukryj(); bridge.SendAbort(); return; }
            LiniaPrzedDecyzja();
            Przyciski();
        }

        // ——— FIT ———

        public void UiExportFit()
        {
            // Export needs at least two samples.
            if (NowyProbki.Count < 2) return;
            string dir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            // Files go into a subfolder of Documents, or of BramevelPlatforma.Dane when Documents
            // is empty.
            dir = Path.Combine(string.IsNullOrEmpty(dir) ? BramevelPlatforma.Dane : dir, "GarvoRia");
            // The name joins the local start time, with hyphens in place of colons, and the title.
            // Bezpieczna is applied with a limit of 100.
            string plik = Path.Combine(dir, GrafikaPliki.Bezpieczna("GarvoRia " + startRaportu.ToLocalTime().ToString("yyyy-MM-dd HH-mm") + " " + Tytul(), 100) + ".fit");
            // Any failure in writing is logged and shown on the export button. It is not rethrown.
            try
            {
                ExportFitTo(plik);
                Jezyk.Chron(Path.GetFileName(plik));   // nazwa pliku po angielsku taka, jak plik
                if (exportBtnText != null) exportBtnText.text = "ZAPISANO: " + Path.GetFileName(plik);
                if (uploadText != null && decyzja) uploadText.text += "\n• Plik FIT: " + plik;
            }
            catch (Exception e)
            {
                Debug.LogError("[raport] FIT: " + e.Message);
                if (exportBtnText != null) exportBtnText.text = "BŁĄD ZAPISU FIT";
            }
        }

        public void ExportFitTo(string path)
        {
            // Without a result an empty message is used. Total time then falls back to the sample
            // count, at one sample per second.
            BridgeMsg r = NowyWynik ?? new BridgeMsg();
            var ride = new FitWriter.Ride
            {
                samples = NowyProbki, startUtc = startRaportu, bieg = Bieg,
                totalTimeSec = r.timeSec > 0f ? r.timeSec : NowyProbki.Count, totalDistM = r.distanceM,
                avgW = r.avgW, maxW = r.maxW, calories = NowyKcal, ascentM = r.ascentM,
                avgHr = r.avgHr > 0 ? r.avgHr : -1, maxHr = r.maxHr > 0 ? r.maxHr : -1, avgCad = r.avgCadence > 0 ? r.avgCadence : -1,
            };
            // Maximum cadence is taken from the samples, rounded to whole numbers.
            foreach (var s in NowyProbki) ride.maxCad = Mathf.Max(ride.maxCad, Mathf.RoundToInt(s.cadence));
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            // The target folder is created if missing before the bytes are written.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllBytes(path, FitWriter.Build(ride));
            Debug.Log("[raport] FIT → " + path + " (" + NowyProbki.Count + " próbek)");
        }

        // ——— grafika ———

        public void UiGrafika()
        {
            // The graphic needs a result and at least two samples.
            if (!NowyGrafikaWlaczona || NowyWynik == null) return;
            BridgeMsg r = NowyWynik;
            var w = new GrafikaWejscie
            {
                trasa = Tytul(), routeId = bridge != null ? bridge.routeId : "", rodzaj = (GrafikaRodzaj)NowyRodzaj,
                nazwaTreningu = WorkoutRun.Name, czasS = r.timeSec, dystansM = r.distanceM, przewyzszenieM = r.ascentM,
                wkg = r.wkg, maxW = r.maxW, avgW = r.avgW, avgHr = r.avgHr, maxHr = r.maxHr, avgCad = r.avgCadence,
                xp = Mathf.RoundToInt(r.distanceM / 1000f * RideLog.XpPerKm), poziom = RideLog.Level,
                ftp = Mathf.Max(50f, PlayerPrefs.GetFloat("bramevel.ftp", 200f)), kg = Mathf.Max(40f, PlayerPrefs.GetFloat("bramevel.weightKg", 75f)),
                ukonczona = r.completed, start = startRaportu.ToLocalTime(),
                trasaM = routes != null && routes.CurrentPath != null ? routes.CurrentPath.TotalLength : 0f,
            };
            w.profilKm = w.trasaM / 1000f;
            foreach (var s in NowyProbki)
                w.probki.Add(new GrafikaProbka { t = s.t, p = s.power, hr = s.hr, cad = s.cadence, v = s.speed, d = s.dist, h = s.alt });
            // For an FTP test the old FTP, the new one and the test window are added. A ramp test
            // ends at the earlier of the ride time and KoniecTestuS.
            if (NowyRodzaj == 3 && FtpTestRun.LastOutcome != null)
            {
                w.ftpPoprzednie = Mathf.RoundToInt(PlayerPrefs.GetFloat("bramevel.ftp", 0f));
                w.ftpNowe = FtpTestRun.LastOutcome.ftpW;
                w.testOd = FtpTestRun.Ramp ? FtpTestRun.RozgrzewkaS : FtpTestRun.Rozgrzewka20S;
                w.testDo = FtpTestRun.Ramp ? Mathf.Min(r.timeSec, FtpTestRun.KoniecTestuS) : FtpTestRun.KoniecTestuS;
            }
            // Workout steps are added as the plan, with their start and end times and their target
            // watts.
            if (WorkoutRun.Steps != null)
                foreach (var s in WorkoutRun.Steps)
                    w.plan.Add(new GrafikaKrok { t0 = s.t0, t1 = s.t1, wA = s.wA, wB = s.wB, wolny = s.free });
            GrafikaOkno.Pokaz(w);
        }

        // ——— opinia ———

        public void UiSendFeedback()
        {
            string s = feedbackInput != null ? (feedbackInput.text ?? "").Trim() : "";
            // A send already in progress or a finished one ignores further clicks.
            if (FeedbackBusy || FeedbackDone) return;
            if (s.Length == 0) { FeedbackStatus = "Napisz kilka słów, zanim wyślesz."; Przyciski(); return; }
            if (s.Length > OpiniaMaks) { FeedbackStatus = "Do " + OpiniaMaks + " znaków — skróć opinię."; Przyciski(); return; }
            // Mail mode opens a mailto link with no recipient and the text escaped, then counts
            // the feedback as done.
            if (FeedbackMailMode)
            {
                Application.OpenURL("mailto:?subject=" + Uri.EscapeDataString("GarvoRia — opinia po jeździe") + "&body=" + Uri.EscapeDataString(s));
                FeedbackDone = true; FeedbackStatus = "Otwieram pocztę z Twoją opinią — dziękujemy!";
                Przyciski();
                return;
            }
            // Without a connected bridge the button switches to mail mode instead of sending.
            if (bridge == null || !bridge.Connected) { Poczta("Brak połączenia z oknem GarvoRia — możesz wysłać opinię mailem."); return; }
            FeedbackBusy = true; FeedbackStatus = "Wysyłam opinię…";
            Przyciski();
            // Text, title and version are escaped with JsonEsc before being placed into the JSON
            // body.
            string body = "{\"text\":\"" + BridgeClient.JsonEsc(s) + "\",\"route\":\"" + BridgeClient.JsonEsc(Tytul())
                + "\",\"sport\":\"" + (Bieg ? "run" : "ride") + "\",\"version\":\"" + BridgeClient.JsonEsc(Application.version) + "\"}";
            bridge.SendWpApi("POST", "/ride/feedback", body, (status, odp) =>
            {
                FeedbackBusy = false;
                // Any 2xx status is success. 401 asks the user to log in, and any other status
                // offers mail with the code shown.
                if (status >= 200 && status < 300) { FeedbackDone = true; FeedbackStatus = "Opinia wysłana — dziękujemy!"; Przyciski(); }
                else Poczta(status == 401 ? "Zaloguj się, żeby wysłać opinię przez Ligę — albo wyślij ją mailem."
                    : "Nie udało się wysłać opinii (" + status + ") — możesz wysłać ją mailem.");
            });
        }

        void Poczta(string powod)
        {
            // The next UiSendFeedback call takes the mail path.
            FeedbackMailMode = true;
            FeedbackStatus = powod;
            Przyciski();
        }

        public void SendFromSheet(string text)
        {
            // The sheet text goes into the field without change events, and then the normal send
            // path runs.
            if (feedbackInput != null) feedbackInput.SetTextWithoutNotify(text ?? "");
            UiSendFeedback();
        }

        /// <summary>
        /// Only the sheet this report opened is forgotten.
        /// </summary>
        public void SheetClosed(OpiniaSheet s) { if (arkusz == s) arkusz = null; }

        // ——— wykres i najazd ———

        int Indeks(float frac) => NowyProbki.Count == 0 ? -1 : Mathf.Clamp(Mathf.RoundToInt(Mathf.Clamp01(frac) * (NowyProbki.Count - 1)), 0, NowyProbki.Count - 1);

        public bool SampleAt(float frac, out string time, out int watts, out int bpm, out int rpm)
        {
            int i = Indeks(frac);
            // Heart rate and cadence stay -1 when the sample has no positive value.
            time = ""; watts = 0; bpm = -1; rpm = -1;
            if (i < 0) return false;
            var s = NowyProbki[i];
            time = MenuNowe.Czas(s.t);
            watts = Mathf.RoundToInt(s.power);
            bpm = s.hr > 0f ? Mathf.RoundToInt(s.hr) : -1;
            rpm = s.cadence > 0f ? Mathf.RoundToInt(s.cadence) : -1;
            return true;
        }

        public float SpeedAt(float frac)
        {
            int i = Indeks(frac);
            return i < 0 ? 0f : NowyProbki[i].speed;
        }

        void Wykres()
        {
            if (timelineImg == null) return;
            // The 600 by 140 texture is created once and reused. The pixel array is fresh on each
            // call, so earlier bars are cleared.
            const int W = 600, H = 140;
            if (wykresTex == null) wykresTex = new Texture2D(W, H, TextureFormat.RGBA32, false);
            var px = new Color32[W * H];
            int n = NowyProbki.Count;
            bool bieg = Bieg;
            // FTP is at least 50. The scale maximum starts at 1, so an all-zero ride never divides
            // by zero.
            float ftp = Mathf.Max(50f, PlayerPrefs.GetFloat("bramevel.ftp", 200f)), maks = 1f;
            foreach (var s in NowyProbki) maks = Mathf.Max(maks, bieg ? s.speed : s.power);
            for (int x = 0; x < W && n > 0; x++)
            {
                // Each column averages samples a up to b, and b is at least a+1. With 300 samples,
                // columns 0 and 1 both use sample 0.
                int a = x * n / W, b = Mathf.Max(a + 1, (x + 1) * n / W);
                float sum = 0f;
                for (int i = a; i < b && i < n; i++) sum += bieg ? NowyProbki[i].speed : NowyProbki[i].power;
                float v = sum / (b - a);
                // Running zones come from speed in km/h, riding zones from power against FTP.
                int z = bieg ? LiveGraph.RunZone(v * 3.6f) : GrafikaLiczenie.Strefa(v, ftp);
                Color32 c = ZoneCol[Mathf.Clamp(z, 0, 5)];
                int h = Mathf.RoundToInt(v / maks * (H - 1));
                // Texture rows start at the bottom, so each bar grows upward from y 0.
                for (int y = 0; y < h; y++) px[y * W + x] = c;
            }
            wykresTex.SetPixels32(px);
            wykresTex.Apply();
            timelineImg.texture = wykresTex;
        }

        // ——— próby i zrzuty ———

        /// <summary>Serie próby: s = sekundy, hr, w = moc, v = prędkość m/s (bez niej średnia z wyniku).</summary>
        public void SetSeriesForTest(double[] s, double[] hr, double[] w, double[] v)
        {
            var l = new List<FitWriter.Sample>();
            int n = s != null ? s.Length : 0;
            // Without a speed series, every sample uses the result's average speed, or 8 m/s when
            // there is no result.
            float vSr = NowyWynik != null && NowyWynik.timeSec > 0f ? NowyWynik.distanceM / NowyWynik.timeSec : 8f, d = 0f;
            for (int i = 0; i < n; i++)
            {
                float sp = v != null && i < v.Length ? (float)v[i] : vSr;
                // Distance integrates speed over each time step. Times 0, 1, 2 at 8 m/s give
                // distances 0, 8, 16.
                d += sp * (i > 0 ? (float)(s[i] - s[i - 1]) : 0f);
                l.Add(new FitWriter.Sample { t = (int)s[i], power = w != null && i < w.Length ? (float)w[i] : 0f,
                    hr = hr != null && i < hr.Length ? (float)hr[i] : -1f, cadence = -1f, speed = sp, dist = d });
            }
            NowyProbki = l;
        }

        /// <summary>Raport z serii próby (wynik liczony z nich).</summary>
        public void Show(double[] s, double[] hr, double[] w)
        {
            // The series is rebuilt when there are no samples or when their count differs from s.
            if (NowyProbki.Count == 0 || (s != null && NowyProbki.Count != s.Length)) SetSeriesForTest(s, hr, w, null);
            var l = NowyProbki;
            var r = new BridgeMsg { type = "result", completed = true, sport = DyscyplinaGry.Json };
            if (l.Count > 0)
            {
                float sw = 0f, sh = 0f; int nh = 0;
                // Average heart rate counts only samples with a positive value, and maximum watts
                // and heart rate are rounded.
                foreach (var p in l) { sw += p.power; r.maxW = Mathf.Max(r.maxW, Mathf.RoundToInt(p.power)); if (p.hr > 0f) { sh += p.hr; nh++; r.maxHr = Mathf.Max(r.maxHr, Mathf.RoundToInt(p.hr)); } }
                r.timeSec = l[l.Count - 1].t; r.distanceM = l[l.Count - 1].dist;
                r.avgW = Mathf.RoundToInt(sw / l.Count); r.avgHr = nh > 0 ? Mathf.RoundToInt(sh / nh) : 0;
                // W/kg divides the average power by weight, which is at least 40 kg.
                r.wkg = r.avgW / Mathf.Max(40f, PlayerPrefs.GetFloat("bramevel.weightKg", 75f));
            }
            // The result is shown as a free ride, not in finish mode.
            Pokaz(r, l, 0, false);
        }

        /// <summary>Wynik podany z zewnątrz (zrzuty): p moc, hr tętno, spm prędkość m/s co sekundę.</summary>
        public void DebugWynik(BridgeMsg m, float[] p, float[] hr, float[] spm)
        {
            var l = new List<FitWriter.Sample>();
            float d = 0f;
            // Sample times are array indexes, and distance adds each speed as one second of
            // travel.
            for (int i = 0; p != null && i < p.Length; i++)
            {
                float v = spm != null && i < spm.Length ? spm[i] : 0f;
                d += v;
                l.Add(new FitWriter.Sample { t = i, power = p[i], hr = hr != null && i < hr.Length ? hr[i] : -1f,
                    cadence = m != null ? m.avgCadence : -1f, speed = v, dist = d });
            }
            Pokaz(m ?? new BridgeMsg(), l, 0, false);
        }

        /// <summary>Stan po udanym zapisie (zrzuty).</summary>
        public void DebugPoZapisie()
        {
            // Marks the decision as made, so Przyciski shows the close button.
            decyzja = true;
            if (uploadText != null) uploadText.text = "• Jazda zapisana na koncie Ligi ✓";
            Przyciski();
        }

        // ——— budowa widoku (scena nie niesie gotowego) ———

        void Zbuduj()
        {
            // The panel is a full-screen scrim with a centered 1120 by 780 card. The local helpers
            // place texts, buttons and groups in card coordinates from the top left.
            var tlo = EventUi.Fill(transform, "RideReport", HudSkin.Scrim, true);
            panel = tlo.gameObject;
            EventUi.Stretch(tlo.rectTransform, 0f, 0f, 0f, 0f);
            var c = EventUi.Card(panel.transform, "Content", HudSkin.Surface).rectTransform;
            EventUi.Place(c, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1120f, 780f));
            TMP_Text T(string n, float x, float y, float w, float h, float fs, Color k, bool wrap = false)
            {
                var t = EventUi.Text(c, n, "", fs, k, UiRuntimeFonts.Bold, TextAlignmentOptions.TopLeft, wrap);
                EventUi.TopLeft(t.rectTransform, x, y, w, h);
                return t;
            }
            title = T("Title", 40f, 32f, 820f, 44f, 32f, HudSkin.TextHi);
            statusChip = T("Status", 880f, 40f, 200f, 30f, 18f, HudSkin.Lime);
            xpText = T("Xp", 40f, 82f, 1040f, 26f, 16f, HudSkin.Text2);
            statsText = T("Stats", 40f, 118f, 1040f, 60f, 17f, HudSkin.TextHi, true);
            var wyk = EventUi.Rect("Timeline", c);
            EventUi.TopLeft(wyk, 40f, 190f, 1040f, 200f);
            timelineImg = wyk.gameObject.AddComponent<RawImage>();
            // The hover component gets the chart area, a 2-wide marker and a tip card. Both start
            // hidden.
            var hov = wyk.gameObject.AddComponent<ReportChartHover>();
            hov.report = this; hov.area = wyk;
            hov.marker = EventUi.Fill(wyk, "Marker", HudSkin.Lime).rectTransform;
            EventUi.Place(hov.marker, Vector2.zero, new Vector2(0.5f, 0f), Vector2.zero, new Vector2(2f, 200f));
            // The marker is anchored at the left and stretched to the chart's full height.
            hov.marker.anchorMax = new Vector2(0f, 1f);
            var tip = EventUi.Card(wyk, "Tip", HudSkin.Navy2).rectTransform;
            EventUi.Place(tip, new Vector2(0f, 1f), new Vector2(0.5f, 1f), Vector2.zero, new Vector2(244f, 54f));
            hov.tip = tip;
            hov.tipText = EventUi.Text(tip, "T", "", 14f, HudSkin.TextHi, UiRuntimeFonts.Body, TextAlignmentOptions.Center, true);
            EventUi.Stretch(hov.tipText.rectTransform, 6f, 4f, 6f, 4f);
            hov.marker.gameObject.SetActive(false); tip.gameObject.SetActive(false);
            uploadText = T("Upload", 40f, 404f, 1040f, 50f, 16f, HudSkin.Text2, true);
            GameObject B(Transform r, string n, string label, EventUi.BtnStyle st, UnityEngine.Events.UnityAction a, float x, float y, float w, out TMP_Text t)
            {
                var b = EventUi.Button(r, n, label, st, a, out t, 17f);
                EventUi.TopLeft((RectTransform)b.transform, x, y, w, 56f);
                return b.gameObject;
            }
            GameObject Grupa(string n)
            {
                var g = EventUi.Rect(n, c);
                // Groups stretch over the whole card, so their buttons use the same coordinates as
                // the card's direct children.
                EventUi.Stretch(g, 0f, 0f, 0f, 0f);
                return g.gameObject;
            }
            // Przyciski i opinia w prawej kolumnie (x od 560): lewą stronę pod napisem wysyłki zajmuje karta odcinków (SegmentResultCard.Anchor).
            saveBtn = Grupa("SaveGroup");
            B(saveBtn.transform, "Save", "ZAPISZ W LIDZE", EventUi.BtnStyle.Primary, UiSaveToBramevel, 560f, 470f, 250f, out _);
            B(saveBtn.transform, "SaveFit", "ZAPISZ + EKSPORTUJ FIT", EventUi.BtnStyle.Blue, UiSaveAndExport, 828f, 470f, 252f, out _);
            B(saveBtn.transform, "Discard", "NIE ZAPISUJ", EventUi.BtnStyle.Ghost, UiDiscard, 560f, 536f, 250f, out _);
            continueBtn = Grupa("ContinueGroup");
            B(continueBtn.transform, "Continue", "JEDŹ DALEJ", EventUi.BtnStyle.Primary, UiContinue, 560f, 470f, 250f, out _);
            B(continueBtn.transform, "End", "ZAKOŃCZ JAZDĘ", EventUi.BtnStyle.Ghost, UiEndRide, 828f, 470f, 252f, out _);
            // Close shares the slot of Save and Continue. Przyciski keeps only one of them
            // visible.
            closeBtn = B(c, "Close", "MENU GŁÓWNE", EventUi.BtnStyle.Primary, UiClose, 560f, 470f, 250f, out _);
            exportBtn = B(c, "Export", "EKSPORTUJ TRENING (.FIT)", EventUi.BtnStyle.Secondary, UiExportFit, 828f, 536f, 252f, out var et);
            exportBtnText = et;
            B(c, "Grafika", "WYGENERUJ GRAFIKĘ", EventUi.BtnStyle.Secondary, UiGrafika, 828f, 602f, 252f, out _);
            var pole = EventUi.Card(c, "Feedback", HudSkin.Navy3, -1f, true);
            EventUi.TopLeft(pole.rectTransform, 560f, 668f, 344f, 56f);
            var obszar = EventUi.Rect("Text Area", pole.rectTransform);
            EventUi.Stretch(obszar, 14f, 8f, 14f, 8f);
            var tx = EventUi.Text(obszar, "Text", "", 16f, HudSkin.TextHi, UiRuntimeFonts.Body, TextAlignmentOptions.TopLeft, true);
            EventUi.Stretch(tx.rectTransform, 0f, 0f, 0f, 0f);
            var ph = EventUi.Text(obszar, "Placeholder", "Co byś zmienił?", 16f, HudSkin.Muted, UiRuntimeFonts.Body, TextAlignmentOptions.TopLeft, true);
            EventUi.Stretch(ph.rectTransform, 0f, 0f, 0f, 0f);
            feedbackInput = pole.gameObject.AddComponent<TMP_InputField>();
            feedbackInput.targetGraphic = pole;
            feedbackInput.textViewport = obszar;
            feedbackInput.textComponent = tx;
            feedbackInput.placeholder = ph;
            // New lines are allowed in the text, and the limit of OpiniaMaks stops typing beyond
            // 500 characters.
            feedbackInput.lineType = TMP_InputField.LineType.MultiLineNewline;
            feedbackInput.characterLimit = OpiniaMaks;
            feedbackSendBtn = B(c, "Send", "WYŚLIJ", EventUi.BtnStyle.Blue, UiSendFeedback, 920f, 668f, 160f, out _);
            feedbackHint = T("Hint", 560f, 734f, 520f, 40f, 14f, HudSkin.Muted, true);
        }
    }
}
