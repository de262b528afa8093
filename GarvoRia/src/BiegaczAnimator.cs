using UnityEngine;

namespace GarvoRia
{
    /// <summary>
    /// Animacja biegacza na prefabie kolarza (BiegaczSetup): przy biegu podpina kontroler biegacza
    /// z Resources zamiast kolarskiego, tempo klipu bierze z kadencji kroków (własny zawodnik z
    /// RiderController, zdalni z PredkoscZewn/KrokiZewn), pochyla głowę o glowaWDol; przy powrocie
    /// do roweru oddaje zapamiętany kontroler i skalę kolarza.
    /// </summary>
    public class BiegaczAnimator : MonoBehaviour
    {
        const float KrokiKlipu = 170f;     // kroki/min klipu biegu przy speed = 1
        const float MinPredkosc = 0.4f;    // m/s — poniżej stoi

        public float glowaWDol = 8f;       // stopnie pochylenia głowy
        public bool StoiZawsze;            // podgląd w garażu
        public float PredkoscZewn;         // m/s, zdalny biegacz
        public float KrokiZewn = -1f;      // kroki/min, -1 = brak

        public bool Skonfigurowany { get; private set; }
        public Vector3 SkalaKolarza { get; private set; } = Vector3.one;

        Animator anim;
        RiderController rc;
        RuntimeAnimatorController kolarski;
        bool podpiety, stoi = true;

        /// <summary>Zapamiętuje ustawienie kolarza (skala awatara, kontroler) raz, przed pierwszym biegiem.</summary>
        public void Zapamietaj(Transform avatar)
        {
            if (Skonfigurowany) return;
            if (avatar != null) SkalaKolarza = avatar.localScale;
            var a = avatar != null ? avatar.GetComponentInChildren<Animator>(true) : null;
            if (a != null) kolarski = a.runtimeAnimatorController;
            Skonfigurowany = true;
        }

        public void Podlacz(Animator a, RiderController r, bool bieg)
        {
            anim = a;
            rc = r;
            podpiety = true;
            if (anim == null) return;
            if (kolarski == null && !bieg) kolarski = anim.runtimeAnimatorController;
            RuntimeAnimatorController cel = bieg ? Resources.Load<RuntimeAnimatorController>(BiegaczSetup.KontrolerRes) : kolarski;
            if (bieg && cel == null) Debug.LogWarning("[biegacz] brak kontrolera " + BiegaczSetup.KontrolerRes);
            if (cel != null && anim.runtimeAnimatorController != cel) anim.runtimeAnimatorController = cel;
            if (!bieg) anim.speed = 1f;
            stoi = !stoi; // wymusza ustawienie stanu w najbliższej klatce
        }

        /// <summary>Po podmianie siatki albo kości wiązanie trzeba zrobić od nowa.</summary>
        public void ZapomnijWiazanie()
        {
            podpiety = false;
            anim = null;
        }

        void Update()
        {
            if (!podpiety)
            {
                var ciacho = transform.Find("Avatar/SK_Male_Cyclist_A-Pose");
                Podlacz(ciacho != null ? ciacho.GetComponent<Animator>() : null, rc != null ? rc : GetComponent<RiderController>(), true);
            }
            if (anim == null || !anim.isActiveAndEnabled) return;
            bool wlasny = rc != null && rc.isActiveAndEnabled; // zdalni: bez aktywnego RiderControllera
            float v = wlasny ? (rc.Paused ? 0f : rc.SmoothSpeed) : PredkoscZewn;
            float kroki = wlasny ? rc.SmoothCadence : KrokiZewn;
            bool teraz = StoiZawsze || v < MinPredkosc;
            if (teraz != stoi)
            {
                stoi = teraz;
                string st = stoi ? "Idle" : "Run";
                if (anim.runtimeAnimatorController != null && anim.HasState(0, Animator.StringToHash(st)))
                    anim.CrossFadeInFixedTime(st, 0.25f);
            }
            // Bez kadencji kroków tempo z prędkości (≈ 1,2 m na krok przy 3 m/s).
            float spm = kroki > 20f ? kroki : v * 60f / Mathf.Clamp(0.55f + v * 0.22f, 0.8f, 1.9f);
            anim.speed = stoi ? 1f : Mathf.Clamp(spm / KrokiKlipu, 0.5f, 1.6f);
        }

        void LateUpdate()
        {
            if (anim == null || Mathf.Abs(glowaWDol) < 0.01f || !anim.isHuman) return;
            Transform glowa = anim.GetBoneTransform(HumanBodyBones.Head);
            if (glowa != null) glowa.localRotation *= Quaternion.Euler(glowaWDol, 0f, 0f);
        }
    }
}
