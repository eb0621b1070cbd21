/*
 * Draws the atlas bottom navigation bar and the floating menu windows (speed, layers, more) that
 * open above it. The bar shows the world date and run state, a pause/resume button, a speed cycler
 * and toolbar destinations that toggle panes; pane and menu toggles are queued on
 * _atlasWindowActions while AtlasDeferWindowChange is set, and most first try to leave map
 * editing. Menu windows start from positions read once from PlayerPrefs and cached in
 * _atlasNavigationPositions, are clamped to the screen, and can be dragged by their header unless
 * pinned. Position and pin state are written back on drag release or pin toggle. DrawAtlasMenu
 * draws fading closing menus in presentation-only mode, then the live menus held in
 * _atlasNavigationMotion, each as its own GUI.Window.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using System.Linq;

namespace WorldEvolution.Unity {
    public sealed partial class WorldEvolutionGame {
        private void DrawAtlasBottomBar() {
            EnsureAtlasNavigationStyles();
            var bar=AtlasBottomRect;DrawAtlasSurface(bar);
            // starting covers the gap after the bridge is running but before the first snapshot or
            // world has arrived.
            var data=World;bool busy=_snapshot!=null&&_snapshot.busy;bool starting=data==null&&_snapshot==null&&_bridge!=null&&_bridge.Running;
            // The state text is chosen by precedence: starting or map loading first, then no
            // world, then busy, then paused versus evolving. A busy world that is already paused
            // gets the pause-after-completion label, because the current step still finishes.
            string date=starting?"正在载入世界":data==null?"尚无世界":DisplayDate(data,true),state=starting||AtlasMapIsLoading?"载入中":data==null?"点击生成地图":busy?(data.isPaused?"完成后暂停":"推演中"):data.isPaused?"已暂停":"演化中";
            var dateRect=AtlasNavigationDateRect;
            AtlasText.Label(new Rect(dateRect.x,dateRect.y,dateRect.width,22),date,_atlasNavigationSmall);
            AtlasText.Label(new Rect(dateRect.x,dateRect.y+21,dateRect.width,20),state,_atlasNavigationSmall);
            // The incoming GUI.enabled is kept so each button group can narrow it and later
            // restore it.
            bool enabled=GUI.enabled,running=_bridge!=null&&_bridge.Running;
            // Pausing is allowed whenever the world is running; resuming additionally needs
            // AtlasNavigationCanAdvance. The click sends "start" when paused and "pause"
            // otherwise, and the accent style marks the resume case.
            GUI.enabled=enabled&&running&&!AtlasMapIsLoading&&data!=null&&(!data.isPaused||AtlasNavigationCanAdvance);
            if(AtlasText.Button(AtlasBottomButtonRect(0),new GUIContent(data!=null&&!data.isPaused?"暂停游戏":"继续游戏",AtlasNavigationEditing?"完成或关闭编辑后继续演化":busy?"当前推演完成后暂停":"空格：暂停 / 继续"),data!=null&&data.isPaused?_accentButtonStyle:_atlasNavigationButton))Send(data.isPaused?"start":"pause");
            GUI.enabled=enabled&&running;int speed=_snapshot==null?1:_snapshot.speed;
            // The next speed is the entry after the current one, wrapping with the modulo. With a
            // four-entry array, a speed at index 3 gives (3+1)%4=0. A speed missing from the array
            // gives IndexOf -1, so the first entry is chosen.
            if(AtlasText.Button(AtlasBottomButtonRect(1),new GUIContent(speed+"倍速","演化速度：点击切换 1× → 2× → 4× → 8×"),_atlasNavigationButton))SetSpeed(AtlasNavigationSpeeds[(Array.IndexOf(AtlasNavigationSpeeds,speed)+1)%AtlasNavigationSpeeds.Length]);
            GUI.enabled=enabled;
            var mapBoundary=AtlasBottomButtonRect(2);
            AtlasDivider(mapBoundary.x-4,mapBoundary.y+6,mapBoundary.height-AtlasWindowGap);
            if(DrawAtlasToolbarDestination(2,"生成地图","创建新的地图与宗门",IsAtlasWindowOpen(AtlasPane.NewWorld)))ToggleAtlasPrimaryPane(AtlasPane.NewWorld);
            if(DrawAtlasToolbarDestination(3,"世界概览","查看世界概况，以及宗门、修士、灵境和灵宝名录",IsAtlasWindowOpen(AtlasPane.World)))ToggleAtlasPrimaryPane(AtlasPane.World);
            if(DrawAtlasToolbarDestination(4,"世界纪事","查看历年事件，并回看历史地图",IsAtlasWindowOpen(AtlasPane.Chronicle)))ToggleAtlasPrimaryPane(AtlasPane.Chronicle);
            // Intervention needs a cultivation world and _tab not equal to 2. The button shows as
            // selected while either the Cultivation or the Intervene window is open, but a click
            // closes only Cultivation; otherwise it opens for the current selection.
            GUI.enabled=enabled&&data!=null&&data.isCultivation&&_tab!=2;
            if(DrawAtlasToolbarDestination(5,"天道干预","修改修士、灵境和宗门，主动干预世界演化",IsAtlasWindowOpen(AtlasPane.Cultivation)||IsAtlasWindowOpen(AtlasPane.Intervene))){
                if(IsAtlasWindowOpen(AtlasPane.Cultivation))CloseAtlasWindow(AtlasPane.Cultivation);else OpenCultivationForSelection();
            }
            GUI.enabled=enabled;
            var editBoundary=AtlasBottomButtonRect(6);
            // The divider before button 6 is drawn only when it shares a row with button 2. When
            // the bar wraps to 6 columns, index 6 moves to row 1 while index 2 stays on row 0, so
            // their y values differ.
            if(Mathf.Approximately(editBoundary.y,mapBoundary.y))AtlasDivider(editBoundary.x-4,editBoundary.y+6,editBoundary.height-AtlasWindowGap);
            GUI.enabled=enabled&&!AtlasMapIsLoading&&data!=null&&_tab!=2;
            if(DrawAtlasToolbarDestination(6,"地图编辑","编辑地形、区划、宗门归属与地图标注",IsAtlasWindowOpen(AtlasPane.MapEdit))){
                if(IsAtlasWindowOpen(AtlasPane.MapEdit))CloseAtlasWindow(AtlasPane.MapEdit);else OpenAtlasMapEdit();
            }
            GUI.enabled=enabled;
            if(DrawAtlasToolbarDestination(7,"地图外观","调整地图模式与可见要素",IsAtlasWindowOpen(AtlasPane.Appearance)))ToggleAtlasPrimaryPane(AtlasPane.Appearance);
            if(DrawAtlasToolbarDestination(8,"统计信息","按修士数量、疆域、灵境、战力和灵石查看宗门排名",IsAtlasWindowOpen(AtlasPane.Statistics)))ToggleAtlasPrimaryPane(AtlasPane.Statistics);
            var wallpaperBoundary=AtlasBottomButtonRect(9);
            AtlasDivider(wallpaperBoundary.x-4,wallpaperBoundary.y+6,wallpaperBoundary.height-AtlasWindowGap);
            // Wallpaper and the menu use their own state flags rather than atlas pane windows.
            if(DrawAtlasToolbarDestination(9,"设为壁纸","将当前世界显示在桌面",_atlasWallpaperSetupOpen))ToggleAtlasWallpaperPrimary();
            if(DrawAtlasToolbarDestination(10,"菜单选项","设置、操作帮助与高级工具",_atlasMenu==AtlasMenu.More))ToggleAtlasMenu(AtlasMenu.More);
        }
        /// <summary>
        /// The control name is unique per index so keyboard focus can be detected. The draw
        /// callback paints the selected-tab artwork as a hover cue on unselected, enabled buttons
        /// under the pointer or focused, but not in presentation-only mode. A selected button gets
        /// a 2 px green underline inset 10 px on each side.
        /// </summary>
        private bool DrawAtlasToolbarDestination(int index,string label,string tooltip,bool selected){
            var rect=AtlasBottomButtonRect(index);string controlName="AtlasToolbar."+index;GUI.SetNextControlName(controlName);
            bool result=AtlasText.Button(rect,new GUIContent(label,tooltip),selected?_atlasNavigationAccent:_atlasNavigationQuietButton,drawRect=>{
                if(!selected&&GUI.enabled&&!AtlasUiMotionControls.PresentationOnly&&(rect.Contains(Event.current.mousePosition)||GUI.GetNameOfFocusedControl()==controlName))AtlasUiArtwork.DrawSliced(drawRect,AtlasUiArtwork.SelectedTab,AtlasUiArtwork.BorderFor(AtlasUiArtwork.SelectedTab),13);
            });
            if(selected)DrawPanel(new Rect(rect.x+10,rect.yMax-2,rect.width-20,2),AtlasGreen);
            return result;
        }
        /// <summary>
        /// Wraps when the usable width is below 24 + date width + 852. For example, at _atlasWidth
        /// 1000 with a larger maximum, the usable width is 964 and the date width is 144, so the
        /// threshold is 1020 and the bar wraps.
        /// </summary>
        private bool AtlasNavigationWraps=>Mathf.Min(AtlasNavigationMaximumWidth,_atlasWidth-36)<24+AtlasNavigationDateWidth+792+60;
        /// <summary>
        /// The date column narrows to 116 when the usable width is under 760.
        /// </summary>
        private float AtlasNavigationDateWidth=>Mathf.Min(AtlasNavigationMaximumWidth,_atlasWidth-36)<760?116f:144f;
        private Rect AtlasNavigationDateRect {get{var bar=AtlasBottomRect;return new Rect(bar.x+14,bar.center.y-20,AtlasNavigationDateWidth-10,41);}}
        private void ToggleAtlasWallpaperPrimary(){
            // While window changes are deferred, the toggle is re-queued and runs later instead of
            // during the current pass.
            if(AtlasDeferWindowChange){_atlasWindowActions.Enqueue(ToggleAtlasWallpaperPrimary);return;}
            if(_atlasWallpaperSetupOpen)CloseAtlasWallpaperSetup();else OpenAtlasWallpaperSetup();
        }
        private void ToggleAtlasPrimaryPane(AtlasPane pane){
            if(AtlasDeferWindowChange){_atlasWindowActions.Enqueue(()=>ToggleAtlasPrimaryPane(pane));return;}
            // Any pane other than MapEdit first asks to leave map editing; if that is refused, the
            // toggle is abandoned.
            if(pane!=AtlasPane.MapEdit&&!TryLeaveAtlasMapEdit())return;
            if(IsAtlasWindowOpen(pane))CloseAtlasWindow(pane);else OpenAtlasPane(pane);
        }
        private Rect AtlasBottomButtonRect(int index){
            // Indices are clamped to 10, the index of the menu button at the end of the bar.
            var bar=AtlasBottomRect;index=Mathf.Clamp(index,0,10);
            // rows is a ceiling division. When wrapping with 11 buttons, rows=(11+5)/6=2, and
            // index 8 lands at row 1, column 2.
            int columns=AtlasNavigationWraps?6:AtlasNavigationButtonCount,row=index/columns,column=index%columns,rows=(AtlasNavigationButtonCount+columns-1)/columns;
            // Each button gets an equal share of the bar width left after 24 px of padding, the
            // date column and 6 px gaps between columns.
            float width=(bar.width-24-AtlasNavigationDateWidth-(columns-1)*6f)/columns;
            // Centres the block of rows vertically; rows are then stacked 38 px apart.
            float y=bar.y+(bar.height-(rows*AtlasPrimaryControlHeight)-((rows-1)*6f))*0.5f;
            return new Rect(bar.x+AtlasWindowGap+AtlasNavigationDateWidth+column*(width+6f),y+row*38,width,AtlasPrimaryControlHeight);
        }
        private Rect AtlasMenuRect(){
            var root=AtlasNavigationRootRect();
            // With paired menus, the hit area is the union of the root window and the layers child
            // window.
            if(!AtlasNavigationHasPairedMenus)return root;
            var child=AtlasNavigationCurrentLayersRect();
            return Rect.MinMaxRect(Mathf.Min(root.xMin,child.xMin),Mathf.Min(root.yMin,child.yMin),Mathf.Max(root.xMax,child.xMax),Mathf.Max(root.yMax,child.yMax));
        }
        private Rect AtlasNavigationRootRect(){
            // The unanimated base rect is stored in the motion state before the animation offset
            // is applied, so motion is measured from the current resting place.
            SyncAtlasNavigationMotion();var basePosition=AtlasNavigationBaseRootRect();
            if(_atlasNavigationMotion.TryGetValue(AtlasNavigationRoot,out var state))state.rect=basePosition;
            return ApplyAtlasNavigationMotion(AtlasNavigationRoot,basePosition);
        }
        private Rect AtlasNavigationBaseRootRect(){
            var menu=AtlasNavigationRoot;if(menu==AtlasMenu.None)return default;
            // Speed windows are 260 wide and others 284, capped at _atlasWidth-36. Height depends
            // on the menu kind, capped at _atlasHeight-112.
            float width=Mathf.Min(menu==AtlasMenu.Speed?260f:284f,_atlasWidth-36),height=Mathf.Min(menu==AtlasMenu.Layers?AtlasMapDisplayHeight:menu==AtlasMenu.Speed?132f:AtlasNavigationMoreHeight,_atlasHeight-112);
            // On first use, the saved position is read, defaulting to right-aligned with the bar
            // and 10 px above it. The pin flag is loaded at the same time, and later calls use the
            // cache.
            if(!_atlasNavigationPositions.TryGetValue(menu,out var position)){
                var prefix="WorldEvolution.Menu."+menu;
                position=new Vector2(PlayerPrefs.GetFloat(prefix+".x",AtlasBottomRect.xMax-width),PlayerPrefs.GetFloat(prefix+".y",AtlasBottomRect.y-height-10));
                _atlasNavigationPositions[menu]=position;if(PlayerPrefs.GetInt(prefix+".pinned",0)!=0)_atlasNavigationPins.Add(menu);
            }
            // With a paired layers child placed 296 px to the left, a minimum x of 314 keeps the
            // child at 314-296=18, the same margin a lone menu gets.
            float minimumX=AtlasNavigationHasPairedMenus?314f:18f;
            // The Max calls keep each upper bound from dropping below its lower bound on small
            // screens, so Clamp stays valid.
            position.x=Mathf.Clamp(position.x,minimumX,Mathf.Max(minimumX,_atlasWidth-width-18));position.y=Mathf.Clamp(position.y,16,Mathf.Max(16,AtlasBottomRect.y-height-10));
            return new Rect(position.x,position.y,width,height);
        }
        /// <summary>
        /// Three base rows, plus the advanced rows when expanded: two in the editor (log and
        /// preview), one otherwise. With advanced off and a gap of 4, the height is 72+102+8+10 =
        /// 192 plus AtlasWindowGap.
        /// </summary>
        private float AtlasNavigationMoreHeight {get{int rows=3+(_atlasNavigationAdvanced?(Application.isEditor?2:1):0);float gap=_atlasNavigationRow==null?4f:Mathf.Max(_atlasNavigationRow.margin.top,_atlasNavigationRow.margin.bottom);return 72f+rows*34f+Mathf.Max(0,rows-1)*gap+10+AtlasWindowGap;}}
        private Rect AtlasNavigationLayersRect(Rect root){
            float height=Mathf.Min(AtlasMapDisplayHeight,_atlasHeight-112);
            // The child sits 12 px left of the root, bottom-aligned with it, with its top clamped
            // to 16.
            return new Rect(root.x-296f,Mathf.Max(16,root.yMax-height),284f,height);
        }
        private Rect AtlasNavigationCurrentLayersRect(){
            SyncAtlasNavigationMotion();
            return ApplyAtlasNavigationMotion(AtlasMenu.Layers,AtlasNavigationLayersRect(AtlasNavigationBaseRootRect()));
        }
        private bool IsAtlasNavigationOverlayAt(Vector2 point){
            if(_atlasMenu==AtlasMenu.None)return false;
            // While a drag is in progress the overlay claims every point, so the map beneath never
            // sees the pointer.
            if(_atlasNavigationDragging!=AtlasMenu.None)return true;
            var root=AtlasNavigationRootRect();
            if(!root.Contains(point))return AtlasNavigationHasPairedMenus&&AtlasNavigationCurrentLayersRect().Contains(point);
            return true;
        }
        private void HandleAtlasNavigationInput(){
            var e=Event.current;
            // A closed menu, disabled GUI or pending confirmation cancels any drag in progress.
            if(_atlasMenu==AtlasMenu.None||!GUI.enabled||_confirmation!=0){_atlasNavigationDragging=AtlasMenu.None;return;}
            if(_atlasNavigationDragging!=AtlasMenu.None){
                // The raw pointer position is stored first, then replaced with the clamped root
                // position, so the cached value never leaves the allowed area.
                if(e.type==EventType.MouseDrag&&e.button==0){_atlasNavigationPositions[_atlasNavigationDragging]=e.mousePosition-_atlasNavigationDragOffset;_atlasNavigationPositions[_atlasNavigationDragging]=AtlasNavigationRootRect().position;e.Use();return;}
                // Positions are persisted only on release, not on every drag event.
                if(e.type==EventType.MouseUp&&e.button==0){SaveAtlasNavigationPosition(_atlasNavigationDragging);_atlasNavigationDragging=AtlasMenu.None;e.Use();}
                return;
            }
            // The drag handle is the header strip minus its right 112 px, where the pin and close
            // buttons sit.
            var root=AtlasNavigationRootRect();var handle=new Rect(root.x+8,root.y+4,root.width-112,43);
            bool handleAtPointer=handle.Contains(e.mousePosition);
            if(AtlasNavigationHasPairedMenus){var layers=AtlasNavigationCurrentLayersRect();handleAtPointer|=new Rect(layers.x+8,layers.y+4,layers.width-112,43).Contains(e.mousePosition);}
            if(e.type==EventType.MouseDown&&e.button==0&&handleAtPointer){
                // Motion is settled before dragging so the drag starts from the resting rect.
                // Pinned menus do not drag, but the press is still consumed and map pointer state
                // cleared, so the map does not start its own drag.
                if(!_atlasNavigationPins.Contains(AtlasNavigationRoot)){SettleAtlasNavigationMotion();_atlasNavigationDragging=AtlasNavigationRoot;_atlasNavigationDragOffset=e.mousePosition-root.position;}
                _mapPointerPressed=false;_mapDragButton=-1;GUI.FocusControl(null);e.Use();
            }
        }
        private void SaveAtlasNavigationPosition(AtlasMenu menu){
            var prefix="WorldEvolution.Menu."+menu;
            if(_atlasNavigationPositions.TryGetValue(menu,out var position)){PlayerPrefs.SetFloat(prefix+".x",position.x);PlayerPrefs.SetFloat(prefix+".y",position.y);}
            PlayerPrefs.SetInt(prefix+".pinned",_atlasNavigationPins.Contains(menu)?1:0);
        }
        private bool DrawAtlasNavigationFrame(Rect r,string title,bool layerChild=false){
            DrawAtlasSurface(r);AtlasText.Label(new Rect(r.x+14,r.y+10,r.width-120,AtlasPrimaryControlHeight),title,_headingStyle);
            var menu=AtlasNavigationRoot;bool pinned=_atlasNavigationPins.Contains(menu);
            // Toggling the pin also stores and saves the current clamped position together with
            // the new pin flag.
            if(AtlasText.Button(new Rect(r.xMax-98,r.y+11,47,AtlasControlHeight),pinned?"已固":"固定",pinned?_atlasNavigationAccent:_atlasNavigationButton)){if(pinned)_atlasNavigationPins.Remove(menu);else _atlasNavigationPins.Add(menu);_atlasNavigationPositions[menu]=AtlasNavigationRootRect().position;SaveAtlasNavigationPosition(menu);}
            // Closing a layers child returns to the More menu, otherwise closes all menus;
            // returning false tells the caller to skip drawing its contents.
            if(AtlasText.Button(new Rect(r.xMax-43,r.y+11,AtlasControlHeight,AtlasControlHeight),"×",_atlasNavigationButton)){_atlasMenu=layerChild?AtlasMenu.More:AtlasMenu.None;_atlasLayersFromMore=false;_atlasNavigationDragging=AtlasMenu.None;return false;}
            DrawPanel(new Rect(r.x+AtlasWindowGap,r.y+51,r.width-24,1),AtlasSoft);return true;
        }
        private void DrawAtlasMenu(){
            EnsureAtlasNavigationStyles();
            SyncAtlasNavigationMotion();
            if(Event.current.type==EventType.Repaint||Event.current.type==EventType.Layout){
                // Closing menus are drawn only on Layout and Repaint, shifted by their transition
                // offset. ToArray copies the collection before iterating.
                foreach(var state in _atlasClosingMenus.ToArray()){
                    var rect=state.rect;rect.y+=state.transition.Offset;
                    DrawAtlasNavigationMotionWindow(state,rect,true);
                }
            }
            foreach(var state in _atlasNavigationMotion.Values.ToArray()){
                // Live windows recompute their base rect every frame so they follow screen size
                // and cached positions.
                var basePosition=state.child?AtlasNavigationLayersRect(AtlasNavigationBaseRootRect()):AtlasNavigationBaseRootRect();
                state.rect=basePosition;
                DrawAtlasNavigationMotionWindow(state,ApplyAtlasNavigationMotion(state.menu,basePosition),false);
            }
        }
        private void DrawAtlasNavigationMotionWindow(AtlasNavigationMotion state,Rect rect,bool closing){
            // Each menu kind gets the window id 9500 plus its enum value.
            GUI.Window(9500+(int)state.menu,rect,id=>{
                var oldColor=GUI.color;var oldMenu=_atlasMenu;var oldLayers=_atlasLayersFromMore;var oldPresentationOnly=AtlasUiMotionControls.PresentationOnly;var oldScope=AtlasUiMotionControls.Scope;
                // A closing window temporarily sets the menu state it had while open so its
                // contents draw unchanged. The finally block restores all borrowed state even if
                // drawing throws.
                if(closing){_atlasMenu=state.menu;_atlasLayersFromMore=state.child;}
                AtlasUiMotionControls.PresentationOnly=closing;AtlasUiMotionControls.Scope=9500+(int)state.menu;
                // The transition alpha fades the whole window by scaling GUI.color.
                GUI.color=oldColor*new Color(1,1,1,state.transition.Alpha);
                var local=new Rect(0,0,rect.width,rect.height);
                try{if(state.menu==AtlasMenu.Layers)DrawAtlasNavigationLayers(local,state.child);else if(state.menu==AtlasMenu.Speed)DrawAtlasNavigationSpeed(local);else if(state.menu==AtlasMenu.More)DrawAtlasNavigationMore(local);}
                finally{GUI.color=oldColor;AtlasUiMotionControls.PresentationOnly=oldPresentationOnly;AtlasUiMotionControls.Scope=oldScope;if(closing){_atlasMenu=oldMenu;_atlasLayersFromMore=oldLayers;}}
            },GUIContent.none,GUIStyle.none);
            // Only live windows are raised, so they stay above fading ones.
            if(!closing)GUI.BringWindowToFront(9500+(int)state.menu);
        }
        private void DrawAtlasNavigationMore(Rect r){
            if(!DrawAtlasNavigationFrame(r,"菜单选项"))return;
            GUILayout.BeginArea(new Rect(r.x+AtlasWindowGap,r.y+60,r.width-24,r.height-72));
            _atlasNavigationMoreScroll=GUILayout.BeginScrollView(_atlasNavigationMoreScroll,false,false);
            if(AtlasNavigationRow("设置"))OpenAtlasPane(AtlasPane.Settings);
            // Help and the run log close the menu after acting, while Settings leaves it open.
            if(AtlasNavigationRow("操作帮助")){ShowAtlasOperationHelp();_atlasMenu=AtlasMenu.None;}
            // advanced is read before its toggle row, so a click changes the listed rows only from
            // the next frame on.
            bool enabled=GUI.enabled;GUILayout.Space(10);bool advanced=_atlasNavigationAdvanced;
            if(AtlasNavigationRow(advanced?"高级工具  ▲":"高级工具  ▼"))_atlasNavigationAdvanced=!advanced;
            if(advanced){
                if(AtlasNavigationRow(_atlasLogVisible?"收起运行日志":"运行日志")){_atlasLogVisible=!_atlasLogVisible;_atlasMenu=AtlasMenu.None;}
                // The native preview row exists only in the editor and is disabled while editing.
                GUI.enabled=enabled&&!AtlasNavigationEditing;if(Application.isEditor&&AtlasNavigationRow("Mapgen4 原版预览"))EnterNativeMapPreview();GUI.enabled=enabled;
            }
            GUILayout.EndScrollView();GUILayout.EndArea();
        }
        private bool AtlasNavigationRow(string text,bool selected=false){return AtlasTextLayout.Button(text,selected?_atlasNavigationSelectedRow:_atlasNavigationRow,GUILayout.Height(34));}
        private void DrawAtlasNavigationLayers(Rect r,bool child){
            if(!DrawAtlasNavigationFrame(r,"地图显示",child))return;
            // When the layers menu was opened from More but is not drawn as a child, 94 px are
            // reserved for two bottom buttons instead of 54 px for one.
            bool wallpaperChild=_atlasLayersFromMore&&!child;float controlArea=wallpaperChild?94f:54f;
            GUILayout.BeginArea(new Rect(r.x+13,r.y+62,r.width-26,Mathf.Max(0,r.height-74-controlArea)));
            _atlasNavigationLayersScroll=GUILayout.BeginScrollView(_atlasNavigationLayersScroll,false,false);
            // mapReady is computed before the appearance options run, from the entry state of
            // GUI.enabled.
            bool enabled=GUI.enabled;bool mapReady=enabled&&!AtlasMapIsLoading&&MapWorld!=null;
            DrawAtlasAppearanceOptions();
            GUILayout.EndScrollView();GUILayout.EndArea();
            float controlTop=r.yMax-controlArea;DrawPanel(new Rect(r.x+13,controlTop,r.width-26,1),AtlasSoft);
            GUI.enabled=mapReady;
            if(AtlasText.Button(new Rect(r.x+13,controlTop+10,r.width-26,AtlasPrimaryControlHeight),"复位视角",_atlasNavigationButton))ResetMapView();
            GUI.enabled=enabled;
            if(wallpaperChild&&AtlasText.Button(new Rect(r.x+13,controlTop+50,r.width-26,AtlasPrimaryControlHeight),"返回菜单",_atlasNavigationButton))ToggleAtlasMenu(AtlasMenu.More);
        }
        private bool DrawAtlasMapDisplayToggle(bool value,string text,string tooltip=null,string hint=null){
            var label=new GUIContent(text,tooltip);var row=GUILayoutUtility.GetRect(label,_atlasMapDisplayToggle,GUILayout.Height(38),GUILayout.ExpandWidth(true));
            // The toggle itself has no content; its visuals are painted by hand below, on Repaint
            // only.
            bool result=AtlasUiMotionControls.ToggleResult(value,GUI.Toggle(row,value,GUIContent.none,_atlasMapDisplayToggle));
            if(Event.current.type==EventType.Repaint){
                DrawPanel(new Rect(row.x,row.y+2,row.width,row.height-4),new Color(AtlasSoft.r,AtlasSoft.g,AtlasSoft.b,.18f));
                var track=new Rect(row.x+6,row.y+(row.height-22)*.5f,40,22);
                // The track is dark when on and grey when off, and both track and knob are dimmed
                // when the GUI is disabled.
                var fill=result?new Color(.08f,.1f,.09f,1):new Color(.4f,.42f,.39f,1);fill.a=.94f;var handleColor=new Color(.99f,.99f,.97f,1);
                if(!GUI.enabled){fill.a=.4f;handleColor.a=.6f;}
                GUI.DrawTexture(track,Texture2D.whiteTexture,ScaleMode.StretchToFill,true,0,GUI.color*fill,0,11);
                // The 18 px knob sits at the right end when on and 2 px in from the left when off.
                GUI.DrawTexture(new Rect(result?track.xMax-20:track.x+2,track.y+2,18,18),Texture2D.whiteTexture,ScaleMode.StretchToFill,true,0,GUI.color*handleColor,0,9);
            }
            // A hint takes a 62 px column on the right, so the label shrinks by 64.
            AtlasText.Label(new Rect(row.x,row.y,Mathf.Max(0,row.width-(hint==null?0:64)),row.height),label,_atlasMapDisplayLabel);
            if(hint!=null)AtlasText.Label(new Rect(row.xMax-62,row.y,62,row.height),hint,_atlasMapDisplaySection);
            return result;
        }
        private void DrawAtlasNavigationSpeed(Rect r){
            if(!DrawAtlasNavigationFrame(r,"演化速度"))return;
            GUILayout.BeginArea(new Rect(r.x+13,r.y+62,r.width-26,r.height-74));
            bool enabled=GUI.enabled;GUI.enabled=enabled&&_bridge!=null&&_bridge.Running;GUILayout.BeginHorizontal();
            // The button matching the snapshot's current speed is highlighted with the accent
            // style.
            foreach(var speedValue in AtlasNavigationSpeeds)if(AtlasTextLayout.Button(speedValue+"×",_snapshot!=null&&_snapshot.speed==speedValue?_atlasNavigationAccent:_atlasNavigationButton,GUILayout.Height(36)))SetSpeed(speedValue);
            GUILayout.EndHorizontal();GUILayout.Space(10);GUI.enabled=enabled;GUILayout.EndArea();
        }
        private void ToggleAtlasMenu(AtlasMenu menu){
            // A request for the layers menu is redirected to the Appearance pane.
            if(menu==AtlasMenu.Layers){ToggleAtlasPrimaryPane(AtlasPane.Appearance);return;}
            // Only opening More is deferred and requires leaving map editing; closing it happens
            // at once.
            if(menu==AtlasMenu.More&&_atlasMenu!=menu){
                if(AtlasDeferWindowChange){_atlasWindowActions.Enqueue(()=>ToggleAtlasMenu(menu));return;}
                if(!TryLeaveAtlasMapEdit())return;
            }
            // Requesting the menu that is already open closes it, and any drag and keyboard focus
            // are cleared.
            _atlasMenu=_atlasMenu==menu?AtlasMenu.None:menu;_atlasLayersFromMore=false;_atlasNavigationDragging=AtlasMenu.None;GUI.FocusControl(null);
        }
        private void EnsureAtlasOpeningStyles(){
            // The styles are built once; a non-null choice style means all three already exist.
            if(_atlasOpeningChoice!=null)return;
            _atlasOpeningLabel=new GUIStyle(_bodyStyle){alignment=TextAnchor.MiddleLeft,margin=new RectOffset(),padding=new RectOffset()};
            _atlasOpeningChoice=new GUIStyle(_buttonStyle){margin=new RectOffset()};
            _atlasOpeningSelectedChoice=new GUIStyle(_atlasSelectedButtonStyle){margin=new RectOffset()};
        }
        private void DrawAtlasSearch(){
            // Without a world only a placeholder label is shown.
            if(World==null){AtlasTextLayout.Label("尚未创建世界。",_bodyStyle);return;}
            DrawAtlasWorldDirectory(1,true);
        }
    }
}
