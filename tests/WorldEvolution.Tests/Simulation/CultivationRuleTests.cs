/*
 * Tests rules of the cultivation engine on worlds built with CultivationEngine.CreateNew and a
 * fixed seed: expedition approach, terrain scoring of war options, strategy choice, office
 * assignment, ending a war, treasure participation and wound healing. Several tests use Neighbours
 * to find two sects that share a border, then set that world's state by hand and check what the
 * engine returns. A fixed seed gives the same map each run, so the neighbours and armies these
 * tests pick stay the same.
 */
using WorldEvolution.App.Simulation;
using WorldEvolution.Shared;
using Xunit;

namespace WorldEvolution.Tests.Simulation;

public class CultivationRuleTests
{
    /// <summary>
    /// Finds the first province owned by a sect (a positive CountryId) that borders a province of
    /// another sect, and returns its owner, that other sect and the province id. Only positive
    /// owner ids count as sects. If no two sects border, First throws and every test that calls
    /// this fails.
    /// </summary>
    static (CountryState Own, CountryState Foe, int Province) Neighbours(WorldState world)
    {
        var adjacency = GeographyEngine.ProvinceAdjacency(world);
        // Maps province id to owner, so adjacency ids can be turned into owners without searching
        // the province list.
        var owners = world.Provinces.ToDictionary(p => p.Id, p => p.CountryId);
        var province = world.Provinces.First(p => p.CountryId > 0 && adjacency[p.Id].Any(id => owners[id] > 0 && owners[id] != p.CountryId));
        var foeId = adjacency[province.Id].Select(id => owners[id]).First(id => id > 0 && id != province.CountryId);
        return (world.GetCountry(province.CountryId)!, world.GetCountry(foeId)!, province.Id);
    }

    [Fact]
    public void ApproachNeedsOwnProvinceBorderingTheOtherSect()
    {
        var world = CultivationEngine.CreateNew(3, "", 12);
        var (own, foe, province) = Neighbours(world);
        var adjacency = GeographyEngine.ProvinceAdjacency(world);
        Assert.True(CultivationEngine.OtherExpeditionApproach(world, province, foe.Id, own.Id));
        // The same call with foe.Id passed for both sects is refused.
        Assert.False(CultivationEngine.OtherExpeditionApproach(world, province, foe.Id, foe.Id));
        var inland = world.Provinces.FirstOrDefault(p => p.CountryId == own.Id
            && !adjacency[p.Id].Any(id => world.Provinces.First(x => x.Id == id).CountryId == foe.Id));
        // A province of the own sect with no neighbour held by the foe may not exist on this map,
        // so this check runs only when one is found.
        if (inland is not null) Assert.False(CultivationEngine.OtherExpeditionApproach(world, inland.Id, foe.Id, own.Id));
    }

    [Fact]
    public void TerrainScoreChargesWarOptionsForHighFrontierGround()
    {
        var world = CultivationEngine.CreateNew(3, "", 12);
        var (own, foe, _) = Neighbours(world);
        var war = new CountryDecision { Action = NationalAction.PrepareForWar, TargetCountryId = foe.Id };
        // A decision that is not a war option scores zero.
        Assert.Equal(0, CultivationEngine.TerrainTradeoffScore(world, own, new CountryDecision { Action = NationalAction.DevelopEconomy }));
        foreach (var p in world.Provinces.Where(p => p.CountryId == foe.Id)) world.Elevation[p.CapitalCell] = 65;
        // Raising every foe capital cell to 65 still costs nothing.
        Assert.Equal(0, CultivationEngine.TerrainTradeoffScore(world, own, war));
        foreach (var p in world.Provinces.Where(p => p.CountryId == foe.Id)) world.Elevation[p.CapitalCell] = 95;
        // At 95 the war option costs 4, compared to 6 decimal places.
        Assert.Equal(-4, CultivationEngine.TerrainTradeoffScore(world, own, war), 6);
    }

    [Fact]
    public void ExpansionistSectWeighsConquestOfAHostileNeighbour()
    {
        var world = CultivationEngine.CreateNew(3, "", 12);
        var (own, foe, _) = Neighbours(world);
        world.ElapsedMonths = 24;
        (own.SectDisposition, own.SectPath, own.Treasury, own.Stability, own.FoundedAtMonth) = (SectDisposition.Expansionist, SectPath.Demonic, 100000, 100, 0);
        foreach (var other in world.Countries) own.Relations[other.Id] = other == foe ? -100 : 15;
        own.CultivationStrategy.PreparedTargetId = foe.Id;
        own.CultivationStrategy.PreparationWarGoal = CultivationWarGoal.Conquest;
        foreach (var army in world.Armies) army.Strength = army.CountryId == own.Id ? 100000 : 10;
        var decision = CultivationEngine.EvaluateSectStrategy(world, own);
        Assert.Equal((CultivationWarGoal.Conquest, foe.Id), (decision.WarGoal, decision.TargetCountryId));
    }

