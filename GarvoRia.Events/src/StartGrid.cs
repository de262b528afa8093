using System;
using System.Collections.Generic;

namespace GarvoRia.Events;

// Offsety deterministického startového gridu.
//
// Každý klient si ze STEJNÝCH souřadnic (pořadí klasifikace) odvodí vlastní
// offset. Žádný server N offsetů nerozesílá, žádný klient nikoho „nepřesouvá".
public static class StartGrid
{
    // Rozteč sloupců v metrech.
    public const float ColSpacing = 1.2f;
    // Maximální poloviční šířka gridu; při více jezdcích se rozteč zúží
    // (Math.Min níž), nikdy ji nepřesáhne.
    public const float HalfWidth = 2.6f;

    /// <summary>
    /// Slot 0 is the leftmost column; the grid is centred on zero. Example: 6 riders gives a
    /// spacing of 5.2/5 = 1.04, so slot 0 sits at -2.6.
    /// </summary>
    public static float Slot(int slot, int count)
    {
        // A single rider, or none, starts on the centre line, which also avoids dividing by zero.
        if (count <= 1) return 0f;
        if (slot < 0) slot = 0;
        if (slot >= count) slot = count - 1;
        // Up to 5 riders keep the 1.2 m spacing; more riders narrow it.
        float col = Math.Min(ColSpacing, (HalfWidth * 2f) / (count - 1));
        return (slot - (count - 1) * 0.5f) * col;
    }

    // Stabilní klíč závodníka. Známý jezdec = jeho user_id. Jezdec bez user_id
    // dostane session_id posunuté nad UnknownBase, aby se nekřížil s user_id.
    private const long UnknownBase = 1_000_000_000L;
    /// <summary>
    /// A rider with neither id gets exactly UnknownBase, so such riders share one key.
    /// </summary>
    public static long Key(int userId, int sessionId) =>
        userId > 0 ? userId : UnknownBase + (sessionId > 0 ? sessionId : 0);

    // Pořadí klíče mezi všemi (počet menších klíčů, od 0).
    public static int Rank(long key, IReadOnlyList<long>? all)
    {
        // Equal keys get the same rank, and a null list ranks everyone first.
        if (all == null) return 0;
        int rank = 0;
        for (int i = 0; i < all.Count; i++) if (all[i] < key) rank++;
        return rank;
    }

    // Převod: setrvačník se točí 3,1× rychleji než pedály. Bez kadence a při
    // výkonu nad 5 W se bere 85 RPM; kadence je omezena na 150 RPM.
    public static float FlywheelRpm(float cadenceRpm, float powerW)
    {
        float rpm = cadenceRpm > 1f ? cadenceRpm : (powerW > 5f ? 85f : 0f);
        // Example: a cadence of 200 is capped to 150, giving 465.
        if (rpm > 150f) rpm = 150f;
        return rpm * 3.1f;
    }
}
