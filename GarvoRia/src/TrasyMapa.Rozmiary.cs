using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;

namespace GarvoRia
{
    public partial class TrasyMapa : MonoBehaviour
    {
        /// <summary>
        /// one struct holds every size used by the list, chips, search field, pins, bubbles and
        /// zoom buttons; being a struct, assigning it copies all fields
        /// </summary>
        private struct Rozm
        {
            public float wiersz;    // wysokosc wiersza listy
            public float fn;        // font tytulu listy
            public float fs;        // font opisu listy
            public float fkm;       // font etykiety dystansu
            public float chipH;     // wysokosc chipow filtra
            public float chipF;     // font chipow
            public float chipPad;   // horyzontalny padding tekstu w chipie
            public float chipGap;   // odstep miedzy chipami
            public float szukH;     // wysokosc pola szukajki miasta
            public float szukF;     // font pola szukajki
            public float gap;       // gap kolumn
            public float pin;       // rozmiar pinezki
            /// <summary>
            /// stored as a half width, so the full bubble bar is twice this value
            /// </summary>
            public float dym1;      // half-szerokosc paska dymka
            /// <summary>
            /// also a half value; the full arrow height is twice this
            /// </summary>
            public float dym2;      // half-wysokosc strzalki dymka
            public float etF;       // font nazwy trasy na markerze
            public float etLogoH;   // wysokosc logo w markerze
            public float etLogoW;   // szerokosc logo w markerze
            public float zoomH;     // wysokosc przycisku +/-
            public float zoomF;     // font przycisku +/-
        }
    }
}
