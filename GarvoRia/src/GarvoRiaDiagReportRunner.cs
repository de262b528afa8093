using UnityEngine;

namespace GarvoRia
{
    /// <summary>Runner raportu diagnostycznego start-crashu. Raport non-obstrukcyjny — nie oczekuje na
    /// maszynę dialogową, startuje sam w tle (patrz <see cref="GarvoRiaDiagReport"/>). Wysyła gdy
    /// poprzednia sesja zginęła (<see cref="GarvoRiaGfxSafe.PrevDied"/> albo zgon na telewizorze z
    /// <see cref="GarvoRiaMemWatch"/>) LUB gdy aktywna jest sesja (<see cref="GarvoRiaGfxSafe.Active"/>).
    /// Raport nie blokuje UI.</summary>
    public class GarvoRiaDiagReportRunner : MonoBehaviour
    {
        private void Start()
        {
            // Wysyłamy także przy aktywnej sesji (Active) — nie tylko po zgonie poprzedniej.
            bool died = GarvoRiaGfxSafe.PrevDied || GarvoRiaMemWatch.PrevZgonTv;
            // With no death and no active session the runner removes itself, so nothing is sent.
            if (!died && !GarvoRiaGfxSafe.Active) { Destroy(gameObject); return; }
            // The died flag includes a tvOS death, so FillZgonTv also runs when only the memory
            // watcher saw the death.
            StartCoroutine(GarvoRiaDiagReport.Send(died));
        }
    }
}
