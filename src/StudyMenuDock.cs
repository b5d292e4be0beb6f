/*
 * Builds a small dock under a given stage transform, on a given layer, from cube planks and beams
 * plus flat shadow quads. Build creates the child object and Create fills it. The dock makes two
 * materials of its own, which every piece shares and OnDestroy destroys.
 */
using UnityEngine;

public sealed class StudyMenuDock : MonoBehaviour
{
   Material wood, shadow;

   public static void Build(Transform stage, int layer)
   {
      GameObject dock = new GameObject("Deque 3D da apresentacao");
      dock.transform.SetParent(stage, false);
      dock.AddComponent<StudyMenuDock>().Create(layer);
   }

   void Create(int layer)
   {
      wood = new Material(Shader.Find("Study/MenuDockWood"));
      shadow = new Material(Shader.Find("Study/MenuGroundShadow"));
      // Eleven planks 0.18 apart span z from -0.72 to 1.08; the tint repeats every three planks.
      for (int index = 0; index < 11; index++)
         Plank(
            "Tabua " + index, new Vector3(0, -.065f, -.72f + index * .18f),
            new Vector3(2.65f, .13f, .174f),
            new Color(.74f + (index % 3) * .022f,
               .49f + (index % 3) * .015f, .265f + (index % 3) * .012f), layer);
      // Two beams run along the length under the plank ends, at x = ±1.08.
      foreach (float x in new float[] { -1.08f, 1.08f })
         Plank("Viga", new Vector3(x, -.09f, .18f), new Vector3(.18f, .10f, 1.96f),
            new Color(.34f, .21f, .11f), layer);
      Disc("Sombra do corpo", new Vector3(0, .004f, -.06f),
         new Vector2(1.3f, .8f), layer);
      Disc("Contato pe esquerdo", new Vector3(-.23f, .007f, .02f),
         new Vector2(.48f, .44f), layer);
      Disc("Contato pe direito", new Vector3(.23f, .007f, .02f),
         new Vector2(.48f, .44f), layer);
   }

   void Plank(string name, Vector3 pos, Vector3 size, Color color, int layer)
   {
      GameObject plank = GameObject.CreatePrimitive(PrimitiveType.Cube);
      plank.name = name;
      plank.layer = layer;
      plank.transform.SetParent(transform, false);
      plank.transform.localPosition = pos;
      plank.transform.localScale = size;
      // The collider is removed so the pieces are visual only.
      Destroy(plank.GetComponent<Collider>());
      Renderer renderer = plank.GetComponent<Renderer>();
      renderer.sharedMaterial = wood;
      // The property block gives each plank its own colour while every plank shares one wood
      // material.
      MaterialPropertyBlock block = new MaterialPropertyBlock();
      block.SetColor("_Color", color);
      renderer.SetPropertyBlock(block);
   }

   void Disc(string name, Vector3 pos, Vector2 size, int layer)
   {
      GameObject disc = GameObject.CreatePrimitive(PrimitiveType.Quad);
      disc.name = name;
      disc.layer = layer;
      disc.transform.SetParent(transform, false);
      disc.transform.localPosition = pos;
      // A 90° turn about X lays the quad flat, facing up, just above the planks.
      disc.transform.localRotation = Quaternion.Euler(90, 0, 0);
      disc.transform.localScale = new Vector3(size.x, size.y, 1);
      Destroy(disc.GetComponent<Collider>());
      disc.GetComponent<Renderer>().sharedMaterial = shadow;
   }

   void OnDestroy()
   {
      if (wood)
         Destroy(wood);
      if (shadow)
         Destroy(shadow);
   }
}
