/*
 * Holds the fixed tables and small helpers for the engine: name pools for sects, people and yao,
 * opening sect dispositions, treasure lore, and several per-world caches. Each cache type is
 * attached to a WorldState through a ConditionalWeakTable, so its entries do not keep the world
 * alive. Each cache stores integer signature or revision fields beside its dictionaries. The
 * war-travel field holds reusable search state (distances, settled flags, a priority frontier)
 * that Reset seeds from one target cell.
 */
using System.Runtime.CompilerServices;
using WorldEvolution.Shared;

namespace WorldEvolution.App.Simulation;

public static partial class CultivationEngine {
    /// <summary>
    /// This assigns the catalog's array reference without copying it, so a change made through
    /// either name is seen through both.
    /// </summary>
    public static readonly string[] RealmNames = CultivationRealmCatalog.Names;
    private static readonly string[] SectNames = ["青云宗","玄霜宫","赤霄门","幽冥宗","万妖谷","太虚观","灵鹤宗","沧澜阁","九华山","天衍宗","凌霄剑派","碧落宫","归元宗","紫霞门","听雨楼","丹鼎宗","御兽山","星罗殿","玄天宗","栖霞谷","无量观","玉清宫","寒月宗","金乌门","百花谷","藏剑阁","云水宗","雷音寺","天机阁","长生殿","苍梧宗","雪域宫","焚天门","黄泉宗","青丘山","清微观","白鹿宗","东海阁","昆吾山","问道宗","落霞剑派","琉璃宫","混元宗","离火门","松风楼","药王谷","伏龙山","七曜殿","玄符宗","流云谷","纯阳观","瑶池宫","望舒宗","朱雀门","忘忧谷","洗剑阁","烟波宗","灵隐寺","摘星阁","不老峰"];
    /// <summary>
    /// The ten entries hold three Defensive, two Expansionist, two Scholarly, one Diplomatic and
    /// two Balanced.
    /// </summary>
    private static readonly SectDisposition[] OpeningDispositions = [
        SectDisposition.Defensive,SectDisposition.Defensive,SectDisposition.Expansionist,SectDisposition.Expansionist,SectDisposition.Defensive,SectDisposition.Scholarly,SectDisposition.Diplomatic,SectDisposition.Scholarly,SectDisposition.Balanced,SectDisposition.Balanced
    ];
    /// <summary>
    /// Surnames, NamesA and NamesB each hold sixteen entries.
    /// </summary>
    private static readonly string[] Surnames = ["沈","陆","叶","林","顾","苏","白","楚","秦","柳","萧","云","江","洛","宁","墨"];
    private static readonly string[] NamesA = ["清","长","云","望","玄","寒","听","明","照","怀","归","凌","知","映","乘","北"];
    private static readonly string[] NamesB = ["川","月","尘","舟","霄","山","霜","澜","风","河","雪","星","渊","真","岚","宁"];
    private static readonly string[] YaoSpecies = ["fox","tiger","serpent","dragon","zheng","gudiao","zhuyan","feiyi","zhuhuai","dangkang","boshi","fei"];
    private static readonly string[] YaoNameColors = ["赤","青","白","玄","银","霜","金","墨","紫","苍","雪","碧","丹","幽","玉","黑"];
    /// <summary>
    /// There is one key for each of the twelve YaoSpecies values, with eight names per key.
    /// Indexing with a key that is not listed throws KeyNotFoundException.
    /// </summary>
    private static readonly Dictionary<string,string[]> YaoSectNames = new() {
        ["fox"]=["青丘山","白尾谷","九尾宫","月影宗","银狐洞","雪尾山","灵狐门","紫尾阁"],
        ["tiger"]=["黑风山","穷奇岭","赤爪门","虎翼山","金瞳山","苍牙谷","霜虎宫","玄爪殿"],
        ["serpent"]=["青鳞谷","鸣蛇山","玄蛇宗","四翼宫","赤练门","灵蛇洞","玉鳞山","紫蟒阁"],
        ["dragon"]=["赤蛟宫","潜龙渊","墨蛟宗","翼蛟山","青蛟谷","金鳞殿","玄蛟门","玉龙潭"],
        ["zheng"]=["五尾山","赤狰谷","独角岭","玄狰宫","苍角洞","霜尾门","金狰山","墨角殿"],
        ["gudiao"]=["蛊雕山","鹰角谷","玄雕宫","赤羽岭","暗喙洞","铁翼门","苍雕山","黑翎殿"],
        ["zhuyan"]=["朱厌山","赤足岭","白首谷","怒猿宫","铁臂洞","苍猿门","玄厌山","赤猿殿"],
        ["feiyi"]=["肥遗山","双身谷","歧尾岭","赤遗宫","玄歧洞","双鳞门","苍遗山","分鳞殿"],
        ["zhuhuai"]=["诸怀山","四角岭","玄牛谷","赤怀宫","苍角洞","铁蹄门","墨牛山","金角殿"],
        ["dangkang"]=["当康山","巨獠谷","青獠岭","玄康宫","赤牙洞","铁獠门","苍康山","金牙殿"],
        ["boshi"]=["独驳山","黑尾谷","白驳岭","玄驳宫","虎牙洞","铁爪门","苍驳山","玉角殿"],
        ["fei"]=["蜚山","蛇尾谷","白额岭","玄蜚宫","独目洞","苍蹄门","赤蜚山","墨尾殿"]
    };
    /// <summary>
    /// There are six lore entries, each a name, a flavor line and a deed line.
    /// </summary>
    private static readonly (string Name, string Flavor, string Deed)[] NaturalTreasureLore = [
        ("古剑","山中石壁崩落后显露的旧宗遗物。","剑身刻着已难辨认的宗门徽记，传闻与一支失散的剑道传承有关。"),
        ("无字卷","古修洞府遗址中重见天日的残卷。","卷上只留下几处地名，有人将其视为旧日行迹，也有人相信它记载着尚未兑现的约定。"),
        ("青玉佩","灵脉附近出土的前代修士信物。","玉佩背面刻有两人的姓名，知情者或可从中辨认一段被遗忘的师门旧事。"),
        ("铜镜","溪流改道后露出的古旧铜镜。","镜背留有旧宗铭文，传闻曾被用来见证盟约；各宗对铭文的解释尚不一致。"),
        ("残印","荒废驻地深处发现的半枚旧印。","印文缺失了一半，可能是故宗掌门的凭证，其余部分的下落仍无人知晓。"),
        ("石简","灵境石窟中留存至今的古老石简。","石简记录着一场远行的见闻，提到的宗门与人物大多已不可考，引来寻访旧史的修士。")
    ];
    /// <summary>
    /// The square root is skipped, so results compare in the same order as true distances. For
    /// example, point (3,4) against a region at (0,0) gives 9+16=25.
    /// </summary>
    internal static double DistanceSquared(double x,double y,NovelRegion r)=>Math.Pow(x-r.X,2)+Math.Pow(y-r.Y,2);
    private sealed record SectInterest(ProvinceState Province, string Kind, string Reason);
    private static readonly ConditionalWeakTable<WorldState, OpportunityRoutes> OpportunityRouteCache = [];
    private sealed class OpportunityRoutes {
        internal int Signature;
        /// <summary>
        /// Keyed by province and realm pair, each value is an array of doubles.
        /// </summary>
        internal readonly Dictionary<(int province, int realm), double[]> Distances = [];
        internal readonly Dictionary<(int cell, int goal), int[]> NextCells = [];
    }
    /// <summary>
    /// Target and war goal default to null when omitted.
    /// </summary>
    internal static CountryDecision Decision(NationalAction action,string reason,int? target=null,CultivationWarGoal? goal=null)=>new(){Action=action,TargetCountryId=target,Reason=reason,WarGoal=goal};
    /// <summary>
    /// Text longer than length is cut to length units plus an ellipsis, so "abcdef" with length 3
    /// gives "abc…" (four characters). Text of exactly length is returned unchanged. A negative
    /// length throws, because the range end cannot be negative.
    /// </summary>
    internal static string Truncate(string text,int length)=>text.Length>length?text[..length]+"…":text;
    private static readonly ConditionalWeakTable<WorldState, StrategyGeography> StrategyGeographies = [];
    private sealed class StrategyGeography {
        internal int OwnerSignature;
        internal Dictionary<int, HashSet<int>> Adjacency = [];
        internal Dictionary<int, HashSet<int>> Neighbors = [];
    }
    private sealed record StrategyOption(CountryDecision Decision, double Score);
    private static readonly ConditionalWeakTable<WorldState, ExpeditionRoutes> ExpeditionRouteCaches = [];
    private sealed class ExpeditionRoutes {
        internal int Signature;
        /// <summary>
        /// The blocked signature is part of the key, so the same country and start under different
        /// blocked sets are cached separately.
        /// </summary>
        internal readonly Dictionary<(int country, int start, int blockedSignature), HashSet<int>> Reachable = [];
        /// <summary>
        /// The cellLevel flag keeps cell-level routes and other routes apart under otherwise equal
        /// keys.
        /// </summary>
        internal readonly Dictionary<(int country, int start, int target, int blockedSignature, bool cellLevel), List<int>> Routes = [];
    }
    private static readonly ConditionalWeakTable<WorldState, WarTravelMetrics> WarTravelCaches = [];
    private sealed class WarTravelMetrics {
        internal int Seed,Width,Height;
        internal int[] Cells=null!,ProvinceIds=null!,Elevation=null!;
        internal bool[] Rivers=null!;
        internal long Clock;
        /// <summary>
        /// These three start at -1 rather than the default 0.
        /// </summary>
        internal int Revision=-1,Geometry=-1,Coast=-1;
        internal int[][] Neighbors=[];
        internal int[] EdgeOffsets=[];
        internal float[] EdgeCosts=[];
        internal readonly Dictionary<(int target,string government),WarTravelField> Fields=[];
        /// <summary>
        /// Queries and RejectedBudgets use the same target and government pair as Fields, plus a
        /// province.
        /// </summary>
        internal readonly Dictionary<(int target,string government,int province),float> Queries=[];
        internal readonly Dictionary<(int target,string government,int province),double> RejectedBudgets=[];
    }
    private sealed class WarTravelField {
        internal readonly float[] Distance;
        internal readonly bool[] Settled;
        internal readonly PriorityQueue<int,double> Frontier=new();
        internal long LastUsed;
        internal bool Complete;
        internal HashSet<int> BlockedProvinces=[];
        /// <summary>
        /// Both arrays are allocated once at the given size, and target must be below that size.
        /// </summary>
        internal WarTravelField(int size,int target,HashSet<int> blocked){Distance=new float[size];Settled=new bool[size];Reset(target,blocked);}
        /// <summary>
        /// The arrays are cleared and reused rather than reallocated. The target's Distance becomes
        /// 1 while its queue priority is 0, and every other cell reads 0. The blocked set is stored
        /// by reference, and LastUsed is left unchanged.
        /// </summary>
        internal void Reset(int target,HashSet<int> blocked){Array.Clear(Distance);Array.Clear(Settled);Frontier.Clear();Complete=false;Distance[target]=1;Frontier.Enqueue(target,0);BlockedProvinces=blocked;}
    }
}
