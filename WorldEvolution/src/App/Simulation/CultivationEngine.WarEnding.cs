
/*
 * Ends wars between two countries and hands out war orders to field armies. EndWar marks every
 * campaign between the pair with the reason, stops their battles, pulls armies off the attack, and
 * withdraws outside supporters in limited wars. It then records a truce and recurses to end every
 * war of any defender left Subject or Renounced. AssignWarParties clears every army's attack
 * target, then rebuilds orders for both sides of each war in Id order. Limited wars take their own
 * path; other wars go through an expedition plan, which AssignExpeditionOrders turns into a
 * two-leg journey, first to the rally province and then to the goal. Damage lowers an army's
 * health and either kills it or marks it wounded.
 */
namespace WorldEvolution.App.Simulation;

public static partial class CultivationEngine
{
    public static void EndWar(
        WorldState w, CountryState first, CountryState second, List<WorldEvent> events, string reason)
    {
        // This guard ends the recursion further down: once AtWarWith is cleared, a repeat call for
        // the same pair, or a call for countries not at war, returns at once.
        if (!first.AtWarWith.Contains(second.Id)) return;
        var allCampaigns = w.Wars.Where(war =>
            (war.AttackerId == first.Id && war.DefenderId == second.Id)
            || (war.AttackerId == second.Id && war.DefenderId == first.Id)).ToArray();
        bool limited = allCampaigns.Any(IsLimitedWar);
        foreach (var war in allCampaigns) war.EndReason = reason;
        // This is checked after EndReason has been overwritten, so it is true only when the reason
        // passed in is exactly this string, which selects BorderExpansionTruceDays.
        bool orderedWithdrawal = allCampaigns.Any(war => war.EndReason == "战后归还边界占领");
        // Each campaign maps to the side opposite its attacker, so despite the name this collects
        // the distinct defenders of the campaigns.
        var campaignAttackers = allCampaigns
            .Where(war => war.AttackerId == first.Id || war.AttackerId == second.Id)
            .Select(war => war.AttackerId == first.Id ? second : first)
            .Where(country => country is not null)
            .Cast<CountryState>()
            .Distinct().ToArray();
        // These withdrawals run before the governance check below, so that check sees the state
        // left after them.
        foreach (var war in allCampaigns.Where(war => IsLimitedWar(war) && war.CultivationGoal == CultivationWarGoal.BorderExpansion))
            WithdrawIsolatedBorderOccupations(w, war, events);
        var extinguished = campaignAttackers
            .Where(target => target.GovernanceState is
                CountryGovernanceState.Subject or CountryGovernanceState.Renounced).ToArray();
        // Campaign Ids whose battles are closed here and whose participants are gathered for the
        // limited-war withdrawal.
        var ending = allCampaigns.Select(war => war.Id).ToHashSet();
        foreach (var battle in w.CultivationBattles
            .Where(battle => ending.Contains(battle.WarId)).ToArray())
            CloseBattle(w, battle, "停战，交战中止", events);
        foreach (var a in w.Armies.Where(a =>
            (a.CountryId == first.Id && a.AttackCountryId == second.Id)
            || (a.CountryId == second.Id && a.AttackCountryId == first.Id)))
        {
            a.AttackCountryId = null;
            if (a.JourneyPurpose == "前往战线")
            {
                a.JourneyPurpose = "";
                a.JourneyProvinceId = null;
            }

            // Armies with a player destination keep travelling and only lose their attack target.
            if (a.PlayerDestinationProvinceId is not null) continue;
            if (!a.IsRetreating) StopTravel(w, a);
            var current = w.Provinces.First(province => province.Id == a.CurrentProvinceId);
            // An army left standing in a province its own country does not hold starts retreating
            // instead of stopping there.
            if (!a.IsRetreating && current.CountryId != a.CountryId)
                BeginRetreat(w, a, StrategyProvinceAdjacency(w));
            if (!a.IsRetreating)
            {
                a.TargetProvinceId = a.CurrentProvinceId;
                // Health 59 gives "疗伤", while 60 or more gives "修炼".
                a.Activity = a.Health < 60 ? "疗伤" : "修炼";
            }
        }

        if (limited)
        {
            var supporters = w.CultivationBattles
                .Where(battle => ending.Contains(battle.WarId))
                .SelectMany(battle => battle.ParticipantIds)
                .ToHashSet();
            // Only armies of third countries are withdrawn; the two warring sides were handled in
            // the loop above.
            foreach (var supporter in w.Armies.Where(army => supporters.Contains(army.Id) && army.CountryId != first.Id && army.CountryId != second.Id))
                WithdrawAlliedSupport(w, supporter);
        }

        first.AtWarWith.Remove(second.Id);
        second.AtWarWith.Remove(first.Id);
        w.Wars.RemoveAll(war =>
            (war.AttackerId == first.Id && war.DefenderId == second.Id)
            || (war.AttackerId == second.Id && war.DefenderId == first.Id));

        // On day 100 a limited war without the ordered withdrawal gives peace until 164, and a
        // full war gives 132.
        int until = StrategyDay(w) + (orderedWithdrawal ? BorderExpansionTruceDays
            : limited ? 64
            : 32);
        first.CultivationStrategy ??= new();
        second.CultivationStrategy ??= new();
        first.CultivationStrategy.PeaceUntilDays[second.Id] = until;
        second.CultivationStrategy.PeaceUntilDays[first.Id] = until;
        // Every BorderExpansion campaign, limited or not, stamps its attacker's last expansion
        // month.
        foreach (var war in allCampaigns.Where(war => war.CultivationGoal == CultivationWarGoal.BorderExpansion))
        {
            var attacker = w.GetCountry(war.AttackerId);
            if (attacker is not null)
                (attacker.CultivationStrategy ??= new()).LastBorderExpansionAtMonth = w.ElapsedMonths;
        }

        AddEvent(w, events, WorldEventType.Peace, first.Id, second.Id,
            $"{first.Name}与{second.Name}停战：{reason}。");
        foreach (var extinct in extinguished)
        {
            // The extinct country's armies are passed to Transfer with 0 before its remaining wars
            // are ended.
            foreach (var a in w.Armies.Where(a => a.CountryId == extinct.Id).ToArray())
                Transfer(w, a, 0, events);
            // A copy of the country list is iterated. Calls for countries not at war with the
            // extinct one return at the guard on entry.
            foreach (var country in w.Countries.ToArray())
            {
                country.AlliedWith.Remove(extinct.Id);
                EndWar(w, extinct, country, events, "宗门失去最后传承地区");
            }
            extinct.AlliedWith.Clear();
            AddEvent(w, events, WorldEventType.Extinction, extinct.Id, null,
                $"{extinct.Name}的原本疆域已尽失，停战撤回孤立占领后失去最后的传承地区，幸存修士流落四方。");
        }
    }

