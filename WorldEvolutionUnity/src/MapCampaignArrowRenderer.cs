/*
 * Draws a filled, outlined polygon with per-vertex stroke width and opacity straight into the GUI
 * during repaint. Draw converts the contour to screen pixels, offsets each vertex along its corner
 * bisector into three rings (inset, stroke edge and a one-pixel feather), and packs four vertex
 * loops into one shared mesh: a fill loop triangulated by TriangulateFill, then stroke and feather
 * bands made of quads between the later loops. The static point, vertex and index lists are
 * reused, so each Draw rebuilds them from scratch; Release frees the mesh and material, which
 * EnsureResources recreates when next needed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace WorldEvolution.Unity
{
    internal static class MapCampaignArrowRenderer
    {
        /// <summary>
        /// Pixel width of the transparent fringe outside the stroke.
        /// </summary>
        private const float EdgePixels=1f;
        private const float MiterLimit=4f;
        private static Mesh _mesh;
        private static Material _material;
        private static readonly List<Vector2> Points=new List<Vector2>(256);
        private static readonly List<Vector2> InsetPoints=new List<Vector2>(256);
        private static readonly List<Vector2> OuterPoints=new List<Vector2>(256);
        private static readonly List<Vector2> FeatherPoints=new List<Vector2>(256);
        private static readonly List<float> Widths=new List<float>(256);
        private static readonly List<float> Opacities=new List<float>(256);
        private static readonly List<int> Remaining=new List<int>(256);
        private static readonly List<Vector3> Vertices=new List<Vector3>(1024);
        private static readonly List<Color32> Colors=new List<Color32>(1024);
        private static readonly List<int> Triangles=new List<int>(4096);
        private static readonly int ClipRectId=Shader.PropertyToID("_ClipRect");

        /// <summary>
        /// Returns true only when the mesh was submitted; non-repaint events, contours outside 3 to
        /// 4096 points, non-finite input, near-zero area, shapes off the clip rect or an
        /// untriangulable fill all return false.
        /// </summary>
        internal static bool Draw(IList<Vector2> contour,IList<float> strokeWidths,IList<float> opacity,Color fill,Color outline,Rect map)
        {
            if(Event.current==null||Event.current.type!=EventType.Repaint||contour==null||contour.Count<3||contour.Count>4096||map.width<=0f||map.height<=0f||!EnsureResources())return false;
            // Clip is the visible GUI area intersected with the map rect in pixels, later passed
            // to the shader as _ClipRect.
            Rect clip=Intersection(AtlasTmpText.GuiVisiblePixelRect,PixelBounds(new Rect(0f,0f,map.width,map.height)));
            if(clip.width<=0f||clip.height<=0f)return false;
            Vector2 origin=AtlasTmpText.GuiPixelPosition(Vector2.zero);
            // Average pixel length of one GUI unit along x and y, used to turn stroke widths into
            // pixels.
            float px=((AtlasTmpText.GuiPixelPosition(Vector2.right)-origin).magnitude+(AtlasTmpText.GuiPixelPosition(Vector2.up)-origin).magnitude)*.5f;
            if(px<=.0001f||!Finite(px))return false;

            Points.Clear();Widths.Clear();Opacities.Clear();
            for(int i=0;i<contour.Count;i++)
            {
                Vector2 current=AtlasTmpText.GuiPixelPosition(contour[i]);
                if(!Finite(current.x)||!Finite(current.y))return false;
                // Points within 0.01 px of the previous kept point are dropped, but width and
                // opacity are still read at the original contour index.
                if(Points.Count>0&&(current-Points[Points.Count-1]).sqrMagnitude<.0001f)continue;
                float width=strokeWidths!=null&&i<strokeWidths.Count?strokeWidths[i]:3f;
                float alpha=opacity!=null&&i<opacity.Count?opacity[i]:1f;
                Points.Add(current);Widths.Add(Finite(width)?Mathf.Max(0f,width)*px:0f);Opacities.Add(Finite(alpha)?Mathf.Clamp01(alpha):0f);
            }
            // A closing point equal to the first would make a zero-length edge, so it is removed.
            if(Points.Count>1&&(Points[0]-Points[Points.Count-1]).sqrMagnitude<.0001f)
            {
                int last=Points.Count-1;Points.RemoveAt(last);Widths.RemoveAt(last);Opacities.RemoveAt(last);
            }
            int count=Points.Count;
            if(count<3)return false;
            float area=SignedArea(Points);
            if(Mathf.Abs(area)<.01f)return false;
            // The area sign flips the normals so +n points away from the interior whichever way
            // the contour winds.
            float orientation=area>0f?1f:-1f;
            InsetPoints.Clear();OuterPoints.Clear();FeatherPoints.Clear();
            Rect bounds=Rect.MinMaxRect(Points[0].x,Points[0].y,Points[0].x,Points[0].y);
            for(int i=0;i<count;i++)
            {
                Vector2 p=Points[i],p0=p-Points[(i+count-1)%count],p2=Points[(i+1)%count]-p;
                float l0=p0.magnitude,l2=p2.magnitude;p0/=l0;p2/=l2;
                Vector2 n0=new Vector2(p0.y,-p0.x)*orientation,n1=new Vector2(p2.y,-p2.x)*orientation;
                Vector2 n=n0+n1;
                if(n.sqrMagnitude<.0001f)n=n1;else n.Normalize();
                // The miter stretch keeps the offset edges parallel to both sides; a 90° corner
                // has dot about 0.707, giving 1.414, and sharp spikes are capped at 4.
                float miter=Mathf.Min(MiterLimit,1f/Mathf.Max(.0001f,Vector2.Dot(n,n1)));
                // Half-width is held to 45% of the shorter adjacent edge so offsets on short edges
                // do not cross, e.g. a 6 px width beside a 4 px edge gives 1.8 rather than 3.
                float w=Mathf.Min(Widths[i]*.5f,Mathf.Min(l0,l2)*.45f);
                // The stroke is centred on the contour, from -w to +w, with the feather one more
                // pixel outside.
                Vector2 inner=p-n*(w*miter),peak=p+n*(w*miter),outer=p+n*((w+EdgePixels)*miter);
                InsetPoints.Add(inner);OuterPoints.Add(peak);FeatherPoints.Add(outer);
                bounds.xMin=Mathf.Min(bounds.xMin,Mathf.Min(outer.x,inner.x));bounds.yMin=Mathf.Min(bounds.yMin,Mathf.Min(outer.y,inner.y));
                bounds.xMax=Mathf.Max(bounds.xMax,Mathf.Max(outer.x,inner.x));bounds.yMax=Mathf.Max(bounds.yMax,Mathf.Max(outer.y,inner.y));
            }
            if(!bounds.Overlaps(clip))return false;

            Vertices.Clear();Colors.Clear();Triangles.Clear();
            Color tint=GUI.color;fill*=tint;outline*=tint;
            // Order matters: indices 0 to count-1 are the fill loop that TriangulateFill indexes
            // directly, followed by the inset, peak and feather outline loops at count, 2*count
            // and 3*count.
            AddLoop(InsetPoints,fill,false);
            if(!TriangulateFill())return false;
            AddLoop(InsetPoints,outline,false);
            AddLoop(OuterPoints,outline,false);
            AddLoop(FeatherPoints,outline,true);
            for(int i=0;i<count;i++)
            {
                int j=(i+1)%count;
                // The first quad row is the stroke band, the second the fade from the stroke edge
                // to the transparent feather.
                AddQuad(count+i,count*2+i,count+j,count*2+j);
                AddQuad(count*2+i,count*3+i,count*2+j,count*3+j);
            }
            _mesh.Clear(false);_mesh.SetVertices(Vertices);_mesh.SetColors(Colors);_mesh.SetTriangles(Triangles,0,false);
            _mesh.bounds=new Bounds(new Vector3(bounds.center.x,bounds.center.y,0f),new Vector3(bounds.width,bounds.height,1f));
            _material.SetVector(ClipRectId,new Vector4(clip.xMin,clip.yMin,clip.xMax,clip.yMax));
            GL.PushMatrix();
            try
            {
                // A y-flipped pixel matrix matches the top-left origin of the GUI pixel positions;
                // the finally block restores the matrix even when SetPass fails.
                GL.LoadPixelMatrix(0f,Screen.width,Screen.height,0f);
                GL.modelview=Matrix4x4.identity;
                if(!_material.SetPass(0))return false;
                Graphics.DrawMeshNow(_mesh,Matrix4x4.identity);
                return true;
            }
            finally{GL.PopMatrix();}
        }

        private static bool EnsureResources()
        {
            if(_material==null)
            {
                Shader shader=Resources.Load<Shader>("MapCampaignArrow");
                if(shader==null||!shader.isSupported)return false;
                _material=new Material(shader){hideFlags=HideFlags.HideAndDontSave};
            }
            if(_mesh==null)
            {
                _mesh=new Mesh{name="Atlas campaign arrow",hideFlags=HideFlags.HideAndDontSave};
                _mesh.MarkDynamic();
            }
            return true;
        }
        private static void AddLoop(List<Vector2> loop,Color color,bool transparent)
        {
            for(int i=0;i<loop.Count;i++)
            {
                Vector2 point=loop[i];Vertices.Add(new Vector3(point.x,point.y,0f));
                Color c=color;
                // Opacity is looked up by loop index, so each loop must have the same length as
                // Points; the feather loop is forced fully transparent.
                c.a*=transparent?0f:Opacities[i];
                Colors.Add(c);
            }
        }
        private static bool TriangulateFill()
        {
            // A ribbon has 2*bodyCount+3 points, two matching sides plus five head points: 9
            // points give bodyCount 3, quads (0,8,1,7) and (1,7,2,6), then ear clipping of points
            // 2 to 6. If the head cannot be clipped, its triangles are discarded and the whole
            // polygon is ear clipped.
            int count=InsetPoints.Count,bodyCount=(count-3)/2;
            if(count>=9&&bodyCount*2+3==count&&RibbonTopology(bodyCount))
            {
                for(int i=0;i+1<bodyCount;i++)AddQuad(i,count-1-i,i+1,count-2-i);
                Remaining.Clear();
                for(int i=bodyCount-1;i<=bodyCount+3;i++)Remaining.Add(i);
                if(TriangulateRemaining())return true;
                Triangles.Clear();
            }
            Remaining.Clear();for(int i=0;i<count;i++)Remaining.Add(i);
            return TriangulateRemaining();
        }
        private static bool RibbonTopology(int bodyCount)
        {
            int count=InsetPoints.Count;
            Vector2 junction=InsetPoints[bodyCount-1],neck=InsetPoints[bodyCount+3];
            // The points either side of the head tip must be more than about 1.22 times as far
            // apart as junction and neck (1.5 in squared distance).
            if(Vector2.SqrMagnitude(InsetPoints[bodyCount]-InsetPoints[bodyCount+2])<=Vector2.SqrMagnitude(junction-neck)*1.5f)return false;
            Vector2 axis=(junction+neck)*.5f,previous=(InsetPoints[bodyCount-2]+InsetPoints[bodyCount+4])*.5f;
            // The tip must lie ahead of the junction–neck midpoint, measured along the direction
            // from the previous pair's midpoint.
            if(Vector2.Dot(InsetPoints[bodyCount+1]-axis,axis-previous)<=0f)return false;
            float orientation=0f;
            for(int i=0;i<bodyCount;i++)
            {
                // Paired side points need equal opacity, and both triangles of each side quad must
                // share one nonzero winding sign, or the quads could overlap or flip.
                if(Mathf.Abs(Opacities[i]-Opacities[count-1-i])>.0001f)return false;
                if(i+1==bodyCount)continue;
                Vector2 a=InsetPoints[i],d=InsetPoints[count-1-i],b=InsetPoints[i+1],c=InsetPoints[count-2-i];
                float left=Cross(d-a,b-a),right=Cross(d-b,c-b);
                if(Mathf.Abs(left)<.00001f||Mathf.Abs(right)<.00001f)return false;
                if(orientation==0f)orientation=left>0f?1f:-1f;
                if(left*orientation<=0f||right*orientation<=0f)return false;
            }
            return true;
        }
        /// <summary>
        /// Ear clipping over Remaining: a corner is cut when it turns with the polygon's winding
        /// and no other remaining point lies strictly inside its triangle, so points on an edge do
        /// not block it. Returns false when a full pass finds no ear, as with a self-crossing
        /// outline.
        /// </summary>
        private static bool TriangulateRemaining()
        {
            float area=0f;
            for(int i=0;i<Remaining.Count;i++)area+=Cross(InsetPoints[Remaining[i]],InsetPoints[Remaining[(i+1)%Remaining.Count]]);
            float orientation=area>0f?1f:-1f;
            while(Remaining.Count>3)
            {
                bool clipped=false;
                for(int turn=0;turn<Remaining.Count;turn++)
                {
                    int a=Remaining[(turn+Remaining.Count-1)%Remaining.Count],b=Remaining[turn],c=Remaining[(turn+1)%Remaining.Count];
                    Vector2 pa=InsetPoints[a],pb=InsetPoints[b],pc=InsetPoints[c];
                    if(Cross(pb-pa,pc-pb)*orientation<=.00001f)continue;
                    bool blocked=false;
                    for(int j=0;j<Remaining.Count;j++)
                    {
                        int index=Remaining[j];
                        if(index==a||index==b||index==c)continue;
                        Vector2 p=InsetPoints[index];
                        if(Cross(pb-pa,p-pa)*orientation>.00001f&&Cross(pc-pb,p-pb)*orientation>.00001f&&Cross(pa-pc,p-pc)*orientation>.00001f)
                        {
                            blocked=true;break;
                        }
                    }
                    if(blocked)continue;
                    Triangles.Add(a);Triangles.Add(b);Triangles.Add(c);Remaining.RemoveAt(turn);clipped=true;break;
                }
                if(!clipped)return false;
            }
            Triangles.Add(Remaining[0]);Triangles.Add(Remaining[1]);Triangles.Add(Remaining[2]);
            return true;
        }
        private static void AddQuad(int a,int b,int c,int d)
        {
            // a,b are one adjacent pair and c,d the next, so the triangles (a,b,c) and (c,b,d)
            // share the b–c diagonal.
            Triangles.Add(a);Triangles.Add(b);Triangles.Add(c);Triangles.Add(c);Triangles.Add(b);Triangles.Add(d);
        }
        private static float SignedArea(List<Vector2> points)
        {
            float area=0f;for(int i=0;i<points.Count;i++)area+=Cross(points[i],points[(i+1)%points.Count]);return area*.5f;
        }
        private static float Cross(Vector2 a,Vector2 b){return a.x*b.y-a.y*b.x;}
        private static bool Finite(float value){return !float.IsNaN(value)&&!float.IsInfinity(value);}
        private static Rect PixelBounds(Rect local)
        {
            Vector2 a=AtlasTmpText.GuiPixelPosition(new Vector2(local.xMin,local.yMin));
            Vector2 b=AtlasTmpText.GuiPixelPosition(new Vector2(local.xMax,local.yMin));
            Vector2 c=AtlasTmpText.GuiPixelPosition(new Vector2(local.xMin,local.yMax));
            Vector2 d=AtlasTmpText.GuiPixelPosition(new Vector2(local.xMax,local.yMax));
            return Rect.MinMaxRect(Mathf.Min(Mathf.Min(a.x,b.x),Mathf.Min(c.x,d.x)),Mathf.Min(Mathf.Min(a.y,b.y),Mathf.Min(c.y,d.y)),Mathf.Max(Mathf.Max(a.x,b.x),Mathf.Max(c.x,d.x)),Mathf.Max(Mathf.Max(a.y,b.y),Mathf.Max(c.y,d.y)));
        }
        private static Rect Intersection(Rect a,Rect b)
        {
            return Rect.MinMaxRect(Mathf.Max(a.xMin,b.xMin),Mathf.Max(a.yMin,b.yMin),Mathf.Min(a.xMax,b.xMax),Mathf.Min(a.yMax,b.yMax));
        }
        /// <summary>
        /// Destroys the GPU objects and empties the buffers; a later Draw reloads the shader and
        /// rebuilds the mesh.
        /// </summary>
        internal static void Release()
        {
            if(_mesh!=null)UnityEngine.Object.Destroy(_mesh);
            if(_material!=null)UnityEngine.Object.Destroy(_material);
            _mesh=null;_material=null;
            Points.Clear();InsetPoints.Clear();OuterPoints.Clear();FeatherPoints.Clear();Widths.Clear();Opacities.Clear();Remaining.Clear();Vertices.Clear();Colors.Clear();Triangles.Clear();
        }
    }
}
