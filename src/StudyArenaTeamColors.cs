/*
 * Recolours boat hulls by team in study modes. Hull copies a hull mesh and caches one copy per
 * capacity, writing the vertex red channel to mark three bands by radius and height. In LateUpdate
 * each boat switches its hull renderer to one shared instanced material and pushes team and skin
 * colours through a property block. Outside study modes it restores the original material.
 */
using UnityEngine;
using TalbeRen.Boats;using TalbeRen.Networking;
/// <summary>Pinta o corpo do barco com a paleta das equipes.</summary>
public sealed class StudyArenaTeamColors:MonoBehaviour
{
    static Mesh two,three,four;static Material shared;
    public static readonly string[] Names={"Coral","Azul","Amarela","Verde","Roxa","Laranja","Turquesa","Rosa","Marinho","Lima","Lilas","Branca","Cobre"};
    /// <summary>
    /// Colors runs parallel to Names, with 13 entries each.
    /// </summary>
    public static readonly Color[] Colors={new Color(1,.25f,.26f),new Color(.15f,.45f,1),new Color(1,.79f,.15f),new Color(.28f,.78f,.22f),new Color(.62f,.3f,.92f),new Color(1,.45f,.1f),new Color(.1f,.8f,.77f),new Color(.98f,.3f,.67f),new Color(.16f,.24f,.5f),new Color(.65f,.9f,.15f),new Color(.75f,.6f,1),new Color(.94f,.94f,.94f),new Color(.62f,.29f,.12f)};
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetCache(){if(two)Destroy(two);if(three)Destroy(three);if(four)Destroy(four);if(shared)Destroy(shared);two=null;three=null;four=null;shared=null;}
    public static Mesh Hull(int capacity,Mesh original=null)
    {
        // A cached mesh is returned even if a different original is passed in.
        if(capacity==2&&two)return two;if(capacity==3&&three)return three;if(capacity>=4&&four)return four;
        var mesh=original?original:Resources.Load<Mesh>(capacity>=4?"ArenaBoatHullFour":"ArenaBoatHull");if(!mesh)return null;
        // Hulls for capacity 4 and up, and supplied capacity 3 hulls, measure height on y. The
        // default smaller hull uses −z and measures radius in x–y.
        bool topHull=capacity>=4||(capacity==3&&original!=null);
        var clone=Instantiate(mesh);clone.name="Boia original - "+capacity+" setores - cores por equipe";
        var v=clone.vertices;var c=new Color32[v.Length];
        for(int i=0;i<v.Length;i++)
        {
            // Radius is measured across the hull axis and height along it, and bottom takes
            // priority over cheek, which takes priority over top; a vertex at radius .98 and
            // height .5 fails bottom but passes cheek, so its red channel is 190.
            float height=topHull?v[i].y:-v[i].z,radial=Mathf.Sqrt(v[i].x*v[i].x+(topHull?v[i].z*v[i].z:v[i].y*v[i].y));bool bottom=radial>.78f&&height<.32f;
            bool cheek=radial>.97f&&height<.55f;bool top=radial>.88f&&height>.52f;
            c[i]=new Color32((byte)(bottom?255:(cheek?190:(top?255:0))),0,0,255);
        }
        clone.colors32=c;if(capacity>=4)four=clone;else if(capacity==3)three=clone;else two=clone;return clone;
    }
    int last=-1,lastSkin=-1;TalbeRen.Boats.NetworkBoat boat;Renderer body;Material original;MaterialPropertyBlock block;
    public int Team=>boat?boat.OwnerTeam:-1;
    /// <summary>
    /// The original material is captured once so that Apply can restore it.
    /// </summary>
    void Awake(){boat=GetComponent<NetworkBoat>();block=new MaterialPropertyBlock();if(boat&&boat.VisibleHull){body=boat.VisibleHull.GetComponent<Renderer>();original=body.sharedMaterial;}Apply();}
    void LateUpdate(){Apply();}
    void Apply()
    {
        if(!boat||!body)return;var race=RaceState.Instance;bool study=race&&(race.IsRumble||StudyMapCatalog.Competition(race));
        if(!study){if(original)body.sharedMaterial=original;return;}
        // Uma instância compartilhada, com variação por boat instance, mantém as
        // cores isoladas sem trocar a malha nem criar um material por barco.
        if(!shared){shared=new Material(Shader.Find("Study/ArenaTeamBoat")){name="Cores das equipes - madeira preservada"};if(original&&original.mainTexture)shared.mainTexture=original.mainTexture;shared.enableInstancing=true;}
        if(body.sharedMaterial!=shared)body.sharedMaterial=shared;
        // The property block is rewritten only when the team or the skin changes.
        if(last!=boat.OwnerTeam||lastSkin!=boat.SkinId)
        {
            // Abs and modulo keep any team number inside the palette, so team −1 and team 14 both
            // use index 1.
            last=boat.OwnerTeam;lastSkin=boat.SkinId;body.GetPropertyBlock(block);block.SetColor("_TeamColor",Colors[Mathf.Abs(last)%Colors.Length]);
            block.SetColor("_Color",Color.white);
            // The personal colour is applied fully only for skin ids above 0.
            block.SetColor("_PersonalColor",TalbeRen.Cosmetics.CosmeticCatalog.BoatSkinColor(lastSkin));block.SetFloat("_PersonalAmount",lastSkin>0?1:0);body.SetPropertyBlock(block);
        }
    }
}