    private static void Damage(WorldState w, FieldArmyState a, double amount, List<WorldEvent> events)
    {
        // Health that reaches exactly zero also dies: an army with 10 health that takes 10 damage
        // dies.
        a.Health -= amount;
        if (a.Health <= 0) Die(w, a, "战斗重伤", events);
        else
        {
            a.Activity = "受伤";
            UpdatePower(a);
        }
    }

    private static void AssignWarParties(
        WorldState w, List<WorldEvent> events,
        IReadOnlyDictionary<int, CountryDecision>? supplied = null)
    {
        // Every attack target is cleared first, so only wars still in w.Wars hand out targets
        // again below.
        foreach (var a in w.Armies.Where(a => a.AttackCountryId is not null))
        {
            a.AttackCountryId = null;
            if (a.JourneyPurpose == "前往战线")
            {
                a.JourneyPurpose = "";
                a.JourneyProvinceId = null;
            }
        }

        foreach (var war in w.Wars.OrderBy(war => war.Id))
        {
            // Each war is planned twice, once from each side, so defenders also get orders against
            // attackers.
            foreach (var (attackerId, defenderId) in new[]
                { (war.AttackerId, war.DefenderId), (war.DefenderId, war.AttackerId) })
            {
                // The direction is skipped if either country is missing or not alive.
                if (w.GetCountry(attackerId) is not { IsAlive: true }
                    || w.GetCountry(defenderId) is not { IsAlive: true })
                    continue;
                if (IsLimitedWar(war))
                    AssignLimitedWarParty(w, war, attackerId, defenderId, events);
                else
                {
                    var plan = PlanExpedition(w, attackerId, defenderId, null);
                    if (plan.CanReach && plan.RallyProvinceId is not null && plan.GoalProvinceId is not null)
                        AssignExpeditionOrders(w, attackerId, defenderId, plan, events);
                }
            }
        }
        // Allied parties are assigned only after every war's own parties.
        AssignLimitedAlliedParties(w, events, supplied);
    }

