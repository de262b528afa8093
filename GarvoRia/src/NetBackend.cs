/*
 * Holds ride and app settings from a remote JSON endpoint as static properties. Each property
 * starts from a PlayerPrefs copy when the class loads, so the last known values apply before any
 * reply arrives. FetchIfStale is the entry point: it first runs ReadFlag once for command-line
 * overrides and cached gear-level values, then at most once a minute starts the Fetch coroutine on
 * a caller's MonoBehaviour. Fetch parses the reply into Msg, copies each field into its property,
 * rewrites the PlayerPrefs cache and pushes values into Gears, GarvoRiaGfxSafe and GarvoRiaLowRam.
 * Changed listeners are told after a good reply, a user switch or the -garvoria-simall flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using GarvoRia.Core;
 namespace GarvoRia{public static class RideConfig{
  private const string Url="https://rides.example/wp-json/league/v1/ride/config";
  private const float RefetchAfterSec=60f;
  /// <summary>
  /// Starting at -999 lets the first call fetch at once: unscaledTime starts near 0, and 0 - (-999)
  /// = 999 is well past the 60 s limit.
  /// </summary>
  private static float lastFetch=-999f;
  /// <summary>
  /// Shape of the JSON reply. JsonUtility keeps a field's initializer when the reply lacks that
  /// key, so a missing feature flag below counts as 1 (on), bieganie as 2, and gfx_gles30 and
  /// lowram as -1.
  /// </summary>
  [Serializable] private class Msg{public bool ok; public bool sim_all; public int[] sim_users; public int plan_import; public int[] plan_import_testers; public string def_trisuit; public string def_rower; public string def_kola; public string def_skora; public string min_version; public string update_msg; public bool update_hard; public string min_version_mobile; public RideBot[] bots; public int gfx_safe_min;
   public RuchCfg[] objects;
   public int wzrost_wymagany;
   public int[] bieganie_testers;
   public int ciezka_mb;
   public int ro_kibice;
   public MapaSwiat[] swiat;
   public int portrait_enabled=1; public int native_auth=1; public int apple_auth=1;
   public string google_web_client_id=""; public string google_ios_client_id="";
   public int gfx_gles30=-1; public int lowram=-1;
   public string ctrl_level_bikes=""; public float ctrl_level_base=0.3f; public float ctrl_level_span=25f;
   public string wzrost_info="";
   public int bieganie=2;
   public int kobieta=1; public int grafika=1; public int menu_tras=1;
   public int las=1; public int las_mac=1; public int tor=1; public int flagi=1; public int flagi_tel=1;
   public int bramy=1; public int nawrot_pacholek=1; public int rywale_do_osi=1;
   public int trawa_rowna=1; public int trawa_rowna_mac=1; public int drzewa_daleko=1; public int skan_mac=1;
   public int usluga_menu=1; public int radio_tlo=1; public int ciezka_trasa=1; public int tv_ekran=1;
   public int menu_zwalnia=1; public int lowram_3gb=1; public int radio_tlo_ios=1; public int mac_oszczedny=1;}
  /// <summary>
  /// Seeded from the cached copy. Fetch replaces it only when the same reply body also parses as a
  /// RideOptsCfg with ro_v of 1 or more.
  /// </summary>
  public static GarvoRia.Core.RideOptsCfg RideOpts{get;private set;}=LoadRideOptsCache();

  public static event Action Changed;
  public static bool Loaded{get;private set;}
  /// <summary>
  /// Returns the stored default for the slot, or "default" when the slot was never filled or the
  /// reply left it empty. Fetch adds a "remote:" prefix to the trisuit value.
  /// </summary>
  public static string DefaultFor(string slot){string d; return Defaults.TryGetValue(slot,out d)&&!string.IsNullOrEmpty(d)?d:"default";}
  public static int[] SimUsers{get;private set;}=new int[0];
  public static int[] PlanImportTesters{get;private set;}=new int[0];   // tryb 1: tylko te ID
  public static bool KobietaModel{get;private set;}=PlayerPrefs.GetInt("bramevel.kobieta",1)!=0;
  public static bool GrafikaPoJezdzie{get;private set;}=PlayerPrefs.GetInt("bramevel.grafika",1)!=0;
  public static bool MenuTrasMapa{get;private set;}=PlayerPrefs.GetInt("bramevel.menuTrasMapa",1)!=0;
  public static bool LasOdDrogi{get;private set;}=PlayerPrefs.GetInt("bramevel.las",1)!=0;
  public static bool TorJazdy{get;private set;}=PlayerPrefs.GetInt("bramevel.tor",1)!=0;
  public static bool FlagiPrzyBramach{get;private set;}=PlayerPrefs.GetInt("bramevel.flagi",1)!=0;
  public static bool BramyTreningu{get;private set;}=PlayerPrefs.GetInt("bramevel.bramy",1)!=0;
  public static bool NawrotPacholek{get;private set;}=PlayerPrefs.GetInt("bramevel.nawrotPacholek",1)!=0;
  public static bool RywaleDoOsi{get;private set;}=PlayerPrefs.GetInt("bramevel.rywaleDoOsi",1)!=0;
  public static bool TrawaRowna{get;private set;}=PlayerPrefs.GetInt("bramevel.trawaRowna",1)!=0;
  public static bool DrzewaDaleko{get;private set;}=PlayerPrefs.GetInt("bramevel.drzewaDaleko",1)!=0;
  public static bool SkanMacJazda{get;private set;}=PlayerPrefs.GetInt("bramevel.skanMac",1)!=0;
  public static bool UslugaWMenu{get;private set;}=PlayerPrefs.GetInt("bramevel.uslugaMenu",1)!=0;
  public static bool RadioWTle{get;private set;}=PlayerPrefs.GetInt("bramevel.radioTlo",1)!=0;
  public static bool CiezkieTrasy{get;private set;}=PlayerPrefs.GetInt("bramevel.ciezkaTrasa",1)!=0;
  /// <summary>
  /// A stored 0 means the server sent no threshold, which ProgCiezkiej turns into 600.
  /// </summary>
  public static int CiezkaTrasaMb{get;private set;}=ProgCiezkiej(PlayerPrefs.GetInt("bramevel.ciezkaMb",0));
  public static bool TvEkran{get;private set;}=PlayerPrefs.GetInt("bramevel.tvEkran",1)!=0;
  public static bool MenuZwalnia{get;private set;}=PlayerPrefs.GetInt("bramevel.menuZwalnia",1)!=0;
  public static bool RadioTloIos{get;private set;}=PlayerPrefs.GetInt("bramevel.radioTloIos",1)!=0;
  /// <summary>
  /// The cached value is clamped again to 0..3, matching the range that Fetch writes.
  /// </summary>
  public static int KibiceGestosc{get;private set;}=Mathf.Clamp(PlayerPrefs.GetInt("bramevel.kibiceSrv",0),0,3);
  public static MapaSwiat[] Swiat{get;private set;}=SwiatZKopii();
  /// <summary>
  /// Returns the fan count of the first Swiat entry that has kibice set (0 or more) and whose map
  /// equals routeId ignoring case, clamped to 0..3. Entries left at -1 are skipped, so a later
  /// entry for the same map can still match. Otherwise it falls back to the global KibiceGestosc.
  /// ReadFlag runs first so a -garvoria-swiat list applies even before any fetch.
  /// </summary>
  public static int KibiceDla(string routeId)
  {
   ReadFlag();
   if(!string.IsNullOrEmpty(routeId)&&Swiat!=null)
    for(int i=0;i<Swiat.Length;i++)
    {var w=Swiat[i];
     if(w!=null&&w.kibice>=0&&string.Equals(w.map,routeId,StringComparison.OrdinalIgnoreCase))
      return Mathf.Clamp(w.kibice,0,3);}
   return KibiceGestosc;
  }
  /// <summary>
  /// Returns the spot list of the first entry for routeId that has a non-empty miejsca array.
  /// Returns null when nothing matches, so callers must check.
  /// </summary>
  public static MiejsceKibicow[] MiejscaDla(string routeId)
  {
   ReadFlag();
   if(!string.IsNullOrEmpty(routeId)&&Swiat!=null)
    for(int i=0;i<Swiat.Length;i++)
    {var w=Swiat[i];
     if(w!=null&&w.miejsca!=null&&w.miejsca.Length>0&&
        string.Equals(w.map,routeId,StringComparison.OrdinalIgnoreCase))
      return w.miejsca;}
   return null;
  }
  /// <summary>
  /// Same lookup as KibiceDla, but returns -1 instead of the global density, letting a caller tell
  /// a per-map value from no value.
  /// </summary>
  public static int KibiceMapy(string routeId)
  {
   ReadFlag();
   if(!string.IsNullOrEmpty(routeId)&&Swiat!=null)
    for(int i=0;i<Swiat.Length;i++)
    {var w=Swiat[i];
     if(w!=null&&w.kibice>=0&&string.Equals(w.map,routeId,StringComparison.OrdinalIgnoreCase))
      return Mathf.Clamp(w.kibice,0,3);}
   return -1;
  }
  [Serializable] public class MiejsceKibicow{public float km;public string gdzie="km";public int ile;}
  /// <summary>
  /// Wrapper object, because JsonUtility cannot read or write a bare array as the top-level JSON
  /// value.
  /// </summary>
  [Serializable] private class SwiatKopia{public MapaSwiat[] swiat;}
  /// <summary>
  /// A kibice of -1 means "not set", and the lookups above skip such entries.
  /// </summary>
  [Serializable] public class MapaSwiat{public string map="";public int kibice=-1;public MiejsceKibicow[] miejsca;}
  /// <summary>
  /// Rebuilds the map list from the JSON that Fetch caches. A missing key, a null list or a parse
  /// exception all give an empty array.
  /// </summary>
  private static MapaSwiat[] SwiatZKopii()
  {
   try
   {var j=PlayerPrefs.GetString("bramevel.swiatCfg","");
    if(!string.IsNullOrEmpty(j))
    {var k=JsonUtility.FromJson<SwiatKopia>(j);
     if(k!=null&&k.swiat!=null)return k.swiat;}
   }catch(Exception){}
   return new MapaSwiat[0];
  }
  /// <summary>
  /// Set when the command line supplied the map list; Fetch then leaves Swiat and its cache
  /// untouched.
  /// </summary>
  private static bool swiatZFlagi;
  private static bool flagRead;
  /// <summary>
  /// Remembers the command-line flag so that every later reply ORs it back into SimAll.
  /// </summary>
  private static bool flagSim;
  public static bool SimAll{get;private set;}
  /// <summary>
  /// True for everyone when SimAll is set; otherwise only when the stored user id is positive and
  /// appears in SimUsers. With no user (id 0) it is false.
  /// </summary>
  public static bool SimForMe
  {get{if(SimAll)return true;int me=PlayerPrefs.GetInt("bramevel.userId",0);
    if(me<=0||SimUsers==null)return false;
    for(int i=0;i<SimUsers.Length;i++)if(SimUsers[i]==me)return true;return false;}}
  public static int PlanImportMode{get;private set;}
  /// <summary>
  /// A mode of 2 or more enables everyone, 1 enables only listed testers, and 0 or less enables
  /// nobody. Example: mode 1, testers [7,12]: user 12 gives true, user 3 or 0 gives false.
  /// </summary>
  public static bool PlanImportForMe
  {get{if(PlanImportMode>=2)return true;
    if(PlanImportMode!=1)return false;
    int me=PlayerPrefs.GetInt("bramevel.userId",0);
    if(me<=0||PlanImportTesters==null)return false;
    for(int i=0;i<PlanImportTesters.Length;i++)if(PlanImportTesters[i]==me)return true;return false;}}
  public static int BieganieMode{get;private set;}=2;
  public static int[] BieganieTesters{get;private set;}=new int[0];
  public static bool WzrostWymagany{get;private set;}=PlayerPrefs.GetInt("bramevel.wzrostWym",0)!=0;
  public static string WzrostInfo{get;private set;}=PlayerPrefs.GetString("bramevel.wzrostInfo","");
  /// <summary>
  /// Same mode rule as PlanImportForMe, applied to BieganieMode and BieganieTesters.
  /// </summary>
  public static bool BieganieForMe
  {get{if(BieganieMode>=2)return true;
    if(BieganieMode!=1)return false;
    int me=PlayerPrefs.GetInt("bramevel.userId",0);
    if(me<=0||BieganieTesters==null)return false;
    for(int i=0;i<BieganieTesters.Length;i++)if(BieganieTesters[i]==me)return true;return false;}}
  /// <summary>
  /// Zero or negative means "use the default" and gives 600; any other value is clamped. Examples:
  /// 0 or -5 give 600, 50 gives 100, 800 stays 800, 9000 gives 4000.
  /// </summary>
  private static int ProgCiezkiej(int mb){return mb<=0?600:Mathf.Clamp(mb,100,4000);}
  /// <summary>
  /// Raises Changed even though no setting moved, because SimForMe, PlanImportForMe and
  /// BieganieForMe depend on the stored user id.
  /// </summary>
  public static void UserChanged(){Raise();}
  /// <summary>
  /// Copies the delegate first, so a listener that unsubscribes between the null check and the call
  /// cannot cause a null invocation.
  /// </summary>
  private static void Raise(){var h=Changed;if(h!=null)h();}
  /// <summary>
  /// Unlike its neighbours this value is not cached in PlayerPrefs, so it is true at every start
  /// until a reply arrives.
  /// </summary>
  public static bool PortraitEnabled{get;private set;}=true;
  public static bool NativeAuth{get;private set;}=PlayerPrefs.GetInt("bramevel.nativeAuth",1)!=0;
  public static bool AppleAuth{get;private set;}=PlayerPrefs.GetInt("bramevel.appleAuth",1)!=0;
  public const string DefaultGoogleWebClientId="GOOGLE_WEB_CLIENT_ID_PLACEHOLDER.apps.googleusercontent.com";
  public static string GoogleWebClientId{get;private set;}=PlayerPrefs.GetString("bramevel.googleWebClientId",DefaultGoogleWebClientId);
  public static string GoogleIosClientId{get;private set;}=PlayerPrefs.GetString("bramevel.googleIosClientId","");
  private static readonly Dictionary<string,string> Defaults=new Dictionary<string,string>();
  public static string MinVersion{get;private set;}="";
  public static string MinVersionMobile{get;private set;}="";
  public static string UpdateMsg{get;private set;}="";
  public static bool UpdateHard{get;private set;}
  [Serializable] public class RideBot{public string name;public float kmh;public string suit_url;}
  public static RideBot[] Bots{get;private set;}=new RideBot[0];

  /// <summary>
  /// Accepts the cached options only when they parse and carry ro_v of 1 or more, and then passes
  /// them through Sanitized. Otherwise it returns a fresh default instance; a parse exception is
  /// only logged.
  /// </summary>
  private static GarvoRia.Core.RideOptsCfg LoadRideOptsCache()
  {
    try{
      string j=PlayerPrefs.GetString("bramevel.ro.cfg","");
      if(!string.IsNullOrEmpty(j)){
        var c=JsonUtility.FromJson<GarvoRia.Core.RideOptsCfg>(j);
        if(c!=null&&c.ro_v>=1)return c.Sanitized();
      }
    }catch(Exception ex){Debug.LogWarning("[config] opcje jazdy z pamięci: "+ex.Message);}
    return new GarvoRia.Core.RideOptsCfg();
  }

  [Serializable] public class RuchCfg
  {public string type="polonez"; public string map=""; public int enabled=1; public int count=3; public float kmh_min=45f; public float kmh_max=70f;
   public int oncoming_pct=25; public int cut_pct=80; public int honk_pct=80; public int spray_pct=70;
   public int yell_pct=70; public float gap_s=40f; public float pass_gap_m=2f; public float cut_ahead_m=6f; public float cut_hold_s=2.5f;
   public int volume=100; public string yell_texts=""; public int mobile=0; public int in_race=0; public float lift_m=0f;
   public int tail_pct=30; public float tail_s=6f;
   public int flash_pct=50; public int blinker_pct=30;
   public string snd_horn=""; public string snd_yell=""; public string snd_spray=""; public string snd_engine="";}
  public static RuchCfg[] Objects{get;private set;}=new RuchCfg[0];

  /// <summary>
  /// lastFetch is stamped before the request starts, so a failed or slow request also blocks
  /// retries for 60 s. A null or inactive host returns before the stamp, so the next call may try
  /// again. The coroutine runs on the host and stops if the host is destroyed.
  /// </summary>
  public static void FetchIfStale(MonoBehaviour host)
  {
   ReadFlag();
   if(host==null||!host.isActiveAndEnabled)return;
   if(Time.unscaledTime-lastFetch<RefetchAfterSec)return;
   lastFetch=Time.unscaledTime;
   host.StartCoroutine(Fetch());
  }
  /// <summary>
  /// Runs once per process, guarded by flagRead. It restores the Gears values from the cache with
  /// the same range rules as Fetch: base must lie strictly between 0 and 1, else 0.30; span must
  /// lie within 5..100, else 25.
  /// </summary>
  private static void ReadFlag()
  {
   if(flagRead)return;flagRead=true;
   Gears.ExtraLevelBikeNames=PlayerPrefs.GetString("bramevel.ctrlLevelBikes","");
   float b=PlayerPrefs.GetFloat("bramevel.ctrlLevelBase",0.30f);
   float s=PlayerPrefs.GetFloat("bramevel.ctrlLevelSpan",25f);
   Gears.LevelBaseFrac=(b>0f&&b<1f)?b:0.30;
   Gears.LevelPctSpan=(s>=5f&&s<=100f)?s:25.0;
   string[] a=Environment.GetCommandLineArgs();
   for(int i=0;i<a.Length;i++)
    if(a[i]=="-garvoria-simall"){flagSim=true;SimAll=true;Raise();}
   // ustawienia map (procedura testu): "-garvoria-swiat map:kibice,map:kibice"
   {
    var args=Environment.GetCommandLineArgs();
    int ix=Array.IndexOf(args,"-garvoria-swiat");
    // The flag counts only when another argument follows it to hold the list.
    if(ix>=0 && ix+1<args.Length)
    {
     var lista=new System.Collections.Generic.List<MapaSwiat>();
     foreach(var ele in args[ix+1].Split(','))
     {
      // Each item must split into exactly two parts with an integer count. Example:
      // "trasaA:2,trasaB:x,trasaC" yields only trasaA with 2. Counts are not clamped here; the
      // lookups clamp them.
      var cz=ele.Split(':');
      if(cz.Length==2 && int.TryParse(cz[1],out int k))
       lista.Add(new MapaSwiat{map=cz[0].Trim(),kibice=k});
     }
     // This list is not written to PlayerPrefs, so it lasts only for this run.
     Swiat=lista.ToArray();
     swiatZFlagi=true;
     Debug.Log("[config] ustawienia map z linii poleceń: "+args[ix+1]);
    }
   }
  }
  /// <summary>
  /// A network error, a non-success result, an unparsable body or ok=false ends the coroutine
  /// before Raise. In that case the previous values and cache stay, and listeners are not notified.
  /// </summary>
  private static IEnumerator Fetch()
  {
   using(UnityWebRequest fw=UnityWebRequest.Get(Url))
   {
    // Timeout in seconds; a timeout counts as a failed result below.
    fw.timeout=8;
    yield return fw.SendWebRequest();
    if(fw.result!=UnityWebRequest.Result.Success){yield break;}
    Msg m=JsonUtility.FromJson<Msg>(fw.downloadHandler.text);
    if(m==null||!m.ok){yield break;}
    // flagSim comes from the command line and is ORed in, so a server reply can never switch off a
    // -garvoria-simall run.
    SimAll=m.sim_all||flagSim;
    // A missing list becomes empty rather than null, so the ForMe loops can index it directly.
    SimUsers=m.sim_users??new int[0];
    PlanImportMode=m.plan_import;
    PlanImportTesters=m.plan_import_testers??new int[0];
    BieganieMode=m.bieganie;
    BieganieTesters=m.bieganie_testers??new int[0];
    KobietaModel=m.kobieta!=0;PlayerPrefs.SetInt("bramevel.kobieta",KobietaModel?1:0);
    GrafikaPoJezdzie=m.grafika!=0;PlayerPrefs.SetInt("bramevel.grafika",GrafikaPoJezdzie?1:0);
    MenuTrasMapa=m.menu_tras!=0;PlayerPrefs.SetInt("bramevel.menuTrasMapa",MenuTrasMapa?1:0);
    // On a macOS player the forest needs both las and las_mac; other platforms use las alone.
    bool nLas=m.las!=0 && (Application.platform!=RuntimePlatform.OSXPlayer || m.las_mac!=0);
    if(nLas!=LasOdDrogi)Debug.Log("[config] las od drogi z panelu WP: "+(nLas?"włączony":"WYŁĄCZONY"));
    LasOdDrogi=nLas;PlayerPrefs.SetInt("bramevel.las",nLas?1:0);
    bool nTor=m.tor!=0;
    if(nTor!=TorJazdy)Debug.Log("[config] tor jazdy z panelu WP: "+(nTor?"włączony":"WYŁĄCZONY"));
    TorJazdy=nTor;PlayerPrefs.SetInt("bramevel.tor",nTor?1:0);
    // On mobile platforms the flags also need flagi_tel.
    bool nFlagi=m.flagi!=0 && (!Application.isMobilePlatform || m.flagi_tel!=0);
    if(nFlagi!=FlagiPrzyBramach)Debug.Log("[config] flagi przy bramach z panelu WP: "+(nFlagi?"włączone":"WYŁĄCZONE"));
    FlagiPrzyBramach=nFlagi;PlayerPrefs.SetInt("bramevel.flagi",nFlagi?1:0);
    bool nBramy=m.bramy!=0;
    if(nBramy!=BramyTreningu)Debug.Log("[config] bramy interwałów z panelu WP: "+(nBramy?"włączone":"WYŁĄCZONE"));
    BramyTreningu=nBramy;PlayerPrefs.SetInt("bramevel.bramy",nBramy?1:0);
    bool nPach=m.nawrot_pacholek!=0;
    if(nPach!=NawrotPacholek)Debug.Log("[config] nawrót wokół pachołka z panelu WP: "+(nPach?"włączony":"WYŁĄCZONY"));
    NawrotPacholek=nPach;PlayerPrefs.SetInt("bramevel.nawrotPacholek",nPach?1:0);
    bool nRyw=m.rywale_do_osi!=0;
    if(nRyw!=RywaleDoOsi)Debug.Log("[config] rywale w stronę osi jezdni z panelu WP: "+(nRyw?"włączone":"WYŁĄCZONE"));
    RywaleDoOsi=nRyw;PlayerPrefs.SetInt("bramevel.rywaleDoOsi",nRyw?1:0);
    // Same macOS rule as the forest flag, here using trawa_rowna_mac.
    bool nTra=m.trawa_rowna!=0 && (Application.platform!=RuntimePlatform.OSXPlayer || m.trawa_rowna_mac!=0);
    if(nTra!=TrawaRowna)Debug.Log("[config] równa trawa na wszystkich mapach z panelu WP: "+(nTra?"włączona":"WYŁĄCZONA"));
    TrawaRowna=nTra;PlayerPrefs.SetInt("bramevel.trawaRowna",nTra?1:0);
    bool nDrz=m.drzewa_daleko!=0;
    if(nDrz!=DrzewaDaleko)Debug.Log("[config] drzewa do końca widzenia na wszystkich mapach z panelu WP: "+(nDrz?"włączone":"WYŁĄCZONE"));
    DrzewaDaleko=nDrz;PlayerPrefs.SetInt("bramevel.drzewaDaleko",nDrz?1:0);
    bool nSkan=m.skan_mac!=0;
    if(nSkan!=SkanMacJazda)Debug.Log("[config] skan w tle w jeździe na Macu tylko dla trenażera z panelu WP: "+(nSkan?"włączony":"WYŁĄCZONY"));
    SkanMacJazda=nSkan;PlayerPrefs.SetInt("bramevel.skanMac",nSkan?1:0);
    bool nUslMenu=m.usluga_menu!=0;
    bool nRadio=m.radio_tlo!=0;
    bool nCiezkie=m.ciezka_trasa!=0;
    int nMb=ProgCiezkiej(m.ciezka_mb);
    if(nUslMenu!=UslugaWMenu)Debug.Log("[config] usługa od połączenia trenażera (Android) z panelu WP: "+(nUslMenu?"włączona":"WYŁĄCZONA"));
    if(nRadio!=RadioWTle)Debug.Log("[config] muzyka w tle (Android) z panelu WP: "+(nRadio?"włączona":"WYŁĄCZONA"));
    if(nCiezkie!=CiezkieTrasy||nMb!=CiezkaTrasaMb)Debug.Log("[config] ciężkie trasy (Android z 4 GB) z panelu WP: "+(nCiezkie?"włączone, od "+nMb+" MB":"WYŁĄCZONE"));
    UslugaWMenu=nUslMenu;RadioWTle=nRadio;
    CiezkieTrasy=nCiezkie;CiezkaTrasaMb=nMb;
    PlayerPrefs.SetInt("bramevel.uslugaMenu",nUslMenu?1:0);
    PlayerPrefs.SetInt("bramevel.radioTlo",nRadio?1:0);
    PlayerPrefs.SetInt("bramevel.ciezkaTrasa",nCiezkie?1:0);
    // Stores 0 when the server sent 0 or less, so the cache keeps meaning "use the default"
    // instead of pinning 600.
    PlayerPrefs.SetInt("bramevel.ciezkaMb",m.ciezka_mb>0?nMb:0);
    bool nTv=m.tv_ekran!=0;
    if(nTv!=TvEkran)Debug.Log("[config] obraz jazdy na telewizorze z panelu WP: "+(nTv?"włączony":"WYŁĄCZONY"));
    TvEkran=nTv;PlayerPrefs.SetInt("bramevel.tvEkran",nTv?1:0);
    bool nZwalnia=m.menu_zwalnia!=0;
    if(nZwalnia!=MenuZwalnia)Debug.Log("[config] zwalnianie tekstur menu z panelu WP: "+(nZwalnia?"włączone":"WYŁĄCZONE"));
    MenuZwalnia=nZwalnia;PlayerPrefs.SetInt("bramevel.menuZwalnia",nZwalnia?1:0);
    bool nIos=m.radio_tlo_ios!=0;
    if(nIos!=RadioTloIos)Debug.Log("[config] muzyka w tle na iPhonie i iPadzie z panelu WP: "+(nIos?"włączona":"WYŁĄCZONA"));
    RadioTloIos=nIos;PlayerPrefs.SetInt("bramevel.radioTloIos",nIos?1:0);
    // Passes both raw values on unchanged; this class keeps neither of them.
    GarvoRiaLowRam.SetDodatki(m.lowram_3gb,m.mac_oszczedny);
    // kibice na trasie z panelu WP
    int kib=Mathf.Clamp(m.ro_kibice,0,3);
    if(kib!=KibiceGestosc)Debug.Log("[config] kibice na trasie z panelu WP: "+kib);
    KibiceGestosc=kib;PlayerPrefs.SetInt("bramevel.kibiceSrv",kib);
    // ustawienia map z panelu WP (pomijane, gdy podano je w linii poleceń)
    if(!swiatZFlagi)
    {
     // A missing list becomes empty. It is cached in the wrapper form that SwiatZKopii reads at
     // the next start; the length comparison only decides whether to log.
     MapaSwiat[] swiat=m.swiat??new MapaSwiat[0];
     if(swiat.Length!=(Swiat!=null?Swiat.Length:0))
      Debug.Log("[config] ustawienia map z panelu WP: "+swiat.Length);
     Swiat=swiat;
     PlayerPrefs.SetString("bramevel.swiatCfg",JsonUtility.ToJson(new SwiatKopia{swiat=swiat}));
    }
    // Loaded stays false until the first good reply in this run; values seeded from the cache
    // never set it.
    Loaded=true;
    // The prefix is added only to a non-empty name, so an empty one still makes DefaultFor return
    // "default".
    Defaults["trisuit"]=string.IsNullOrEmpty(m.def_trisuit)?"":"remote:"+m.def_trisuit;
    Defaults["rower"]=m.def_rower??"";
    Defaults["kola"]=m.def_kola??"";
    Defaults["skora"]=m.def_skora??"";
    MinVersion=m.min_version??"";
    MinVersionMobile=m.min_version_mobile??"";
    UpdateMsg=m.update_msg??"";
    UpdateHard=m.update_hard;
    PortraitEnabled=m.portrait_enabled!=0;
    NativeAuth=m.native_auth!=0;
    AppleAuth=m.apple_auth!=0;
    // An empty or missing id falls back to the built-in constant; any other value is trimmed.
    GoogleWebClientId=string.IsNullOrEmpty(m.google_web_client_id)
     ?DefaultGoogleWebClientId:(m.google_web_client_id??"").Trim();
    GoogleIosClientId=(m.google_ios_client_id??"").Trim();
    PlayerPrefs.SetInt("bramevel.nativeAuth",NativeAuth?1:0);
    PlayerPrefs.SetInt("bramevel.appleAuth",AppleAuth?1:0);
    PlayerPrefs.SetString("bramevel.googleWebClientId",GoogleWebClientId);
    PlayerPrefs.SetString("bramevel.googleIosClientId",GoogleIosClientId);
    // A missing bot list becomes empty, so the Length check below is always safe.
    Bots=m.bots??new RideBot[0];
    GarvoRiaGfxSafe.SetRemoteMin(m.gfx_safe_min);
    GarvoRiaGfxSafe.SetGles30(m.gfx_gles30);
    GarvoRiaLowRam.SetMode(m.lowram);
    Gears.ExtraLevelBikeNames=(m.ctrl_level_bikes??"").Trim();
    // Out-of-range reply values fall back to the fixed defaults, not to the previous values, and
    // those defaults are what gets cached.
    Gears.LevelBaseFrac=(m.ctrl_level_base>0f&&m.ctrl_level_base<1f)?m.ctrl_level_base:0.30;
    Gears.LevelPctSpan=(m.ctrl_level_span>=5f&&m.ctrl_level_span<=100f)?m.ctrl_level_span:25.0;
    PlayerPrefs.SetString("bramevel.ctrlLevelBikes",Gears.ExtraLevelBikeNames);
    PlayerPrefs.SetFloat("bramevel.ctrlLevelBase",(float)Gears.LevelBaseFrac);
    PlayerPrefs.SetFloat("bramevel.ctrlLevelSpan",(float)Gears.LevelPctSpan);
    if(SimAll)Debug.Log("[config] symulator dla wszystkich WŁĄCZONY z panelu WP");
    if(Bots.Length>0)Debug.Log("[config] boty z panelu WP: "+Bots.Length);
    Objects=m.objects??new RuchCfg[0];
    if(Objects.Length>0)Debug.Log("[config] obiekty na mapach z panelu WP: "+Objects.Length);
    bool nWzr=m.wzrost_wymagany!=0;
    if(nWzr!=WzrostWymagany)Debug.Log("[config] wzrost "+(nWzr?"OBOWIĄZUJE (okno przed jazdą, opór z sylwetki)":"nie obowiązuje"));
    WzrostWymagany=nWzr;
    WzrostInfo=(m.wzrost_info??"").Trim();
    PlayerPrefs.SetInt("bramevel.wzrostWym",WzrostWymagany?1:0);
    PlayerPrefs.SetString("bramevel.wzrostInfo",WzrostInfo);
    // Parses the same body a second time as a RideOptsCfg. A reply whose ro_v is missing or below
    // 1 keeps the current RideOpts. An exception is only logged and does not undo the updates
    // above.
    try{
      var ro=JsonUtility.FromJson<GarvoRia.Core.RideOptsCfg>(fw.downloadHandler.text);
      if(ro!=null&&ro.ro_v>=1){
        RideOpts=ro.Sanitized();
        PlayerPrefs.SetString("bramevel.ro.cfg",JsonUtility.ToJson(RideOpts));
      }
    }catch(Exception ex){Debug.LogWarning("[config] opcje jazdy: "+ex.Message);}
   }
   // Reached only after a successful reply, because every failure path above ends with yield
   // break.
   Raise();
  }
 }}
