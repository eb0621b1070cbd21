/*
 * Implements part of the atlas UI: the sect path picker and validated country editor fields,
 * clickable entity links, map focusing, and the event bulletin bar. A link hands a selection
 * closure to NavigateAtlasEntity, which runs it with a navigation flag set, or queues it while
 * window changes are deferred. The TryAtlas…Location methods turn a country, army, region,
 * treasure or chronicle event into a map cell or normalized point, with fallbacks, and the Focus
 * methods pass that to a view animation plus a selection animation. Most of these paths do nothing
 * when `_tab` is 2 or no world is loaded.
 */
using System;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using WorldEvolution.Shared;

namespace WorldEvolution.Unity
{
    public sealed partial class WorldEvolutionGame : MonoBehaviour
    {
        /// <summary>
        /// Draws one button per entry in SectPathCatalog.Names and casts each index to SectPath, so
        /// the enum values must run 0..n-1 in the same order as Names. The selected path gets a
        /// check-mark prefix and the accent style, and the description below always follows the
        /// draft's current path.
        /// </summary>
        private void DrawAtlasSectRoadChoices(){
            AtlasTextLayout.Label("道路",_mutedStyle);
            GUILayout.BeginHorizontal();
            for(int i=0;i<SectPathCatalog.Names.Length;i++){
                SectPath p=(SectPath)i;
                bool on=_draft.sectPath==p;
                if(AtlasTextLayout.Button((on?"✓ ":"")+SectPathCatalog.Name(p),on?_accentButtonStyle:_buttonStyle,GUILayout.Height(34),GUILayout.ExpandWidth(true)))
                    SelectAtlasSectPath(p);
            }
            GUILayout.EndHorizontal();
            AtlasTextLayout.Label(SectPathCatalog.Description(_draft.sectPath),_mutedStyle);
        }
        /// <summary>
        /// A null country, or a stored string that SectPathCatalog cannot parse, falls back to
        /// SectPath.Immortal.
        /// </summary>
        private static SectPath AtlasSectPath(CountryData country){
            return country!=null&&SectPathCatalog.TryParse(country.sectPath,out SectPath p)?p:SectPath.Immortal;
        }
        private void SelectAtlasSectPath(SectPath value){
            // Invalid values and re-picking the current path return early, so `_draftDirty` and
            // `_countryRevision` change only on a real change.
            if(!SectPathCatalog.IsValid(value)||_draft.sectPath==value)return;
            _draft.sectPath=value;
            _draftDirty=true;
            _countryRevision++;
        }
        /// <summary>
        /// The error is recomputed from the edited value on every draw, so the message appears or
        /// clears as the user types.
        /// </summary>
        private void DrawAtlasCountryEditorField(string label,ref string value,AtlasCountryFieldKind kind){
            Field(label,ref value);
            string error=AtlasCountryFieldError(value,kind);
            if(error!=null)AtlasTextLayout.Label(error,_atlasCountryErrorStyle);
        }
        /// <summary>
        /// Returns null when valid, otherwise the message to show. Required only rejects null or
        /// blank text. Population must parse as an invariant-culture integer of at least 100, so
        /// "99" fails, and "1,000" fails because NumberStyles.Integer allows no group separators.
        /// Every other kind goes through TryNumber with a range.
        /// </summary>
        private static string AtlasCountryFieldError(string value,AtlasCountryFieldKind kind){
            if(kind==AtlasCountryFieldKind.Required)
                return string.IsNullOrWhiteSpace(value)?"此项不能为空。":null;
            if(kind==AtlasCountryFieldKind.Population){
                return long.TryParse(value,NumberStyles.Integer,CultureInfo.InvariantCulture,out long population)&&population>=100
                    ?null:"请输入至少 100 的整数。";
            }
            // Treasury uses -100..1000000; any other kind that reaches this point, such as Rating,
            // uses 0..100.
            double min=kind==AtlasCountryFieldKind.Treasury?-100:0;
            double max=kind==AtlasCountryFieldKind.Treasury?1000000:100;
            return TryNumber(value,min,max,out _)?null:
                (kind==AtlasCountryFieldKind.Treasury?"请输入 -100–1000000 的数值。":"请输入 0–100 的数值。");
        }
        /// <summary>
        /// Checks the draft in a fixed order and returns only the first failure's message, or null
        /// when every check passes: name, disposition, path, the four ratings, then treasury.
        /// </summary>
        private string AtlasCountryDraftError(){
            if(AtlasCountryFieldError(_draft.name,AtlasCountryFieldKind.Required)!=null)
                return "名称不能为空。";
            if(!SectDispositionCatalog.IsValid(_draft.sectDisposition))
                return "请选择有效的行事风格。";
            if(!SectPathCatalog.IsValid(_draft.sectPath))
                return "请选择仙道或魔道。";
            if(AtlasCountryFieldError(_draft.economy,AtlasCountryFieldKind.Rating)!=null)
                return "高级数值：经济须在 0–100 之间。";
            if(AtlasCountryFieldError(_draft.stability,AtlasCountryFieldKind.Rating)!=null)
                return "高级数值：稳定须在 0–100 之间。";
            if(AtlasCountryFieldError(_draft.military,AtlasCountryFieldKind.Rating)!=null)
                return "高级数值：战力须在 0–100 之间。";
            if(AtlasCountryFieldError(_draft.technology,AtlasCountryFieldKind.Rating)!=null)
                return "高级数值：传承须在 0–100 之间。";
            if(AtlasCountryFieldError(_draft.treasury,AtlasCountryFieldKind.Treasury)!=null)
                return "高级数值：灵石须在 -100–1000000 之间。";
            return null;
        }
        private void EnsureAtlasCountryEditorStyles(){
            // Only the error style is tested, but both styles are created together, so one null
            // check covers both. The name style clips instead of wrapping.
            if(_atlasCountryErrorStyle!=null)return;
            _atlasCountryErrorStyle=new GUIStyle(_mutedStyle);
            AtlasUiArtwork.SetLabelTextColor(_atlasCountryErrorStyle,AtlasWar);
            _atlasCountryNameStyle=new GUIStyle(_bodyStyle){
                wordWrap=false,
                clipping=TextClipping.Clip
            };
        }
        /// <summary>
        /// Runs `select` with `_atlasEntityNavigation` set, and the finally block restores the
        /// previous value even if `select` throws, so nested navigations unwind correctly.
        /// </summary>
        private void NavigateAtlasEntity(Action select){
            string worldId=World?.worldId;
            if(worldId==null)return;
            if(_tab==2)return;
            if(AtlasDeferWindowChange){
                // The queued retry captures the world id. It only navigates if the same world is
                // still loaded and `_tab` is not 2, and it calls back into this method, so
                // deferral is checked again.
                _atlasWindowActions.Enqueue(()=>{
                    if(World?.worldId==worldId&&_tab!=2)NavigateAtlasEntity(select);
                });
                return;
            }
            bool previous=_atlasEntityNavigation;
            _atlasEntityNavigation=true;
            try { select(); } finally { _atlasEntityNavigation=previous; }
        }
        /// <summary>
        /// Each wrapper only binds the id into a closure for NavigateAtlasEntity.
        /// </summary>
        private void NavigateAtlasCountry(int id){NavigateAtlasEntity(()=>SelectCountry(id));}        
        private void NavigateAtlasArmy(int id){NavigateAtlasEntity(()=>SelectAtlasArmy(id));}
        private void NavigateAtlasRegion(int id){NavigateAtlasEntity(()=>SelectAtlasRegion(id));}
        private void NavigateAtlasTreasure(int id){NavigateAtlasEntity(()=>SelectAtlasTreasure(id));}
        /// <summary>
        /// With a null `navigate`, the text is drawn as a plain label and the method returns false.
        /// Otherwise it draws a link-styled button with a trailing arrow and a default tooltip, and
        /// returns true only on the frame the click ran `navigate`.
        /// </summary>
        private bool AtlasEntityLink(string text,Action navigate,string tooltip=null)
        {
            if(navigate==null)
            {
                AtlasTextLayout.Label(text,_bodyStyle,GUILayout.MinWidth(0),GUILayout.ExpandWidth(true));
                return false;
            }
            // The link style is derived from `_bodyStyle` and rebuilt whenever `_bodyStyle` is
            // replaced by a different object, so the link keeps the current body settings.
            if(!ReferenceEquals(_atlasEntityLinkSource,_bodyStyle))
            {
                _atlasEntityLinkSource=_bodyStyle;
                _atlasEntityLinkStyle=AtlasClearControlBackground(new GUIStyle(_bodyStyle){
                    alignment=TextAnchor.MiddleLeft,wordWrap=true,
                    padding=new RectOffset(0,2,2,2)
                });
                SetAtlasArmyTextColor(_atlasEntityLinkStyle,AtlasGreen);
            }
            if(!AtlasTextLayout.Button(new GUIContent(text+" ›",tooltip??"查看详情并定位"),
                _atlasEntityLinkStyle,GUILayout.MinWidth(0),GUILayout.ExpandWidth(true)))return false;
            navigate();
            return true;
        }
        private void AtlasEntityLinkRow(string label,string value,Action navigate)
        {
            GUILayout.BeginHorizontal();
            // The fixed label width lines up values across consecutive dossier rows.
            AtlasTextLayout.Label(label,_mutedStyle,GUILayout.Width(AtlasDossierLabelWidth));
            GUILayout.Space(6);
            AtlasEntityLink(value,navigate);
            GUILayout.EndHorizontal();
        }
        /// <summary>
        /// A cell counts as valid only when the world has positive dimensions, a cells array
        /// exists, the index is in bounds, and the stored value there is non-negative. For example,
        /// index -1 or a cell holding -1 fails.
        /// </summary>
        private static bool AtlasValidMapCell(WorldData world,int cell)
        {
            return world!=null && world.width>0 && world.height>0 &&
                   world.cells!=null && cell>=0 && cell<world.cells.Length && world.cells[cell]>=0;
        }
        /// <summary>
        /// Accepts only finite points inside the unit square, edges included.
        /// </summary>
        private static bool AtlasValidMapPoint(Vector2 point)
        {
            return !float.IsNaN(point.x) && !float.IsNaN(point.y) && !float.IsInfinity(point.x) &&
                   !float.IsInfinity(point.y) && point.x>=0 && point.x<=1 && point.y>=0 && point.y<=1;
        }
        /// <summary>
        /// Tries, in order: the capital city's cell if that cell is still owned by the country;
        /// then the capital cell of the first owned province that is still owned; then the first
        /// cell in the array owned by the country. A dead country always returns false.
        /// </summary>
        private bool TryAtlasCountryLocation(CountryData country,out int cell)
        {
            cell=-1;
            WorldData world=World;
            if(_tab==2 || world==null || country==null || !country.isAlive || world.cells==null)return false;
            CityData capital=world.cities?.FirstOrDefault(city=>city!=null && city.id==country.capitalCityId);
            if(capital!=null && AtlasValidMapCell(world,capital.cellIndex) && world.cells[capital.cellIndex]==country.id)
            {
                cell=capital.cellIndex;return true;
            }
            ProvinceData fallback=world.provinces?.FirstOrDefault(region=>
                region!=null && region.countryId==country.id && AtlasValidMapCell(world,region.capitalCell) &&
                world.cells[region.capitalCell]==country.id);
            if(fallback!=null){cell=fallback.capitalCell;return true;}
            // This last resort is a linear scan over every cell.
            for(int i=0;i<world.cells.Length;i++)
                if(world.cells[i]==country.id){cell=i;return true;}
            return false;
        }
        /// <summary>
        /// When the army has a map position, the animated position from `_armyMotion` is preferred
        /// over the stored one. It is divided by the world size to normalize it; for example, mapX
        /// 50 on width 200 gives x 0.25. If the result falls outside the unit square, the army's
        /// current province capital is used instead.
        /// </summary>
        private bool TryAtlasArmyLocation(FieldArmyData person,out Vector2 point)
        {
            point=Vector2.zero;
            WorldData world=World;
            if(_tab==2 || world==null || person==null || person.isDead || world.width<=0 || world.height<=0)return false;
            if(person.hasMapPosition)
            {
                Vector2 displayed=new Vector2(person.mapX,person.mapY);
                if(_armyMotion.TryGetPosition(person.id,out Vector2 animated))displayed=animated;
                point=new Vector2(displayed.x/world.width,displayed.y/world.height);
                if(AtlasValidMapPoint(point))return true;
            }
            ProvinceData region=world.provinces?.FirstOrDefault(owned=>owned!=null && owned.id==person.currentProvinceId);
            if(region==null || !AtlasValidMapCell(world,region.capitalCell))return false;
            point=MapWorldGeometry.NormalizedCenter(world,region.capitalCell);
            return true;
        }
        private bool TryAtlasTreasureLocation(SpiritualTreasureData treasure,out Vector2 point)
        {
            point=Vector2.zero;
            WorldData world=World;
            if(_tab==2 || world==null || treasure==null)return false;
            // A held treasure is located through its holder army. A missing or dead holder
            // therefore returns false rather than falling back to the treasure's own cell.
            if(treasure.holderId>0)
            {
                FieldArmyData holder=world.armies?.FirstOrDefault(person=>person!=null && person.id==treasure.holderId);
                return TryAtlasArmyLocation(holder,out point);
            }
            int cell=treasure.cellIndex;
            // An invalid own cell falls back to the capital cell of the treasure's province; with
            // no such province, -1 makes the final check fail.
            if(!AtlasValidMapCell(world,cell))
            {
                ProvinceData region=world.provinces?.FirstOrDefault(owned=>owned!=null && owned.id==treasure.provinceId);
                cell=region?.capitalCell ?? -1;
            }
            if(!AtlasValidMapCell(world,cell))return false;
            point=MapWorldGeometry.NormalizedCenter(world,cell);
            return true;
        }
        /// <summary>
        /// Builds a square view of side min(current view width, 0.45) centred on the point.
        /// Cultivation worlds clamp it with ClampScrollView; other worlds keep it inside 0..1. For
        /// example, centre (0.1, 0.5) with size 0.45 requests x -0.125, which is clamped to 0. A
        /// positive `personId` animates an army selection; otherwise a non-negative `cell` animates
        /// a cell selection.
        /// </summary>
        private void FocusAtlasEntityPoint(Vector2 center,int cell=-1,int personId=0)
        {
            WorldData world=World;
            if(_tab==2 || world==null || AtlasMapIsLoading || _wallpaperMode || !AtlasValidMapPoint(center))return;
            float size=Mathf.Min(_mapView.width,.45f);
            Rect requested=new Rect(center.x-size*.5f,center.y-size*.5f,size,size);
            BeginAtlasMapViewMotion(
                world.isCultivation?ClampScrollView(requested):new Rect(
                    Mathf.Clamp(requested.x,0,1-size),Mathf.Clamp(requested.y,0,1-size),size,size),.22f);
            if(personId>0)BeginAtlasArmySelectionMotion(personId);
            else if(cell>=0)BeginAtlasCellSelectionMotion(cell);
            // Clears any pointer press or drag, so the new view is not immediately dragged by a
            // press that began before the focus.
            _mapPointerPressed=false;
            _mapDragButton=-1;
        }
        private void FocusAtlasCountryLocation(CountryData country)
        {
            if(TryAtlasCountryLocation(country,out int cell))
                FocusAtlasEntityPoint(MapWorldGeometry.NormalizedCenter(World,cell),cell);
        }
        private void FocusAtlasArmyLocation(FieldArmyData person)
        {
            if(TryAtlasArmyLocation(person,out Vector2 point))FocusAtlasEntityPoint(point,personId:person.id);
        }
        private void FocusAtlasRegionLocation(ProvinceData region)
        {
            WorldData world=World;
            if(_tab!=2 && region!=null && AtlasValidMapCell(world,region.capitalCell))
                FocusAtlasEntityPoint(MapWorldGeometry.NormalizedCenter(world,region.capitalCell),cell:region.capitalCell);
        }
        private void FocusAtlasTreasureLocation(SpiritualTreasureData treasure)
        {
            // Passing holderId makes a held treasure select its holder army; an unheld treasure
            // (id 0) selects the cell found under the point.
            if(TryAtlasTreasureLocation(treasure,out Vector2 point))
                FocusAtlasEntityPoint(point,MapWorldGeometry.CellAt(World,point),treasure.holderId);
        }
        private void DrawAtlasLocationButton(string label,bool available,Action locate,
            string unavailable="暂无有效地图位置")
        {
            // ANDing with the current GUI.enabled keeps the button disabled inside an already
            // disabled scope. The saved value is restored afterwards so later controls are
            // unaffected.
            bool interactive=GUI.enabled && available && _tab!=2 && !AtlasMapIsLoading && !_wallpaperMode;
            bool previousEnabled=GUI.enabled;
            GUI.enabled=interactive;
            if(AtlasTextLayout.Button(new GUIContent(label,available?"将地图移至此处":unavailable),
                _buttonStyle,GUILayout.Height(AtlasControlHeight)))locate();
            GUI.enabled=previousEnabled;
            if(!available)AtlasTextLayout.Label(unavailable,_mutedStyle);
        }
        private void DrawAtlasCountryLocation(CountryData country)
        {
            string subject=World!=null && World.isCultivation ? "宗门" : "国家";
            // Availability is recomputed on every draw. A dead country gets its own message
            // instead of the generic one, with the noun chosen by whether the world is a
            // cultivation world.
            DrawAtlasLocationButton("定位"+subject,TryAtlasCountryLocation(country,out int _),
                ()=>FocusAtlasCountryLocation(country),
                country!=null && !country.isAlive ? subject+"已灭亡，当前没有疆域位置。" : "暂无有效地图位置");
        }

