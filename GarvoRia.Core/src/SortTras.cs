/*
 * Sort orders for the route map list; Domyslne is an alias that shares value 0 with Domyslnie.
 */
namespace GarvoRia.Core
{
    /// <summary>Sortowanie listy mapy tras; 0 = domyślne.</summary>
    public enum SortTras
    {
        Domyslnie, Domyslne = Domyslnie,
        PrzewyzszenieMalejaco, PrzewyzszenieRosnaco, PopularnoscMalejaco, PopularnoscRosnaco,
        DlugoscMalejaco, DlugoscRosnaco
    }
}
