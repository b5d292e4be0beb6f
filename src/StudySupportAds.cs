using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The support panel: the suggested donation amounts, the donation and the restore of earlier
/// purchases, all handed to StudyRemoveAdsStore, whose status it shows. It shows no ad and grants
/// nothing itself; only a licence the store accepts does.
/// </summary>
public sealed class StudySupportAds : MonoBehaviour
{
    static StudySupportAds instance;
    GameObject window;
    Button[] amounts;
    Button donate, restore;
    TMP_Text status;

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
    public bool IsOpen => window.activeSelf;

    /// <summary>Built closed, on a canvas over the menu's, in the menu's look.</summary>
    void Awake()
    {
        Canvas canvas = StudyFrontEnd.Overlay("Apoio", transform, 110);
        window = StudyFrontEnd.R("Janela de apoio", canvas.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero).gameObject;
        Image cover = window.AddComponent<Image>();
        cover.color = new Color(0f, .025f, .07f, .70f);
        // The dimmed cover catches clicks so the page behind cannot be used while the panel is open.
        cover.raycastTarget = true;
        Transform panel = StudyFrontEnd.Panel("Apoiar o jogo", window.transform, Vector2.one * .5f, Vector2.zero, new Vector2(660, 400), StudyFrontEnd.Navy).transform;
        StudyFrontEnd.Copy(panel, "APOIE O JOGO", 32, new Vector2(0, 159), new Vector2(610, 46));
        StudyFrontEnd.Copy(panel, "Escolha um valor para doar. " + StudyRemoveAdsStore.MinimumLabel, 18,
            new Vector2(0, 112), new Vector2(570, 28), true).color = StudyFrontEnd.Muted;
        amounts = new Button[StudyRemoveAdsStore.SuggestedPrices.Length];
        for (int i = 0; i < amounts.Length; i++)
        {
            int index = i;
            amounts[i] = StudyFrontEnd.Choice(panel, StudyRemoveAdsStore.SuggestedPrices[i], new Vector2((i - 1) * 200, 45),
                new Vector2(180, 64), () => StudyRemoveAdsStore.Ensure().SelectSupport(index));
        }
        status = StudyFrontEnd.Copy(panel, "", 18, new Vector2(0, -40), new Vector2(570, 54), true);
        status.color = StudyFrontEnd.Muted;
        StudyFrontEnd.Choice(panel, "FECHAR", new Vector2(-210, -135), new Vector2(190, 54), Close);
        restore = StudyFrontEnd.Choice(panel, "RESTAURAR COMPRAS", new Vector2(0, -135), new Vector2(190, 54),
            () => StudyRemoveAdsStore.Ensure().RestorePurchases());
        donate = StudyFrontEnd.Choice(panel, "DOAR", new Vector2(210, -135), new Vector2(190, 54),
            () => StudyRemoveAdsStore.Ensure().Buy(), true);
        window.SetActive(false);
        StudyRemoveAdsStore.Changed += Refresh;
    }

    public void ShowOffer()
    {
        window.SetActive(true);
        Refresh();
    }
    public void Close() => window.SetActive(false);
    /// <summary>The store signs the player in first; the panel gives way to the login page.</summary>
    public void CloseForLogin() => Close();

    /// <summary>
    /// Shows the store's prices, choice and status; nothing can be pressed while the store is busy,
    /// as it keeps the choice while a purchase or check runs.
    /// </summary>
    void Refresh()
    {
        StudyRemoveAdsStore store = StudyRemoveAdsStore.Ensure();
        for (int i = 0; i < amounts.Length; i++)
        {
            amounts[i].GetComponentInChildren<TMP_Text>().text = store.SupportPrice(i);
            StudyHudRibbon ribbon = amounts[i].GetComponent<StudyHudRibbon>();
            ribbon.Selected = i == store.SelectedSupport;
            ribbon.SetVerticesDirty();
            amounts[i].interactable = !store.Busy;
        }
        donate.GetComponentInChildren<TMP_Text>().text = "DOAR " + store.Price;
        donate.interactable = restore.interactable = !store.Busy;
        status.text = store.Status;
    }

    void OnDestroy()
    {
        StudyRemoveAdsStore.Changed -= Refresh;
        if (instance == this) instance = null;
    }
}
