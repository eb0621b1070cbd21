/*
 * Places country names on the map, then runs the atlas camera tween, the selection pulse and the
 * scroll-sheet drawing. EnsureCountryDetailNameLayouts adds names for countries that have none at
 * zoom bands 2 and 4, keeping a growing list of occupied rectangles so each later name avoids the
 * earlier ones. Name sizing rests on CountryNameMetric, which measures each string once at font
 * size 100 with a hidden TextMeshPro object, on a binary search in
 * LargestCountryNameSizeForMetric, and on CountryNameInside, whose containment answers are cached
 * per region. The view tween shares _mapView with other input: UpdateAtlasMapViewMotion drops the
 * tween as soon as the view, drag state or world changes under it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using WorldEvolution.Maps;
using UnityEngine;
using TMPro;

namespace WorldEvolution.Unity
{
    public sealed partial class WorldEvolutionGame : MonoBehaviour
    {
        /// <summary>
        /// Each band runs at most once, tracked by _countryNameDetailBand. For example, at zoom 4.3
        /// with no band done yet, band 2 runs first and band 4 second, so band 4 sees the names
        /// placed at band 2 as occupied.
        /// </summary>
        void EnsureCountryDetailNameLayouts(WorldData world,Vector2 mapSize,float zoom)
        {
            if(!MapVisualRenderer.IsCultivationAtlas||zoom<2f)return;
            int[] progressiveBands={2,4};
            foreach(int band in progressiveBands)
                if(zoom>=band&&_countryNameDetailBand<band)
                {
                    // Occupied rectangles and new layouts for this band live in this enlarged
                    // pixel space.
                    Vector2 detailSize=mapSize*band;
                    // Landmark rectangles are scaled by the band in both position and size, so
                    // they keep their full footprint.
                    var occupied=_countryNameLandmarks.Select(rect=>ScaleCountryNameRect(rect,band,band)).ToList();
                    foreach(CountryNameLayout layout in _countryNameLayouts.Values.Concat(_countryDetailNameLayouts.Values))
                    {
                        // Onscreen character size is capped; call zoom no longer enlarges
                        // adjacent names together until they obscure their neighbors.
                        float sizeScale=Mathf.Min(band/layout.zoomBand,1.7f);
                        // For a layout with zoomBand 2 seen again at band 4, its centre moves by a
                        // factor of 2 but its size grows only by min(2, 1.7) = 1.7. The extra
                        // 1-pixel pad keeps new names from touching it.
                        occupied.Add(Padded(ScaleCountryNameRect(layout.overviewBounds,band/layout.zoomBand,sizeScale),1f));
                    }
                    // Revealing names one by one as a camera clip passes a frontier leaves
                    // readable territory names on screen. Considering the largest faction
                    // first ranks large unlabeled polities before smaller realms; ordering
                    // by polity size instead covers every feasible 2x label before allowing
                    // a fragment outside the viewport to consume remaining detailed space.
                    foreach(CountryData country in world.countries.Where(c => c != null && c.isAlive)
                        .OrderByDescending(c => _countryLabelRegions.TryGetValue(c.id, out CountryLabelRegion region) ? region.cellCount : 0).ThenBy(c => c.id))
                        if(!_countryNameLayouts.ContainsKey(country.id)&&!_countryDetailNameLayouts.ContainsKey(country.id)
                            &&_countryLabelRegions.TryGetValue(country.id,out CountryLabelRegion region))
                        {
                            // A null result leaves the country unlabelled at this band. It is
                            // tried again at the next band, because only countries that already
                            // have a layout are skipped.
                            CountryNameLayout layout=FitCountryNameLayout(world,country,region,detailSize,occupied,band);
                            if(layout!=null)
                            {
                                _countryDetailNameLayouts[country.id]=layout;
                                // Added at once, so every country later in the size order must
                                // avoid this name.
                                occupied.Add(layout.overviewBounds);
                            }
                        }
                    _countryNameDetailBand=band;
                }
        }
        static Rect ScaleCountryNameRect(Rect rect,float positionScale,float sizeScale)
        {
            // Both position and size scale around the rect's centre. For example, centre (10,20)
            // and size (4,2) with scales 2 and 1.7 give centre (20,40) and size (6.8,3.4).
            Vector2 center=rect.center*positionScale, size=rect.size*sizeScale;
            return new Rect(center-size*.5f,size);
        }
        bool TryCountryNameLayout(int owner,float zoom,out CountryNameLayout layout)
        {// Detail tiers inherit the 1x geometry; visibility waits for their focal tier.
            // Overview layouts show at any zoom. For a detail layout, the out value is still
            // filled when the method returns false because the zoom is below its band.
            if(_countryNameLayouts.TryGetValue(owner,out layout))return true;
            return _countryDetailNameLayouts.TryGetValue(owner,out layout)&&zoom>=layout.zoomBand;
        }
        /// <summary>
        /// Grows every side by padding, so width and height each increase by twice the padding.
        /// </summary>
        static Rect Padded(Rect rect,float padding)
        {return new Rect(rect.x-padding,rect.y-padding,rect.width+padding*2f,rect.height+padding*2f);
        }
        int DesiredCountryNameSize(CountryLabelRegion region,Vector2 mapSize)
        {// Atlas confines country labels to a small readability range to prevent
         // dominant nation names from becoming oversized regional headings and obscuring
         // local locality readability.
            bool atlas=MapVisualRenderer.IsCultivationAtlas;
            // The target scales with the square root of the country's share of the map area. For
            // example, 1/16 of the cells on a 1600x900 map gives sqrt(90000) × 0.14 = 42, which
            // the clamp then bounds and floors.
            float territoryTarget=Mathf.Sqrt((float)region.cellCount/_labelCells.Length*mapSize.x*mapSize.y)*0.14f;
            return Mathf.FloorToInt(Mathf.Clamp(
                territoryTarget,
                atlas ? (float)AtlasMutedFontSize : 16f,
                atlas ? 52f : 60f));
        }
        Rect CountryNameBounds(string text,int fontSize,Vector2 center)
        {
            // This changes the shared label style's font size as a side effect.
            _mapLabelStyle.fontSize=fontSize;
            // Metrics are measured at size 100, so they scale linearly, plus a fixed 4-pixel
            // margin. A 200x60 glyph box at font size 50 gives 104x34.
            Vector2 size=CountryNameMetric(text).size*(fontSize/100f)+new Vector2(4f,4f);
            return new Rect(center-size*.5f,size);
        }
        /// <summary>
        /// The text is ignored. This uses the same formula as CountryNameBounds but takes a glyph
        /// size measured in advance, so no metric lookup is done.
        /// </summary>
        Rect CountryNameFitBounds(string text,Vector2 glyphSize,int fontSize,Vector2 center)
        {return CountryNameBoundsForMetric(glyphSize,fontSize,center);
        }
        static Rect CountryNameBoundsForMetric(Vector2 glyphSize,int fontSize,Vector2 center)
        {Vector2 size=glyphSize*(fontSize/100f)+new Vector2(4f,4f);
            return new Rect(center-size*.5f,size);
        }
        CountryNameMetrics CountryNameMetric(string text)
        {
            // A font whose name contains "Bold" wins over one containing "Kai". Any other font, or
            // no font, gets the default sans resource.
            string fontName=MapNameFont==null?"" : MapNameFont.name;
            string fontResource=fontName.IndexOf("Bold",StringComparison.OrdinalIgnoreCase)>=0?
                "LXGWWenKaiTC-Bold" : fontName.IndexOf("Kai",StringComparison.OrdinalIgnoreCase)>=0?
                "LXGWWenKaiTC-Regular" : "NotoSansSC-Regular";
            if(_countryNameMetricResource!=fontResource||_countryNameMetricFont==null)
            {
                TMPro.TMP_FontAsset loadedFont=Resources.Load<TMPro.TMP_FontAsset>("Fonts/TMP/"+fontResource+" SDF");
                // The per-text cache is cleared only when the loaded asset actually differs. A
                // failed load after a successful one also clears it.
                if(_countryNameMetricFont!=loadedFont)
                {
                    _countryNameMetrics.Clear();
                }
                _countryNameMetricFont=loadedFont;
                _countryNameMetricResource=fontResource;
            }
            TMPro.TMP_FontAsset font=_countryNameMetricFont;
            CountryNameMetrics cached;
            // The cache is keyed by text alone, which holds only because it is cleared whenever
            // the measuring font changes.
            if(_countryNameMetrics.TryGetValue(text,out cached))return cached;
            // Without a TMP font asset, the text is measured with IMGUI at size 100 and given no
            // ink offset.
            if(font==null)
            {
                _mapLabelStyle.fontSize=100;
                cached=new CountryNameMetrics{size=_mapLabelStyle.CalcSize(new GUIContent(text)),offset=Vector2.zero};
                _countryNameMetrics[text]=cached;return cached;
            }
            // The measuring object is created once, parented to this component, hidden from the
            // scene and never saved. Its renderer is off and it stays inactive, so it never draws.
            if(_countryNameMetricText==null)
            {
                var metricObject=new GameObject("Country name glyph metrics"){hideFlags=HideFlags.HideAndDontSave};
                metricObject.transform.SetParent(transform,false);
                _countryNameMetricText=metricObject.AddComponent<TMPro.TextMeshPro>();
                metricObject.GetComponent<MeshRenderer>().enabled=false;
                metricObject.SetActive(false);
                // With a top-left pivot and a 1000x1000 box, the box centre sits at (500,500) once
                // y is flipped below; the offset is measured from that point.
                _countryNameMetricText.rectTransform.pivot=new Vector2(0f,1f);
                _countryNameMetricText.rectTransform.sizeDelta=new Vector2(1000f,1000f);
                _countryNameMetricText.enableAutoSizing=false;
                _countryNameMetricText.isOrthographic=true;
                _countryNameMetricText.enableWordWrapping=false;
                _countryNameMetricText.extraPadding=true;
                _countryNameMetricText.parseCtrlCharacters=false;
                _countryNameMetricText.overflowMode=TextOverflowModes.Overflow;
            }
            // Every setting is applied again on each call, because the one object is shared by all
            // measured strings.
            _countryNameMetricText.font=font;
            _countryNameMetricText.fontSize=100;
            _countryNameMetricText.fontStyle=FontStyles.Normal;
            _countryNameMetricText.alignment=TextAlignmentOptions.Midline;
            _countryNameMetricText.richText=_mapLabelStyle.richText;
            _countryNameMetricText.margin=Vector4.zero;
            _countryNameMetricText.ComputeMarginSize();
            _countryNameMetricText.SetText(text,true);
            // Passing true as the first argument makes TMP build the mesh even though the object
            // is inactive.
            _countryNameMetricText.ForceMeshUpdate(true,true);
            // min starts at the largest value and max at its negation, so the first vertex sets
            // both.
            Vector2 min=new Vector2(float.MaxValue,float.MaxValue),max=-min;
            for(int meshIndex=0;meshIndex<_countryNameMetricText.textInfo.materialCount;++meshIndex)
            {
                var mesh=_countryNameMetricText.textInfo.meshInfo[meshIndex];
                for(int vertex=0;vertex<mesh.vertexCount;++vertex)
                {
                    Vector3 point=mesh.vertices[vertex];
                    // y is negated to match the y-down screen coordinates used by the map labels.
                    Vector2 screen=new Vector2(point.x,-point.y);
                    min=Vector2.Min(min,screen);max=Vector2.Max(max,screen);
                }
            }
            // min.x still holds its start value only when the text produced no vertices. Such text
            // falls back to the IMGUI measurement.
            if(min.x==float.MaxValue)
            {_mapLabelStyle.fontSize=100;
                cached=new CountryNameMetrics{size=_mapLabelStyle.CalcSize(new GUIContent(text)),offset=Vector2.zero};
            }
            else cached=new CountryNameMetrics{size=max-min,offset=(min+max)*.5f-new Vector2(500f,500f)};
            _countryNameMetrics[text]=cached;
            return cached;
        }
        Rect CountryNameControlBounds(string text,int fontSize,Vector2 inkCenter,float textZoom=1f)
        {
            CountryNameMetrics metric=CountryNameMetric(text);
            float scale=fontSize/100f;
            // The offset is scaled like the size, since both were measured at font size 100.
            Vector2 visualOffset=metric.offset*scale;
            // Click targets should cover the rendered ink, with only a small forgiving
            // margin, rather than behaving like oversized rectangles that obscure
            // nearby places and control overlays.
            Vector2 size=metric.size*scale+new Vector2(Mathf.Abs(visualOffset.x)*2f,Mathf.Abs(visualOffset.y)*2f)+new Vector2(_mapLabelStyle.padding.horizontal+6f*textZoom,_mapLabelStyle.padding.vertical+6f*textZoom);
            // The box is centred on the layout anchor, found by removing the ink offset from the
            // ink centre.
            return new Rect(inkCenter-visualOffset-size*.5f,size);
        }
        IEnumerable<Vector2> CountryNameCandidates(WorldData world,CountryData country,CountryLabelRegion region,
            string text,int fontSize,Vector2 mapSize,float referenceZoom,Vector2 glyphSize)
        {
            // The region's own candidate cells come first, as normalized cell centres.
            foreach(int cell in region.candidates)
                yield return MapWorldGeometry.NormalizedCenter(world,cell);
            // The iterator is lazy and stops here outside the atlas, so other maps only get region
            // candidates.
            if(!MapVisualRenderer.IsCultivationAtlas||world.cities==null)yield break;
            CityData capital=Array.Find(world.cities,city=>city!=null&&city.id==country.capitalCityId);
            // A missing capital, or one whose cell index lies outside the cell array, adds no gate
            // candidates.
            if(capital==null||capital.cellIndex<0||capital.cellIndex>=world.cells.Length)yield break;
            Vector2 gate=Vector2.Scale(MapWorldGeometry.NormalizedCenter(world,capital.cellIndex),mapSize);
            // The obstacle is the gate landmark's ink bounds in map pixels at the reference zoom,
            // padded by 4 × zoom.
            Rect obstacle=Padded(MapLandmarkArtwork.InkBounds(MapLandmarkArtwork.Bounds(gate,MapLandmarkKind.SectGate,referenceZoom),
                MapLandmarkKind.SectGate),4f*referenceZoom);
            // Each position is 1 pixel plus half the name beyond an obstacle edge. With obstacle
            // xMin 100 and half-width 30, the centre is at x 69 and the name's right edge at 99.
            Vector2 halfName=CountryNameFitBounds(text,glyphSize,fontSize,Vector2.zero).size*.5f;
            Vector2[] screenCandidates=new[]{
                new Vector2(obstacle.xMin-halfName.x-1f,gate.y),new Vector2(obstacle.xMax+halfName.x+1f,gate.y),
                new Vector2(gate.x,obstacle.yMin-halfName.y-1f),new Vector2(gate.x,obstacle.yMax+halfName.y+1f),
                new Vector2(obstacle.xMin-halfName.x-1f,obstacle.yMin-halfName.y-1f),
                new Vector2(obstacle.xMax+halfName.x+1f,obstacle.yMin-halfName.y-1f),
                new Vector2(obstacle.xMin-halfName.x-1f,obstacle.yMax+halfName.y+1f),
                new Vector2(obstacle.xMax+halfName.x+1f,obstacle.yMax+halfName.y+1f)};
            // Pixel positions are turned back into normalized coordinates, like the region
            // candidates.
            foreach(Vector2 screen in screenCandidates)
                yield return new Vector2(screen.x/mapSize.x,screen.y/mapSize.y);
            // A dense capital near a realm border can reject every bounded-size placement.
            // Retain the ordinary reduced fallback before letting the later smallest-size
            // adjacency filter consider the adjoining realm's candidates.
            if(fontSize>AtlasMutedFontSize)
            {
                // The retry uses only the four side positions, with the smaller muted size's half
                // extents, so the name sits closer to the gate.
                halfName=CountryNameFitBounds(text,glyphSize,AtlasMutedFontSize,Vector2.zero).size*.5f;
                Vector2[] fallback=new[]{
                    new Vector2(obstacle.xMin-halfName.x-1f,gate.y),new Vector2(obstacle.xMax+halfName.x+1f,gate.y),
                    new Vector2(gate.x,obstacle.yMin-halfName.y-1f),new Vector2(gate.x,obstacle.yMax+halfName.y+1f)};
                foreach(Vector2 screen in fallback)
                    yield return new Vector2(screen.x/mapSize.x,screen.y/mapSize.y);
            }
        }
        int LargestCountryNameSize(int owner,string text,Vector2 center,int desired,WorldData world,Vector2 mapSize,
            IList<Rect> occupied,Vector2 normalizedCenter)
        {return LargestCountryNameSizeForMetric(owner,text,center,desired,world,mapSize,occupied,normalizedCenter,CountryNameMetric(text).size);
        }
        int LargestCountryNameSizeForMetric(int owner,string text,Vector2 center,int desired,WorldData world,Vector2 mapSize,
            IList<Rect> occupied,Vector2 normalizedCenter,Vector2 glyphSize)
        {
            // This binary search assumes a size that fails also fails at every larger size. It
            // returns 0 when even size 1 does not fit, because lo starts at 0 and 0 is never
            // tested.
            int lo=0,hi=desired;
            while(lo<hi)
            {
                // Rounding the midpoint up keeps the search from stalling. With lo 5 and hi 6, mid
                // is 6; rounding down would give 5 and repeat forever.
                int mid=(lo+hi+1)/2;
                Rect bounds=CountryNameFitBounds(text,glyphSize,mid,center);
                // Containment and occupancy are territory-local constraints. Keep their
                // hit mask but evaluate the fit bounds at the label's true borderline
                // position, not at the centroid of the disconnected urban fill cluster.
                Rect peripheryBounds=bounds; peripheryBounds.center=Vector2.Scale(normalizedCenter,mapSize);
                // A null occupied list skips the overlap test, leaving only territory containment.
                // For example, with desired 40: 20 fits so lo becomes 20, 30 fails so hi becomes
                // 29, and the search continues.
                if(CountryNameInside(owner,peripheryBounds,mapSize,world)&&(occupied==null||!occupied.Any(r=>r.Overlaps(bounds))))
                    lo=mid;
                else
                    hi=mid-1;
            }return lo;
        }
        int CountryLabelOverviewFontSize(int owner,GUIContent content,Rect mapRect,WorldData world)
        {
            CountryLabelRegion region;
            // A country without a label region gets size 0.
            if(!_countryLabelRegions.TryGetValue(owner,out region))return 0;
            int minimum=0,desired=DesiredCountryNameSize(region,mapRect.size);
            // Despite its name, minimum holds the best size over all candidates. No occupied list
            // is passed, so only the territory limits the size.
            foreach(int cell in region.candidates)
                minimum=Mathf.Max(minimum,LargestCountryNameSize(owner,content.text,
                    Vector2.Scale(MapVisualRenderer.Project(MapWorldGeometry.NormalizedCenter(world,cell)),mapRect.size),
                    desired,world,mapRect.size,null,MapWorldGeometry.NormalizedCenter(world,cell)));
            return minimum;
        }
        void ReserveCountryNameLandmarks(Rect mapRect)
        {float zoom=MapZoom;
         foreach(Rect rect in _countryNameLandmarks)
         {
             // Landmark rects are stored in the pixel space of _countryNameMapSize, so their
             // centres are normalized before being projected to screen.
             Vector2 normalized=new Vector2(rect.center.x/_countryNameMapSize.x,rect.center.y/_countryNameMapSize.y);
             Vector2 screen=MapVisualRenderer.IsCultivationAtlas?MapPointToScreen(normalized,mapRect):
                 mapRect.position+new Vector2(
                     (normalized.x-CurrentMapView.x)/CurrentMapView.width*mapRect.width,
                     (normalized.y-CurrentMapView.y)/CurrentMapView.height*mapRect.height);
             // The size is scaled by the current map zoom, and the rect is added to
             // _mapLabelBounds so that later labels on screen avoid it.
             _mapLabelBounds.Add(new Rect(screen-rect.size*zoom*.5f,rect.size*zoom));
         }
        }
        bool CountryNameInside(int owner,Rect overview,Vector2 mapSize,WorldData world)
        {
            // Map pixels are converted to world cell units. With a 1000x500 map and a 200x100
            // world, a left edge at 250 pixels becomes 50 cells.
            Rect worldRect=new Rect(overview.x/mapSize.x*world.width,overview.y/mapSize.y*world.height,
                overview.width/mapSize.x*world.width,overview.height/mapSize.y*world.height);
            CountryLabelRegion region;_countryLabelRegions.TryGetValue(owner,out region);
            bool cached;
            // A cache hit needs exactly the same rect. A country with no region is still tested,
            // but its answer is never cached.
            if(region?.containment!=null&&region.containment.TryGetValue(worldRect,out cached))return cached;
            bool inside=CountryNameInsideGeometry(owner,worldRect,world);
            if(region!=null)
            {
                // Map panning repeatedly probes nearly adjacent overview bounds. Cache each
                // region's answer but cap the per-country table so zoom bounds variety cannot
                // grow it without limit.
                if(region.containment==null)region.containment=new Dictionary<Rect,bool>();
                // Once 4096 entries exist, new answers are still computed but no longer stored.
                if(region.containment.Count<4096)region.containment[worldRect]=inside;
            }
            return inside;
        }
        bool CountryNameInsideGeometry(int owner,Rect rect,WorldData world)
        {
            // Any rect reaching past the world edge fails outright.
            if(rect.xMin<0||rect.yMin<0||rect.xMax>world.width||rect.yMax>world.height)return false;
            FantasyMapGraph graph=MapWorldGeometry.Graph(world);
            // A subpixel border is too small to produce a useful interior candidate, while
            // treating it as overlap blocks labels whose rectangle merely grazes a neighboring
            // cell.  Check all cells intersected by a small bounding region around the label.
            int border=graph==null?0:2;
            // For rect x from 3.2 to 7.5 with border 2, the scan covers columns max(0, 3 − 2) = 1
            // to min(width − 1, 8 − 1 + 2) = 9.
            int minX=Mathf.Max(0,Mathf.FloorToInt(rect.xMin)-border),maxX=Mathf.Min(world.width-1,Mathf.CeilToInt(rect.xMax)-1+border);
            int minY=Mathf.Max(0,Mathf.FloorToInt(rect.yMin)-border),maxY=Mathf.Min(world.height-1,Mathf.CeilToInt(rect.yMax)-1+border);
            for(int y=minY;y<=maxY;++y)for(int x=minX;x<=maxX;++x)
            {
                int cell=y*world.width+x;
                // Cells are indexed row by row. Without a graph, any cell owned by another country
                // fails the test. With a graph, such a cell fails it only when its polygon really
                // overlaps the rect.
                if(_labelLargestOwners[cell]!=owner&&(graph==null||CountryNamePolygonOverlaps(rect,graph.Polygons[cell])))return false;
            }
            return true;
        }
        static bool CountryNamePolygonOverlaps(Rect rect,MapPoint[] polygon)
        {
            // Names are axis-aligned rectangles; territory remains its clipped polygon.
            // Test the standard separating axes in y-down map coordinates.
            bool Separated(double ax,double ay)
            {
                double min=double.MaxValue,max=double.MinValue;
                foreach(MapPoint vertex in polygon)
                {
                    // Each polygon is projected onto the axis, and the rect is projected as its
                    // centre plus or minus a radius.
                    double projection=vertex.X*ax+vertex.Y*ay;
                    min=Math.Min(min,projection);max=Math.Max(max,projection);
                }
                double center=rect.center.x*ax+rect.center.y*ay;
                double radius=rect.width*.5*Math.Abs(ax)+rect.height*.5*Math.Abs(ay);
                // The small tolerance counts mere touching as separated, so a name along a shared
                // edge is not blocked.
                return max<=center-radius+.000001||min>=center+radius-.000001;
            }
            // The rect's own two axes come first. Each polygon edge's normal (dy, −dx) follows,
            // which completes the axis test for convex polygons.
            if(Separated(1,0)||Separated(0,1))return false;
            for(int index=0;index<polygon.Length;++index)
            {
                MapPoint a=polygon[index],b=polygon[(index+1)%polygon.Length];
                if(Separated(b.Y-a.Y,a.X-b.X))return false;
            }
            return true;
        }
        /// <summary>
        /// While a tween runs this returns its destination, so repeated zoom steps build on where
        /// the view is heading.
        /// </summary>
        Rect AtlasMapZoomTarget{get{return _atlasMapViewMoving?_atlasMapViewTarget:_mapView;}}
        void BeginAtlasMapViewMotion(Rect target,float duration)
        {
            // Advancing first makes _mapView the current tweened value, so a new tween starts
            // where the old one visibly was.
            UpdateAtlasMapViewMotion(Time.unscaledTime);
            if(_wallpaperMode||target.width<=0f||target.height<=0f)return;
            // _atlasMapViewLast records what the tween last wrote; Update compares against it to
            // spot outside changes.
            _atlasMapViewFrom=_atlasMapViewLast=_mapView;
            _atlasMapViewTarget=target;_atlasMapViewStarted=Time.unscaledTime;
            // The duration is clamped to between 0.08 and 0.25 seconds, so a request for 1 second
            // gets 0.25.
            _atlasMapViewDuration=Mathf.Clamp(duration,.08f,.25f);
            _atlasMapViewMotionWorld=AtlasArmyWorldKey(MapWorld);
            _atlasMapViewMoving=true;
        }
        void UpdateAtlasMapViewMotion(float now)
        {
            if(!_atlasMapViewMoving)return;
            // A view that differs from the last value written means panning, zooming or something
            // else moved it, so the tween gives way.
            if(_wallpaperMode||_mapDragButton>=0||_mapView!=_atlasMapViewLast||_atlasMapViewMotionWorld!=AtlasArmyWorldKey(MapWorld))
            {CancelAtlasMapViewMotion();return;}
            float t=Mathf.Clamp01((now-_atlasMapViewStarted)/_atlasMapViewDuration);
            // This is a cubic ease-out: at t = 0.5 the view has covered 1 − 0.125 = 0.875 of the
            // distance.
            float eased=1f-(1f-t)*(1f-t)*(1f-t);
            _mapView=new Rect(Vector2.LerpUnclamped(_atlasMapViewFrom.position,_atlasMapViewTarget.position,eased),
                Vector2.LerpUnclamped(_atlasMapViewFrom.size,_atlasMapViewTarget.size,eased));
            _atlasMapViewLast=_mapView;
            // At t = 1 the eased value is exactly 1, so the view lands on the target before the
            // tween stops.
            if(t>=1f)CancelAtlasMapViewMotion();
        }
        void CancelAtlasMapViewMotion()
        {_atlasMapViewMoving=false;}
        void BeginAtlasArmySelectionMotion(int armyId)
        {
            // Army and cell selection exclude each other; army 0 and cell −1 mean none.
            _atlasSelectionArmy=armyId;_atlasSelectionCell=-1;
            _atlasSelectionStarted=Time.unscaledTime;_atlasSelectionWorld=AtlasArmyWorldKey(MapWorld);
        }
        void BeginAtlasCellSelectionMotion(int cell)
        {
            _atlasSelectionArmy=0;_atlasSelectionCell=cell;
            _atlasSelectionStarted=Time.unscaledTime;_atlasSelectionWorld=AtlasArmyWorldKey(MapWorld);
        }
        void ClearAtlasSelectionMotion()
        {
            // A negative start time turns the pulse off in DrawAtlasSelectionMotion.
            _atlasSelectionStarted=-1f;
            _atlasSelectionArmy=0;_atlasSelectionCell=-1;
        }
        void DrawAtlasSelectionMotion(Rect map,WorldData world)
        {
            if(Event.current.type!=EventType.Repaint||world==null||_tab==2||AtlasMapEditing||_atlasSelectionStarted<0f)return;
            if(_atlasSelectionWorld!=AtlasArmyWorldKey(world)){ClearAtlasSelectionMotion();return;}
            float age=Time.unscaledTime-_atlasSelectionStarted;
            // Each pulse lasts 0.32 seconds, then clears itself.
            if(age>=.32f){ClearAtlasSelectionMotion();return;}
            // The centre starts at negative infinity, so if the army is not found, map.Contains
            // fails and nothing is drawn. At zoom 4, 14 × 2 = 28 is clamped to 26.
            Vector2 center=new Vector2(float.NegativeInfinity,0);float radius=Mathf.Clamp(14f*Mathf.Sqrt(MapZoom),AtlasWindowGap,26f);
            if(_atlasSelectionArmy>0&&world.armies!=null)
            {
                foreach(FieldArmyData army in world.armies)
                    if(army!=null&&army.id==_atlasSelectionArmy){
                        center=ArmyScreenPosition(army,map,world);
            Vector2 interpolatedCenter;
            // The interpolated display anchor replaces the raw army position when one is
            // available.
            if(MapMilitaryOverlay.TryArmyDisplayAnchor(world,army.id,out interpolatedCenter))center=interpolatedCenter;
                        radius=MapCultivatorPortraits.UnitSize(army,true,MapZoom)*.5f;break;
                    }
            }
            else if(_atlasSelectionCell>=0&&_atlasSelectionCell<world.cells.Length)
                center=MapCellToScreen(_atlasSelectionCell,map,world);
            // A pulse off the map is not drawn, but it still expires by age.
            if(!map.Contains(center))return;
            // Halfway through (age 0.16) the ring is 1.2 times the radius with alpha 0.325; it
            // ends at 1.4 times the radius, fully faded.
            float t=Mathf.Clamp01(age/.32f);GUI.BeginClip(map);
            // Positions are made relative to the map because drawing inside the clip uses
            // map-local coordinates.
            try{MapMotionDrawing.Ring(center-map.position,radius*(1f+.4f*t),new Color(.7f,.51f,.2f,(1f-t)*.65f),1.5f);}
            finally{GUI.EndClip();}
        }
        void DrawAtlasAmbientMotion(Rect map,WorldData world)
        {
            if(Event.current.type!=EventType.Repaint||world==null||!_atlasShowAmbientMotion)return;
            // Only cultivation worlds outside tab 2, editing and loading get the full effect, at
            // zoom 1 in wallpaper mode; otherwise only clouds are drawn, sized by the world's
            // aspect ratio.
            if(world.isCultivation&&_tab!=2&&!AtlasMapEditing&&!AtlasMapIsLoading)_atlasAmbientMotion.Draw(map,CurrentMapView,_mapLayer,_wallpaperMode?1f:MapZoom);
            else _atlasAmbientMotion.DrawClouds(map,CurrentMapView,world.seed,(float)world.width/Mathf.Max(1,world.height),_mapLayer);
        }
        bool EnsureMapScrollArtwork()
        {
            if(!_mapScrollArtworkLoaded)
            {
                // The flag is set before loading, so missing textures are not searched for again
                // every frame.
                _mapScrollArtworkLoaded=true;
                _mapScrollSheet=Resources.Load<Texture2D>("MapStyles/Scroll/XuanScroll");
                _mapScrollBackdrop=Resources.Load<Texture2D>("MapStyles/Scroll/MistBackground");
            }
            return _mapScrollSheet!=null&&_mapScrollBackdrop!=null;
        }
        void DrawAtlasBackdrop(Rect screen,WorldData world)
        {
            // With no world, the scroll backdrop is also used when its art exists.
            if((world==null||world.isCultivation)&&EnsureMapScrollArtwork())
            {
                GUI.DrawTexture(screen,_mapScrollBackdrop,ScaleMode.ScaleAndCrop,false);
                return;
            }
            DrawPanel(screen,Ocean);
        }
        static Rect ScrollWorldRect(Rect viewport,Rect view)
        {
            // Gives the screen rect the whole normalized world covers. Viewport (0,0,800,600) with
            // view (0.25,0.25,0.5,0.5) gives x −400 and width 1600.
            return new Rect(
                viewport.x-view.x/view.width*viewport.width,
                viewport.y-view.y/view.height*viewport.height,
                viewport.width/view.width,viewport.height/view.height);
        }
        static Rect ScrollSheetRect(Rect world)
        {
            // ScrollMapArea is treated as fractions of the sheet. With area x 0.1 and width 0.8
            // and a world 1600 wide at x −400, the sheet is 2000 wide and starts at x −600.
            float scaleX=world.width/ScrollMapArea.width,scaleY=world.height/ScrollMapArea.height;
            return new Rect(world.x-ScrollMapArea.x*scaleX,world.y-ScrollMapArea.y*scaleY,scaleX,scaleY);
        }
        void DrawScrollMapTexture(Rect viewport)
        {
            if(Event.current.type!=EventType.Repaint)return;
            Rect world=ScrollWorldRect(viewport,CurrentMapView);
            // The sheet is drawn first so that the map image covers its map area.
            GUI.DrawTexture(ScrollSheetRect(world),_mapScrollSheet,ScaleMode.StretchToFill,true);
            float left=Mathf.Max(world.xMin,viewport.xMin),top=Mathf.Max(world.yMin,viewport.yMin);
            float right=Mathf.Min(world.xMax,viewport.xMax),bottom=Mathf.Min(world.yMax,viewport.yMax);
            // If the world and the viewport do not overlap, only the sheet is drawn.
            if(right<=left||bottom<=top)return;
            Rect visible=Rect.MinMaxRect(left,top,right,bottom);
            EnsureMapViewport(viewport);
            // EnsureMapViewport may leave no map texture, in which case the map, underlay and
            // motion are skipped.
            if(_map==null)return;
            GUI.BeginClip(visible);
            try
            {
                // Inside the clip the origin moves to visible.position, so that offset is removed
                // to keep the map aligned with the viewport.
                GUI.DrawTexture(new Rect(viewport.position-visible.position,viewport.size),_map,ScaleMode.StretchToFill,false);
            }
            finally
            {
                // Always close the viewport clip; leaving it open corrupts Unity's IMGUI
                // clip stack for the frame.
                GUI.EndClip();
            }
            WorldData atlasWorld=MapWorld;
            if(atlasWorld!=null)
                DrawAtlasMapAuthoredUnderlay(viewport,atlasWorld);
            // This is called even with no world; DrawAtlasAmbientMotion then returns at once.
            DrawAtlasAmbientMotion(viewport,atlasWorld);
        }
        static Rect ClampScrollView(Rect view)
        {
            // Keeps at least 8% of the world in view on each axis. With width 0.5, x stays between
            // −0.42 and 0.92.
            view.x=Mathf.Clamp(view.x,0.08f-view.width,0.92f);
            view.y=Mathf.Clamp(view.y,0.08f-view.height,0.92f);
            return view;
        }
        /// <summary>
        /// Unpacks a 0xRRGGBB integer into opaque colour bytes. 0x336699 gives red 0x33, green 0x66
        /// and blue 0x99.
        /// </summary>
        static Color RankCardColor(int rgb){return new Color32((byte)(rgb>>16),(byte)(rgb>>8),(byte)rgb,255);}
        static CultivationCardPalette TechniqueCardPalette(int grade)
        {if(grade<0||grade>=TechniqueCardPalettes.Length)return TechniqueCardPalettes[0];return TechniqueCardPalettes[grade];}
        static CultivationCardPalette RealmCardPalette(int realm)
        {if(realm<0||realm>=RealmCardPalettes.Length)return TechniqueCardPalettes[0];return RealmCardPalettes[realm];}
    }
}
