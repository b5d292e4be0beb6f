/*
 * Tints the gas particle emitters of players, and draws a small animated preview of the chosen
 * tint in the menu. A player's choice is kept in PlayerPrefs. A stored value from the older
 * palette is remapped once before any read or write. Apply works out each player's effect through
 * EffectiveIndex. It saves the emitter's own colours the first time it sees that emitter, then
 * rewrites the start colour and sets a white lifetime gradient. Restore and Release put the saved
 * colours back and drop the cache entry. The preview graphic builds its soft puffs from
 * SampleColor, so it matches the in-game colours.
 */
using FishNet.Object;
using TalbeRen.Networking;
using TalbeRen.Players;
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

/// <summary>Purely visual Row Gas variants; gameplay wind physics is untouched.</summary>
public static class StudyGasCosmetics
{
    /// <summary>
    /// Index 0 is the untinted default and every other index is a special effect. Names and Colors
    /// are read by the same index, so both must keep the same length and order.
    /// </summary>
    public static readonly string[] Names =
    {
        "NORMAL","ROXO","COLORIDO","AZUL","VERMELHO","ARCO-ÍRIS","ROSA","LARANJA"
    };
    public static readonly Color[] Colors =
    {
        new(0.55f,.9f,.06f),new(.62f,.08f,.98f),new(.98f,.15f,.65f),new(.08f,.42f,.98f),
        new(.98f,.08f,.12f),new(.72f,.15f,.98f),new(.98f,.18f,.52f),new(1,.42f,.06f)
    };
    /// <summary>
    /// Key holds the chosen index. PaletteKey marks that the one-time remap has run, once it
    /// reaches 2.
    /// </summary>
    const string Key = "Study.Gas.Effect", PaletteKey = "Study.Gas.PaletteVersion";
    public const int Rainbow = 5;

    /// <summary>
    /// Counts every effect except index 0; BotEffect only draws from this range.
    /// </summary>
    public static int SpecialCount => Names.Length - 1;
    /// <summary>
    /// Clears the per-emitter cache at subsystem registration, so instance IDs from an earlier play
    /// session are not reused when domain reload is off.
    /// </summary>
    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
    static void Reset() => originals.Clear();

    static void MigratePalette()
    {
        if(PlayerPrefs.GetInt(PaletteKey,0) >= 2) return;
        if(PlayerPrefs.HasKey(Key))
        {
            // Maps each old stored index to the new list. For example, an old 7 becomes 0 and an
            // old 8 becomes 7. A negative value or one of 12 or more resets to 0.
            int[] remap={0,1,2,3,4,5,6,0,7,1,3,7};
            int old=PlayerPrefs.GetInt(Key,0);
            PlayerPrefs.SetInt(Key,old>=0&&old<remap.Length?remap[old]:0);
        }
        PlayerPrefs.SetInt(PaletteKey,2);
        PlayerPrefs.Save();
    }
    sealed class Original
    {
        public ParticleSystem.MinMaxGradient start;
        public ParticleSystem.MinMaxGradient life;
        public ParticleSystem.MinMaxGradient neutral;
        public bool enabled;
        /// <summary>
        /// -1 means nothing has been applied yet, so the first Apply always writes colours.
        /// </summary>
        public int applied=-1;
    }
    /// <summary>
    /// Keyed by ParticleSystem instance ID. An entry lives until Restore removes it.
    /// </summary>
    static readonly Dictionary<int,Original> originals=new();