    [Fact]
    public void OfficesGoToFreeMembersSoNoPostIsLeftEmpty()
    {
        var world = CultivationEngine.CreateNew(3, "", 12);
        foreach (var sect in world.LivingCountries)
        {
            var members = world.Armies.Where(a => a.CountryId == sect.Id).ToArray();
            if (members.Length >= 2) Assert.Contains(members, a => a.Office == "长老");
            var unwarded = world.Provinces.Where(p => p.CountryId == sect.Id && p.CityId != sect.CapitalCityId && !members.Any(a => a.OfficeProvinceId == p.Id));
            // If any member holds no office, no non-capital province of the sect may be left
            // without a member posted to it.
            if (members.Any(a => a.Office == "")) Assert.Empty(unwarded);
        }
    }

    [Fact]
    public void EndWarKeepsItsReasonAndGivesATruce()
    {
        var world = CultivationEngine.CreateNew(5, "", 12);
        var events = new List<WorldEvent>();
        CountryState? attacker = null, defender = null;
        // Tries pairs of adjacent living sects until StartWar accepts one; pairs it refuses with
        // ArgumentException are skipped. After a success, the check at the top of the inner loop
        // ends each later pass at once.
        foreach (var first in world.LivingCountries.ToArray())
        foreach (var second in world.LivingCountries.Where(c => c.Id != first.Id && SimulationEngine.AreAdjacent(world, first.Id, c.Id)))
        {
            if (attacker is not null) break;
            try { CultivationEngine.StartWar(world, first, second, events, CultivationWarGoal.SpiritVein); (attacker, defender) = (first, second); }
            catch (ArgumentException) { }
        }
        Assert.NotNull(attacker);
        Assert.Contains("有限争脉", events.Last(e => e.Type == WorldEventType.WarDeclared).Text);
        // Days are counted as months times 32 plus the day, so the expected truce of day + 64
        // spans two such months.
        int day = world.ElapsedMonths * 32 + world.Day;
        var campaign = world.Wars.Single();
        CultivationEngine.EndWar(world, attacker!, defender!, events, "天道令双方罢战");
        Assert.Equal("天道令双方罢战", campaign.EndReason);
        Assert.Equal(day + 64, attacker!.CultivationStrategy.PeaceUntilDays[defender!.Id]);
    }

    [Fact]
    public void TreasureParticipationNeedsPresenceOrAnOpenEntry()
    {
        var world = CultivationEngine.CreateNew(7, "", 12);
        var army = world.Armies.First();
        var entry = new TreasureExpeditionParticipantState { CultivatorId = army.Id };
        // A fresh entry whose cultivator exists can take part and hands back that army; a
        // "Returned" status or an unknown id (-5) cannot.
        Assert.True(CultivationEngine.CanTreasureParticipate(world, entry, out var found) && found == army);
        entry.Status = "Returned";
        Assert.False(CultivationEngine.CanTreasureParticipate(world, entry, out _));
        Assert.False(CultivationEngine.CanTreasureParticipate(world, new TreasureExpeditionParticipantState { CultivatorId = -5 }, out _));

        var encounter = new TreasureExpeditionState { CellIndex = world.Provinces.First().CapitalCell };
        // Stops the army and places it exactly on the centre of the encounter cell; moving it one
        // unit on X then disqualifies it.
        army.TravelToProvinceId = null; army.TravelRoute.Clear(); army.HasMapPosition = true;
        (army.MapX, army.MapY) = (GeographyEngine.CellCenterX(world, encounter.CellIndex), GeographyEngine.CellCenterY(world, encounter.CellIndex));
        Assert.True(CultivationEngine.CanTreasureParticipate(world, encounter, army));
        army.MapX += 1;
        Assert.False(CultivationEngine.CanTreasureParticipate(world, encounter, army));

        var treasure = new SpiritualTreasureState();
        double basis = CultivationEngine.TreasureHolderBasis(treasure, army);
        treasure.SeekerIds.Add(army.Id);
        // Being listed among the treasure's seekers multiplies the holder basis by 1.2.
        Assert.Equal(basis * 1.2, CultivationEngine.TreasureHolderBasis(treasure, army), 6);
    }

    [Fact]
    public void WoundsHealOneMilestoneAMonthUpToRecovered()
    {
        var world = CultivationEngine.CreateNew(9, "", 12);
        var army = world.Armies.OrderByDescending(a => a.Health).First();
        army.Wounds.Add(new CultivatorWound());
        army.Wounds.Add(new CultivatorWound { SeverityMilestone = MedicalCatalog.RecoveredMilestone });
        int month = world.ElapsedMonths;
        while (world.ElapsedMonths == month) CultivationEngine.AdvanceDay(world);
        // The fresh wound ends at milestone 1 while the recovered one stays at RecoveredMilestone.
        Assert.Equal([1, MedicalCatalog.RecoveredMilestone], army.Wounds.Select(wound => wound.SeverityMilestone));
    }
}
