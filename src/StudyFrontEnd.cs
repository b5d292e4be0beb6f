/*
 * Builds and runs the customization screen and several menu flows around it. The customization
 * screen has category tabs and a horizontal strip of category pages that can be swiped or dragged.
 * Page 0 holds coat colour swatches, page 1 holds gas effect swatches and page 2 holds the boat
 * choice. RefreshCustomization redraws tabs, selections, locks and hints from the current category
 * and preview indices. AnimateCustomization eases the strip toward the offset that
 * SelectCustomizationCategory sets, and pauses while a drag is in progress. Other members place
 * the donation badges, handle help and map navigation, and start a match by validating state,
 * showing the loading page, waiting two frames, then starting a friends match or closing the old
 * session and searching.
 */
using System.Collections;
using TalbeRen.Systems;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed partial class StudyFrontEnd : MonoBehaviour
{
    /// <summary>
    /// Creates every customization widget. RefreshCustomization returns early until
    /// customizationTabs is assigned here, so refreshes before this call do nothing; tabs, pages
    /// and headings share one index per category.
    /// </summary>
    void BuildCustomizationCarousel()
    {
        customizationTabs = new Button[CustomizationCategories.Length];
        customizationPages = new GameObject[CustomizationCategories.Length];
        customizationHeadings = new TMP_Text[CustomizationCategories.Length];
        for (int category = 0; category < CustomizationCategories.Length; category++)
        {
            // The loop variable is copied so each tab's lambda captures its own category;
            // capturing the for variable directly would make every tab see its final value.
            int index = category;
            // Tabs are 150 apart and centred on category 1, so categories 0, 1 and 2 sit at x =
            // -150, 0 and 150.
            Button tab = Choice(config.transform, CustomizationCategories[category],
                new Vector2((category - 1) * 150, 54), new Vector2(144, 74),
                () => SelectCustomizationCategory(index));
            tab.name = "Categoria " + CustomizationCategories[category];
            TMP_Text tabLabel = tab.GetComponentInChildren<TMP_Text>();
            // Setting the minimum and maximum font size to the same value fixes every tab label at
            // 17 even with auto-sizing on.
            tabLabel.fontSizeMax = tabLabel.fontSizeMin = 17f;
            customizationTabs[category] = tab;
        }
        // The viewport is as wide as one page (450), so only one page shows at a time; RectMask2D
        // clips the rest of the strip.
        RectTransform viewport = R("Opcoes - deslize para os lados", config.transform,
            Vector2.one * 0.5f, Vector2.one * 0.5f, new Vector2(0, -91), new Vector2(450, 200));
        viewport.gameObject.AddComponent<RectMask2D>();
        Image clip = viewport.gameObject.AddComponent<Image>();
        clip.color = Color.clear;
        // The invisible Image still catches raycasts, so the swipe component gets pointer events
        // even over empty parts of the pages.
        clip.raycastTarget = true;
        // The strip is anchored to the viewport's left edge and stretched vertically, with a width
        // of 450 per category; with three categories it is 1350 wide.
        customizationStrip = R("Paginas de personalizacao", viewport, new Vector2(0, 0),
            new Vector2(0, 1), Vector2.zero, new Vector2(450 * CustomizationCategories.Length, 0));
        // With a left pivot, anchoredPosition.x = -450 * k shows page k, for example -900 for page
        // 2; the drag, SelectCustomizationCategory and AnimateCustomization all rely on this.
        customizationStrip.pivot = new Vector2(0, .5f);
        StudyCustomizationSwipe swipe = viewport.gameObject.AddComponent<StudyCustomizationSwipe>();
        // A swipe moves the category by delta; SelectCustomizationCategory clamps the result, so
        // swiping past the first or last page stays put.
        swipe.Swipe = delta => SelectCustomizationCategory(CustomizationCategory + delta);
        // While dragging, the strip follows the finger from the current page offset, clamped
        // between the last page and 0. On category 0 a drag of +80 stays at 0, and a drag of -120
        // moves to -120.
        swipe.Drag = delta =>
        {
            // This flag stops AnimateCustomization from pulling the strip back toward the target
            // mid-drag.
            customizationDragging = true;
            customizationStrip.anchoredPosition = new Vector2(Mathf.Clamp(
                -CustomizationCategory * 450f + delta, -450f * (CustomizationCategories.Length - 1), 0f), 0);
        };
        // Cancelling only clears the flag, so AnimateCustomization then eases the strip back to
        // the current category's offset.
        swipe.Cancel = () => customizationDragging = false;
        for (int index = 0; index < CustomizationCategories.Length; index++)
        {
            // Page centres lie 450 apart, starting at 225 from the strip's left edge: 225, 675 and
            // 1125.
            RectTransform page = R(CustomizationCategories[index], customizationStrip,
                new Vector2(0, .5f), new Vector2(0, .5f), new Vector2(225 + index * 450, 0), new Vector2(450, 200));
            // RefreshCustomization uses this CanvasGroup to make pages other than the current one
            // non-interactive.
            page.gameObject.AddComponent<CanvasGroup>();
            customizationPages[index] = page.gameObject;
            // Headings start empty; RefreshCustomization fills them with the previewed item's
            // name.
            customizationHeadings[index] = Copy(page, "", 20, new Vector2(0, 84), new Vector2(440, 28));
            customizationHeadings[index].alignment = TextAlignmentOptions.Left;
        }

        // The coat palette viewport is 168 high and its content is 248 high, so rows beyond the
        // first scroll vertically.
        RectTransform coatViewport = R("Cores - role para ver todas", customizationPages[0].transform,
            Vector2.one * 0.5f, Vector2.one * 0.5f, new Vector2(0, -16), new Vector2(450, 168));
        coatViewport.gameObject.AddComponent<RectMask2D>();
        Image coatClip = coatViewport.gameObject.AddComponent<Image>();
        coatClip.color = Color.clear;
        RectTransform coatRows = R("Paleta de cores", coatViewport, new Vector2(.5f, 1),
            new Vector2(.5f, 1), Vector2.zero, new Vector2(450, 248));
        // A top pivot and top anchor place the content's top edge at the viewport's top when
        // scrolling starts.
        coatRows.pivot = new Vector2(.5f, 1);
        // The scroll is set to vertical only and Clamped, so the palette cannot be dragged past
        // its ends.
        StudyPaletteScroll coatScroll = coatViewport.gameObject.AddComponent<StudyPaletteScroll>();
        coatScroll.viewport = coatViewport;
        coatScroll.content = coatRows;
        coatScroll.horizontal = false;
        coatScroll.vertical = true;
        coatScroll.movementType = ScrollRect.MovementType.Clamped;
        coatScroll.scrollSensitivity = 28f;
        skinChoices = new Button[StudyCapybaraSkin.Names.Length];
        coatLocks = new GameObject[skinChoices.Length];
        for (int i = 0; i < skinChoices.Length; i++)
        {
            int index = i;
            // Coat swatches use six columns 75 apart, so x = (i % 6 - 2.5) * 75 ranges from -187.5
            // to 187.5, and rows start at y = -38 and are 86 apart. For i = 7, x = -112.5 and y =
            // -124.
            skinChoices[i] = CustomizationSwatch(coatRows, StudyCapybaraSkin.Names[i],
                LobbyCoat(i), new Vector2((i % 6 - 2.5f) * 75, -38 - i / 6 * 86), () => SetSkin(index));
            RectTransform choice = (RectTransform)skinChoices[i].transform;
            // Anchoring each swatch at the top centre makes its position relative to the top of
            // the scrolling content.
            choice.anchorMax = choice.anchorMin = new Vector2(.5f, 1);
            // Each swatch gets its own lock object, which RefreshCustomization shows while that
            // coat is not unlocked.
            coatLocks[i] = CustomizationLock(skinChoices[i]);
        }

        // The gas palette on page 1 uses the same scrolling setup, with 220 of content in a
        // 168-high viewport.
        RectTransform gasViewport = R("Peidos - role para ver todos", customizationPages[1].transform,
            Vector2.one * 0.5f, Vector2.one * 0.5f, new Vector2(0, -16), new Vector2(450, 168));
        gasViewport.gameObject.AddComponent<RectMask2D>();
        Image gasClip = gasViewport.gameObject.AddComponent<Image>();
        gasClip.color = Color.clear;
        RectTransform gasRows = R("Paleta de peidos", gasViewport, new Vector2(.5f, 1),
            new Vector2(.5f, 1), Vector2.zero, new Vector2(450, 220));
        gasRows.pivot = new Vector2(.5f, 1);
        StudyPaletteScroll gasScroll = gasViewport.gameObject.AddComponent<StudyPaletteScroll>();
        gasScroll.viewport = gasViewport;
        gasScroll.content = gasRows;
        gasScroll.horizontal = false;
        gasScroll.vertical = true;
        gasScroll.movementType = ScrollRect.MovementType.Clamped;
        gasScroll.scrollSensitivity = 28f;
        gasChoices = new Button[StudyGasCosmetics.Names.Length];
        gasLocks = new GameObject[gasChoices.Length];
        for (int i = 0; i < gasChoices.Length; i++)
        {
            int index = i;
            // Gas swatches use four columns 105 apart, so x = (i % 4 - 1.5) * 105 ranges from
            // -157.5 to 157.5, and rows are 108 apart. For i = 5, x = -52.5 and y = -146.
            Button choice = CustomizationSwatch(gasRows, StudyGasCosmetics.Names[i], StudyGasCosmetics.Colors[i],
                new Vector2((i % 4 - 1.5f) * 105, -38 - i / 4 * 108), () => PreviewGas(index));
            gasChoices[i] = choice;
            gasLocks[i] = CustomizationLock(choice);
            RectTransform layoutChoice = (RectTransform)choice.transform;
            layoutChoice.anchorMax = layoutChoice.anchorMin = new Vector2(.5f, 1);
            // The label under each gas swatch reuses the name that CustomizationSwatch gave the
            // button, and can shrink to 12 to fit 74 wide.
            TMP_Text choiceLabel = Copy(choice.transform, choice.name, 16, new Vector2(0, -53), new Vector2(74, 22), true);
            choiceLabel.fontSizeMin = 12f;
            // Only the rainbow entry gets the drawn icon. SetAsFirstSibling puts it behind the
            // label and lock, and raycastTarget false lets taps reach the button.
            if (i == StudyGasCosmetics.Rainbow)
            {
                RectTransform emblem = R("Arco-iris", choice.transform, Vector2.one * 0.5f,
                    Vector2.one * 0.5f, Vector2.zero, new Vector2(62f, 54f));
                StudyRainbowIcon icon = emblem.gameObject.AddComponent<StudyRainbowIcon>();
                icon.raycastTarget = false;
                emblem.SetAsFirstSibling();
            }
        }

        // The boat page has a single choice; tapping it selects boat 0 and refreshes, so the
        // selection ring follows StudyCustomization.Boat.
        Button classicBoat = Choice(customizationPages[2].transform, "CLÁSSICO",
            new Vector2(0, 10), new Vector2(436, 88), () =>
            {
                StudyCustomization.SelectBoat(0);
                Refresh();
            }, false);
        classicBoat.name = "Bote Classico";
        classicBoat.GetComponent<StudyHudRibbon>().color = Blue;
        TMP_Text boatLabel = classicBoat.GetComponentInChildren<TMP_Text>();
        boatLabel.fontSizeMin = boatLabel.fontSizeMax = 24f;
        LobbyGlyph(classicBoat.transform, 8, new Vector2(174, 0), new Vector2(26, 26));
        // boatChoices stays an array so the refresh loop compares each index with
        // StudyCustomization.Boat.
        boatChoices = new[] { classicBoat };
        TMP_Text moreBoats = Copy(customizationPages[2].transform, "Em breve, mais botes", 22,
            new Vector2(0, -65), new Vector2(436, 40), true);
        moreBoats.color = Muted;
        customizationHint = Copy(config.transform, "", 16, new Vector2(0, -200), new Vector2(450, 22), true);
        customizationHint.color = Muted;
        // The boat art is placed on the profile page and starts hidden; RefreshCustomization shows
        // it only in the boat category, and StudyBoatPreview draws into it.
        customizationBoatArt = Picture(profilePage.transform, "Previa do bote", null,
            new Vector2(-250, -30), new Vector2(610, 460));
        customizationBoatArt.uvRect = new Rect(0, 0, 1, 1);
        customizationBoatArt.gameObject.SetActive(false);
        customizationBoat = gameObject.AddComponent<StudyBoatPreview>();
        customizationBoat.Bind(customizationBoatArt);
        // The gas preview graphic ignores raycasts so it never blocks taps on the profile page; it
        // is hidden until the gas category is shown.
        customizationGasArt = R("Previa do peido", profilePage.transform, Vector2.one * 0.5f,
            Vector2.one * 0.5f, new Vector2(-445, -110), new Vector2(270, 180)).gameObject;
        StudyGasPreviewGraphic gasPreview = customizationGasArt.AddComponent<StudyGasPreviewGraphic>();
        gasPreview.raycastTarget = false;
        customizationGasArt.SetActive(false);
        skinLabel = Copy(config.transform, "", 18, Vector2.zero, new Vector2(1, 1), false);
        skinLabel.gameObject.SetActive(false);
        // The green round check next to the saved message is hidden by RefreshCustomization while
        // a preview is pending.
        GameObject saved = Panel("Salvo", config.transform, Vector2.one * 0.5f, new Vector2(-214, -222),
            new Vector2(22, 22), new Color(.02f, .74f, .46f));
        customizationSavedIcon = saved;
        StudyHudRibbon savedRibbon = saved.GetComponent<StudyHudRibbon>();
        savedRibbon.RoundStyle = true;
        LobbyGlyph(saved.transform, 8, Vector2.zero, new Vector2(15, 15));
        saved.GetComponentInChildren<StudyMenuGlyph>().color = Navy;
        customizationSaved = Copy(config.transform, "Alterações salvas automaticamente", 17,
            new Vector2(14, -222), new Vector2(423, 28), true);
        customizationSaved.alignment = TextAlignmentOptions.Left;
    }

    /// <summary>
    /// Builds an unlabelled 74x74 round swatch tinted with the given colour; the name is stored on
    /// the button so callers can reuse it as a label.
    /// </summary>
    Button CustomizationSwatch(Transform parent, string name, Color color, Vector2 pos,
        UnityEngine.Events.UnityAction action)
    {
        Button button = Choice(parent, "", pos, new Vector2(74, 74), action, false);
        button.name = name;
        StudyHudRibbon ribbon = button.GetComponent<StudyHudRibbon>();
        ribbon.color = color;
        ribbon.RoundStyle = true;
        ribbon.Swatch = true;
        return button;
    }

    /// <summary>
    /// Clamps the category into range, so out-of-range swipes are harmless (-1 becomes 0), sets the
    /// strip target to -450 per category and ends any drag before refreshing.
    /// </summary>
    public void SelectCustomizationCategory(int category)
    {
        CustomizationCategory = Mathf.Clamp(category, 0, CustomizationCategories.Length - 1);
        customizationTarget = -CustomizationCategory * 450;
        customizationDragging = false;
        Refresh();
    }

    void RefreshCustomization()
    {
        // This guard skips the refresh until BuildCustomizationCarousel has created the widgets.
        if (customizationTabs == null) return;
        // Headings show the previewed coat and gas, which may be locked items being tried out.
        customizationHeadings[0].text = "COR DA CAPIVARA · " + StudyCapybaraSkin.Names[CustomizationPreviewSkin].ToUpper();
        customizationHeadings[1].text = "PEIDO · " + StudyGasCosmetics.Names[CustomizationPreviewGas];
        customizationHeadings[2].text = "BOTE";
        for (int index = 0; index < customizationTabs.Length; index++)
        {
            StudyHudRibbon tab = customizationTabs[index].GetComponent<StudyHudRibbon>();
            tab.Selected = index == CustomizationCategory;
            tab.BlueSelection = true;
            tab.color = index == CustomizationCategory ? Blue : Navy;
            tab.SetVerticesDirty();
            CanvasGroup page = customizationPages[index].GetComponent<CanvasGroup>();
            // Only the visible page takes input, so a neighbouring page half-shown during a drag
            // cannot be tapped.
            page.interactable = page.blocksRaycasts = index == CustomizationCategory;
        }
        for (int i = 0; i < skinChoices.Length; i++)
        {
            // Coat swatches show colour only, so any label text is cleared.
            skinChoices[i].GetComponentInChildren<TMP_Text>().text = "";
            skinChoices[i].GetComponent<StudyHudRibbon>()
                .PreviewOnly = !StudyCapybaraSkin.IsUnlocked(i);
            SetCustomizationSelected(skinChoices[i], i == CustomizationPreviewSkin);
            coatLocks[i].SetActive(!StudyCapybaraSkin.IsUnlocked(i));
        }
        for (int i = 0; i < gasChoices.Length; i++)
        {
            StudyRemoveAdsStore store = StudyRemoveAdsStore.Ensure();
            gasChoices[i].GetComponent<StudyHudRibbon>()
                .PreviewOnly = i > 0 && !store.NoAds;
            SetCustomizationSelected(gasChoices[i], i == CustomizationPreviewGas);
            gasLocks[i].SetActive(i > 0 && !store.NoAds);
        }
        // A locked preview turns the done button into a donation prompt at size 30 instead of 44,
        // since that text is longer.
        bool locked = HasLockedCustomizationPreview;
        bool previewing = previewSkin >= 0 || previewGas >= 0;
        if (firstButtons.TryGetValue(Page.Profile, out Button doneButton))
        {
            TMP_Text doneLabel = doneButton.GetComponentInChildren<TMP_Text>();
            doneLabel.text = locked ? "FAÇA UMA DOAÇÃO" : "CONCLUÍDO";
            doneLabel.fontSizeMin = doneLabel.fontSizeMax = locked ? 30 : 44;
        }
        customizationSavedIcon.SetActive(!previewing);
        // Message priority: a locked preview first, then any unconfirmed preview, and otherwise
        // the auto-saved note.
        customizationSaved.text = locked ? "Prévia: faça uma doação para usar."
            : previewing ? "Prévia: toque em Concluído para usar." : "Alterações salvas automaticamente";
        for (int i = 0; i < boatChoices.Length; i++)
            SetCustomizationSelected(boatChoices[i], i == StudyCustomization.Boat);
        bool donationsOpen = StudyRemoveAdsStore.DonationsAvailable;
        // The hint depends on the category and on whether donations are available; categories past
        // 1 get no hint.
        customizationHint.text = CustomizationCategory == 0 ? donationsOpen
            ? "6 grátis · 12 com doação · role para ver todas" : "Role para ver todas as cores"
            : CustomizationCategory == 1 ? donationsOpen
            ? "Normal + " + StudyGasCosmetics.SpecialCount + " efeitos com doação · role para ver todos"
            : "Role para ver todos os efeitos"
            : "";
        customizationGasArt.SetActive(state == Page.Profile && CustomizationCategory == 1);
        // In the boat category on the profile page, the boat art replaces the capybara preview; on
        // any other page or category the capybara shows.
        bool boatPreview = state == Page.Profile && CustomizationCategory == 2;
        capyPreview.gameObject.SetActive(!boatPreview);
        customizationBoatArt.gameObject.SetActive(boatPreview);
        customizationBoat.SetAppearance(StudyCustomization.Boat, boatPreview);
    }

    /// <summary>
    /// SetVerticesDirty makes the ribbon rebuild its mesh so the selection change is drawn.
    /// </summary>
    static void SetCustomizationSelected(Button button, bool selected)
    {
        StudyHudRibbon ribbon = button.GetComponent<StudyHudRibbon>();
        ribbon.Selected = selected;
        ribbon.SetVerticesDirty();
    }

    /// <summary>
    /// Eases the strip toward the target with a frame-rate independent factor, 1 - exp(-18 dt). At
    /// 60 fps (dt ≈ 0.0167) each frame closes about 26% of the gap. Unscaled time keeps it moving
    /// when timeScale is 0.
    /// </summary>
    void AnimateCustomization()
    {
        if (!customizationStrip || customizationDragging) return;
        Vector2 position = customizationStrip.anchoredPosition;
        position.x = Mathf.Lerp(position.x, customizationTarget,
            1f - Mathf.Exp(-18f * Time.unscaledDeltaTime));
        // Snapping within 0.1 ends the exponential approach, which would otherwise never reach the
        // target exactly.
        if (Mathf.Abs(position.x - customizationTarget) < .1f) position.x = customizationTarget;
        customizationStrip.anchoredPosition = position;
    }

    void FlowHeader(Transform parent, string title, UnityEngine.Events.UnityAction back, bool steps = false)
    {
        // The header bar stretches across the parent's top edge, 64 high.
        RectTransform rail = Surface("Cabecalho", parent, Vector2.zero, new Vector2(0, 64)).GetComponent<RectTransform>();
        rail.anchorMin = new Vector2(0, 1);
        rail.anchorMax = Vector2.one;
        rail.anchoredPosition = new Vector2(0, -32);
        ActionButton(parent, "<  VOLTAR", new Vector2(0, 1), new Vector2(100, -32), new Vector2(164, 42), back, Teal);
        Text(parent, title, 29, new Vector2(0.5f, 1), new Vector2(0, -32), new Vector2(510, 48));
        if (steps)
        {
            // The optional step trail highlights step 2 in white over the muted colour.
            TMP_Text labels = Text(parent, "1 MODO    /    <color=#FFFFFF>2 PREPARAR</color>    /    3 JOGAR", 12, new Vector2(1, 1), new Vector2(-181, -32), new Vector2(322, 42));
            labels.color = Muted;
        }
    }

    /// <summary>
    /// Creates a hidden gold amount badge. Rich text is off so the label shows literally, and long
    /// amounts shrink to 12 then end in an ellipsis.
    /// </summary>
    GameObject DonationNameBadge(Transform parent, out TMP_Text amount)
    {
        GameObject badge = Panel("Doações confirmadas", parent, Vector2.one * .5f, Vector2.zero, new Vector2(100, 34), new Color(.025f, .15f, .28f));
        StudyHudRibbon ribbon = badge.GetComponent<StudyHudRibbon>();
        ribbon.raycastTarget = false;
        amount = Text(badge.transform, "", 18, Vector2.one * .5f, Vector2.zero, new Vector2(94, 30));
        amount.color = new Color(1, .84f, .30f);
        amount.richText = false;
        amount.fontSizeMin = 12f;
        amount.overflowMode = TextOverflowModes.Ellipsis;
        badge.SetActive(false);
        return badge;
    }

    void BuildDonationNameBadges()
    {
        // Badges go next to the home profile name, on the profile page and beside the first team
        // name.
        homeDonationBadge = DonationNameBadge(profileName.transform.parent, out homeDonationAmount);
        profileDonationBadge = DonationNameBadge(profilePage.transform, out profileDonationAmount);
        teamDonationBadge = DonationNameBadge(teamNames[0].transform.parent, out teamDonationAmount);
    }

    /// <summary>
    /// Shows or hides all three badges and shifts nearby name layouts to make room. When donated,
    /// the profile row widens from 360 to 450 and the name moves from x = 25 to -40.
    /// </summary>
    void RefreshDonationNameBadges()
    {
        // This guard returns early until BuildDonationNameBadges has run.
        if (!homeDonationBadge) return;
        StudyRemoveAdsStore store = StudyRemoveAdsStore.Ensure();
        bool donated = store.DonationTotalCents > 0;
        homeDonationBadge.SetActive(donated);
        profileDonationBadge.SetActive(donated);
        teamDonationBadge.SetActive(donated);
        homeDonationAmount.text = profileDonationAmount.text = teamDonationAmount.text = store.DonationLabel;
        RectTransform profileRoot = (RectTransform)profileName.transform.parent;
        profileRoot.anchoredPosition = new Vector2(donated ? 245 : 200, -55);
        profileRoot.sizeDelta = new Vector2(donated ? 450 : 360, 54);
        profileName.rectTransform.anchoredPosition = new Vector2(donated ? -40 : 25, 0);
        profileName.rectTransform.sizeDelta = new Vector2(donated ? 200 : 210, 42);
        profileName.fontSizeMin = 12f;
        ((RectTransform)homeAvatar.transform.parent.parent).anchoredPosition = new Vector2(donated ? -184 : -139, 0);
        // The mode icon is looked up by child name and moved only when it is found.
        RectTransform modeIcon = profileRoot.Find("Icone") as RectTransform;
        if (modeIcon) modeIcon.anchoredPosition = new Vector2(donated ? 193 : 148, 0);
        ((RectTransform)homeDonationBadge.transform).anchoredPosition = new Vector2(119, 0);
        profileCharacterName.rectTransform.anchoredPosition = new Vector2(donated ? -340 : -280, -292);
        profileCharacterName.rectTransform.sizeDelta = new Vector2(donated ? 285 : 250, 36);
        ((RectTransform)profileDonationBadge.transform).anchoredPosition = new Vector2(-140, -292);
        teamNames[0].rectTransform.anchoredPosition = new Vector2(donated ? -32 : -8, 0);
        teamNames[0].rectTransform.sizeDelta = new Vector2(donated ? 230 : 278, 42);
        teamNames[0].fontSizeMin = 16f;
        ((RectTransform)teamDonationBadge.transform).anchoredPosition = new Vector2(170, 0);
    }

    public bool IsHelp => state == Page.Help;
    public bool IsError => state == Page.Error;
    public bool OnlinePreviewSelected => onlinePreview;
    /// <summary>
    /// Online preview exists only in the editor or debug builds; SetOnlinePreview ANDs with this,
    /// so other builds always read false.
    /// </summary>
    static bool OnlinePreviewAvailable => UnityEngine.Application.isEditor || Debug.isDebugBuild;
    /// <summary>
    /// Saves before navigating so the room opens with the stored choices.
    /// </summary>
    public void ShowPreparation() { Save(); Navigate(Page.Room); BeginPreparationRoom(); }
    /// <summary>
    /// Help returns to the Room only when opened from it, otherwise to Home.
    /// </summary>
    public void OpenHelp() { helpReturn = state == Page.Room ? Page.Room : Page.Home; Navigate(Page.Help); }
    public void FinishHelp() { Navigate(helpReturn); }
    /// <summary>
    /// Only updates the draft shown on the maps page. Mode 0 always uses map 0; other modes clamp
    /// the index through StudyMapCatalog.
    /// </summary>
    public void PreviewMap(int index)
    {
        if (state != Page.Maps) return;
        mapDraft = mode == 0 ? 0 : StudyMapCatalog.Clamp(mode, index);
        Refresh();
    }
    /// <summary>
    /// Commits the draft to variant and saves; leaving the page any other way keeps the previous
    /// variant.
    /// </summary>
    public void UseSelectedMap()
    {
        if (state != Page.Maps) return;
        variant = mapDraft;
        Save();
        Navigate(Page.Room);
    }
    public void SetOnlinePreview(bool enabled)
    {
        onlinePreview = enabled && OnlinePreviewAvailable;
        Refresh();
    }
    public float SearchTargetSeconds => searchDuration;
    /// <summary>
    /// Counts down in real time and is floored at 0. With a 30 s duration started 10 s ago it
    /// returns 20.
    /// </summary>
    public float SearchRemaining => IsLoading ? Mathf.Max(
        0f, searchDuration - (Time.realtimeSinceStartup - searchStarted)) : 0f;
    /// <summary>
    /// True while loading, while an online link exists and while it is neither assigned nor failed.
    /// </summary>
    public bool SearchWaitPending => IsLoading && StudyOnlineLink.Instance
        && !StudyOnlineLink.Instance.Assigned && !StudyOnlineLink.Instance.Failed;
    public float SearchElapsed => IsLoading ? Time.realtimeSinceStartup - searchStarted : 0f;

    /// <summary>
    /// Ignores the request while loading, leaving or without a connection. A live friend link needs
    /// a party first, and a party also needs FriendsCanStart.
    /// </summary>
    public void StartPreparedMatch()
    {
        if (IsLoading || leaving || Connection == null) return;
        if (friendLink && !friendLink.Failed && !HasPreparationParty) return;
        if (HasPreparationParty && !FriendsCanStart) return;
        Save(); Navigate(Page.Loading);
        // The loading deadline is 120 s of unscaled time from now.
        deadline = Time.unscaledTime + 120;
        StartCoroutine(StartPreparedAfterFrame());
    }

    /// <summary>
    /// Waits for the end of this frame and then one more frame so the loading page renders first;
    /// IsLoading is rechecked in case the page changed meanwhile.
    /// </summary>
    IEnumerator StartPreparedAfterFrame()
    {
        yield return new WaitForEndOfFrame();
        yield return null;
        if (IsLoading) StartPreparedMatchNow();
    }

    /// <summary>
    /// Repeats the guards, since state can change during the frame wait. Parties start a friends
    /// match; otherwise the old session is closed before searching.
    /// </summary>
    void StartPreparedMatchNow()
    {
        if (leaving || Connection == null) return;
        if (friendLink && !friendLink.Failed && !HasPreparationParty) return;
        if (HasPreparationParty) { StartFriendsMatch(); return; }
        Save(); CloseSession(); deadline = Time.unscaledTime + 120; Navigate(Page.Loading);
        status.text = "Conectando à busca...";
        StartCoroutine(SearchAfterLeave());
    }
    /// <summary>
    /// Polls each frame for up to 12 s for the previous session's leave to finish, then reports
    /// failure if it is still leaving; otherwise it searches with the current mode and variant.
    /// </summary>
    IEnumerator SearchAfterLeave()
    {
        float until = Time.unscaledTime + 12f;
        while (leaving && Time.unscaledTime < until) yield return null;
        if (leaving) { ShowFailure("A partida anterior não encerrou. Volte ao lobby e tente novamente."); yield break; }
        StudyOnlineSession.Search(StudyServiceEndpoints.Rooms, mode, variant);
    }
    public void CancelLoading()
    {
        // Stops pending start coroutines, tears down the session and clears quick play and the
        // deadline before returning to the room.
        StopAllCoroutines(); CloseSession(); quickPlay = false; deadline = 0; Navigate(Page.Room);
    }

    public void ShowFailure(string message)
    {
        // Same teardown as cancelling, but it lands on the error page showing the message.
        StopAllCoroutines(); CloseSession(); quickPlay = false; deadline = 0;
        errorText.text = message; Navigate(Page.Error);
    }

    /// <summary>
    /// Clears the room-attempt flag and cancels pending searches. leaving is set only when a
    /// running session is asked to leave, and the online link and local driver objects are
    /// destroyed.
    /// </summary>
    void CloseSession()
    {
        preparationRoomAttempted = false;
        StudyOnlineSession.CancelAll();
        if (Connection != null && Connection.IsSessionRunning)
        {
            leaving = true; Connection.Leave();
        }
        if (StudyOnlineLink.Instance)
            Destroy(StudyOnlineLink.Instance.gameObject);
        StudyLocalDriver local = FindFirstObjectByType<StudyLocalDriver>();
        if (local) Destroy(local.gameObject);
        PendingStart = PlayRequested = false;
    }

    /// <summary>
    /// A centred, dark, translucent panel that ignores raycasts.
    /// </summary>
    static GameObject Surface(string name, Transform parent, Vector2 position, Vector2 size)
    {
        Image image = R(name, parent, Vector2.one * .5f, Vector2.one * .5f, position, size).gameObject.AddComponent<Image>();
        image.color = new Color(.035f, .12f, .24f, .94f); image.raycastTarget = false; return image.gameObject;
    }
    /// <summary>
    /// A centre-anchored button, amber when primary and teal otherwise.
    /// </summary>
    internal static Button Choice(Transform parent, string label, Vector2 position, Vector2 size, UnityEngine.Events.UnityAction action, bool primary = false)
    {
        return ActionButton(parent, label, Vector2.one * .5f, position, size, action, primary ? Amber : Teal);
    }

    Button Footer(Transform parent, string label, UnityEngine.Events.UnityAction action, bool primary)
    {
        // The primary footer button sits bottom-right and is wider; the secondary one sits
        // bottom-left.
        return ActionButton(parent, label, primary ? new Vector2(1, 0) : new Vector2(0, 0),
            new Vector2(primary ? -225 : 185, 57), new Vector2(primary ? 370 : 300, 58), action, primary ? Amber : Teal);
    }

    void Header(Transform parent, string title, string path)
    {
        PageHeader(parent, title, path);
    }
    // UI construction -------------------------------------------------------------------------

    void BuildFlow()
    {
        // BuildDonationNameBadges runs last because it parents badges to profileName, profilePage
        // and teamNames[0], which must already exist.
        BuildLobbyHome();
        BuildReferenceModes();
        BuildReferencePreparation();
        BuildReferenceMaps();
        BuildReferenceProfile();
        BuildReferenceHelp();
        BuildReferenceLoading();
        BuildReferenceError();
        BuildFriends();
        BuildLogin();
        BuildUpdates();
        BuildDonationNameBadges();
    }
}
