/*
 * Plays looping menu music and fades it to silence while the ride HUD canvas is active. It raises
 * it again when the HUD is no longer active. Awake loads the saved volume and hooks up the slider.
 * Update moves the current level toward its target every frame and starts, resumes or pauses the
 * source.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    /// <summary>
    /// Muzyka menu grana w pętli; płynnie cichnie, gdy widać HUD jazdy, i wraca po wyjściu z jazdy.
    /// Głośność zapisana w PlayerPrefs, domyślnie 50 %.
    /// Suwak w OPCJACH podpinany w Awake, bez persistent listenera.
    /// </summary>
    public class MenuMusic : MonoBehaviour
    {
        public const string KeyVol = "bramevel.musicVol";
        public const float DefaultVol = 0.5f;
        /// <summary>
        /// Scales the squared level, so a full slider gives at most volume 0.5.
        /// </summary>
        public const float MasterGain = 0.5f;

        public AudioSource source;
        public MainMenuController menu;
        [Tooltip("Czas przejścia głośności przy wejściu/wyjściu z jazdy [s]")]
        public float fadeSec = 0.8f;
        [Tooltip("Suwak w OPCJACH (0..1) — podpinany w Awake, bez persistent listenera")]
        public Slider slider;
        public TMP_Text valueText;

        /// <summary>
        /// vol is the slider setting. current is the faded level that Update moves toward vol or
        /// toward 0, and it starts at 0, so the music fades in.
        /// </summary>
        float vol, current;
        bool logged;

        void Awake()
        {
            vol = Mathf.Clamp01(PlayerPrefs.GetFloat(KeyVol, DefaultVol));
            if (source == null) source = GetComponent<AudioSource>();
            if (source != null)
            {
                source.loop = true;
                source.playOnAwake = false;
                source.spatialBlend = 0f;      // 2D
                source.volume = 0f;
            }
            if (slider != null)
            {
                // Setting the slider without notifying keeps OnSlider from saving the value it was
                // just loaded from.
                slider.SetValueWithoutNotify(vol);
                slider.onValueChanged.AddListener(OnSlider);
            }
            RefreshValueText();
        }

        void OnSlider(float v)
        {
            vol = Mathf.Clamp01(v);
            PlayerPrefs.SetFloat(KeyVol, vol);
            PlayerPrefs.Save();
            RefreshValueText();
        }

        void RefreshValueText()
        {
            if (valueText != null)
                valueText.text = vol <= 0.001f ? "WYŁ." : Mathf.RoundToInt(vol * 100f) + "%";
        }

        bool MenuVisible()
        {
            if (menu == null) return true;                 // bez menu — zawsze gra
            // A missing HUD canvas also counts as the menu being visible.
            return !(menu.hudCanvas != null && menu.hudCanvas.activeInHierarchy);
        }

        void Update()
        {
            if (source == null || source.clip == null) return;

            // gdy widać HUD jazdy, muzyka cichnie do zera
            float target = MenuVisible() ? vol : 0f;
            // The level moves 1/fadeSec per second of unscaled time, so pausing the game does not
            // stop the fade. With fadeSec 0.8, a fade from 0.5 down to 0 takes 0.4 s. A fadeSec of
            // 0.01 or less makes the change immediate.
            float step = fadeSec > 0.01f ? Time.unscaledDeltaTime / fadeSec : 1f;
            current = Mathf.MoveTowards(current, target, step);
            // głośność rośnie z kwadratem suwaka, przy połowie mastera
            source.volume = MasterGain * current * current;

            bool audible = current > 0.001f;
            if (audible && !source.isPlaying)
            {
                // A position above zero means the clip was paused earlier, so playback resumes
                // there instead of starting over.
                if (source.time > 0f) source.UnPause();
                else source.Play();
                // The log line is written once per component, on the first time the music becomes
                // audible.
                if (!logged)
                {
                    logged = true;
                    Debug.Log($"[muzyka] gra w pętli: {source.clip.name} ({source.clip.length:F0} s), głośność {vol:P0}");
                }
            }
            else if (!audible && source.isPlaying)
            {
                source.Pause();
            }
        }
    }
}
