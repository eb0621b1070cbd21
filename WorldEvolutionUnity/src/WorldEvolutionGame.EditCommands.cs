/*
 * Provides the country, memory and background editing commands for the atlas UI, plus the status
 * bar, the confirmation dialog, map rendering and hit testing. Each edit goes through
 * CanSubmitEdit first, then Send, which wraps a BridgeCommand and returns a request id or null,
 * then Track, which records the id in _pendingEdits. HasPending later reads those entries to block
 * overlapping saves and selection changes. Actions that would discard dirty drafts or replace the
 * world set _confirmation and wait for DrawConfirmation to run them. _localMessage is the shared
 * channel for every failure and wait notice.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using UnityEngine;
using WorldEvolution.Shared;

namespace WorldEvolution.Unity
{
    public sealed partial class WorldEvolutionGame : MonoBehaviour
    {
        /// <summary>
        /// Draws the capital province, a field-army summary and every war involving the country as
        /// GUILayout labels. It returns without drawing when World is null.
        /// </summary>
        void ShowProvinceAndWar(CountryData country) {
            var world = World;
            if (world == null) return;
            // The province is found through the capital's city id, not a province id. It is shown
            // only if the country still owns it, so a lost capital shows nothing.
            var province = world.provinces == null
                ? null : world.provinces.FirstOrDefault(p => p.cityId == country.capitalCityId);
            if (province != null && province.countryId == country.id) {
                GUILayout.Space(5);
                AtlasTextLayout.Label("所选地区：" + province.name + " · " + province.resource, _bodyStyle);
                AtlasTextLayout.Label("人口 " + province.population.ToString("N0") + " · 忠诚 " +
                    province.loyalty.ToString("0", CultureInfo.InvariantCulture) + " · 驻军 " +
                    province.garrisonStrength.ToString("N0", CultureInfo.InvariantCulture) + " · 基建 " +
                    province.infrastructure.ToString("0", CultureInfo.InvariantCulture), _mutedStyle);
            }
            var armies = world.armies == null
                ? Array.Empty<FieldArmyData>()
                : world.armies.Where(a => a.countryId == country.id).ToArray();
            if (armies.Length > 0) {
                // The primary army is the strongest one. OrderByDescending is stable, so on a tie
                // the earliest army in world.armies wins.
                var primary = armies.OrderByDescending(a => a.strength).First();
                var primaryProvince = world.provinces == null
                    ? null : world.provinces.FirstOrDefault(p => p.id == primary.currentProvinceId);
                // The count, total strength and garrison line is skipped while the atlas UI is
                // active. The primary army's location line below is still drawn.
                if (!_atlasUiActive) AtlasTextLayout.Label(
                    "修士 " + armies.Length + " 支 · 总战力 " +
                    armies.Sum(a => a.strength).ToString("N0", CultureInfo.InvariantCulture) +
                    " · 地方驻军 " + (world.provinces == null ? 0.0
                        : world.provinces.Where(p => p.countryId == country.id)
                        .Sum(p => p.garrisonStrength)).ToString("N0", CultureInfo.InvariantCulture), _bodyStyle);
                // Supply is scaled by 100 and rounded to a whole percent: 0.755 becomes "76%". A
                // missing province shows the marching label instead.
                AtlasTextLayout.Label("主力驻地 " +
                    (primaryProvince == null ? "行军中" : primaryProvince.name) +
                    " · 补给 " + (primary.supply * 100).ToString("0", CultureInfo.InvariantCulture) + "%", _mutedStyle);
            }
            // The war score shown is always the attacker's, even when this country is the
            // defender.
            if (world.wars != null) foreach (var war in world.wars.Where(
                        w => (w.attackerId == country.id || w.defenderId == country.id))) {
                var target = world.provinces == null
                    ? null : world.provinces.FirstOrDefault(p => p.id == war.goalProvinceId);
                AtlasTextLayout.Label("战争目标：" + (target == null ? "边境地区" : target.name) +
                    " · 战争分数 " + war.attackerWarScore.ToString("0", CultureInfo.InvariantCulture), _bodyStyle);
            }
        }
        /// <summary>
        /// Joins country names with the Chinese enumeration comma. Any id that has no matching
        /// country, or any id when the list is null, is printed as the number.
        /// </summary>
        string CountryNames(int[] ids) {
            return string.Join("、", ids.Select(id => World.countries != null
                ? (World.countries.FirstOrDefault(c => c.id == id)?.name ?? id.ToString())
                : id.ToString()));
        }
        /// <summary>
        /// Returns an empty string for ids of zero or below, so a caller can append it
        /// unconditionally. Otherwise it returns an arrow followed by the name, or the numeric id
        /// as a fallback.
        /// </summary>
        string TargetLabel(int targetId) {
            if (targetId <= 0)
                return "";
            return " → " + (World.countries != null
                ? (World.countries.FirstOrDefault(c => c.id == targetId)?.name ?? targetId.ToString())
                : targetId.ToString());
        }
        /// <summary>
        /// Only the text before the first ':' is matched, so "war:12" still maps to the declare-war
        /// label. Both long and short action spellings are accepted. Unknown actions return the
        /// whole original string, suffix included.
        /// </summary>
        static string ActionLabel(string action) {
            if (string.IsNullOrEmpty(action)) return "维持方针";
            switch (action.Split(':')[0]) {
                case "DevelopEconomy": case "economy": return "经营灵脉";
                case "ReformGovernment": case "reform": return "整顿宗门";
                case "BuildMilitary": case "military": return "培养修士";
                case "PrepareForWar": case "prepare": return "集结备战";
                case "DiplomaticOutreach": case "outreach": return "外交接触";
                case "OfferAlliance": case "alliance": return "寻求结盟";
                case "DeclareWar": case "war": return "宣战";
                case "SeekPeace": case "peace": return "寻求和平";
                case "hold_policy": case "Hold": return "沿用方针";
                default: return action;
            }
        }
        void DrawSystem() {
            DrawAtlasDesktopSettings();
            GUILayout.Space(AtlasWindowGap);
            if (_snapshot != null && !string.IsNullOrWhiteSpace(_snapshot.lastError)) {
                AtlasTextLayout.Label("最近错误", _headingStyle);
                AtlasTextLayout.Label(_snapshot.lastError, _bodyStyle);
            }
        }
        /// <summary>
        /// Draws at fixed coordinates on the 1280-wide layout. While the snapshot is busy, the
        /// local message gets a "simulation processing" prefix.
        /// </summary>
        void DrawStatusBar() {
            DrawPanel(new Rect(20, 650, 1240, 54), Panel);
            string status = _snapshot != null && _snapshot.busy ? "推演处理中 · " + _localMessage : _localMessage;
            AtlasText.Label(new Rect(36, 661, 1200, 34), status, _bodyStyle);
        }
        /// <summary>
        /// Draws the modal for the pending _confirmation code: 1 regenerates the map, 2 imports the
        /// sample world, 5 imports the Chongzhen-era map, 3 switches sect and 4 switches memory.
        /// </summary>
        void DrawConfirmation() {
            // Escape cancels before anything is drawn and consumes the event, so no other control
            // sees that key.
            if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape) {
                _confirmation = 0;
                Event.current.Use();
                return;
            }
            var rect = new Rect((_atlasWidth - 620) * 0.5f, (_atlasHeight - 230) * 0.5f, 620, 230);
            DrawAtlasSurface(rect);
            string title = _confirmation == 1 ? "重新生成地图？"
                : _confirmation == 2 ? "导入示例世界"
                : _confirmation == 5 ? "导入崇祯时期地图"
                : _confirmation == 3 ? "切换宗门" : "切换记忆";
            // Codes 2 and 5 share the final default message about replacing the save.
            string message = _confirmation == 1 ? "当前世界将被替换。"
                : _confirmation == 3 ? "当前编辑有未保存的修改，切换后将丢失。"
                : _confirmation == 4 ? "当前记忆有未保存的修改，切换后将丢失。"
                : "这会替换当前存档，未保存草稿将丢失。新世界将保持暂停。";
            AtlasText.Label(new Rect(rect.x + 34, rect.y + 26, 540, 39), title, _headingStyle);
            AtlasText.Label(new Rect(rect.x + 34, rect.y + 76, 540, 72), message, _bodyStyle);
            if (DrawButton(new Rect(rect.x + 184, rect.y + 163, 145, 43), "取消"))
                _confirmation = 0;
            // Only world-replacing actions (1, 2, 5) gate the continue button. Code 1 also needs a
            // valid opening seed from TryAtlasOpeningSeed.
            var continuing = _confirmation == 1 || _confirmation == 2 || _confirmation == 5;
            bool wasEnabled = GUI.enabled;
            if (continuing) {
                GUI.enabled = wasEnabled && CanReplaceAtlasWorld() &&
                    (_confirmation != 1 || TryAtlasOpeningSeed(out _));
            }
            // _confirmation is copied and cleared before dispatch, so the dialog closes even when
            // the command fails.
            if (DrawButton(new Rect(rect.x + 352, rect.y + 163, 145, 43), _confirmation == 1 ? "重新生成" : "继续", true)) {
                int action = _confirmation;
                _confirmation = 0;
                if (action == 1) SubmitAtlasNewWorld();
                else if (action == 2)
                    Track(Send(new BridgeCommand { cmd = "importSample", path = _samplePath }), PendingKind.ReplaceWorld, 0);
                else if (action == 5)
                    Track(Send(new BridgeCommand { cmd = "importSample", path = _chongzhenSamplePath }), PendingKind.ReplaceWorld, 0);
                else if (action == 3) {
                    // Switching sect reopens the country pane at section 0 and clears keyboard
                    // focus so no text field keeps the old draft. It then asks the bridge to
                    // select the id stored earlier by SelectCountry.
                    OpenAtlasPane(AtlasPane.Country); SetAtlasWindowSection(AtlasPane.Country, 0); GUI.FocusControl(null);
                    Send(new BridgeCommand { cmd = "select", countryId = _pendingSelection });
                } else if (action == 4) ApplyMemorySelection(_pendingMemorySelection);
            }
            // Restores the GUI.enabled value captured before the gating, so later controls are not
            // left disabled.
            GUI.enabled = wasEnabled;
        }
        /// <summary>
        /// A world can be replaced only when AtlasNewWorldBlockReason gives no reason.
        /// </summary>
        bool CanReplaceAtlasWorld() { return string.IsNullOrEmpty(AtlasNewWorldBlockReason()); }
        void PaintMap(WorldData world) { _pendingMapWorld = world; }
        /// <summary>
        /// Prefers the animated position from _armyMotion, which is in cell units. It divides by
        /// the world size to get a 0–1 map point: x 50 on a width of 200 becomes 0.25. Otherwise it
        /// falls back to the capital cell of the army's province, or -1 when that province is not
        /// found.
        /// </summary>
        Vector2 ArmyScreenPosition(FieldArmyData army, Rect mapRect, WorldData world) {
            Vector2 position;
            if (_armyMotion.TryGetPosition(army.id, out position)) {
                return MapPointToScreen(new Vector2(position.x / world.width, position.y / world.height), mapRect);
            }
            var province = world.provinces == null ? null
                : Array.Find(world.provinces, p => p.id == army.currentProvinceId);
            return MapCellToScreen(province == null ? -1 : province.capitalCell, mapRect, world);
        }
        /// <summary>
        /// Skips malformed worlds whose cell array does not match width times height.
        /// </summary>
        void RenderMap(WorldData world) {
            if (world == null || world.cells == null || world.width <= 0 || world.height <= 0
                || world.cells.Length != world.width * world.height)
                return;
            // A new seed or size means a different map, so the view resets. Wallpaper mode keeps
            // its own view.
            if (!_wallpaperMode && (world.seed != _mapViewSeed || world.width != _mapViewWidth
                || world.height != _mapViewHeight)) {
                ResetMapView();
                _mapViewSeed = world.seed; _mapViewWidth = world.width; _mapViewHeight = world.height;
            }
            // On tab 2 with a history frame, highlighting follows the history country instead of
            // the live selection.
            var selectedCountryId = _tab == 2 && _historyFrame != null
                ? _historyCountryId : _selectedId;
            // Layer 3 is only kept for cultivation worlds outside tab 2. Every other case falls
            // back to layer 0.
            if (!world.isCultivation || _tab == 2)
                if (_mapLayer == 3) _mapLayer = 0;
            MapVisualRenderer.PrepareWorld(world, _mapLayer, selectedCountryId);
            _map = MapVisualRenderer.RenderViewport(
                CurrentMapView, _mapViewportWidth, _mapViewportHeight);
            _atlasMapWorldId = world.worldId; _atlasMapCultivation = world.isCultivation;
            // Clears the cached hit grid because it belonged to the previous render. HitCell then
            // uses direct cell math until the grid is filled again.
            _mapHitCells = null;
            UpdateCountryLabelAnchors(world);
        }
        /// <summary>
        /// Converts a screen point to a cell index, or returns -1 outside the map rect or for an
        /// empty world. It tries the scroll renderer first, then the viewport renderer, then grid
        /// math.
        /// </summary>
        int HitCell(Vector2 point, Rect mapRect, WorldData world) {
            if (world == null || world.width <= 0 || world.height <= 0 || !mapRect.Contains(point)) return -1;
            if (_atlasScrollPresentation)
                return CultivationAtlasRenderer.CellAt(new Vector2(
                    _mapView.x + (point.x - mapRect.x) / mapRect.width * _mapView.width,
                    _mapView.y + (point.y - mapRect.y) / mapRect.height * _mapView.height), world);
            if (MapVisualRenderer.HasWorldPresentation) {
                EnsureMapViewport(mapRect);
                return MapVisualRenderer.HitViewport(new Vector2(
                    (point.x - mapRect.x) / mapRect.width,
                    (point.y - mapRect.y) / mapRect.height), world);
            }
            // The point is first mapped into normalized view coordinates (facetX, facetY) across
            // the current map view.
            var view = CurrentMapView;
            float facetX = view.x + (point.x - mapRect.x) / mapRect.width * view.width;
            float facetY = view.y + (point.y - mapRect.y) / mapRect.height * view.height;
            // The cached hit grid is 1024×576. For facet (0.5, 0.25): hitX 512, hitY 144, index
            // 144*1024+512 = 147968.
            int hitX = Mathf.Clamp(Mathf.FloorToInt(facetX * 1024f), 0, 1023);
            int hitY = Mathf.Clamp(Mathf.FloorToInt(facetY * 576f), 0, 575);
            int index = hitY * 1024 + hitX;
            if (_mapHitCells != null && index < _mapHitCells.Length) return _mapHitCells[index];
            // Without a hit grid, the facet is scaled to the world grid and clamped to its edges.
            // For facet 0.5 on a width of 200, x is 100.
            int x = Mathf.Clamp(Mathf.FloorToInt(facetX * world.width), 0, world.width - 1);
            int y = Mathf.Clamp(Mathf.FloorToInt(facetY * world.height), 0, world.height - 1);
            return y * world.width + x;
        }
        /// <summary>
        /// Biome indices 1–8 map to fixed colours. Every other value, including 0 and negatives,
        /// falls back to Ocean.
        /// </summary>
        static Color BiomeColor(int biome) {
            switch (biome) {
                case 1: return new Color32(138, 177, 111, 255);
                case 2: return new Color32(73, 128, 100, 255);
                case 3: return new Color32(204, 174, 119, 255);
                case 4: return new Color32(167, 159, 101, 255);
                case 5: return new Color32(126, 147, 123, 255);
                case 6: return new Color32(128, 132, 137, 255);
                case 7: return new Color32(222, 231, 231, 255);
                case 8: return new Color32(79, 137, 120, 255);
                default: return Ocean;
            }
        }
        /// <summary>
        /// Copies the selected country into a fresh text-based draft. Doubles go through Number, so
        /// 12.5 becomes "12.5" and 3.0 becomes "3". The memory draft is reset only when requested.
        /// </summary>
        void LoadCountryDraft(bool resetMemory) {
            var country = SelectedCountry();
            if (country == null) return;
            _draftCountryId = country.id;
            _draft = new CountryDraft {
                name = country.name ?? "",
                sectDisposition = AtlasSectDisposition(country),
                sectPath = AtlasSectPath(country),
                customSetting = country.customSetting ?? "",
                population = country.population.ToString(CultureInfo.InvariantCulture),
                economy = Number(country.economy),
                stability = Number(country.stability),
                military = Number(country.military),
                technology = Number(country.technology),
                treasury = Number(country.treasury)
            };
            if (resetMemory) ResetMemoryDraft();
        }
        void ResetMemoryDraft() {
            // Bumping _memoryRevision changes the revision that later memory saves record through
            // Track.
            _selectedMemory = null; _memoryText = ""; _memoryEnabled = true; _memoryDirty = false; _memoryRevision++;
        }
        /// <summary>
        /// Re-reads the selected memory from the current country by id after world data changes. If
        /// the memory is gone, the memory draft resets. _memoryDirty is left untouched.
        /// </summary>
        void RefreshMemoryDraft() {
            if (_selectedMemory == null) return;
            var country = SelectedCountry();
            var current = country == null || country.memories == null ? null
                : country.memories.FirstOrDefault(memory => memory.id == _selectedMemory.id);
            if (current == null) { ResetMemoryDraft(); return; }
            _selectedMemory = current; _memoryText = current.text ?? ""; _memoryEnabled = current.enabled;
        }
        void SelectMemory(CountryMemoryData memory) {
            // Switching is refused while a memory save is pending, so the result cannot land on a
            // different selection.
            if (HasPending(PendingKind.Memory)) { _localMessage = "正在等待记忆保存结果，请稍后再切换。"; return; }
            if (_selectedMemory != null && _selectedMemory.id == memory.id) return;
            // Unsaved text is protected by parking the target and opening confirmation 4.
            // ApplyMemorySelection runs only after the user continues.
            if (_memoryDirty) { _pendingMemorySelection = memory; _confirmation = 4; return; }
            ApplyMemorySelection(memory);
        }
        void ApplyMemorySelection(CountryMemoryData memory) {
            if (memory == null) return;
            _selectedMemory = memory; _memoryText = memory.text ?? ""; _memoryEnabled = memory.enabled;
            _memoryDirty = false; _memoryRevision++;
        }
        static string Number(double number) { return number.ToString("0.##", CultureInfo.InvariantCulture); }
        CountryData SelectedCountry() {
            var world = World;
            return world != null && world.countries != null
                ? world.countries.FirstOrDefault(c => c.id == _selectedId) : null;
        }
        /// <summary>
        /// Counts countries flagged alive; a null country list counts as zero.
        /// </summary>
        static int LivingCount(WorldData world) {
            return world.countries == null ? 0 : world.countries.Count(c => c.isAlive);
        }
        /// <summary>
        /// While window changes are deferred, the call is queued with the same id and replayed
        /// later.
        /// </summary>
        void SelectCountry(int id) {
            if (AtlasDeferWindowChange) { _atlasWindowActions.Enqueue(() => SelectCountry(id)); return; }
            var world = World;
            var country = world == null ? null
                : world.countries?.FirstOrDefault(value => value != null && value.id == id);
            // Unknown ids are ignored, and selection is frozen on the history tab.
            if (country == null || _tab == 2) return;
            // Re-selecting the current country only reopens its pane and optionally refocuses the
            // map. No command is sent.
            if (id == _selectedId) {
                OpenAtlasPane(AtlasPane.Country); SetAtlasWindowSection(AtlasPane.Country, 0);
                if (_atlasEntityNavigation && !_atlasDiscardPrompt) FocusAtlasCountryLocation(country);
                return;
            }
            // Leaving the world editor requires CanLeaveAtlasDraft to allow discarding its draft.
            if (_atlasPane == AtlasPane.EditWorld && !CanLeaveAtlasDraft()) return;
            // Any pending country, memory or background save, or an open intervention request,
            // blocks the switch so responses are not applied to the wrong sect.
            if (HasPending(PendingKind.Country) || HasPending(PendingKind.Memory)
                || HasPending(PendingKind.Background) || !string.IsNullOrEmpty(_interventionRequestId)) {
                _localMessage = "正在等待保存结果，请稍后再切换宗门。";
                return;
            }
            // Dirty country or memory drafts defer the switch to confirmation 3.
            if (_draftDirty || _memoryDirty) { _pendingSelection = id; _confirmation = 3; return; }
            _tab = 0; OpenAtlasPane(AtlasPane.Country); SetAtlasWindowSection(AtlasPane.Country, 0);
            // Event.current is null outside OnGUI, and GUI.FocusControl is only called when it
            // exists.
            if (Event.current != null) GUI.FocusControl(null);
            Send(new BridgeCommand { cmd = "select", countryId = id });
            if (_atlasEntityNavigation && !_atlasDiscardPrompt) FocusAtlasCountryLocation(country);
        }
        void SetSpeed(int value) { Send(new BridgeCommand { cmd = "speed", value = value }); }
        void SaveCountry() {
            if (!CanSubmitEdit(PendingKind.Country)) return;
            long population; double economy, stability, military, technology, treasury;
            // All fields must parse before anything is sent. The name must be non-blank.
            // Disposition and path must be catalog-valid. Population must be a non-negative long.
            // The four stats must lie in 0–100 and treasury in -100 to 1,000,000, all inclusive.
            if (string.IsNullOrWhiteSpace(_draft.name)
                || !SectDispositionCatalog.IsValid(_draft.sectDisposition)
                || !SectPathCatalog.IsValid(_draft.sectPath)
                || !long.TryParse(_draft.population, NumberStyles.Integer, CultureInfo.InvariantCulture, out population)
                || population < 0 || !TryNumber(_draft.economy, 0, 100, out economy)
                || !TryNumber(_draft.stability, 0, 100, out stability)
                || !TryNumber(_draft.military, 0, 100, out military)
                || !TryNumber(_draft.technology, 0, 100, out technology)
                || !TryNumber(_draft.treasury, -100, 1000000, out treasury)) {
                _localMessage = "请填写有效名称，选择风格、道路并检查数值属性。";
                return;
            }
            // culture and religion carry the catalog display names alongside the raw enum values.
            // The request is tracked under the country revision current at submit time.
            Track(Send(new BridgeCommand {
                cmd = "editCountry", countryId = _selectedId, name = _draft.name.Trim(),
                sectDisposition = _draft.sectDisposition.ToString(),
                culture = SectDispositionCatalog.Name(_draft.sectDisposition),
                sectPath = _draft.sectPath.ToString(),
                religion = SectPathCatalog.Name(_draft.sectPath),
                customSetting = _draft.customSetting,
                population = population,
                economy = economy, stability = stability, military = military,
                technology = technology, treasury = treasury
            }), PendingKind.Country, _countryRevision);
        }
        void SaveBackground() {
            if (!CanSubmitEdit(PendingKind.Background)) return;
            Track(Send(new BridgeCommand {
                cmd = "saveBackground",
                background = _backgroundDraft
            }), PendingKind.Background, _backgroundRevision);
        }
        /// <summary>
        /// Parses with the invariant culture, so "12,5" fails and "12.5" passes. NaN and infinities
        /// are rejected, and both bounds count as valid: economy "100" passes, "100.01" fails.
        /// </summary>
        static bool TryNumber(string text, double min, double max, out double number) {
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number)
                && !double.IsNaN(number) && !double.IsInfinity(number) && number >= min && number <= max;
        }
        void SaveMemory(bool add) {
            if (!CanSubmitEdit(PendingKind.Memory)) return;
            string text = (_memoryText ?? "").Trim();
            // Length is counted in text elements, so a character built from several code points
            // counts once toward the 100 limit.
            if (text.Length == 0 || new StringInfo(text).LengthInTextElements > 100) {
                _localMessage = "记忆需为 1–100 字。"; return;
            }
            // Editing needs an existing selection. Adding sends an empty memory id.
            if (!add && _selectedMemory == null) { _localMessage = "请先选择一条记忆。"; return; }
            Track(Send(new BridgeCommand {
                cmd = add ? "addMemory" : "editMemory", countryId = _selectedId,
                memoryId = add ? "" : _selectedMemory.id, text = text, enabled = _memoryEnabled
            }), PendingKind.Memory, _memoryRevision);
        }
        void DeleteMemory() {
            if (!CanSubmitEdit(PendingKind.Memory)) return;
            if (_selectedMemory == null) { _localMessage = "请先选择一条记忆。"; return; }
            Track(Send(new BridgeCommand { cmd = "deleteMemory", countryId = _selectedId, memoryId = _selectedMemory.id }),
                PendingKind.Memory, _memoryRevision);
        }
        void Send(string command) { Send(new BridgeCommand { cmd = command }); }
        /// <summary>
        /// Scans every pending edit, so the cost grows with outstanding requests.
        /// </summary>
        bool HasPending(PendingKind kind) {
            return _pendingEdits.Values.Any(edit => edit.kind == kind);
        }
        /// <summary>
        /// Checks run in order: a pending save of the same kind, a busy simulation, then an
        /// unpaused or missing world. Each failure leaves the draft intact and only sets the
        /// message.
        /// </summary>
        bool CanSubmitEdit(PendingKind kind) {
            if (HasPending(kind)) { _localMessage = "正在等待保存结果，草稿已保留。"; return false; }
            if (_snapshot != null && _snapshot.busy) {
                _localMessage = "推演进行中，草稿已保留；完成后请重试保存。"; return false;
            }
            if (World == null || !World.isPaused) {
                _localMessage = "请等待世界暂停后再保存，草稿已保留。"; return false;
            }
            return true;
        }
        /// <summary>
        /// Send returns null on failure, so failed sends are never tracked. Entries are keyed by
        /// request id, and a repeated id overwrites the earlier entry. The current selection is
        /// stored with each entry.
        /// </summary>
        void Track(string requestId, PendingKind kind, int revision) {
            if (!string.IsNullOrEmpty(requestId)) {
                _pendingEdits[requestId] = new PendingEdit(kind, revision, _selectedId);
            }
        }
        /// <summary>
        /// Desktop failures never propagate. They become the local message, and also the request
        /// error whenever _atlasDesktopRequestApplied is set.
        /// </summary>
        void DesktopCommand(string name, bool value) {
            try { _desktop.SendCommand(name, value); }
            catch (Exception ex) {
                _localMessage = ex.Message;
                if (_atlasDesktopRequestApplied != null) _atlasDesktopRequestError = ex.Message;
            }
        }
        void DesktopCommand(string name, string deviceName) {
            try { _desktop.SendCommand(name, deviceName); }
            catch (Exception ex) {
                _localMessage = ex.Message;
                if (_atlasDesktopRequestApplied != null) _atlasDesktopRequestError = ex.Message;
            }
        }
        /// <summary>
        /// Converts every failure, including a stopped bridge, into a null return plus a message,
        /// so callers only need to test for null.
        /// </summary>
        string Send(BridgeCommand command) {
            try {
                if (_bridge == null || !_bridge.Running) throw new IOException("模拟服务未运行。");
                return _bridge.Send(command);
            } catch (Exception ex) { _localMessage = ex.Message; return null; }
        }
        void Field(string label, ref string value) {
            AtlasTextLayout.Label(label, _mutedStyle);
            var edited = GUILayout.TextField(value ?? "", _inputStyle, GUILayout.Height(34));
            // The field counts as edited only when the text actually changed. Each change marks
            // the country draft dirty and bumps its revision.
            if (edited != value) { value = edited; _draftDirty = true; _countryRevision++; }
        }
        bool DrawButton(Rect rect, string text, bool highlighted = false) {
            return AtlasText.Button(rect, text, highlighted ? _accentButtonStyle : _buttonStyle);
        }
        /// <summary>
        /// Tints the white texture by multiplying with the current GUI colour, then restores it so
        /// later drawing is unaffected.
        /// </summary>
        void DrawPanel(Rect rect, Color color) {
            var previous = GUI.color;
            GUI.color = previous * color;
            GUI.DrawTexture(rect, _white);
            GUI.color = previous;
        }
    }
}
