// Stand-in for the ad service: the donation offer shows no ad and grants nothing.
using UnityEngine;

/// <summary>
/// The donation offer panel of the ad service. Ads and their rewards are not rebuilt: the offer
/// shows no ad and grants nothing; a donation itself goes through StudyRemoveAdsStore.
/// </summary>
public sealed class StudySupportAds : MonoBehaviour
{
    static StudySupportAds instance;
    bool open;
    public static StudySupportAds Ensure()
    {
        if (!instance)
        {
            var holder = new GameObject("Apoio sem anuncios");
            DontDestroyOnLoad(holder);
            instance = holder.AddComponent<StudySupportAds>();
        }
        return instance;
    }
    public void ShowOffer() { open = true; Debug.Log("[StudySupportAds] Oferta de apoio: nenhum anuncio nesta versao."); }
    public void CloseForLogin() { open = false; }
    void OnDestroy() { if (instance == this) instance = null; }
}
