/*
 * Keeps the player's garage choices (suit, helmet shape, skin tint, bike model, frame and wheel
 * paint, or runner gear) in PlayerPrefs and applies them by swapping textures on per-renderer
 * material copies. It does this for the scene rider, a preview clone and rivals. Variant lists
 * hold built-in defaults plus textures downloaded from the league wardrobe. The clone stands on a
 * turntable in a stage far above the level. Its camera renders into a RenderTexture shown in the
 * garage panel or lent to the ride menu. Shots are fitted to spheres on bones and bike dummies and
 * eased in LateUpdate. Every selection writes prefs, applies to the player, syncs the clone,
 * rebuilds rows, then pushes to the account.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.InputSystem;
using TMPro;

namespace GarvoRia
{
    /// <summary>
    /// Garaż: wybór stroju, kasku, odcienia skóry, roweru i kół (albo stroju biegacza)
    /// z podglądem 3D klona kolarza na obrotnicy. Stroje z konta przychodzą z serwera ligi,
    /// malowania ramy i kół także z plików PNG w folderze Garage.
    /// </summary>
    public class GarageController : MonoBehaviour
    {
        /// <summary>
        /// Inspector references. panel is the garage window, previewImage shows the stage render,
        /// and contentRoot receives every row cloned from rowTemplate.
        /// </summary>
        [Header("Refs (builder — menu 11)")]
        public MainMenuController menu;
        public GameObject panel;
        /// <summary>
        /// When left empty, Awake looks up a scene object named "Rider". Without it no default
        /// textures are captured and Awake stops there.
        /// </summary>
        public GameObject playerRider;
        public RawImage previewImage;
        /// <summary>
        /// RebuildRows destroys every child except rowTemplate on each rebuild, then sets this
        /// rect's height from the final y.
        /// </summary>
        public RectTransform contentRoot;
        /// <summary>
        /// Cloned for every row, header, card and suit tile. Its own sizeDelta drives RowStep and
        /// the tile grid, and RebuildRows skips it when clearing contentRoot.
        /// </summary>
        public GameObject rowTemplate;
        /// <summary>
        /// Category chips. SetTabChip colours the active one, and UkladKomputera swaps their
        /// anchored positions for the runner layout.
        /// </summary>
        public Image tabZawodnikImg, tabRowerImg, tabKolaImg, tabKaskImg, tabSkoraImg;
        public TMP_Text listHead;
        /// <summary>
        /// Shown only while the view is not Caly, so it serves as the way back to the full shot.
        /// </summary>
        public GameObject wholeBtn;
        /// <summary>
        /// Its text is set when the panel opens, with a touch wording on mobile and a mouse wording
        /// otherwise.
        /// </summary>
        public TMP_Text dragHint;

        /// <summary>
        /// PlayerPrefs keys for the chosen variant ids. A missing or empty value means "use the
        /// account default", which CurrentId resolves.
        /// </summary>
        public const string KeyTrisuit = "bramevel.garage.trisuit";
        public const string KeyKask = "bramevel.garage.kask";
        public const string KeySkin = "bramevel.garage.skora";
        public const string KeyRower = "bramevel.garage.rower";
        public const string KeyKola = "bramevel.garage.kola";
        /// <summary>
        /// Holds "tt", "road", a headband id such as "omius:czarny" or a remote item id.
        /// KaskKsztalt reads it with its own fallbacks.
        /// </summary>
        public const string KeyKaskShape = "bramevel.garage.kaskKsztalt";

        [Header("Kaski (GarvoRia/ROWER - kask slot w garazu)")]
        public Mesh helmetTT;
        public Mesh helmetRoad;
        /// <summary>
        /// Used as the second material only when the TT mesh has at least two submeshes.
        /// </summary>
        public Material visorMat;
        /// <summary>
        /// Replaces all helmet materials while the TT shape is chosen. The road shape uses the
        /// suit's clothes material instead.
        /// </summary>
        public Material shellMat;

        /// <summary>
        /// Selects which list RebuildRows builds. On the runner side Kask means headwear, Rower
        /// means glasses and Kola means shoes.
        /// </summary>
        public enum Tab { Stroj, Kask, Skora, Rower, Kola }
        /// <summary>
        /// Camera framings. The integer value indexes Shots, so the two must stay in the same
        /// order.
        /// </summary>
        public enum View { Caly, Stroj, Kask, Twarz, Rama, Kola, Buty }

        /// <summary>
        /// One choosable entry of a slot. Its id is "default", "remote:&lt;server id&gt;",
        /// "tint:&lt;index&gt;" or a file name; path is set only for disk files and url only for
        /// server textures.
        /// </summary>
        private class Variant
        {
            public string id;
            public string label;
            public string path;
            public string url;  // strój na Bramevel: menu/garaż idą do rywali tym urlem
            public Color tint = Color.white;  // tylko zakładka Skóra
        }

        // Odcień skóry to JEDYNY wariant bez pliku: stały mnożnik koloru albedo.
        static readonly string[] SkinNames = { "(dawny jasny)", "ŚNIADY", "(dawny śniady)", "CIEMNY", "JASNY" };
        /// <summary>
        /// Parallel to SkinNames. Tints multiply the albedo colour, and the last one is above 1 so
        /// it brightens rather than darkens.
        /// </summary>
        static readonly Color[] SkinTints = { Color.white,
            new Color(0.92f, 0.78f, 0.62f), new Color(0.78f, 0.58f, 0.4f),
            new Color(0.55f, 0.38f, 0.25f), new Color(1.22f, 1.19f, 1.16f) };
        /// <summary>
        /// Only these indices are offered, in this order, and used for bots. Because index 0 is
        /// absent, ScanAll never makes a "default" skin entry and "tint:4" becomes the fallback
        /// first entry.
        /// </summary>
        static readonly int[] SkinOrder = { 4, 1, 3 };

        static readonly Color ChipOff = HudSkin.LimeSoft;
        static readonly Color Sel = HudSkin.Blue;
        static readonly Color SelInk = HudSkin.TextHi;
        /// <summary>
        /// Multiplied channel by channel with a tint to paint the skin swatch. For example tint
        /// 1.22 × 0.84 ≈ 1.02 is clamped to 1 by Clamp01.
        /// </summary>
        static readonly Color SkinBase = new Color(0.84f, 0.66f, 0.54f);
        /// <summary>
        /// Flat list of (u, v) pairs sampled by Lakier. Entry 2i is u and 2i+1 is v, so the point
        /// count is half the array length.
        /// </summary>
        static readonly float[] RamaUv = {
            0.042f,0.945f, 0.042f,0.837f, 0.203f,0.939f, 0.153f,0.829f, 0.316f,0.193f, 0.244f,0.184f,
            0.305f,0.063f, 0.244f,0.059f, 0.982f,0.695f, 0.604f,0.695f, 0.435f,0.537f, 0.435f,0.491f,
            0.435f,0.017f, 0.558f,0.014f, 0.796f,0.619f, 0.681f,0.14f, 0.656f,0.602f, 0.798f,0.14f,
            0.778f,0.073f, 0.193f,0.42f, 0.178f,0.32f, 0.252f,0.414f, 0.259f,0.32f, 0.701f,0.073f,
            0.599f,0.814f, 0.984f,0.794f, 0.041f,0.412f, 0.056f,0.373f, 0.447f,0.716f, 0.359f,0.709f,
            0.3f,0.843f, 0.328f,0.954f, 0.413f,0.92f, 0.434f,0.834f, 0.845f,0.473f, 0.863f,0.631f,
            0.929f,0.623f, 0.93f,0.474f, 0.943f,0.163f, 0.943f,0.024f, 0.569f,0.193f, 0.569f,0.37f,
            0.569f,0.549f, 0.638f,0.37f, 0.646f,0.631f
        };

        /// <summary>
        /// Subfolders that EnsureUserGarage creates under the user garage root.
        /// </summary>
        static readonly string[] Slots = { "skora", "rower", "kola" };

        /// <summary>
        /// Preset framing for one View. yaw turns the turntable, pitch and fov set the camera in
        /// degrees, pad scales the fitted distance, and bikeOnly hides the avatar renderers.
        /// </summary>
        public struct Shot { public float yaw, pitch, fov, pad; public bool bikeOnly; }
        // Kolejność = kolejność wartości View.
        public static Shot[] Shots = {
            new Shot { yaw = 216.87f, pitch = 6f,  fov = 30f, pad = 1.06f }, // Caly
            new Shot { yaw = 200f,    pitch = 4f,  fov = 24f, pad = 1.1f  }, // Stroj
            new Shot { yaw = 238f,    pitch = 3f,  fov = 20f, pad = 1.9f  }, // Kask
            new Shot { yaw = 200f,    pitch = 2f,  fov = 20f, pad = 2.3f  }, // Twarz
            new Shot { yaw = 90f,     pitch = 3f,  fov = 28f, pad = 1.05f }, // Rama
            new Shot { yaw = 90f,     pitch = 2f,  fov = 24f, pad = 1.3f  }, // Kola
            new Shot { yaw = 235f,    pitch = 14f, fov = 24f, pad = 1.35f }, // Buty
        };

        /// <summary>
        /// A fully resolved camera setup. ApplyShot applies it, and UpdateShot interpolates between
        /// two of them.
        /// </summary>
        public struct ShotPose
        {
            public float yaw, pitch, fov;
            public Vector3 offset;       // moduł na turntable
            public Vector3 camPos;       // kamera względem modułu
            public bool bikeOnly;
        }

        /// <summary>
        /// Intensities shared by the stage lights and the thumbnail studio lights. They are read
        /// only when a light is created or rebuilt, so later changes affect only the next
        /// BuildStudioLights or studio setup.
        /// </summary>
        public static float LightKey = 9f;
        public static float LightFill = 4f;
        public static float LightRim = 7f;
        /// <summary>
        /// Names of the skinned meshes copied into the thumbnail studio. Only these parts appear on
        /// suit tiles.
        /// </summary>
        static readonly string[] SuitMeshes = { "T-Shirt", "Shorts" };

        /// <summary>
        /// Last clothes material seen as the first material on a Helmet renderer. It lets a road
        /// helmet get the suit material back after the TT shell replaced it.
        /// </summary>
        Material helmetClothesMat;
        /// <summary>
        /// Defaults captured in Awake from the scene rider. ApplyLook and the thumbnails fall back
        /// to them whenever a slot resolves to no texture.
        /// </summary>
        Texture2D defClothes;
        Texture2D defSkin;
        Texture2D defFrame;
        Texture2D defWheels;
        Texture defLakier;

        /// <summary>
        /// Preview stage objects, created together by EnsureStage. stageRoot is toggled each frame
        /// by LateUpdate.
        /// </summary>
        GameObject stageRoot;
        Transform turntable;
        GameObject previewClone;
        Camera stageCam;
        RenderTexture stageRt;

        /// <summary>
        /// Slot name mapped to its variant list, rebuilt whole by ScanAll. An empty dictionary
        /// means "not scanned yet", which several methods test before resolving ids.
        /// </summary>
        readonly Dictionary<string, List<Variant>> variants = new Dictionary<string, List<Variant>>();
        /// <summary>
        /// Renderer mapped to the array of garage-made material copies assigned to it. Repeated
        /// ApplyLook calls reuse the copies instead of making new ones each time.
        /// </summary>
        readonly Dictionary<Renderer, Material[]> instanced = new Dictionary<Renderer, Material[]>();
        /// <summary>
        /// Keyed by file path for disk images and by "remote:&lt;id&gt;" for downloaded ones.
        /// UiRefresh destroys and clears all of them.
        /// </summary>
        readonly Dictionary<string, Texture2D> texCache = new Dictionary<string, Texture2D>();
        /// <summary>
        /// 96×96 list thumbnails keyed by remote id, file path or "def:&lt;slot&gt;".
        /// </summary>
        readonly Dictionary<string, Texture2D> thumbCache = new Dictionary<string, Texture2D>();
        /// <summary>
        /// "slot/id" pairs already warned about in TexFor, so each missing variant is logged once.
        /// </summary>
        readonly HashSet<string> warnedMissing = new HashSet<string>();
        /// <summary>
        /// One flat paint texture per source frame texture, built by Lakier.
        /// </summary>
        readonly Dictionary<Texture2D, Texture2D> lakierCache = new Dictionary<Texture2D, Texture2D>();
        /// <summary>
        /// Original anchored positions of the five category chips, captured once by UkladKomputera.
        /// </summary>
        readonly Vector2[] catPos0 = new Vector2[5];
        /// <summary>
        /// Materials created here. ForgetRenderer destroys only members of this set, so materials
        /// this class did not create are never destroyed.
        /// </summary>
        readonly HashSet<Material> createdMats = new HashSet<Material>();
        /// <summary>
        /// Remote ids currently downloading. A second ResolveRemote for the same id waits for the
        /// first instead of starting another download.
        /// </summary>
        readonly HashSet<string> inflight = new HashSet<string>();
        /// <summary>
        /// Rendered 3D suit thumbnails keyed by variant id, with "default" for the built-in suit.
        /// </summary>
        readonly Dictionary<string, Texture2D> suitThumbCache = new Dictionary<string, Texture2D>();
        Tab tab = Tab.Stroj;
        /// <summary>
        /// Filled by LoadRemote from the wardrobe reply. ScanAll appends them after the "default"
        /// entry of their slot.
        /// </summary>
        readonly List<Variant> remoteSuits = new List<Variant>();
        readonly List<Variant> remoteFrames = new List<Variant>();
        readonly List<Variant> remoteWheels = new List<Variant>();
        /// <summary>
        /// User id of the last successful wardrobe reply. It tells a first load from a re-fetch
        /// when deciding what to log.
        /// </summary>
        int wardrobeUid = -1;
        /// <summary>
        /// Stops a second FetchWardrobe from running while one is already in progress.
        /// </summary>
        bool wardrobeBusy;

        /// <summary>
        /// JsonUtility targets for the wardrobe reply. Field names must match the server's JSON
        /// keys exactly, and absent arrays deserialize as null.
        /// </summary>
        [System.Serializable] class WardrobeSuit { public string id, label, url; }
        [System.Serializable] class WardrobeMsg { public bool ok; public WardrobeSuit[] suits, frames, wheels, items; }
        /// <summary>
        /// Drag state for DragRotate. lastMouseX holds the previous pointer x in screen pixels.
        /// </summary>
        bool dragging;
        float lastMouseX;
        /// <summary>
        /// Runner side, cached from DyscyplinaGry.Bieganie by StronaDyscypliny and used for tabs,
        /// labels and framing margins.
        /// </summary>
        bool stronaBiegu;
        /// <summary>
        /// Set once the original chip positions are stored in catPos0.
        /// </summary>
        bool ukladZapamietany;

        /// <summary>
        /// Text of the description card shown under the white headband row while a headband is
        /// chosen.
        /// </summary>
        const string OpisOmius = "Chłodząca opaska OMIUS jak prawdziwa: z przodu wkładki chłodzące, z tyłu logo. OMIUS jest partnerem nagród na koniec sezonu 2026 Ligi Triathlonu.";
        /// <summary>
        /// Loaded from Resources on first use and shared by all instances.
        /// </summary>
        static Sprite omiusLogo;
        /// <summary>
        /// Makes EnsureUserGarage do its directory work at most once per process, even when that
        /// attempt failed.
        /// </summary>
        static bool userDirReady;
        /// <summary>
        /// Rival texture URLs must start with this prefix before ResolveRemote downloads them.
        /// </summary>
        const string LookUrlPrefix = "https://league.example/wp-content/uploads/";
        /// <summary>
        /// At most 8 rival textures are downloaded. foreignTex counts successful downloads and only
        /// UiRefresh resets it.
        /// </summary>
        const int MaxForeignTex = 8;
        int foreignTex;

        string lastLookJson;          // żeby nie wysyłać stroju bez zmiany
        /// <summary>
        /// Found lazily on the first PushLook, including inactive objects, and then reused.
        /// </summary>
        BridgeClient lookBridge;

        // Podgląd wewnątrz menu jazdy: to samo studio garażu, obraz trafia do pola z menu.
        RawImage mjPole;
        /// <summary>
        /// The garage's own preview field, saved while previewImage points to the ride menu's field
        /// and restored when that field is released.
        /// </summary>
        RawImage mjGarazPole;

        /// <summary>
        /// When on, SetView replaces any requested view with WidokNowy outside the ride menu
        /// preview. It is static, so it is shared by all instances.
        /// </summary>
        static bool nowyWidok;

        // Zbliżenie części: druga kamera, ta sama scena co `stageCam`, ciaśniej.
        Camera zblCam;
        /// <summary>
        /// 760×340 target of the close-up camera, created with it in Zbliska.
        /// </summary>
        RenderTexture zblRt;
        /// <summary>
        /// Part framed by the close-up: "kolo_tyl" frames the rear wheel, and any other value
        /// frames the hands.
        /// </summary>
        string zblCo = "";

        /// <summary>
        /// Normalized time in the "Easy" state at which the aero pose is frozen with animator speed
        /// 0.
        /// </summary>
        const float AeroKorba = 0.94f;
        /// <summary>
        /// Animators taken from the clone's CyclistAnimator before it is destroyed. previewAero
        /// records whether they are currently frozen in the aero pose.
        /// </summary>
        Animator[] previewAnims;
        AeroPose previewPose;
        bool previewAero;

        /// <summary>
        /// Seconds for an eased camera move, measured in unscaled time.
        /// </summary>
        const float CamTime = 0.7f;
        View view;
        /// <summary>
        /// While positive, UpdateShot recomputes and applies the shot at once each frame and counts
        /// down. Outside queries report "not ready" until it reaches 0.
        /// </summary>
        int snapFrames;
        /// <summary>
        /// camAnim runs the eased move, with camT going from 0 to 1 between shotFrom and shotTo.
        /// </summary>
        bool camAnim;
        float camT;
        ShotPose shotFrom;
        ShotPose shotTo;
        /// <summary>
        /// Renderers that SetBikeOnly disabled, so exactly those are re-enabled later.
        /// </summary>
        readonly List<Renderer> hiddenRider = new List<Renderer>();

        /// <summary>
        /// Edge length in pixels of the square suit thumbnails.
        /// </summary>
        const int SuitThumbPx = 320;
        /// <summary>
        /// Hidden studio holding copies of the suit meshes, its own camera and one shared material
        /// whose texture is swapped for each thumbnail.
        /// </summary>
        GameObject thumbStudio;
        Camera thumbCam;
        Material thumbMat;

        /// <summary>
        /// The most recently awakened instance. The static helpers for the ride menu and account
        /// code all go through it.
        /// </summary>
        public static GarageController Current { get; private set; }

        internal Tab NowaZakladka => tab;

        /// <summary>
        /// Registers as Current and captures the default textures from the scene rider's shared
        /// materials by material name. The first match of each kind wins, and the else-if chain
        /// lets one material fill at most one default.
        /// </summary>
        void Awake()
        {
            Current = this;
            if (playerRider == null) playerRider = GameObject.Find("Rider");
            if (playerRider == null) return;
            foreach (Renderer rd in playerRider.GetComponentsInChildren<Renderer>(true))
            foreach (Material m in rd.sharedMaterials)
            {
                if (m == null) continue;
                // mainTexture is taken only when it is a Texture2D; any other texture type leaves
                // the default null.
                if (defClothes == null && m.name.Contains("M_Clothes")) defClothes = m.mainTexture as Texture2D;
                else if (defSkin == null && m.name.Contains("M_Skin")) defSkin = m.mainTexture as Texture2D;
                else if (defFrame == null && m.name.Contains("Frame_Saddle")) defFrame = m.mainTexture as Texture2D;
                else if (defWheels == null && m.name.Contains("M_Wheels")) defWheels = m.mainTexture as Texture2D;
                else if (defLakier == null && m.name.Contains("Rower_Cervelo") && m.HasProperty("_DetailAlbedoMap"))
                    defLakier = m.GetTexture("_DetailAlbedoMap");
            }
        }

        /// <summary>
        /// Subscribes to config and remote item events, which OnDestroy removes again, and defers
        /// the first apply to ApplyLate.
        /// </summary>
        void Start()
        {
            RideConfig.Changed += OnRideConfigChanged;
            PrzedmiotyZdalne.Wczytano += PoPrzedmiocie;
            PrzedmiotyZdalne.ListaZmieniona += PoLiscie;
            StartCoroutine(ApplyLate());
        }

        /// <summary>
        /// Unsubscribes the static events and clears Current only if it still points here. It then
        /// destroys the suit thumbnails, the studio and its material.
        /// </summary>
        void OnDestroy()
        {
            RideConfig.Changed -= OnRideConfigChanged;
            PrzedmiotyZdalne.Wczytano -= PoPrzedmiocie;
            PrzedmiotyZdalne.ListaZmieniona -= PoLiscie;
            if (Current == this) Current = null;
            ClearSuitThumbs();
            if (thumbStudio != null) Destroy(thumbStudio);
            if (thumbMat != null) Destroy(thumbMat);
        }

        /// <summary>Strój przyszedł z chmury już po starcie gry — garaż ma pokazać aktualny.</summary>
        void OnRideConfigChanged()
        {
            // Before the first ScanAll there is nothing to resolve ids against, so the change is
            // left for ApplyLate to apply.
            if (variants.Count == 0) return;
            ApplySelectionTo(playerRider);
            SyncPreview();
            if (panel != null && panel.activeInHierarchy) RebuildRows();
        }

        /// <summary>Id wariantu do ubrania: zapisany wybór, a przy pustym — domyślny z konta.</summary>
        string CurrentId(string slot, string key, List<Variant> list)
        {
            string id = PlayerPrefs.GetString(key, "");
            if (string.IsNullOrEmpty(id))
            {
                // With nothing saved, the account default is tried. For example, if DefaultFor
                // returns "abc" and the list has "remote:abc" but not "abc", the id becomes
                // "remote:abc".
                id = RideConfig.DefaultFor(slot);
                if (id != "default" && list != null && list.Find(x => x.id == id) == null
                    && list.Find(x => x.id == "remote:" + id) != null) id = "remote:" + id;
                // Id z konta bez wariantu na liście — wtedy default.
                if (id != "default" && (list == null || list.Find(x => x.id == id) == null)) id = "default";
            }
            return id;
        }

        /// <summary>
        /// First setup after a 0.35 s scaled-time delay: scan, dress the player, randomize bots,
        /// then start the wardrobe download, which re-scans and re-applies when it finishes.
        /// </summary>
        IEnumerator ApplyLate()
        {
            yield return new WaitForSeconds(0.35f);
            ScanAll();
            ApplySelectionTo(playerRider);
            RandomizeBots();
            StartCoroutine(FetchWardrobe());
        }

        /// <summary>Garderoba usera z serwera ligi: dorzuca warianty "remote:&lt;id&gt;" strojów, ram i kół
        /// oraz listę posiadanych przedmiotów.</summary>
        IEnumerator FetchWardrobe()
        {
            int uid = PlayerPrefs.GetInt("bramevel.userId", 0);
            // No signed-in user (id missing or 0) means no request at all.
            if (uid <= 0) yield break;
            if (wardrobeBusy) yield break;
            // Cleared in the finally below, which also runs on every yield break inside the try.
            wardrobeBusy = true;
            try
            {
            using (var req = UnityWebRequest.Get("https://league.example/wp-json/bramevel/v1/ride/wardrobe/" + uid))
            {
                // Seconds before the request is abandoned.
                req.timeout = 12;
                yield return req.SendWebRequest();
                // On a failed request the remote lists keep their previous contents.
                if (req.result != UnityWebRequest.Result.Success) yield break;
                var msg = JsonUtility.FromJson<WardrobeMsg>(req.downloadHandler.text);
                // A reply without a suits array is ignored entirely, even if it carries frames or
                // wheels.
                if (msg == null || msg.suits == null) yield break;
                bool fresh = uid != wardrobeUid;
                int before = remoteSuits.Count + remoteFrames.Count + remoteWheels.Count;
                wardrobeUid = uid;
                // Each LoadRemote clears its list and then downloads missing textures one by one.
                // The lists therefore reflect only this reply, and the coroutine waits for all of
                // them.
                yield return LoadRemote(msg.suits, remoteSuits, "STRÓJ");
                yield return LoadRemote(msg.frames, remoteFrames, "RAMA");
                yield return LoadRemote(msg.wheels, remoteWheels, "KOŁA");
                // Owned item ids are passed on only when the reply contains an items array.
                // Entries with an empty id are dropped.
                if (msg.items != null)
                {
                    var owned = new List<string>();
                    foreach (var it in msg.items)
                        if (it != null && !string.IsNullOrEmpty(it.id)) owned.Add(it.id);
                    PrzedmiotyZdalne.UstawPosiadane(owned);
                }
                int after = remoteSuits.Count + remoteFrames.Count + remoteWheels.Count;
                // Logs on the first load for a user or when the total count changed. For example,
                // 3 before and 4 after logs one new unlock; a swap with equal counts logs nothing.
                if (fresh || after != before)
                    Debug.Log($"[Garaż] garderoba z Ligi dla usera {uid}: stroje {remoteSuits.Count}, " +
                              $"ramy {remoteFrames.Count}, koła {remoteWheels.Count}" +
                              (fresh ? "" : $" (nowe odblokowanie: {after - before})"));
                // Rescans so ScanAll merges the new remote lists, then dresses the player and
                // clone and redraws the rows if the panel is open.
                ScanAll();
                ApplySelectionTo(playerRider);
                SyncPreview();
                if (panel != null && panel.activeInHierarchy) RebuildRows();
            }
            }
            finally { wardrobeBusy = false; }
        }

        /// <summary>
        /// Rebuilds target from the reply entries, downloading each texture not already cached
        /// under its "remote:" id. Entries whose download fails are left out.
        /// </summary>
        IEnumerator LoadRemote(WardrobeSuit[] arr, List<Variant> target, string defLabel)
        {
            target.Clear();
            if (arr == null) yield break;
            foreach (var s in arr)
            {
                // Entries without a url cannot get a texture and are skipped.
                if (s == null || string.IsNullOrEmpty(s.url)) continue;
                string vid = "remote:" + s.id;
                // A texture cached by an earlier fetch or by a rival look is reused without
                // downloading.
                if (!texCache.ContainsKey(vid))
                {
                    using (var tq = UnityWebRequestTexture.GetTexture(s.url))
                    {
                        tq.timeout = 20;
                        yield return tq.SendWebRequest();
                        if (tq.result != UnityWebRequest.Result.Success) continue;
                        Texture2D tex = DownloadHandlerTexture.GetContent(tq);
                        // Repeat wrap so UVs outside 0–1 tile instead of smearing edge pixels.
                        tex.wrapMode = TextureWrapMode.Repeat;
                        texCache[vid] = tex;
                    }
                }
                // Labels are upper-cased, with the slot's generic label used when the server sends
                // none.
                target.Add(new Variant { id = vid, label = (s.label ?? defLabel).ToUpperInvariant(), url = s.url });
            }
        }

        /// <summary>
        /// Each frame it keeps the stage active only while it is on screen, guards the camera,
        /// refits the texture, advances the shot and the close-up, and then handles drag rotation.
        /// </summary>
        void LateUpdate()
        {
            // Live means the garage panel is shown or a ride menu field has borrowed the preview.
            // Otherwise stageRoot is deactivated so its cameras stop rendering.
            bool live = (panel != null && panel.activeInHierarchy) || mjPole != null;
            if (stageRoot != null && stageRoot.activeSelf != live) stageRoot.SetActive(live);
            if (live)
            {
                GuardStageCamera();
                EnsureRtSize();
                UpdateShot();
                if (zblCam != null) UstawZbliska();
            }
            // Drag rotation runs only in the garage itself, not while a camera move is easing and
            // not while the ride menu holds the preview.
            if (live && turntable != null && !camAnim && mjPole == null) DragRotate();
        }

        /// <summary>
        /// Forces HDR, MSAA, post processing, antialiasing and the colour and depth textures off on
        /// the stage camera. Each property is written only when it differs from the wanted value.
        /// </summary>
        void GuardStageCamera()
        {
            if (stageCam == null) return;
            if (stageCam.allowHDR) stageCam.allowHDR = false;
            if (stageCam.allowMSAA) stageCam.allowMSAA = false;
            var data = stageCam.GetUniversalAdditionalCameraData();
            if (data == null) return;
            if (data.renderPostProcessing) data.renderPostProcessing = false;
            if (data.antialiasing != AntialiasingMode.None) data.antialiasing = AntialiasingMode.None;
            if (data.requiresColorOption != CameraOverrideOption.Off) data.requiresColorOption = CameraOverrideOption.Off;
            if (data.requiresDepthOption != CameraOverrideOption.Off) data.requiresDepthOption = CameraOverrideOption.Off;
        }

        /// <summary>
        /// Keeps the stage RenderTexture at 1.25× the preview field's size whenever the field's
        /// aspect changes noticeably.
        /// </summary>
        void EnsureRtSize()
        {
            if (stageRt == null || stageCam == null || previewImage == null) return;
            Rect r = previewImage.rectTransform.rect;
            // Skips while the field is under 50 px on either side, as before layout has sized it.
            if (r.width < 50f || r.height < 50f) return;
            // For example, a 400×420 field gives a 500×525 texture.
            int w = Mathf.RoundToInt(r.width * 1.25f);
            int h = Mathf.RoundToInt(r.height * 1.25f);
            float want = (float)w / h;
            float have = (float)stageRt.width / stageRt.height;
            // Recreated only when the aspect differs by 5% or more. A field of 480×500 (texture
            // 600×625, aspect 0.960) against 500×525 (0.952) differs by about 0.8% and keeps the
            // old texture.
            if (Mathf.Abs(want - have) / have < 0.05f) return;
            RenderTexture old = stageRt;
            stageRt = new RenderTexture(w, h, 16, RenderTextureFormat.ARGB32);
            // Camera and image are pointed at the new texture before the old one is released, so
            // neither refers to a released texture.
            stageCam.targetTexture = stageRt;
            previewImage.texture = stageRt;
            if (old != null)
            {
                old.Release();
                Destroy(old);
            }
            // One snap frame refits the shot to the new aspect without easing.
            snapFrames = 1;
            Debug.Log(string.Format("[garaż] podgląd RT {0}×{1} (proporcje pola {2:0}×{3:0})", w, h, r.width, r.height));
        }

        /// <summary>
        /// Turns the turntable by horizontal pointer movement while a press that started inside the
        /// preview is held.
        /// </summary>
        void DragRotate()
        {
            Vector2 pos;
            bool down;
            Touchscreen touch = Touchscreen.current;
            Mouse mouse = Mouse.current;
            // A held touch takes precedence over the mouse. With neither device present the method
            // does nothing.
            if (touch != null && touch.primaryTouch.press.isPressed)
            {
                pos = touch.primaryTouch.position.ReadValue();
                down = true;
            }
            else if (mouse != null)
            {
                pos = mouse.position.ReadValue();
                down = mouse.leftButton.isPressed;
            }
            else return;

            // Releasing ends the drag, so the next press must start inside the preview again.
            if (!down)
            {
                dragging = false;
                return;
            }
            // The first pressed frame only checks the hit and stores x; rotation starts on the
            // next frame.
            if (!dragging)
            {
                RectTransform area = previewImage != null ? previewImage.rectTransform : null;
                if (area == null) return;
                Canvas canvas = previewImage.canvas;
                // Screen-space overlay canvases need a null camera for the hit test, and the other
                // modes use the canvas camera.
                Camera cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
                if (!RectTransformUtility.RectangleContainsScreenPoint(area, pos, cam)) return;
                dragging = true;
                lastMouseX = pos.x;
                return;
            }
            float dx = pos.x - lastMouseX;
            lastMouseX = pos.x;
            // Each pixel moved turns the turntable 0.45° the opposite way. For example, dragging
            // 100 px right turns it by −45°.
            turntable.Rotate(0f, -dx * 0.45f, 0f, Space.Self);
        }

        /// <summary>
        /// Opens or closes the garage panel. Opening closes the other menu panels, reclaims the
        /// preview, rebuilds everything, snaps to the full view and refetches the wardrobe.
        /// </summary>
        public void UiToggle()
        {
            if (panel == null) return;
            // The new state is the inverse of the panel's own activeSelf.
            bool show = !panel.activeSelf;
            if (show && menu != null)
            {
                if (menu.profilePanel != null) menu.profilePanel.SetActive(false);
                if (menu.optionsPanel != null) menu.optionsPanel.SetActive(false);
                if (menu.sensorsPanel != null) menu.sensorsPanel.SetActive(false);
                if (menu.workoutsPanel != null) menu.workoutsPanel.SetActive(false);
            }
            if (show)
            {
                // Takes the preview back from the ride menu field so previewImage is the garage's
                // own field again before the stage is used.
                if (mjPole != null) MjPodglad(null);
                ScanAll();
                // The stage must exist before StronaDyscypliny, which converts the clone between
                // runner and cyclist.
                EnsureStage();
                StronaDyscypliny();
                ApplySelectionTo(playerRider);
                SyncPreview();
                RebuildRows();
                // Instant switch, so the camera snaps to the full shot on the frames after opening
                // instead of easing from an old pose.
                SetView(View.Caly, true);
                if (dragHint != null)
                    dragHint.text = BramevelPlatforma.Mobilna ? "Przesuń palcem, aby obrócić" : "Przeciągnij, aby obrócić";
                StartCoroutine(FetchWardrobe());
            }
            // The panel becomes active only after rows and the preview are ready.
            panel.SetActive(show);
        }

        public bool StronaBiegu => stronaBiegu;

        /// <summary>
        /// Brings texts, icons, chip layout and the preview clone in line with the current
        /// discipline. Returns whether the side changed since the last call.
        /// </summary>
        bool StronaDyscypliny()
        {
            bool bieg = DyscyplinaGry.Bieganie;
            bool changed = bieg != stronaBiegu;
            stronaBiegu = bieg;
            if (panel != null)
            {
                // Each text and icon is passed to BiegKafle together with the side, for both
                // runner and cyclist.
                BiegKafle.Napis(panel.transform, "H1", "GARDEROBA", bieg);
                BiegKafle.Napis(panel.transform, "Kicker", "PERSONALIZACJA BIEGACZA", bieg);
                BiegKafle.Napis(panel.transform, "Desc", "Strój, buty, okulary i nakrycie głowy widzą też inni biegacze.", bieg);
            }
            if (wholeBtn != null) BiegKafle.Napis(wholeBtn.transform, "Label", "CAŁY BIEGACZ", bieg);
            if (tabKaskImg != null)
            {
                BiegKafle.Napis(tabKaskImg.transform, "T", "NA GŁOWĘ", bieg);
                BiegKafle.Ikona(tabKaskImg.transform, "ico_cap", bieg);
            }
            if (tabRowerImg != null)
            {
                BiegKafle.Napis(tabRowerImg.transform, "T", "OKULARY", bieg);
                BiegKafle.Ikona(tabRowerImg.transform, "ico_glasses", bieg);
            }
            if (tabKolaImg != null)
            {
                BiegKafle.Napis(tabKolaImg.transform, "T", "BUTY", bieg);
                BiegKafle.Ikona(tabKolaImg.transform, "ico_shoe", bieg);
            }
            UkladKomputera(bieg);
            // The clone is converted only when its runner state differs from the current side.
            if (previewClone != null && BiegaczSetup.Jest(previewClone) != bieg)
            {
                BiegaczSetup.Zastosuj(previewClone, bieg);
                BiegaczAnimator ba = previewClone.GetComponent<BiegaczAnimator>();
                if (bieg && ba != null) ba.glowaWDol = 0f;
                if (ba != null) ba.StoiZawsze = true;
                // Back on the cyclist side, the aero freeze is cleared and each usable animator
                // plays Idle from the start at normal speed.
                if (!bieg && previewAnims != null)
                {
                    previewAero = false;
                    foreach (Animator an in previewAnims)
                    {
                        if (an != null && an.isActiveAndEnabled && an.runtimeAnimatorController != null)
                        {
                            an.speed = 1f;
                            an.Play("Idle", 0, 0f);
                        }
                    }
                }
            }
            return changed;
        }

        /// <summary>
        /// Moves the five category chips between the cyclist and runner orders by reassigning their
        /// original anchored positions.
        /// </summary>
        void UkladKomputera(bool bieg)
        {
            Image[] chips = { tabZawodnikImg, tabKaskImg, tabSkoraImg, tabRowerImg, tabKolaImg };
            // Any missing chip aborts the whole re-layout.
            foreach (Image chip in chips)
                if (chip == null) return;
            // Positions are captured once, on the first call, and every later layout is taken from
            // that set.
            if (!ukladZapamietany)
            {
                for (int i = 0; i < chips.Length; i++)
                    catPos0[i] = ((RectTransform)chips[i].transform).anchoredPosition;
                ukladZapamietany = true;
            }
            // Chips are listed as Zawodnik, Kask, Skora, Rower, Kola, and chip i takes the stored
            // position order[i]. In runner mode Kask moves to Rower's spot, Skora to Kask's and
            // Rower to Skora's.
            int[] order = bieg ? new[] { 0, 3, 1, 2, 4 } : new[] { 0, 1, 2, 3, 4 };
            for (int i = 0; i < chips.Length; i++)
                ((RectTransform)chips[i].transform).anchoredPosition = catPos0[order[i]];
        }

        /// <summary>
        /// Convenience overload without remote items.
        /// </summary>
        float AddGarderobaRows(float y, BiegGarderoba.Wariant[] lista, string key)
        {
            return AddGarderobaRows(y, lista, key, null, false);
        }

        /// <summary>
        /// Adds one row per built-in runner gear variant, then the account's remote items for the
        /// slot, and marks the stored choice as selected.
        /// </summary>
        float AddGarderobaRows(float y, BiegGarderoba.Wariant[] lista, string key, SlotPrzedmiotu? slot, bool bieg)
        {
            // The stored id is normalized against the list by BiegGarderoba.NormP before it is
            // compared.
            string cur = BiegGarderoba.NormP(PlayerPrefs.GetString(key, ""), lista);
            // A remote item id that is not available is shown as if nothing were chosen.
            if (PrzedmiotyZdalne.JestZdalny(cur) && !PrzedmiotyZdalne.Dostepny(cur)) cur = "";
            bool omius = BiegGarderoba.JestOmius(cur);
            foreach (BiegGarderoba.Wariant w in lista)
            {
                y = AddWierszWyboru(y, w.label, w.probka, w.id == cur, w.id, 60f, id => SelectGarderoba(key, id));
                // The description card is inserted right below the "omius:bialy" row, and only
                // while a headband is chosen.
                if (omius && w.id == "omius:bialy") y = AddOmiusKarta(y);
            }
            if (slot.HasValue)
                y = AddWierszePrzedmiotow(y, slot.Value, bieg, cur, 60f, id => SelectGarderoba(key, id));
            // 6 px gap before the next section.
            return y - 6f;
        }

        /// <summary>
        /// Adds one selectable row at y and returns the y for the next row. A fully transparent
        /// probka means no colour swatch is drawn.
        /// </summary>
        float AddWierszWyboru(float y, string label, Color probka, bool sel, string id, float lewy, System.Action<string> wybierz)
        {
            GameObject row = Instantiate(rowTemplate, contentRoot);
            row.SetActive(true);
            ((RectTransform)row.transform).anchoredPosition = new Vector2(0f, y);
            PaintRow(row, sel);
            if (probka.a > 0f) AddThumb(row, null, probka);
            TMP_Text txt = row.GetComponentInChildren<TMP_Text>(true);
            if (txt != null)
            {
                txt.color = SelInk;
                txt.text = label;
                txt.alignment = TextAlignmentOptions.Left;
                txt.margin = new Vector4(lewy, 0f, 0f, 0f);
            }
            Button btn = row.GetComponent<Button>();
            // The listener captures this row's id, so each row selects its own id when clicked.
            if (btn != null) btn.onClick.AddListener(() => wybierz(id));
            return y - RowStep;
        }

        /// <summary>
        /// One row per remote item of the slot and side. The selected item gets its description
        /// card right below it.
        /// </summary>
        float AddWierszePrzedmiotow(float y, SlotPrzedmiotu slot, bool bieg, string cur, float lewy, System.Action<string> wybierz)
        {
            foreach (PrzedmiotyZdalne.Wpis wpis in PrzedmiotyZdalne.Lista(slot, bieg))
            {
                string id = wpis.IdGry;
                y = AddWierszWyboru(y, (wpis.nazwa ?? wpis.id).ToUpperInvariant(), wpis.Probka, id == cur, id, lewy, wybierz);
                if (id == cur) y = AddKartaPrzedmiotu(y, id);
            }
            return y;
        }

        /// <summary>
        /// Socks section. It is omitted entirely when the account has no sock items for the current
        /// side.
        /// </summary>
        float AddSkarpetyRows(float y)
        {
            bool bieg = stronaBiegu;
            if (PrzedmiotyZdalne.Lista(SlotPrzedmiotu.Skarpety, bieg).Count == 0) return y;
            y = AddHeader(y, "Skarpety");
            string cur = PlayerPrefs.GetString("bramevel.garage.skarpety", "");
            // An unavailable saved id falls back to "" so that the "ZE STROJU" row is marked.
            if (!PrzedmiotyZdalne.Dostepny(cur)) cur = "";
            // The empty id stands for "socks from the suit"; choosing it deletes the pref key in
            // SelectGarderoba.
            y = AddWierszWyboru(y, "ZE STROJU", new Color(0f, 0f, 0f, 0f), cur == "", "", 60f,
                id => SelectGarderoba("bramevel.garage.skarpety", id));
            y = AddWierszePrzedmiotow(y, SlotPrzedmiotu.Skarpety, bieg, cur, 60f,
                id => SelectGarderoba("bramevel.garage.skarpety", id));
            return y - 6f;
        }

        /// <summary>
        /// Wheel model rows for the cyclist: the standard wheels under the empty id, then remote
        /// wheel items.
        /// </summary>
        float AddKolaModelRows(float y)
        {
            string cur = PlayerPrefs.GetString("bramevel.garage.kolam", "");
            if (!PrzedmiotyZdalne.Dostepny(cur)) cur = "";
            y = AddWierszWyboru(y, "STANDARDOWE", new Color(0f, 0f, 0f, 0f), cur == "", "", 60f,
                id => SelectGarderoba("bramevel.garage.kolam", id));
            y = AddWierszePrzedmiotow(y, SlotPrzedmiotu.Kola, false, cur, 60f,
                id => SelectGarderoba("bramevel.garage.kolam", id));
            return y - 6f;
        }

        /// <summary>
        /// Adds the headband description card, loading its logo from Resources on first use.
        /// </summary>
        float AddOmiusKarta(float y)
        {
            if (omiusLogo == null) omiusLogo = Resources.Load<Sprite>("BiegGlowa/omius_logo");
            return AddKarta(y, omiusLogo, OpisOmius);
        }

        /// <summary>
        /// Only remote items with a definition that has a logo or a description get a card;
        /// otherwise y is returned unchanged.
        /// </summary>
        float AddKartaPrzedmiotu(float y, string id)
        {
            if (!PrzedmiotyZdalne.JestZdalny(id)) return y;
            PrzedmiotDef def = PrzedmiotyZdalne.Def(id);
            if (def == null || (def.logo == null && string.IsNullOrEmpty(def.opis))) return y;
            return AddKarta(y, def.logo, def.opis ?? "");
        }

        /// <summary>
        /// Builds a non-interactive card from rowTemplate, with button and effect disabled and the
        /// check hidden. A logo sits in the top-left corner, and the card's height follows the
        /// measured wrapped text.
        /// </summary>
        float AddKarta(float y, Sprite logo, string opis)
        {
            GameObject card = Instantiate(rowTemplate, contentRoot);
            card.name = "OmiusKarta";
            card.SetActive(true);
            RectTransform rt = (RectTransform)card.transform;
            rt.anchoredPosition = new Vector2(0f, y);
            Image bg = card.GetComponent<Image>();
            if (bg != null) bg.color = ChipOff;
            Button btn = card.GetComponent<Button>();
            if (btn != null) btn.enabled = false;
            UiButtonFx fx = card.GetComponent<UiButtonFx>();
            if (fx != null) fx.enabled = false;
            Transform chk = card.transform.Find("Chk");
            if (chk != null) chk.gameObject.SetActive(false);

            // Logo height is 30 px, or 0 when there is no logo, which also drops the logo's top
            // offset below.
            float logoH = logo != null ? 30f : 0f;
            if (logo != null)
            {
                var logoGo = new GameObject("Logo", typeof(RectTransform), typeof(Image));
                logoGo.transform.SetParent(card.transform, false);
                RectTransform lr = (RectTransform)logoGo.transform;
                Vector2 corner = new Vector2(0f, 1f);
                lr.anchorMax = corner;
                lr.anchorMin = corner;
                lr.pivot = new Vector2(0f, 1f);
                lr.anchoredPosition = new Vector2(16f, -14f);
                // Width keeps the sprite's aspect. For example, a 300×100 sprite becomes 90×30.
                lr.sizeDelta = new Vector2(logoH * logo.rect.width / logo.rect.height, logoH);
                Image li = logoGo.GetComponent<Image>();
                li.sprite = logo;
                li.preserveAspect = true;
                li.raycastTarget = false;
            }
            float height = 120f;
            TMP_Text txt = card.GetComponentInChildren<TMP_Text>(true);
            if (txt != null)
            {
                RectTransform tr = txt.rectTransform;
                tr.anchorMin = Vector2.zero;
                tr.anchorMax = Vector2.one;
                tr.pivot = new Vector2(0.5f, 0.5f);
                tr.offsetMin = Vector2.zero;
                tr.offsetMax = Vector2.zero;
                // Text starts 54 px from the top with a logo (14 + 30 + 10) and 14 px without one.
                float top = logo != null ? 14f + logoH + 10f : 14f;
                txt.text = opis;
                txt.color = new Color(SelInk.r, SelInk.g, SelInk.b, 0.85f);
                // Font is 72% of the template size, rounded, with 13 as the minimum. For example,
                // 24 gives 17.28, which rounds to 17.
                txt.fontSize = Mathf.Max(13f, Mathf.Round(txt.fontSize * 0.72f));
                txt.fontStyle = FontStyles.Normal;
                txt.alignment = TextAlignmentOptions.TopLeft;
                txt.textWrappingMode = TextWrappingModes.Normal;
                txt.overflowMode = TextOverflowModes.Overflow;
                txt.margin = Vector4.zero;
                // Before layout the card rect may still be about zero wide, so the content width
                // is used instead.
                float width = rt.rect.width > 10f ? rt.rect.width : contentRoot.rect.width;
                // Measured with a wrap width of card width minus the 16 px side margins (at least
                // 120 px). Height 0 leaves the text height unbounded.
                Vector2 pref = txt.GetPreferredValues(opis, Mathf.Max(120f, width - 32f), 0f);
                txt.margin = new Vector4(16f, top, 16f, 12f);
                // Card height is top margin + text + 16 px. For example, with a logo and 60 px of
                // text: 54 + 60 + 16 = 130.
                height = top + pref.y + 16f;
            }
            rt.sizeDelta = new Vector2(rt.sizeDelta.x, height);
            // 6 px gap below the card.
            return y - height - 6f;
        }

        /// <summary>
        /// Re-dresses the player and the clone from the current prefs, for callers outside the
        /// garage.
        /// </summary>
        public void OdswiezGracza()
        {
            ApplySelectionTo(playerRider);
            SyncPreview();
        }

        /// <summary>
        /// An empty id deletes the key so the default applies. Prefs are saved first, then both
        /// models are re-dressed, the rows redrawn and the garage pushed to the account.
        /// </summary>
        void SelectGarderoba(string key, string id)
        {
            if (string.IsNullOrEmpty(id)) PlayerPrefs.DeleteKey(key);
            else PlayerPrefs.SetString(key, id);
            PlayerPrefs.Save();
            ApplySelectionTo(playerRider);
            SyncPreview();
            RebuildRows();
            KontoUstawienia.PushGarage();
        }

        public void UiTabStroj()
        {
            tab = Tab.Stroj;
            RebuildRows();
            ShowWhole();
        }

        public void UiTabKask()
        {
            tab = Tab.Kask;
            RebuildRows();
            ShowWhole();
        }

        public void UiTabSkora()
        {
            tab = Tab.Skora;
            RebuildRows();
            ShowWhole();
        }

        /// <summary>
        /// Changes the view only when it is not already Caly, so moving between these tabs does not
        /// restart the camera move.
        /// </summary>
        void ShowWhole()
        {
            if (view != View.Caly) SetView(View.Caly);
        }

        public void UiTabRower()
        {
            tab = Tab.Rower;
            RebuildRows();
            // Runner side frames the face for glasses; cyclist side frames the frame.
            SetView(stronaBiegu ? View.Twarz : View.Rama);
        }

        public void UiTabKola()
        {
            tab = Tab.Kola;
            RebuildRows();
            SetView(stronaBiegu ? View.Buty : View.Kola);
        }

        public void UiTabZawodnik()
        {
            UiTabStroj();
        }

        public void UiWhole()
        {
            SetView(View.Caly);
        }

        /// <summary>
        /// Destroys every cached texture and thumbnail, including downloaded ones, and resets the
        /// rival download count, then rescans and re-dresses. A chosen remote suit finds no cached
        /// texture afterwards and shows the default clothes until it is cached again.
        /// </summary>
        public void UiRefresh()
        {
            foreach (var kv in texCache)
                if (kv.Value != null) Destroy(kv.Value);
            texCache.Clear();
            foreignTex = 0;
            foreach (var kv in thumbCache)
                if (kv.Value != null) Destroy(kv.Value);
            thumbCache.Clear();
            ClearSuitThumbs();
            ScanAll();
            RebuildRows();
            ApplySelectionTo(playerRider);
            RandomizeBots();
            SyncPreview();
        }

        /// <summary>
        /// Rebuilds every slot list from scratch. Each list starts with a "default" entry followed
        /// by that slot's remote variants; kask has only its default, and skora holds the SkinOrder
        /// tints.
        /// </summary>
        void ScanAll()
        {
            variants.Clear();
            var suits = new List<Variant> { new Variant { id = "default", label = "QUADERIX" } };
            suits.AddRange(remoteSuits);
            variants["trisuit"] = suits;
            variants["kask"] = new List<Variant> { new Variant { id = "default", label = "JAK STRÓJ" } };
            variants["rower"] = new List<Variant> { new Variant { id = "default", label = "BRAMEVEL (DOMYŚLNA)" } };
            variants["rower"].AddRange(remoteFrames);
            variants["kola"] = new List<Variant> { new Variant { id = "default", label = "DOMYŚLNE" } };
            variants["kola"].AddRange(remoteWheels);
            var skins = new List<Variant>();
            foreach (int i in SkinOrder)
                skins.Add(new Variant { id = i == 0 ? "default" : "tint:" + i, label = SkinNames[i], tint = SkinTints[i] });
            variants["skora"] = skins;
        }

        /// <summary>
        /// A "default" entry followed by the image files found for the folder.
        /// </summary>
        List<Variant> ScanSlot(string folder, string defLabel)
        {
            var list = new List<Variant> { new Variant { id = "default", label = defLabel } };
            list.AddRange(ScanFiles(folder));
            return list;
        }

        /// <summary>
        /// A "Garage" folder next to the folder that contains Application.dataPath, or null when
        /// that path has no parent.
        /// </summary>
        public static string UserGarageRoot()
        {
            DirectoryInfo parent = Directory.GetParent(Application.dataPath);
            return parent != null ? Path.Combine(parent.FullName, "Garage") : null;
        }

        static string BuiltInGarageRoot()
        {
            return Path.Combine(Application.streamingAssetsPath, "Garage");
        }

        /// <summary>
        /// Creates the slot subfolders and writes the readme only if it is missing. Because
        /// userDirReady is set first, a failure is logged and not retried.
        /// </summary>
        static void EnsureUserGarage()
        {
            if (userDirReady) return;
            userDirReady = true;
            string root = UserGarageRoot();
            if (string.IsNullOrEmpty(root)) return;
            try
            {
                foreach (string slot in Slots)
                    Directory.CreateDirectory(Path.Combine(root, slot));
                string readme = Path.Combine(root, "_CZYTAJ.txt");
                if (!File.Exists(readme))
                    File.WriteAllText(readme,
                        "GARAŻ — malowania (folder bezpieczny)\r\n=====================================\r\n\r\n" +
                        "PNG do podfolderu: skora / rower / kola.\r\n" +
                        "Nazwa pliku = nazwa wariantu na liście w grze (po restarcie gry).\r\n" +
                        "Pliki zaczynające się od \"_\" są pomijane (to szablony).\r\n\r\n" +
                        "STROJE (trisuit + kask) przyznaje wyłącznie Bramevel — pojawiają się\r\n" +
                        "w garażu automatycznie po odblokowaniu na koncie.\r\n\r\n" +
                        "Ten katalog leży obok GarvoRia.exe i aktualizacje go nie ruszają.\r\n",
                        System.Text.Encoding.UTF8);
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[Garaż] nie mogę założyć " + root + ": " + e.Message);
            }
        }

        /// <summary>
        /// Scans the user folder before the built-in one with a shared "seen" set, so a built-in
        /// file named like a user file (ignoring case) is skipped and the user's copy is listed.
        /// </summary>
        IEnumerable<Variant> ScanFiles(string folder)
        {
            var seen = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            string user = UserGarageRoot();
            if (!string.IsNullOrEmpty(user))
                foreach (Variant v in ScanDir(Path.Combine(user, folder), seen))
                    yield return v;
            foreach (Variant v in ScanDir(Path.Combine(BuiltInGarageRoot(), folder), seen))
                yield return v;
        }

        /// <summary>
        /// Yields one variant per usable image file in dir, or nothing when dir does not exist.
        /// </summary>
        static IEnumerable<Variant> ScanDir(string dir, HashSet<string> seen)
        {
            if (!Directory.Exists(dir)) yield break;
            string[] files = Directory.GetFiles(dir);
            // Sorted with the default string comparison, which sets the list order.
            System.Array.Sort(files);
            foreach (string file in files)
            {
                string name = Path.GetFileName(file);
                // Names starting with "_" are skipped.
                if (name.StartsWith("_")) continue;
                string ext = Path.GetExtension(file).ToLowerInvariant();
                // Only .png, .jpg and .jpeg are listed, with the extension compared
                // case-insensitively.
                if (ext != ".png" && ext != ".jpg" && ext != ".jpeg") continue;
                // A name already added from an earlier folder is not listed again.
                if (!seen.Add(name)) continue;
                // The id is the file name with its extension. The label drops the extension and
                // turns "_" and "-" into spaces, for example "red_fast-one.png" becomes "RED FAST
                // ONE".
                yield return new Variant
                {
                    id = name,
                    label = Path.GetFileNameWithoutExtension(file).Replace('_', ' ').Replace('-', ' ').ToUpperInvariant(),
                    path = file
                };
            }
        }

        /// <summary>
        /// Returns the cached texture for the path or decodes the file. Unreadable or undecodable
        /// files give null and are not cached, so they are read again on the next request.
        /// </summary>
        Texture2D LoadTex(string path)
        {
            Texture2D tex;
            if (texCache.TryGetValue(path, out tex) && tex != null) return tex;
            try
            {
                byte[] data = File.ReadAllBytes(path);
                // The 2×2 size is a placeholder; LoadImage resizes the texture to the image, and
                // mipmaps are enabled.
                tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                if (!tex.LoadImage(data))
                {
                    Destroy(tex);
                    return null;
                }
                tex.wrapMode = TextureWrapMode.Repeat;
                texCache[path] = tex;
                return tex;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Resolves the texture of the selected variant of a slot. tint stays white unless the
        /// variant carries one, which only skin entries do.
        /// </summary>
        Texture2D TexFor(string slot, string key, out Color tint)
        {
            tint = Color.white;
            List<Variant> list;
            // A slot that is unknown or empty yields no texture and white tint.
            if (!variants.TryGetValue(slot, out list) || list.Count == 0) return null;
            string id = CurrentId(slot, key, list);
            Variant v = list.Find(x => x.id == id);
            if (v == null)
            {
                // An unknown id is warned about once per slot and id, and "default" is never
                // warned about.
                if (id != "default" && warnedMissing.Add(slot + "/" + id))
                    Debug.LogWarning("[Garaż] slot " + slot + ": wariant \"" + id + "\" niedostępny (plik/odblokowanie) — wracam do domyślnego.");
                // Falls back to the "default" entry, or the first entry when there is none. For
                // skin this is "tint:4".
                v = list.Find(x => x.id == "default") ?? list[0];
            }
            tint = v.tint;
            // Remote textures come only from the cache; nothing is downloaded here, so an uncached
            // one yields null.
            if (v.id.StartsWith("remote:"))
            {
                Texture2D remote;
                return texCache.TryGetValue(v.id, out remote) ? remote : null;
            }
            // Default and tint entries have no path and yield null, which makes ApplyLook use the
            // textures captured in Awake.
            if (v.path == null) return null;
            return LoadTex(v.path);
        }

        /// <summary>
        /// Resolves every slot from prefs, then sets gender, bike model and bike items before
        /// ApplyLook, and helmet shape and runner gear after it. Only the player rider triggers
        /// PushLook, so dressing the clone never sends a look.
        /// </summary>
        void ApplySelectionTo(GameObject go)
        {
            if (go == null) return;
            PlecModelu.Ustaw(go, PlecModelu.KobietaGracza);
            // Ensures the variant lists exist when this runs before ApplyLate's first scan.
            if (variants.Count == 0) ScanAll();
            Color skinTint, unused;
            Texture2D suit = TexFor("trisuit", KeyTrisuit, out unused);
            Texture2D kask = TexFor("kask", KeyKask, out unused);
            Texture2D skin = TexFor("skora", KeySkin, out skinTint);
            Texture2D frame = TexFor("rower", KeyRower, out unused);
            Texture2D wheels = TexFor("kola", KeyKola, out unused);
            UstawModelRoweru(go, RiderFit.ModelGracza);
            RowerPrzedmioty.Ustaw(go, RiderFit.RamaGracza, PlayerPrefs.GetString("bramevel.garage.kolam", ""));
            ApplyLook(go, suit, kask, skin, skinTint, frame, wheels);
            ApplyHelmetShape(go);
            BiegGarderoba.Ustaw(go, PlayerPrefs.GetString("bramevel.garage.okulary", ""), PlayerPrefs.GetString("bramevel.garage.glowa", ""),
                PlayerPrefs.GetString("bramevel.garage.buty", ""), PlayerPrefs.GetString("bramevel.garage.skarpety", ""));
            if (go == playerRider) PushLook();
        }

        /// <summary>
        /// A remote item finished loading, so the player and clone are re-dressed and open rows
        /// redrawn.
        /// </summary>
        void PoPrzedmiocie(string id)
        {
            if (playerRider == null) return;
            ApplySelectionTo(playerRider);
            SyncPreview();
            if (panel != null && panel.activeInHierarchy) RebuildRows();
        }

        /// <summary>
        /// The item list changed; only the rows need redrawing.
        /// </summary>
        void PoLiscie()
        {
            if (panel != null && panel.activeInHierarchy) RebuildRows();
        }

        /// <summary>
        /// Objects without a RiderFit are left unchanged.
        /// </summary>
        static void UstawModelRoweru(GameObject go, RowerModel m)
        {
            RiderFit fit = go != null ? go.GetComponent<RiderFit>() : null;
            if (fit != null) fit.UstawModel(m);
        }

        /// <summary>
        /// Only materials whose names contain one of these parts get garage copies in ApplyLook.
        /// </summary>
        static bool NameHit(Material m)
        {
            return m.name.Contains("M_Clothes") || m.name.Contains("M_Skin") || m.name.Contains("Frame_Saddle")
                || m.name.Contains("M_Wheels") || m.name.Contains("Rower_Cervelo");
        }

        /// <summary>
        /// Gives every matching material its own copy per renderer, cached in instanced, and sets
        /// the slot textures on those copies. Null textures fall back to the defaults from Awake.
        /// </summary>
        void ApplyLook(GameObject root, Texture2D suit, Texture2D kask, Texture2D skinTex, Color skinTint, Texture2D frame, Texture2D wheels)
        {
            if (root == null) return;
            TwarzModelu.Ustaw(root);
            BiegGarderoba.OdswiezRece(root);
            bool kobieta = PlecModelu.JestKobieta(root);
            Texture2D skarpety = BiegGarderoba.TeksturaSkarpet(root);
            Texture2D skarpetyK = BiegGarderoba.TeksturaSkarpetK(root);
            foreach (Renderer rd in root.GetComponentsInChildren<Renderer>(true))
            {
                Material[] mats;
                // When the renderer's materials no longer match the cached copies, for example
                // after a helmet material swap, the stale copies are destroyed and new ones made
                // from the current materials.
                if (instanced.TryGetValue(rd, out mats) && mats != null && !TeSameMaterialy(rd.sharedMaterials, mats))
                {
                    ForgetRenderer(rd);
                    mats = null;
                }
                if (mats == null)
                {
                    Material[] shared = rd.sharedMaterials;
                    bool any = false;
                    mats = new Material[shared.Length];
                    for (int i = 0; i < shared.Length; i++)
                    {
                        mats[i] = shared[i];
                        if (shared[i] != null && NameHit(shared[i]))
                        {
                            // The copy is made from the material ZawodnikV2.Zamiennik returns for
                            // the original, then adjusted by ZawodnikV2.Dostroj.
                            mats[i] = new Material(ZawodnikV2.Zamiennik(shared[i]));
                            // Any existing " (garaz)" suffix is stripped before appending, so
                            // copying a copy never stacks suffixes, and NameHit still matches the
                            // base name.
                            mats[i].name = shared[i].name.Replace(" (garaz)", "") + " (garaz)";
                            ZawodnikV2.Dostroj(mats[i]);
                            createdMats.Add(mats[i]);
                            any = true;
                        }
                    }
                    // Renderers without matching materials are neither changed nor recorded.
                    if (!any) continue;
                    instanced[rd] = mats;
                    rd.sharedMaterials = mats;
                }
                foreach (Material m in mats)
                {
                    if (m == null) continue;
                    string name = m.name;
                    if (name.Contains("M_Clothes"))
                    {
                        // Clothes texture: Helmet renderers use the helmet texture when one is
                        // given, Legs use the sock texture when there is one, and everything else
                        // uses the suit or the default clothes.
                        bool helmet = rd.name == "Helmet";
                        Texture2D body = suit != null ? suit : defClothes;
                        Texture2D tex = helmet && kask != null ? kask : body;
                        if (rd.name == "Legs" && skarpety != null) tex = skarpety;
                        // On the female model, Legs take the female sock texture when present;
                        // other clothes go through PlecModelu.StrojKobiety.
                        m.mainTexture = kobieta && rd.name == "Legs" && skarpetyK != null ? skarpetyK
                            : kobieta ? PlecModelu.StrojKobiety(tex) : tex;
                    }
                    else if (name.Contains("M_Skin"))
                    {
                        // The female model keeps its own skin texture and only the tint is
                        // applied.
                        if (!kobieta) m.mainTexture = skinTex != null ? skinTex : defSkin;
                        m.color = skinTint;
                    }
                    else if (name.Contains("Frame_Saddle"))
                        m.mainTexture = frame != null ? frame : defFrame;
                    else if (name.Contains("M_Wheels"))
                        m.mainTexture = wheels != null ? wheels : defWheels;
                    else if (name.Contains("Rower_Cervelo") && defLakier != null)
                        m.SetTexture("_DetailAlbedoMap", frame != null ? Lakier(frame) : defLakier);
                }
            }
            // Runs after every material is set up for the whole hierarchy.
            ZawodnikV2.Kask(root);
            ZawodnikV2.Rower(root);
            NumerStartowy.Dodaj(root);
        }

        /// <summary>Kolor lakieru ramy: mediana próbek malowania w punktach UV ramy.</summary>
        Texture Lakier(Texture2D src)
        {
            Texture2D cached;
            // Cached per source texture, so each frame paint is sampled once.
            if (lakierCache.TryGetValue(src, out cached) && cached != null) return cached;
            // Blits into a 64×64 sRGB temporary and reads it back so the source can be sampled on
            // the CPU whether or not it is readable.
            RenderTexture tmp = RenderTexture.GetTemporary(64, 64, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            Graphics.Blit(src, tmp);
            // The previously active render target is restored right after the read.
            RenderTexture prev = RenderTexture.active;
            RenderTexture.active = tmp;
            var small = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            small.ReadPixels(new Rect(0f, 0f, 64f, 64f), 0, 0);
            small.Apply();
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(tmp);

            int n = RamaUv.Length / 2;
            float[] rs = new float[n], gs = new float[n], bs = new float[n];
            for (int i = 0; i < n; i++)
            {
                Color c = small.GetPixelBilinear(RamaUv[2 * i], RamaUv[2 * i + 1]);
                rs[i] = c.r;
                gs[i] = c.g;
                bs[i] = c.b;
            }
            Destroy(small);
            // Each channel is sorted on its own, so the result is a per-channel median that need
            // not equal any single sample.
            System.Array.Sort(rs);
            System.Array.Sort(gs);
            System.Array.Sort(bs);
            // Index n/2 is the middle value, or the upper of the two middle values for an even
            // count. The colour is converted to linear space.
            Color lin = new Color(rs[n / 2], gs[n / 2], bs[n / 2]).linear;
            // A linear, half-float 4×4 texture, so values above 1 are kept.
            var tex = new Texture2D(4, 4, TextureFormat.RGBAHalf, false, true) { name = "lakier " + src.name };
            var px = new Color[16];
            for (int i = 0; i < 16; i++)
                px[i] = new Color(lin.r * 2f, lin.g * 2f, lin.b * 2f, 1f);
            tex.SetPixels(px);
            tex.Apply(false, true);
            lakierCache[src] = tex;
            return tex;
        }

        /// <summary>
        /// Gives scene bots random looks, but only when no bot list is configured. Seed 777 makes
        /// the same bots look the same on every run.
        /// </summary>
        void RandomizeBots()
        {
            if (RideConfig.Bots != null && RideConfig.Bots.Length != 0) return;
            GameObject npc = GameObject.Find("NpcRiders");
            if (npc == null) return;
            var rnd = new System.Random(777);
            foreach (Transform bot in npc.transform)
            {
                Texture2D suit = RandomTex("trisuit", rnd);
                Texture2D kask = RandomTex("kask", rnd);
                Texture2D frame = RandomTex("rower", rnd);
                Texture2D wheels = RandomTex("kola", rnd);
                // Skin tint is drawn only from the offered SkinOrder tints.
                Color tint = SkinTints[SkinOrder[rnd.Next(SkinOrder.Length)]];
                ApplyLook(bot.gameObject, suit, kask, null, tint, frame, wheels);
                // About two out of three bots get the tri bike and the rest the road bike.
                UstawModelRoweru(bot.gameObject, rnd.Next(3) != 0 ? RowerModel.Tri : RowerModel.Szosa);
            }
        }

        /// <summary>
        /// Picks an entry uniformly, "default" included. Entries without a file path, which covers
        /// default and remote ones, yield null, and ApplyLook then uses the default textures.
        /// </summary>
        Texture2D RandomTex(string slot, System.Random rnd)
        {
            List<Variant> list;
            if (!variants.TryGetValue(slot, out list) || list.Count == 0) return null;
            Variant v = list[rnd.Next(list.Count)];
            if (v.path == null) return null;
            return LoadTex(v.path);
        }

        /// <summary>
        /// Builds the look sent to others. Each slot id is resolved with the same fallback as
        /// TexFor, and remote entries carry their texture url.
        /// </summary>
        public RiderLook CurrentLook()
        {
            if (variants.Count == 0) ScanAll();
            string url;
            var look = new RiderLook
            {
                suit = ResolvedId("trisuit", KeyTrisuit, out url), suitUrl = url,
                kask = ResolvedId("kask", KeyKask, out url), kaskUrl = url,
                skin = ResolvedId("skora", KeySkin, out _),
                frame = ResolvedId("rower", KeyRower, out url), frameUrl = url,
                wheels = ResolvedId("kola", KeyKola, out url), wheelsUrl = url
            };
            bool shapes = helmetTT != null && helmetRoad != null;
            string ks = KaskKsztalt();
            // A headband or remote item id is sent as is. Otherwise "road" is sent only when both
            // helmet meshes exist, else "tt".
            look.helmet = BiegGarderoba.JestOmius(ks) || PrzedmiotyZdalne.JestZdalny(ks) ? ks
                : shapes && ks == "road" ? "road" : "tt";
            // A chosen frame item id takes precedence over the plain model name.
            look.bike = RiderFit.RamaGracza != "" ? RiderFit.RamaGracza
                : RiderFit.ModelGracza == RowerModel.Szosa ? "road" : "tri";
            look.sport = DyscyplinaGry.Json;
            look.plec = PlecModelu.PlecDoSwiata;
            look.okulary = BiegGarderoba.NormP(PlayerPrefs.GetString("bramevel.garage.okulary", ""), BiegGarderoba.Okulary);
            look.glowa = BiegGarderoba.NormP(PlayerPrefs.GetString("bramevel.garage.glowa", ""), BiegGarderoba.Glowa);
            look.buty = BiegGarderoba.NormP(PlayerPrefs.GetString("bramevel.garage.buty", ""), BiegGarderoba.Buty);
            string kolam = PlayerPrefs.GetString("bramevel.garage.kolam", "");
            string skarpety = PlayerPrefs.GetString("bramevel.garage.skarpety", "");
            // Only remote item ids are sent for wheel model and socks; anything else is sent as
            // empty.
            look.kolam = PrzedmiotyZdalne.JestZdalny(kolam) ? kolam : "";
            look.skarpety = PrzedmiotyZdalne.JestZdalny(skarpety) ? skarpety : "";
            return look;
        }

        /// <summary>
        /// Same resolution as TexFor but returns the id and url. An unknown or empty slot gives
        /// "default" with an empty url.
        /// </summary>
        string ResolvedId(string slot, string key, out string url)
        {
            url = "";
            List<Variant> list;
            if (!variants.TryGetValue(slot, out list) || list.Count == 0) return "default";
            string id = CurrentId(slot, key, list);
            Variant v = list.Find(x => x.id == id) ?? list.Find(x => x.id == "default") ?? list[0];
            url = v.url ?? "";
            return v.id;
        }

        /// <summary>
        /// Sends the player's look only when its JSON differs from the last one sent.
        /// </summary>
        void PushLook()
        {
            RiderLook look = CurrentLook();
            string json = JsonUtility.ToJson(look);
            if (json == lastLookJson) return;
            if (lookBridge == null) lookBridge = FindFirstObjectByType<BridgeClient>(FindObjectsInactive.Include);
            // With no bridge yet, lastLookJson stays unchanged so a later call tries again.
            if (lookBridge == null) return;
            lastLookJson = json;
            lookBridge.SendLook(look);
        }

        /// <summary>
        /// Deterministic look for bot index i. Its suit comes from the default and remote suits
        /// other than the player's own, and the other parts cycle with i.
        /// </summary>
        public RiderLook BotLook(int i)
        {
            if (variants.Count == 0) ScanAll();
            RiderLook me = CurrentLook();
            var look = new RiderLook
            {
                suit = "default", kask = "default", frame = "default", wheels = "default",
                suitUrl = "", kaskUrl = "", frameUrl = "", wheelsUrl = ""
            };
            List<Variant> suits;
            if (variants.TryGetValue("trisuit", out suits))
            {
                List<Variant> pool = suits.FindAll(v => v.id != me.suit && (v.id == "default" || v.id.StartsWith("remote:")));
                if (pool.Count > 0)
                {
                    // Keeps the index non-negative. For example, i = −1 with 3 suits gives (−1 % 3
                    // + 3) % 3 = 2.
                    Variant pick = pool[(i % pool.Count + pool.Count) % pool.Count];
                    look.suit = pick.id;
                    look.suitUrl = pick.url ?? "";
                }
            }
            // For example, i = 0 gives SkinOrder[1] = 1, so "tint:1".
            look.skin = "tint:" + SkinOrder[(i + 1) % SkinOrder.Length];
            // For example, i = 2 gives helmet "road", bike "tri" and gender "K".
            look.helmet = i % 2 == 0 ? "road" : "tt";
            look.bike = i % 3 == 1 ? "road" : "tri";
            look.plec = i % 3 == 2 ? "K" : "M";
            look.okulary = BiegGarderoba.Okulary[(i + 1) % BiegGarderoba.Okulary.Length].id;
            look.glowa = BiegGarderoba.Glowa[(i * 3 + 1) % BiegGarderoba.Glowa.Length].id;
            look.buty = BiegGarderoba.Buty[(i * 2 + 1) % BiegGarderoba.Buty.Length].id;
            return look;
        }

        /// <summary>
        /// Dresses a rival or bot from a received look asynchronously. A null look is replaced by
        /// an empty one, so every slot falls back to defaults.
        /// </summary>
        public void ApplyRemoteLook(GameObject root, RiderLook look)
        {
            if (root == null) return;
            StartCoroutine(CoRemoteLook(root, look ?? new RiderLook()));
        }

        /// <summary>
        /// Waits for the four textures one after another, then applies them. The root is checked
        /// after the waits because it may have been destroyed meanwhile.
        /// </summary>
        IEnumerator CoRemoteLook(GameObject root, RiderLook look)
        {
            Texture2D suit = null, kask = null, frame = null, wheels = null;
            yield return ResolveRemote(look.suit, look.suitUrl, t => suit = t);
            yield return ResolveRemote(look.kask, look.kaskUrl, t => kask = t);
            yield return ResolveRemote(look.frame, look.frameUrl, t => frame = t);
            yield return ResolveRemote(look.wheels, look.wheelsUrl, t => wheels = t);
            if (root == null) yield break;
            // The female model is used only when the look says "K" and the config allows it.
            PlecModelu.Ustaw(root, look.plec == "K" && RideConfig.KobietaModel);
            // Any helmet value other than "road" selects the TT shape. Headband and remote item
            // ids are also passed on as the headband.
            ApplyHelmetShapeFor(root, look.helmet != "road",
                BiegGarderoba.JestOmius(look.helmet) || PrzedmiotyZdalne.JestZdalny(look.helmet) ? look.helmet : "");
            UstawModelRoweru(root, RiderFit.ParseModel(look.bike));
            RowerPrzedmioty.Ustaw(root, look.bike, look.kolam);
            // No skin texture is passed, so the default skin is used with the look's tint.
            ApplyLook(root, suit, kask, null, SkinTintFor(look.skin), frame, wheels);
            BiegGarderoba.Ustaw(root, look.okulary, look.glowa, look.buty, look.skarpety ?? "");
        }

        /// <summary>Strój rywala: tylko z katalogu uploadów serwera ligi, z limitem obcych tekstur.</summary>
        IEnumerator ResolveRemote(string id, string url, System.Action<Texture2D> done)
        {
            // Non-remote ids stand for built-in defaults and resolve to no texture.
            if (string.IsNullOrEmpty(id) || !id.StartsWith("remote:"))
            {
                done(null);
                yield break;
            }
            Texture2D have;
            if (texCache.TryGetValue(id, out have) && have != null)
            {
                done(have);
                yield break;
            }
            // Download is refused for an empty url, one outside the allowed prefix, one containing
            // "..", or once the rival texture cap is reached.
            if (string.IsNullOrEmpty(url) || !url.StartsWith(LookUrlPrefix) || url.Contains("..") || foreignTex >= MaxForeignTex)
            {
                done(null);
                yield break;
            }
            while (inflight.Contains(id)) yield return null;
            if (texCache.TryGetValue(id, out have) && have != null)
            {
                done(have);
                yield break;
            }
            // Marked as in flight until the finally below removes it, whether the download
            // succeeds or fails.
            inflight.Add(id);
            Texture2D got = null;
            try
            {
                using (var tq = UnityWebRequestTexture.GetTexture(url))
                {
                    tq.timeout = 20;
                    yield return tq.SendWebRequest();
                    if (tq.result == UnityWebRequest.Result.Success)
                    {
                        got = DownloadHandlerTexture.GetContent(tq);
                        got.wrapMode = TextureWrapMode.Repeat;
                        texCache[id] = got;
                        // Only successful downloads count toward MaxForeignTex.
                        foreignTex++;
                    }
                    else
                        Debug.LogWarning("[Garaż] strój rywala " + id + " — pobranie nieudane: " + tq.error);
                }
            }
            finally
            {
                inflight.Remove(id);
            }
            done(got);
        }

        /// <summary>
        /// Parses "tint:&lt;n&gt;". A missing, malformed or out-of-range id gives the first offered
        /// tint; for example "tint:9" gives SkinTints[4].
        /// </summary>
        static Color SkinTintFor(string id)
        {
            int i;
            if (!string.IsNullOrEmpty(id) && id.StartsWith("tint:") && int.TryParse(id.Substring(5), out i)
                && i >= 0 && i < SkinTints.Length) return SkinTints[i];
            return SkinTints[SkinOrder[0]];
        }

        /// <summary>
        /// Same as ApplyHelmetShape but with shape and headband given by the caller, for looks
        /// received from others.
        /// </summary>
        void ApplyHelmetShapeFor(GameObject root, bool tt, string opaska = "")
        {
            if (root == null) return;
            bool biegacz = BiegaczSetup.Jest(root);
            bool maOpaske = !string.IsNullOrEmpty(opaska);
            // Without both meshes only visibility changes: the helmet shows unless there is a
            // headband or the model is a runner.
            if (helmetTT == null || helmetRoad == null)
            {
                PokazKask(root, !maOpaske && !biegacz);
                BiegGarderoba.UstawKolarzOpaska(root, opaska);
                return;
            }
            Mesh road = PlecModelu.JestKobieta(root) && PlecModelu.KaskSzosowy != null ? PlecModelu.KaskSzosowy : helmetRoad;
            Mesh mesh = tt ? helmetTT : road;
            Material clothes = null;
            // Looks for a clothes material on any renderer except Helmet, falling back to the one
            // remembered from the player's helmet.
            foreach (Renderer rd in root.GetComponentsInChildren<Renderer>(true))
            {
                if (rd.name == "Helmet") continue;
                foreach (Material m in rd.sharedMaterials)
                {
                    if (m != null && m.name.Contains("M_Clothes"))
                    {
                        clothes = m;
                        break;
                    }
                }
                if (clothes != null) break;
            }
            if (clothes == null) clothes = helmetClothesMat;
            foreach (SkinnedMeshRenderer smr in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (smr.name != "Helmet" || smr.sharedMesh == null) continue;
                string meshName = smr.sharedMesh.name;
                // Only the three known helmet meshes are ever replaced, so other renderers named
                // Helmet are left alone.
                if (meshName != "Helmet" && meshName != "HelmetTT" && meshName != "K_Helmet") continue;
                if (smr.sharedMesh != mesh)
                {
                    smr.sharedMesh = mesh;
                    // Bounds follow the new mesh so culling uses its size.
                    smr.localBounds = mesh.bounds;
                }
                smr.updateWhenOffscreen = true;
                smr.shadowCastingMode = ShadowCastingMode.Off;
                // Cached garage copies for this renderer are dropped before its materials are
                // replaced.
                ForgetRenderer(smr);
                if (tt && shellMat != null)
                {
                    bool visor = mesh.subMeshCount >= 2 && visorMat != null;
                    smr.sharedMaterials = visor ? new[] { shellMat, visorMat } : new[] { shellMat };
                }
                else if (!tt && clothes != null)
                    smr.sharedMaterials = new[] { clothes };
                // Hidden while a headband is worn or the model is a runner.
                smr.enabled = !maOpaske && !biegacz;
            }
            BiegGarderoba.UstawKolarzOpaska(root, opaska);
        }

        /// <summary>
        /// Destroys the garage material copies on every renderer under root and forgets them.
        /// </summary>
        public void ForgetRemote(GameObject root)
        {
            if (root == null) return;
            foreach (Renderer rd in root.GetComponentsInChildren<Renderer>(true))
                ForgetRenderer(rd);
        }

        /// <summary>
        /// True only for two non-null arrays of equal length holding the same material references
        /// at every index.
        /// </summary>
        static bool TeSameMaterialy(Material[] a, Material[] b)
        {
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
                if (a[i] != b[i]) return false;
            return true;
        }

        /// <summary>
        /// First clothes material found on any renderer other than Helmet, or null.
        /// </summary>
        static Material UbranieZ(GameObject root)
        {
            foreach (Renderer rd in root.GetComponentsInChildren<Renderer>(true))
            {
                if (rd.name == "Helmet") continue;
                foreach (Material m in rd.sharedMaterials)
                    if (m != null && m.name.Contains("M_Clothes")) return m;
            }
            return null;
        }

        /// <summary>
        /// Forgets the renderer's cached copies and destroys only those this class created.
        /// </summary>
        void ForgetRenderer(Renderer r)
        {
            Material[] mats;
            if (r == null || !instanced.TryGetValue(r, out mats)) return;
            instanced.Remove(r);
            if (mats == null) return;
            foreach (Material m in mats)
                if (m != null && createdMats.Remove(m)) Destroy(m);
        }

        // ─── Podgląd na ekranie menu jazdy: ten sam klon i ta sama scena co ekran Garażu ───

        public static bool MenuJazdyPodglad(RawImage pole)
        {
            var g = Current;
            return g != null && g.MjPodglad(pole);
        }

        bool MjPodglad(RawImage pole)
        {
            if (pole == null)
            {
                if (mjPole == null) return true;            // nikt nie prosił — nie ruszamy cudzego pola
                mjPole = null;
                previewImage = mjGarazPole;                 // pole garażu wraca do życia
                if (previewImage != null && stageRt != null) previewImage.texture = stageRt;
                return true;
            }
            if (playerRider == null) return false;

            // Garaż w oknie — własne pozy: nie ruszamy.
            if (panel != null && panel.activeInHierarchy) return false;
            // The garage's own field is saved only on the first borrow, so a second borrow does
            // not save the borrowed field in its place.
            if (mjPole == null) mjGarazPole = previewImage;
            mjPole = pole;
            previewImage = pole;
            try
            {
                ScanAll();
                EnsureStage();
                // No stage could be built (no player rider), so the half-made borrow is undone.
                if (stageRoot == null) { MjPodglad(null); return false; }
                StronaDyscypliny();
                SyncPreview();
                if (!stageRoot.activeSelf) stageRoot.SetActive(true);
                pole.texture = stageRt;
                // Turntable is reset so the ride menu always starts from the same angle.
                turntable.localRotation = Quaternion.identity;
                // Instant frame view: snapFrames becomes 2, and MenuJazdyScena reports ready once
                // they have run.
                SetView(View.Rama, instant: true);
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[garaż] podgląd dla menu jazdy: " + e.Message);
                MjPodglad(null);                              // pół-wyjęty podgląd nie może zostać za stroną
                return false;
            }
            return true;
        }

        /// <summary>Scena podglądu dla menu jazdy; gotowa, gdy po przygotowaniu kadr został już ustawiony.</summary>
        internal static bool MenuJazdyScena(out Camera kam, out Transform klon, out RenderTexture obraz)
        {
            var g = Current;
            kam = g != null ? g.stageCam : null;
            klon = g != null && g.previewClone != null ? g.previewClone.transform : null;
            obraz = g != null ? g.stageRt : null;
            // Ready only while a ride menu field holds the preview and the snap frames have
            // finished, so callers never see a half-placed camera.
            return g != null && g.mjPole != null
                   && kam != null && klon != null && obraz != null
                   && g.snapFrames <= 0;
        }

        /// <summary>Punkt części na scenie podglądu menu jazdy (UV 0–1).</summary>
        public static bool MenuJazdyPunkt(string czesc, out Vector2 uv)
        {
            uv = default;
            var g = Current;
            if (g == null || g.mjPole == null || g.stageCam == null || g.previewClone == null
                || g.snapFrames > 0) return false;
            var root = g.previewClone.transform;
            // Bones come from the humanoid Animator on this avatar path; a non-humanoid Animator
            // counts as none.
            var avatar = root.Find("Avatar/SK_Male_Cyclist_A-Pose");
            Animator human = avatar != null ? avatar.GetComponent<Animator>() : null;
            if (human != null && !human.isHuman) human = null;
            var bike = root.Find("Avatar/BikeVisual");
            Vector3 wsp;
            switch (czesc)
            {
                case "korba":
                {
                    Transform t = bike != null ? FindChild(bike, "Dummy_RB_Crank_Arm") : null;
                    if (t == null) return false;
                    wsp = t.position;
                    break;
                }
                case "piasta_tyl":
                {
                    Transform t = bike != null ? FindChild(bike, "Dummy_RB_Rear_Wheel") : null;
                    if (t == null) return false;
                    wsp = t.position;
                    break;
                }
                case "styk_przod":
                {
                    Transform t = bike != null ? FindChild(bike, "Dummy_RB_Front_Wheel") : null;
                    if (t == null) return false;
                    wsp = t.position;
                    wsp.y = root.position.y;                       // styk z podłożem, nie środek koła
                    break;
                }
                case "dlon":
                {
                    Transform t = human != null ? human.GetBoneTransform(HumanBodyBones.RightHand) : null;
                    if (t == null) return false;
                    wsp = t.position;
                    break;
                }
                case "klatka":
                {
                    Transform t = human != null ? human.GetBoneTransform(HumanBodyBones.Chest) : null;
                    if (t == null) return false;
                    wsp = t.position;
                    break;
                }
                default: return false;
            }
            // Viewport x and y are 0–1 inside the picture. Points off to the side still return
            // true with values outside that range.
            Vector3 vp = g.stageCam.WorldToViewportPoint(wsp);
            if (vp.z <= 0f) return false;                     // za kamerą
            uv = new Vector2(vp.x, vp.y);
            return true;
        }

        /// <summary>
        /// Framing used while nowyWidok is on: the whole runner, or the frame for the cyclist.
        /// </summary>
        View WidokNowy => stronaBiegu ? View.Caly : View.Rama;

        /// <summary>
        /// Switches the forced framing and, if the garage panel itself is showing, applies it
        /// instantly.
        /// </summary>
        public void NowyWidok(bool on)
        {
            if (nowyWidok == on) return;
            nowyWidok = on;
            if (panel != null && panel.activeInHierarchy && mjPole == null && stageCam != null)
                SetView(on ? WidokNowy : View.Caly, instant: true);
        }

        /// <summary>
        /// Like MenuJazdyPunkt but only while the garage panel itself shows the preview. It offers
        /// more body parts and picks the side nearer the camera.
        /// </summary>
        public static bool NowyPunkt(string czesc, out Vector2 uv)
        {
            uv = default;
            var g = Current;
            if (g == null || g.mjPole != null || g.stageCam == null || g.previewClone == null || g.snapFrames > 0)
                return false;
            if (g.panel == null || !g.panel.activeInHierarchy) return false;
            Camera cam = g.stageCam;
            Transform root = g.previewClone.transform;
            Transform avatar = root.Find("Avatar/SK_Male_Cyclist_A-Pose");
            Animator anim = avatar != null ? avatar.GetComponent<Animator>() : null;

            Transform Kosc(HumanBodyBones hb)
            {
                return anim != null ? anim.GetBoneTransform(hb) : null;
            }

            // Computes the left and right points, each t of the way from bone A to bone B, and
            // returns the one nearer the camera. If only one side exists, that side is returned.
            Vector3? Blizsza(HumanBodyBones lewyA, HumanBodyBones prawyA, HumanBodyBones lewyB, HumanBodyBones prawyB, float t)
            {
                Transform la = Kosc(lewyA), lb = Kosc(lewyB), pa = Kosc(prawyA), pb = Kosc(prawyB);
                Vector3? lewa = la != null && lb != null ? Vector3.Lerp(la.position, lb.position, t) : (Vector3?)null;
                Vector3? prawa = pa != null && pb != null ? Vector3.Lerp(pa.position, pb.position, t) : (Vector3?)null;
                if (!lewa.HasValue) return prawa;
                if (!prawa.HasValue) return lewa;
                Vector3 oko = cam.transform.position;
                return (lewa.Value - oko).sqrMagnitude <= (prawa.Value - oko).sqrMagnitude ? lewa : prawa;
            }

            if (anim != null && !anim.isHuman) anim = null;
            Transform bike = root.Find("Avatar/BikeVisual");
            bool bikeOn = bike != null && bike.gameObject.activeInHierarchy;
            // Offsets below are in metres at avatar scale 1 and scaled by the avatar's height
            // scale.
            float skala = avatar != null ? avatar.lossyScale.y : 1f;
            Vector3 wsp;
            switch (czesc)
            {
                case "klatka":
                {
                    Transform t = Kosc(HumanBodyBones.Chest);
                    if (t == null) return false;
                    wsp = t.position;
                    break;
                }
                case "glowa":
                {
                    Transform t = Kosc(HumanBodyBones.Head);
                    if (t == null) return false;
                    wsp = t.position + root.up * (0.16f * skala) - root.forward * (0.05f * skala);
                    break;
                }
                case "oczy":
                {
                    Transform t = Kosc(HumanBodyBones.Head);
                    if (t == null) return false;
                    wsp = t.position + root.up * (0.062f * skala) + root.forward * (0.074f * skala);
                    break;
                }
                case "golen":
                {
                    Vector3? p = Blizsza(HumanBodyBones.LeftLowerLeg, HumanBodyBones.RightLowerLeg,
                        HumanBodyBones.LeftFoot, HumanBodyBones.RightFoot, 0.45f);
                    if (!p.HasValue) return false;
                    wsp = p.Value;
                    break;
                }
                case "dlon":
                {
                    Vector3? p = Blizsza(HumanBodyBones.LeftHand, HumanBodyBones.RightHand,
                        HumanBodyBones.LeftHand, HumanBodyBones.RightHand, 0f);
                    if (!p.HasValue) return false;
                    wsp = p.Value;
                    break;
                }
                case "stopa":
                {
                    Vector3? p = Blizsza(HumanBodyBones.LeftFoot, HumanBodyBones.RightFoot,
                        HumanBodyBones.LeftToes, HumanBodyBones.RightToes, 0.5f);
                    // Without toe bones, the foot bone itself is used.
                    if (!p.HasValue)
                        p = Blizsza(HumanBodyBones.LeftFoot, HumanBodyBones.RightFoot,
                            HumanBodyBones.LeftFoot, HumanBodyBones.RightFoot, 0f);
                    if (!p.HasValue) return false;
                    wsp = p.Value;
                    break;
                }
                case "korba":
                {
                    // Bike parts are used only while the bike is active.
                    Transform t = bikeOn ? FindChild(bike, "Dummy_RB_Crank_Arm") : null;
                    if (t == null) return false;
                    wsp = t.position;
                    break;
                }
                case "styk_przod":
                {
                    Transform t = bikeOn ? FindChild(bike, "Dummy_RB_Front_Wheel") : null;
                    if (t == null) return false;
                    wsp = t.position;
                    wsp.y = root.position.y;
                    break;
                }
                default: return false;
            }
            Vector3 vp = cam.WorldToViewportPoint(wsp);
            if (vp.z <= 0f) return false;
            uv = new Vector2(vp.x, vp.y);
            return true;
        }

        /// <summary>
        /// Returns the close-up texture for a part, or null when the close-up is not possible.
        /// </summary>
        public static Texture NowyZbliska(string co)
        {
            var g = Current;
            return g != null ? g.Zbliska(co) : null;
        }

        /// <summary>
        /// Turns the close-up camera on for a part and returns its texture. This works only on the
        /// cyclist side with the garage panel showing; otherwise the camera is turned off and null
        /// returned.
        /// </summary>
        Texture Zbliska(string co)
        {
            bool ok = !string.IsNullOrEmpty(co) && !stronaBiegu && stageRoot != null && stageCam != null
                      && previewClone != null && panel != null && panel.activeInHierarchy && mjPole == null;
            if (!ok)
            {
                if (zblCam != null && zblCam.enabled) zblCam.enabled = false;
                return null;
            }
            if (zblCam == null)
            {
                // Created once as a child of the stage, so it is hidden and shown together with
                // stageRoot.
                var go = new GameObject("GarageCamZblizenie", typeof(Camera));
                go.transform.SetParent(stageRoot.transform, false);
                zblCam = go.GetComponent<Camera>();
                // Copies the stage camera's settings, then overrides target, background, fov and
                // the URP data.
                zblCam.CopyFrom(stageCam);
                zblRt = new RenderTexture(760, 340, 16, RenderTextureFormat.ARGB32) { name = "garaz_zblizenie" };
                zblCam.targetTexture = zblRt;
                zblCam.clearFlags = CameraClearFlags.SolidColor;
                zblCam.backgroundColor = new Color(0.02f, 0.043f, 0.118f, 1f);
                zblCam.fieldOfView = 22f;
                zblCam.allowHDR = false;
                zblCam.allowMSAA = false;
                var data = zblCam.GetUniversalAdditionalCameraData();
                if (data != null)
                {
                    data.renderType = CameraRenderType.Base;
                    data.renderPostProcessing = false;
                    data.antialiasing = AntialiasingMode.None;
                    data.requiresColorOption = CameraOverrideOption.Off;
                    data.requiresDepthOption = CameraOverrideOption.Off;
                }
                Debug.Log("[garaż] zbliżenie części: druga kamera podglądu 760×340");
            }
            zblCo = co;
            if (!zblCam.enabled) zblCam.enabled = true;
            UstawZbliska();
            return zblRt;
        }

        /// <summary>
        /// Places the close-up camera each frame, turning it off whenever the target part or the
        /// garage panel is unavailable.
        /// </summary>
        void UstawZbliska()
        {
            if (zblCam == null || !zblCam.enabled) return;
            if (panel == null || !panel.activeInHierarchy || mjPole != null || previewClone == null || stageCam == null)
            {
                zblCam.enabled = false;
                return;
            }
            Transform root = previewClone.transform;
            Transform avatar = root.Find("Avatar/SK_Male_Cyclist_A-Pose");
            Animator anim = avatar != null ? avatar.GetComponent<Animator>() : null;
            if (anim != null && !anim.isHuman) anim = null;
            Transform bike = root.Find("Avatar/BikeVisual");
            // Offsets below are written for an avatar scale of 0.75 and scaled by skala / 0.75;
            // 0.75 is also the fallback when there is no avatar.
            float skala = avatar != null ? avatar.lossyScale.y : 0.75f;
            Vector3 cel;
            float wysokosc;
            if (zblCo == "kolo_tyl")
            {
                Transform kolo = bike != null ? FindChild(bike, "Dummy_RB_Rear_Wheel") : null;
                if (kolo == null)
                {
                    zblCam.enabled = false;
                    return;
                }
                cel = kolo.position;
                // Framed size is 2.9× the hub height above the clone's root, at least 0.3. For
                // example, a hub 0.34 m up gives about 0.99 m.
                wysokosc = Mathf.Max(0.3f, (kolo.position.y - root.position.y) * 2.9f);
            }
            else
            {
                Transform prawa = anim != null ? anim.GetBoneTransform(HumanBodyBones.RightHand) : null;
                Transform lewa = anim != null ? anim.GetBoneTransform(HumanBodyBones.LeftHand) : null;
                Transform przedramie = anim != null ? anim.GetBoneTransform(HumanBodyBones.RightLowerArm) : null;
                if (prawa == null)
                {
                    zblCam.enabled = false;
                    return;
                }
                // Midpoint of both hands, pulled 25% toward the right forearm, then lowered 0.07 m
                // at scale 0.75.
                cel = lewa != null ? (prawa.position + lewa.position) * 0.5f : prawa.position;
                if (przedramie != null) cel = Vector3.Lerp(cel, przedramie.position, 0.25f);
                cel += Vector3.down * (0.07f * skala / 0.75f);
                // For example, skala 0.9 gives 0.7 × 0.9 / 0.75 = 0.84.
                wysokosc = 0.7f * skala / 0.75f;
            }
            zblCam.transform.rotation = stageCam.transform.rotation;
            float aspect = zblRt != null ? (float)zblRt.width / zblRt.height : 2.2f;
            // Because the tangent is multiplied by the aspect, wysokosc spans the frame's width.
            // For example, 0.7 with fov 22° and 760/340 gives about 0.81 m.
            float odl = wysokosc * 0.5f / (Mathf.Tan(zblCam.fieldOfView * 0.5f * Mathf.Deg2Rad) * aspect);
            // Shares the stage camera's rotation and backs off along its forward axis from the
            // target.
            zblCam.transform.position = cel - zblCam.transform.forward * odl;
        }

        /// <summary>
        /// Builds the preview stage once: turntable, a stripped clone of the player rider, camera,
        /// render texture and lights. It does nothing without a player rider.
        /// </summary>
        void EnsureStage()
        {
            if (stageRoot != null || playerRider == null) return;
            stageRoot = new GameObject("GarageStage");
            // 650 units up, away from the level.
            stageRoot.transform.position = new Vector3(0f, 650f, 0f);
            turntable = new GameObject("Turntable").transform;
            turntable.SetParent(stageRoot.transform, false);

            GameObject clone = BiegaczSetup.KlonKolarza(playerRider);
            clone.transform.SetParent(turntable, false);
            clone.name = "GaragePreviewRider";
            clone.transform.localPosition = Vector3.zero;
            clone.transform.localRotation = Quaternion.identity;
            RiderController rc = clone.GetComponent<RiderController>();
            // Driving components are removed so the clone only poses on the turntable.
            if (rc != null) Destroy(rc);
            WheelsAndCranks wc = clone.GetComponent<WheelsAndCranks>();
            if (wc != null) Destroy(wc);
            Animator[] anims = null;
            CyclistAnimator ca = clone.GetComponent<CyclistAnimator>();
            if (ca != null)
            {
                // The animators are taken before CyclistAnimator is destroyed so poses can still
                // be set on them.
                anims = ca.animators;
                Destroy(ca);
            }
            BikeSync sync = clone.GetComponent<BikeSync>();
            if (sync != null)
            {
                // BikeSync stays but is detached from any rider and given zero speed.
                sync.rider = null;
                sync.overrideSpeed = 0f;
            }
            if (anims != null)
            {
                foreach (Animator an in anims)
                {
                    if (an == null) continue;
                    // AlwaysAnimate keeps the pose updating even when the animator would otherwise
                    // be culled.
                    an.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                    an.Play("Idle");
                }
            }
            RiderFit fit = clone.GetComponent<RiderFit>();
            if (fit != null) fit.podglad = true;
            previewAnims = anims;
            previewPose = clone.GetComponent<AeroPose>();
            previewAero = false;
            // Skinned renderers keep updating their bounds so parts are not culled away at close
            // framings.
            foreach (SkinnedMeshRenderer smr in clone.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                smr.updateWhenOffscreen = true;
            if (GarvoRiaDev.IsDev)
            {
                foreach (SkinnedMeshRenderer smr in clone.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (smr.name != "Helmet") continue;
                    Debug.Log(string.Format("[garaz] Helmet w klonie: active={0} enabled={1} mesh={2} bones={3} root={4}",
                        smr.gameObject.activeInHierarchy, smr.enabled,
                        smr.sharedMesh != null ? smr.sharedMesh.name : "NULL",
                        smr.bones != null ? smr.bones.Length : 0,
                        smr.rootBone != null ? smr.rootBone.name : "NULL"));
                }
            }
            // Set only after the clone is fully prepared; code that checks previewClone treats the
            // stage as present from here on.
            previewClone = clone;

            var camGo = new GameObject("GarageCam", typeof(Camera));
            camGo.transform.SetParent(stageRoot.transform, false);
            // Starting pose only; the first shot replaces it.
            camGo.transform.localPosition = new Vector3(0f, 1.15f, -4.2f);
            camGo.transform.localRotation = Quaternion.Euler(4f, 0f, 0f);
            stageCam = camGo.GetComponent<Camera>();
            stageCam.fieldOfView = 30f;
            stageCam.nearClipPlane = 0.05f;
            stageCam.farClipPlane = 50f;
            stageCam.clearFlags = CameraClearFlags.SolidColor;
            // Transparent clear colour, so the UI behind the RawImage shows through around the
            // rider.
            stageCam.backgroundColor = new Color(0f, 0f, 0f, 0f);
            stageCam.allowHDR = false;
            stageCam.allowMSAA = false;
            var data = stageCam.GetUniversalAdditionalCameraData();
            if (data != null)
            {
                data.renderType = CameraRenderType.Base;
                data.renderPostProcessing = false;
                data.antialiasing = AntialiasingMode.None;
                data.requiresColorOption = CameraOverrideOption.Off;
                data.requiresDepthOption = CameraOverrideOption.Off;
            }
            // Used when the field has no usable size yet; EnsureRtSize corrects it once layout is
            // done.
            int w = 800, h = 840;
            if (previewImage != null)
            {
                Rect r = previewImage.rectTransform.rect;
                if (r.width > 50f && r.height > 50f)
                {
                    w = Mathf.RoundToInt(r.width * 1.25f);
                    h = Mathf.RoundToInt(r.height * 1.25f);
                }
            }
            stageRt = new RenderTexture(w, h, 16, RenderTextureFormat.ARGB32);
            stageCam.targetTexture = stageRt;
            if (previewImage != null) previewImage.texture = stageRt;
            BuildStudioLights(stageRoot.transform);
        }

        /// <summary>
        /// Dresses the preview clone like the player; does nothing before the stage exists.
        /// </summary>
        void SyncPreview()
        {
            if (previewClone != null) ApplySelectionTo(previewClone);
        }

        /// <summary>
        /// Freezes the clone in the aero pose at AeroKorba of the Easy state, or lets it idle
        /// again. Repeated calls with the same state do nothing.
        /// </summary>
        void UstawPozeKlona(bool aero)
        {
            if (previewAnims == null || previewAero == aero) return;
            previewAero = aero;
            foreach (Animator an in previewAnims)
            {
                if (an == null || !an.isActiveAndEnabled || an.runtimeAnimatorController == null) continue;
                if (aero)
                {
                    an.Play("Easy", 0, AeroKorba);
                    an.speed = 0f;
                }
                else
                {
                    an.speed = 1f;
                    an.Play("Idle", 0, 0f);
                }
            }
            // 1 forces the aero pose in AeroPose and −1 releases it.
            if (previewPose != null) previewPose.wymusPoze = aero ? 1 : -1;
        }

        public View CurrentView => view;

        /// <summary>
        /// Switches the framing, either instantly via snap frames or as an eased move from the
        /// current camera pose. The aero pose is used only for the Rama view.
        /// </summary>
        void SetView(View v, bool instant = false)
        {
            // While nowyWidok is on outside the ride menu, every view request becomes WidokNowy. A
            // non-instant request for the view already shown does nothing.
            if (nowyWidok && mjPole == null)
            {
                View nowy = WidokNowy;
                if (!instant && view == nowy && stageCam != null && previewClone != null && turntable != null) return;
                v = nowy;
            }
            view = v;
            // The button is written only when its state differs from the wanted one.
            if (wholeBtn != null && wholeBtn.activeSelf != (v != View.Caly)) wholeBtn.SetActive(v != View.Caly);
            // Without a stage only the view and button are updated; the next snap or SetView
            // frames it.
            if (stageCam == null || previewClone == null || turntable == null) return;
            UstawPozeKlona(v == View.Rama);
            dragging = false;
            // Instant: two frames of recomputation in UpdateShot, with no easing.
            if (instant)
            {
                snapFrames = 2;
                camAnim = false;
                return;
            }
            // Target is computed now from the current pose and aspect; if no part spheres are
            // found, the camera stays put.
            if (!ComputeShot(previewClone, v, ShotAspect(), out shotTo, ZapasKadru(v))) return;
            // The move starts from wherever the camera is, including partway through an earlier
            // move.
            shotFrom = CurrentPose();
            camT = 0f;
            camAnim = true;
            // Bike-only hiding is switched at the start of the move, not at its end.
            SetBikeOnly(shotTo.bikeOnly);
            Bounds box;
            PartBox(previewClone, v, out box);
            Transform avatar = previewClone.transform.Find("Avatar/SK_Male_Cyclist_A-Pose");
            Debug.Log(string.Format("[garaż] ujęcie {0}: proporcje {1:0.00} (RT {2}, cam.aspect {3:0.00}), ", v, ShotAspect(),
                          stageRt != null ? stageRt.width + "×" + stageRt.height : "-", stageCam.aspect)
                      + string.Format("kamera {0} fov {1:0} yaw {2:0}, część {3} {4}, ", shotTo.camPos.ToString("F2"),
                          shotTo.fov, shotTo.yaw, box.center.ToString("F2"), box.size.ToString("F2"))
                      + string.Format("skala kolarza {0:0.00}, przesunięcie {1}",
                          avatar != null ? avatar.lossyScale.y : 0f, shotTo.offset.ToString("F2")));
        }

        /// <summary>
        /// Applies snap frames first, otherwise advances the eased move toward shotTo over CamTime
        /// seconds.
        /// </summary>
        void UpdateShot()
        {
            if (stageCam == null || previewClone == null || turntable == null) return;
            if (snapFrames > 0)
            {
                snapFrames--;
                camAnim = false;
                ShotPose pose;
                if (ComputeShot(previewClone, view, ShotAspect(), out pose, ZapasKadru(view)))
                {
                    ApplyShot(turntable, previewClone, stageCam, pose);
                    SetBikeOnly(pose.bikeOnly);
                }
                return;
            }
            if (!camAnim) return;
            // Unscaled time keeps the move running when the game's time scale is 0.
            camT = Mathf.Min(1f, camT + Time.unscaledDeltaTime / CamTime);
            float k = Mathf.SmoothStep(0f, 1f, camT);
            ApplyShot(turntable, previewClone, stageCam, new ShotPose
            {
                yaw = Mathf.LerpAngle(shotFrom.yaw, shotTo.yaw, k),
                pitch = Mathf.Lerp(shotFrom.pitch, shotTo.pitch, k),
                fov = Mathf.Lerp(shotFrom.fov, shotTo.fov, k),
                offset = Vector3.Lerp(shotFrom.offset, shotTo.offset, k),
                camPos = Vector3.Lerp(shotFrom.camPos, shotTo.camPos, k)
            });
            if (camT >= 1f)
            {
                camAnim = false;
                Debug.Log(string.Format("[garaż] ujęcie {0} gotowe: kamera {1} fov {2:0}, obrotnica {3:0}", view,
                    stageCam.transform.localPosition.ToString("F2"), stageCam.fieldOfView, turntable.localEulerAngles.y));
            }
        }

        /// <summary>
        /// Extra framing margin on the runner side: 1.45 for the face, 1.12 for the full body,
        /// otherwise none.
        /// </summary>
        float ZapasKadru(View v)
        {
            if (!stronaBiegu) return 1f;
            if (v == View.Twarz) return 1.45f;
            return v == View.Caly ? 1.12f : 1f;
        }

        /// <summary>
        /// Prefers the render texture's aspect, which the camera renders into, over the camera's
        /// own aspect.
        /// </summary>
        float ShotAspect()
        {
            if (stageRt != null && stageRt.height > 0) return (float)stageRt.width / stageRt.height;
            return stageCam != null ? stageCam.aspect : 1f;
        }

        ShotPose CurrentPose()
        {
            return new ShotPose
            {
                yaw = turntable.localEulerAngles.y,
                pitch = Mathf.DeltaAngle(0f, stageCam.transform.localEulerAngles.x),
                fov = stageCam.fieldOfView,
                offset = previewClone.transform.localPosition,
                camPos = stageCam.transform.localPosition
            };
        }

        /// <summary>
        /// Hides every currently enabled avatar renderer, or re-enables exactly those it hid.
        /// Turning it on twice does nothing more.
        /// </summary>
        void SetBikeOnly(bool on)
        {
            if (on)
            {
                if (hiddenRider.Count > 0 || previewClone == null) return;
                Transform avatar = previewClone.transform.Find("Avatar/SK_Male_Cyclist_A-Pose");
                if (avatar == null) return;
                foreach (Renderer rd in avatar.GetComponentsInChildren<Renderer>(true))
                {
                    if (!rd.enabled) continue;
                    rd.enabled = false;
                    hiddenRider.Add(rd);
                }
                return;
            }
            if (hiddenRider.Count > 0)
            {
                foreach (Renderer rd in hiddenRider)
                    if (rd != null) rd.enabled = true;
                hiddenRider.Clear();
            }
        }

        /// <summary>
        /// Fits a camera to the spheres of view v. The clone is centred horizontally on the
        /// turntable, sphere positions are turned by the shot's yaw and projected on the pitched
        /// camera axes, and the camera backs off until every sphere fits both vertically and
        /// horizontally.
        /// </summary>
        public static bool ComputeShot(GameObject clone, View v, float aspect, out ShotPose pose, float padMul = 1f)
        {
            Shot s = Shots[Mathf.Clamp((int)v, 0, Shots.Length - 1)];
            pose = new ShotPose { yaw = s.yaw, pitch = s.pitch, fov = s.fov, bikeOnly = s.bikeOnly };
            var sph = new List<Vector4>(20);
            if (!PartSpheres(clone, v, sph)) return false;
            Vector3 center = SpheresBox(sph).center;
            // Only x and z are moved so the feet stay at turntable height; the centre height goes
            // into camPos instead.
            pose.offset = new Vector3(-center.x, 0f, -center.z);
            Quaternion yawQ = Quaternion.Euler(0f, s.yaw, 0f);
            Quaternion pitchQ = Quaternion.Euler(s.pitch, 0f, 0f);
            Vector3 fwd = pitchQ * Vector3.forward;
            Vector3 up = pitchQ * Vector3.up;
            Vector3 right = pitchQ * Vector3.right;
            var pts = new Vector3[sph.Count];
            float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue, maxY = float.MinValue;
            for (int i = 0; i < sph.Count; i++)
            {
                Vector4 sp = sph[i];
                pts[i] = yawQ * (new Vector3(sp.x, sp.y, sp.z) - center);
                float x = Vector3.Dot(pts[i], right);
                float y = Vector3.Dot(pts[i], up);
                minX = Mathf.Min(minX, x - sp.w);
                maxX = Mathf.Max(maxX, x + sp.w);
                minY = Mathf.Min(minY, y - sp.w);
                maxY = Mathf.Max(maxY, y + sp.w);
            }
            float cx = (minX + maxX) * 0.5f;
            float cy = (minY + maxY) * 0.5f;
            float tan = Mathf.Tan(s.fov * 0.5f * Mathf.Deg2Rad);
            // Aspect is floored at 0.3 so a collapsed texture cannot push the camera out without
            // limit.
            float asp = Mathf.Max(0.3f, aspect);
            // 0.4 is the closest distance the camera is placed at.
            float dist = 0.4f;
            for (int i = 0; i < sph.Count; i++)
            {
                float r = sph[i].w;
                float dx = Vector3.Dot(pts[i], right) - cx;
                float dy = Vector3.Dot(pts[i], up) - cy;
                float dz = Vector3.Dot(pts[i], fwd);
                // Distance needed for one sphere. For example, fov 30° (tan 15° ≈ 0.268), |dy|
                // 0.5, r 0.1, pad 1.06 and dz 0 gives 0.636 / 0.268 ≈ 2.37.
                dist = Mathf.Max(dist,
                    (Mathf.Abs(dy) + r) * s.pad * padMul / tan - dz,
                    (Mathf.Abs(dx) + r) * s.pad * padMul / (tan * asp) - dz);
            }
            // Position in stage space: the fitted centre offset along the camera's right and up
            // axes, then backed off along forward.
            pose.camPos = new Vector3(0f, center.y, 0f) + right * cx + up * cy - fwd * dist;
            return true;
        }

        /// <summary>
        /// Applies a pose: yaw turns the turntable, offset moves the clone, and the camera gets
        /// position, pitch and fov. Null parts are skipped.
        /// </summary>
        public static void ApplyShot(Transform turntable, GameObject clone, Camera cam, ShotPose p)
        {
            if (turntable != null) turntable.localRotation = Quaternion.Euler(0f, p.yaw, 0f);
            if (clone != null) clone.transform.localPosition = p.offset;
            if (cam == null) return;
            cam.transform.localPosition = p.camPos;
            cam.transform.localRotation = Quaternion.Euler(p.pitch, 0f, 0f);
            cam.fieldOfView = p.fov;
        }

        /// <summary>
        /// World box of view v's spheres in rider space, or default when there are none.
        /// </summary>
        public static bool PartBox(GameObject rider, View v, out Bounds box)
        {
            var sph = new List<Vector4>(20);
            bool ok = PartSpheres(rider, v, sph);
            box = ok ? SpheresBox(sph) : default(Bounds);
            return ok;
        }

        /// <summary>
        /// Needs at least one sphere, since it starts from sph[0]; PartSpheres returns false on an
        /// empty list so callers can check first.
        /// </summary>
        static Bounds SpheresBox(List<Vector4> sph)
        {
            var box = new Bounds(sph[0], Vector3.one * (2f * sph[0].w));
            for (int i = 1; i < sph.Count; i++)
                box.Encapsulate(new Bounds(sph[i], Vector3.one * (2f * sph[i].w)));
            return box;
        }

        /// <summary>Kule (xyz w układzie kolarza, w = promień) opisujące część widoczną w danym ujęciu.</summary>
        public static bool PartSpheres(GameObject rider, View v, List<Vector4> outList)
        {
            outList.Clear();
            if (rider == null) return false;
            Transform root = rider.transform;
            // All spheres are stored in the rider's local frame, so the clone's rotation does not
            // affect the fit.
            Quaternion inv = Quaternion.Inverse(root.rotation);
            Transform avatar = root.Find("Avatar/SK_Male_Cyclist_A-Pose");
            Animator anim = avatar != null ? avatar.GetComponent<Animator>() : null;
            if (anim != null && !anim.isHuman) anim = null;
            Transform bike = root.Find("Avatar/BikeVisual");
            // An inactive bike counts as absent, so no wheel or handlebar spheres are added.
            if (bike != null && !bike.gameObject.activeSelf) bike = null;
            Vector3 up = root.up;
            Vector3 fwd = root.forward;
            // Bone offsets and radii scale with the avatar, and the scale is floored at 0.1.
            float k = avatar != null ? Mathf.Max(0.1f, avatar.lossyScale.y) : 1f;
            Transform front = bike != null ? FindChild(bike, "Dummy_RB_Front_Wheel") : null;
            // Wheel radius is taken from the front hub's height above the root, clamped to
            // 0.15–0.6, or 0.3 without a front wheel.
            float wr = front != null ? Mathf.Clamp((inv * (front.position - root.position)).y, 0.15f, 0.6f) : 0.3f;

            void Kula(Vector3 world, float rad)
            {
                Vector3 p = inv * (world - root.position);
                outList.Add(new Vector4(p.x, p.y, p.z, rad));
            }

            // Adds a sphere at a bone, shifted along the rider's up and forward axes; offsets and
            // radius are scaled by k. Missing bones add nothing.
            void Kosc(HumanBodyBones hb, float rad, float upS = 0f, float fwdS = 0f)
            {
                Transform t = anim != null ? anim.GetBoneTransform(hb) : null;
                if (t != null) Kula(t.position + (up * upS + fwd * fwdS) * k, rad * k);
            }

            // Adds a sphere at a bike dummy, with its radius given as a fraction of the wheel
            // radius.
            void Czesc(string name, float radWheels)
            {
                Transform t = bike != null ? FindChild(bike, name) : null;
                if (t != null) Kula(t.position, radWheels * wr);
            }

            switch (v)
            {
                case View.Stroj:
                    Kosc(HumanBodyBones.Hips, 0.17f);
                    Kosc(HumanBodyBones.Spine, 0.17f);
                    Kosc(HumanBodyBones.Chest, 0.18f);
                    Kosc(HumanBodyBones.UpperChest, 0.18f);
                    Kosc(HumanBodyBones.Neck, 0.09f);
                    Kosc(HumanBodyBones.LeftUpperArm, 0.08f);
                    Kosc(HumanBodyBones.RightUpperArm, 0.08f);
                    Kosc(HumanBodyBones.LeftLowerArm, 0.06f);
                    Kosc(HumanBodyBones.RightLowerArm, 0.06f);
                    Kosc(HumanBodyBones.LeftHand, 0.12f);
                    Kosc(HumanBodyBones.RightHand, 0.12f);
                    break;
                case View.Kask:
                    Kosc(HumanBodyBones.Head, 0.11f, 0.15f, 0.05f);
                    Kosc(HumanBodyBones.Head, 0.09f, 0.13f, -0.07f);
                    break;
                case View.Twarz:
                    Kosc(HumanBodyBones.Head, 0.1f, 0.06f, 0.09f);
                    Kosc(HumanBodyBones.Head, 0.07f, -0.02f, 0.06f);
                    break;
                case View.Buty:
                    Kosc(HumanBodyBones.LeftFoot, 0.1f, -0.02f, 0.05f);
                    Kosc(HumanBodyBones.RightFoot, 0.1f, -0.02f, 0.05f);
                    Kosc(HumanBodyBones.LeftLowerLeg, 0.06f, -0.12f, 0f);
                    Kosc(HumanBodyBones.RightLowerLeg, 0.06f, -0.12f, 0f);
                    break;
                case View.Kola:
                    Czesc("Dummy_RB_Rear_Wheel", 1.04f);
                    break;
                // Caly and Rama both use the whole-body-plus-bike set.
                default:
                    Kosc(HumanBodyBones.Head, 0.12f, 0.15f, 0.02f);
                    Kosc(HumanBodyBones.Neck, 0.1f);
                    Kosc(HumanBodyBones.LeftUpperArm, 0.1f);
                    Kosc(HumanBodyBones.RightUpperArm, 0.1f);
                    Kosc(HumanBodyBones.Hips, 0.2f);
                    Kosc(HumanBodyBones.LeftLowerLeg, 0.1f);
                    Kosc(HumanBodyBones.RightLowerLeg, 0.1f);
                    Kosc(HumanBodyBones.LeftFoot, 0.12f);
                    Kosc(HumanBodyBones.RightFoot, 0.12f);
                    Kosc(HumanBodyBones.LeftHand, 0.1f);
                    Kosc(HumanBodyBones.RightHand, 0.1f);
                    Czesc("Dummy_RB_Front_Wheel", 1.02f);
                    Czesc("Dummy_RB_Rear_Wheel", 1.02f);
                    Czesc("Dummy_RB_Handlebar_L", 0.15f);
                    Czesc("Dummy_RB_Handlebar_R", 0.15f);
                    Czesc("Dummy_RB_Saddle", 0.25f);
                    break;
            }
            // Nothing found (no humanoid, no bike): the 8 corners of every visible renderer's
            // bounds are used as tiny spheres instead.
            if (outList.Count == 0)
            {
                foreach (Renderer rd in rider.GetComponentsInChildren<Renderer>())
                {
                    if (!rd.enabled || !rd.gameObject.activeInHierarchy) continue;
                    Bounds b = rd.bounds;
                    for (int i = 0; i < 8; i++)
                        Kula(b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1f : 1f,
                            (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f)), 0.01f);
                }
            }
            return outList.Count > 0;
        }

        /// <summary>
        /// Depth-first search that includes t itself; returns the first match.
        /// </summary>
        static Transform FindChild(Transform t, string name)
        {
            if (t.name == name) return t;
            for (int i = 0; i < t.childCount; i++)
            {
                Transform found = FindChild(t.GetChild(i), name);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Adds key, fill and rim point lights to the stage, reusing lights that already have those
        /// names.
        /// </summary>
        public static void BuildStudioLights(Transform stage)
        {
            if (stage == null) return;
            StudioLight(stage, "GarazKey", new Vector3(-1.8f, 2.6f, -2.2f), new Color(1f, 0.96f, 0.9f), LightKey);
            StudioLight(stage, "GarazFill", new Vector3(2.2f, 1.4f, -1.6f), new Color(0.86f, 0.91f, 1f), LightFill);
            StudioLight(stage, "GarazRim", new Vector3(0.6f, 2.4f, 2f), Color.white, LightRim);
        }

        /// <summary>
        /// Creates the light or updates an existing child of that name. Point light, range 9, no
        /// shadows.
        /// </summary>
        static void StudioLight(Transform stage, string name, Vector3 pos, Color col, float intensity)
        {
            Transform existing = stage.Find(name);
            GameObject go = existing != null ? existing.gameObject : new GameObject(name, typeof(Light));
            go.transform.SetParent(stage, false);
            go.transform.localPosition = pos;
            Light light = go.GetComponent<Light>();
            light.type = LightType.Point;
            light.color = col;
            light.intensity = intensity;
            light.range = 9f;
            light.shadows = LightShadows.None;
        }

        /// <summary>
        /// Colours a category chip. When on, every text and icon uses SelInk; when off, the "S"
        /// subtitle uses ink at 72% alpha. Images named Edge and Glow keep their colour.
        /// </summary>
        static void SetTabChip(Image chip, bool on)
        {
            if (chip == null) return;
            chip.color = on ? Sel : HudSkin.Lime;
            Color sub = new Color(HudSkin.Ink.r, HudSkin.Ink.g, HudSkin.Ink.b, 0.72f);
            foreach (TMP_Text t in chip.GetComponentsInChildren<TMP_Text>(true))
                t.color = on ? SelInk : t.name == "S" ? sub : HudSkin.Ink;
            foreach (Image img in chip.GetComponentsInChildren<Image>(true))
                if (img != chip && img.name != "Edge" && img.name != "Glow")
                    img.color = on ? SelInk : HudSkin.Ink;
        }

        /// <summary>
        /// Selected rows get the Sel background and a visible "Chk"; others get ChipOff with the
        /// check hidden.
        /// </summary>
        static void PaintRow(GameObject row, bool sel)
        {
            Image bg = row.GetComponent<Image>();
            if (bg != null) bg.color = sel ? Sel : ChipOff;
            Transform chk = row.transform.Find("Chk");
            if (chk != null && chk.gameObject.activeSelf != sel) chk.gameObject.SetActive(sel);
        }

        /// <summary>
        /// Template height plus a 4 px gap, or 48 without a template.
        /// </summary>
        float RowStep => rowTemplate != null ? ((RectTransform)rowTemplate.transform).sizeDelta.y + 4f : 48f;

        /// <summary>
        /// Redraws the rows only while the panel is open.
        /// </summary>
        public void RelayoutRows()
        {
            if (panel != null && panel.activeInHierarchy) RebuildRows();
        }

        /// <summary>
        /// Updates chips, title and subtitles, which works even without content references. It then
        /// clears the old rows and builds the current tab's list from y = −6 downward.
        /// </summary>
        void RebuildRows()
        {
            SetTabChip(tabZawodnikImg, tab == Tab.Stroj);
            SetTabChip(tabKaskImg, tab == Tab.Kask);
            SetTabChip(tabSkoraImg, tab == Tab.Skora);
            SetTabChip(tabRowerImg, tab == Tab.Rower);
            SetTabChip(tabKolaImg, tab == Tab.Kola);
            if (listHead != null) listHead.text = TabTitle(tab);
            SetCatSub(tabZawodnikImg, CurrentLabel("trisuit", KeyTrisuit));
            SetCatSub(tabKaskImg, stronaBiegu
                ? BiegGarderoba.Etykieta(PlayerPrefs.GetString("bramevel.garage.glowa", ""), BiegGarderoba.Glowa)
                : HelmetLabel());
            SetCatSub(tabSkoraImg, CurrentLabel("skora", KeySkin));
            string rama = PrzedmiotyZdalne.Nazwa(RiderFit.RamaGracza);
            string kola = PrzedmiotyZdalne.Nazwa(PlayerPrefs.GetString("bramevel.garage.kolam", ""));
            SetCatSub(tabRowerImg, stronaBiegu
                ? BiegGarderoba.Etykieta(PlayerPrefs.GetString("bramevel.garage.okulary", ""), BiegGarderoba.Okulary)
                : rama != null ? rama.ToLowerInvariant()
                : RiderFit.ModelGracza == RowerModel.Szosa ? "szosowy" : "triathlonowy");
            SetCatSub(tabKolaImg, stronaBiegu
                ? BiegGarderoba.Etykieta(PlayerPrefs.GetString("bramevel.garage.buty", ""), BiegGarderoba.Buty)
                : kola != null ? kola.ToLowerInvariant() : CurrentLabel("kola", KeyKola));
            if (contentRoot == null || rowTemplate == null) return;

            // Iterates backwards since children are removed. Each child is hidden at once because
            // Destroy only takes effect at the end of the frame.
            for (int i = contentRoot.childCount - 1; i >= 0; i--)
            {
                GameObject child = contentRoot.GetChild(i).gameObject;
                if (child == rowTemplate) continue;
                child.SetActive(false);
                Destroy(child);
            }
            UiCzytelnosc.BoostTexts(rowTemplate.transform);
            float y = -6f;
            switch (tab)
            {
                case Tab.Stroj:
                    y = AddSuitTiles(y, "trisuit", KeyTrisuit);
                    y = AddSkarpetyRows(y);
                    break;
                case Tab.Kask:
                    if (stronaBiegu)
                    {
                        y = AddGarderobaRows(y, BiegGarderoba.Glowa, "bramevel.garage.glowa", SlotPrzedmiotu.Glowa, true);
                        break;
                    }
                    y = AddKaskRows(y);
                    if (HelmetShapes) y = AddHeader(y, "Szosowy ma kolory stroju");
                    if (BiegGarderoba.KaskZSzybka(KaskKsztalt()))
                        y = AddHeader(y, "Kask z szybką: bez okularów");
                    else
                    {
                        y = AddHeader(y, "Okulary");
                        y = AddGarderobaRows(y, BiegGarderoba.Okulary, "bramevel.garage.okulary", SlotPrzedmiotu.Okulary, false);
                    }
                    break;
                case Tab.Rower:
                    if (stronaBiegu)
                    {
                        y = AddGarderobaRows(y, BiegGarderoba.Okulary, "bramevel.garage.okulary", SlotPrzedmiotu.Okulary, true);
                        break;
                    }
                    y = AddModelRows(y);
                    y = AddHeader(y, "Malowanie ramy");
                    y = AddRows(y, "rower", KeyRower);
                    break;
                case Tab.Skora:
                    y = AddRows(y, "skora", KeySkin);
                    break;
                // Kola on the runner side lists shoes. The default case below is cyclist wheels.
                case Tab.Kola when stronaBiegu:
                    y = AddGarderobaRows(y, BiegGarderoba.Buty, "bramevel.garage.buty", SlotPrzedmiotu.Buty, true);
                    break;
                default:
                    // Wheel model rows and their header appear only when the account has remote
                    // wheel items.
                    if (PrzedmiotyZdalne.Lista(SlotPrzedmiotu.Kola, false).Count > 0)
                    {
                        y = AddKolaModelRows(y);
                        y = AddHeader(y, "Malowanie kół standardowych");
                    }
                    y = AddRows(y, "kola", KeyKola);
                    break;
            }
            // Content height follows the final y; for example y = −300 gives 310.
            contentRoot.sizeDelta = new Vector2(contentRoot.sizeDelta.x, -y + 10f);
            foreach (TMP_Text t in contentRoot.GetComponentsInChildren<TMP_Text>(true))
                UiCzytelnosc.SkipBoost(t);
        }

        bool HelmetShapes => helmetTT != null && helmetRoad != null;

        /// <summary>
        /// Subtitle for the helmet chip: the headband colour, a remote item's name in lower case,
        /// or the shape name.
        /// </summary>
        string HelmetLabel()
        {
            string ks = KaskKsztalt();
            if (BiegGarderoba.JestOmius(ks))
                return ks == "omius:bialy" ? "opaska OMIUS biała" : "opaska OMIUS czarna";
            string nazwa = PrzedmiotyZdalne.Nazwa(ks);
            if (nazwa != null) return nazwa.ToLowerInvariant();
            return HelmetShapes && ks == "road" ? "szosowy" : "czasowy (TT)";
        }

        /// <summary>
        /// Reads the stored helmet shape, defaulting to "tt". A remote id that is unknown both as a
        /// list entry and as a definition also reads as "tt", and the bare "omius" is read as
        /// "omius:czarny".
        /// </summary>
        public static string KaskKsztalt()
        {
            string ks = PlayerPrefs.GetString(KeyKaskShape, "tt");
            if (PrzedmiotyZdalne.JestZdalny(ks) && PrzedmiotyZdalne.WpisDla(ks) == null && PrzedmiotyZdalne.Def(ks) == null)
                return "tt";
            return ks == "omius" ? "omius:czarny" : ks;
        }

        /// <summary>
        /// Label of the selected variant, or null when the slot is unscanned or the id is not in
        /// the list.
        /// </summary>
        string CurrentLabel(string slot, string key)
        {
            List<Variant> list;
            if (!variants.TryGetValue(slot, out list) || list == null) return null;
            string id = CurrentId(slot, key, list);
            Variant v = list.Find(x => x.id == id);
            return v != null ? v.label : null;
        }

        static void SetCatSub(Image chip, string text)
        {
            // Null or empty text leaves the chip subtitle as it was.
            if (chip == null || string.IsNullOrEmpty(text)) return;
            Transform s = chip.transform.Find("S");
            TMP_Text t = s != null ? s.GetComponent<TMP_Text>() : null;
            if (t != null && t.text != text) t.text = text;
        }

        string TabTitle(Tab t)
        {
            switch (t)
            {
                case Tab.Kask:
                    if (stronaBiegu) return "NAKRYCIE GŁOWY";
                    return HelmetShapes ? "KSZTAŁT KASKU" : "KASK";
                case Tab.Skora:
                    return "ODCIEŃ SKÓRY";
                case Tab.Rower:
                    return stronaBiegu ? "OKULARY" : "ROWER";
                case Tab.Kola:
                    return stronaBiegu ? "BUTY" : "KOŁA";
                default:
                    return "STRÓJ";
            }
        }

        /// <summary>
        /// Adds a transparent, non-interactive caption row 34 px high and moves y down by 40.
        /// </summary>
        float AddHeader(float y, string label)
        {
            GameObject row = Instantiate(rowTemplate, contentRoot);
            row.SetActive(true);
            RectTransform rt = (RectTransform)row.transform;
            rt.anchoredPosition = new Vector2(0f, y);
            rt.sizeDelta = new Vector2(rt.sizeDelta.x, 34f);
            Image bg = row.GetComponent<Image>();
            if (bg != null) bg.color = new Color(0f, 0f, 0f, 0f);
            Button btn = row.GetComponent<Button>();
            if (btn != null) btn.interactable = false;
            UiButtonFx fx = row.GetComponent<UiButtonFx>();
            if (fx != null) fx.enabled = false;
            TMP_Text txt = row.GetComponentInChildren<TMP_Text>(true);
            if (txt != null)
            {
                txt.text = label;
                txt.color = new Color(1f, 1f, 1f, 0.45f);
                txt.fontSize = 16f;
                txt.alignment = TextAlignmentOptions.Left;
            }
            return y - 40f;
        }

        /// <summary>
        /// 96×96 list thumbnail of a variant, cached under its remote id, its file path or
        /// "def:&lt;slot&gt;".
        /// </summary>
        Texture2D ThumbFor(Variant v, string slot)
        {
            Texture2D src = null;
            string key;
            Texture2D cached;
            if (v.id != null && v.id.StartsWith("remote:"))
            {
                key = v.id;
                if (thumbCache.TryGetValue(key, out cached) && cached != null) return cached;
                texCache.TryGetValue(v.id, out src);
                Texture2D small = Downscale(src);
                if (small != null) thumbCache[key] = small;
                return small;
            }
            if (v.path != null)
            {
                key = v.path;
                if (thumbCache.TryGetValue(key, out cached) && cached != null) return cached;
                // A file loaded only to make the thumbnail is removed from texCache and destroyed
                // afterwards; one that was already cached stays.
                bool wasCached = texCache.ContainsKey(v.path);
                src = LoadTex(v.path);
                Texture2D small = Downscale(src);
                if (!wasCached && src != null)
                {
                    texCache.Remove(v.path);
                    Destroy(src);
                }
                if (small != null) thumbCache[key] = small;
                return small;
            }
            key = "def:" + slot;
            if (thumbCache.TryGetValue(key, out cached) && cached != null) return cached;
            // Skin and unknown slots have no default source and get no thumbnail.
            switch (slot)
            {
                case "trisuit":
                case "kask":
                    src = defClothes;
                    break;
                case "rower":
                    src = defFrame;
                    break;
                case "kola":
                    src = defWheels;
                    break;
            }
            Texture2D def = Downscale(src);
            if (def != null) thumbCache[key] = def;
            return def;
        }

        /// <summary>
        /// Blits into a 96×96 temporary and reads it back into a new texture. Returns null for a
        /// null source, and restores the previous active target.
        /// </summary>
        static Texture2D Downscale(Texture2D src)
        {
            if (src == null) return null;
            RenderTexture tmp = RenderTexture.GetTemporary(96, 96, 0, RenderTextureFormat.ARGB32);
            RenderTexture prev = RenderTexture.active;
            Graphics.Blit(src, tmp);
            RenderTexture.active = tmp;
            var tex = new Texture2D(96, 96, TextureFormat.RGBA32, false);
            tex.ReadPixels(new Rect(0f, 0f, 96f, 96f), 0, 0);
            tex.Apply();
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(tmp);
            return tex;
        }

        /// <summary>
        /// 28×28 image at the row's left edge, 16 px in. It shows the texture when given, otherwise
        /// a plain patch of the fallback colour.
        /// </summary>
        static void AddThumb(GameObject row, Texture2D tex, Color fallback)
        {
            var go = new GameObject("Thumb", typeof(RectTransform), typeof(RawImage));
            go.transform.SetParent(row.transform, false);
            RectTransform rt = (RectTransform)go.transform;
            Vector2 anchor = new Vector2(0f, 0.5f);
            rt.anchorMax = anchor;
            rt.anchorMin = anchor;
            rt.pivot = new Vector2(0f, 0.5f);
            rt.anchoredPosition = new Vector2(16f, 0f);
            rt.sizeDelta = new Vector2(28f, 28f);
            RawImage img = go.GetComponent<RawImage>();
            if (tex != null)
            {
                img.texture = tex;
                img.color = Color.white;
            }
            else img.color = fallback;
            img.raycastTarget = false;
        }

        /// <summary>
        /// Adds one row per variant of a slot, with a colour swatch for skin tints, and marks the
        /// current id.
        /// </summary>
        float AddRows(float y, string slot, string key)
        {
            List<Variant> list;
            if (!variants.TryGetValue(slot, out list)) return y;
            string cur = CurrentId(slot, key, list);
            // A saved remote id that is not in the list gets an orange "missing" row above the
            // list, and no row is marked.
            if (cur.StartsWith("remote:") && list.Find(x => x.id == cur) == null)
                y = AddMissingRow(y, cur);
            else if (cur != "default" && !cur.StartsWith("tint:") && list.Find(x => x.id == cur) == null)
                cur = "default";
            foreach (Variant v in list)
            {
                GameObject row = Instantiate(rowTemplate, contentRoot);
                row.SetActive(true);
                ((RectTransform)row.transform).anchoredPosition = new Vector2(0f, y);
                bool sel = v.id == cur;
                bool swatch = v.path == null && slot == "skora";
                TMP_Text txt = row.GetComponentInChildren<TMP_Text>(true);
                PaintRow(row, sel);
                if (txt != null)
                {
                    txt.color = SelInk;
                    txt.text = v.label;
                }
                if (swatch)
                    AddThumb(row, null, new Color(Mathf.Clamp01(v.tint.r * SkinBase.r), Mathf.Clamp01(v.tint.g * SkinBase.g),
                        Mathf.Clamp01(v.tint.b * SkinBase.b), 1f));
                if (txt != null)
                {
                    txt.alignment = TextAlignmentOptions.Left;
                    // Text starts at 60 px when a swatch sits on the left, else at 20 px.
                    txt.margin = new Vector4(swatch ? 60f : 20f, 0f, 0f, 0f);
                }
                Button btn = row.GetComponent<Button>();
                string id = v.id;
                if (btn != null) btn.onClick.AddListener(() => Select(key, id));
                y -= RowStep;
            }
            return y - 6f;
        }

        /// <summary>
        /// Lays suits out as a grid of tiles with rendered thumbnails instead of plain rows.
        /// </summary>
        float AddSuitTiles(float y, string slot, string key)
        {
            List<Variant> list;
            if (!variants.TryGetValue(slot, out list) || list.Count == 0) return y;
            string cur = CurrentId(slot, key, list);
            if (cur.StartsWith("remote:") && list.Find(x => x.id == cur) == null)
                y = AddMissingRow(y, cur);
            else if (cur != "default" && list.Find(x => x.id == cur) == null)
                cur = "default";

            RectTransform tmpl = (RectTransform)rowTemplate.transform;
            float width = tmpl.sizeDelta.x;
            float rowH = tmpl.sizeDelta.y;
            // Two to four columns. For example, width 500 gives floor(510 / 160) = 3.
            int cols = Mathf.Clamp(Mathf.FloorToInt((width + 10f) / 160f), 2, 4);
            // With width 500 and 3 columns: tileW = floor(480 / 3) = 160 and the thumbnail is 148.
            // A row height of 44 gives labelH 37 and tileH 6 + 148 + 37 + 4 = 195.
            float tileW = Mathf.Floor((width - (cols - 1) * 10f) / cols);
            float thumbSize = tileW - 12f;
            float labelH = Mathf.Round(rowH * 0.85f);
            float tileH = 6f + thumbSize + labelH + 4f;
            TMP_Text tmplTxt = rowTemplate.GetComponentInChildren<TMP_Text>(true);
            float fontSize = tmplTxt != null ? tmplTxt.fontSize : 14f;
            for (int i = 0; i < list.Count; i++)
            {
                Variant v = list[i];
                int col = i % cols;
                int rowIdx = i / cols;
                GameObject tile = Instantiate(rowTemplate, contentRoot);
                tile.name = "SuitTile";
                tile.SetActive(true);
                RectTransform rt = (RectTransform)tile.transform;
                rt.sizeDelta = new Vector2(tileW, tileH);
                // Tiles are positioned by their centres across the template width. For example,
                // the first of 160 px tiles in a 500 width sits at x = −250 + 80 = −170.
                rt.anchoredPosition = new Vector2(-width * 0.5f + tileW * 0.5f + col * (tileW + 10f), y - rowIdx * (tileH + 10f));
                PaintRow(tile, v.id == cur);
                TMP_Text txt = tile.GetComponentInChildren<TMP_Text>(true);
                if (txt != null)
                {
                    RectTransform tr = txt.rectTransform;
                    tr.anchorMin = new Vector2(0f, 0f);
                    tr.anchorMax = new Vector2(1f, 0f);
                    tr.pivot = new Vector2(0.5f, 0f);
                    // The label is pinned to the bottom of the tile, 4 px up.
                    tr.anchoredPosition = new Vector2(0f, 4f);
                    tr.sizeDelta = new Vector2(-12f, labelH);
                    txt.text = v.label;
                    txt.color = SelInk;
                    txt.alignment = TextAlignmentOptions.Center;
                    txt.margin = Vector4.zero;
                    txt.textWrappingMode = TextWrappingModes.Normal;
                    txt.overflowMode = TextOverflowModes.Ellipsis;
                    txt.enableAutoSizing = true;
                    txt.fontSizeMax = fontSize;
                    // Auto-size between the template font size and 70% of it, never below 9.
                    txt.fontSizeMin = Mathf.Max(9f, Mathf.Round(fontSize * 0.7f));
                }
                RectTransform chk = tile.transform.Find("Chk") as RectTransform;
                if (chk != null)
                {
                    Vector2 corner = new Vector2(1f, 1f);
                    chk.anchorMax = corner;
                    chk.anchorMin = corner;
                    chk.anchoredPosition = new Vector2(-12f, -16f);
                }
                var thumbGo = new GameObject("Thumb3D", typeof(RectTransform), typeof(RawImage));
                thumbGo.transform.SetParent(tile.transform, false);
                // First sibling, so it draws beneath the label and the check mark.
                thumbGo.transform.SetAsFirstSibling();
                RectTransform thr = (RectTransform)thumbGo.transform;
                Vector2 top = new Vector2(0.5f, 1f);
                thr.anchorMax = top;
                thr.anchorMin = top;
                thr.pivot = new Vector2(0.5f, 1f);
                thr.anchoredPosition = new Vector2(0f, -6f);
                thr.sizeDelta = new Vector2(thumbSize, thumbSize);
                RawImage img = thumbGo.GetComponent<RawImage>();
                img.raycastTarget = false;
                Texture2D thumb = SuitThumb(v);
                if (thumb != null) img.texture = thumb;
                else img.color = new Color(1f, 1f, 1f, 0f);
                Button btn = tile.GetComponent<Button>();
                string id = v.id;
                if (btn != null) btn.onClick.AddListener(() => Select(key, id));
            }
            int rows = (list.Count + cols - 1) / cols;
            // Total grid height. For example, 5 suits in 3 columns is 2 rows: 2 × 195 + 10 gap +
            // 6.
            return y - rows * tileH - (rows - 1) * 10f - 6f;
        }

        /// <summary>
        /// Rendered thumbnail of a suit, cached by id. Remote suits use only their cached texture,
        /// and "default" uses the clothes texture from Awake.
        /// </summary>
        Texture2D SuitThumb(Variant v)
        {
            string key = v.id ?? "default";
            Texture2D cached;
            if (suitThumbCache.TryGetValue(key, out cached) && cached != null) return cached;
            Texture2D src;
            if (v.id != null && v.id.StartsWith("remote:")) texCache.TryGetValue(v.id, out src);
            else src = v.path != null ? LoadTex(v.path) : defClothes;
            if (src == null) return null;
            Texture2D thumb = RenderSuitThumb(src);
            if (thumb != null) suitThumbCache[key] = thumb;
            return thumb;
        }

        void ClearSuitThumbs()
        {
            foreach (var kv in suitThumbCache)
                if (kv.Value != null) Destroy(kv.Value);
            suitThumbCache.Clear();
        }

        /// <summary>
        /// Builds the thumbnail studio once from the player avatar's suit meshes. Returns whether
        /// it is usable; on failure the studio is destroyed so the next call tries again.
        /// </summary>
        bool EnsureThumbStudio()
        {
            // Already built: usable only if its camera and material exist.
            if (thumbStudio != null) return thumbCam != null && thumbMat != null;
            var cyklista = playerRider != null
                ? playerRider.transform.Find("Avatar/SK_Male_Cyclist_A-Pose") : null;
            if (cyklista == null) return false;
            thumbStudio = new GameObject("GarageSuitThumbs");      // z dala od sceny
            // Kept inactive except during a thumbnail render.
            thumbStudio.SetActive(false);
            thumbStudio.transform.position = new Vector3(0f, 650f, 40f);
            foreach (var s in cyklista.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (System.Array.IndexOf(SuitMeshes, s.name) < 0 || s.sharedMesh == null) continue;
                // The material is copied once, from the first suit mesh that carries a clothes
                // material.
                if (thumbMat == null)
                    foreach (var m in s.sharedMaterials)
                        if (m != null && m.name.Contains("M_Clothes"))
                        { thumbMat = new Material(m) { name = "GarageSuitThumbMat" }; break; }
                // Each mesh keeps its placement relative to the avatar. The shared mesh is drawn
                // by a plain MeshRenderer, so it appears in its unskinned mesh shape.
                Matrix4x4 lok = cyklista.worldToLocalMatrix * s.transform.localToWorldMatrix;
                var zestaw = new GameObject(s.name, typeof(MeshFilter), typeof(MeshRenderer));
                zestaw.transform.SetParent(thumbStudio.transform, false);
                zestaw.transform.localPosition = lok.GetColumn(3);
                zestaw.transform.localRotation = lok.rotation;
                zestaw.transform.localScale = lok.lossyScale;
                zestaw.GetComponent<MeshFilter>().sharedMesh = s.sharedMesh;
                var mr = zestaw.GetComponent<MeshRenderer>();
                mr.shadowCastingMode = ShadowCastingMode.Off;
                mr.receiveShadows = false;
            }
            var siatki = thumbStudio.GetComponentsInChildren<MeshRenderer>(true);
            if (thumbMat == null || siatki.Length == 0)
            {
                Debug.LogWarning("[garaż] miniatury strojów: brak siatek T-Shirt/Shorts albo materiału M_Clothes");
                Destroy(thumbStudio); thumbStudio = null;
                return false;
            }
            Bounds box = default;
            bool pierwsza = true;
            foreach (var mr in siatki)
            {
                // Every copy shares the one material whose texture RenderSuitThumb swaps.
                mr.sharedMaterial = thumbMat;
                var b = mr.GetComponent<MeshFilter>().sharedMesh.bounds;
                var trs = Matrix4x4.TRS(mr.transform.localPosition, mr.transform.localRotation, mr.transform.localScale);
                for (int i = 0; i < 8; i++)              // cały prostopadłościan siatki, nie sam punkt środka
                {
                    var pkt = trs.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
                    if (pierwsza) { box = new Bounds(pkt, Vector3.zero); pierwsza = false; }
                    else box.Encapsulate(pkt);
                }
            }
            var kamGo = new GameObject("Cam", typeof(Camera));
            kamGo.transform.SetParent(thumbStudio.transform, false);
            thumbCam = kamGo.GetComponent<Camera>();
            // Disabled; it renders only through the explicit Render call.
            thumbCam.enabled = false;
            thumbCam.clearFlags = CameraClearFlags.SolidColor;
            thumbCam.backgroundColor = new Color(0f, 0f, 0f, 0f);
            thumbCam.fieldOfView = 18f;
            thumbCam.nearClipPlane = 0.1f;
            thumbCam.farClipPlane = 12f;
            // Looks toward −z with a 4° downward tilt.
            var rotKam = Quaternion.Euler(4f, 180f, 0f);
            float tanPol = Mathf.Tan(thumbCam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            // Distance fits the larger half-extent with 8% margin, plus half the depth. For
            // example, 0.4 with fov 18° (tan 9° ≈ 0.158) gives about 2.73 m plus z.
            float odl = Mathf.Max(box.extents.x, box.extents.y) * 1.08f / tanPol + box.extents.z;
            kamGo.transform.localRotation = rotKam;
            kamGo.transform.localPosition = box.center - rotKam * Vector3.forward * odl;
            // Key and fill sit on the camera's side and the rim light behind the meshes.
            StudioLight(thumbStudio.transform, "SuitKey", new Vector3(1.8f, box.center.y + 1.4f, 2.4f), new Color(1f, .96f, .9f), LightKey);
            StudioLight(thumbStudio.transform, "SuitFill", new Vector3(-2.2f, box.center.y + .2f, 2f), new Color(.86f, .91f, 1f), LightFill);
            StudioLight(thumbStudio.transform, "SuitRim", new Vector3(-.6f, box.center.y + 1.2f, -2f), Color.white, LightRim);
            Debug.Log($"[garaż] miniatury strojów: {siatki.Length} siatki, obwiednia {box.center:F2} {box.size:F2}, kamera {odl:F2} m");
            return true;
        }

        /// <summary>
        /// Renders the studio once with the given suit texture into a temporary target and copies
        /// it into a new mipmapped texture. Returns null if the studio is unavailable or the render
        /// throws.
        /// </summary>
        Texture2D RenderSuitThumb(Texture2D suitTex)
        {
            if (!EnsureThumbStudio()) return null;
            // The one shared material is retextured before each render, so the studio always shows
            // the suit being rendered.
            thumbMat.mainTexture = suitTex;
            RenderTexture rt = RenderTexture.GetTemporary(SuitThumbPx, SuitThumbPx, 16, RenderTextureFormat.ARGB32);
            RenderTexture prev = RenderTexture.active;
            Texture2D tex = null;
            thumbStudio.SetActive(true);
            try
            {
                thumbCam.targetTexture = rt;
                thumbCam.aspect = 1f;
                thumbCam.allowHDR = false;
                thumbCam.allowMSAA = false;
                var data = thumbCam.GetUniversalAdditionalCameraData();
                if (data != null)
                {
                    data.renderType = CameraRenderType.Base;
                    data.renderPostProcessing = false;
                    data.antialiasing = AntialiasingMode.None;
                    data.renderShadows = false;
                    data.requiresColorOption = CameraOverrideOption.Off;
                    data.requiresDepthOption = CameraOverrideOption.Off;
                }
                thumbCam.Render();
                RenderTexture.active = rt;
                tex = new Texture2D(SuitThumbPx, SuitThumbPx, TextureFormat.RGBA32, true);
                tex.wrapMode = TextureWrapMode.Clamp;
                // Reads the temporary's pixels and regenerates mipmaps; Apply(true, true) then
                // frees the CPU copy, which makes the texture non-readable.
                tex.ReadPixels(new Rect(0f, 0f, SuitThumbPx, SuitThumbPx), 0, 0, true);
                tex.Apply(true, true);
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[garaż] miniatura stroju: " + e.Message);
                if (tex != null)
                {
                    Destroy(tex);
                    tex = null;
                }
            }
            finally
            {
                // Always restores the previous render target, detaches and releases the temporary,
                // and hides the studio again.
                RenderTexture.active = prev;
                thumbCam.targetTexture = null;
                RenderTexture.ReleaseTemporary(rt);
                thumbStudio.SetActive(false);
            }
            return tex;
        }

        /// <summary>
        /// Disabled, amber row reading "BRAK PLIKU: &lt;id&gt;" for a saved variant that is not in
        /// the list.
        /// </summary>
        float AddMissingRow(float y, string id)
        {
            GameObject row = Instantiate(rowTemplate, contentRoot);
            row.SetActive(true);
            ((RectTransform)row.transform).anchoredPosition = new Vector2(0f, y);
            Image bg = row.GetComponent<Image>();
            if (bg != null) bg.color = new Color(0.85f, 0.55f, 0.1f, 0.2f);
            Button btn = row.GetComponent<Button>();
            if (btn != null) btn.interactable = false;
            UiButtonFx fx = row.GetComponent<UiButtonFx>();
            if (fx != null) fx.enabled = false;
            TMP_Text txt = row.GetComponentInChildren<TMP_Text>(true);
            if (txt != null)
            {
                txt.text = "BRAK PLIKU: " + id;
                txt.color = new Color(1f, 0.78f, 0.38f);
                txt.fontSize = 15f;
                txt.alignment = TextAlignmentOptions.Left;
            }
            return y - RowStep;
        }

        /// <summary>
        /// Same sequence as SelectGarderoba, except that the id is always stored and never deleted.
        /// </summary>
        void Select(string key, string id)
        {
            PlayerPrefs.SetString(key, id);
            PlayerPrefs.Save();
            ApplySelectionTo(playerRider);
            SyncPreview();
            RebuildRows();
            KontoUstawienia.PushGarage();
        }

        /// <summary>
        /// Writes the account's garage settings into prefs and, when a controller exists,
        /// re-dresses the player and clone and redraws open rows.
        /// </summary>
        public static void ApplyAccountPrefs(string stroj, string kask, string ksztalt, string skora, string rama, string kola,
            string okulary = null, string glowa = null, string buty = null, string kolam = null, string skarpety = null)
        {
            void Put(string key, string v)
            {
                if (string.IsNullOrEmpty(v)) PlayerPrefs.DeleteKey(key);
                else PlayerPrefs.SetString(key, v);
            }

            // The first six are always written, and an empty value deletes the key. The optional
            // five change only when non-null, so null keeps the current value.
            Put(KeyTrisuit, stroj);
            Put(KeyKask, kask);
            Put(KeyKaskShape, ksztalt);
            Put(KeySkin, skora);
            Put(KeyRower, rama);
            Put(KeyKola, kola);
            if (okulary != null) Put("bramevel.garage.okulary", okulary);
            if (glowa != null) Put("bramevel.garage.glowa", glowa);
            if (buty != null) Put("bramevel.garage.buty", buty);
            if (kolam != null) Put("bramevel.garage.kolam", kolam);
            if (skarpety != null) Put("bramevel.garage.skarpety", skarpety);
            PlayerPrefs.Save();
            var g = Current;
            if (g == null || g.playerRider == null) return;
            g.ApplySelectionTo(g.playerRider);
            g.SyncPreview();
            if (g.panel != null && g.panel.activeInHierarchy) g.RebuildRows();
        }

        /// <summary>
        /// Bike model rows (tri, road) followed by the account's frame items.
        /// </summary>
        float AddModelRows(float y)
        {
            RowerModel current = RiderFit.ModelGracza;
            string rama = RiderFit.RamaGracza;
            // An unavailable frame item is treated as none, so no item row is marked.
            if (rama != "" && !PrzedmiotyZdalne.Dostepny(rama)) rama = "";
            var models = new[] { (RowerModel.Tri, "TRIATHLONOWY (Z LEMONDKĄ)"), (RowerModel.Szosa, "SZOSOWY") };
            foreach (var (model, label) in models)
            {
                GameObject row = Instantiate(rowTemplate, contentRoot);
                row.SetActive(true);
                ((RectTransform)row.transform).anchoredPosition = new Vector2(0f, y);
                // A model row is marked only when no frame item is chosen.
                PaintRow(row, model == current && RiderFit.RamaGracza == "");
                TMP_Text txt = row.GetComponentInChildren<TMP_Text>(true);
                if (txt != null)
                {
                    txt.color = SelInk;
                    txt.text = label;
                    txt.alignment = TextAlignmentOptions.Left;
                    txt.margin = new Vector4(20f, 0f, 0f, 0f);
                }
                Button btn = row.GetComponent<Button>();
                RowerModel picked = model;
                if (btn != null) btn.onClick.AddListener(() => SelectModel(picked));
                y -= RowStep;
            }
            y = AddWierszePrzedmiotow(y, SlotPrzedmiotu.Rama, false, rama, 60f, SelectRama);
            return y - 6f;
        }

        /// <summary>
        /// Chooses a plain bike model, which also clears any frame item. Two snap frames refit the
        /// camera to the new bike.
        /// </summary>
        void SelectModel(RowerModel m)
        {
            // Same model with no frame item: nothing changes.
            if (RiderFit.ModelGracza == m && RiderFit.RamaGracza == "") return;
            RiderFit.SetModelGracza(m);
            PlayerPrefs.Save();
            ApplySelectionTo(playerRider);
            SyncPreview();
            RebuildRows();
            snapFrames = 2;
        }

        /// <summary>
        /// Chooses a frame item by id; choosing the current one does nothing. Two snap frames refit
        /// the camera.
        /// </summary>
        void SelectRama(string id)
        {
            if (RiderFit.RamaGracza == id) return;
            RiderFit.SetRamaGracza(id);
            PlayerPrefs.Save();
            ApplySelectionTo(playerRider);
            SyncPreview();
            RebuildRows();
            snapFrames = 2;
        }

        /// <summary>
        /// Helmet shape and headband rows, the headband card, then remote helmet and headwear
        /// items. All of them are stored in the same shape key.
        /// </summary>
        float AddKaskRows(float y)
        {
            string cur = KaskKsztalt();
            // A stored "road" without road meshes is shown as TT.
            if (!HelmetShapes && cur == "road") cur = "tt";
            string czarna = "omius:czarny";
            string biala = "omius:bialy";
            var shapes = HelmetShapes
                ? new[] { ("tt", "CZASOWY (TT)"), ("road", "SZOSOWY"), (czarna, "OPASKA OMIUS CZARNA"), (biala, "OPASKA OMIUS BIAŁA") }
                : new[] { ("tt", "CZASOWY (TT)"), (czarna, "OPASKA OMIUS CZARNA"), (biala, "OPASKA OMIUS BIAŁA") };
            foreach (var (id, label) in shapes)
            {
                GameObject row = Instantiate(rowTemplate, contentRoot);
                row.SetActive(true);
                ((RectTransform)row.transform).anchoredPosition = new Vector2(0f, y);
                PaintRow(row, id == cur);
                TMP_Text txt = row.GetComponentInChildren<TMP_Text>(true);
                if (txt != null)
                {
                    txt.color = SelInk;
                    txt.text = label;
                    txt.alignment = TextAlignmentOptions.Left;
                    txt.margin = new Vector4(20f, 0f, 0f, 0f);
                }
                Button btn = row.GetComponent<Button>();
                string picked = id;
                if (btn != null) btn.onClick.AddListener(() => SelectKask(picked));
                y -= RowStep;
            }
            if (BiegGarderoba.JestOmius(cur)) y = AddOmiusKarta(y);
            y = AddWierszePrzedmiotow(y, SlotPrzedmiotu.Kask, false, cur, 60f, SelectKask);
            y = AddWierszePrzedmiotow(y, SlotPrzedmiotu.Glowa, false, cur, 60f, SelectKask);
            return y - 6f;
        }

        /// <summary>
        /// Stores the shape and re-applies only the helmet on player and clone, not the full look,
        /// so PushLook is called here directly.
        /// </summary>
        void SelectKask(string id)
        {
            PlayerPrefs.SetString(KeyKaskShape, id);
            PlayerPrefs.Save();
            ApplyHelmetShape(playerRider);
            if (previewClone != null) ApplyHelmetShape(previewClone);
            PushLook();
            RebuildRows();
            KontoUstawienia.PushGarage();
        }

        /// <summary>
        /// Enables or disables every Helmet renderer, writing only when the state differs.
        /// </summary>
        static void PokazKask(GameObject root, bool widoczny)
        {
            foreach (SkinnedMeshRenderer smr in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (smr.name == "Helmet" && smr.enabled != widoczny) smr.enabled = widoczny;
        }

        /// <summary>
        /// Applies the stored helmet shape: swaps the helmet mesh, gives TT the shell materials and
        /// road the suit material, and hides the helmet for a headband or a runner.
        /// </summary>
        public void ApplyHelmetShape(GameObject root)
        {
            if (root == null) return;
            string ks = KaskKsztalt();
            string opaska = BiegGarderoba.JestOmius(ks) || PrzedmiotyZdalne.JestZdalny(ks) ? ks : "";
            bool maOpaske = opaska != "";
            if (helmetTT == null || helmetRoad == null)
            {
                PokazKask(root, !maOpaske && !BiegaczSetup.Jest(root));
                BiegGarderoba.UstawKolarzOpaska(root, opaska);
                return;
            }
            bool tt = ks != "road";
            bool biegacz = BiegaczSetup.Jest(root);
            bool kobieta = PlecModelu.JestKobieta(root);
            Mesh mesh = tt ? helmetTT
                : kobieta && PlecModelu.KaskSzosowy != null ? PlecModelu.KaskSzosowy : helmetRoad;
            foreach (SkinnedMeshRenderer smr in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (smr.name != "Helmet" || smr.sharedMesh == null) continue;
                string meshName = smr.sharedMesh.name;
                if (meshName != "Helmet" && meshName != "HelmetTT" && meshName != "K_Helmet") continue;
                if (smr.sharedMesh != mesh)
                {
                    smr.sharedMesh = mesh;
                    smr.localBounds = mesh.bounds;
                }
                smr.updateWhenOffscreen = true;
                smr.shadowCastingMode = ShadowCastingMode.Off;
                Material[] mats = smr.sharedMaterials;
                Material first = mats != null && mats.Length != 0 ? mats[0] : null;
                // Remembers the clothes material while it is still on the helmet, before a TT
                // shell replaces it.
                if (first != null && first.name.Contains("M_Clothes")) helmetClothesMat = first;
                if (tt && shellMat != null)
                {
                    Material[] want = mesh != null && mesh.subMeshCount >= 2 && visorMat != null
                        ? new[] { shellMat, visorMat } : new[] { shellMat };
                    // Materials are written only when they differ, so repeated calls leave the
                    // renderer untouched.
                    if (mats == null || mats.Length != want.Length || mats[0] != shellMat) smr.sharedMaterials = want;
                }
                else if (!tt)
                {
                    Material clothes = helmetClothesMat != null ? helmetClothesMat : first;
                    // When the remembered material's female marker ("Clothes_K" in its name) does
                    // not match the model, the body's clothes material is used instead, if one is
                    // found.
                    if (clothes == null || clothes.name.Contains("Clothes_K") != kobieta)
                        clothes = UbranieZ(root) ?? clothes;
                    if (mats == null || mats.Length != 1 || mats[0] != clothes)
                        smr.sharedMaterials = new[] { clothes };
                }
                // Visible only when no headband is worn and the model is not a runner.
                smr.enabled = !maOpaske && !biegacz;
            }
            BiegGarderoba.UstawKolarzOpaska(root, opaska);
        }
    }
}
