/*
 * Tests how the atlas chronicle chooses and summarises events. MajorEvents filters a world's
 * events by importance and by a cutoff month, and it keeps one entry per opportunity. Records with
 * metadata version 0 have their importance and opportunity worked out from the event type and the
 * secret realms. Summary appends an opportunity's status as it stood at a given month.
 * AtlasChronicleConnections.Related ranks events tied to a selected one and returns them oldest
 * first.
 */
extern alias unity;
using unity::WorldEvolution.Unity;
using Xunit;

namespace WorldEvolution.Tests.Unity;

public class AtlasChroniclePolicyTests
{
    /// <summary>
    /// The helper sets text equal to id and metadata version to 1 by default. Tests pass metadata 0
    /// to stand for older records that lack importance and opportunity fields.
    /// </summary>
    static WorldEventData Event(string id, int month, string type, string subtype = "", int importance = 0, int opportunity = 0, int metadata = 1) =>
        new() { id = id, elapsedMonth = month, type = type, subtype = subtype, text = id, chronicleImportance = importance, opportunityId = opportunity, chronicleMetadataVersion = metadata };

    [Fact]
    public void MajorEventsKeepImportantOnesUpToTheMonthAndOneEntryPerOpportunity()
    {
        var world = new WorldData { events = new[]
        {
            Event("war", 1, "WarDeclared", importance: 2),
            Event("march", 2, "March", importance: 1),
            Event("omen", 3, "SecretRealm", "Manifestation", 2, opportunity: 7),
            Event("opening", 4, "SecretRealm", "Opening", 2, opportunity: 7),
            Event("peace", 9, "Peace", importance: 2),
        } };

        // With a cutoff of month 8, war (importance 2) is kept and march (importance 1) is
        // dropped. Omen and opening share opportunity 7, so only the earlier omen stays. Peace
        // falls after the cutoff at month 9.
        var major = AtlasChroniclePolicy.MajorEvents(world, 8);

        Assert.Equal(new[] { "war", "omen" }, major.Select(item => item.id));
    }

    [Fact]
    public void OlderEventsTakeImportanceFromTheirTypeAndOpportunityFromTheRealm()
    {
        // This is an older record with no importance or opportunity of its own.
        var omen = Event("omen", 3, "SecretRealm", "Manifestation", metadata: 0);
        omen.provinceId = 5;
        var world = new WorldData
        {
            secretRealms = new[] { new SecretRealmData { id = 11, provinceId = 5, openedAtMonth = 3, closesAtMonth = 9, scale = 1 } },
            events = new[] { Event("rebellion", 2, "Rebellion", metadata: 0), Event("recruit", 2, "Recruitment", metadata: 0), omen },
        };

        // The omen in province 5 at month 3 matches realm 11, which opened in province 5 at month
        // 3.
        Assert.Equal(11, AtlasChroniclePolicy.OpportunityId(world, omen));
        // By type, Rebellion counts as major and Recruitment does not.
        Assert.Equal(new[] { "rebellion", "omen" }, AtlasChroniclePolicy.MajorEvents(world, int.MaxValue).Select(item => item.id));
    }

    [Fact]
    public void SummaryTellsTheOpportunityAsItStoodAtTheMonth()
    {
        var omen = Event("秘境出现异象。", 3, "SecretRealm", "Manifestation", 2, 7);
        var world = new WorldData { events = new[]
        {
            omen,
            Event("a", 5, "SecretRealm", "Reward", opportunity: 7),
            Event("b", 6, "SecretRealm", "Reward", opportunity: 7),
            Event("c", 8, "SecretRealm", "Closure", opportunity: 7),
        } };

        // At month 6 the records are the omen and the rewards at months 5 and 6; the closure at
        // month 8 is left out.
        Assert.Equal(3, AtlasChroniclePolicy.OpportunityRecords(world, omen, 6).Length);
        // The two Reward events give a count of 2. The status wording changes once the month-8
        // Closure event falls inside the cutoff.
        Assert.Equal("秘境出现异象。（探索中，2名修士取得机缘）", AtlasChroniclePolicy.Summary(world, omen, 6));
        Assert.Equal("秘境出现异象。（已结束，2名修士取得机缘）", AtlasChroniclePolicy.Summary(world, omen, int.MaxValue));
    }

    [Fact]
    public void RelatedEventsRankCloseTiesFirstAndComeBackOldestFirst()
    {
        // The selected event is battle 4, fought between countries 1 and 2.
        var selected = new WorldEventData { id = "battle", elapsedMonth = 10, battleId = 4, countryId = 1, otherCountryId = 2 };
        var events = new[]
        {
            new WorldEventData { id = "war", elapsedMonth = 8, countryId = 2, otherCountryId = 1 },
            new WorldEventData { id = "unrelated", elapsedMonth = 10, countryId = 3 },
            new WorldEventData { id = "sameBattle", elapsedMonth = 11, battleId = 4 },
            new WorldEventData { id = "ownAffairs", elapsedMonth = 10, countryId = 1 },
            selected,
        };

        var related = AtlasChronicleConnections.Related(events, selected, 2);

        // War involves the same pair of countries in reverse order, and sameBattle shares battleId
        // 4. With a limit of 2 both outrank ownAffairs, which shares only country 1. The selected
        // event and the unrelated one do not appear. The result is ordered by month: 8, then 11.
        Assert.Equal(new[] { "war", "sameBattle" }, related.Select(item => item.id));
    }
}