    private static void AssignExpeditionOrders(
        WorldState w, int ownId, int foeId, CultivationExpeditionPlan plan, List<WorldEvent> events)
    {
        // The patterns bind the rally and goal provinces, and the method returns if the plan is
        // unreachable or incomplete.
        if (!plan.CanReach || plan.RallyProvinceId is not int originProvinceId
            || plan.GoalProvinceId is not int warProvinceId) return;
        var provinces = WorldQueryIndex.ProvinceLookup(w);
        var selected = plan.Members.Select(a => a.Id).ToHashSet();
        // Armies already attacking this foe but not chosen for the plan stay on only if they have
        // at least 35 health, stand still in foe territory, have no player destination and are not
        // retreating; the rest are released.
        foreach (var supporter in w.Armies.Where(a => a.CountryId == ownId
            && a.AttackCountryId == foeId && !selected.Contains(a.Id)))
        {
            if (supporter.Health >= 35 && provinces[supporter.CurrentProvinceId].CountryId == foeId
                && !supporter.IsTraveling && supporter.PlayerDestinationProvinceId is null
                && !supporter.IsRetreating)
                continue;
            supporter.AttackCountryId = null;
            if (supporter.JourneyPurpose == "前往战线")
            {
                supporter.JourneyProvinceId = null;
                supporter.JourneyPurpose = "";
                if (supporter.PlayerDestinationProvinceId is null) StopTravel(w, supporter);
            }
            if (supporter.Activity == "前线待命") supporter.Activity = "修炼";
        }

        foreach (var member in plan.Members)
        {
            RelieveExpeditionGuard(w, member, plan, events);
            member.AttackCountryId = foeId;
            // A pending gathering journey is cancelled so the member can take a front-line order
            // instead.
            if (member.JourneyPurpose == "集结备战")
            {
                member.JourneyProvinceId = null;
                member.JourneyPurpose = "";
                StopTravel(w, member);
            }
            // A stationary member already inside foe territory holds its position with no journey.
            if (provinces[member.CurrentProvinceId].CountryId == foeId && !member.IsTraveling)
            {
                member.JourneyProvinceId = null;
                member.JourneyPurpose = "";
                member.TargetProvinceId = member.CurrentProvinceId;
                continue;
            }
            // A member already travelling on a front-line journey keeps that journey.
            if (member.IsTraveling && member.JourneyPurpose == "前往战线"
                && member.JourneyProvinceId is not null)
                continue;
            // The first leg goes to the rally province; only a member already there is sent on to
            // the goal province.
            if (member.CurrentProvinceId != originProvinceId)
            {
                member.JourneyProvinceId = originProvinceId;
                member.JourneyPurpose = "前往战线";
                member.TargetProvinceId = originProvinceId;
            }
            else
            {
                member.JourneyProvinceId = warProvinceId;
                member.JourneyPurpose = "前往战线";
                member.TargetProvinceId = warProvinceId;
                if (member.Activity is "修炼" or "游历" or "集结备战" or "集结待命")
                    member.Activity = "前线待命";
            }
            // Finite goals start the journey at once unless the member is already travelling to
            // it; the last argument is true for the rally leg.
            if (IsFiniteWarGoal(plan.GoalType) && member.JourneyProvinceId is int journey
                && !(member.IsTraveling && member.TravelToProvinceId == journey))
                StartWarJourney(w, member, journey, foeId, journey == originProvinceId);
        }
    }
}
