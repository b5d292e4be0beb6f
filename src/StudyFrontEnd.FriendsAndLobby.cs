/*
 * Builds and drives the friends page and the lobby home screen: a friend search panel with a
 * scrolling list of five result rows, the home screen's buttons, mode card and avatar, and the
 * refresh of lobby artwork. Private-room work goes through one StudyOnlineLink kept in friendLink.
 * OpenConfirmedFriendsLink creates it after its checks pass, UpdateFriends polls it and turns
 * failures, new room versions and a 12-second deadline into friendStatus text, and
 * LeaveFriendsRoom destroys it and resets the tracking fields. The public Friends properties read
 * the same link and report 0, "" or false once it is gone or failed. RefreshLobbyArt takes one of
 * two art paths: a model preview component when the Honeybear resource loads, otherwise a
 * recolored HD texture.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
public sealed partial class StudyFrontEnd : MonoBehaviour
{
    /// <summary>
    /// Lays out the search field across the top, the search button at top right, a feedback line,
    /// and a clipped scroll area below. The five result rows are created here once, stored by index
    /// in searchRows, searchPortraits, searchNames and searchStates, and start inactive. The loop
    /// therefore needs each of those arrays to have at least five slots.
    /// </summary>
    void BuildFriendSearch(Transform parent)
    {
        friendSearch = FriendInput(parent, "Buscar jogador", "Nome do amigo", Vector2.zero, new Vector2(490, 60), 18);
        RectTransform inputRect = friendSearch.GetComponent<RectTransform>();
        inputRect.anchorMin = new Vector2(0, 1); inputRect.anchorMax = Vector2.one;
        // With stretched anchors, the field spans the full width less 24 on the left and 200 on
        // the right, which leaves room for the 152-wide button centred 100 from the right edge.
        // Vertically it runs from 24 to 84 below the top, a height of 60.
        inputRect.offsetMin = new Vector2(24, -84); inputRect.offsetMax = new Vector2(-200, -24);
        var find = ActionButton(parent, "BUSCAR", new Vector2(1, 1), new Vector2(-100, -54), new Vector2(152, 60), BeginFriendSearch, Amber);
        // Pressing Enter in the field runs the same search as the button. The submitted text
        // argument is ignored.
        friendSearch.onSubmit.AddListener(_ => BeginFriendSearch());
        searchFeedback = Text(parent, "Busque seus amigos pelo nome.", 18, new Vector2(.5f, 1), new Vector2(0, -110), new Vector2(640, 30));
        searchFeedback.font = BodyFont; searchFeedback.color = Muted;
        RectTransform feedbackRect = searchFeedback.rectTransform;
        feedbackRect.anchorMin = new Vector2(0, 1); feedbackRect.anchorMax = Vector2.one; feedbackRect.sizeDelta = new Vector2(-48, 30);
        RectTransform area = R("Lista de amigos", parent, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
        // The list starts 134 below the top, under the feedback line at -110, and ends 16 above
        // the bottom. RectMask2D clips rows that scroll out. The clear Image gives the area a
        // raycast target, so dragging on empty space still scrolls.
        area.offsetMin = new Vector2(0, 16); area.offsetMax = new Vector2(0, -134); area.gameObject.AddComponent<RectMask2D>(); area.gameObject.AddComponent<Image>().color = Color.clear;
        // The content is pinned to the top edge with a fixed height of 380. That exactly fits five
        // rows at a 76 pitch (5 × 76 = 380).
        RectTransform content = R("Perfis encontrados", area, new Vector2(0, 1), Vector2.one, Vector2.zero, new Vector2(0, 380));
        content.pivot = new Vector2(.5f, 1);
        friendResultsScroll = area.gameObject.AddComponent<ScrollRect>(); friendResultsScroll.viewport = area; friendResultsScroll.content = content; friendResultsScroll.horizontal = false; friendResultsScroll.movementType = ScrollRect.MovementType.Clamped; friendResultsScroll.scrollSensitivity = 30;
        for (int i = 0; i < 5; i++)
        {
            // Row i is centred 34 + 76·i below the content top, so the centres fall at -34, -110,
            // -186, -262 and -338. Each row is 68 tall, which leaves an 8 gap between rows. The
            // last row ends at -372, inside the 380 height.
            var row = Panel("Resultado de jogador " + i, content, new Vector2(.5f, 1), new Vector2(0, -34 - i * 76), new Vector2(-48, 68), new Color(.025f, .19f, .36f));
            RectTransform rect = row.GetComponent<RectTransform>(); rect.anchorMin = new Vector2(0, 1); rect.anchorMax = Vector2.one;
            searchRows[i] = row;
            searchPortraits[i] = Picture(row.transform, "Foto", null, new Vector2(44, 0), new Vector2(52, 52));
            // The picture is anchored to the row's left middle, so its x of 44 puts its centre 44
            // from the left edge.
            RectTransform picture = searchPortraits[i].rectTransform; picture.anchorMax = picture.anchorMin = new Vector2(0, .5f);
            searchPortraits[i].uvRect = new Rect(0, 0, 1, 1);
            // Name and state texts stretch across the row, 14 above and 17 below the middle. Rich
            // text is off on names, so any tags in a name are shown as typed.
            searchNames[i] = Copy(row.transform, "", 23, new Vector2(33, 14), new Vector2(-114, 30), true);
            RectTransform nameRect = searchNames[i].rectTransform; nameRect.anchorMin = new Vector2(0, .5f); nameRect.anchorMax = new Vector2(1, .5f); searchNames[i].alignment = TextAlignmentOptions.Left; searchNames[i].richText = false;
            searchStates[i] = Copy(row.transform, "", 17, new Vector2(33, -17), new Vector2(-114, 25), true);
            RectTransform stateRect = searchStates[i].rectTransform; stateRect.anchorMin = new Vector2(0, .5f); stateRect.anchorMax = new Vector2(1, .5f); searchStates[i].alignment = TextAlignmentOptions.Left; searchStates[i].color = Muted;
            row.SetActive(false);
        }
        // Registers the search button as the Friends page's entry in firstButtons.
        firstButtons[Page.Friends] = find;
    }

    /// <summary>
    /// These properties check that friendLink exists and has not Failed. Otherwise they give 0, ""
    /// or false, so UI that reads them after a failure or a leave sees no room.
    /// </summary>
    public int FriendsMemberCount => friendLink && !friendLink.Failed ? friendLink.Participants.Length : 0;
    public bool IsFriends => state == Page.Friends;
    public string FriendsRoomCode => friendLink && !friendLink.Failed ? friendLink.PrivateCode : "";
    /// <summary>
    /// Only the host, once a private code has arrived, is allowed to start.
    /// </summary>
    public bool FriendsCanStart => friendLink && !friendLink.Failed && friendLink.PrivateHost && !string.IsNullOrEmpty(friendLink.PrivateCode);
    private string FriendsServer => StudyServiceEndpoints.Rooms;
    public void OpenFriends()
    {
        // Coming from the Room page returns to Room on close. Coming from any other page returns
        // to Home.
        friendsReturn = state == Page.Room ? Page.Room : Page.Home;
        Navigate(Page.Friends);
    }
    void CloseFriends() => Navigate(friendsReturn);
    /// <summary>
    /// The home JOGAR button calls this, which always goes to ShowPreparation whatever the friends
    /// state is.
    /// </summary>
    void FriendsOrPrepare() => ShowPreparation();
    /// <summary>
    /// Builds a single-line TMP input inside a panel. The masked viewport is inset 15 per side
    /// horizontally and 4 vertically (sizeDelta -30, -8 on stretched anchors), and holds the value
    /// text and the placeholder. The panel root must carry a StudyHudRibbon, which becomes the
    /// target graphic. It is made raycastable so clicks focus the field. limit becomes the
    /// character limit.
    /// </summary>
    TMP_InputField FriendInput(Transform parent, string title, string placeholder, Vector2 pos, Vector2 size, int limit)
    {
        var root = Panel(title, parent, Vector2.one * .5f, pos, size, new Color(.025f, .19f, .36f));
        RectTransform viewport = R("Texto do campo", root.transform, Vector2.zero, Vector2.one, Vector2.zero, new Vector2(-30, -8));
        viewport.gameObject.AddComponent<RectMask2D>();
        var text = R("Valor", viewport, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero).gameObject.AddComponent<TextMeshProUGUI>();
        text.font = BodyFont; text.fontSize = 23; text.alignment = TextAlignmentOptions.MidlineLeft; text.color = Color.white; text.richText = false;
        var hint = R("Dica", viewport, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero).gameObject.AddComponent<TextMeshProUGUI>();
        hint.font = BodyFont; hint.fontSize = 22; hint.alignment = TextAlignmentOptions.MidlineLeft; hint.color = Muted; hint.text = placeholder; hint.raycastTarget = false;
        var input = root.AddComponent<TMP_InputField>();
        StudyHudRibbon frame = root.GetComponent<StudyHudRibbon>();
        frame.raycastTarget = true;
        input.targetGraphic = frame;
        input.textViewport = viewport; input.textComponent = text; input.placeholder = hint; input.characterLimit = limit; input.richText = false;
        input.lineType = TMP_InputField.LineType.SingleLine;
        return input;
    }

    /// <summary>
    /// Creates the Amigos page with a header whose back action is CloseFriends. A navy panel inset
    /// 24 at the sides, 18 at the bottom and 84 at the top, below the header, hosts the search UI.
    /// </summary>
    void BuildFriends()
    {
        friendsPage = PageRoot("Amigos");
        ReferenceHeader(friendsPage.transform, "AMIGOS", CloseFriends, 0);
        var search = Panel("Busca de amigos", friendsPage.transform, Vector2.one * .5f, Vector2.zero, Vector2.zero, Navy);
        RectTransform area = search.GetComponent<RectTransform>(); area.anchorMin = Vector2.zero; area.anchorMax = Vector2.one; area.offsetMin = new Vector2(24, 18); area.offsetMax = new Vector2(-24, -84);
        BuildFriendSearch(search.transform);
    }
    /// <summary>
    /// Creating a room passes an empty code. The command string also picks the status text shown
    /// while connecting.
    /// </summary>
    public void CreateFriendsRoom() => OpenFriendsLink("create_private", FriendsServer, "");
    void OpenFriendsLink(string command, string endpoint, string code)
    {
        // Runs OpenRegisteredFriendsLink as a coroutine with the same three arguments, so this
        // component must be active for it to start.
        StartCoroutine(OpenRegisteredFriendsLink(command, endpoint, code));
    }

    /// <summary>
    /// The guards run in order: still leaving or no Connection, then an invalid endpoint, then a
    /// session already running. Each sets friendStatus and returns without touching any existing
    /// link. Only when all pass is the old room left, so a new link never runs next to an old one.
    /// </summary>
    void OpenConfirmedFriendsLink(string command, string endpoint, string code)
    {
        if (leaving || Connection == null) { friendStatus = "Aguarde o jogo terminar de carregar."; return; }
        if (!StudyFriendsInvite.ValidServer(endpoint)) { friendStatus = "Configure um endereço de servidor válido em CONEXÃO."; return; }
        if (Connection.IsSessionRunning) { friendStatus = "Volte ao lobby antes de criar uma sala de amigos."; return; }
        LeaveFriendsRoom(); friendStatus = command == "create_private" ? "Criando sua sala..." : "Entrando na sala...";
        friendLink = StudyOnlineLink.Open(endpoint, mode, variant, command, code, PlayerName);
        // Saves the endpoint under Study.Friends.Server. A friendVersion of -1 makes UpdateFriends
        // treat the first positive RoomVersion as new. The deadline is 12 seconds of unscaled
        // time, so it still runs out while timeScale is 0.
        PlayerPrefs.SetString("Study.Friends.Server", endpoint); PlayerPrefs.Save(); friendVersion = -1; friendDeadline = Time.unscaledTime + 12;
        StudyOnlineSession.EnterPrivate(friendLink);
    }
    public void CopyFriendsInvite()
    {
        // There is nothing to copy until a code exists; FriendsRoomCode is "" without a live,
        // unfailed link.
        if (string.IsNullOrEmpty(FriendsRoomCode)) return;
        // Builds the invite from the current FriendsServer endpoint and room code and puts it on
        // the system clipboard.
        GUIUtility.systemCopyBuffer = StudyFriendsInvite.Create(FriendsServer, FriendsRoomCode); friendStatus = "Convite copiado.";
    }
    public void StartFriendsMatch()
    {
        // Works only from the Room or Loading page, and only for the host with a code. Otherwise
        // the call silently does nothing.
        if ((state != Page.Room && state != Page.Loading) || !FriendsCanStart) return;
        ShowOnlineLoading("Procurando partida...");
        friendLink.Send(new StudyOnlineLink.Message { type = "queue_private" }); friendStatus = "Procurando partida...";
    }
    public void LeaveFriendsRoom()
    {
        // Cancels the session's pending work before destroying the link object. Clearing the field
        // makes every Friends property report no room.
        if (friendLink) { StudyOnlineSession.CancelAll(); Destroy(friendLink.gameObject); friendLink = null; }
        // A deadline of 0 turns off the timeout check in UpdateFriends. A version of -1 lets the
        // next link's first room version count as new. Both are reset even when no link existed.
        friendDeadline = 0; friendVersion = -1; friendStatus = "Crie uma sala para reunir sua equipe.";
    }
    void UpdateFriends()
    {
        // Nothing to track without a link. Once it has been assigned a match, a guest still on the
        // room page goes to the loading page, as the host did when it started the match.
        if (!friendLink) return;
        if (friendLink.Assigned) { if (state == Page.Room && !friendLink.PrivateHost) ShowOnlineLoading("Procurando partida..."); return; }
        if (friendLink.Failed)
        {
            // The reason is read before LeaveFriendsRoom, because that call destroys the link and
            // overwrites friendStatus.
            string reason = friendLink.Status; LeaveFriendsRoom();
            // Known status codes map to fixed messages, for example "room_full" gives the
            // four-participant message. The host-left text passes through unchanged. Any other
            // value falls to the generic server message.
            friendStatus = reason == "identity_in_use" ? "Seu perfil já está conectado em outra sala." : reason == "register_first" ? "Verifique seu nome em MEU NOME antes de entrar." : reason == "room_not_found" ? "Sala não encontrada ou partida já iniciada. Confira o código." : reason == "room_full" ? "A sala já tem 4 participantes." : reason == "host_only" ? "Somente o anfitrião pode iniciar a partida." : reason == "O anfitrião saiu da sala." ? reason : "Não foi possível conectar. Confira o servidor em CONEXÃO.";
            return;
        }
        // A positive RoomVersion that differs from the last one seen means new room data. Clearing
        // the deadline stops the timeout once the server has answered. Guests take the room's mode
        // and map, while the host keeps its own. The result is saved and the Room page redrawn.
        if (friendLink.RoomVersion != friendVersion && friendLink.RoomVersion > 0)
        {
            friendVersion = friendLink.RoomVersion; friendDeadline = 0;
            if (!friendLink.PrivateHost) { mode = friendLink.RoomMode; variant = friendLink.RoomMap; }
            Save(); if (state == Page.Room) Refresh(); friendStatus = friendLink.PrivateHost ? "Sala pronta." : "Aguardando o anfitrião iniciar.";
        }
        // The timeout applies only while the deadline is above 0. For example, a link opened at
        // unscaled time 100 with no room version by 112 is left with the no-response message.
        if (friendDeadline > 0 && Time.unscaledTime > friendDeadline) { LeaveFriendsRoom(); friendStatus = "O servidor não respondeu. Confira o endereço em CONEXÃO e tente novamente."; }
    }

    /// <summary>
    /// Builds the home screen at fixed positions: the profile button top left with name, framed
    /// avatar and glyph; the logo top centre; the large capybara picture; a left column of tiles;
    /// the mode card and mode buttons bottom right; JOGAR; and a status panel bottom left.
    /// </summary>
    void BuildLobbyHome()
    {
        home = PageRoot("Inicio");
        var profileButton = ActionButton(home.transform, "", new Vector2(0, 1), new Vector2(200, -55), new Vector2(360, 54), () => OpenProfile(false), new Color(.025f, .12f, .27f));
        profileName = Text(profileButton.transform, "", 24, Vector2.one * .5f, new Vector2(25, 0), new Vector2(210, 42));
        profileName.alignment = TextAlignmentOptions.Left;
        var frame = R("Moldura do avatar", profileButton.transform, Vector2.one * .5f, Vector2.one * .5f, new Vector2(-139, 0), new Vector2(82, 82));
        frame.gameObject.AddComponent<StudyAvatarFrameGraphic>().raycastTarget = false;
        var clip = R("Recorte arredondado da foto", frame, Vector2.one * .5f, Vector2.one * .5f, Vector2.zero, new Vector2(72, 72));
        // With showMaskGraphic false, the inner rounded graphic of radius 8 only shapes the
        // avatar's clip and is not drawn itself.
        var clipFrame = clip.gameObject.AddComponent<StudyAvatarFrameGraphic>(); clipFrame.Border = false; clipFrame.Radius = 8; clipFrame.raycastTarget = false; clip.gameObject.AddComponent<Mask>().showMaskGraphic = false;
        homeAvatar = Picture(clip, "Avatar", null, Vector2.zero, new Vector2(72, 72));
        homeAvatar.uvRect = new Rect(0, 0, 1, 1);
        LobbyGlyph(profileButton.transform, 2, new Vector2(148, 0), new Vector2(28, 28));
        var logo = Picture(home.transform, "Fart Capivare", StudyContentUpdates.Load<Texture2D>("MenuModes/LobbyLogoHD"), Vector2.zero, new Vector2(270, 135));
        logo.uvRect = new Rect(0, 0, 1, 1); logo.rectTransform.anchorMax = logo.rectTransform.anchorMin = new Vector2(.5f, 1); logo.rectTransform.anchoredPosition = new Vector2(0, -75);
        homeCapy = Picture(home.transform, "Sua capivara no lobby", null, new Vector2(-24, -70), new Vector2(858.667f, 644));
        homeCapy.uvRect = new Rect(0, 0, 1, 1);
        // Opens the support offer through StudySupportAds.Ensure(). The button's label is handed
        // to StudySupportButtonCycle, and its visibility is set later by RefreshNoAdsLobbyButton.
        homeRemoveAds = ActionButton(home.transform, "", new Vector2(0, 1), new Vector2(72, -149), new Vector2(100, 88), () => StudySupportAds.Ensure().ShowOffer(), Gold);
        homeRemoveAds.name = "Apoiar o jogo";
        homeRemoveAds.gameObject.AddComponent<StudySupportButtonCycle>().Bind(homeRemoveAds.GetComponentInChildren<TMP_Text>());
        // The left column sits at x 72 with tiles at y -247, -356 and -465 below the support
        // button at -149. The number passed to LobbyTile picks the glyph, and 0 means a "?" text.
        LobbyTile(ActionButton(home.transform, "PERSONALIZAR", new Vector2(0, 1), new Vector2(72, -247), new Vector2(100, 92), () => OpenProfile(false), Teal), 1);
        helpButton = ActionButton(home.transform, "COMO JOGAR", new Vector2(0, 1), new Vector2(72, -356), new Vector2(100, 92), OpenHelp, Teal);
        LobbyTile(helpButton, 0);
        LobbyTile(ActionButton(home.transform, "AMIGOS", new Vector2(0, 1), new Vector2(72, -465), new Vector2(100, 92), OpenFriends, Teal), 18);
        var modeCard = Panel("Modo escolhido", home.transform, new Vector2(1, 0), new Vector2(-216, 276), new Vector2(400, 160), new Color(.025f, .11f, .24f));
        homeModeArt = Picture(modeCard.transform, "Cenario do modo", null, new Vector2(-49, 15), new Vector2(292, 120));
        var modeBar = Surface("Nome do modo", modeCard.transform, new Vector2(-49, -32), new Vector2(292, 36));
        homeModeName = Text(modeBar.transform, "", 26, Vector2.one * .5f, Vector2.zero, new Vector2(276, 34)); homeModeName.alignment = TextAlignmentOptions.Left;
        LobbyGlyph(modeCard.transform, 5, new Vector2(-172, -60), new Vector2(28, 21));
        homePlayers = Text(modeCard.transform, "", 16, Vector2.one * .5f, new Vector2(-39, -60), new Vector2(226, 24)); homePlayers.color = Muted; homePlayers.alignment = TextAlignmentOptions.Left;
        var change = ActionButton(modeCard.transform, "TROCAR\nMODO", Vector2.one * .5f, new Vector2(149, 0), new Vector2(98, 150), () => OpenModes(false), Teal);
        LobbyGlyph(change.transform, 3, new Vector2(0, 23), new Vector2(40, 40));
        TMP_Text changeLabel = change.GetComponentInChildren<TMP_Text>(); changeLabel.fontSizeMax = 18; changeLabel.fontSizeMin = 18; changeLabel.rectTransform.anchoredPosition = new Vector2(0, -37); changeLabel.rectTransform.sizeDelta = new Vector2(90, 50);
        // CLÁSSICA switches the preview to offline. Which of the two buttons is highlighted is set
        // in RefreshLobbyArt.
        homeOffline = ActionButton(home.transform, "CLÁSSICA", new Vector2(1, 0), new Vector2(-317, 164), new Vector2(198, 44), () => SetOnlinePreview(false), Teal);
        LobbyGlyph(homeOffline.transform, 5, new Vector2(-61, 0), new Vector2(24, 22)); homeOffline.GetComponentInChildren<TMP_Text>().rectTransform.anchoredPosition = new Vector2(18, 0); homeOffline.GetComponentInChildren<TMP_Text>().fontSizeMax = 16;
        // The ranked button has an empty action and is made non-interactable, but it stays
        // visible.
        homeOnline = ActionButton(home.transform, "RANQUEADA\nEM BREVE", new Vector2(1, 0), new Vector2(-115, 164), new Vector2(198, 44), () => {}, Teal);
        homeOnline.GetComponentInChildren<TMP_Text>().fontSizeMin = homeOnline.GetComponentInChildren<TMP_Text>().fontSizeMax = 15;
        homeOnline.interactable = false;
        homeOnline.gameObject.SetActive(true);
        quickButton = ActionButton(home.transform, "JOGAR", new Vector2(1, 0), new Vector2(-216, 87), new Vector2(400, 88), FriendsOrPrepare, Amber);
        TMP_Text cta = quickButton.GetComponentInChildren<TMP_Text>(); cta.fontSizeMin = cta.fontSizeMax = 56;
        // Registers JOGAR as the Home page's entry in firstButtons.
        firstButtons[Page.Home] = quickButton;
        var status = Panel("Conexao da partida", home.transform, Vector2.zero, new Vector2(114, 57), new Vector2(184, 40), new Color(.025f, .1f, .22f, .96f));
        LobbyGlyph(status.transform, 5, new Vector2(-62, 0), new Vector2(26, 24));
        homeHint = Text(status.transform, "Clássica", 15, Vector2.one * .5f, new Vector2(16, 0), new Vector2(140, 30));
    }
    /// <summary>
    /// Adds a centred StudyMenuGlyph child. The Shirt flag is set only for symbol 1. raycastTarget
    /// is false so the icon does not block clicks on the button underneath.
    /// </summary>
    static void LobbyGlyph(Transform parent, int symbol, Vector2 position, Vector2 size)
    {
        StudyMenuGlyph glyph = R("Icone", parent, Vector2.one * .5f, Vector2.one * .5f, position, size).gameObject.AddComponent<StudyMenuGlyph>();
        glyph.Symbol = symbol; glyph.Shirt = symbol == 1; glyph.raycastTarget = false;
    }
    /// <summary>
    /// Symbol 0 adds a large "?" text instead of a glyph. Either way, the button's label is then
    /// fixed at size 12 and moved to the tile's bottom.
    /// </summary>
    static void LobbyTile(Button button, int symbol)
    {
        if (symbol == 0) Text(button.transform, "?", 44, Vector2.one * .5f, new Vector2(0, 13), new Vector2(60, 50));
        else LobbyGlyph(button.transform, symbol, new Vector2(0, 14), new Vector2(47, 40));
        TMP_Text label = button.GetComponentInChildren<TMP_Text>(); label.fontSizeMin = label.fontSizeMax = 12;
        label.rectTransform.anchoredPosition = new Vector2(0, -30); label.rectTransform.sizeDelta = new Vector2(98, 26);
    }
    void RefreshNoAdsLobbyButton()
    {
        // Toggles the support button only when its active state differs from DonationsAvailable,
        // and skips it while it is not yet built.
        if (homeRemoveAds && homeRemoveAds.gameObject.activeSelf != StudyRemoveAdsStore.DonationsAvailable)
            homeRemoveAds.gameObject.SetActive(StudyRemoveAdsStore.DonationsAvailable);
    }

    /// <summary>
    /// First applies the portrait for the current skin, falling back to Capivara0, to the avatar
    /// and ready portrait with no material and the full UV rect. If the Honeybear model resource
    /// loads, the preview component path runs and returns. Otherwise the HD texture path recolors
    /// the images with the lobby shader.
    /// </summary>
    void RefreshLobbyArt()
    {
        Texture2D portrait = StudyContentUpdates.Load<Texture2D>("ProfilePortraits/Capivara" + skin) ?? StudyContentUpdates.Load<Texture2D>("ProfilePortraits/Capivara0");
        if (portrait)
        {
            foreach (RawImage image in new[] { homeAvatar, readyPortrait })
            {
                image.texture = portrait;
                image.material = null;
                image.uvRect = new Rect(0, 0, 1, 1);
            }
        }

        if (Resources.Load<GameObject>("MenuCapybara/Honeybear"))
        {
            // The preview component is added and bound only once. Later calls just update its
            // appearance.
            if (!menuCapybara)
            {
                menuCapybara = gameObject.AddComponent<StudyMenuCapybaraPreview>();
                menuCapybara.ModelResource = "MenuCapybara/Honeybear";
                menuCapybara.Bind(homeCapy, capyPreview, homeAvatar, readyPortrait);
            }
            // The coat comes from CustomizationPreviewSkin, whereas the texture path uses skin.
            // The second argument is true on Home, on Room, and on Profile unless
            // CustomizationCategory is 2.
            menuCapybara.SetAppearance(LobbyCoat(CustomizationPreviewSkin),
                state == Page.Home || (state == Page.Profile && CustomizationCategory != 2) ||
                state == Page.Room);
            RefreshWaitingArtwork();
            homePlayers.text = StudyGameModes.PlayerCount(mode) + " participantes";
            homeHint.text = "Clássica";
            // Exactly one of the two mode buttons is lit, chosen by onlinePreview.
            // SetVerticesDirty makes the custom graphic redraw with its new colour.
            foreach (Button choice in new[] { homeOffline, homeOnline })
            {
                bool active = choice == homeOnline ? onlinePreview : !onlinePreview;
                Graphic surface = choice.GetComponent<StudyHudRibbon>();
                surface.color = active ? new Color(.02f, .43f, .79f) : new Color(.035f, .13f, .25f);
                surface.SetVerticesDirty();
            }
            return;
        }

        // Tries the shared HD lobby texture first, then the per-skin texture. If neither loads,
        // the method returns and the images keep what the portrait step above set.
        Texture2D portraitHd = StudyContentUpdates.Load<Texture2D>("MenuModes/LobbyCapybaraHD") ?? StudyContentUpdates.Load<Texture2D>("MenuModes/Capybara" + skin);
        if (!portraitHd) return;
        // The material is created once, on demand. If the shader is not found, the images get a
        // null material and draw with the default UI material.
        if (!lobbyPortraitMaterial)
        {
            Shader shader = Shader.Find("Study/LobbyPortrait");
            if (shader) lobbyPortraitMaterial = new Material(shader);
        }
        if (lobbyPortraitMaterial)
        {
            lobbyPortraitMaterial.SetColor("_CoatColor", LobbyCoat(skin));
            // _Recolor is 0 for skin 0 and 1 for any other skin, and the coat colour comes from
            // LobbyCoat(skin).
            lobbyPortraitMaterial.SetFloat("_Recolor", skin == 0 ? 0 : 1);
        }
        foreach (RawImage image in new[] { homeCapy, homeAvatar, readyPortrait, capyPreview })
        {
            image.texture = portraitHd;
            image.material = lobbyPortraitMaterial;
        }
        RefreshWaitingArtwork();
        // Replaces the full UV rect with a crop of the HD texture from (0.2, 0.53) to (0.92,
        // 0.93), its upper area, for both small portraits.
        homeAvatar.uvRect = new Rect(.2f, .53f, .72f, .4f);
        readyPortrait.uvRect = new Rect(.2f, .53f, .72f, .4f);
        capyPreview.rectTransform.sizeDelta = new Vector2(310, 465);
        homePlayers.text = StudyGameModes.PlayerCount(mode) + " participantes";
        homeHint.text = "Clássica";
        foreach (Button choice in new[] { homeOffline, homeOnline })
        {
            bool active = choice == homeOnline ? onlinePreview : !onlinePreview;
            Graphic surface = choice.GetComponent<StudyHudRibbon>();
            surface.color = active ? new Color(.02f, .43f, .79f) : new Color(.035f, .13f, .25f);
            surface.SetVerticesDirty();
        }
    }

    /// <summary>
    /// Shows the raft texture on the loading picture when it loads, in plain white with no
    /// material. The UV rect is reset to the full texture either way.
    /// </summary>
    void RefreshWaitingArtwork()
    {
        Texture2D raft = StudyContentUpdates.Load<Texture2D>("MenuModes/WaitingRaftHD");
        if (raft)
        {
            loadingCapy.texture = raft;
            loadingCapy.material = null;
            loadingCapy.color = Color.white;
        }
        loadingCapy.uvRect = new Rect(0, 0, 1, 1);
    }
}
