/*
 * Holds the per-instance state of the WorldEvolutionGame MonoBehaviour and computes a few
 * rectangles that lay out its immediate-mode GUI. Most fields are scratch state for panels,
 * pickers, drafts, drag gestures and cached GUIStyles, next to string keys for stored preferences
 * and constants for sizes, durations and volume defaults. The layout properties read the current
 * atlas width and height every time they are accessed, so their rectangles follow a resize without
 * any cached copy. Several fields start at -1, int.MinValue, long.MinValue or negative infinity
 * instead of the zero default, so a real zero id, seed or time stays distinct from the starting
 * state.
 */
using System;
using System.Collections.Generic;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.UI;

namespace WorldEvolution.Unity
{
    public sealed partial class WorldEvolutionGame : MonoBehaviour
    {
        private GUIStyle _atlasSelectedButtonStyle;
        /// <summary>
        /// The v4 and v3 scale keys are different strings, so values stored under one are never
        /// read through the other; changing either string leaves earlier stored values unreachable
        /// under the new text.
        /// </summary>
        private const string AtlasScalePreference = "WorldEvolution.UiScale.Cultivation.Compact.v4";
        private const string AtlasLegacyScalePreference = "WorldEvolution.UiScale.Cultivation.Compact.v3";
        /// <summary>
        /// The scale limits are 1 to 2.5, and the default of 1 equals the minimum. The baseline of
        /// 1.5 is a separate figure inside that range and is not the default.
        /// </summary>
        private const float AtlasScaleBaseline = 1.5f;
        private const float AtlasDefaultScale = 1f;
        private const float AtlasMinimumScale = 1f;
        private const float AtlasMaximumScale = 2.5f;
        /// <summary>
        /// Operation hint shown to the user as-is in Chinese: wheel to zoom, right-button drag,
        /// click a sect, Space to pause, Esc to go back. The middle dots are literal separators.
        /// </summary>
        private const string AtlasOperationHelpText = "滚轮缩放 · 右键拖动 · 点击宗门 · 空格暂停 · Esc 返回";
        /// <summary>
        /// Both the open pane and the open menu start at None, so the atlas opens with neither a
        /// floating pane nor a navigation menu showing.
        /// </summary>
        private AtlasPane _atlasPane = AtlasPane.None;
        private AtlasMenu _atlasMenu = AtlasMenu.None;
        private int _atlasSection;
        private int _atlasSettingsSection;
        private bool _atlasAdvancedCountry;
        private bool _atlasAdvancedEditor;
        private bool _atlasDiscardPrompt;
        private AtlasPane _atlasPendingPane;
        private bool _atlasDeleteMemoryPrompt;

