/*
 * Holds most of the game component's per-instance state and runs the wallpaper publication cycle.
 * ProcessWallpaperPublication takes the current time as now and works through three stages in
 * order: handling an error reported by the WallpaperWorldPublisher, advancing any pending
 * wallpaper setup, and then publishing the current World no more often than
 * WallpaperPublishInterval. BeginWallpaperSetupPublication enqueues a world and records its
 * sequence number, target monitor and a deadline. A later ProcessWallpaperPublication pass sends
 * the desktop setWallpaper command once that sequence has been published.
 * FailWallpaperSetupPublication and StopWallpaperPublication reset the shared fields. The
 * remaining fields, palettes, label tables and nested types hold UI, map, editing and chronicle
 * state for the rest of the class.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using WorldEvolution.Shared;

namespace WorldEvolution.Unity
{
    public sealed partial class WorldEvolutionGame : MonoBehaviour
    {
        private Rect _mapView = new Rect(0, 0, 1, 1);
        private Rect _nativeMapView = new Rect(0, 0, 1, 1);

        // -----------------------
        //  壁纸发布方法族（ProcessWallpaperPublication / Begin / FailWallpaperSetupPublication / StopWallpaperPublication）
        // -----------------------
        private void ProcessWallpaperPublication(bool supported, bool consumerVisible, double now)
        {
            // Keep generating only while a visible consumer can receive it.
            if (!supported || _wallpaperMode)
            {
                // When publishing is unsupported or the game is itself running as the wallpaper,
                // any queued world is dropped. A later resumption then starts from the current
                // World rather than a stale reference.
                _pendingWallpaperWorld = null;
                return;
            }

            // Errors are handled before the setup and cadence logic below, so a failure can cancel
            // a waiting setup or push back the next attempt within this same call.
            var error = _wallpaperPublisher?.TakeError();
            if (error is not null)
            {
                UnityEngine.Debug.LogWarning("壁纸数据更新失败：" + error);
                // A failure while a setup is waiting on its own publication ends that setup with a
                // message. Otherwise, if a consumer is visible, the current World is queued again
                // and held back one WallpaperPublishInterval.
                if (_wallpaperSetupPublication != 0)
                    FailWallpaperSetupPublication("壁纸数据准备失败，请重试。");
                else if (consumerVisible)
                {
                    // Retain a pending change and retry at a bounded cadence instead
                    // of re-serializing every frame or blocking the main thread.
                    _pendingWallpaperWorld = World;
                    _nextWallpaperPublication = now + WallpaperPublishInterval;
                }
            }

            // A nonzero value is the sequence number Enqueue returned in
            // BeginWallpaperSetupPublication, and zero means no setup is waiting. The setup fails
            // if the desktop host disconnects or the deadline passes. It proceeds only when no
            // other desktop request is outstanding and the publisher reports that sequence, or a
            // later one, as published.
            if (_wallpaperSetupPublication != 0)
            {
                if (!AtlasDesktopSettingsAvailable)
                    FailWallpaperSetupPublication("桌面宿主连接已中断，壁纸设置未完成，请重试。");
                else if (now > _wallpaperSetupPublicationDeadline)
                    FailWallpaperSetupPublication("壁纸数据准备超时，请重试。");
                else if (_atlasDesktopRequestApplied is null &&
                    _wallpaperPublisher.PublishedSequence >= _wallpaperSetupPublication)
                {
                    // The monitor is copied to a local before the field is cleared, because both
                    // lambdas run later and must still see the value. Clearing the setup sequence
                    // first keeps this branch from firing again on the next call.
                    var monitor = _wallpaperSetupPublicationMonitor;
                    _wallpaperSetupPublication = 0;
                    _wallpaperSetupPublicationMonitor = null;
                    RequestAtlasDesktopSetting(() => _desktop.SendCommand("setWallpaper", monitor),
                        status => IsAtlasWallpaperSetupApplied(status, monitor));
                    // If RequestAtlasDesktopSetting left no pending request behind, the command
                    // was not sent. The setup is then reported as failed instead of waiting until
                    // the deadline.
                    if (_atlasDesktopRequestApplied is null)
                        FailWallpaperSetupPublication("桌面宿主连接已中断，壁纸设置未完成，请重试。");
                }
            }

            // With no visible consumer, no setup waiting and none being applied, publishing stops.
            // The queued world is dropped, and the publisher's pending work is discarded only if a
            // publication had been requested since the last stop.
            if (!consumerVisible && _wallpaperSetupPublication == 0 && !_atlasWallpaperSetupApplying)
            {
                _pendingWallpaperWorld = null;
                if (_wallpaperPublicationRequested)
                    _wallpaperPublisher?.DiscardPending();
                _wallpaperPublicationRequested = false;
                return;
            }
            // On the first pass after publishing is requested again, the current World is queued
            // with a due time of zero, so it is published in this same call.
            if (!_wallpaperPublicationRequested)
            {
                _pendingWallpaperWorld = World;
                _nextWallpaperPublication = 0;
            }
            _wallpaperPublicationRequested = true;
            // After that, a world is published only when one is queued and the due time has
            // passed; a world queued in between waits. For example, with an interval of 1,
            // publishing at now = 10 sets the next due time to 11, so a world queued at 10.4 goes
            // out at 11.
            if (_pendingWallpaperWorld is null || now < _nextWallpaperPublication) return;
            var world = _pendingWallpaperWorld;
            // The queued reference is cleared before publishing, so each queued world is handed
            // over once.
            _pendingWallpaperWorld = null;
            PublishWallpaperWorld(world);
            _nextWallpaperPublication = now + WallpaperPublishInterval;
        }

        /// <summary>
        /// Starts a wallpaper setup for the given monitor. The current World is enqueued at once,
        /// and ProcessWallpaperPublication sends the setWallpaper command only after that enqueued
        /// sequence is reported published.
        /// </summary>
        private void BeginWallpaperSetupPublication(string monitor)
        {
            try
            {
                // The publisher is created on first use and reused until StopWallpaperPublication
                // disposes it.
                _wallpaperPublisher ??= new WallpaperWorldPublisher(_wallpaperPath);
                // Speed falls back to 1 when there is no snapshot. The month playback's elapsed
                // time is passed along with the world.
                _wallpaperSetupPublication = _wallpaperPublisher.Enqueue(World,
                    _snapshot?.speed ?? 1, _monthPlayback.Elapsed);
                _wallpaperSetupPublicationMonitor = monitor;
                // The deadline is in realtime seconds and is compared with now in
                // ProcessWallpaperPublication; once it has passed, the setup fails with a timeout
                // message.
                _wallpaperSetupPublicationDeadline = Time.realtimeSinceStartup + 20f;
                // Marking publication as requested stops ProcessWallpaperPublication's
                // first-request branch from queuing the same World again straight away. The next
                // regular publication is then pushed one interval out.
                _wallpaperPublicationRequested = true;
                _nextWallpaperPublication = Time.realtimeSinceStartup + WallpaperPublishInterval;
                // Clears the message left by an earlier failure, so it does not linger into this
                // attempt.
                _atlasDesktopRequestError = null;
            }
            catch (Exception exception)
            {
                // Any exception from creating the publisher or enqueuing becomes the setup error
                // instead of propagating to the caller.
                FailWallpaperSetupPublication(exception.Message);
            }
        }

        /// <summary>
        /// Ends a setup attempt and records the message in _atlasDesktopRequestError. The
        /// publisher, the requested flag and the publication cadence are left untouched.
        /// </summary>
        private void FailWallpaperSetupPublication(string error)
        {
            _wallpaperSetupPublication = 0;
            _wallpaperSetupPublicationMonitor = null;
            _atlasWallpaperSetupApplying = false;
            _atlasWallpaperSetupApplied = false;
            _atlasDesktopRequestError = error;
        }

        /// <summary>
        /// Resets all publication state and disposes the publisher, and the next
        /// BeginWallpaperSetupPublication creates a new one at _wallpaperPath. Because the
        /// requested flag is cleared, the next active ProcessWallpaperPublication pass queues the
        /// current World immediately.
        /// </summary>
        private void StopWallpaperPublication()
        {
            _pendingWallpaperWorld = null;
            _wallpaperSetupPublication = 0;
            _wallpaperSetupPublicationMonitor = null;
            _wallpaperPublicationRequested = false;
            _nextWallpaperPublication = 0;
            _wallpaperPublisher?.Dispose();
            _wallpaperPublisher = null;
        }

        private bool _atlasShowNames = true;
        private bool _atlasShowCities = true;
        private bool _atlasShowMilitary = true;
        private bool _atlasShowRelations = true;
        private float _atlasScale = 1;
        private float _atlasWidth = 1280;
        private float _atlasHeight = 720;
        private readonly List<AtlasLogEntry> _atlasRuntimeLog = new();
        private string _atlasSearch = "";
        private readonly HashSet<int> _atlasFollowedCountries = new();
        private int _atlasFollowedSeed = int.MinValue;
        /// <summary>
        /// Starts at 1, the same default as WallpaperUiSettings.datePosition. AtlasDatePositions
        /// lists five choices, including a hidden option.
        /// </summary>
        private int _atlasWallpaperDatePosition = 1;
        private DateTime _atlasWallpaperUiWrite = DateTime.MinValue;
        private float _atlasMusicVolume = .25f;
        private int _mapViewportWidth = 2048, _mapViewportHeight = 1152;
        private readonly MapArmyMotion _armyMotion = new();
        private readonly MapMonthPlayback _monthPlayback = new();
        private readonly Dictionary<int, int> _countryLabelAnchors = new();
        private readonly List<Rect> _mapLabelBounds = new();
        private string _localMessageValue = "正在连接模拟服务…";
        private string _backgroundDraft = "";
        private int _mapViewSeed = int.MinValue;
        private int _mapDragButton = -1, _requestedHistoryMonth = -1;
        private CountryDraft _draft = new();
        private string _memoryText = "";
        private bool _memoryEnabled = true;
        private readonly Dictionary<string, PendingEdit> _pendingEdits = new();
        private DateTime _lastWallpaperWrite = DateTime.MinValue;
        private string _cultName = "", _cultAge = "", _cultLifespan = "", _cultDefense = "";
        private string _cultSearch = "";
        private string _cultFeedback = "";
        private string _cultTreasureName = "", _cultTreasureOrigin = "", _cultTreasureDescription = "";
        private readonly HashSet<int> _cultFollowedPeople = new();
        private bool _atlasPersonStatsExpanded = true;
        private string _atlasSectMemberSearch = "";
        private FullScreenMode _atlasDisplayMode = FullScreenMode.Windowed;
        private int _atlasWindowedWidth = 1600, _atlasWindowedHeight = 900;
        private string _interventionPickerSearch = "";
        private readonly HashSet<int> _interventionNeighbors = new();
        private string _mapEditFeedback = "";
        private int _mapEditPreviousLayer = -1;
        private int _mapEditBiome = 1;
        private string _mapEditTool = "terrain_raise";
        private float _mapEditRadius = 2, _mapEditAmount = 6, _mapEditHeight = 65, _mapEditSpirit = 65;
        private float _mapEditRiverWidth = 1.5f, _mapEditSeaThreshold = 50;
        private readonly HashSet<int> _mapEditStroke = new();
        private int _mapEditBrushOriginCell = -1;
        private readonly List<int> _mapEditRiverDraft = new();
        private readonly HashSet<int> _mapEditRiverSelectedPoints = new();
        private int _mapEditDraggedRiverPoint = -1;
        private string _mapEditName = "", _mapEditColor = "#326E80";
        private string _mapEditPopulation = "", _mapEditMaximumPopulation = "", _mapEditDefense = "";
        private string _mapEditLabelText = "未命名", _mapEditLabelColor = "#263933", _mapEditOutlineColor = "#F5EDD8";
        private float _mapEditLabelSize = 22, _mapEditOutlineWidth = 1;
        private string _mapEditImageName = "";
        private float _mapEditImageScale = 1, _mapEditImageOpacity = 1;
        private bool _mapEditImageVisible = true;
        private Vector2 _mapEditObjectPosition = new(.5f, .5f);
        private readonly Dictionary<int, MapEditImageCache> _mapEditImageTextures = new();
        private float _atlasMapEntryRevealStartedAt = -1f;
        private int _nativeSeed = 187;
        private string _nativeSeedText = "187";
        private string _nativeMapError = "";
        private int _nativeDragButton = -1;
        private readonly List<MapNameDraw> _mapNameDraws = new();
        private readonly Dictionary<string, CountryNameMetrics> _countryNameMetrics = new();
        private readonly Dictionary<int, CountryLabelRegion> _countryLabelRegions = new();
        private readonly Dictionary<int, CountryNameLayout> _countryNameLayouts = new();
        private readonly Dictionary<int, CountryNameLayout> _countryDetailNameLayouts = new();
        private readonly List<Rect> _countryNameLandmarks = new();
        private readonly HashSet<int> _labelChangedOwners = new();
        private readonly Dictionary<int, List<int>> _labelOwnerCells = new();
        /// <summary>
        /// Created with capacity 14, so adding up to that many candidates does not reallocate.
        /// </summary>
        private readonly List<int> _labelCandidates = new(14);
        private int _atlasSelectionCell = -1;
        private float _atlasSelectionStarted = -1;
        private readonly MapAmbientMotion _atlasAmbientMotion = new();
        private string _techniqueName = "", _techniqueDescription = "";
        private bool _atlasShowAmbientMotion = true;
        private KeyValuePair<int, string>[] _atlasChronicleCountryNames = Array.Empty<KeyValuePair<int, string>>();
        private int _atlasChronicleThroughMonth = int.MinValue;
        private AtlasChronicleYear[] _atlasChronicleYears = Array.Empty<AtlasChronicleYear>();
        private float _atlasChronicleCanvasZoom = .85f;
        private int _atlasChronicleCanvasFocus = 1;
        private readonly HashSet<int> _atlasChronicleFollowedCountries = new();
        private readonly HashSet<int> _atlasChronicleFollowedPeople = new();
        private readonly Dictionary<AtlasPane, Vector2> _atlasWindowPositions = new();
        private readonly HashSet<AtlasPane> _atlasPinnedWindows = new();
        private float _atlasMapToUi = 1;
        private readonly MapEventBulletin _atlasEventBulletin = new();
        private bool _atlasShowEventBulletin = true, _atlasEventBulletinHasFocus = true;
        private int _atlasChronicleFilter = -1, _atlasHistoryScrubMonth = -1;
        private readonly Dictionary<string, AtlasHistoryRequest> _atlasHistoryRequests = new();
        private readonly Dictionary<GUIStyle, AtlasIdentityStyles> _atlasIdentityStyles = new();
        private readonly AtlasLogWindowState _atlasLogWindow = new("Log");
        private int _atlasMemoryNewDraftRevision = -1;
        private readonly Dictionary<AtlasPane, AtlasUiTransition> _atlasWindowMotion = new();
        private readonly List<AtlasClosingWindow> _atlasClosingWindows = new();
        private readonly Dictionary<AtlasMenu, AtlasNavigationMotion> _atlasNavigationMotion = new();
        private readonly List<AtlasNavigationMotion> _atlasClosingMenus = new();
        private readonly Dictionary<AtlasMenu, Vector2> _atlasNavigationPositions = new();
        private readonly HashSet<AtlasMenu> _atlasNavigationPins = new();
        private int _atlasOpeningSectCount = 30;
        private int _atlasOpeningSize = 1;
        private string _atlasOpeningSeed = "";
        /// <summary>
        /// A fixed array of three clip slots.
        /// </summary>
        private readonly AudioClip[] _atlasUiSoundClips = new AudioClip[3];
        private float _atlasUiSoundVolume = .75f;
        /// <summary>
        /// Unlike the other sets here these two are not readonly, so their references can be
        /// reassigned.
        /// </summary>
        private HashSet<int> _atlasUiSoundVisible = new(), _atlasUiSoundNext = new();
        private readonly Dictionary<AtlasUiElement.Kind, AtlasUiElement> _atlasVisualNodes = new();
        /// <summary>
        /// Marked SerializeField, so Unity serializes this list with the component. Its element
        /// type must therefore stay [Serializable] and hold only fields Unity can serialize.
        /// </summary>
        [SerializeField] private List<AtlasWindowState> _atlasWindows = new();
        private readonly Queue<Action> _atlasWindowActions = new();
        private readonly HashSet<AtlasPane> _atlasMovedWindows = new(), _atlasPlacedWindows = new();
        private string _atlasWorldSaveResult = "";

        /// <summary>
        /// Fixed palette colors, each fully opaque (alpha 255).
        /// </summary>
        private static readonly Color AtlasPaper = new Color32(245, 237, 216, 255);
        private static readonly Color AtlasSoft = new Color32(196, 180, 145, 255);
        private static readonly Color AtlasInk = new Color32(38, 57, 51, 255);
        private static readonly Color AtlasMuted = new Color32(105, 102, 82, 255);
        private static readonly Color AtlasGreen = new Color32(40, 91, 75, 255);
        private static readonly Color AtlasGold = new Color32(168, 133, 67, 255);
        private static readonly Color AtlasWar = new Color32(155, 57, 44, 255);
        private static readonly Color AtlasTitleInk = new Color32(248, 239, 210, 255);
        private static readonly Color Ocean = new Color32(25, 49, 64, 255);
        private static readonly Color Background = new Color32(17, 26, 36, 255);
        private static readonly Color Panel = new Color32(28, 40, 50, 255);
        private static readonly Color Accent = new Color32(35, 99, 77, 255);
        /// <summary>
        /// Refers to the same array as CultivationRealmCatalog.Names rather than a copy.
        /// </summary>
        private static readonly string[] CultivationRealms = CultivationRealmCatalog.Names;
        private static readonly string[] CultivationOffices = new[] { "无职", "宗主", "长老", "镇守" };
        /// <summary>
        /// Eight action identifiers stored as plain strings.
        /// </summary>
        private static readonly string[] InterventionActions =
        {
            "DevelopEconomy", "ReformGovernment", "BuildMilitary", "PrepareForWar",
            "DiplomaticOutreach", "OfferAlliance", "DeclareWar", "SeekPeace"
        };
        private static readonly Color MapTextInk = new Color32(12, 21, 26, 255);
        private static readonly Color MapSelectedTextInk = new Color32(51, 24, 13, 255);
        private static readonly Color MapTextHalo = new Color32(255, 249, 223, 255);
        /// <summary>
        /// Given as fractions of a unit rectangle. The left and right margins are equal at about
        /// 0.0897 (0.0897 + 0.8206 = 0.9103), while the top margin is about 0.1445 and the bottom
        /// about 0.1498.
        /// </summary>
        private static readonly Rect ScrollMapArea = new Rect(.08971292f, .1445271f, .82057416f, .7056323f);

        /// <summary>
        /// Five palettes. Each entry's three integers are converted by RankCardColor into Ink, Wash
        /// and Edge, in that order.
        /// </summary>
        private static readonly CultivationCardPalette[] TechniqueCardPalettes =
        {
            new(0x655D50, 0xE7E2D8, 0xAFA18A),
            new(0x255D41, 0xD2E6D6, 0x72A980),
            new(0x2D537D, 0xD4E3F1, 0x789EC6),
            new(0x66417E, 0xE5D6ED, 0xAA84BE),
            new(0x7C4C13, 0xF2D99F, 0xC5983C)
        };

        /// <summary>
        /// Ten palettes, built the same way as TechniqueCardPalettes.
        /// </summary>
        private static readonly CultivationCardPalette[] RealmCardPalettes =
        {
            new(0x285C51, 0xD5EBE3, 0x6FAF9F),
            new(0x2F527F, 0xD5E2F3, 0x7298CD),
            new(0x366471, 0xDCECF0, 0x87B5C5),
            new(0x783F16, 0xF1CAA0, 0xCB8B45),
            new(0x85462F, 0xF1D2C3, 0xD38E71),
            new(0x614180, 0xE1D2F1, 0xA47BC6),
            new(0x7E456D, 0xEFD6E9, 0xC38AAC),
            new(0x813A4A, 0xEBC8CF, 0xC07887),
            new(0x4F5C70, 0xE4E8EE, 0x9AA8BE),
            new(0x6D5A20, 0xF2EACF, 0xC1AE65)
        };

        /// <summary>
        /// The cultivation list keeps the first three layers in the same order and adds a fourth.
        /// An index from 0 to 2 therefore names the same layer in either list.
        /// </summary>
        private static readonly string[] StandardMapLayers = { "疆域", "地形", "地区" };
        private static readonly string[] CultivationMapLayers = { "疆域", "地形", "地区", "灵气" };
        private static readonly string[] AtlasLogTabs = { "世界动态", "运行消息" };
        private static readonly string[] MapEditSections = { "地形", "生态", "水系", "宗门", "灵境", "区划", "灵气", "标注" };
        private static readonly int[] AtlasNavigationSpeeds = { 1, 2, 4, 8 };
        /// <summary>
        /// Names and values are parallel arrays of four, pairing the display name and value at the
        /// same index; index 2, for example, pairs "多大陆" with "continents". Edit both together.
        /// </summary>
        private static readonly string[] AtlasOpeningShapeNames = { "随机", "大陆", "多大陆", "群岛" };
        private static readonly string[] AtlasOpeningShapeValues = { "random", "pangea", "continents", "archipelago" };
        /// <summary>
        /// Also parallel, with three entries each. _atlasOpeningSize starts at 1, the index of
        /// "medium" here.
        /// </summary>
        private static readonly string[] AtlasOpeningSizeNames = { "小型", "中型", "大型" };
        private static readonly string[] AtlasOpeningSizeValues = { "small", "medium", "large" };
        private static readonly string[] AtlasSectTabNames = { "概况", "成员", "藏经阁", "关系", "纪事" };
        /// <summary>
        /// Maps each sect tab to a section number, so tab order and section order differ. The third
        /// tab, "藏经阁", maps to section 5, while the fourth and fifth tabs map to 2 and 3.
        /// </summary>
        private static readonly int[] AtlasSectTabSections = { 0, 1, 5, 2, 3 };
        private static readonly string[] AtlasSettingsTabs = { "桌面", "显示", "声音", "联系我们" };
        /// <summary>
        /// These four constants equal the positions of the matching entries in AtlasSettingsTabs
        /// and must change with them if the tabs are reordered.
        /// </summary>
        private const int AtlasSettingsDesktopSection = 0;
        private const int AtlasSettingsDisplaySection = 1;
        private const int AtlasSettingsAudioSection = 2;
        private const int AtlasSettingsContactSection = 3;
        private static readonly string[] AtlasDatePositions = { "左上", "右上", "左下", "右下", "隐藏" };
        private static readonly string[] AtlasWorldTabs = { "概览", "宗门", "修士", "灵境", "灵宝" };

        [Serializable]
        private sealed class WallpaperUiSettings
        {
            public int datePosition = 1;
        }

        /// <summary>
        /// Text-entry strings for a country's fields, all starting empty, plus a sect disposition
        /// and path left at their enum defaults.
        /// </summary>
        private sealed class CountryDraft
        {
            public SectDisposition sectDisposition;
            public SectPath sectPath;
            public string name = "", customSetting = "", population = "", economy = "",
                stability = "", military = "", technology = "", treasury = "";
        }

        /// <summary>
        /// An immutable record of an edit's kind, revision and target country. _pendingEdits keys
        /// these by string.
        /// </summary>
        private sealed class PendingEdit
        {
            public readonly PendingKind kind;
            public readonly int revision;
            public readonly int countryId;

            public PendingEdit(PendingKind kind, int revision, int countryId)
            {
                this.kind = kind;
                this.revision = revision;
                this.countryId = countryId;
            }
        }

        private sealed class MapEditImageCache
        {
            internal string data;
            internal Texture2D texture;
        }

        private readonly struct CultivationCardPalette
        {
            public readonly Color Ink, Wash, Edge;

            /// <summary>
            /// Converts each integer once at construction, so reading a palette's colors involves
            /// no further conversion.
            /// </summary>
            public CultivationCardPalette(int ink, int wash, int edge)
            {
                Ink = RankCardColor(ink);
                Wash = RankCardColor(wash);
                Edge = RankCardColor(edge);
            }
        }

        private sealed class CountryLabelRegion
        {
            public int cellCount;
            public int[] candidates;
            public int[] cells;
            public Vector2 centroid;
            public Dictionary<Rect, bool> containment;
            public List<CountryNameFallbackGeometry> fallbackGeometry;
        }

        private sealed class CountryNameFallbackGeometry
        {
            public Vector2 mapSize;
            public Vector2 glyphSize;
            public int readable;
            public bool atlas;
            public int[] cells;
        }

        private sealed class CountryNameLayout
        {
            public int fontSize;
            public string text;
            public Vector2 center;
            public Rect overviewBounds;
            /// <summary>
            /// Defaults to 1, while the other layout fields start at their type defaults.
            /// </summary>
            public float zoomBand = 1;
        }

        private sealed class CountryNameScreen
        {
            public CountryData country;
            public CountryNameLayout layout;
            public Rect rect;
        }

        /// <summary>Ink size and centre offset of a country name measured at a 100-point font.</summary>
        private sealed class CountryNameMetrics
        {
            public Vector2 size;
            public Vector2 offset;
        }

        private struct CountryLabelDistance
        {
            public int cell;
            public float distance;
        }

        private sealed class MapCityMarker
        {
            public CityData city;
            public ProvinceData province;
            public Vector2 point;
            public bool capital;
            public bool visible;
            public float opacity;
        }

        private sealed class MapNameDraw
        {
            public Rect rect;
            public string text;
            public GUIStyle style;
            public Font font;
            public int fontSize;
            public FontStyle fontStyle;
            public Color ink;
            public float opacity;
            public bool country;
        }

        /// <summary>
        /// Orders entries by distance, ascending, and breaks ties by cell index, so equal distances
        /// always sort the same way. For example, (cell 7, 2.0) and (cell 3, 2.0) put cell 3 first.
        /// The shared Instance avoids allocating a comparer for each sort.
        /// </summary>
        private sealed class CountryLabelDistanceComparer : IComparer<CountryLabelDistance>
        {
            internal static readonly CountryLabelDistanceComparer Instance = new();

            public int Compare(CountryLabelDistance a, CountryLabelDistance b)
            {
                var result = a.distance.CompareTo(b.distance);
                return result == 0 ? a.cell.CompareTo(b.cell) : result;
            }
        }

        private sealed class AtlasChronicleYear
        {
            public int year;
            public WorldEventData[] events;
            public string[] previews;
            public float[] heights;
            public Rect card;
            public Rect[] rows;
            public float measuredWidth;
            public float contentHeight;
        }

        private sealed class AtlasHistoryRequest
        {
            public string command, worldId;
            public int month;
        }

        private sealed class AtlasIdentityStyles
        {
            public GUIStyle plain, marked;
        }

        private sealed class AtlasLogEntry
        {
            public string time, text;
        }

        /// <summary>
        /// The key is built once from the name, so "Log" yields "WorldEvolution.Window.Log". The
        /// loaded and pinned flags start false.
        /// </summary>
        private sealed class AtlasLogWindowState
        {
            public readonly string key;
            public Vector2 position;
            public bool loaded, pinned;

            public AtlasLogWindowState(string name)
            {
                key = "WorldEvolution.Window." + name;
            }
        }

        /// <summary>
        /// Progress runs from 0 to 1 over AtlasUiOpenSeconds or AtlasUiCloseSeconds, measured in
        /// unscaled time so that changing Time.timeScale does not slow it. Opening fades from
        /// fromAlpha to 1 and slides from fromOffset to 0, while closing fades to 0 and slides from
        /// 0 to 5, both eased by SmoothStep. At Progress 0.5, SmoothStep gives 0.5, so an opening
        /// with fromOffset 5 sits at offset 2.5.
        /// </summary>
        private sealed class AtlasUiTransition
        {
            /// <summary>
            /// fromOffset defaults to 5, the same distance a closing transition slides out to.
            /// </summary>
            internal float started, fromAlpha, fromOffset = 5;
            internal bool closing;
            internal float Progress => Mathf.Clamp01((Time.unscaledTime - started) / (closing ? AtlasUiCloseSeconds : AtlasUiOpenSeconds));
            internal float Alpha => Mathf.Lerp(fromAlpha, closing ? 0 : 1, Mathf.SmoothStep(0, 1, Progress));
            internal float Offset => closing ? 5 * Mathf.SmoothStep(0, 1, Progress) : fromOffset * (1 - Mathf.SmoothStep(0, 1, Progress));
        }

        /// <summary>
        /// Pairs a closed window's state with a rect and its own transition.
        /// </summary>
        private sealed class AtlasClosingWindow
        {
            internal AtlasWindowState window;
            internal Rect rect;
            internal AtlasUiTransition transition;
        }

        /// <summary>
        /// Pairs a menu with a rect, a child flag and a transition, in the same way
        /// AtlasClosingWindow does for windows.
        /// </summary>
        private sealed class AtlasNavigationMotion
        {
            internal AtlasMenu menu;
            internal bool child;
            internal Rect rect;
            internal AtlasUiTransition transition;
        }

        private sealed class AtlasStatisticsRow
        {
            public CountryData country;
            public double value;
            public string text;
        }

        /// <summary>
        /// Serializable because _atlasWindows stores these in a SerializeField list. search starts
        /// as an empty string rather than null.
        /// </summary>
        [Serializable]
        private sealed class AtlasWindowState
        {
            public AtlasPane pane;
            public Vector2 scroll;
            public int section;
            public string search = "";
        }
    }
}
