using System;
using System.Collections.Generic;
using System.Linq;

namespace WorldEvolution.Unity
{
    /// <summary>
    /// Which events the world chronicle lists and how an opportunity (a secret realm with its
    /// omen, opening, rewards and closure) is told. Events written with chronicle metadata
    /// (version 1 or later) carry their importance and opportunity; older events get both from
    /// their type and from the world's secret realms.
    /// </summary>
    internal static class AtlasChroniclePolicy
    {
        private const int MajorImportance = 2;

        /// <summary>Major events up to the month, with one entry per opportunity.</summary>
        internal static WorldEventData[] MajorEvents(WorldData world, int throughMonth)
        {
            if (world.events == null) return new WorldEventData[0];
            var told = new HashSet<int>();
            var result = new List<WorldEventData>();
            foreach (var item in world.events)
            {
                if (item == null || item.elapsedMonth > throughMonth || Importance(world, item) < MajorImportance) continue;
                // Later omens or openings of an opportunity already listed are told by its summary.
                int opportunity = OpportunityId(world, item);
                if (opportunity > 0 && IsOpportunityHead(item) && !told.Add(opportunity)) continue;
                result.Add(item);
            }
            return result.ToArray();
        }

        internal static int OpportunityId(WorldData world, WorldEventData item)
        {
            if (item.chronicleMetadataVersion >= 1) return item.opportunityId;
            if (item.provinceId <= 0 || world.secretRealms == null || !IsOpportunityRecord(item)) return 0;
            // Older records name only the province: the realm there whose time span holds the month.
            var realm = world.secretRealms.FirstOrDefault(candidate => candidate != null &&
                candidate.provinceId == item.provinceId &&
                candidate.openedAtMonth <= item.elapsedMonth && item.elapsedMonth <= candidate.closesAtMonth + 1);
            return realm == null ? 0 : realm.id;
        }

        /// <summary>Every record of the event's opportunity up to the month, oldest first; the event alone when it has none.</summary>
        internal static WorldEventData[] OpportunityRecords(WorldData world, WorldEventData item, int throughMonth)
        {
            int opportunity = OpportunityId(world, item);
            if (opportunity <= 0 || world.events == null) return new[] { item };
            return world.events.Where(record => record != null &&
                (ReferenceEquals(record, item) || record.elapsedMonth <= throughMonth && OpportunityId(world, record) == opportunity)).ToArray();
        }

        /// <summary>
        /// An opportunity's omen or opening is told with how its exploration stands at the month;
        /// every other event by its own text.
        /// </summary>
        internal static string Summary(WorldData world, WorldEventData item, int throughMonth)
        {
            string text = EventText(world, item, null);
            if (!IsOpportunityHead(item)) return text;
            var records = OpportunityRecords(world, item, throughMonth);
            if (records.Length <= 1) return text;
            int rewards = records.Count(record => record.subtype == "Reward");
            int techniques = records.Count(record => record.subtype == "TechniqueDiscovered");
            bool closed = records.Any(record => record.subtype == "Closure");
            bool opened = closed || rewards > 0 || records.Any(record => record.subtype == "Opening");
            string state = closed ? "已结束" : opened ? "探索中" : "尚未开启";
            string outcome = rewards > 0 ? "，" + rewards + "名修士取得机缘" : "";
            if (techniques > 0) outcome += "，寻得功法" + techniques + "部";
            return text + "（" + state + outcome + "）";
        }

        internal static string EventText(WorldData world, WorldEventData item, string emptyText)
        {
            if (!string.IsNullOrWhiteSpace(item.text)) return item.text.Trim().Replace('\r', ' ').Replace('\n', ' ');
            if (emptyText != null) return emptyText;
            var country = world.countries?.FirstOrDefault(candidate => candidate != null && candidate.id == item.countryId);
            return (country == null ? "" : country.name + "：") + "此事未留下记载。";
        }

        private static bool IsOpportunityHead(WorldEventData item)
        {
            return item.subtype == "Manifestation" || item.subtype == "Opening";
        }

        private static bool IsOpportunityRecord(WorldEventData item)
        {
            // A treasure's manifestation is not a realm's: realm records are SecretRealm (opening,
            // reward, closure) or Cultivation (a technique found there) events.
            switch (item.subtype)
            {
                case "Manifestation": return item.type == "SecretRealm";
                case "Opening": case "Reward": case "Closure": return item.type == "SecretRealm";
                case "TechniqueDiscovered": return item.type == "Cultivation";
                default: return false;
            }
        }

