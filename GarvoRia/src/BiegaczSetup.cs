/*
 * Turns a rider prefab instance into a runner and back by toggling components and renderers on the
 * same object. Zastosuj hides the bike, disables the cycling components and helmet meshes, sets
 * the controller's lane offset, hands the avatar's Animator to BiegaczAnimator and rescales the
 * avatar. It then refreshes the garments, and calling it with false reverses these steps. The
 * enabled flag of BiegaczAnimator is the state that Jest reads. KlonKolarza wraps Instantiate in
 * Zastosuj false and true calls so the copy comes out as a cyclist.
 */
using UnityEngine;

namespace GarvoRia
{
    // Biegacz zamiast kolarza na tym samym prefabie rider.prefab.
    public static class BiegaczSetup
    {
        public const float WzrostWzgledemKolarza = 1f;

        // Dodatkowe przesunięcie pasa biegacza (RiderController.laneExtra).
        public const float PasBiegacza = 0.6f;

        public const string KontrolerRes = "Biegacz/AC_GarvoRia_Biegacz";

        // Model biegacza działa.
        public static bool Jest(GameObject rider)
        {
            var kon = rider != null ? rider.GetComponent<BiegaczAnimator>() : null;
            return kon != null && kon.enabled;
        }

        public static void Zastosuj(GameObject rider, bool bieg)
        {
            if (rider == null)
                return;
            var kon = rider.GetComponent<BiegaczAnimator>();
            // Bez BiegaczAnimatora kolarz nie był biegaczem — nie ma czego cofać.
            if (!bieg && kon == null)
                return;
            Transform avatar = rider.transform.Find("Avatar");
            Transform ciacho = avatar != null ? avatar.Find("SK_Male_Cyclist_A-Pose") : null;
            Transform rower = avatar != null ? avatar.Find("BikeVisual") : null;
            if (kon == null)
                kon = rider.AddComponent<BiegaczAnimator>();
            // Runs only on the first switch to running, before the bike is hidden and the scale
            // changes.
            if (bieg && !kon.Skonfigurowany)
                kon.Zapamietaj(avatar);
            // Rower chowany na czas biegu.
            if (rower != null && rower.gameObject.activeSelf == bieg)
                rower.gameObject.SetActive(!bieg);
            // Komponenty kolarskie tylko aktywny→nieaktywny (odwracalnie).
            foreach (var m in rider.GetComponents<MonoBehaviour>())
                if (m is AeroPose || m is BikeSync || m is RiderFit || m is CyclistAnimator)
                    m.enabled = !bieg;
            // Helmet meshes are matched by name through Kask. They are shown only while cycling,
            // and only when BiegGarderoba.KolarzWOpasce returns false.
            if (ciacho != null)
                foreach (var skin in ciacho.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    if (Kask(skin.name))
                        skin.enabled = !bieg && !BiegGarderoba.KolarzWOpasce(rider);
            if (ciacho != null)
                foreach (var mesh in ciacho.GetComponentsInChildren<MeshRenderer>(true))
                    if (Kask(mesh.name))
                        mesh.enabled = !bieg && !BiegGarderoba.KolarzWOpasce(rider);
            var controller = rider.GetComponent<RiderController>();
            if (controller != null)
                controller.laneExtra = bieg ? PasBiegacza : 0f;
            var anim = ciacho != null ? ciacho.GetComponent<Animator>() : null;
            kon.Podlacz(anim, controller, bieg);
            if (avatar != null)
                avatar.localScale = PlecModelu.SkalaAvatara(rider, bieg, kon.SkalaKolarza);
            // Enabled last, after Podlacz and the scale change.
            kon.enabled = bieg;
            BiegGarderoba.Odswiez(rider);
        }

        // Klon w stanie kolarza; oryginał wraca do biegu i do bieżącej klatki animacji.
        public static GameObject KlonKolarza(GameObject rider)
        {
            // A rider that is not running is copied as is.
            if (!Jest(rider))
                return Object.Instantiate(rider);
            Transform avatar = rider.transform.Find("Avatar/SK_Male_Cyclist_A-Pose");
            var clipAnim = avatar != null ? avatar.GetComponent<Animator>() : null;
            int stan = 0;
            float postep = 0f;
            // Captures the layer 0 state and time before the two Zastosuj calls, so the original
            // can resume the same frame afterwards.
            if (clipAnim != null && clipAnim.isActiveAndEnabled && clipAnim.runtimeAnimatorController != null)
            {
                var info = clipAnim.GetCurrentAnimatorStateInfo(0);
                stan = info.fullPathHash;
                postep = info.normalizedTime;
            }
            Zastosuj(rider, false);
            var klon = Object.Instantiate(rider);
            Zastosuj(rider, true);
            // A stan of 0 means nothing was captured, so the animator is left as Zastosuj set it.
            if (stan != 0 && clipAnim != null && clipAnim.isActiveAndEnabled)
                clipAnim.Play(stan, 0, postep);
            return klon;
        }

        static bool Kask(string n)
        {
            // Case-insensitive substring match, so any renderer whose name contains "Helmet" or
            // "Kask" counts.
            return n.IndexOf("Helmet", System.StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("Kask", System.StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