    public static int Selected
    {
        // Clamps so a damaged or out-of-range pref can never index past Names.
        get { MigratePalette(); return Mathf.Clamp(PlayerPrefs.GetInt(Key,0),0,Names.Length-1); }
    }
    public static string Label => Names[Selected] + (StudyRemoveAdsStore.Ensure().NoAds?"  >":"  +");
    public static bool Select(int index)
    {
        MigratePalette();
        index=Mathf.Clamp(index,0,Names.Length-1);
        // Index 0 can always be chosen. Specials are refused, with false, unless NoAds is set.
        if(index > 0 && !StudyRemoveAdsStore.Ensure().NoAds) return false;
        PlayerPrefs.SetInt(Key,index);
        PlayerPrefs.Save();
        return true;
    }
    /// <summary>
    /// Wraps from the last index back to 0. Without NoAds, the step from 0 to 1 is refused, so the
    /// choice stays at 0.
    /// </summary>
    public static void SelectNext() => Select((Selected+1)%Names.Length);
    public static int BotEffect(int objectId,uint roundTick)
    {
        // Integer mix is independent of floats; every client resolves the same value.
        uint h=roundTick; h^=h>>16; h*=0x7FEB352Du; h^=h>>15;
        // The result lies from 1 to SpecialCount, 1 to 7 with eight names, so bots never get the
        // plain gas. Mixing in objectId gives each bot of the same round its own effect.
        return 1+(int)(((uint)(objectId+(int)h))%(uint)SpecialCount);
    }
    public static Color SampleColor(int effect,float phase)
    {
        // Effects 5 and 2 turn phase into a hue that wraps every 1.0. All other effects return a
        // fixed colour, with the index clamped into Colors.
        if(effect==Rainbow||effect==2) return Color.HSVToRGB(Mathf.Repeat(phase,1f),.9f,.98f);
        return Colors[Mathf.Clamp(effect,0,Colors.Length-1)];
    }
    public static int EffectiveIndex(PiratePlayer player,bool owner)
    {
        var state=RaceState.Instance;
        // Bot effects only apply in local mode, outside the lobby, for spawned players. Otherwise
        // they fall through to the owner rule.
        if(StudyLocalMode.Enabled && player&&state&&!state.InLobby
           && player.NetworkObject&&player.NetworkObject.IsSpawned)
        {
            bool bot=player.ClientId<0;
            // A player with a non-negative client ID still counts as a bot when its StudyBot says
            // it is not human.
            if(!bot && player.TryGetComponent(out StudyBot sb)) bot=!sb.IsHuman;
            if(bot) return BotEffect(player.NetworkObject.ObjectId,state._runStartTick.Value);
        }
        // Only the owning player with NoAds sees their own choice. Everyone else, and owners
        // without NoAds, get 0.
        return owner&&StudyRemoveAdsStore.Ensure().NoAds?Selected:0;
    }
    public static void Apply(ParticleSystem system,bool owner,PiratePlayer player=null)
    {
        if(!system) return;
        int index=EffectiveIndex(player,owner);
        int id=system.GetInstanceID(); var main=system.main;
        var over=system.colorOverLifetime;
        // Saves the start colour, lifetime colour and enabled flag once per emitter. It also saves
        // a white copy of the lifetime colour that keeps its alpha, so later tints are not
        // multiplied by the authored lifetime hue.
        if(!originals.TryGetValue(id,out Original saved))
        {
            saved=new(){start=Copy(main.startColor,false),life=Copy(over.color,false),
                neutral=Copy(over.color,true),enabled=over.enabled};
            originals[id]=saved;
        }
        // Effect 2 changes with Time.time, so it is rewritten on every call. Every other effect is
        // skipped once it has been applied.
        if(saved.applied==index && index!=2) return;
        // Spreads players' cycles apart. ObjectId 10 gives a phase offset of 1.73.
        float phase=player&&player.NetworkObject ? player.NetworkObject.ObjectId*0.173f : 0f;
        if(index==Rainbow)
        {
            // Each emitted puff picks a random hue; alpha follows the original start colour.
            var gradient=new Gradient();
            // Eight hue keys at 0, 1/7, … 1 span the full hue wheel. RandomColor mode then samples
            // one point per emitted particle.
            var keys=new GradientColorKey[8];
            for(int i=0;i<keys.Length;i++) keys[i]=new(SampleColor(Rainbow,i/7f),i/7f);
            // Reuses the original start alpha, so the rainbow puffs fade as the authored ones did.
            gradient.SetKeys(keys,StartAlpha(saved.start));
            main.startColor = new ParticleSystem.MinMaxGradient(gradient){
                mode=ParticleSystemGradientMode.RandomColor};
        }
        else
        {
            // For a fixed colour, only the RGB changes. The alpha comes from the saved start
            // colour's single colour value.
            Color color=SampleColor(index,Time.time*.35f+phase); color.a=saved.start.color.a;
            main.startColor=color;
        }
        // The emitter is already the tinted local gas; lifetime keeps its fade.
        if(saved.applied!=index) over.color=saved.neutral;
        saved.applied=index;
    }
    /// <summary>
    /// Gets alpha keys from whichever mode the start colour uses. TwoGradients takes its max
    /// gradient, and single colours become a flat pair of keys.
    /// </summary>
    static GradientAlphaKey[] StartAlpha(ParticleSystem.MinMaxGradient value)
    {
        switch(value.mode)
        {
            case ParticleSystemGradientMode.TwoColors:
                return new[]{new GradientAlphaKey(value.colorMin.a,0),new GradientAlphaKey(value.colorMax.a,1)};
            case ParticleSystemGradientMode.Gradient:
            case ParticleSystemGradientMode.RandomColor:
                return value.gradient.alphaKeys;
            case ParticleSystemGradientMode.TwoGradients:
                return value.gradientMax.alphaKeys;
            default:
                return new[]{new GradientAlphaKey(value.color.a,0),new GradientAlphaKey(value.color.a,1)};
        }
    }
    /// <summary>
    /// Returns a new Gradient, so the cached copies do not share an object with the emitter. With
    /// neutral set, the colour keys become plain white and the alpha keys are kept.
    /// </summary>
    static Gradient Copy(Gradient source,bool neutral)
    {
        if(source==null) return null;
        return new Gradient{mode=source.mode,
            colorKeys=neutral ? new[]{new GradientColorKey(Color.white,0),
                new GradientColorKey(Color.white,1)} : source.colorKeys,
            alphaKeys=source.alphaKeys};
    }
    /// <summary>
    /// The struct is changed on its local copy. The gradient fields are replaced with fresh copies,
    /// so the cached value does not point at the emitter's own gradients.
    /// </summary>
    static ParticleSystem.MinMaxGradient Copy(ParticleSystem.MinMaxGradient value,bool neutral)
    {
        switch(value.mode)
        {
            case ParticleSystemGradientMode.Color:
                if(neutral) value.color=new(1,1,1,value.color.a);
                break;
            case ParticleSystemGradientMode.TwoColors:
                if(neutral)
                {
                    value.colorMin=new(1,1,1,value.colorMin.a);
                    value.colorMax=new(1,1,1,value.colorMax.a);
                }
                break;
            case ParticleSystemGradientMode.TwoGradients:
                value.gradientMin=Copy(value.gradientMin,neutral);
                value.gradientMax=Copy(value.gradientMax,neutral);
                break;
            // Covers the Gradient and RandomColor modes, which both keep their data in the single
            // gradient field.
            default:
                value.gradient=Copy(value.gradient,neutral);
                break;
        }
        return value;
    }
    static void Restore(ParticleSystem system)
    {
        if(!system||!originals.TryGetValue(system.GetInstanceID(),out Original saved)) return;
        var main=system.main; var over=system.colorOverLifetime;
        main.startColor=Copy(saved.start,false); over.color=Copy(saved.life,false);
        // Removing the entry makes the next Apply capture this emitter's colours again.
        over.enabled=saved.enabled; originals.Remove(system.GetInstanceID());
    }
    public static void Release(ParticleSystem system)
    {
        if(!system) return;
        Restore(system); originals.Remove(system.GetInstanceID());
    }
}

