/*
 * Builds and runs the sign-in screen, the join-by-code modal and the team panel of the preparation
 * room. Each of the guest, e-mail and Google sign-in routes runs as a coroutine. It posts JSON
 * through AuthCall and passes a successful reply to EnterAuthenticated, which stores the token and
 * account and shows the home page. The shared loginBusy flag blocks other sign-in actions while a
 * request is running, and pendingGoogleLogin holds the Google coroutine so it can be stopped. The
 * join modal parses a code or invite and opens a friends link. UpdatePreparationJoin then has to
 * be called repeatedly to see whether that link gains a private code or fails.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UI;

public sealed partial class StudyFrontEnd : MonoBehaviour
{
    static Color LobbyCoat(int index) => StudyCapybaraSkin.MenuColor(index);

    /// <summary>
    /// Picks the fields to serialize for each endpoint, so each one receives only its own data:
    /// "/guest" sends just the secret. Any other path, including "/google/start", sends an empty
    /// object "{}".
    /// </summary>
    string AuthJson(string path, AuthRequest body) => path switch
    {
        "/guest" => JsonUtility.ToJson(new AuthGuest { secret = body.secret }),
        "/login" or "/register" => JsonUtility.ToJson(new AuthCredentials { email = body.email, password = body.password }),
        "/google/poll" => JsonUtility.ToJson(new AuthPoll { flowId = body.flowId, pollToken = body.pollToken }),
        _ => "{}"
    };

    public bool IsLogin => state == Page.Login;

    /// <summary>
    /// Builds two panels at the same anchor and position, the sign-in choices and the e-mail form.
    /// Only one is shown at a time, and the e-mail form starts hidden.
    /// </summary>
    void BuildLogin()
    {
        loginPage = PageRoot("Entrada do jogo");
        var logo = Picture(loginPage.transform, "Fart Capivare", StudyContentUpdates.Load<Texture2D>("MenuModes/LobbyLogoHD"), Vector2.zero, new Vector2(240, 120));
        logo.uvRect = new Rect(0, 0, 1, 1);
        logo.rectTransform.anchorMin = logo.rectTransform.anchorMax = new Vector2(.26f, 1);
        logo.rectTransform.anchoredPosition = new Vector2(0, -65);

        loginChoices = Panel("Escolher login", loginPage.transform, new Vector2(1, .5f), new Vector2(-278, 0), new Vector2(470, 514), Navy);
        Copy(loginChoices.transform, "ENTRAR", 35, new Vector2(0, 202), new Vector2(420, 50), false);
        Copy(loginChoices.transform, "", 19, new Vector2(0, 158), new Vector2(418, 32), true).color = Muted;
        var google = Choice(loginChoices.transform, "ENTRAR COM GOOGLE", new Vector2(0, 85), new Vector2(402, 68), SubmitGoogleLogin);
        google.GetComponent<StudyHudRibbon>().color = Color.white;
        google.GetComponentInChildren<TMP_Text>().color = Navy;
        // LoginButtonLabel runs before the label is rewritten, so the text, font and bold style
        // set here replace the original caption. The font falls back to BodyFont when the resource
        // load returns null.
        LoginButtonLabel(google);
        var googleText = google.GetComponentInChildren<TMP_Text>();
        googleText.text = "Entrar com Google";
        googleText.font = Resources.Load<TMP_FontAsset>("fonts & materials/LiberationSans SDF") ?? BodyFont;
        googleText.fontStyle = FontStyles.Bold;
        var googleMark = Picture(google.transform, "Google", StudyContentUpdates.Load<Texture2D>("MenuModes/GoogleSignInG"), new Vector2(-163, 0), new Vector2(30, 30));
        googleMark.uvRect = new Rect(0, 0, 1, 1);
        var email = Choice(loginChoices.transform, "ENTRAR COM E-MAIL", new Vector2(0, 0), new Vector2(402, 68), OpenEmailLogin);
        LoginButtonLabel(email);
        var emailIcon = Copy(email.transform, "@", 30, new Vector2(-163, 0), new Vector2(42, 48), true); emailIcon.color = Color.white;
        Copy(loginChoices.transform, "OU", 16, new Vector2(0, -60), new Vector2(60, 28), true).color = Muted;
        var guest = Choice(loginChoices.transform, "JOGAR COMO CONVIDADO", new Vector2(0, -122), new Vector2(402, 72), ContinueAsGuest, true);
        guest.GetComponentInChildren<TMP_Text>().fontSizeMin = guest.GetComponentInChildren<TMP_Text>().fontSizeMax = 23;
        // The notice at y -205 shares space with the hidden cancel button at y -230.
        // SetGooglePending moves and shrinks the notice whenever the cancel button is shown.
        loginNotice = Copy(loginChoices.transform, "", 17, new Vector2(0, -205), new Vector2(410, 58), true); loginNotice.color = Muted;
        loginCancel = Choice(loginChoices.transform, "CANCELAR LOGIN", new Vector2(0, -230), new Vector2(350, 36), CancelGoogleLogin);
        loginCancel.GetComponentInChildren<TMP_Text>().fontSizeMin = loginCancel.GetComponentInChildren<TMP_Text>().fontSizeMax = 16;
        loginCancel.gameObject.SetActive(false);
        // The guest button is the button selected by default on the login page, and
        // CloseEmailLogin also reselects it.
        firstButtons[Page.Login] = guest;

        loginEmail = Panel("Login por e-mail", loginPage.transform, new Vector2(1, .5f), new Vector2(-278, 0), new Vector2(470, 554), Navy);
        emailTitle = Copy(loginEmail.transform, "ENTRAR COM E-MAIL", 29, new Vector2(0, 222), new Vector2(422, 44), false);
        Copy(loginEmail.transform, "E-MAIL", 18, new Vector2(0, 168), new Vector2(400, 28), false).alignment = TextAlignmentOptions.Left;
        // The 254-character limit here and the 128-character password limit below match the bounds
        // checked in SubmitEmailLogin.
        loginEmailInput = FriendInput(loginEmail.transform, "E-mail da conta", "seu@email.com", new Vector2(0, 118), new Vector2(402, 60), 254);
        loginEmailInput.contentType = TMP_InputField.ContentType.EmailAddress;
        Copy(loginEmail.transform, "SENHA", 18, new Vector2(0, 64), new Vector2(400, 28), false).alignment = TextAlignmentOptions.Left;
        loginPasswordInput = FriendInput(loginEmail.transform, "Senha da conta", "Pelo menos 15 caracteres", new Vector2(0, 14), new Vector2(402, 60), 128);
        loginPasswordInput.contentType = TMP_InputField.ContentType.Password;
        // Pressing Enter in the password field submits the form, following the same guards as the
        // button.
        loginPasswordInput.onSubmit.AddListener(_ => SubmitEmailLogin());
        emailNotice = Copy(loginEmail.transform, "", 17, new Vector2(0, -47), new Vector2(402, 48), true); emailNotice.color = Muted;
        emailSubmit = Choice(loginEmail.transform, "ENTRAR", new Vector2(0, -112), new Vector2(402, 60), SubmitEmailLogin, true);
        emailToggle = Choice(loginEmail.transform, "CRIAR UMA CONTA", new Vector2(0, -179), new Vector2(402, 48), ToggleEmailRegistration);
        Choice(loginEmail.transform, "VOLTAR", new Vector2(0, -237), new Vector2(402, 42), CloseEmailLogin);
        loginEmail.SetActive(false);
    }

    /// <summary>
    /// Moves the label 20 units right so it clears the icon placed at x -163 on the sign-in
    /// buttons.
    /// </summary>
    void LoginButtonLabel(Button button)
    {
        var text = button.GetComponentInChildren<TMP_Text>();
        text.rectTransform.anchoredPosition = new Vector2(20, 0);
        text.rectTransform.sizeDelta = new Vector2(340, 50);
        text.fontSizeMin = text.fontSizeMax = 23;
    }

    /// <summary>
    /// The form always opens in login mode, not registration. The choices notice is cleared so an
    /// old message does not come back when the form closes.
    /// </summary>
    public void OpenEmailLogin()
    {
        if (loginBusy) return;
        creatingAccount = false;
        loginNotice.text = "";
        loginEmail.SetActive(true);
        UpdateEmailForm();
        loginChoices.SetActive(false);
        loginEmailInput.Select();
    }

    /// <summary>
    /// Only the password is cleared; the typed e-mail stays for the next time the form opens. Focus
    /// goes back to the guest button when an event system exists.
    /// </summary>
    public void CloseEmailLogin()
    {
        if (loginBusy) return;
        loginPasswordInput.text = "";
        loginEmail.SetActive(false);
        loginChoices.SetActive(true);
        if (events) events.SetSelectedGameObject(firstButtons[Page.Login].gameObject);
    }

    void ToggleEmailRegistration()
    {
        if (loginBusy) return;
        creatingAccount = !creatingAccount;
        UpdateEmailForm();
    }

    /// <summary>
    /// In login mode the notice is cleared, which also removes any earlier error message.
    /// </summary>
    void UpdateEmailForm()
    {
        emailTitle.text = creatingAccount ? "CRIAR SUA CONTA" : "ENTRAR COM E-MAIL";
        emailSubmit.GetComponentInChildren<TMP_Text>().text = creatingAccount ? "CRIAR CONTA" : "ENTRAR";
        emailToggle.GetComponentInChildren<TMP_Text>().text = creatingAccount ? "JÁ TENHO UMA CONTA" : "CRIAR UMA CONTA";
        emailNotice.text = creatingAccount ? "Use uma senha exclusiva com 15 a 128 caracteres." : "";
    }

    string AuthServer => StudyServiceEndpoints.Accounts;

    /// <summary>
    /// Calls complete exactly once on every path, and always with a non-null reply; callers read
    /// result.ok without a null check. The body is parsed whatever the HTTP status. An empty or
    /// unparsable body, including one from a network error, becomes a reply whose detail is
    /// "connection".
    /// </summary>
    IEnumerator AuthCall(string path, AuthRequest body, Action<AuthReply> complete)
    {
        var server = AuthServer;
        // Only https is accepted, or plain http to a loopback host such as localhost. Anything
        // else fails at once with "connection" and sends nothing.
        if (!Uri.TryCreate(server, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && !(uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback)))
        {
            complete(new AuthReply { detail = "connection" });
            yield break;
        }
        using var request = new UnityWebRequest(server.TrimEnd('/') + path, "POST");
        request.uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(AuthJson(path, body)));
        request.downloadHandler = new DownloadHandlerBuffer();
        request.SetRequestHeader("Content-Type", "application/json");
        // Guest calls give up after 3 seconds, and GuestLogin then carries on as an offline guest.
        // Every other call waits up to 15 seconds.
        request.timeout = path == "/guest" ? 3 : 15;
        yield return request.SendWebRequest();
        AuthReply response = null;
        try { response = JsonUtility.FromJson<AuthReply>(request.downloadHandler.text); }
        catch { }
        complete(response ?? new AuthReply { detail = "connection" });
    }

    /// <summary>
    /// "connection" and any unknown code fall through to the generic retry message.
    /// </summary>
    string AuthError(string error) => error switch
    {
        "invalid_credentials" => "E-mail ou senha incorretos.",
        "account_unavailable" => "Não foi possível criar esta conta. Tente entrar.",
        "too_many_attempts" => "Muitas tentativas. Aguarde alguns minutos.",
        "google_not_configured" => "Google ainda indisponível. Use e-mail ou convidado.",
        "invalid_input" => "Confira o e-mail e use uma senha de 15 a 128 caracteres.",
        _ => "Não foi possível entrar agora. Tente novamente."
    };

    /// <summary>
    /// Clears the Google pending state too, so every route can finish here. A null token or account
    /// id becomes an empty string. The stored profile identity is replaced only when the reply
    /// carries one, but the last account is saved even when it is empty.
    /// </summary>
    void EnterAuthenticated(AuthReply reply)
    {
        CloseGoogleTab();
        SetGooglePending(false);
        pendingGoogleLogin = null;
        authToken = reply.token ?? "";
        authAccount = reply.accountId ?? "";
        authGuest = reply.guest;
        if (!string.IsNullOrEmpty(reply.profileToken))
            PlayerPrefs.SetString("Study.PlayerIdentity", reply.profileToken);
        PlayerPrefs.SetString("Study.Auth.LastAccount", authAccount);
        PlayerPrefs.Save();
        StudyRemoveAdsStore.Ensure().AccountChanged();
        StudyAnalytics.SignIn(authAccount, authGuest);
        loginPasswordInput.text = "";
        loginBusy = false;
        ShowHome();
    }

    public void ContinueAsGuest()
    {
        // Sign-in waits until content updates report ready; before that the button does nothing.
        if (loginBusy || !StudyContentUpdates.Ready) return;
        StartCoroutine(GuestLogin());
    }

    IEnumerator GuestLogin()
    {
        loginBusy = true;
        loginNotice.text = "Entrando...";
        var secret = PlayerPrefs.GetString("Study.Auth.GuestSecret", "");
        // Two GUIDs in "N" format are 32 hex characters each, 64 together. Any stored value of
        // another length is replaced and saved, so the same secret is reused on every later
        // launch.
        if (secret.Length != 64)
        {
            secret = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
            PlayerPrefs.SetString("Study.Auth.GuestSecret", secret);
            PlayerPrefs.Save();
        }
        AuthReply result = null;
        yield return AuthCall("/guest", new AuthRequest { secret = secret }, reply => result = reply);
        // The guest flag is forced to true whatever the server reports.
        if (result.ok) { result.guest = true; EnterAuthenticated(result); yield break; }
        // On failure the player still reaches home as a guest with an empty token and account.
        // EnterAuthenticated is skipped, so stored preferences, the ads store and analytics are
        // left untouched.
        authGuest = true; authToken = ""; authAccount = ""; loginBusy = false;
        ShowHome();
    }

    void SubmitEmailLogin()
    {
        if (loginBusy || !StudyContentUpdates.Ready) return;
        // Only the e-mail is trimmed; spaces in the password count toward its length.
        var email = loginEmailInput.text.Trim();
        var password = loginPasswordInput.text;
        // A client-side check before any request: for example, a 14-character password is rejected
        // here without reaching the server.
        if (!email.Contains("@") || email.Length > 254 || password.Length < 15 || password.Length > 128)
        {
            emailNotice.text = "Confira o e-mail e use uma senha com pelo menos 15 caracteres.";
            return;
        }
        StartCoroutine(EmailLogin(email, password));
    }

    IEnumerator EmailLogin(string email, string password)
    {
        loginBusy = true;
        emailNotice.text = creatingAccount ? "Criando sua conta..." : "Entrando...";
        AuthReply result = null;
        // The endpoint follows creatingAccount as it stands at submit time.
        yield return AuthCall(creatingAccount ? "/register" : "/login", new AuthRequest { email = email, password = password }, reply => result = reply);
        // The password is cleared after every reply, whether it succeeded or failed.
        loginPasswordInput.text = "";
        loginBusy = false;
        if (result.ok) EnterAuthenticated(result);
        else emailNotice.text = AuthError(result.detail);
    }

    void CloseGoogleTab() { }

    void SubmitGoogleLogin()
    {
        if (loginBusy || !StudyContentUpdates.Ready) return;
        // The coroutine handle is kept so CancelGoogleLogin can stop the flow while it waits for
        // the browser.
        pendingGoogleLogin = StartCoroutine(GoogleLogin());
    }

    /// <summary>
    /// Unity's null check on the objects lets this run even when the login widgets do not exist.
    /// </summary>
    void SetGooglePending(bool active)
    {
        if (loginCancel) loginCancel.gameObject.SetActive(active);
        if (loginNotice)
        {
            loginNotice.rectTransform.anchoredPosition = new Vector2(0, active ? -182 : -205);
            loginNotice.rectTransform.sizeDelta = new Vector2(410, active ? 42 : 58);
        }
    }

    /// <summary>
    /// Has no loginBusy guard, because it must work while the Google flow holds the busy flag.
    /// </summary>
    void CancelGoogleLogin()
    {
        CloseGoogleTab();
        if (pendingGoogleLogin != null) StopCoroutine(pendingGoogleLogin);
        pendingGoogleLogin = null;
        loginBusy = false;
        SetGooglePending(false);
        loginNotice.text = "Login cancelado.";
    }

    /// <summary>
    /// Failure cleanup shared by every Google error path; it leaves the message in the choices
    /// notice.
    /// </summary>
    void GoogleLoginFailed(string message)
    {
        CloseGoogleTab();
        pendingGoogleLogin = null;
        loginBusy = false;
        SetGooglePending(false);
        loginNotice.text = message;
    }

    public static bool ValidGoogleLoginUrl(string value)
    {
        return Uri.TryCreate(value, UriKind.Absolute, out var url) &&
            url.Scheme == Uri.UriSchemeHttps &&
            url.Host == "accounts.google.com" &&
            url.Port == 443 &&
            string.IsNullOrEmpty(url.UserInfo) &&
            string.IsNullOrEmpty(url.Fragment) &&
            url.AbsolutePath == "/o/oauth2/v2/auth";
    }

    /// <summary>
    /// Runs start, URL check, browser launch, then polling. Each poll is followed by a 3-second
    /// wait until a reply finishes sign-in, reports an error or the deadline passes.
    /// </summary>
    IEnumerator GoogleLogin()
    {
        loginBusy = true;
        SetGooglePending(true);
        loginNotice.text = "Conectando ao Google...";
        AuthReply flow = null;
        yield return AuthCall("/google/start", new AuthRequest(), reply => flow = reply);
        if (!flow.ok) { GoogleLoginFailed(AuthError(flow.detail)); yield break; }
        if (!ValidGoogleLoginUrl(flow.url)) { GoogleLoginFailed(AuthError("connection")); yield break; }
        Application.OpenURL(flow.url);
        loginNotice.text = "Conclua o login no navegador e volte ao jogo.";
        // The server's expiresIn is clamped to between 30 and 300 seconds, and 0 or a negative
        // value means 300. For example, 600 becomes 300 and 10 becomes 30.
        var until = Time.realtimeSinceStartup + Mathf.Clamp(flow.expiresIn > 0 ? flow.expiresIn : 300, 30, 300);
        while (Time.realtimeSinceStartup < until)
        {
            yield return new WaitForSecondsRealtime(3);
            AuthReply result = null;
            yield return AuthCall("/google/poll", new AuthRequest { flowId = flow.flowId, pollToken = flow.pollToken }, reply => result = reply);
            // An ok reply that is still pending keeps the loop going. Any reply that is not ok
            // ends the flow with its mapped error.
            if (result.ok && !result.pending) { EnterAuthenticated(result); yield break; }
            if (!result.ok) { GoogleLoginFailed(AuthError(result.detail)); yield break; }
        }
        GoogleLoginFailed("O login expirou. Tente novamente.");
    }
    /// <summary>
    /// activeInHierarchy makes this false whenever the room page holding the modal is inactive.
    /// </summary>
    public bool IsPreparationJoinOpen => preparationJoinModal && preparationJoinModal.activeInHierarchy;
    public string PreparationJoinMessage => preparationJoinStatus ? preparationJoinStatus.text : "";

    /// <summary>
    /// The modal is a full-screen translucent cover with raycasts on, so clicks cannot reach the
    /// room page behind it.
    /// </summary>
    void BuildPreparationJoinModal()
    {
        var root = R("Entrar por codigo", room.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
        preparationJoinModal = root.gameObject;
        var cover = preparationJoinModal.AddComponent<Image>();
        cover.color = new Color(0f, .025f, .07f, .70f);
        cover.raycastTarget = true;
        var panel = Panel("Janela de codigo", root, Vector2.one * .5f, Vector2.zero, new Vector2(660, 340), Navy);
        Copy(panel.transform, "ENTRAR COM CÓDIGO", 32, new Vector2(0, 119), new Vector2(610, 46), false);
        var prompt = Copy(panel.transform, "CÓDIGO DA SALA", 18, new Vector2(0, 75), new Vector2(570, 28), false);
        prompt.alignment = TextAlignmentOptions.Left;
        prompt.color = Muted;
        // The 512-character limit leaves room for a pasted full invite, not only the 6-character
        // code.
        preparationJoinInput = FriendInput(panel.transform, "Codigo para entrar", "Digite o código ou cole o convite", new Vector2(0, 25), new Vector2(570, 62), 512);
        preparationJoinInput.onSubmit.AddListener(_ => SubmitPreparationJoin());
        preparationJoinStatus = Copy(panel.transform, "", 18, new Vector2(0, -39), new Vector2(570, 58), true);
        preparationJoinStatus.color = Muted;
        Choice(panel.transform, "CANCELAR", new Vector2(-150, -120), new Vector2(270, 54), ClosePreparationJoin);
        preparationJoinButton = Choice(panel.transform, "ENTRAR NA SALA", new Vector2(150, -120), new Vector2(270, 54), SubmitPreparationJoin, true);
        preparationJoinModal.SetActive(false);
    }

    public void OpenPreparationJoin()
    {
        preparationJoinPending = false;
        // SetTextWithoutNotify clears the field without firing its change listeners.
        preparationJoinInput.SetTextWithoutNotify("");
        preparationJoinInput.interactable = true;
        preparationJoinButton.interactable = true;
        preparationJoinStatus.text = HasPreparationParty ? "Ao entrar em outra sala, você sai da sala atual." : "Digite os 6 caracteres do código ou cole o convite.";
        preparationJoinModal.SetActive(true);
        preparationJoinInput.Select();
        preparationJoinInput.ActivateInputField();
    }

    public void ClosePreparationJoin()
    {
        // If a join was still connecting and no party exists yet, the half-open link is left
        // before the room is prepared again.
        if (preparationJoinPending && friendLink && !HasPreparationParty)
            LeaveFriendsRoom();
        preparationJoinPending = false;
        preparationJoinModal.SetActive(false);
        BeginPreparationRoom();
        if (events && play)
            events.SetSelectedGameObject(play.gameObject);
    }

    /// <summary>
    /// Ignores new submits while a join is connecting. Entering the room the player is already in
    /// just closes the modal.
    /// </summary>
    public void SubmitPreparationJoin()
    {
        if (preparationJoinPending) return;
        if (!StudyFriendsInvite.Parse(preparationJoinInput.text, FriendsServer, out var parsedServer, out var code)) {
            preparationJoinStatus.text = "Digite um código válido de 6 caracteres ou cole o convite completo.";
            return;
        }
        if (HasPreparationParty && code == FriendsRoomCode && parsedServer == FriendsServer) {
            ClosePreparationJoin(); return;
        }
        OpenFriendsLink("join_private", parsedServer, code);
        // Pending means the link exists, has not failed and has no private code yet. Otherwise
        // friendStatus is shown straight away, whether the join has already ended in success or
        // failure.
        preparationJoinPending = friendLink && !friendLink.Failed && string.IsNullOrEmpty(friendLink.PrivateCode);
        preparationJoinInput.interactable = !preparationJoinPending;
        preparationJoinButton.interactable = !preparationJoinPending;
        preparationJoinStatus.text = preparationJoinPending ? "Conectando à sala..." : friendStatus;
    }

    /// <summary>
    /// Does nothing unless the modal is open and a join is pending. On success it hides the modal
    /// and navigates to the room without going through ClosePreparationJoin, so nothing is left or
    /// rebuilt. On failure it enables the inputs again.
    /// </summary>
    void UpdatePreparationJoin()
    {
        if (!IsPreparationJoinOpen || !preparationJoinPending) return;
        if (HasPreparationParty) {
            preparationJoinPending = false;
            preparationJoinModal.SetActive(false);
            Navigate(Page.Room);
            return;
        }
        if (!friendLink || friendLink.Failed) {
            preparationJoinPending = false;
            preparationJoinStatus.text = friendStatus;
            preparationJoinInput.interactable = true;
            preparationJoinButton.interactable = true;
        }
    }

    /// <summary>
    /// A party counts only when the link is live, has not failed, has a private code and is not
    /// Assigned.
    /// </summary>
    bool HasPreparationParty => friendLink && !friendLink.Failed && !string.IsNullOrEmpty(friendLink.PrivateCode) && !friendLink.Assigned;
    /// <summary>
    /// Returns an empty string for indexes outside 0–3 or rows that have not been built.
    /// </summary>
    public string PreparationMemberName(int index) => index >= 0 && index < 4 && teamNames[index] ? teamNames[index].text : "";
    /// <summary>
    /// Slot 0 never has an invite button, so only indexes 1–3 can return true.
    /// </summary>
    public bool PreparationInviteVisible(int index) => index > 0 && index < 4 && teamInvite[index] && teamInvite[index].gameObject.activeSelf;

    /// <summary>
    /// A 60-unit bordered frame holds a 50-unit mask with radius 7 whose own graphic is hidden, so
    /// the photo is clipped to rounded corners. The returned image starts with no texture.
    /// </summary>
    RawImage TeamAvatar(Transform parent)
    {
        var frame = R("Moldura da foto", parent, Vector2.one * .5f, Vector2.one * .5f, new Vector2(-193, 0), new Vector2(60, 60));
        var border = frame.gameObject.AddComponent<StudyAvatarFrameGraphic>();
        border.raycastTarget = false;
        var mask = R("Foto arredondada", frame, Vector2.one * .5f, Vector2.one * .5f, Vector2.zero, new Vector2(50, 50));
        var rounded = mask.gameObject.AddComponent<StudyAvatarFrameGraphic>();
        rounded.Border = false;
        rounded.Radius = 7;
        rounded.raycastTarget = false;
        mask.gameObject.AddComponent<Mask>().showMaskGraphic = false;
        var image = Picture(mask, "Foto de perfil", null, Vector2.zero, new Vector2(50, 50));
        image.uvRect = new Rect(0, 0, 1, 1);
        return image;
    }

    void BuildPreparationTeam(Transform parent)
    {
        Copy(parent, "SUA EQUIPE", 23, new Vector2(-35, 207), new Vector2(400, 32), false).alignment = TextAlignmentOptions.Left;
        teamCount = Copy(parent, "1/4", 20, new Vector2(208, 207), new Vector2(58, 30), true);
        teamCount.color = Muted;
        for (int i = 0; i < 4; i++)
        {
            // Rows are 82 units apart: y = 145, 63, -19 and -101 for slots 0 to 3.
            var row = Panel($"Vaga da equipe {i + 1}", parent, Vector2.one * .5f, new Vector2(0, 145 - i * 82), new Vector2(470, 70), new Color(.025f, .16f, .30f));
            teamPortraits[i] = TeamAvatar(row.transform);
            teamNames[i] = Copy(row.transform, "", 25, new Vector2(-8, 0), new Vector2(278, 42), false);
            teamNames[i].alignment = TextAlignmentOptions.Left;
            // Rich text is off so a name containing tags is shown exactly as typed.
            teamNames[i].richText = false;
            if (i > 0)
            {
                // A per-iteration copy is needed because a C# for loop shares one variable;
                // without it every button would invite slot 4.
                int slot = i;
                teamInvite[i] = Choice(row.transform, "", new Vector2(192, 0), new Vector2(48, 48), () => InvitePreparationFriend(slot), false);
                teamInvite[i].name = "CONVIDAR AMIGO " + (i + 1);
                LobbyGlyph(teamInvite[i].transform, 20, Vector2.zero, new Vector2(27, 27));
            }
        }
        // Row 0 is the local player's own slot, and its name and portrait double as roomTitle and
        // readyPortrait.
        roomTitle = teamNames[0];
        readyPortrait = teamPortraits[0];
        var codePrompt = Copy(parent, "CÓDIGO DA SALA", 17, new Vector2(0, -155), new Vector2(470, 26), false);
        codePrompt.alignment = TextAlignmentOptions.Left;
        codePrompt.color = Muted;
        var copyStrip = Panel("Convite da equipe", parent, Vector2.one*.5f, new Vector2(0, -197), new Vector2(470,50), new Color(.025f,.16f,.30f));
        teamCode = Copy(copyStrip.transform, "------", 27, new Vector2(-121,0), new Vector2(194,42), false);
        teamCopy = Choice(copyStrip.transform, "COPIAR CONVITE", new Vector2(126,0), new Vector2(196,38), CopyPreparationInvite);
        teamCopy.name = "CONVITE DA EQUIPE";
        var copyLabel = teamCopy.GetComponentInChildren<TMP_Text>(); copyLabel.fontSizeMax=copyLabel.fontSizeMin=17;
        RefreshPreparationTeam();
    }

    public void InvitePreparationFriend(int slot)
    {
        // Only slots 1–3 have invite buttons. A new room is created only when there is neither a
        // party nor any link at all.
        if (slot < 1 || slot > 3) return;
        OpenFriends();
        if (!HasPreparationParty && !friendLink) CreateFriendsRoom();
    }

    void CopyPreparationInvite()
    {
        // With no party, a "name_taken" directory error sends the player to their profile. Any
        // other case clears preparationRoomAttempted so EnsurePreparationRoom tries again.
        if (!HasPreparationParty) {
            if (directoryLastError == "name_taken") OpenProfile(true);
            else { preparationRoomAttempted = false; EnsurePreparationRoom(); RefreshPreparationTeam(); }
            return;
        }
        CopyFriendsInvite();
        // Sets a deadline two seconds ahead on the unscaled clock before refreshing the panel.
        teamCopiedUntil = Time.unscaledTime + 2f;
        RefreshPreparationTeam();
    }
}
