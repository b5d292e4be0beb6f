/*
 * Builds and refreshes four menu pages of StudyFrontEnd: mode selection, match preparation, the
 * capybara profile and the matchmaking loading screen. While the room page is open,
 * UpdatePreparationTeam runs at most every 0.2 s. It first calls EnsurePreparationRoom, which
 * either pushes the host's mode and map to the existing private party or asks once for a new
 * friends room. It then calls RefreshPreparationTeam, which redraws the four team slots, the
 * invite code and the button labels from friendLink. The preparationRoomAttempted flag stops a
 * failed room request from repeating every tick until BeginPreparationRoom clears it. Each Build
 * method creates its page and registers the page's default button in firstButtons.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using TMPro;

public sealed partial class StudyFrontEnd : MonoBehaviour
{
    /// <summary>
    /// Guests are every participant except the local player. The host is taken to be index 0;
    /// otherwise the local player is found by name, and if no name matches, index 1 is assumed when
    /// there are at least two names. Example: a non-host with participants {"A","B","C"} and no
    /// match gets my = 1, so the guests are A and C.
    /// </summary>
    private void RefreshPreparationTeam()
    {
        // Nothing is drawn until the team code label exists, so calls made before the team panel
        // is built do nothing.
        if (teamCode == null) return;     bool party = HasPreparationParty;
        List<string> guests = new List<string>();
        if (party)
        {
            var names = friendLink.Participants;
            int my = friendLink.PrivateHost ? 0 : Array.FindIndex(names, name => name == PlayerName);
            if (my < 0) my = names.Length > 1 ? 1 : 0;
            for (int i = 0; i < names.Length; i++) if (i != my) guests.Add(names[i]);
        }
        // The count is capped at four: with five guests it still reads 4/4, and only the first
        // three guests get slots.
        teamCount.text = (1 + Mathf.Min(3, guests.Count)) + "/4";
        // Slot 0 always shows the local player with the current skin portrait. Its material is
        // cleared and its UV rect reset to the whole texture.
        teamNames[0].text = PlayerName;
        teamPortraits[0].texture = StudyContentUpdates.Load<Texture2D>("ProfilePortraits/Capivara" + skin);
        teamPortraits[0].material = null;
        teamPortraits[0].uvRect = new Rect(0, 0, 1, 1);
        for (int i = 1; i < 4; i++)
        {
            // A slot is filled when its index is within the guest count. With two guests, slots 1
            // and 2 show names and slot 3 shows the invite text in BodyFont and the muted color.
            bool filled = i <= guests.Count;
            teamNames[i].text = filled ? guests[i - 1] : "Convidar amigo";
            teamNames[i].font = filled ? Font : BodyFont;
            teamNames[i].color = filled ? Color.white : Muted;
            // Empty slots hide the portrait's grandparent frame and show the invite button
            // instead.
            teamPortraits[i].transform.parent.parent.gameObject.SetActive(filled);
            if (filled)
            {
                // Guests always get the default Capivara0 portrait, because no guest skin is read
                // here.
                teamPortraits[i].texture = StudyContentUpdates.Load<Texture2D>("ProfilePortraits/Capivara0");
                teamPortraits[i].uvRect = new Rect(0, 0, 1, 1);
            }
            teamInvite[i].gameObject.SetActive(!filled);
        }     bool busy = directoryBusy || (friendLink != null && !friendLink.Failed && !party);
        // The retry state applies only after an attempt has been made and nothing is still
        // pending, so the first frames show "GERANDO..." rather than an error.
        bool preparationRetry = !party && !busy && preparationRoomAttempted;
        // With a party, the code label shows the private code. In the retry state it shows "NOME
        // EM USO" when the directory reported name_taken, or "SEM CONEXÃO" otherwise.
        teamCode.text = party ? friendLink.PrivateCode : preparationRetry ? (directoryLastError == "name_taken" ? "NOME EM USO" : "SEM CONEXÃO") : "GERANDO...";
        // The status messages use a smaller maximum font size than the code.
        teamCode.fontSizeMax = party ? 27 : 18; teamCode.fontSizeMin = 16;
        teamCopy.interactable = party || preparationRetry;
        // "COPIADO!" stays until teamCopiedUntil passes. Because the refresh runs every 0.2 s, the
        // label returns to "COPIAR CONVITE" within about 0.2 s after that.
        teamCopy.GetComponentInChildren<TMP_Text>().text = party ? (Time.unscaledTime < teamCopiedUntil ? "COPIADO!" : "COPIAR CONVITE") : preparationRetry ? (directoryLastError == "name_taken" ? "ALTERAR NOME" : "TENTAR NOVAMENTE") : "AGUARDE...";
        // readyAction only exists once the preparation page is built. In a party, the label
        // depends on whether FriendsCanStart allows this player to start.
        if (readyAction != null) readyAction.text = party ? (FriendsCanStart ? "INICIAR PARTIDA" : "AGUARDANDO ANFITRIÃO") : (onlinePreview ? "BUSCAR PARTIDA" : "JOGAR");
    }
    /// <summary>
    /// The attempt flag is cleared only when no link exists, so re-entering the room after a failed
    /// request tries again. A link that is still present, even a failed one, keeps the flag set.
    /// </summary>
    private void BeginPreparationRoom()
    {
        if (friendLink == null) preparationRoomAttempted = false;
        EnsurePreparationRoom();
    }
    private void EnsurePreparationRoom()
    {
        // Nothing happens off the room page, while the join-by-code modal is open, while leaving,
        // without a connection, or once a session is running.
        if (state != Page.Room || IsPreparationJoinOpen || leaving || Connection == null || Connection.IsSessionRunning) return;
        if (HasPreparationParty)
        {
            // Only the host pushes configuration, and only when the party's mode or map differs
            // from the local choice. Sends are spaced at least 0.8 s apart: a change at t = 10
            // sends at once, and if the party still reports the old values, the next send is at t
            // = 10.8.
            if (friendLink.PrivateHost && (friendLink.RoomMode != mode || friendLink.RoomMap != variant) && Time.unscaledTime >= nextRoomConfiguration)
            {
                nextRoomConfiguration = Time.unscaledTime + 0.8f;
                friendLink.Send(new StudyOnlineLink.Message { type = "configure_private", mode = mode, map = variant });
            }
            return;
        }
        // At most one creation request is made until the flag is cleared.
        if (friendLink != null || preparationRoomAttempted) return;
        // The flag is set before the request, so a request that fails is not repeated on the next
        // 0.2 s tick.
        preparationRoomAttempted = true;
        CreateFriendsRoom();
    }
    private void UpdatePreparationTeam()
    {
        // Unscaled time keeps the throttle running even when the game's time scale is changed.
        if (state != Page.Room || Time.unscaledTime < nextTeamRefresh) return;
        nextTeamRefresh = Time.unscaledTime + .2f;
        EnsurePreparationRoom();
        RefreshPreparationTeam();
    }
    internal static Color Navy { get { return new Color(.015f, .105f, .22f, .98f); } }
    private static Color Blue { get { return new Color(.005f, .40f, .76f); } }
    /// <summary>
    /// The resource is loaded on every access, and the title Font is used when MenuFonts/Body is
    /// absent.
    /// </summary>
    private static TMP_FontAsset BodyFont { get { return Resources.Load<TMP_FontAsset>("MenuFonts/Body") ?? Font; } }
    private static Texture2D Illustration(int id) { return ModeTexture(id); }

    /// <summary>
    /// The text is centered on its parent. Setting body switches it to BodyFont.
    /// </summary>
    internal static TMP_Text Copy(Transform parent, string value, int size, Vector2 position, Vector2 bounds, bool body = false)
    {
        TMP_Text text = Text(parent, value, size, Vector2.one * .5f, position, bounds);
        if (body) text.font = BodyFont;
        return text;
    }

    /// <summary>
    /// A primary button gets the amber ribbon and a fixed 34 pt label; others get the blue ribbon
    /// and 22 pt. With an icon, the glyph sits 28 px inside the left edge, and the label is moved
    /// 14 px right and narrowed by 54 px. Example: for a 196×52 button, the glyph is at x = −70 and
    /// the label box is 142×44.
    /// </summary>
    private Button StyledButton(Transform parent, string label, Vector2 position, Vector2 size, UnityEngine.Events.UnityAction action, bool primary = false, int icon = 0)
    {
        Button button = Choice(parent, label, position, size, action, primary);
        button.GetComponent<StudyHudRibbon>().color = primary ? Amber : Blue;
        TMP_Text text = button.GetComponentInChildren<TMP_Text>();
        text.fontSizeMin = text.fontSizeMax = primary ? 34 : 22;
        if (icon > 0)
        {
            LobbyGlyph(button.transform, icon, new Vector2(-size.x * .5f + 28, 0), new Vector2(26, 26));
            text.rectTransform.anchoredPosition = new Vector2(14, 0);
            text.rectTransform.sizeDelta = new Vector2(size.x - 54f, size.y - 8f);
        }
        return button;
    }

    private RawImage RoundedPicture(Transform parent, string title, Texture2D texture, Vector2 position, Vector2 size)
    {
        GameObject frame = Panel(title, parent, Vector2.one * .5f, position, size, Color.white);
        // The white frame is used only as a mask shape and is not drawn, so the child image is
        // clipped to the frame.
        frame.AddComponent<Mask>().showMaskGraphic = false;
        RawImage image = Picture(frame.transform, title + " imagem", texture, Vector2.zero, size);
        image.uvRect = new Rect(0, 0, 1, 1);
        return image;
    }

    /// <summary>
    /// Step 2 draws a floating navy title plate at y = −47 with a flat-style back button. Any other
    /// step draws a bar across the full width of the top, with a blue back button at y = −32.
    /// </summary>
    private void ReferenceHeader(Transform parent, string title, UnityEngine.Events.UnityAction back, int step = 0)
    {
        if (step == 2)
        {
            Panel("Titulo", parent, new Vector2(.5f, 1), new Vector2(0, -47), new Vector2(390, 58), Navy).GetComponent<StudyHudRibbon>().FlatStyle = true;
            Text(parent, title, 34, new Vector2(.5f, 1), new Vector2(0, -47), new Vector2(376, 50));
        }
        else
        {        GameObject bar = Surface("Cabecalho", parent, Vector2.zero, new Vector2(0, 64));
        RectTransform rect = bar.GetComponent<RectTransform>();
        // The anchors stretch the 64 px bar across the full top edge, and its center sits 32 px
        // below that edge.
        rect.anchorMin = new Vector2(0, 1); rect.anchorMax = Vector2.one;
        rect.anchoredPosition = new Vector2(0, -32);
        bar.GetComponent<Image>().color = new Color(.015f,.12f,.26f,.98f);
        Text(parent, title, 36, new Vector2(.5f,1), new Vector2(0,-32), new Vector2(570,54));
        }
        Button back_button = ActionButton(parent, "VOLTAR", new Vector2(0, 1), new Vector2(step == 2 ? 106 : 96, step == 2 ? -47 : -32), new Vector2(166, step == 2 ? 58 : 50), back, step == 2 ? Navy : Blue);
        // Glyph 6 sits at the left of the back button, and the label is moved 13 px right to make
        // room for it.
        LobbyGlyph(back_button.transform, 6, new Vector2(-57, 0), new Vector2(22, 30));
        TMP_Text label = back_button.GetComponentInChildren<TMP_Text>();
        label.fontSizeMax = label.fontSizeMin = 23;
        label.rectTransform.anchoredPosition = new Vector2(13, 0);
        if (step == 2) back_button.GetComponent<StudyHudRibbon>().FlatStyle = true;
    }

    /// <summary>
    /// Three mode cards are built for mode ids 0, 1 and 3, placed 380 px apart at x = −380, 0 and
    /// 380, each with its own width.
    /// </summary>
    private void BuildReferenceModes()
    {
        modesPage = PageRoot("Escolher modo");
        ReferenceHeader(modesPage.transform, "ESCOLHER MODO", ShowHome, 1);
        modeButtons = new Button[3];
        modeChecks = new GameObject[3];
        int[] ids = { 0, 1, 3 };
        string[] names = { "AVENTURA", "COMPETIÇÃO", "MATA-MATA" };
        string[] copies = { "Coopere para chegar ao fim do rio.", "Dispute por voltas ou pela chegada.", "A última equipe na água vence." };
        string[] capacities = { "4 jogadores", "Até 4 equipes", "50 participantes" };
        for (int i = 0; i < 3; i++)
        {
            // The id is copied into a loop-local variable so each click lambda captures its own
            // value instead of the shared loop index.
            int selected = ids[i];
            float width = i == 1 ? 356 : i == 0 ? 382 : 386;
            Button card = Choice(modesPage.transform, "", new Vector2((i - 1) * 380, -5), new Vector2(width, 458), () => SelectMode(selected));
            card.name = "ESCOLHER " + names[i];
            modeButtons[i] = card;
            // The card's own label is cleared; the card's visible content is made of the child
            // picture, texts and glyphs added below.
            card.GetComponentInChildren<TMP_Text>().text = "";
            card.GetComponent<StudyHudRibbon>().color = Navy;
            StudyMapCatalog.FitPhoto(RoundedPicture(card.transform, "Ilustração", Illustration(selected), new Vector2(0, 70), new Vector2(width - 10, 310)));
            Copy(card.transform, names[i], 37, new Vector2(0,-122), new Vector2(340,46));
            Copy(card.transform, copies[i], 20, new Vector2(0,-160), new Vector2(340,40), true).color = Muted;
            Surface("Separador", card.transform, new Vector2(0,-180), new Vector2(320,1)).GetComponent<Image>().color = new Color(.18f,.35f,.51f);
            LobbyGlyph(card.transform, i == 1 ? 17 : 5, new Vector2(-57,-204), new Vector2(30,24));
            Copy(card.transform, capacities[i], 21, new Vector2(30,-204), new Vector2(200,32), true);
            // The check badge sits in the card's top-right corner at x = width / 2 − 34. For the
            // 382 px card this is 157. It is shown only by RefreshReferenceModes.
            GameObject check = Panel("Selecionado", card.transform, Vector2.one * .5f, new Vector2(width * .5f - 34f,194), new Vector2(48,48), Amber);
            LobbyGlyph(check.transform, 8, Vector2.zero, new Vector2(28,28));
            check.GetComponentInChildren<StudyMenuGlyph>().color = Navy;
            modeChecks[i] = check;
        }
        GameObject selectedBanner = Panel("Modo selecionado", modesPage.transform,new Vector2(0,0), new Vector2(199,59), new Vector2(344,48), Navy);
        selectedBanner.GetComponent<StudyHudRibbon>().FlatStyle = true;
        selectedModeLabel = Copy(selectedBanner.transform, "", 21, Vector2.zero, new Vector2(320,40), true);
        Button cont = ActionButton(modesPage.transform, "CONTINUAR", new Vector2(1,0), new Vector2(-195,62), new Vector2(332,74), ShowPreparation, Amber);
        cont.GetComponentInChildren<TMP_Text>().fontSizeMin = cont.GetComponentInChildren<TMP_Text>().fontSizeMax = 42;
        // CONTINUAR leads to the preparation page and is registered as the default button of the
        // modes page.
        firstButtons[Page.Modes] = cont;
    }

    private void RefreshReferenceModes()
    {
        if (modeChecks == null) return;
        // Mode 0 maps to card 0 and mode 1 to card 1. Any other mode, including 3, maps to the
        // MATA-MATA card at index 2.
        int selected = mode == 0 ? 0 : mode == 1 ? 1 : 2;
        for (int i = 0; i < 3; i++)
        {
            StudyHudRibbon ribbon = modeButtons[i].GetComponent<StudyHudRibbon>();
            ribbon.Selected = i == selected;
            // The ribbon is marked dirty so its mesh is rebuilt with the new selected look.
            ribbon.SetVerticesDirty();
            modeChecks[i].SetActive(i == selected);
        }
        selectedModeLabel.text = "Selecionado:  " + (mode == 0 ? "Aventura" : mode == 1 ? "Competição" : "Mata-mata");
    }

    /// <summary>
    /// The page has a mode-and-map panel on the left and the team panel on the right. The preview
    /// texture is chosen from the mode at build time, and the mode and objective texts start empty.
    /// VOLTAR and TROCAR MODO both return to mode selection.
    /// </summary>
    private void BuildReferencePreparation()
    {
        room = PageRoot("Preparar partida");
        ReferenceHeader(room.transform, "PREPARAR PARTIDA", () => OpenModes(false), 2);
        GameObject config_panel = Panel("Modo e mapa", room.transform, Vector2.one * .5f, new Vector2(-268,12), new Vector2(700,466), Navy);
        roomPreview = RoundedPicture(config_panel.transform, "Modo", Illustration(mode), new Vector2(0,60), new Vector2(684,332));
        roomMode = Copy(config_panel.transform, "", 38, new Vector2(0,-151), new Vector2(660,86));
        roomMode.alignment = TextAlignmentOptions.Left;
        objective = Copy(config_panel.transform, "", 23, new Vector2(-112,-207), new Vector2(440,34), true);
        objective.alignment = TextAlignmentOptions.Left;
        TMP_Text catalog_copy = StyledButton(config_panel.transform, "TROCAR MAPA", new Vector2(226,-184), new Vector2(196,52), OpenMaps, false, 3).GetComponentInChildren<TMP_Text>();
        catalog_copy.fontSizeMin = catalog_copy.fontSizeMax = 18f;
        catalog_copy.textWrappingMode = TextWrappingModes.NoWrap;
        GameObject team_panel = Panel("Equipe da sala", room.transform, Vector2.one * .5f, new Vector2(360,12), new Vector2(512,466), Navy);
        BuildPreparationTeam(team_panel.transform);
        LobbyGlyph(ActionButton(room.transform, "TROCAR MODO", new Vector2(0,0), new Vector2(174,65), new Vector2(300,60), () => OpenModes(false), Blue).transform, 3, new Vector2(-110,0), new Vector2(28,28));
        Button code_button = ActionButton(room.transform, "ENTRAR COM CÓDIGO", new Vector2(0,0), new Vector2(514,65), new Vector2(328,60), OpenPreparationJoin, Blue);
        LobbyGlyph(code_button.transform, 19, new Vector2(-137,0), new Vector2(25,28));
        TMP_Text code_button_copy = code_button.GetComponentInChildren<TMP_Text>();
        code_button_copy.rectTransform.anchoredPosition = new Vector2(14,0); 
        code_button_copy.rectTransform.sizeDelta = new Vector2(274,48); 
        code_button_copy.fontSizeMin = code_button_copy.fontSizeMax = 22;
        play = ActionButton(room.transform, "JOGAR", new Vector2(1,0), new Vector2(-230,72), new Vector2(410,80), StartPreparedMatch, Amber);
        readyAction = play.GetComponentInChildren<TMP_Text>();
        // Auto-sizing between 19 and 38 pt with wrapping turned off lets long labels such as
        // "AGUARDANDO ANFITRIÃO" shrink to one line.
        readyAction.enableAutoSizing = true; 
        readyAction.fontSizeMin = 19f; 
        readyAction.fontSizeMax = 38f; 
        readyAction.textWrappingMode = TextWrappingModes.NoWrap;
        firstButtons[Page.Room] = play;
        // The join modal is built last, so in Unity UI sibling order it is drawn above the rest of
        // the page.
        BuildPreparationJoinModal();
    }

    /// <summary>
    /// The profile page shows a large capybara preview with a name plate, and a panel holding the
    /// name field, the customization carousel and the account controls. CONCLUÍDO calls
    /// FinishCustomization, while VOLTAR calls FinishProfile.
    /// </summary>
    private void BuildReferenceProfile()
    {
        profilePage = PageRoot("Minha capivara");
        ReferenceHeader(profilePage.transform, "SUA CAPIVARA", FinishProfile);
        capyPreview = Picture(profilePage.transform, "Capivara", null, new Vector2(-152,-70), new Vector2(858.667f,644f));
        capyPreview.uvRect = new Rect(0,0,1,1);
        GameObject name_plate = Panel("Nome da capivara", profilePage.transform, Vector2.one*.5f, new Vector2(-172,-296), new Vector2(162,33), new Color(.025f,.10f,.20f,.88f));
        profileCharacterName = Copy(name_plate.transform, "", 18, Vector2.zero, new Vector2(152,28), true);
        config = Panel("Nome e cor", profilePage.transform, Vector2.one * .5f, new Vector2(347,4), new Vector2(508,472), Navy);
        Copy(config.transform, "NOME NA PARTIDA", 22, new Vector2(0,200), new Vector2(450,32)).alignment = TextAlignmentOptions.Left;
        GameObject field = Panel("Nome", config.transform, Vector2.one * .5f, new Vector2(0,151), new Vector2(450,57), new Color(.02f,.25f,.49f));
        // The viewport stretches over the field, inset 20 px at each side and 4 px at top and
        // bottom. RectMask2D clips typed text to this area.
        RectTransform text_viewport = R("Area do nome", field.transform, Vector2.zero, Vector2.one, Vector2.zero, new Vector2(-40,-8));
        text_viewport.gameObject.AddComponent<RectMask2D>();
        TextMeshProUGUI entry_text = R("Nome digitado", text_viewport, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero).gameObject.AddComponent<TextMeshProUGUI>();
        entry_text.font = BodyFont;
        entry_text.fontSize = 27;
        entry_text.alignment = TextAlignmentOptions.MidlineLeft;
        entry_text.color = Color.white;
        nameInput = field.AddComponent<TMP_InputField>();
        StudyHudRibbon field_ribbon = field.GetComponent<StudyHudRibbon>();
        // The field's ribbon is made a raycast target and the input's target graphic, so clicks on
        // the field focus the input.
        field_ribbon.raycastTarget = true;
        nameInput.targetGraphic = field_ribbon;
        nameInput.textViewport = text_viewport;
        nameInput.textComponent = entry_text;
        // Names are limited to 18 characters with rich text off, and the value is passed to
        // SetPlayerName only when editing ends.
        nameInput.characterLimit = 18;
        nameInput.richText = false;
        nameInput.text = PlayerName;
        nameInput.onEndEdit.AddListener(SetPlayerName);
        LobbyGlyph(field.transform, 2, new Vector2(199,0), new Vector2(24,26));
        profileNameFeedback = Copy(config.transform, "Nome exclusivo: 3 a 18 caracteres", 17, new Vector2(0,106), new Vector2(450,28), true);
        profileNameFeedback.alignment = TextAlignmentOptions.Left;
        BuildCustomizationCarousel();
        BuildAccountControls();
        Button done = ActionButton(profilePage.transform, "CONCLUÍDO", new Vector2(1,0), new Vector2(-232,50), new Vector2(388,74), FinishCustomization, Amber);
        done.GetComponentInChildren<TMP_Text>().fontSizeMin = done.GetComponentInChildren<TMP_Text>().fontSizeMax = 44;
        firstButtons[Page.Profile] = done;
    }

    /// <summary>
    /// The loading page shows a header, a status board with an animated search icon and a 00:00
    /// timer, a waiting illustration, a control tip and a cancel button registered as the page's
    /// default.
    /// </summary>
    private void BuildReferenceLoading()
    {
        loading = PageRoot("Entrada na partida");
        GameObject bar = Surface("Cabecalho", loading.transform, Vector2.zero, new Vector2(0,64));
        RectTransform rect = bar.GetComponent<RectTransform>(); rect.anchorMin=new Vector2(0,1); rect.anchorMax=Vector2.one; rect.anchoredPosition=new Vector2(0,-32);
        bar.GetComponent<Image>().color = new Color(.015f,.26f,.55f,.44f);
        loadingTitle = Text(loading.transform, "PROCURANDO PARTIDA", 37, new Vector2(.5f,1), new Vector2(0,-32), new Vector2(850,54));
        GameObject board = Panel("Estado da entrada", loading.transform, new Vector2(.5f,1), new Vector2(0,-112), new Vector2(478,66), new Color(.015f,.17f,.34f,.95f));
        Graphic loadingIcon = R("Indicador animado de busca", board.transform, Vector2.one*.5f, Vector2.one*.5f, new Vector2(-192f,0), new Vector2(46,46)).gameObject.AddComponent<StudyLoadingIcon>();
        loadingIcon.raycastTarget = false; loadingIcon.color = new Color(.5f,.79f,1f);
        status = Copy(board.transform, "Encontrando jogadores...", 23, new Vector2(-30,0), new Vector2(264,42), true);
        Surface("Separador", board.transform, new Vector2(84,0), new Vector2(1,44)).GetComponent<Image>().color = new Color(.13f,.45f,.69f);
        LobbyGlyph(board.transform, 7, new Vector2(123,0), new Vector2(29,29));
        loadingTimer = Copy(board.transform, "00:00", 29, new Vector2(185,0), new Vector2(86,40));
        loadingCapy = Picture(loading.transform, "Capivara aguardando", StudyContentUpdates.Load<Texture2D>("MenuModes/WaitingRaftHD"), new Vector2(0,-24), new Vector2(640,426));
        loadingCapy.uvRect = new Rect(0,0,1,1);
        GameObject tip = Panel("Dica de controle", loading.transform, new Vector2(0,0), new Vector2(208,72), new Vector2(364,86), new Color(.015f,.16f,.29f,.94f));
        // Two arrow tiles are placed at x = −142 and x = −83. Only the second (> −100) has its
        // glyph rotated 180°, so the two arrows point in opposite directions.
        foreach (float direction in new float[] { -142, -83 })
        {
            GameObject arrow = Panel("Seta", tip.transform, Vector2.one * .5f, new Vector2(direction,0), new Vector2(50,54), Blue);
            LobbyGlyph(arrow.transform, 6, Vector2.zero, new Vector2(18,24));
            if (direction > -100) arrow.GetComponentInChildren<StudyMenuGlyph>().transform.localRotation = Quaternion.Euler(0,0,180);
        }
        Copy(tip.transform, "DICA", 21, new Vector2(14,20), new Vector2(100,30)).alignment = TextAlignmentOptions.Left;
        Copy(tip.transform, "Mova-se pela borda para\ndirecionar o impulso.", 18, new Vector2(57,-10), new Vector2(212,50), true).alignment = TextAlignmentOptions.Left;
        Button abandon = ActionButton(loading.transform, "CANCELAR BUSCA", new Vector2(1,0), new Vector2(-180,72), new Vector2(300,74), CancelLoading, Blue);
        abandon.GetComponentInChildren<TMP_Text>().fontSizeMin = abandon.GetComponentInChildren<TMP_Text>().fontSizeMax = 30;
        firstButtons[Page.Loading] = abandon;
    }

    public bool IsUpdating { get { return state == Page.Updating; } }
}
