/*
 * Builds a UI graphic's mesh in code: either a shirt outline or one numbered icon, in the
 * graphic's color unless a shape passes its own tint. Shapes use coordinates given as fractions of
 * the RectTransform size, measured from its local origin. Each helper that adds vertices
 * multiplies by the rect size. Stroke, Ring, Quad and RoundedRect all end in Poly or Dot, which
 * read currentVertCount first so each shape indexes only its own vertices in the shared
 * VertexHelper.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Code-owned vector icon.</summary>
[RequireComponent(typeof(CanvasRenderer))]
public sealed class StudyMenuGlyph : MaskableGraphic
{
    /// <summary>
    /// When true, the shirt is drawn and Symbol is ignored. Assigning either field does not mark
    /// the graphic dirty, so a change shows up at the next mesh rebuild.
    /// </summary>
    public bool Shirt;
    /// <summary>
    /// Selects the branch in DrawSymbol. A value that no branch tests, such as 0 or 1, leaves the
    /// mesh empty.
    /// </summary>
    public int Symbol;

    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        // Clearing the buffer makes the center vertex added below index 0, which the shirt's
        // triangle fan relies on.
        mesh.Clear();
        if (!Shirt)
        {
            DrawSymbol(mesh);
            return;
        }
        var p = new[] { new Vector2(-.25f,.43f), new Vector2(-.12f,.32f), new Vector2(.12f,.32f), new Vector2(.25f,.43f), new Vector2(.5f,.22f), new Vector2(.35f,.04f), new Vector2(.25f,.13f), new Vector2(.25f,-.43f), new Vector2(-.25f,-.43f), new Vector2(-.25f,.13f), new Vector2(-.35f,.04f), new Vector2(-.5f,.22f) };
        var r = rectTransform.rect.size;
        // The fan hub sits at the local origin, and each triangle joins it to one outline edge.
        // The modulo closes the last edge, from point 12 back to point 1.
        mesh.AddVert(Vector2.zero, color, Vector2.zero);
        foreach (var v in p) mesh.AddVert(Vector2.Scale(v, r), color, Vector2.zero);
        for (int i=0;i<p.Length;i++) mesh.AddTriangle(0, 1+i, 1+((i+1)%p.Length));
    }

    /// <summary>
    /// Each Symbol value has its own independent if-block. Within a block, dark-tinted dots and
    /// polygons are added after the shape they mark.
    /// </summary>
    void DrawSymbol(VertexHelper mesh)
    {
        // Rotates a point 45° counter-clockwise by scaling with cos 45° ≈ .7071068. For example,
        // P(.45,0) becomes about (.318,.318) and P(0,.09) becomes about (-.064,.064).
        Vector2 P(float along, float across) => new Vector2((along - across) * .7071068f, (along + across) * .7071068f);
        // The eight strokes, 45° apart, run from radius .30 to .46, so they overlap the ring band,
        // which spans .285 to .395.
        if (Symbol == 22){Ring(mesh,.34f,.11f);for(int i=0;i<8;i++){float a=i*Mathf.PI*.25f;Vector2 q=new Vector2(Mathf.Cos(a),Mathf.Sin(a));Stroke(mesh,q*.30f,q*.46f,.14f);}}
        if(Symbol==2){Poly(mesh,new[]{P(-.27f,-.09f),P(.28f,-.09f),P(.28f,.09f),P(-.27f,.09f)});Poly(mesh,new[]{P(-.45f,0),P(-.30f,-.09f),P(-.30f,.09f)});Poly(mesh,new[]{P(.33f,-.09f),P(.40f,-.09f),P(.45f,-.04f),P(.45f,.04f),P(.40f,.09f),P(.33f,.09f)});}
        if(Symbol==18){Dot(mesh,new Vector2(-.15f,.25f),.16f,color);Dot(mesh,new Vector2(.23f,.19f),.13f,color);RoundedRect(mesh,new Vector2(-.43f,-.35f),new Vector2(.1f,.04f),.15f);RoundedRect(mesh,new Vector2(.14f,-.35f),new Vector2(.46f,-.01f),.10f);}
        // The open outline goes up from (-.25,-.02), around a radius-.25 half circle centered at
        // (0,.18) sampled from angle π to 0 in 16 steps, and down to (.25,-.02).
        if(Symbol==21){var pts=new List<Vector2>{new Vector2(-.25f,-.02f),new Vector2(-.25f,.18f)};for(int i=0;i<=16;i++){float a=Mathf.PI-Mathf.PI*i/16;pts.Add(new Vector2(Mathf.Cos(a)*.25f,.18f+Mathf.Sin(a)*.25f));}pts.Add(new Vector2(.25f,-.02f));Outline(mesh,pts,.10f,false);RoundedRect(mesh,new Vector2(-.38f,-.43f),new Vector2(.38f,.08f),.08f);var k=new Color(.025f,.10f,.22f);Dot(mesh,new Vector2(0,-.12f),.075f,k);Stroke(mesh,new Vector2(0,-.12f),new Vector2(0,-.27f),.065f,k);}
        if(Symbol==20){Stroke(mesh,new Vector2(-.32f,0),new Vector2(.32f,0),.13f);Stroke(mesh,new Vector2(0,-.32f),new Vector2(0,.32f),.13f);}
        if(Symbol==19){Stroke(mesh,new Vector2(.04f,.36f),new Vector2(.37f,.36f),.085f);Stroke(mesh,new Vector2(.37f,.36f),new Vector2(.37f,-.36f),.085f);Stroke(mesh,new Vector2(.37f,-.36f),new Vector2(.04f,-.36f),.085f);Stroke(mesh,new Vector2(-.42f,0),new Vector2(.12f,0),.09f);Stroke(mesh,new Vector2(-.04f,.17f),new Vector2(.13f,0),.09f);Stroke(mesh,new Vector2(.13f,0),new Vector2(-.04f,-.17f),.09f);}
        if(Symbol==3){Stroke(mesh,new Vector2(-.4f,.2f),new Vector2(.3f,.2f),.15f);Stroke(mesh,new Vector2(.4f,-.2f),new Vector2(-.3f,-.2f),.15f);Poly(mesh,new[]{new Vector2(.12f,.45f),new Vector2(.45f,.2f),new Vector2(.12f,-.05f)});Poly(mesh,new[]{new Vector2(-.12f,-.45f),new Vector2(-.45f,-.2f),new Vector2(-.12f,.05f)});}
        if(Symbol==4){RoundedRect(mesh,new Vector2(-.35f,-.28f),new Vector2(.35f,.24f),.10f);RoundedRect(mesh,new Vector2(-.49f,-.13f),new Vector2(-.32f,.10f),.06f);RoundedRect(mesh,new Vector2(.32f,-.13f),new Vector2(.49f,.10f),.06f);Stroke(mesh,new Vector2(0,.24f),new Vector2(0,.42f),.08f);Dot(mesh,new Vector2(0,.44f),.08f,color);var e=new Color(.025f,.10f,.22f);Dot(mesh,new Vector2(-.16f,-.01f),.08f,e);Dot(mesh,new Vector2(.16f,-.01f),.08f,e);}
        // The side columns use radius .13 and the center column, drawn last, uses .17 and sits
        // higher. Each column is a head dot, a dot .015 wider, and a rounded body down to -.35.
        if(Symbol==5) foreach(float x in new[] {-.32f,.32f,0f}){bool t=x==0;float r=t?.17f:.13f;Dot(mesh,new Vector2(x,t?.27f:.2f),r,color);Dot(mesh,new Vector2(x,t?-.08f:-.13f),r+.015f,color);RoundedRect(mesh,new Vector2(x-r-.015f,-.35f),new Vector2(x+r+.015f,t?-.08f:-.13f),.035f);}
        if(Symbol==6){Stroke(mesh,new Vector2(.22f,.33f),new Vector2(-.15f,0),.15f);Stroke(mesh,new Vector2(-.15f,0),new Vector2(.22f,-.33f),.15f);}
        if(Symbol==7){Ring(mesh,.44f,.07f);Stroke(mesh,new Vector2(0,.28f),Vector2.zero,.06f);Stroke(mesh,Vector2.zero,new Vector2(.23f,-.11f),.06f);}
        if(Symbol==8){Stroke(mesh,new Vector2(-.33f,0),new Vector2(-.08f,-.25f),.15f);Stroke(mesh,new Vector2(-.08f,-.25f),new Vector2(.37f,.30f),.15f);}
        if(Symbol==9){Dot(mesh,Vector2.zero,.45f,color);var k=new Color(.015f,.105f,.22f);Poly(mesh,new[]{new Vector2(-.27f,.28f),new Vector2(-.08f,.35f),new Vector2(.02f,.24f),new Vector2(-.08f,.10f),new Vector2(-.03f,-.02f),new Vector2(-.22f,.01f),new Vector2(-.33f,.17f)},k);Poly(mesh,new[]{new Vector2(-.12f,-.03f),new Vector2(.04f,-.08f),new Vector2(.10f,-.23f),new Vector2(-.04f,-.37f),new Vector2(-.10f,-.23f)},k);Poly(mesh,new[]{new Vector2(.14f,.26f),new Vector2(.32f,.20f),new Vector2(.38f,.03f),new Vector2(.23f,-.02f),new Vector2(.11f,.09f)},k);}
        if(Symbol==10){Dot(mesh,Vector2.zero,.45f,color);var k=new Color(.015f,.10f,.22f);Dot(mesh,new Vector2(0,.22f),.065f,k);Stroke(mesh,new Vector2(0,.04f),new Vector2(0,-.28f),.10f,k);}
        if(Symbol==11){Quad(mesh,new Vector2(-.27f,0),new Vector2(.27f,.39f));Quad(mesh,new Vector2(-.07f,-.26f),new Vector2(.07f,.04f));Quad(mesh,new Vector2(-.26f,-.40f),new Vector2(.26f,-.29f));Stroke(mesh,new Vector2(-.29f,.27f),new Vector2(-.45f,.27f),.08f);Stroke(mesh,new Vector2(-.45f,.27f),new Vector2(-.33f,-.02f),.08f);Stroke(mesh,new Vector2(.29f,.27f),new Vector2(.45f,.27f),.08f);Stroke(mesh,new Vector2(.45f,.27f),new Vector2(.33f,-.02f),.08f);}
        if(Symbol==12){Stroke(mesh,new Vector2(-.22f,.02f),new Vector2(-.39f,-.15f),.12f);Stroke(mesh,new Vector2(-.39f,-.15f),new Vector2(-.39f,-.29f),.12f);Stroke(mesh,new Vector2(-.39f,-.29f),new Vector2(-.24f,-.42f),.12f);Stroke(mesh,new Vector2(-.24f,-.42f),new Vector2(-.10f,-.42f),.12f);Stroke(mesh,new Vector2(-.10f,-.42f),new Vector2(.06f,-.25f),.12f);Stroke(mesh,new Vector2(-.06f,.25f),new Vector2(.10f,.42f),.12f);Stroke(mesh,new Vector2(.10f,.42f),new Vector2(.24f,.42f),.12f);Stroke(mesh,new Vector2(.24f,.42f),new Vector2(.39f,.29f),.12f);Stroke(mesh,new Vector2(.39f,.29f),new Vector2(.39f,.15f),.12f);Stroke(mesh,new Vector2(.39f,.15f),new Vector2(.22f,-.02f),.12f);}
        if(Symbol==13){Poly(mesh,new[]{new Vector2(-.49f,0),new Vector2(-.22f,.30f),new Vector2(.22f,.30f),new Vector2(.49f,0),new Vector2(.22f,-.30f),new Vector2(-.22f,-.30f)});Dot(mesh,Vector2.zero,.20f,new Color(.010f,.25f,.51f));Dot(mesh,Vector2.zero,.09f,color);}
        if(Symbol==14){var red=new Color(.94f,.22f,.19f);Dot(mesh,Vector2.zero,.48f,new Color(.01f,.06f,.14f));Dot(mesh,Vector2.zero,.43f,red);Dot(mesh,Vector2.zero,.32f,Color.white);Dot(mesh,Vector2.zero,.22f,red);Dot(mesh,Vector2.zero,.11f,Color.white);Stroke(mesh,Vector2.zero,new Vector2(.4f,.4f),.07f);}
        if(Symbol==15){Outline(mesh,new[]{new Vector2(-.38f,-.23f),new Vector2(-.43f,.23f),new Vector2(-.18f,.04f),new Vector2(0,.37f),new Vector2(.18f,.04f),new Vector2(.43f,.23f),new Vector2(.38f,-.23f)},.075f,true);Stroke(mesh,new Vector2(-.36f,-.37f),new Vector2(.36f,-.37f),.075f);}
        // Each Curve starts where the previous segment ended, and Curve omits its start point, so
        // the path has no duplicate points. The single added point (.13,-.16) supplies a straight
        // stretch.
        if(Symbol==16){var pts=new List<Vector2>{new Vector2(-.22f,.29f)};Curve(pts,new Vector2(-.22f,.29f),new Vector2(-.34f,.30f),new Vector2(-.38f,.17f),new Vector2(-.41f,.02f));Curve(pts,new Vector2(-.41f,.02f),new Vector2(-.48f,-.22f),new Vector2(-.45f,-.38f),new Vector2(-.33f,-.37f));Curve(pts,new Vector2(-.33f,-.37f),new Vector2(-.26f,-.36f),new Vector2(-.20f,-.18f),new Vector2(-.13f,-.16f));pts.Add(new Vector2(.13f,-.16f));Curve(pts,new Vector2(.13f,-.16f),new Vector2(.20f,-.18f),new Vector2(.26f,-.36f),new Vector2(.33f,-.37f));Curve(pts,new Vector2(.33f,-.37f),new Vector2(.45f,-.38f),new Vector2(.48f,-.22f),new Vector2(.41f,.02f));Curve(pts,new Vector2(.41f,.02f),new Vector2(.38f,.17f),new Vector2(.34f,.30f),new Vector2(.22f,.29f));Outline(mesh,pts,.065f,true);Stroke(mesh,new Vector2(-.29f,.015f),new Vector2(-.13f,.015f),.065f);Stroke(mesh,new Vector2(-.21f,-.065f),new Vector2(-.21f,.095f),.065f);foreach(var q in new[]{new Vector2(.21f,.105f),new Vector2(.29f,.015f),new Vector2(.21f,-.075f),new Vector2(.13f,.015f)})Dot(mesh,q,.033f,color);}
        // The nine cells are colored as a checkerboard by (x+y)%2. For example, cell x=1, y=2 has
        // corners (.01,.31), (.20,.28), (.20,.40) and (.01,.43).
        if(Symbol==17){Stroke(mesh,new Vector2(-.36f,-.43f),new Vector2(-.20f,.43f),.07f);for(int y=0;y<3;y++)for(int x=0;x<3;x++){float start=-.18f+x*.19f,baseY=.07f+y*.12f;Poly(mesh,new[]{new Vector2(start,baseY),new Vector2(start+.19f,baseY-.03f),new Vector2(start+.19f,baseY+.09f),new Vector2(start,baseY+.12f)},(x+y)%2==0?color:new Color(.02f,.14f,.27f));}}
    }

    /// <summary>
    /// Appends eight samples of the cubic Bézier a–b–c–d at t = 1/8 through 1, so the caller must
    /// already have added a. At t = 1, u is 0 and the sample equals d exactly.
    /// </summary>
    static void Curve(List<Vector2> points,Vector2 a,Vector2 b,Vector2 c,Vector2 d)
    {
        for(int i=1;i<=8;i++){float t=i/8f,u=1-t;points.Add(u*u*u*a+3*u*u*t*b+3*u*t*t*c+t*t*t*d);}
    }

    /// <summary>
    /// Turns a polyline into a band: each point gets two vertices, offset both ways along the
    /// average of the left-hand normals of its incoming and outgoing segments. An open path's end
    /// points reuse their one segment's direction, so the ends are cut square.
    /// </summary>
    void Outline(VertexHelper mesh,IList<Vector2> points,float width,bool closed)
    {
        var s=rectTransform.rect.size; int start=mesh.currentVertCount; int n=points.Count;
        // The offset is half the width divided by the dot of the averaged normal with the outgoing
        // normal, which widens corners. A straight run gives width/2, and a 90° turn gives about
        // .71 × width. The cap at width takes over once the dot drops below .5.
        for(int i=0;i<n;i++){var incoming=points[i]-points[(i+n-1)%n];var outgoing=points[(i+1)%n]-points[i];if(!closed&&i==0)incoming=outgoing;if(!closed&&i==n-1)outgoing=incoming;var normal=(new Vector2(-incoming.y,incoming.x).normalized+new Vector2(-outgoing.y,outgoing.x).normalized).normalized;float length=Mathf.Min(width*.5f/Mathf.Max(.35f,Vector2.Dot(normal,new Vector2(-outgoing.y,outgoing.x).normalized)),width);mesh.AddVert(Vector2.Scale(points[i]+normal*length,s),color,Vector2.zero);mesh.AddVert(Vector2.Scale(points[i]-normal*length,s),color,Vector2.zero);}
        // Each segment gets two triangles between vertex pairs 2i/2i+1 and 2a/2a+1. An open path
        // has n−1 segments, and a closed one has n.
        for(int i=0;i<(closed?n:n-1);i++){int a=(i+1)%n;mesh.AddTriangle(start+i*2,start+a*2,start+i*2+1);mesh.AddTriangle(start+a*2,start+a*2+1,start+i*2+1);}
    }

    /// <summary>
    /// Places six points per corner at 18° steps, covering the full quarter arc. The corners go
    /// clockwise: top-right, bottom-right, bottom-left, top-left. Poly then fans all 24 points from
    /// the first.
    /// </summary>
    void RoundedRect(VertexHelper mesh, Vector2 min, Vector2 max, float radius)
    {
        var p = new Vector2[24];
        for(int corner=0;corner<4;corner++)
        {
            float cx = corner<2 ? max.x-radius : min.x+radius;
            float cy = corner==0 || corner==3 ? max.y-radius : min.y+radius;
            var center=new Vector2(cx,cy);
            for(int step=0;step<6;step++){float a=(90-corner*90-step*18)*Mathf.Deg2Rad;p[corner*6+step]=center+new Vector2(Mathf.Cos(a),Mathf.Sin(a))*radius;}
        }
        Poly(mesh,p);
    }

    /// <summary>
    /// Splits the annulus into 48 separate 7.5° quads between radius − width/2 and radius +
    /// width/2.
    /// </summary>
    void Ring(VertexHelper mesh,float radius,float width){const int segments=48;for(int i=0;i<segments;i++){float a=i*Mathf.PI*2/segments,b=(i+1)*Mathf.PI*2/segments;var n=new Vector2(Mathf.Cos(a),Mathf.Sin(a));var m=new Vector2(Mathf.Cos(b),Mathf.Sin(b));Poly(mesh,new[]{n*(radius-width*.5f),n*(radius+width*.5f),m*(radius+width*.5f),m*(radius-width*.5f)},null);}}

    /// <summary>
    /// Fans the polygon from its first point, which covers convex outlines. With fewer than three
    /// points, no triangle is added. A null tint falls back to the graphic's color.
    /// </summary>
    void Poly(VertexHelper mesh, Vector2[] points, Color? tint = null)
    {
        int a = mesh.currentVertCount;
        var s=rectTransform.rect.size;
        foreach (var p in points)
            mesh.AddVert(Vector2.Scale(p,s), tint ?? color, Vector2.zero);
        for (int i = 1; i < points.Length - 1; i++)
            mesh.AddTriangle(a, a + i, a + i + 1);
    }

    void Quad(VertexHelper mesh, Vector2 min, Vector2 max)
    {
        Poly(mesh, new[] { min, new Vector2(min.x, max.y), max, new Vector2(max.x, min.y) });
    }

    /// <summary>
    /// The end dots make round caps and fill the joints between chained strokes, as in symbols 12
    /// and 19.
    /// </summary>
    void Stroke(VertexHelper mesh, Vector2 a, Vector2 b, float width, Color? tint = null)
    {
        // The perpendicular is taken before scaling, so on a non-square rect the thickness depends
        // on direction. If a equals b, the normal is zero and only the dots remain.
        var normal = new Vector2(-(b - a).y, (b - a).x).normalized * width * .5f;
        Poly(mesh, new[] { a - normal, a + normal, b + normal, b - normal }, tint);
        Dot(mesh, a, width * .5f, tint ?? color);
        Dot(mesh, b, width * .5f, tint ?? color);
    }

    /// <summary>
    /// Uses a center vertex and 32 rim vertices 11.25° apart, fanned from the center. The modulo
    /// wraps the last triangle back to rim vertex 1. Per-axis scaling turns the disc into an
    /// ellipse on a non-square rect.
    /// </summary>
    void Dot(VertexHelper mesh, Vector2 center, float radius, Color tint)
    {
        int a = mesh.currentVertCount; var s = rectTransform.rect.size;
        mesh.AddVert(Vector2.Scale(center,s), tint, Vector2.zero);
        for (int i = 0; i < 32; i++)
        {
            float r = i * Mathf.PI / 16f;
            mesh.AddVert(Vector2.Scale(center + new Vector2(Mathf.Cos(r), Mathf.Sin(r)) * radius, s), tint, Vector2.zero);
        }
        for (int i = 0; i < 32; i++) mesh.AddTriangle(a, a + 1 + i, a + 1 + (i + 1) % 32);
    }
}
