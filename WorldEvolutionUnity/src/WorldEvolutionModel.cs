/*
 * Serializable data classes describe a simulated world snapshot: map grids, countries, provinces,
 * cities, cultivators and armies, wars, treasures, secret realms, events, history replay frames
 * and per-service usage counters. Alongside them, CultivationAtlasDrawing turns SVG-like path
 * strings into one Unity mesh. Parse tokenizes a path and flattens its curves into point contours,
 * caching them by string. Path scales and offsets those contours, then either strokes them into
 * quads or fills them by ear clipping, and Build hands the collected vertices and triangles to a
 * Mesh. CultivationAtlasPalette maps sea-relative heights and integer biome or ecology codes to
 * colors.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace WorldEvolution.Unity
{
    /// <summary>
    /// Root snapshot of the world state; the [Serializable] attribute and public fields are what
    /// Unity's serializer reads, so properties or methods added here are not persisted.
    /// </summary>
    [Serializable]
    internal sealed class WorldData
    {
        public long geographyRevision;
        public long ownershipRevision;
        public long provinceRevision;
        public long paletteRevision;
        public int cultivationRealmVersion;
        public int cultivationTechniqueVersion;
        public int geographyVersion;
        public int mapGeometryVersion;
        public int settlementSelectionVersion;
        public int coastlineVersion;
        public int terrainGenerationVersion;
        public int ecologyVersion;
        public string terrainTemplate;
        public NovelWorldOriginData novelOrigin;
        public int mapEditRevision;
        public int[] mapEcoOverrides;
        public int[] mapRiverErasedCells;
        public MapDistrictData[] mapDistricts;
        public MapRiverData[] mapRivers;
        public MapLabelData[] mapLabels;
        public MapImageData[] mapImages;
        public bool isCultivation;
        public bool aiEnabled;
        public FieldArmyData[] deceased;
        public SecretRealmData[] secretRealms;
        public SpiritualTreasureData[] spiritualTreasures;
        public int nextTreasureExpeditionId;
        public TreasureExpeditionData[] treasureExpeditions;
        public CultivatorRelationshipData[] cultivatorRelationships;
        public string worldId;
        public int presentationSpeed;
        public float presentationProgress;
        public int seed;
        public int width;
        public int height;
        public int[] cells;
        public int[] elevation;
        public int[] temperature;
        public int[] moisture;
        public int[] biomes;
        public int[] landforms;
        public int[] ecoBiomes;
        public bool[] snowCover;
        public bool[] rivers;
        public int[] riverDownstream;
        public double[] riverFlow;
        public int[] waterBodyIds;
        public LakeData[] lakes;
        public int[] provinceIds;
        public ProvinceData[] provinces;
        public CityData[] cities;
        public FieldArmyData[] armies;
        public WarCampaignData[] wars;
        public CultivationBattleData[] cultivationBattles;
        public int year;
        public int month;
        public int day;
        public int elapsedMonths;
        public bool isPaused;
        public string sharedBackground;
        public CountryData[] countries;
        public WorldEventData[] events;

        /// <summary>
        /// MemberwiseClone makes a shallow copy: every array and nested object is shared with the
        /// source, and only the two presentation fields differ in the returned frame, so mutating a
        /// grid through the frame changes the original as well.
        /// </summary>
        internal WorldData CaptureWallpaperPresentation(int speed, float progress)
        {
            var frame = (WorldData)MemberwiseClone();
            frame.presentationSpeed = speed;
            frame.presentationProgress = progress;
            return frame;
        }
    }

    [Serializable]
    internal sealed class MapDistrictData
    {
        public int id;
        public string name;
        public string color;
        public int[] provinceIds;
    }

    [Serializable]
    internal sealed class MapRiverData
    {
        public int id;
        public string name;
        public int[] controlCells;
        public int[] channelCells;
        public int[] nativeSourceCells;
        public double width;
    }

    [Serializable]
    internal sealed class MapLabelData
    {
        public int id;
        public string text;
        public string color;
        public double x;
        public double y;
        public double fontSize;
        public double rotation;
        public bool bold;
        public bool italic;
        public string outlineColor;
        public double outlineWidth;
        public int[] curveCells;
        public string fontName;
    }

    [Serializable]
    internal sealed class MapImageData
    {
        public int id;
        public string name;
        public string dataUri;
        public double x;
        public double y;
        public double scale;
        public double rotation;
        public int layer;
        public bool visible;
        public double opacity;
    }

    [Serializable]
    internal sealed class LakeData
    {
        public int id;
        public int[] cells;
        public int surfaceElevation;
        public int outletCell;
        public double inflow;
        public double evaporation;
    }

    [Serializable]
    internal sealed class NovelWorldOriginData
    {
        public string title;
        public string sourceName;
        public string sourceSha256;
        public string opening;
        public int sourceCharacters;
        public int extractedChunks;
        public string[] assumptions;
    }

    [Serializable]
    internal sealed class CountryData
    {
        public int id;
        public string name;
        public string color;
        public string customSetting;
        public string culture;
        public string sectDisposition;
        public string sectPath;
        public string religion;
        /// <summary>
        /// Field initializer, so any instance built through the constructor starts with this
        /// species until something overwrites it.
        /// </summary>
        public string species = "human";
        public bool isAlive;
        public bool pendingAiSetup;
        public int territoryCount;
        public long population;
        public double economy;
        public double stability;
        public double military;
        public double technology;
        public double treasury;
        public int capitalCityId;
        public CountryDecisionData currentPolicy;
        public CountryDecisionData pendingPlayerPolicy;
        public CountryDecisionData lastAppliedPolicy;
        public int lastAppliedAtMonth;
        public CountryGoalData playerGoal;
        public int[] atWarWith;
        public int[] alliedWith;
        public CountryMemoryData[] memories;
        public SectTechniqueData[] techniques;
        public int lastTechniqueInnovationAtMonth;
    }

    [Serializable]
    internal sealed class SectTechniqueData
    {
        public int id;
        public int originTechniqueId;
        public string name;
        public string description;
        public int grade;
        public string source;
        public int createdAtMonth;
        public int acquiredAtMonth;
        public int authorId;
        public string authorName;
        public int originalSectId;
        public string originalSectName;
        public int improvedAtMonth;
        public int improvementCount;
        public string[] history;
    }

    [Serializable]
    internal sealed class CountryMemoryData
    {
        public string id;
        public string text;
        public bool enabled;
        public bool playerEdited;
        public int createdAtMonth;
        public string[] sourceEventIds;
    }

    [Serializable]
    internal sealed class WorldEventData
    {
        public int cultivatorId;
        public string id;
        public int year;
        public int month;
        public int day;
        public int elapsedMonth;
        public int countryId;
        public int otherCountryId;
        public int provinceId;
        public string type;
        public string text;
        public string subtype = "";
        public int chronicleMetadataVersion;
        public int chronicleImportance;
        public int opportunityId;
        public int opportunityScale;
        public int treasureId;
        public int treasureExpeditionId;
        public int relatedCultivatorId;
        public int battleId;
        public int cellIndex;
    }

    [Serializable]
    internal sealed class CountryDecisionData
    {
        public string action;
        public int targetCountryId;
        public string reason;
    }

    [Serializable]
    internal sealed class CountryGoalData
    {
        public string text;
        public int targetCountryId;
        public int setAtMonth;
    }

    [Serializable]
    internal sealed class ProvinceData
    {
        public double spiritEnergy;
        public int id;
        public string name;
        public int countryId;
        public int capitalCell;
        public int districtId;
        public int cityId;
        public long population;
        public long maximumPopulation;
        public bool populationLocked;
        public bool defenseLocked;
        public bool spiritLocked;
        public string resource;
        public double loyalty;
        public int coreCountryId;
        public double infrastructure;
        public double garrisonStrength;
        public double defenseCapacity;
        public int lastConqueredAtMonth;
    }

    [Serializable]
    internal sealed class CityData
    {
        public int id;
        public string name;
        public int provinceId;
        public int cellIndex;
        public long population;
        public bool isPort;
        public bool hasSettlement;
    }

    [Serializable]
    internal sealed class FieldArmyData
    {
        public string name;
        public string trait;
        public string office;
        public string activity;
        public string deathReason;
        /// <summary>
        /// Same constructor-time default species as CountryData.
        /// </summary>
        public string species = "human";
        public int realm;
        public int ageMonths;
        public int lifespanYears;
        public int officeProvinceId;
        public int deathMonth;
        public double health;
        public double cultivation;
        public double talent;
        public double loyalty;
        public double ambition;
        public bool isDead;
        public string[] career;
        public int id;
        public int countryId;
        public int currentProvinceId;
        public int homeProvinceId;
        public bool isMobilized;
        public string unitType;
        public int previousProvinceId;
        public int lastMovedAtMonth;
        public int lastMovedAtDay;
        public bool hasMapPosition;
        public bool isTraveling;
        public float mapX;
        public float mapY;
        public double movementSpeed;
        public int travelToProvinceId;
        public int travelRouteIndex;
        public int[] travelRoute;
        public int[] dailyTravelCells;
        public int journeyProvinceId;
        public int treasureTargetId;
        public int treasureExpeditionId;
        public int treasureAvailableAtDay;
        public int killedByCultivatorId;
        public string journeyPurpose;
        public int retreatProvinceId;
        public bool isRetreating;
        public int playerDestinationProvinceId;
        public int attackCountryId;
        public int targetProvinceId;
        public double strength;
        public double morale;
        public double supply;
    }

    [Serializable]
    internal sealed class WarCampaignData
    {
        public int id;
        public string cultivationGoal;
        public int attackerId;
        public int defenderId;
        public int goalProvinceId;
        public int startedAtMonth;
        public int lastBattleAtMonth;
        public double attackerWarScore;
        public int[] conqueredProvinceIds;
    }

    [Serializable]
    internal sealed class CultivationBattleData
    {
        public int id;
        public int warId;
        public int provinceId;
        public int attackerId;
        public int defenderId;
        public int treasureExpeditionId;
        public int cellIndex;
        public int startedAtMonth;
        public int startedAtDay;
        public int endedAtMonth;
        public int endedAtDay;
        public bool isActive;
        public string outcome;
        public int[] participantIds;
        public string[] fallenNames;
    }

    [Serializable]
    internal sealed class SpiritualTreasureData
    {
        public int id;
        public int provinceId;
        public int cellIndex;
        public int holderId;
        public string name;
        public string origin;
        public string description;
        public string[] history;
        public int[] seekerIds;
    }

    [Serializable]
    internal sealed class TreasureExpeditionData
    {
        public int id;
        public int treasureId;
        public int provinceId;
        public int cellIndex;
        public int mapEditRevision;
        public string phase;
        public string outcome;
        public int startedAtDay;
        public int firstArrivalDay;
        public int contestedAtDay;
        public int lastResolvedDay;
        public int battleId;
        public int holderId;
        public int endedAtDay;
        public int[] supportRequestedBy;
        public TreasureExpeditionParticipantData[] participants;
        public bool isActive;
    }

    [Serializable]
    internal sealed class TreasureExpeditionParticipantData
    {
        public int cultivatorId;
        public int countryId;
        public int returnProvinceId;
        public int supportedCultivatorId;
        public string role;
        public string status;
        public string outcome;
        public int joinedAtDay;
        public int arrivedAtDay;
        public int finishedAtDay;
        public int opponentId;
        public double damageTaken;
    }

    [Serializable]
    internal sealed class CultivatorRelationshipData
    {
        public int firstId;
        public int secondId;
        public int affinity;
        public int lastChangedAtDay;
        public int sourceExpeditionId;
        public string reason;
        public string[] evidence;
        public string[] recordedInteractions;
    }

    /// <summary>
    /// Secret realm timed in elapsed months; opensAtMonth, closesAtMonth and resolved drive the
    /// open state, the landmark kind and the stage text below.
    /// </summary>
    [Serializable]
    internal sealed class SecretRealmData
    {
        public int id;
        public int provinceId;
        public int openedAtMonth;
        public int opensAtMonth;
        public int closesAtMonth;
        public int scale;
        public int maxParticipants;
        public string name;
        public string result;
        public string kind;
        public bool resolved;
        public int[] participantIds;
        public int[] selectedIds;
        public int[] completedIds;

        /// <summary>
        /// True when kind is null or empty or is one of the two listed strings; any other kind
        /// never shows the portal landmark.
        /// </summary>
        internal bool UsesPortal => string.IsNullOrEmpty(kind) || kind == "SecretRealm" || kind == "GrandRealm";

        /// <summary>
        /// Returns SecretRealm only when the realm uses a portal and is open at the given month;
        /// every other case, including a resolved realm, falls back to Grotto.
        /// </summary>
        internal MapLandmarkKind LandmarkKindAt(int elapsedMonths)
        {
            if (!UsesPortal || !IsOpen(elapsedMonths)) return MapLandmarkKind.Grotto;
            return MapLandmarkKind.SecretRealm;
        }

        /// <summary>
        /// Open from opensAtMonth onward until resolved is set; closesAtMonth plays no part here,
        /// so a realm past its closing month still counts as open while unresolved.
        /// </summary>
        internal bool IsOpen(int elapsedMonths) => !resolved && opensAtMonth <= elapsedMonths;

        /// <summary>
        /// Chooses one of three labels: resolved wins first, then a countdown to opening, then the
        /// remaining exploration months. With opensAtMonth 10 at month 7 the countdown shows 3;
        /// with closesAtMonth 12 at month 15 the remainder is clamped to 0 rather than going
        /// negative.
        /// </summary>
        internal string StageAndTiming(int elapsedMonths)
        {
            if (resolved) return "已结束";
            if (opensAtMonth > elapsedMonths) return $"预兆 · 距开启 {opensAtMonth - elapsedMonths} 月";
            return $"探索 · 余 {Math.Max(0, closesAtMonth - elapsedMonths)} 月";
        }

        /// <summary>
        /// Counts participants still inside the realm: each id must be in selectedIds when that
        /// array exists and must not be in completedIds when that one exists. For participants
        /// [1,2,3], selected [1,3], completed [3] the result is 1; a null participantIds gives 0,
        /// and a duplicated id is counted once per occurrence.
        /// </summary>
        internal int PresentParticipants
        {
            get
            {
                var present = 0;
                foreach (var id in participantIds ?? Array.Empty<int>())
                {
                    if (selectedIds != null && Array.IndexOf(selectedIds, id) < 0) continue;
                    if (completedIds != null && Array.IndexOf(completedIds, id) >= 0) continue;
                    present++;
                }
                return present;
            }
        }
    }

    [Serializable]
    internal sealed class KeyStatus
    {
        public bool jev;
        public bool deepSeek;
    }

    [Serializable]
    internal sealed class UsageStatus
    {
        public UsageSummary jev;
        public UsageSummary deepSeek;
    }

    [Serializable]
    internal sealed class UsageSummary
    {
        public long requests;
        public long successfulRequests;
        public long inputTokens;
        public long outputTokens;
        public long cachedInputTokens;
    }

    [Serializable]
    internal sealed class HistoryRangeData
    {
        public int firstElapsedMonth;
        public int lastElapsedMonth;
    }

    [Serializable]
    internal sealed class HistoryReplayFrameData
    {
        public int elapsedMonth;
        public int year;
        public int month;
        public int width;
        public int height;
        public int[] cells;
        public HistoryCountryData[] countries;
        public JevDecisionRecordData[] decisionRecords;
    }

    [Serializable]
    internal sealed class HistoryCountryData
    {
        public int id;
        public string name;
        public string color;
        public bool isAlive;
        public int capitalCityId;
        public int territoryCount;
        public long population;
        public double economy;
        public double stability;
        public double military;
    }

    [Serializable]
    internal sealed class JevDecisionRecordData
    {
        public int year;
        public int month;
        public string countryId;
        public string countryName;
        public string model;
        public string actionId;
        public string targetCountryId;
        public bool holdsPreviousPolicy;
        public double confidence;
        public CandidateProbabilityData[] candidateProbabilities;
        public int enabledMemoryCount;
        public int recentEventCount;
        public string rawSettingSha256;
        public string enabledMemoriesSha256;
        public string recentEventsSha256;
        public string inputSha256;
    }

    [Serializable]
    internal sealed class CandidateProbabilityData
    {
        public string actionId;
        public double probability;
    }

    internal sealed class CultivationAtlasDrawing
    {
        /// <summary>
        /// Static cache of parsed contours keyed by the full path string, shared by every drawing;
        /// the lists it returns are reused across calls, so callers must only read them.
        /// </summary>
        private static readonly Dictionary<string, List<Vector2[]>> Paths = new Dictionary<string, List<Vector2[]>>();
        /// <summary>
        /// Path constants are written in small local coordinates that Path later offsets and scales
        /// into the drawing domain.
        /// </summary>
        internal const string Mountain = "M2 54 Q10 47 12 38 Q15 32 16 24 Q18 20 22 20 L23 11 Q28 2 32 10 L34 23 Q37 29 39 21 Q43 12 47 23 L48 37 Q53 40 58 54 Q44 58 29 55 Q14 59 2 54Z";
        /// <summary>
        /// Several M subpaths with no Z, so Parse yields multiple open contours here, which suit
        /// stroking rather than filling.
        /// </summary>
        internal const string MountainInk = "M2 54 Q10 47 12 38 Q15 32 16 24 Q18 20 22 20 L23 11 Q28 2 32 10 L34 23 Q37 29 39 21 Q43 12 47 23 L48 37 Q53 40 58 54 M29 11 L27 25 30 32 24 45 M34 25 L36 36 32 48 M44 22 L42 34 45 47";
        internal const string GateWalls = "M9 50 L51 50 M17 50 L17 29 L43 29 L43 50 M25 50 L25 37 L35 37 L35 50";
        internal const string GateRoof = "M9 29 Q24 28 30 15 Q36 28 51 29 L43 33 L17 33Z";
        internal const string GateRoofTop = "M18 19 Q26 18 30 10 Q34 18 42 19 L37 23 L23 23Z";
        internal const string Pine = "M10 29 L10 4 M10 7 L3 13 L9 12 M11 9 L17 16 L12 14 M9 14 L1 21 L9 19 M12 16 L19 24 L12 21";

        /// <summary>
        /// Drawing-space width and height; every vertex position is divided by it.
        /// </summary>
        private readonly Vector2 _domain;
        /// <summary>
        /// When set, clipped vertices carry flag 2 instead of 1 in the first UV set.
        /// </summary>
        private readonly bool _terrainSymbols;
        private readonly List<Vector3> _vertices = new List<Vector3>();
        private readonly List<Color> _colors = new List<Color>();
        private readonly List<Vector2> _edges = new List<Vector2>();
        private readonly List<Vector2> _strokeWidths = new List<Vector2>();
        private readonly List<int> _triangles = new List<int>();

        internal CultivationAtlasDrawing(float width = 1600, float height = 900, bool terrainSymbols = false)
        {
            _domain = new Vector2(width, height);
            _terrainSymbols = terrainSymbols;
        }

        /// <summary>
        /// Appends one vertex and returns its index. Position is normalized by the domain, so
        /// (800,450) in a 1600x900 drawing becomes (0.5,0.5). UV0.x is the across-stroke side (-1
        /// or +1 for strokes, 0 for fills) and UV0.y the clip flag (0 off, 1 on, 2 on with terrain
        /// symbols); UV1.x keeps the stroke width in unnormalized domain units.
        /// </summary>
        private int Vertex(Vector2 p, Color color, float edge, bool clip, float strokeWidth = 0)
        {
            int index = _vertices.Count;
            _vertices.Add(new Vector3(p.x / _domain.x, p.y / _domain.y, 0));
            _colors.Add(color);
            _edges.Add(new Vector2(edge, clip ? _terrainSymbols ? 2 : 1 : 0));
            _strokeWidths.Add(new Vector2(strokeWidth, 0));
            return index;
        }

        private void Triangle(int a, int b, int c)
        {
            _triangles.Add(a);
            _triangles.Add(b);
            _triangles.Add(c);
        }

        /// <summary>
        /// Each segment becomes its own quad with no joins or caps between segments; fewer than two
        /// points draws nothing. For a segment from (0,0) to (10,0) with width 4, the normal is
        /// (0,2) and the corners are (0,-2), (0,2), (10,2) and (10,-2).
        /// </summary>
        internal void Stroke(IList<Vector2> points, float width, Color color, bool clip = true)
        {
            for (int i = 1; i < points.Count; i++)
            {
                Vector2 a = points[i - 1], b = points[i], d = b - a;
                // Zero-length segments have no direction to normalize, so they are skipped;
                // repeated points therefore produce no geometry.
                if (d.sqrMagnitude < 1e-6f) continue;
                Vector2 n = new Vector2(-d.y, d.x).normalized * width * 0.5f;
                int baseVertex = Vertex(a - n, color, -1, clip, width);
                Vertex(a + n, color, 1, clip, width);
                Vertex(b + n, color, 1, clip, width);
                Vertex(b - n, color, -1, clip, width);
                // Two triangles split the quad a-n, a+n, b+n, b-n along the diagonal from baseVertex
                // to baseVertex+2.
                Triangle(baseVertex, baseVertex + 1, baseVertex + 2);
                Triangle(baseVertex, baseVertex + 2, baseVertex + 3);
            }
        }

        /// <summary>
        /// Fills a simple polygon by ear clipping. Vertices are emitted once in input order and
        /// triangles refer to them through baseIndex plus the positions held in order, so removing
        /// an ear never moves vertex data.
        /// </summary>
        internal void Polygon(IList<Vector2> points, Color color, bool clip = true)
        {
            int n = points.Count;
            // A closing point equal to the first, as Parse adds for Z, is dropped so the same
            // corner is not clipped twice; fewer than three remaining points fill nothing.
            if (n > 1 && (points[0] - points[n - 1]).sqrMagnitude < 1e-6f) n--;
            if (n < 3) return;
            float area = 0;
            // Shoelace sum giving twice the signed area; for the square (0,0),(1,0),(1,1),(0,1) it
            // is 2, and a negative sum means the input runs the other way.
            for (int i = 0; i < n; i++) area += Cross(points[i], points[(i + 1) % n]);
            var order = new List<int>();
            // Reverses the walk for negative area so that every convex corner has a positive cross
            // product, which the ear test below relies on.
            for (int i = 0; i < n; i++) order.Add(area >= 0 ? i : n - 1 - i);
            int baseIndex = _vertices.Count;
            for (int i = 0; i < n; i++) Vertex(points[i], color, 0, clip);
            // The n*n guard bounds the loop for degenerate input; if a pass finds no ear, the loop
            // stops and the rest of the polygon stays unfilled.
            for (int guard = n * n; order.Count > 2 && guard > 0; guard--)
            {
                bool clipped = false;
                for (int i = 0; i < order.Count; i++)
                {
                    int prev = order[(i + order.Count - 1) % order.Count], cur = order[i], next = order[(i + 1) % order.Count];
                    // Reflex or collinear corners (cross at most 1e-6) cannot be ears.
                    if (Cross(points[cur] - points[prev], points[next] - points[cur]) <= 1e-6f) continue;
                    bool contains = false;
                    foreach (int t in order)
                    {
                        // A remaining vertex is skipped when it is one of the ear's corners or
                        // lies strictly outside any edge; a point on an edge therefore counts as
                        // inside and blocks the ear.
                        if (t == prev || t == cur || t == next || Cross(points[cur] - points[prev], points[t] - points[prev]) < 0
                            || Cross(points[next] - points[cur], points[t] - points[cur]) < 0
                            || Cross(points[prev] - points[next], points[t] - points[next]) < 0) continue;
                        contains = true;
                        break;
                    }
                    if (contains) continue;
                    // Emits the ear and removes its middle corner, then restarts the scan from the
                    // start of the shrunken order; in the square, corner 0 is clipped first as
                    // triangle 3-0-1.
                    Triangle(baseIndex + prev, baseIndex + cur, baseIndex + next);
                    order.RemoveAt(i);
                    clipped = true;
                    break;
                }
                if (!clipped) break;
            }
        }

        /// <summary>
        /// 2D cross product; positive when b turns counter-clockwise from a in the usual x-right,
        /// y-up frame.
        /// </summary>
        private static float Cross(Vector2 a, Vector2 b) => a.x * b.y - a.y * b.x;

        /// <summary>
        /// Each parsed point becomes origin plus a component-wise scale, so point (58,54) with
        /// origin (100,200) and scale (0.5,0.5) lands at (129,227). A positive stroke draws the
        /// contour as lines of that width in domain units; otherwise it is filled as a polygon.
        /// </summary>
        internal void Path(string source, Vector2 origin, Vector2 scale, Color color, float stroke = 0, bool clip = true)
        {
            foreach (Vector2[] contour in Parse(source))
            {
                var points = new Vector2[contour.Length];
                for (int i = 0; i < contour.Length; i++) points[i] = origin + Vector2.Scale(contour[i], scale);
                if (stroke > 0) Stroke(points, stroke, color, clip); else Polygon(points, color, clip);
            }
        }

        /// <summary>
        /// Copies everything drawn so far into a new mesh; the lists are not cleared, so a second
        /// call includes all earlier geometry. 32-bit indices allow more than 65535 vertices, and
        /// HideAndDontSave keeps the mesh out of scenes and out of automatic unloading, so the
        /// owner has to destroy it.
        /// </summary>
        internal Mesh Build(string name)
        {
            var mesh = new Mesh
            {
                name = name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32,
                hideFlags = HideFlags.HideAndDontSave
            };
            mesh.SetVertices(_vertices); mesh.SetColors(_colors); mesh.SetUVs(0, _edges); mesh.SetUVs(1, _strokeWidths);
            mesh.SetTriangles(_triangles, 0);
            // Positions are normalized to roughly 0..1, so a large fixed box centred at 0.5 keeps
            // the mesh from being culled without computing real bounds.
            mesh.bounds = new Bounds(Vector3.one * 0.5f, Vector3.one * 100);
            return mesh;
        }

        /// <summary>
        /// Parses a subset of absolute SVG path syntax into point contours and caches the result; a
        /// parse that throws caches nothing.
        /// </summary>
        internal static List<Vector2[]> Parse(string source)
        {
            if (Paths.TryGetValue(source, out var cached)) return cached;
            // Only uppercase M, L, Q, C, Z and plain or decimal numbers become tokens; spaces,
            // commas and any other characters just separate them, and exponents are not
            // recognized.
            var tokens = Regex.Matches(source, @"[MLQCZ]|[-+]?(?:\d*\.\d+|\d+)");
            var contours = new List<Vector2[]>();
            var points = new List<Vector2>();
            int at = 0; char command = 'M';
            Vector2 cursor = Vector2.zero, start = Vector2.zero;
            // Invariant culture keeps "0.5" parsing the same under any system locale. Too few
            // numbers after a command makes the token index run past the end and throws.
            Func<float> number = () => float.Parse(tokens[at++].Value, System.Globalization.CultureInfo.InvariantCulture);
            Func<Vector2> pair = () => new Vector2(number(), number());
            while (at < tokens.Count)
            {
                string value = tokens[at].Value;
                // A number with no letter before it repeats the current command, so "L27 25 30 32"
                // draws two lines.
                if (char.IsLetter(value[0])) { command = value[0]; at++; }
                if (command == 'M')
                {
                    // Each M ends the contour in progress and starts a new one.
                    if (points.Count > 0) { contours.Add(points.ToArray()); points.Clear(); }
                    cursor = start = pair();
                    points.Add(cursor);
                    // Pairs that follow a move are treated as line-to, matching SVG's implicit
                    // rule.
                    command = 'L';
                }
                else if (command == 'L')
                {
                    cursor = pair();
                    points.Add(cursor);
                }
                else if (command == 'Q')
                {
                    Vector2 a = cursor, b = pair(), c = pair();
                    // A quadratic curve is flattened into six points, excluding the current point
                    // and ending on c. From (2,54) with control (10,47) and end (12,38), step 3
                    // (u=0.5) gives 0.25*(2,54)+0.5*(10,47)+0.25*(12,38) = (8.5,46).
                    for (int step = 1; step <= 6; step++)
                    {
                        float u = step / 6f;
                        points.Add((1 - u) * (1 - u) * a + 2 * (1 - u) * u * b + u * u * c);
                    }
                    cursor = c;
                }
                else if (command == 'C')
                {
                    Vector2 a = cursor, b = pair(), c = pair(), d = pair();
                    // A cubic curve is flattened the same way into eight Bernstein-weighted points
                    // ending on d.
                    for (int step = 1; step <= 8; step++)
                    {
                        float u = step / 8f, r = 1 - u;
                        points.Add((r * r * r) * a + 3 * r * r * u * b + 3 * r * u * u * c + u * u * u * d);
                    }
                    cursor = d;
                }
                else if (command == 'Z')
                {
                    // Z closes the contour by repeating its start point; Polygon later drops that
                    // duplicate, while Stroke uses it to draw the closing segment.
                    points.Add(start);
                    cursor = start;
                    // Switching back to M makes any numbers after Z start a new contour.
                    command = 'M';
                }
                else { throw new InvalidOperationException($"Unsupported atlas path command: {command}"); }
            }
            if (points.Count > 0) contours.Add(points.ToArray());
            Paths[source] = contours;
            return contours;
        }
    }

    internal static class CultivationAtlasPalette
    {
        /// <summary>
        /// Five control colors for the height ramp, ordered from the value-0 end to the value-1
        /// end.
        /// </summary>
        private static readonly Color[] NaturalControls =
        {
            new Color32(255, 255, 255, 255),
            new Color32(238, 238, 204, 255),
            new Color32(210, 180, 140, 255),
            new Color32(0, 128, 0, 255),
            new Color32(0, 128, 128, 255)
        };

        /// <summary>
        /// Clamps the height to 0..1, maps it to 20..100, and then to a ramp value of 0.8..0.
        /// Height 1 gives value 0, which returns the first control exactly; height 0 gives 0.8,
        /// which lands in the last segment at t 0.2.
        /// </summary>
        internal static Color Natural(float seaRelativeHeight)
        {
            float height = 20f + Mathf.Clamp01(seaRelativeHeight) * 80f;
            return RgbBasis(1 - height / 100);
        }

        /// <summary>
        /// Evaluates a uniform cubic B-spline over the controls: u*4 selects one of four segments,
        /// clamped so u=1 uses the last segment at t=1. Missing neighbours at either end are
        /// mirrored as 2a-b, so at u=0 the weights (2a-b)/6 + 4a/6 + b/6 reduce to exactly the
        /// first control. Interior controls are approached but not passed through, and channels are
        /// clamped with alpha forced to 1.
        /// </summary>
        private static Color RgbBasis(float value)
        {
            float u = Mathf.Clamp01(value);
            int last = NaturalControls.Length - 1;
            int segment = Mathf.Min(Mathf.FloorToInt(u * last), last - 1);
            float t = u * last - segment;
            Color a = NaturalControls[segment], b = NaturalControls[segment + 1];
            Color before = segment > 0 ? NaturalControls[segment - 1] : 2 * a - b;
            Color after = segment < last - 1 ? NaturalControls[segment + 2] : 2 * b - a;
            float t2 = t * t, t3 = t2 * t;
            Color color = (before * (1 - 3 * t + 3 * t2 - t3) + a * (4 - 6 * t2 + 3 * t3) + b * (1 + 3 * t + 3 * t2 - 3 * t3) + after * t3) / 6;
            return new Color(Mathf.Clamp01(color.r), Mathf.Clamp01(color.g), Mathf.Clamp01(color.b), 1);
        }

        /// <summary>
        /// Fixed color per biome code; any code not listed, including negatives, falls through to
        /// the default.
        /// </summary>
        internal static Color Biome(int ourBiome)
        {
            switch (ourBiome)
            {
                case 2: return new Color32(0x29, 0xBC, 0x56, 255);
                case 3: return new Color32(0xFB, 0xE7, 0x9F, 255);
                case 4: return new Color32(0xD2, 0xD0, 0x82, 255);
                case 5: return new Color32(0xB5, 0xB8, 0x87, 255);
                case 6: return new Color32(0x96, 0x78, 0x4B, 255);
                case 7: return new Color32(0xD5, 0xE7, 0xEB, 255);
                case 8: return new Color32(0x0B, 0x91, 0x31, 255);
                default: return new Color32(0xC8, 0xD6, 0x8F, 255);
            }
        }

        /// <summary>
        /// Fixed color per ecology code, with the same fallback for unlisted codes; a few codes
        /// reuse colors from the biome table.
        /// </summary>
        internal static Color Ecology(int ecology)
        {
            switch (ecology)
            {
                case 2: return new Color32(0x29, 0xBC, 0x56, 255);
                case 3: return new Color32(0x4B, 0x6B, 0x32, 255);
                case 4: return new Color32(0x7D, 0xCB, 0x35, 255);
                case 5: return new Color32(0xFB, 0xE7, 0x9F, 255);
                case 6: return new Color32(0xB5, 0xB8, 0x87, 255);
                case 7: return new Color32(0xD2, 0xD0, 0x82, 255);
                case 8: return new Color32(0x0B, 0x91, 0x31, 255);
                case 9: return new Color32(0x96, 0x78, 0x4B, 255);
                case 10: return new Color32(0xC2, 0xC2, 0x6C, 255);
                case 11: return new Color32(0x76, 0xB0, 0x4B, 255);
                case 12: return new Color32(0x31, 0x97, 0x51, 255);
                default: return new Color32(0xC8, 0xD6, 0x8F, 255);
            }
        }
    }
}