/// <summary>Menu preview of the selected gas effect.</summary>
[RequireComponent(typeof(CanvasRenderer))]
public sealed class StudyGasPreviewGraphic : MaskableGraphic
{
    /// <summary>
    /// Unscaled time for the next redraw, so the preview stays animated while the game is paused.
    /// </summary>
    float next;
    void Update()
    {
        if(Time.unscaledTime<next) return;
        // Limits mesh rebuilds to 24 per second rather than every frame.
        next=Time.unscaledTime+1f/24f;
        SetVerticesDirty();
    }
    protected override void OnPopulateMesh(UnityEngine.UI.VertexHelper mesh)
    {
        mesh.Clear();
        // Shows the front end's customization choice when one exists. Otherwise it shows the saved
        // choice, falling back to 0 without NoAds.
        int effect=StudyFrontEnd.Instance?StudyFrontEnd.Instance.CustomizationPreviewGas
            :StudyRemoveAdsStore.Ensure().NoAds?StudyGasCosmetics.Selected:0;
        for(int particle=0;particle<11;particle++)
        {
            // Each of the 11 puffs is offset by 0.091 in its lifetime, and each cycle takes about
            // 2.6 seconds.
            float life=Mathf.Repeat(Time.unscaledTime*.38f+particle*.091f,1f);
            float radius=Mathf.Lerp(13,36,life);
            // Over one lifetime, a puff drifts left from x 65 to x −95 and rises 38 units from a
            // per-puff starting height.
            Vector2 center=new(65-life*160,Mathf.Sin(particle*4.8f)*22+life*38);
            // Effect 5 gives each puff a fixed hue 0.13 apart, while the other effects share one
            // colour over time.
            Color color=StudyGasCosmetics.SampleColor(effect,effect==5?particle*.13f:Time.unscaledTime*.35f);
            // Fades in and out, peaking at 0.78 alpha at mid-life.
            color.a = Mathf.Sin(life*Mathf.PI)*.78f;
            int start=mesh.currentVertCount;
            mesh.AddVert(center,color,Vector2.zero);
            // One centre vertex, then an inner ring of 20 at 0.6 of the radius and 70% alpha, then
            // a fully transparent outer ring. This gives a soft edge.
            for(int ring=0;ring<2;ring++)
            {
                Color tint=color; tint.a=ring==0?color.a*.7f:0f;
                for(int side=0;side<20;side++)
                {
                    float angle=side*Mathf.PI*2/20;
                    mesh.AddVert(center+new Vector2(Mathf.Cos(angle),Mathf.Sin(angle))
                        *radius*(ring==0?.6f:1),tint,Vector2.zero);
                }
            }
            for(int side=0;side<20;side++)
            {
                // o is an inner-ring vertex and o+20 is the outer-ring vertex beside it. n wraps,
                // so side 19 joins back to side 0.
                int o=start+1+side,n=start+1+(side+1)%20;
                // The first triangle fans from the centre to the inner ring. The next two fill the
                // band between the inner and outer rings.
                mesh.AddTriangle(start,o,n); mesh.AddTriangle(o,o+20,n);
                mesh.AddTriangle(n,o+20,n+20);
            }
        }
    }
}
