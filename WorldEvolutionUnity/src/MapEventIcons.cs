/*
 * Draws small map icons for event and activity types. Event icon textures load lazily from
 * Resources on first request and are cached by the enum's integer value; a missing texture is
 * logged once and never retried. DrawActivity maps an event type and subtype string to one of
 * these icons or to a MapGeneratedIcons icon, and DrawRelation adds a red or teal faction mark to
 * a battle or alliance icon.
 */
using UnityEngine;

namespace WorldEvolution.Unity
{
    internal static class MapEventIcons
    {
        /// <summary>
        /// Indexed by the MapEventIcon integer value, so that value must lie in 0 to 5.
        /// </summary>
        private static readonly Texture2D[] Textures = new Texture2D[6];
        private static readonly bool[] Loaded = new bool[6];

        internal static Texture2D Texture(MapEventIcon icon)
        {
            int index = (int)icon;
            if (!Loaded[index])
            {
                // Marked loaded before the attempt, so a missing resource is logged only once and
                // stays null afterwards.
                Loaded[index] = true;
                Textures[index] = Resources.Load<Texture2D>("MapEventIcons/" + icon);
                if (!Textures[index])
                    Debug.LogError("Missing generated map event icon: MapEventIcons/" + icon);
            }
            return Textures[index];
        }

        /// <summary>
        /// Returns false and draws nothing when the texture is missing or the rect is empty, so
        /// callers can fall back.
        /// </summary>
        internal static bool Draw(Rect rect, MapEventIcon icon, float opacity = 1f)
        {
            Texture2D texture = Texture(icon);
            if (!texture || rect.width <= 0f || rect.height <= 0f) return false;
            Color oldColor = GUI.color; bool oldEnabled = GUI.enabled;
            try
            {
                // GUI.enabled is forced on because a disabled GUI draws textures dimmed; both it
                // and the color are restored in the finally block.
                GUI.enabled = true;
                GUI.color = new Color(1f, 1f, 1f, Mathf.Clamp01(opacity));
                GUI.DrawTexture(rect, texture, ScaleMode.ScaleToFit, true);
            }
            finally
            {
                GUI.color = oldColor; GUI.enabled = oldEnabled;
            }
            return true;
        }

        internal static bool DrawTreasure(Rect rect, float opacity = 1f)
        {
            return Draw(rect, MapEventIcon.Treasure, opacity);
        }

        internal static bool DrawRelation(Rect rect, bool hostile, float opacity = 1f)
        {
            bool drawn = hostile ? MapGeneratedIcons.Draw(rect, MapGeneratedIcon.Battle, opacity)
                : Draw(rect, MapEventIcon.Alliance, opacity);
            // The faction mark is added only when the base icon was actually drawn.
            if (drawn) MapGeneratedIcons.FactionMark(rect, hostile ? (Color)new Color32(190, 69, 57, 255)
                : new Color32(66, 210, 221, 255), opacity);
            return drawn;
        }

        internal static bool DrawActivity(Rect rect, string type, string subtype, float opacity = 1f)
        {
            switch (type)
            {
                case "March": return Draw(rect, MapEventIcon.March, opacity);
                case "Diplomacy": return Draw(rect, MapEventIcon.Diplomacy, opacity);
                case "Peace": case "Demobilization": return Draw(rect, MapEventIcon.Peace, opacity);
                case "Alliance":
                    // A betrayed alliance is drawn as hostile, an ended one as peace, and any
                    // other alliance subtype as an alliance.
                    if (subtype == "AllianceBetrayed") return DrawRelation(rect, true, opacity);
                    return subtype == "AllianceEnded" ? Draw(rect, MapEventIcon.Peace, opacity)
                        : Draw(rect, MapEventIcon.Alliance, opacity);
                case "SpiritualTreasure": return DrawTreasure(rect, opacity);
                case "Cultivation": return Draw(rect, MapEventIcon.Cultivation, opacity);
                case "Battle": case "Siege": case "WarDeclared": return MapGeneratedIcons.Draw(rect, MapGeneratedIcon.Battle, opacity);
                case "ProvinceChanged": case "Rebellion": case "Founding": return MapGeneratedIcons.Draw(rect, MapGeneratedIcon.Pennant, opacity);
                case "Mobilization": case "Breakthrough": return MapGeneratedIcons.Draw(rect, MapGeneratedIcon.Formation, opacity);
                case "Recruitment": return MapGeneratedIcons.Draw(rect, MapGeneratedIcon.Cultivator, opacity);
                case "SpiritVein": return MapGeneratedIcons.Draw(rect, MapGeneratedIcon.SpiritVein, opacity);
                case "SecretRealm": return MapGeneratedIcons.Draw(rect, MapGeneratedIcon.SecretRealm, opacity);
                // Unlisted types, and a null type, fall back to the report icon.
                default: return MapGeneratedIcons.Draw(rect, MapGeneratedIcon.Report, opacity);
            }
        }
    }
}