        /// <summary>
        /// Unity's serializer skips this field, so the pending confirmation command is held only in
        /// memory on this instance and never written as serialized component data.
        /// </summary>
        [NonSerialized]
        private BridgeCommand _interventionConfirmation;
        private string _interventionConfirmationTitle;
        private string _interventionConfirmationDetail;
        private bool _atlasUiActive;
        private bool _atlasHistoryWasRunning;
        private Vector2 _atlasDrawerScroll;
        private bool _atlasLogVisible;
        private bool _atlasLogExpanded;
        private AtlasLogTab _atlasLogTab = AtlasLogTab.Notifications;
        private Vector2 _atlasLogScroll;
        private string _atlasLastServiceError;
        private string _atlasSeenMessage;
        private float _atlasFeedbackUntil;
        private string _wallpaperUiPath;
        // These preferences are deliberately separate from the UI-effect preferences. Wallpaper Host toggling music or effects
        // must never be able to mute the app, and the host's effect menu does not expose a music level.
        private const string AtlasMusicVolumePreference = "WorldEvolution.Audio.MusicVolume.v1";
        /// <summary>
        /// The default music volume is a quarter of full volume, one third of the 0.75 default that
        /// the UI sound setting uses.
        /// </summary>
        private const float AtlasDefaultMusicVolume = 0.25f;
        /// <summary>
        /// Source-page and licence addresses for the background track are kept as constants. They
        /// are not stored under a preference key.
        /// </summary>
        private const string AtlasMusicSourceUrl = "https://incompetech.com/music/royalty-free/index.html?isrc=USUAN2100001";
        private const string AtlasMusicLicenseUrl = "https://creativecommons.org/licenses/by/4.0/";
        private AudioSource _atlasMusicSource;
        private float _atlasMusicFade;
        private bool _atlasMusicSettingsLoaded;
        private bool _atlasMusicUnavailable;
        private bool _atlasMusicPaused;
        /// <summary>
        /// Fixed 1280 by 720 design size, a 16:9 frame.
        /// </summary>
        private const float UiWidth = 1280f;
        private const float UiHeight = 720f;
        private BridgeClient _bridge;
        private DesktopHostClient _desktop;
        /// <summary>
        /// Starts from HostStatus.Loading() rather than null, so the field holds a status object
        /// from construction onward.
        /// </summary>
        private HostStatus _hostStatus = HostStatus.Loading();
        private BridgeSnapshot _snapshot;
        private WorldData _wallpaperWorld;
        private Texture _map;
        private WorldData _pendingMapWorld;
        private WorldData _pendingWallpaperWorld;
        /// <summary>
        /// The label cell array and its width and height describe one grid together. They belong to
        /// the same world as the seed and geometry version fields that follow.
        /// </summary>
        private int[] _labelCells;
        private int _labelWidth;
        private int _labelHeight;
        /// <summary>
        /// Starts at int.MinValue instead of zero, so a seed or geometry version of zero is
        /// distinguishable from the initial state.
        /// </summary>
        private int _labelSeed = int.MinValue;
        private int _labelGeometryVersion = int.MinValue;
        private int[] _mapHitCells;
        private Texture2D _white;
        private Texture2D _panel;
        private Texture2D _input;
        private Font _font;
        private Font _mapFont;
        private Font _mapNameFont;
        private GUIStyle _titleStyle;
        private GUIStyle _headingStyle;
        private GUIStyle _bodyStyle;
        private GUIStyle _mutedStyle;
        private GUIStyle _inputStyle;
        private GUIStyle _textAreaStyle;
        private GUIStyle _buttonStyle;
        private GUIStyle _accentButtonStyle;
        private GUIStyle _atlasLayerToggleStyle;
        private GUIStyle _mapLabelStyle;
        private GUIStyle _cityLabelStyle;
        /// <summary>
        /// The GUIStyle fields in this class all start null. AtlasHeaderRect tests _mutedStyle for
        /// null itself instead of relying on this flag.
        /// </summary>
        private bool _stylesReady;
        private bool _wallpaperMode;
        /// <summary>
        /// Starts clean with revision -1, so the first snapshot loads the background draft before
        /// any revision has been seen.
        /// </summary>
        private bool _backgroundDirty;
        private int _backgroundRevision = -1;
        /// <summary>
        /// When the tab index is 2 and _historyFrame is non-null, AtlasLogIsVisible returns false
        /// whatever _atlasLogVisible holds.
        /// </summary>
        private int _tab;
        private int _mapLayer;
        private bool _mapFocus;
        private int _mapViewWidth;
        private int _mapViewHeight;
        private bool _mapPointerPressed;
        private Vector2 _mapPointerDown;
        private int _selectedProvinceId;
        private int _historyCountryId;
        private int _historyFilter;
        private HistoryReplayFrameData _historyFrame;
        private WorldData _historyWorld;
        private int _selectedId;
        private int _draftCountryId;
        private bool _draftDirty;
        private int _countryRevision;
        private CountryMemoryData _selectedMemory;
        private bool _memoryDirty;
        private int _memoryRevision;
        private CountryMemoryData _pendingMemorySelection;
        private Vector2 _sidebarScroll;
        private int _confirmation;
        private int _pendingSelection;
        /// <summary>
        /// A float time stamp. It stays at zero until it is assigned.
        /// </summary>
        private float _lastWallpaperRead;
        private string _samplePath;
        private string _chongzhenSamplePath;
        private string _wallpaperPath;
        private bool _applicationServicesShutdown;
        private int _cultTab;
        private int _cultPersonId;
        private int _cultProvinceId;
        private int _cultSectId;
        private int _cultOtherSectId;
        private int _cultDestinationId;
        private int _cultTransferSect;
        /// <summary>
        /// The draft person and province ids start at -1, unlike the zero-default cultivation ids
        /// above, so an untouched draft never matches an object with id 0.
        /// </summary>
        private int _cultDraftPersonId = -1;
        private int _cultDraftProvinceId = -1;
        private int _cultRealm;
        private int _cultOfficeIndex;
        private string _cultWorldId = string.Empty;
        private string _cultPicker = string.Empty;
        private string _cultRequest = string.Empty;
        /// <summary>
        /// Draft defaults for a person: health 100, talent 3, loyalty 50. Spirit keeps the float
        /// default of 0.
        /// </summary>
        private float _cultHealth = 100f;
        private float _cultTalent = 3f;
        private float _cultLoyalty = 50f;
        private float _cultSpirit;
        private Vector2 _cultPickerScroll;
        private bool _cultEditPerson;
        private int _cultTreasureDraftId;
        private int _cultTreasureProvince;
        private int _cultTreasureHolder;
        private bool _cultTreasureEditing;
        private bool _cultTreasureSubmitting;
        private GUIStyle _cultTreasureTextStyle;
        private string _cultFollowWorldId = string.Empty;
        private AtlasPane _cultReturnPane = AtlasPane.None;
        private string _cultReturnWorldId = string.Empty;
        private bool _atlasPersonCareerExpanded;
        private GUIStyle _cultDetailButtonStyle;
        private string _cultSubmittedWorldId = string.Empty;
        private string _cultResultWorldId = string.Empty;
        private string _cultResultText = string.Empty;
        private AtlasPane _cultSubmittedReturnPane = AtlasPane.None;
        private AtlasPane _cultResultPane = AtlasPane.None;
        private int _cultSubmittedReturnObjectId;
        private int _cultResultObjectId;
        private string _cultToastText;
        private string _cultToastWorldId;
        private float _cultToastUntil;
        private int _cultivationGrowthPersonId;
        private string _cultivationGrowthWorldId = string.Empty;
        private bool _cultivationGrowthExpanded;
        private int _cultSectTool;
        private int _cultSectToolsCountryId;
        private int _cultSectPolicyIndex;
        private int _cultSectPolicyTargetId;
        private int _cultSectProvinceId;
        private string _cultSectToolsWorldId = string.Empty;
        private string _cultSectConfirmationWorldId = string.Empty;
        private BridgeCommand _cultSectConfirmationCommand;
        private GUIStyle _cultSectSubmitStyle;
        private GUIStyle _cultSectSubmitSource;
        private int _cultPersonAction = 7;
        private int _cultRegionAction;
        private int _cultGuardProvinceId;
        private string _cultPauseRequestedWorldId = string.Empty;
        private GUIStyle _cultToolPrimaryStyle;
        /// <summary>
        /// Display mode, window width and window height each have their own key with a v1 suffix,
        /// so the two window dimensions are stored and read separately.
        /// </summary>
        private const string AtlasDisplayModePreference = "WorldEvolution.Display.Mode.v1";
        private const string AtlasWindowWidthPreference = "WorldEvolution.Display.WindowWidth.v1";
        private const string AtlasWindowHeightPreference = "WorldEvolution.Display.WindowHeight.v1";
        private bool _atlasDisplayInitialized;
        private bool _atlasFullscreenKeyHeld;
        private float _atlasDisplaySettleUntil;
        private int _interventionCountryId;
        private int _interventionSection;
        private int _interventionPolicyIndex;
        private int _interventionTargetId;
        private int _interventionProvinceId;
        private string _interventionRequestId = string.Empty;
        private string _interventionWorldId;
        private int _interventionDiplomacyTargetId;
        /// <summary>
        /// -1 at start, so a pending country differs from country id 0 before any request is
        /// recorded.
        /// </summary>
        private int _interventionPendingCountryId = -1;
        private string _interventionPendingWorldId;
        private string _interventionFeedback;
        private bool _interventionFeedbackError;
        private string _interventionOpenPicker;
        private Vector2 _interventionPickerScroll;
        private Vector2 _interventionConfirmScroll;
        private string _interventionConfirmationWorldId;
        private WorldData _interventionAdjacencyWorld;
        /// <summary>
        /// This field and _interventionAdjacencyWorld name a world and a country together. The
        /// country starts at int.MinValue, which differs from both 0 and -1.
        /// </summary>
        private int _interventionAdjacencyCountryId = int.MinValue;
        private string _mapEditWorldId;
        private string _mapEditRequestId;
        private string _mapEditPendingAction;
        private int _mapEditSection;
        private int _mapEditCountryId;
        private int _mapEditProvinceId;
        private int _mapEditDistrictId;
        private int _mapEditRiverId;
        private int _mapEditLabelId;
        private int _mapEditImageId;
        private bool _mapEditPointerDown;
        private bool _mapEditRiverBoxSelecting;
        private bool _mapEditDraggingObject;
        private Vector2 _mapEditObjectDragStart;
        private Vector2 _mapEditObjectOriginalPosition;
        private Vector2 _mapEditPreviousPoint;
        private Vector2 _mapEditBoxStart;
        private Vector2 _mapEditBoxEnd;
        /// <summary>
        /// Both river drag arrays are int arrays that start null, and _mapEditRiverDragOrigin is a
        /// point stored alongside them.
        /// </summary>
        private int[] _mapEditDraggedRiverCells;
        private int[] _mapEditRiverDragOriginal;
        private Vector2 _mapEditRiverDragOrigin;
        /// <summary>
        /// The region draft id starts at -1 so it never matches a region with id 0.
        /// </summary>
        private int _mapEditRegionDraftId = -1;
        private bool _mapEditPopulationLocked;
        private bool _mapEditDefenseLocked;
        private bool _mapEditSpiritLocked;
        private float _mapEditRotation;
        private bool _mapEditBold;
        private bool _mapEditItalic;
        private bool _mapEditAdvanced;
        /// <summary>
        /// District display in the map editor starts on, and the other map editor toggles start
        /// off.
        /// </summary>
        private bool _mapEditShowDistricts = true;
        private int _mapEditAnnotationTab;
        private int _mapEditImageLayer;
        private string _mapEditImageData = string.Empty;
        private int _mapEditVerificationSequence;
        private string _mapEditImageWorld;
        private GUIStyle _mapEditLabelStyle;
        private int _mapEditFont;
        /// <summary>
        /// The entry phase starts Inactive. The preparation enumerator does nothing until MoveNext
        /// is called, and each call yields a bool through Current.
        /// </summary>
        private AtlasMapEntryPhase _atlasMapEntryPhase = AtlasMapEntryPhase.Inactive;
        private WorldData _atlasMapEntryWorld;
        private IEnumerator<bool> _atlasMapEntryPreparation;
        private bool _atlasMapEntryPresented;
        private string _atlasMapWorldId;
        private bool _atlasMapCultivation;
        /// <summary>
        /// The reveal lasts 0.85 on the same clock as _atlasMapEntryMotionStartedAt. For example, a
        /// start at 10.0 gives a reveal spanning 10.0 to 10.85.
        /// </summary>
        private const float AtlasMapEntryRevealDuration = 0.85f;
        private float _atlasMapEntryMotionStartedAt;
        private Material _atlasMapEntryMotionMaterial;
        private RenderTexture _atlasMapEntryMotionTexture;
        private bool _atlasMapEntryMotionUnavailable;
        private const string NativePreviewStartupPreference = "WorldEvolution.OriginalMapgen4Preview.v1";
        private bool _nativeMapPreview;
        private bool _nativeServicesStarted;
        private bool _nativeMapNeedsBuild;
        private Mapgen4GpuRenderer _nativeMapRenderer;
        private GUIStyle _nativeTitleStyle;
        private GUIStyle _nativeControlStyle;
        private GUIStyle _nativeTextStyle;
        private GUIStyle _nativeHintStyle;
        private TMPro.TextMeshPro _countryNameMetricText;
        private TMPro.TMP_FontAsset _countryNameMetricFont;
        private string _countryNameMetricResource;
        private int _countryNameDetailBand;
        private int[] _labelLargestOwners;
        /// <summary>
        /// Both revision fields are long and start at long.MinValue. The int version and generation
        /// fields below start at int.MinValue, so a real revision or version of 0 differs from the
        /// initial state.
        /// </summary>
        private long _labelOwnershipRevision = long.MinValue;
        private long _labelGeographyRevision = long.MinValue;
        private int _labelMapEditRevision = int.MinValue;
        private int _labelCoastlineVersion = int.MinValue;
        private int _labelGeographyVersion = int.MinValue;
        private string _labelWorldId;
        private int _labelRegionGeneration = int.MinValue;
        private int _countryNameLayoutHash;
        private bool _hasCountryNameLayout;
        private Vector2 _countryNameMapSize;
        /// <summary>
        /// Reusable arrays stored on the instance for country-name label work. They start null.
        /// </summary>
        private bool[] _labelVisited;
        private int[] _labelQueue;
        private int[] _labelClearance;
        private int[] _labelComponent;
        private Vector2[] _labelComponentPoints;
        private CountryLabelDistance[] _labelDistances;
        /// <summary>
        /// A map view move is stored as a from rectangle, a target rectangle, the last rectangle
        /// used, a start time, a duration and the id of the world it belongs to.
        /// </summary>
        private bool _atlasMapViewMoving;
        private Rect _atlasMapViewFrom;
        private Rect _atlasMapViewTarget;
        private Rect _atlasMapViewLast;
        private float _atlasMapViewStarted;
        private float _atlasMapViewDuration;
        private string _atlasMapViewMotionWorld;
        private int _atlasSelectionArmy;
        private string _atlasSelectionWorld;
        private Texture2D _mapScrollSheet;
        private Texture2D _mapScrollBackdrop;
        private bool _mapScrollArtworkLoaded;
        private bool _atlasScrollPresentation;
        /// <summary>
        /// A span of 4 is the largest allowed for the scroll presentation, well above the 1.5 span
        /// that cultivation worlds open on.
        /// </summary>
        private const float ScrollMaximumViewSpan = 4f;
        /// <summary>
        /// Width and height of the offset view that cultivation worlds open on, which is also the
        /// framing drawn before any world exists; above 1, so the whole map shows zoomed out.
        /// </summary>
        private const float AtlasOpeningViewSpan = 1.5f;
        private GUIStyle _rankCardBodySource;
        private GUIStyle _rankCardMutedSource;
        private GUIStyle _rankCardButtonSource;
        private GUIStyle _rankCardLayoutStyle;
        private GUIStyle _rankCardHitStyle;
        private GUIStyle _rankCardNameStyle;
        private GUIStyle _rankCardRoleStyle;
        private GUIStyle _rankCardRankStyle;
        private GUIStyle _rankCardAffordanceStyle;
        private int _techniqueSectId;
        private string _techniqueWorldId;
        private int _techniqueHistoryId;
        private bool _techniqueEditing;
        private int _techniqueDraftId;
        /// <summary>
        /// The technique grade starts at 1 instead of 0, and the submitted sect id starts at
        /// int.MinValue so it differs from sect 0.
        /// </summary>
        private int _techniqueGrade = 1;
        private int _techniqueSubmittedSectId = int.MinValue;
        private string _techniqueFeedback;
        private string _techniqueRequest = string.Empty;
        private string _techniqueSubmittedWorldId = string.Empty;
        private GUIStyle _techniqueTextStyle;
        private GUIStyle _techniqueTextSource;
        private Texture2D _spiritLegendRamp;
        private GUIStyle _spiritLegendLeft;
        private GUIStyle _spiritLegendRight;
        private Vector2 _atlasAppearanceScroll;
        private GUIStyle _atlasMapPanelControlSource;
        private GUIStyle _atlasMapPanelControl;
        private GUIStyle _atlasMapPanelSelectedControl;
        private Texture2D _atlasMapPanelClearTexture;
        private int _atlasSelectedArmyId;
        private int _atlasSelectedArmyCountryId;
        private string _atlasArmyWorldKey = string.Empty;
        private int _atlasPressedArmyId;
        private int _atlasPressedBattleId;
        private int _atlasPressedTreasureId;
        private int _atlasSelectedBattleId;
        private string _atlasPressedArmyWorldKey = string.Empty;
        private Vector2 _atlasArmyPointerDown;
        private GUIStyle _atlasArmyLabelStyle;
        private GUIStyle _atlasArmyValueStyle;
        private string _atlasChronicleEventId = string.Empty;
        private string _atlasChronicleEventWorldId = string.Empty;
        private WorldEventData[] _atlasChronicleConnectionSource;
        private WorldEventData _atlasChronicleConnectionSelected = null;
        /// <summary>
        /// Starts as an empty array rather than null, so Length is 0 before any connections are
        /// assigned.
        /// </summary>
        private WorldEventData[] _atlasChronicleConnections = Array.Empty<WorldEventData>();
        private bool _atlasChronicleOpportunityExpanded;
        /// <summary>
        /// Chronicle canvas cards are 300 units wide, with 230 units per year step.
        /// </summary>
        private const float AtlasChronicleCanvasCardWidth = 300f;
        private const float AtlasChronicleCanvasYearStep = 230f;
        private WorldEventData[] _atlasChronicleSource;
        private string _atlasChronicleWorldId = string.Empty;
        private Vector2 _atlasChronicleCanvasPan;
        private Rect _atlasChronicleCanvasBounds;
        private Rect _atlasChronicleCanvasViewport;
        private Rect _atlasChronicleBody;
        private bool _atlasChronicleCanvasPressed;
        private bool _atlasChronicleCanvasMoved;
        /// <summary>
        /// -1 means no button is held. Unity's Event.button numbers mouse buttons from 0.
        /// </summary>
        private int _atlasChronicleCanvasButton = -1;
        private int _atlasChronicleCanvasHotControl;
        private Vector2 _atlasChronicleCanvasPointerDown;
        private Vector2 _atlasChronicleCanvasPanOnDown;
        private Texture2D _atlasChronicleCanvasNode;
        private GUIStyle _atlasChronicleCanvasTextStyle;
        private GUIStyle _atlasChronicleCanvasHeadingStyle;
        /// <summary>
        /// The viewed country id and seed start at int.MinValue, so country 0 and seed 0 both
        /// differ from the initial state.
        /// </summary>
        private int _atlasCountryViewedId = int.MinValue;
        private int _atlasCountryViewedSeed = int.MinValue;
        private string _atlasCountryViewedWorldId;
        private GUIStyle _atlasCountryStyleSource;
        private GUIStyle _atlasCountryAccentText;
        private GUIStyle _atlasCountryLabelStyle;
        private GUIStyle _atlasCountryValueStyle;
        private GUIStyle _atlasCountryAccentValueStyle;
        private GUIStyle _atlasCountryAccentValueSource;
        private AtlasPane _atlasDraggingPane = AtlasPane.None;
        private Vector2 _atlasDragOffset;
        private GUIStyle _atlasFloatingTitleStyle;
        private GUIStyle _atlasHeaderTextStyle;
        private float _atlasMapPresentationScale = 1f;
        /// <summary>
        /// Dossier labels take 92 of the 304-unit dossier width defined by AtlasDossierWidth.
        /// </summary>
        private const float AtlasDossierLabelWidth = 92f;
        private GUIStyle _atlasDossierSectionStyle;
        private GUIStyle _atlasDossierFoldoutStyle;
        private GUIStyle _atlasDossierStyleSource;
        private Vector2 _atlasCountryFormScroll;
        private int _atlasCountryEditorId = int.MinValue;
        private bool _atlasCountryWasSaving;
        private bool _atlasCountrySaveFailed;
        private string _atlasCountrySaveFeedback;
        /// <summary>
        /// -1 at start, so a feedback revision of 0 differs from the initial value.
        /// </summary>
        private int _atlasCountryFeedbackRevision = -1;
        private GUIStyle _atlasCountryErrorStyle;
        private GUIStyle _atlasCountryNameStyle;
        private bool _atlasEntityNavigation;
        private GUIStyle _atlasEntityLinkStyle;
        private GUIStyle _atlasEntityLinkSource;
        private const string AtlasEventBulletinPreference = "WorldEvolution.EventBulletin.Visible";
        private bool _atlasEventBulletinHovered;
        private WorldEventData _atlasEventBulletinPressedEvent;
        private string _atlasEventBulletinPressedWorldId;
        private GUIStyle _atlasEventBulletinTextStyle;
        private GUIStyle _atlasEventBulletinDateStyle;
        private int _atlasChronicleCountry = int.MinValue;
        private bool _atlasHistorySession;
        private string _atlasHistoryWorldId;
        private string _atlasHistoryReadId;
        private string _atlasHistoryPauseId;
        private string _atlasHistoryResumeId;
        private string _atlasHistoryError;
        private bool _atlasHistoryScrubbing;
        /// <summary>
        /// Negative infinity is below any finite time reading, so any comparison of the form now is
        /// less than this value is false from the start.
        /// </summary>
        private float _atlasHistoryRequestTime = float.NegativeInfinity;
        private GUIStyle _atlasChronicleCardStyle;
        private GUIStyle _atlasHistoryTickStyle;
        private AtlasLogWindowState _atlasDraggingLogWindow = null;
    private Vector2 _atlasLogDragOffset;
    private float _atlasLogContentWidth;
    private GUIStyle _atlasLogTextSource;
        private GUIStyle _atlasLogLineStyle;
        private GUIStyle _atlasLogDateStyle;
        /// <summary>
        /// IMGUI identifies each window by its id, so 9400 must not match the id of another window
        /// drawn in the same pass.
        /// </summary>
        private const int AtlasLogGuiWindowId = 9400;
        private bool _atlasLogFocused;
        private bool _atlasLogWasVisible;
        private string _mapEditPickerKey;
        private Vector2 _mapEditPickerScroll;
        private GUIStyle _mapEditToolButton;
        private GUIStyle _mapEditSelectedToolButton;
        private GUIStyle _mapEditSliderCaption;
        private GUIStyle _mapEditSliderNumber;
        private Vector2 _atlasMemoryListScroll;
        private int _atlasMemoryListCountryId = int.MinValue;
        private string _atlasMemoryObservedMessage = string.Empty;
        private string _atlasMemoryResult = string.Empty;
        private bool _atlasMemoryAwaitingReply;
        private GUIStyle _atlasMemoryStyleSource;
        private GUIStyle _atlasMemoryPreviewStyle;
        private GUIStyle _atlasMemoryMetaStyle;
        private GUIStyle _atlasMemoryEnabledStyle;
        private GUIStyle _atlasMemoryDangerStyle;
        private GUIStyle _atlasMemoryErrorStyle;
        private GUIStyle _atlasMemoryCardStyle;
        /// <summary>
        /// Opening takes 0.16 and closing takes 0.1, so a close finishes sooner than an open. The
        /// travel distance is 5 GUI units.
        /// </summary>
        private const float AtlasUiOpenSeconds = 0.16f;
        private const float AtlasUiCloseSeconds = 0.1f;
        private const float AtlasUiTravel = 5f;
        private bool _atlasDrawingClosedWindow;
        private AtlasMenu _atlasObservedMenu = AtlasMenu.None;
        private bool _atlasObservedMenuPaired;
        /// <summary>
        /// Eleven buttons at the 72-unit minimum width, with ten 6-unit gaps between them, need 792
        /// + 60 = 852 units. That fits within the 1120-unit maximum bar width.
        /// </summary>
        private const int AtlasNavigationButtonCount = 11;
        private const float AtlasNavigationMaximumWidth = 1120f;
        private const float AtlasNavigationMinimumButtonWidth = 72f;
        private const float AtlasNavigationButtonGap = 6f;
        /// <summary>
        /// The map display section is a fixed 434 units high.
        /// </summary>
        private const float AtlasMapDisplayHeight = 434f;
        private AtlasMenu _atlasNavigationDragging = AtlasMenu.None;
        private Vector2 _atlasNavigationDragOffset;
        private Vector2 _atlasNavigationMoreScroll;
        private Vector2 _atlasNavigationLayersScroll;
        private bool _atlasLayersFromMore;
        private bool _atlasNavigationFocusSearch;
        private bool _atlasNavigationAdvanced;
        private GUIStyle _atlasNavigationButton;
        private GUIStyle _atlasNavigationAccent;
        private GUIStyle _atlasNavigationQuietButton;
        private GUIStyle _atlasNavigationRow;
        private GUIStyle _atlasNavigationSelectedRow;
        private GUIStyle _atlasNavigationSmall;
        private GUIStyle _atlasNavigationToggle;
        private GUIStyle _atlasMapDisplayToggle;
        private GUIStyle _atlasMapDisplayLabel;
        private GUIStyle _atlasMapDisplaySection;
        private GUIStyle _atlasMapDisplayOption;
        private GUIStyle _atlasMapDisplaySelectedOption;
        /// <summary>
        /// Opening sect counts are bounded from 10 to 60.
        /// </summary>
        private const int AtlasMinimumOpeningSects = 10;
        private const int AtlasMaximumOpeningSects = 60;
        private int _atlasOpeningShape;
        private GUIStyle _atlasOpeningSeedHint;
        private GUIStyle _atlasOpeningLabel;
        private GUIStyle _atlasOpeningChoice;
        private GUIStyle _atlasOpeningSelectedChoice;
        /// <summary>
        /// Section index 5 is a named constant and is compared against the section index fields.
        /// </summary>
        private const int AtlasSectLibrarySection = 5;
        private GUIStyle _atlasSectTabStyle;
        private GUIStyle _atlasSectSelectedTabStyle;
        private GUIStyle _atlasSectTabStyleSource;
        private GUIStyle _atlasSectSelectedTabSource;
        private int _atlasSectReasonCountryId = int.MinValue;
        private string _atlasSectReasonWorldId = string.Empty;
        private bool _atlasSectReasonExpanded;
        private const string AtlasFeedbackQqGroup = "100000000";
        private bool _atlasWallpaperSetupOpen;
        private bool _atlasWallpaperSetupApplying;
        private bool _atlasWallpaperSetupApplied;
        private string _atlasWallpaperSetupMonitor;
        private Vector2 _atlasWallpaperSetupScroll;
        private GUIStyle _atlasSettingsTabStyle;
        private GUIStyle _atlasSettingsSelectedTabStyle;
        /// <summary>
        /// The predicate returns true or false for a given HostStatus. It is kept with a request
        /// status, a deadline and an error string.
        /// </summary>
        private Predicate<HostStatus> _atlasDesktopRequestApplied;
        private HostStatus _atlasDesktopRequestStatus = HostStatus.Loading();
        private float _atlasDesktopRequestDeadline;
        private string _atlasDesktopRequestError;
        private string _atlasDesktopConnectionError;
        /// <summary>
        /// Starts at negative infinity, so the copied-contact state reads as expired at every
        /// finite time.
        /// </summary>
        private float _atlasContactCopiedUntil = float.NegativeInfinity;
        private const string AtlasUiSoundVolumePreference = "WorldEvolution.Audio.UiVolume.v1";
        /// <summary>
        /// The UI sound default of 0.75 is three times the music default. The coalesce window is
        /// 0.035, or 35 milliseconds.
        /// </summary>
        private const float AtlasDefaultUiSoundVolume = 0.75f;
        private const float AtlasUiSoundCoalesceSeconds = 0.035f;
        /// <summary>
        /// This field is static, so one value is shared by every WorldEvolutionGame instance rather
        /// than held per component.
        /// </summary>
        private static WorldEvolutionGame _atlasUiSoundOwner;
        private AudioSource _atlasUiSoundSource;
        private bool _atlasUiSoundClipsLoaded;
        private bool _atlasUiSoundSettingsLoaded;
        private int _atlasPendingUiSound;
        private float _atlasUiSoundDue;
        private bool _atlasUiSoundBaselineReady;
        private string _atlasUiSoundWorldId;
        private AtlasStatisticsCategory _atlasStatisticsCategory = AtlasStatisticsCategory.Cultivators;
        private Vector2 _atlasStatisticsScroll;
        private Vector2 _atlasStatisticsCategoryScroll;
        private bool _atlasStatisticsCategoryExpanded;
        private string _atlasStatisticsWorldKey = string.Empty;
        private GUIStyle _atlasStatisticsStyleSource;
        private GUIStyle _atlasStatisticsNameStyle;
        private GUIStyle _atlasStatisticsValueStyle;
        private GUIStyle _atlasStatisticsRankStyle;
        private GUIStyle _atlasStatisticsRowStyle;
        private GUISkin _atlasSkin;
        /// <summary>
        /// Font sizes are 14 for muted text, 16 for body text and controls, 18 for headings and 20
        /// for titles. Controls are 30 high, and primary controls are 32.
        /// </summary>
        private const int AtlasBodyFontSize = 16;
        private const int AtlasMutedFontSize = 14;
        private const int AtlasControlFontSize = 16;
        private const int AtlasHeadingFontSize = 18;
        private const int AtlasTitleFontSize = 20;
        private const float AtlasControlHeight = 30f;
        private const float AtlasPrimaryControlHeight = 32f;
        private RectTransform _atlasVisualRoot;
        private AtlasUiElement[] _atlasVisualLayers;
        private bool _atlasVisualLoadAttempted;
        private GUIStyle _atlasVisualButtonText;
        private GUIStyle _atlasVisualHeading;
        /// <summary>
        /// Panel bodies and headers use the same 0.94 opacity.
        /// </summary>
        private const float AtlasPanelBackgroundOpacity = 0.94f;
        private const float AtlasPanelHeaderOpacity = 0.94f;
        private const string AtlasWelcomeHiddenPreference = "WorldEvolution.Welcome.Hidden";
        /// <summary>
        /// The welcome screen starts open. AtlasWelcomeHiddenPreference is the key for keeping it
        /// hidden.
        /// </summary>
        private bool _atlasWelcomeOpen = true;
        private AtlasPane _atlasFocusedPane = AtlasPane.None;
        private string _atlasWindowsWorldId;
        private bool _atlasDrawingWindows;
        private bool _atlasApplyingWindowActions;
        private bool _atlasInsideGuiWindow;
        private Rect _atlasGuiWindowRect;
        private AtlasPane _atlasDiscardOwner;
        private const float AtlasDossierWidth = 304f;
        /// <summary>
        /// The header ends at 16 + 44 = 60, so a window top of 72 leaves exactly one 12-unit
        /// AtlasWindowGap below the header.
        /// </summary>
        private const float AtlasWindowTop = 72f;
        private const float AtlasWindowGap = 12f;
        private Vector2 _atlasWorldEditorScroll;
        private bool _atlasWorldAwaitingSave;
        /// <summary>
        /// With 20 entries per page, a directory of 45 entries would span three pages holding 20,
        /// 20 and 5.
        /// </summary>
        private const int AtlasDirectoryPageSize = 20;
        private int _atlasWorldSection;
        private int _atlasWorldDirectoryPage;
        private int _atlasRegionId;
        /// <summary>
        /// The treasure id starts at int.MinValue, while the region id keeps the default of 0.
        /// </summary>
        private int _atlasTreasureId = int.MinValue;
        private string _atlasCatalogWorldId;
        private string _atlasObjectWorldId;
        private bool _atlasWorldDeceased;
        private bool _atlasWorldBackgroundExpanded;
        private bool _atlasTreasureHistoryExpanded;
        private GUIStyle _atlasDirectoryStyleSource;
        private GUIStyle _atlasDirectoryRowButton;
        private GUIStyle _atlasDirectoryNameStyle;
        private GUIStyle _atlasDirectoryDetailStyle;
        private GUIStyle _atlasDirectoryArrowStyle;
        private float _atlasDirectoryAvailableWidth;
        /// <summary>
        /// The interval is a double, like _nextWallpaperPublication and
        /// _wallpaperSetupPublicationDeadline, so all three share one double-precision time scale.
        /// </summary>
        private const double WallpaperPublishInterval = 0.25;
        /// <summary>
        /// Created lazily by the first publication, once Awake has set the wallpaper path.
        /// </summary>
        private WallpaperWorldPublisher _wallpaperPublisher = null;
        private double _nextWallpaperPublication;
        private bool _wallpaperPublicationRequested;
        private long _wallpaperSetupPublication;
        private string _wallpaperSetupPublicationMonitor = string.Empty;
        private double _wallpaperSetupPublicationDeadline;