        /// <summary>The stored importance, or for older events the simulation's rating of their type.</summary>
        private static int Importance(WorldData world, WorldEventData item)
        {
            if (item.chronicleMetadataVersion >= 1) return item.chronicleImportance;
            switch (item.type)
            {
                case "Rebellion": case "Extinction": return 3;
                case "Founding": case "Alliance": case "WarDeclared": case "Peace": case "ProvinceChanged":
                case "SpiritVein": case "SpiritualTreasure": return 2;
                case "Battle": return item.subtype == "BattleStarted" || item.subtype == "allySupport" || item.subtype == "AllySupport" ? 1 : 2;
                case "Breakthrough": case "Death":
                {
                    var person = Person(world, item.cultivatorId);
                    return person != null && (person.office == "宗主" || person.realm >= 5) ? 2 : 0;
                }
                case "Appointment": return Person(world, item.cultivatorId)?.office == "宗主" ? 2 : 0;
                case "SecretRealm": return IsOpportunityHead(item) && RealmScale(world, item) != 0 ? 2 : 0;
                case "Diplomacy": case "Mobilization": case "March": case "Siege": case "WarGoal": case "Demobilization": return 1;
                default: return 0;
            }
        }

        private static FieldArmyData Person(WorldData world, int id)
        {
            if (id <= 0) return null;
            return world.armies?.FirstOrDefault(person => person != null && person.id == id)
                ?? world.deceased?.FirstOrDefault(person => person != null && person.id == id);
        }

        private static int RealmScale(WorldData world, WorldEventData item)
        {
            int opportunity = OpportunityId(world, item);
            var realm = world.secretRealms?.FirstOrDefault(candidate => candidate != null && candidate.id == opportunity);
            return realm == null ? item.opportunityScale : realm.scale;
        }
    }

    /// <summary>
    /// Events that share people, sects, a battle or a treasure with a chosen
    /// event: "相关经过" in the event detail.
    /// </summary>
    internal static class AtlasChronicleConnections
    {
        /// <summary>
        /// The closest ties first, then the events nearest in time; the chosen few are returned
        /// oldest first.
        /// </summary>
        internal static WorldEventData[] Related(WorldEventData[] events, WorldEventData selected, int limit)
        {
            if (events == null) return new WorldEventData[0];
            return events
                .Where(item => item != null && !ReferenceEquals(item, selected))
                .Select(item => new { item, score = Tie(selected, item) })
                .Where(entry => entry.score > 0)
                .OrderByDescending(entry => entry.score)
                .ThenBy(entry => Math.Abs(entry.item.elapsedMonth - selected.elapsedMonth))
                .Take(limit)
                .Select(entry => entry.item)
                .OrderBy(item => item.elapsedMonth)
                .ToArray();
        }

        private static int Tie(WorldEventData a, WorldEventData b)
        {
            int score = 0;
            if (a.battleId > 0 && a.battleId == b.battleId) score += 4;
            if (a.treasureId > 0 && a.treasureId == b.treasureId) score += 4;
            if (a.treasureExpeditionId > 0 && a.treasureExpeditionId == b.treasureExpeditionId) score += 4;
            if (SharesPerson(a, b)) score += 3;
            bool sameSect = a.countryId > 0 && (a.countryId == b.countryId || a.countryId == b.otherCountryId);
            bool sameOther = a.otherCountryId > 0 && (a.otherCountryId == b.countryId || a.otherCountryId == b.otherCountryId);
            // Two sects meeting again (war, peace, alliance) tie more than one sect's own affairs.
            if (sameSect && sameOther) score += 2;
            // A single shared sect or province ties only together with something else.
            else if ((sameSect || sameOther) && score > 0) score += 1;
            if (a.provinceId > 0 && a.provinceId == b.provinceId && score > 0) score += 1;
            return score;
        }

        private static bool SharesPerson(WorldEventData a, WorldEventData b)
        {
            return a.cultivatorId > 0 && (a.cultivatorId == b.cultivatorId || a.cultivatorId == b.relatedCultivatorId)
                || a.relatedCultivatorId > 0 && (a.relatedCultivatorId == b.cultivatorId || a.relatedCultivatorId == b.relatedCultivatorId);
        }
    }
}