        /// <summary>
        /// The desired width is the measured text width plus the date width plus 42 padding, or 440
        /// before there is an entry or styles. It is clamped to 360..600, capped at the atlas width
        /// minus 36 (never below 0), centred horizontally, and given a height of 38. For example,
        /// 300 + 80 + 42 = 422; on an atlas 400 wide that becomes 364, at x = 18.
        /// </summary>
        private Rect AtlasEventBulletinRect{get{MapEventBulletin.Entry current=_atlasEventBulletin.Current;float desired=440;if(current!=null&&_atlasEventBulletinTextStyle!=null)desired=_atlasEventBulletinTextStyle.CalcSize(new GUIContent(current.Text)).x+_atlasEventBulletinDateStyle.CalcSize(new GUIContent(current.DateText)).x+42;float width=Mathf.Min(Mathf.Clamp(desired,360,600),Mathf.Max(0,_atlasWidth-36));return new Rect((_atlasWidth-width)*.5f,AtlasWindowGap,width,38);}}
        /// <summary>
        /// The bulletin belongs on screen only over a loaded, non-wallpaper, non-preview map with
        /// no editing, menu, prompt or confirmation open.
        /// </summary>
        private bool AtlasEventBulletinContextVisible=>_atlasShowEventBulletin&&World!=null&&_map!=null&&!_wallpaperMode&&!_nativeMapPreview&&!AtlasMapIsLoading&&_tab!=2&&!AtlasMapEditing&&!AtlasNavigationEditing&&_atlasMenu==AtlasMenu.None&&!_atlasWallpaperSetupOpen&&!_atlasDiscardPrompt&&!_atlasDeleteMemoryPrompt&&_interventionConfirmation==null&&_confirmation==0;
        /// <summary>
        /// The bar counts as covered when any visible window or the visible log overlaps it. The
        /// single `_atlasPane` is checked only when the window list is empty.
        /// </summary>
        private bool AtlasEventBulletinOccluded{get{Rect bar=AtlasEventBulletinRect;foreach(AtlasWindowState w in _atlasWindows)if(AtlasWindowVisible(w.pane)&&AtlasWindowRect(w.pane).Overlaps(bar))return true;if(_atlasWindows.Count==0&&_atlasPane!=AtlasPane.None&&AtlasWindowVisible(_atlasPane)&&AtlasWindowRect(_atlasPane).Overlaps(bar))return true;return AtlasLogIsVisible&&AtlasLogRect.Overlaps(bar);}}
        private bool AtlasEventBulletinVisible=>AtlasEventBulletinContextVisible&&_atlasEventBulletin.Current!=null&&!AtlasEventBulletinOccluded;
        /// <summary>
        /// Losing focus drops hover and any pending press, so a release after refocusing cannot
        /// trigger a click.
        /// </summary>
        private void ResetAtlasEventBulletinOnFocus(bool focused){_atlasEventBulletinHasFocus=focused;if(focused)return;_atlasEventBulletinHovered=false;_atlasEventBulletinPressedEvent=null;_atlasEventBulletinPressedWorldId=null;}
        /// <summary>
        /// Feeds the live world's new events to the bulletin each frame. Followed sects and people
        /// raise an event's priority. The shown entry keeps its reading time while the bulletin
        /// cannot be seen, is hovered, or the window has lost focus.
        /// </summary>
        private void UpdateAtlasEventBulletin()
        {
            // Real time is used, so Time.timeScale does not affect the bulletin's reading timers.
            double now = Time.realtimeSinceStartup;
            _atlasEventBulletin.Synchronize(World,
                id => _atlasFollowedCountries.Contains(id), id => _cultFollowedPeople.Contains(id), now);
            // The shown entry's timer holds while it is hidden, covered, hovered or unfocused.
            bool frozen = !AtlasEventBulletinContextVisible || _atlasEventBulletinHovered || !_atlasEventBulletinHasFocus
                || (_atlasEventBulletin.Current != null && AtlasEventBulletinOccluded);
            _atlasEventBulletin.Update(now, frozen);
        }
        /// <summary>
        /// The styles are rebuilt when `_font` changes identity, and the date style is derived from
        /// the text style. A left press inside the bar, and not over a window, records the event
        /// and world id and consumes the event. A later left release clears the record and opens
        /// the chronicle event only if it lands inside the bar in the same world. The date takes at
        /// most 40% of the width, followed by a 1-pixel separator and the ellipsized text, with the
        /// full text in the tooltip.
        /// </summary>
        private void EnsureAtlasEventBulletinStyles(){if(_atlasEventBulletinTextStyle!=null&&ReferenceEquals(_atlasEventBulletinTextStyle.font,_font))return;_atlasEventBulletinTextStyle=new GUIStyle(_bodyStyle){fontSize=AtlasHeadingFontSize,alignment=TextAnchor.MiddleLeft,wordWrap=false,richText=false,clipping=TextClipping.Clip,padding=new RectOffset(),margin=new RectOffset()};_atlasEventBulletinDateStyle=new GUIStyle(_atlasEventBulletinTextStyle){fontSize=16};AtlasUiArtwork.SetLabelTextColor(_atlasEventBulletinTextStyle,AtlasInk);AtlasUiArtwork.SetLabelTextColor(_atlasEventBulletinDateStyle,AtlasMuted);}        private void DrawAtlasEventBulletin(){if(!AtlasEventBulletinVisible){_atlasEventBulletinHovered=false;_atlasEventBulletinPressedEvent=null;_atlasEventBulletinPressedWorldId=null;return;}EnsureAtlasEventBulletinStyles();Rect r=AtlasEventBulletinRect;Event e=Event.current;bool inside=GUI.enabled&&r.Contains(e.mousePosition)&&!AtlasWindowAt(e.mousePosition);_atlasEventBulletinHovered=inside;MapEventBulletin.Entry item=_atlasEventBulletin.Current;if(inside&&e.type==EventType.MouseDown&&e.button==0){_atlasEventBulletinPressedEvent=item.Event;_atlasEventBulletinPressedWorldId=World.worldId;_mapPointerPressed=false;_mapDragButton=-1;e.Use();}else if(e.type==EventType.MouseUp&&e.button==0&&_atlasEventBulletinPressedEvent!=null){WorldEventData pressed=_atlasEventBulletinPressedEvent;bool sameWorld=World!=null&&World.worldId==_atlasEventBulletinPressedWorldId;_atlasEventBulletinPressedEvent=null;_atlasEventBulletinPressedWorldId=null;if(inside&&sameWorld)SelectAtlasChronicleEvent(pressed);e.Use();}DrawAtlasSurface(r);if(inside)DrawPanel(new Rect(r.x+1,r.y+1,r.width-2,r.height-2),new Color(AtlasGreen.r,AtlasGreen.g,AtlasGreen.b,.065f));float dateWidth=Mathf.Min(_atlasEventBulletinDateStyle.CalcSize(new GUIContent(item.DateText)).x,r.width*.4f);Rect dateRect=new Rect(r.x+10,r.y+6,dateWidth,r.height-12);AtlasText.Label(dateRect,item.DateText,_atlasEventBulletinDateStyle);float separatorX=dateRect.xMax+8;DrawPanel(new Rect(separatorX,r.y+10,1,r.height-20),AtlasSoft);Rect textRect=new Rect(separatorX+9,r.y+6,Mathf.Max(0,r.xMax-separatorX-19),r.height-12);string text=EllipsizeAtlasLog(item.Text,textRect.width,_atlasEventBulletinTextStyle);DrawAtlasEventLabel(textRect,text,item.Event,_atlasEventBulletinTextStyle,item.Text+"\n点击查看纪事详情");}
        /// <summary>
        /// Prefers the event's province capital. A country's capital city is used only when no cell
        /// was found and the event names neither a province nor a cultivator. Success needs the
        /// cell to be within the cells array.
        /// </summary>
        private bool TryAtlasChronicleEventLocation(WorldEventData item,out int cell,out string label)
        {
            cell=-1;label="";
            WorldData world=World;
            if(world==null||item==null||_tab==2||world.cells==null)return false;
            if(item.provinceId>0&&world.provinces!=null)
            {
                ProvinceData region=System.Array.Find(world.provinces,p=>p!=null&&p.id==item.provinceId);
                if(region!=null){cell=region.capitalCell;label="查看事发地";}
            }
            if(cell<0&&item.provinceId==0&&item.cultivatorId==0&&world.countries!=null&&world.cities!=null)
            {
                CountryData country=System.Array.Find(world.countries,c=>c!=null&&c.id==item.countryId);
                CityData city=country==null?null:System.Array.Find(world.cities,c=>c!=null&&c.id==country.capitalCityId);
                if(city!=null){cell=city.cellIndex;label="查看宗门位置";}
            }
            return cell>=0&&cell<world.cells.Length;
        }
        private void FocusAtlasChronicleEventLocation(WorldEventData item)
        {
            if(!TryAtlasChronicleEventLocation(item,out int cell,out string _))return;
            Vector2 center=MapWorldGeometry.NormalizedCenter(World,cell);
            // This view side is capped at 0.65, wider than the 0.45 that entity focusing uses.
            float size=Mathf.Min(_mapView.width,.65f);
            Rect requested=new Rect(center.x-size*.5f,center.y-size*.5f,size,size);
            BeginAtlasMapViewMotion(
                World.isCultivation?ClampScrollView(requested):new Rect(
                    Mathf.Clamp(requested.x,0,1-size),Mathf.Clamp(requested.y,0,1-size),size,size),.22f);
            BeginAtlasCellSelectionMotion(cell);
            _mapPointerPressed=false;_mapDragButton=-1;
            if(item.provinceId>0)_selectedProvinceId=item.provinceId;
            // Closing the chronicle event window is queued with the other deferred window actions
            // rather than done directly.
            _atlasWindowActions.Enqueue(()=>RemoveAtlasWindow(AtlasPane.ChronicleEvent));
        }
        /// <summary>
        /// History counts as loading while any of the read, pause or resume request ids is
        /// non-empty.
        /// </summary>
        private bool AtlasHistoryLoading=>!string.IsNullOrEmpty(_atlasHistoryReadId)||
            !string.IsNullOrEmpty(_atlasHistoryPauseId)||!string.IsNullOrEmpty(_atlasHistoryResumeId);
    }
}