        /// <summary>
        /// Placed 18 from the left and 16 from the top, 44 high. The width is the muted-text width
        /// plus 26, floored at 270 and capped at the atlas width minus 36 (18 on each side). For
        /// example, text 300 wide on a 1280 atlas gives min(max(270, 326), 1244) = 326. If
        /// _mutedStyle is null, the width is simply 270 capped by the same limit.
        /// </summary>
        private Rect AtlasHeaderRect => new Rect(
            18f,
            16f,
            Mathf.Min(
                _mutedStyle == null ? 270f : Mathf.Max(270f, _mutedStyle.CalcSize(new GUIContent(AtlasHeaderText())).x + 26f),
                _atlasWidth - 36f),
            44f);

        /// <summary>
        /// Horizontally centred and 16 above the bottom edge, with a width capped at 1120 or the
        /// atlas width minus 36. At 1280 by 720 without wrapping, the width is 1120, x is 80 and y
        /// is 720 - 50 - 16 = 654. When AtlasNavigationWraps is true, the height becomes 86 and y
        /// becomes 618.
        /// </summary>
        private Rect AtlasBottomRect
        {
            get
            {
                float width = Mathf.Min(AtlasNavigationMaximumWidth, _atlasWidth - 36f);
                float height = AtlasNavigationWraps ? 86f : 50f;
                return new Rect((_atlasWidth - width) * 0.5f, _atlasHeight - height - 16f, width, height);
            }
        }

        /// <summary>
        /// The log shows only while _atlasLogVisible is set, except on tab 2 while a history frame
        /// is loaded. Tab 2 with a null _historyFrame still shows it.
        /// </summary>
        private bool AtlasLogIsVisible => _atlasLogVisible && (_tab != 2 || _historyFrame == null);
        private Rect AtlasLogRect => GetAtlasLogFloatingRect();

        private Rect AtlasDrawerRect => GetAtlasFloatingRect();

        /// <summary>
        /// Centred with a width capped at 900 or the atlas width minus 36, and a fixed 126 high. It
        /// sits 16 above the bottom edge, the same margin as AtlasBottomRect. At 1280 by 720, this
        /// gives x 190, y 578 and width 900.
        /// </summary>
        private Rect AtlasTimelineRect
        {
            get
            {
                float width = Mathf.Min(900f, _atlasWidth - 36f);
                const float height = 126f;
                return new Rect((_atlasWidth - width) * 0.5f, _atlasHeight - height - 16f, width, height);
            }
        }
    }
}
