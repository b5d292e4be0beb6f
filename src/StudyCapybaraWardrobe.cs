/*
 * Keeps the player's chosen capybara skin index, stored in PlayerPrefs, and applies it to the
 * local pirate. Update toggles the open flag on the C key every frame, then at most every 0.4
 * seconds of unscaled time finds the local pirate through CoreSystemHandler and ConnectionSystem,
 * falls back to skin 0 if the selection is locked, and either sends a cosmetic request (local
 * mode) or sets the skin component directly. Select checks the unlock, saves the index and applies
 * it at once outside local mode.
 */
using FishNet.Object;
using ObveRa;
using ObveRa.TalbeRen;
using TalbeRen.Players;
using TalbeRen.Systems;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;

public sealed class StudyCapybaraWardrobe:MonoBehaviour
{
const string Preference="Study.Capybara.Skin";
bool open;int requestedSkin=-1;StudyCapybaraSkin current;PirateCosmetics requestedCosmetics;float nextSearch;
public static StudyCapybaraWardrobe Instance{get;private set;}
public int Selected{get;private set;}
public bool IsOpen=>open;
void Awake()
{Instance=this;Selected=Mathf.Clamp(PlayerPrefs.GetInt(Preference,0),0,StudyCapybaraSkin.Names.Length-1);}
void OnDestroy(){if(Instance==this)Instance=null;}
void Update()
{
    if(StudyTestSession.Autoplay)return;
    // The toggle runs before the throttle so a key press on a skipped frame is not lost.
    if(Keyboard.current!=null&&Keyboard.current.cKey.wasPressedThisFrame)open=!open;
    if(Time.unscaledTime<nextSearch)return;nextSearch=Time.unscaledTime+.4f;
    CoreSystemHandler core=ObveRa.Core.Singleton<CoreSystemHandler>.Instance;if(core==null||!core.IsInitialized)return;
    ConnectionSystem system=core.GetSystem<ConnectionSystem>();if(system==null||!system.LocalPirate)return;
    // Cached so Select can apply a new skin without searching again.
    current=system.LocalPirate.GetComponentInChildren<StudyCapybaraSkin>(true);
    int desired=StudyCapybaraSkin.IsUnlocked(Selected)?Selected:0;
    // requestedCosmetics and requestedSkin remember the last request, so a new one is sent only
    // when the pirate's cosmetics component is replaced or the desired skin changes, not every 0.4
    // seconds.
    if(StudyLocalMode.Enabled){PirateCosmetics cosmetics=system.LocalPirate.GetComponent<PirateCosmetics>();if(cosmetics&&cosmetics.IsOwner&&cosmetics.IsClientInitialized&&(requestedCosmetics!=cosmetics||requestedSkin!=desired)){cosmetics.RpcRequestCosmetic(4,StudyBotAppearance.HumanNetworkSkin(desired));requestedCosmetics=cosmetics;requestedSkin=desired;}}
    else if(current&&current.Index!=desired)current.SetSkin(desired);
}
public void Select(int index)
{
    // A locked index leaves Selected unchanged and shows the offer instead.
    if(!StudyCapybaraSkin.IsUnlocked(index)){StudySupportAds.Ensure().ShowOffer();return;}
    Selected=Mathf.Clamp(index,0,StudyCapybaraSkin.Names.Length-1);
    PlayerPrefs.SetInt(Preference,Selected);PlayerPrefs.Save();
    // In local mode the next Update sends the network request.
    if(current&&!StudyLocalMode.Enabled)current.SetSkin(Selected);
}
}
