/*
 * Chooses the texture that stands for a field-army person on the map and draws it with affiliation
 * colour, realm frame and selection marks. ShowPortraits, cached from PlayerPrefs, decides between
 * atlas symbols and portraits. PortraitTexture tries, in order, the style's beast texture, an
 * atlas beast symbol, a hashed human portrait and finally a per-kind style texture. Every draw
 * entry point passes through DrawCore, which picks the composite frame stack, an atlas symbol or
 * the older ring path. The style asset and the human and beast texture sets are built lazily into
 * static fields and are not rebuilt afterwards, so they reflect the first Style loaded.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WorldEvolution.Unity
{
    internal static class MapCultivatorPortraits
    {
        /// <summary>
        /// PlayerPrefs key, stored as 1 or 0; a missing key reads as 1, so portraits are shown by
        /// default.
        /// </summary>
        internal const string DisplayPreference = "WorldEvolution.MapUnitPortraits.v2";
        /// <summary>
        /// Null until first read, so PlayerPrefs is queried only once per session.
        /// </summary>
        private static bool? _showPortraits;
        private static MapCultivatorPortraitStyle _style;
        private static HashSet<Texture2D> _humanTextures;
        private static HashSet<Texture2D> _beastTextures;

        internal static bool ShowPortraits
        {
            get
            {
                if (!_showPortraits.HasValue)
                    _showPortraits = PlayerPrefs.GetInt(DisplayPreference, 1) != 0;
                return _showPortraits.Value;
            }
            set
            {
                // Reading the getter here forces the lazy load, so an unchanged value writes
                // nothing and invalidates nothing.
                if (ShowPortraits == value) return;
                _showPortraits = value;
                PlayerPrefs.SetInt(DisplayPreference, value ? 1 : 0);
                PlayerPrefs.Save();
                // UnitSize and the chosen texture both depend on this flag, so cached army hit
                // data in MapMilitaryOverlay is invalidated.
                MapMilitaryOverlay.InvalidateArmyHits();
            }
        }

        internal static MapCultivatorPortraitStyle Style
        {
            get
            {
                // Unity's == also treats a destroyed asset as null, which triggers a reload; if
                // the asset is absent, Load returns null and every access retries.
                if (_style == null)
                    _style = Resources.Load<MapCultivatorPortraitStyle>("MapCultivatorPortraits/Style");
                return _style;
            }
        }

        /// <summary>
        /// Maps the twelve beast species strings to their kinds; a null person, a null species or
        /// any other string falls through to the human kinds.
        /// </summary>
        internal static CultivatorPortraitKind Kind(FieldArmyData person)
        {
            switch (person?.species)
            {
                case "fox": return CultivatorPortraitKind.Fox;
                case "tiger": return CultivatorPortraitKind.Tiger;
                case "serpent": return CultivatorPortraitKind.Serpent;
                case "dragon": return CultivatorPortraitKind.Dragon;
                case "zheng": return CultivatorPortraitKind.Zheng;
                case "gudiao": return CultivatorPortraitKind.Gudiao;
                case "zhuyan": return CultivatorPortraitKind.Zhuyan;
                case "feiyi": return CultivatorPortraitKind.Feiyi;
                case "zhuhuai": return CultivatorPortraitKind.Zhuhuai;
                case "dangkang": return CultivatorPortraitKind.Dangkang;
                case "boshi": return CultivatorPortraitKind.Boshi;
                case "fei": return CultivatorPortraitKind.Fei;
            }
            // B 方案使用 64 幅稳定字节底图；其余底图不足 64 幅时保留旧四分组兼容回退。
            if (Style != null && Style.humanPortraits != null && Style.humanPortraits.Length == 64)
            {
                // With 64 portraits the index is split into bands: 0–15 YoungMale, 32–39
                // MiddleAgedMale, 48–55 TaoistElder, and 16–31, 40–47 and 56–63 Female. For
                // example, id 0 hashes to 0, which gives YoungMale.
                int i = HumanPortraitIndex(person, 64);
                if (i < 16) return CultivatorPortraitKind.YoungMale;
                if (i >= 32 && i < 40) return CultivatorPortraitKind.MiddleAgedMale;
                if (i >= 48 && i < 56) return CultivatorPortraitKind.TaoistElder;
                return CultivatorPortraitKind.Female;
            }
            // The index 0–3 is cast straight to the enum, which is the same range PortraitTexture
            // treats as human through (int)Kind <= 3.
            return (CultivatorPortraitKind)HumanPortraitIndex(person, 4);
        }

        private static int HumanPortraitIndex(FieldArmyData person, int count)
        {
            // Multiplies the id by a fixed constant with wrap-around and keeps the top 16 bits, so
            // the result depends only on the id; a null person hashes as id 0. count must be
            // non-zero: callers pass 4, 64 or a length already checked to be greater than 0.
            uint h = unchecked((uint)((person == null ? 0 : person.id) * -1640531535) >> 16);
            return (int)(h % (uint)count);
        }

        private static bool IsHumanPortrait(Texture2D portrait)
        {
            // Built once from whatever Style is loaded at first call; the set collects the layered
            // portraits plus the four single-kind human textures.
            if (_humanTextures == null)
            {
                _humanTextures = new HashSet<Texture2D>();
                MapCultivatorPortraitStyle style = Style;
                if (style != null && style.humanPortraits != null)
                    foreach (Texture2D texture in style.humanPortraits)
                        if (texture != null) _humanTextures.Add(texture);
                if (style != null)
                    foreach (Texture2D texture in new[] { style.youngMale, style.middleAgedMale, style.female, style.taoistElder })
                        if (texture != null) _humanTextures.Add(texture);
            }
            return _humanTextures.Contains(portrait);
        }

        internal static bool UsesAtlasSymbol(FieldArmyData person)
        {
            // With portraits off, every person is drawn as an atlas symbol.
            if (!ShowPortraits) return true;
            return UsesAtlasPortraitFallback(person);
        }

        private static bool UsesAtlasPortraitFallback(FieldArmyData person)
        {
            // The atlas fallback applies only in cultivation-atlas mode, and only for a non-human
            // species that has no style texture but has an atlas texture different from the
            // generic unit symbol.
            if (!MapVisualRenderer.IsCultivationAtlas
                || person == null || string.IsNullOrEmpty(person.species) || person.species == "human")
                return false;
            if (BeastTexture(person.species) != null) return false;
            Texture2D atlasBeast = CultivationAtlasSymbols.UnitTextureFor(person.species);
            return atlasBeast != null && atlasBeast != CultivationAtlasSymbols.UnitTexture;
        }

        private static Texture2D BeastTexture(string species)
        {
            MapCultivatorPortraitStyle style = Style;
            if (style == null) return null;
            switch (species)
            {
                case "fox": return style.fox;
                case "tiger": return style.tiger;
                case "serpent": return style.serpent;
                case "dragon": return style.dragon;
                case "zheng": return style.zheng;
                case "gudiao": return style.gudiao;
                case "zhuyan": return style.zhuyan;
                case "feiyi": return style.feiyi;
                case "zhuhuai": return style.zhuhuai;
                case "dangkang": return style.dangkang;
                case "boshi": return style.boshi;
                case "fei": return style.fei;
            }
            return null;
        }

        private static bool IsBeastPortrait(Texture2D portrait)
        {
            if (_beastTextures == null)
            {
                _beastTextures = new HashSet<Texture2D>();
                // Must list the same species as the BeastTexture switch, or a missing one would
                // skip the composite frame path in DrawCore.
                foreach (string species in new[] { "fox", "tiger", "serpent", "dragon", "zheng", "gudiao",
                    "zhuyan", "feiyi", "zhuhuai", "dangkang", "boshi", "fei" })
                {
                    Texture2D texture = BeastTexture(species);
                    if (texture != null) _beastTextures.Add(texture);
                }
            }
            return _beastTextures.Contains(portrait);
        }

        internal static Texture2D Texture(FieldArmyData person)
        {
            // The species may be null here; whatever UnitTextureFor returns for it is passed on.
            if (!ShowPortraits) return CultivationAtlasSymbols.UnitTextureFor(person?.species);
            return PortraitTexture(person);
        }

        private static Texture2D PortraitTexture(FieldArmyData person)
        {
            // The order matters: a style beast texture wins, then an atlas beast symbol, then a
            // human portrait.
            Texture2D beast = BeastTexture(person?.species);
            if (beast != null) return beast;
            if (UsesAtlasPortraitFallback(person))
                return CultivationAtlasSymbols.UnitTextureFor(person.species);
            MapCultivatorPortraitStyle style = Style;
            if (style == null) return null;
            // In atlas mode any person reaching this point uses the layered human array; otherwise
            // only the human kinds (0–3) use it. Beast kinds reach this point only when their
            // style texture is missing.
            if (style.humanPortraits != null && style.humanPortraits.Length > 0
                && (MapVisualRenderer.IsCultivationAtlas || (int)Kind(person) <= 3))
            {
                // A null slot in the array falls through to the per-kind switch below.
                Texture2D layered = style.humanPortraits[HumanPortraitIndex(person, style.humanPortraits.Length)];
                if (layered != null) return layered;
            }
            switch (Kind(person))
            {
                case CultivatorPortraitKind.MiddleAgedMale: return style.middleAgedMale;
                case CultivatorPortraitKind.Female: return style.female;
                case CultivatorPortraitKind.TaoistElder: return style.taoistElder;
                case CultivatorPortraitKind.Fox: return style.fox != null ? style.fox : style.youngMale;
                case CultivatorPortraitKind.Tiger: return style.tiger != null ? style.tiger : style.youngMale;
                case CultivatorPortraitKind.Serpent: return style.serpent != null ? style.serpent : style.youngMale;
                case CultivatorPortraitKind.Dragon: return style.dragon != null ? style.dragon : style.youngMale;
                case CultivatorPortraitKind.Zheng: return style.zheng != null ? style.zheng : style.youngMale;
                case CultivatorPortraitKind.Gudiao: return style.gudiao != null ? style.gudiao : style.youngMale;
                case CultivatorPortraitKind.Zhuyan: return style.zhuyan != null ? style.zhuyan : style.youngMale;
                case CultivatorPortraitKind.Feiyi: return style.feiyi != null ? style.feiyi : style.youngMale;
                case CultivatorPortraitKind.Zhuhuai: return style.zhuhuai != null ? style.zhuhuai : style.youngMale;
                case CultivatorPortraitKind.Dangkang: return style.dangkang != null ? style.dangkang : style.youngMale;
                case CultivatorPortraitKind.Boshi: return style.boshi != null ? style.boshi : style.youngMale;
                case CultivatorPortraitKind.Fei: return style.fei != null ? style.fei : style.youngMale;
                default: return style.youngMale;
            }
        }

        /// <summary>
        /// Passing a null person makes UnitSize use realm 0.
        /// </summary>
        internal static float Size(bool important, float zoom)
        {
            return UnitSize(null, important, zoom);
        }

        internal static float UnitSize(FieldArmyData person, bool important, float zoom)
        {
            // The realm is clamped to 0..MaxRealm, and a null person counts as realm 0.
            int realm = Mathf.Clamp(person?.realm ?? 0, 0, WorldEvolution.Shared.CultivationRealmCatalog.MaxRealm);
            // 关闭头像仍保留轻微境界区分。
            float oneToOne = (ShowPortraits ? 24f : 16f) + realm * (ShowPortraits ? 4f : 2f);
            if (important) oneToOne += ShowPortraits ? 1f : 0.5f;
            return oneToOne * MapIconSizing.EntityScale(zoom);
        }

        internal static bool Contains(Rect rect, Vector2 point)
        {
            // Rejects empty rects before dividing, then keeps only points inside the inscribed
            // ellipse. Example: in a rect at 0,0 of size 20×20, the point (19,19) normalizes to
            // (0.9,0.9), whose squared length 1.62 is over 1, so the corner misses.
            if (!rect.Contains(point) || rect.width <= 0f || rect.height <= 0f) return false;
            Vector2 normalized = new Vector2((point.x - rect.center.x) / (rect.width * 0.5f),
                (point.y - rect.center.y) / (rect.height * 0.5f));
            return normalized.sqrMagnitude <= 1f;
        }

        internal static void Draw(Rect rect, Texture2D portrait, Color affiliation, bool selected, int realm = 0)
        {
            // No background is passed, so the composite path in DrawCore uses the affiliation
            // colour as the background too.
            DrawCore(rect, portrait, affiliation, selected, realm, default);
        }

        // 主画布叠加层在这里合成：属地色置底，真实物种头像居中，境界框压在最上层。
        internal static void DrawMapStack(WorldData world, FieldArmyData person, Rect rect, bool selected = false)
        {
            // Goes through Texture, so the portrait preference decides between symbol and
            // portrait.
            DrawCore(rect, Texture(person), AffiliationInk(world, person), selected,
                person == null ? 0 : person.realm, default, AffiliationBackground(world, person));
        }

        // 详情卡单位独立的正式小画布；复用主画布头像和背景/框组合，不触碰主画布图层或坐标。
        internal static void DrawDetail(WorldData world, FieldArmyData person, Rect rect)
        {
            // Uses PortraitTexture and forcePortrait, so the detail card skips the portraits-off
            // branch whatever the preference. Its face and frame alpha follow the caller's
            // GUI.color alpha.
            DrawCore(rect, PortraitTexture(person), AffiliationInk(world, person), false,
                person == null ? 0 : person.realm, default, AffiliationBackground(world, person), true);
        }

        internal static Color AffiliationBackground(WorldData world, FieldArmyData person)
        {
            CountryData country = Affiliation(world, person);
            // An unaffiliated person gets a fixed neutral background; an affiliated one gets the
            // country's display colour.
            return country == null ? (Color)new Color32(203, 198, 181, 255) : MapVisualRenderer.CountryDisplayColor(world, country);
        }

        private static Color AffiliationInk(WorldData world, FieldArmyData person)
        {
            CountryData country = Affiliation(world, person);
            // Without a country, the ink comes from a fixed grey hex string.
            return MapArmySymbols.CountryInk(country == null ? "#BEC8CC" : country.color);
        }

        private static CountryData Affiliation(WorldData world, FieldArmyData person)
        {
            // A countryId of 0 or less means no affiliation. The scan is linear and the first
            // country with a matching id wins.
            if (world == null || world.countries == null || person == null || person.countryId <= 0) return null;
            foreach (CountryData country in world.countries) if (country != null && country.id == person.countryId) return country;
            return null;
        }

        internal static void DrawMap(WorldData world, FieldArmyData person, Rect rect, Texture2D portrait,
            Color affiliation, bool selected, bool important, float zoom, CultivationBattleData battle, bool grouped = false)
        {
            // A null portrait draws nothing, including the motion layers.
            if (portrait == null) return;
            MapCultivatorActivityMotion.Pose pose = MapCultivatorActivityMotion.Sample(world, person, battle,
                zoom, selected, important, grouped);
            // GUI state is restored in finally, so a throw during drawing cannot leak colour or
            // enabled state to later GUI calls.
            Color oldColor = GUI.color, oldContent = GUI.contentColor; bool oldEnabled = GUI.enabled;
            try
            {
                GUI.enabled = true; GUI.contentColor = Color.white;
                // Draws behind, then core, then front, which layers the motion effects around the
                // portrait.
                MapCultivatorActivityMotion.DrawBehind(rect, pose, affiliation);
                DrawCore(rect, portrait, affiliation, selected, person == null ? 0 : person.realm, pose,
                    AffiliationBackground(world, person));
                MapCultivatorActivityMotion.DrawFront(rect, pose);
            }
            finally { GUI.color = oldColor; GUI.contentColor = oldContent; GUI.enabled = oldEnabled; }
        }

        private static void DrawFace(Rect rect, Texture portrait, MapCultivatorActivityMotion.Pose pose)
        {
            if (portrait == null) return;
            Matrix4x4 original = GUI.matrix;
            try
            {
                // Rotates only for a noticeable angle. The matrix is restored in finally so the
                // rotation does not carry into later draws.
                if (Mathf.Abs(pose.faceAngle) > 0.001f)
                    GUIUtility.RotateAroundPivot(pose.faceAngle, rect.center);
                GUI.DrawTexture(rect, portrait, ScaleMode.StretchToFill);
            }
            finally { GUI.matrix = original; }
        }

        private static void DrawCore(Rect rect, Texture2D portrait, Color affiliation, bool selected, int realm,
            MapCultivatorActivityMotion.Pose pose, Color? background = null, bool forcePortrait = false)
        {
            if (portrait == null) return;
            Color oldColor = GUI.color, oldContent = GUI.contentColor;
            bool oldEnabled = GUI.enabled;
            // Detail draws inherit the caller's alpha, clamped to 0..1; every other path draws the
            // face fully opaque.
            float faceAlpha = forcePortrait ? Mathf.Clamp01(oldColor.a) : 1f;
            Color face = new Color(1f, 1f, 1f, faceAlpha);
            try
            {
                GUI.enabled = true; GUI.contentColor = Color.white;
                if (!ShowPortraits && !forcePortrait)
                {
                    // With portraits off, the generic cultivator symbol in atlas mode first tries
                    // the generated icon. If MapGeneratedIcons.Draw reports failure, the ordinary
                    // atlas symbol is drawn below instead.
                    if (MapVisualRenderer.IsCultivationAtlas && portrait == CultivationAtlasSymbols.UnitTexture
                        && MapGeneratedIcons.Draw(rect, MapGeneratedIcon.Cultivator))
                    {
                        MapGeneratedIcons.FactionMark(rect, affiliation);
                        if (selected)
                        {
                            GUI.color = Color.white;
                            // The selection texture is drawn 2 pixels beyond the rect on each
                            // side.
                            GUI.DrawTexture(new Rect(rect.x - 2f, rect.y - 2f, rect.width + 4f, rect.height + 4f),
                                CultivationAtlasSymbols.SelectionTexture, ScaleMode.StretchToFill, true);
                        }
                        return;
                    }
                    CultivationAtlasSymbols.Draw(rect, portrait, affiliation, selected);
                    return;
                }
                // 统一组合模板：属地色在底、真实人类/物种头像居中、圆框在上。
                if (IsHumanPortrait(portrait) || IsBeastPortrait(portrait))
                {
                    GUI.color = face;
                    RenderTexture stack = MapCultivatorPortraitFrame.AffiliationPortrait(portrait,
                        IsHumanPortrait(portrait));
                    // A null background falls back to the affiliation colour.
                    MapCultivatorPortraitFrame.DrawBackground(rect, background ?? affiliation, faceAlpha);
                    if (stack != null) DrawFace(rect, stack, pose);
                    MapCultivatorPortraitFrame.Draw(rect, affiliation, selected, realm, faceAlpha);
                    return;
                }
                // Other textures in atlas mode, such as atlas beast fallbacks, draw as atlas
                // symbols.
                if (MapVisualRenderer.IsCultivationAtlas && !IsBeastPortrait(portrait))
                {
                    CultivationAtlasSymbols.Draw(rect, portrait, affiliation, selected);
                    return;
                }
                // 旧头像轻量路径与图层动画保持原态。
                MapCultivatorPortraitStyle style = Style;
                // Older path: a gold selection ring 1 pixel outside the rect, then the face, then
                // the faction ring.
                if (selected && style != null && style.selectionRing != null)
                {
                    GUI.color = new Color32(245, 207, 107, 255);
                    GUI.DrawTexture(new Rect(rect.x - 1f, rect.y - 1f, rect.width + 2, rect.height + 2), style.selectionRing);
                }
                GUI.color = Color.white;
                DrawFace(rect, portrait, pose);
                if (style != null && style.factionRing != null)
                {
                    // affiliation is a struct parameter, so dimming it here does not change the
                    // caller's colour.
                    affiliation.a *= selected ? 1f : 0.65f;
                    GUI.color = affiliation;
                    GUI.DrawTexture(rect, style.factionRing);
                }
            }
            finally { GUI.color = oldColor; GUI.contentColor = oldContent; GUI.enabled = oldEnabled; }
        }
    }
}
