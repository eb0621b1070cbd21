
/*
 * Holds a technique record as mutable properties with no behaviour of its own; every string starts
 * empty, History starts as an empty list, and only AuthorId may be null.
 */
namespace WorldEvolution.App.Simulation;

/// <summary>
/// 宗门独立于玩家势力保存的功法定义。
/// </summary>
public sealed class SectTechniqueState
{
    public int Id { get; set; }
    public int OriginTechniqueId { get; set; }
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public int Grade { get; set; }
    public string Source { get; set; } = "";
    public int CreatedAtMonth { get; set; }
    public int? AuthorId { get; set; }
    public string AuthorName { get; set; } = "";
    public int OriginalSectId { get; set; }
    public string OriginalSectName { get; set; } = "";
    public int AcquiredAtMonth { get; set; }
    public int ImprovedAtMonth { get; set; }
    public int ImprovementCount { get; set; }
    public List<string> History { get; set; } = [];
}
