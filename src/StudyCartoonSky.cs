/*
 * Builds a 1280 by 256 panoramic cloud texture on the CPU and a material from the StudyCartoonSky
 * shader that receives it as _Clouds. Sixteen clouds are drawn: eight front ones low in the image
 * and eight back ones higher, smaller and shifted half a slot. Each cloud is the union of six
 * ellipse blobs turned into a soft alpha and blended over earlier clouds, wrapping horizontally.
 * The result is converted to linear when needed and premultiplied; if the shader is missing,
 * Material stays null. Dispose destroys the material and texture.
 */
using UnityEngine;

public sealed class StudyCartoonSky
{
public Material Material{get;private set;}
Texture2D clouds;
public StudyCartoonSky()
{
    Shader shader=Resources.Load<Shader>("StudyCartoonSky");if(!shader)return;
    const int width=1280,height=256;Color32[] pixels=new Color32[width*height];
    // A fixed seed gives the same clouds on every run.
    System.Random random=new System.Random(73418);
    for(int cloudIndex=0;cloudIndex<16;cloudIndex++)
    {
        bool front=cloudIndex<8;float slot=cloudIndex%8;
        // Slots are width/8 = 160 pixels apart; front slot 0 centres at 48 pixels and back slot 0
        // at 115.2.
        float centerX=(slot+.3f+(front?0:.42f))*width/8f;
        float centerY=(front?.105f:.32f)*height+(float)random.NextDouble()*height*.055f;
        float scale=front?1:.85f,radiusX=(48f+(float)random.NextDouble()*35f)*scale,radiusY=(12f+(float)random.NextDouble()*8f)*scale;
        Vector2[] offsets={new Vector2(-.5f,-.12f),new Vector2(-.29f,.18f),new Vector2(.02f,.33f),new Vector2(.34f,.11f),new Vector2(.59f,-.14f),new Vector2(.02f,-.24f)};
        Vector2[] heights={new Vector2(.29f,.43f),new Vector2(.34f,.64f),new Vector2(.37f,.77f),new Vector2(.33f,.6f),new Vector2(.25f,.38f),new Vector2(.65f,.35f)};
        // Only the first five blobs are jittered; the sixth, wide base blob stays fixed.
        for(int b=0;b<5;b++){offsets[b].y+=((float)random.NextDouble()-.5f)*.17f;heights[b].y*=.9f+(float)random.NextDouble()*.2f;}
        // Rows are clamped to the image and reach 1.2 radii above the centre; columns are not
        // clamped but wrap when indexed.
        for(int y=Mathf.Max(0,Mathf.FloorToInt(centerY-radiusY));y<=Mathf.Min(255,Mathf.CeilToInt(centerY+radiusY*1.2f));y++)
        for(int x=Mathf.FloorToInt(centerX-radiusX);x<=Mathf.CeilToInt(centerX+radiusX);x++)
        {
            float dx=(x-centerX)/radiusX,dy=(y-centerY)/radiusY,distance=100;
            for(int b=0;b<offsets.Length;b++)
            {
                Vector2 p=new Vector2((dx-offsets[b].x)/heights[b].x,(dy-offsets[b].y)/heights[b].y);
                // Scaling by the smaller blob radius turns the ellipse distance into roughly
                // pixels; the minimum over blobs forms their union.
                distance=Mathf.Min(distance,(p.magnitude-1)*Mathf.Min(radiusX*heights[b].x,radiusY*heights[b].y));
            }
            // Alpha fades over about 1.4 pixels across the edge; pixels fully outside are skipped.
            float alpha=1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(-.7f,.7f,distance));if(alpha<=0)continue;
            Color color=Color.Lerp(new Color(.82f,.91f,1),Color.white,Mathf.SmoothStep(0,1,Mathf.InverseLerp(-.56f,.36f,dy)));
            int index=y*width+((x%width+width)%width);Color old=pixels[index];
            // Standard over blending; out_a is above zero because alpha is.
            float out_a=alpha+old.a*(1-alpha);Color out_c=(color*alpha+old*old.a*(1-alpha))/out_a;out_c.a=out_a;
            pixels[index]=out_c;
        }
    }
    bool linear=QualitySettings.activeColorSpace==ColorSpace.Linear;
    for(int p=0;p<pixels.Length;p++){Color color=pixels[p];if(linear)color=color.linear;color.r*=color.a;color.g*=color.a;color.b*=color.a;pixels[p]=color;}
    // The linear flag stops sRGB decoding, matching the manual conversion; U repeats so the
    // panorama wraps, V clamps.
    clouds=new Texture2D(width,height,TextureFormat.RGBA32,true,true){name="Nuvens cartoon - panorama",wrapModeU=TextureWrapMode.Repeat,wrapModeV=TextureWrapMode.Clamp,filterMode=FilterMode.Trilinear};
    // Builds mipmaps and marks the texture non-readable.
    clouds.SetPixels32(pixels);clouds.Apply(true,true);
    Material=new Material(shader){name="Ceu azul com nuvens cartoon"};
    Material.SetTexture("_Clouds",clouds);
}
public void Dispose(){if(Material)Object.Destroy(Material);if(clouds)Object.Destroy(clouds);}
}
