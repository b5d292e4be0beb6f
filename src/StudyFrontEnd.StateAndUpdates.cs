/*
 * Builds the game-update page and runs the content update check that must pass before login.
 * BeginUpdate starts CheckUpdates inside GuardUpdate. GuardUpdate steps through nested coroutines
 * by hand, so an exception at any depth ends on the failure screen. CheckUpdates fetches and
 * verifies a release manifest, asks for consent through the prompt, then downloads, mounts and
 * commits the content. Last, it either rebuilds the menu or moves on to login. The updateRunning
 * and updateConsent flags, plus the UI fields created in BuildUpdates, are state shared between
 * these methods, so BuildUpdates must run before any of them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

public sealed partial class StudyFrontEnd : MonoBehaviour
{
    private enum Page { Hidden, Home, Modes, Maps, Profile, Room, Loading, Help, Error, Friends, Login, Updating }
    internal static readonly Color Amber = new Color(1f, 0.79f, 0.12f);
    private static readonly Color Teal = new Color(.07f, .24f, .45f, .98f);
    private static readonly string[] CustomizationCategories = { "CORPO", "PEIDO", "BOTE" };
    internal static readonly Color Muted = new Color(.6f, .79f, .96f);
    private static readonly Color Gold = new Color(1f, .85f, .36f);

    private Page profileReturn = Page.Home;
    private int previewSkin = -1;
    private int previewGas = -1;
    private readonly Dictionary<Page, Button> firstButtons = new Dictionary<Page, Button>();
    private GameObject[] searchRows = new GameObject[5];
    private TMPro.TMP_Text[] searchNames = new TMPro.TMP_Text[5];
    private TMPro.TMP_Text[] searchStates = new TMPro.TMP_Text[5];
    private RawImage[] searchPortraits = new RawImage[5];
    private DirectoryPlayer[] searchPlayers = new DirectoryPlayer[0];
    private string registeredName = "";
    private string registeredServer = "";
    private string directoryLastError = "";
    private Page friendsReturn = Page.Home;
    private string friendStatus = "";
    private int friendVersion = -1;
    private string authToken = "";
    private string authAccount = "";
    private TMPro.TMP_Text[] teamNames = new TMPro.TMP_Text[4];
    private RawImage[] teamPortraits = new RawImage[4];
    private Button[] teamInvite = new Button[4];

    /// <summary>
    /// The confirmation field has a fixed default, so a serialized request carries it unless the
    /// value is overwritten.
    /// </summary>
    [Serializable] private class DeleteRequest { public string password; public string confirmation = "EXCLUIR"; }
    [Serializable] private class DeleteReply { public bool ok; public string detail; }

    [Serializable] private class DirectoryPlayer { public string name, roomCode; public int skin; public bool online; }
    [Serializable] private class DirectoryReply { public bool ok; public string name, error; public DirectoryPlayer[] players; }
    [Serializable] private class DirectoryRequest { public string token, name, query; public int skin; }
    /// <summary>
    /// Holds the fields of AuthGuest, AuthCredentials and AuthPoll together in one request type.
    /// </summary>
    [Serializable] private class AuthRequest { public string email, password, secret, flowId, pollToken; }
    [Serializable] private class AuthGuest { public string secret; }
    [Serializable] private class AuthCredentials { public string email, password; }
    [Serializable] private class AuthPoll { public string flowId, pollToken; }
    [Serializable] private class AuthReply
    {
        public bool ok, pending, guest;
        public string token, accountId, profileToken, detail, url, flowId, pollToken;
        public int expiresIn;
    }

    /// <summary>
    /// Creates a white strip at the bottom for status text, detail text, a progress bar and a
    /// hidden retry button, plus a centred consent prompt. The prompt stays hidden until AskUpdate
    /// shows it.
    /// </summary>
    private void BuildUpdates()
    {
        updatePage = PageRoot("Atualização do jogo");
        RectTransform status = R("Faixa branca", updatePage.transform, new Vector2(0,0), new Vector2(1,0), Vector2.zero, new Vector2(0,120));
        status.pivot = new Vector2(.5f,0);
        status.gameObject.AddComponent<Image>().color = Color.white;
        updateStatus = Text(status, "Verificando atualizações...", 25, new Vector2(0,.5f), new Vector2(350,22), new Vector2(650,38));
        updateStatus.alignment = TMPro.TextAlignmentOptions.Left; updateStatus.color = Navy;
        updateDetail = Text(status, "", 18, new Vector2(0,.5f), new Vector2(350,-11), new Vector2(650,30));
        updateDetail.alignment = TMPro.TextAlignmentOptions.Left; updateDetail.color = new Color(.3f,.37f,.44f);
        RectTransform track = R("Progresso", status, new Vector2(0,0), new Vector2(1,0), new Vector2(0,15), new Vector2(-48,7));
        track.gameObject.AddComponent<Image>().color = new Color(.88f,.91f,.94f);
        RectTransform fill = R("Download", track, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
        updateProgress = fill.gameObject.AddComponent<Image>(); updateProgress.color = Blue; updateProgress.type = Image.Type.Simple;
        // Setting the fill's maximum anchor x to 0 gives it zero width; UpdateProgress later
        // widens it by moving that same anchor.
        fill.anchorMax = new Vector2(0,1);
        updateRetry = Choice(status, "TENTAR NOVAMENTE", new Vector2(0,15), new Vector2(330,60), RetryUpdate, false);
        RectTransform retryRect = (RectTransform)updateRetry.transform;
        // Anchors the retry button to the middle of the strip's right edge instead of where Choice
        // placed it.
        retryRect.anchorMin = retryRect.anchorMax = new Vector2(1,.5f);
        retryRect.anchoredPosition = new Vector2(-205,8); updateRetry.gameObject.SetActive(false);

        updatePrompt = Panel("Atualização disponível", updatePage.transform, new Vector2(.5f,.5f), Vector2.zero, new Vector2(640,310), Color.white);
        Copy(updatePrompt.transform, "ATUALIZAÇÃO DISPONÍVEL", 30, new Vector2(0,105), new Vector2(590,48), false).color = Navy;
        updatePromptText = Copy(updatePrompt.transform, "Atualize para continuar jogando.", 22, new Vector2(0,28), new Vector2(570,84), true);
        updatePromptText.color = Navy;
        // Accepting only raises updateConsent; AskUpdate polls that flag every frame and hides the
        // prompt itself.
        updateAccept = Choice(updatePrompt.transform, "ATUALIZAR", new Vector2(0,-78), new Vector2(400,66), () => { updateConsent = true; }, false);
        updatePrompt.SetActive(false);
    }

    private void UpdateProgress(float progress, string label)
    {
        updateStatus.text = label;
        // Progress is clamped to 0..1 and used as the fill's right anchor. For example, 0.5 fills
        // half the track and 1.3 fills all of it.
        updateProgress.rectTransform.anchorMax = new Vector2(Mathf.Clamp01(progress), 1);
    }

    private void BeginUpdate()
    {
        StudyContentUpdates.BeginCheck();
        Navigate(Page.Updating);
        // Navigation happens on every call, but a second coroutine starts only when no update is
        // running.
        if (!updateRunning) StartCoroutine(GuardUpdate(CheckUpdates()));
    }

    private void RetryUpdate()
    {
        // Retrying during a running update is ignored, so two checks cannot run at once.
        if (updateRunning) return;
        updateRetry.gameObject.SetActive(false); updatePrompt.SetActive(false); BeginUpdate();
    }

    /// <summary>
    /// The progress bar is left where it stopped; only the texts change, the retry button appears
    /// and the prompt hides.
    /// </summary>
    private void UpdateFailure(string message)
    {
        updateStatus.text = "Não foi possível atualizar."; updateDetail.text = message;
        updateRetry.gameObject.SetActive(true); updatePrompt.SetActive(false);
    }

    /// <summary>
    /// Drives the coroutine tree with its own stack so that MoveNext can sit inside try/catch,
    /// which C# does not allow around a yield. Nested IEnumerator values are pushed and run here.
    /// Any other yielded value, such as null or a web request operation, goes to Unity.
    /// </summary>
    private IEnumerator GuardUpdate(IEnumerator task)
    {
        updateRunning = true;
        Stack<IEnumerator> stack = new Stack<IEnumerator>(); stack.Push(task);
        while (stack.Count > 0)
        {
            bool next = false; object value = null; Exception error = null;
            // Current is read only after MoveNext returned true, because only then does it hold a
            // yielded value.
            try { next = stack.Peek().MoveNext(); if (next) value = stack.Peek().Current; }
            catch (Exception caught) { error = caught; }
            // Only the exception type name is logged; the player sees a generic connection message
            // and the loop stops.
            if (error != null) { Debug.LogWarning("Update failed: " + error.GetType().Name); UpdateFailure("Confira sua conexão e tente novamente."); break; }
            // A finished child is popped and its parent resumes in the same pass. For example,
            // when AskUpdate ends after consent, CheckUpdates continues at once without waiting a
            // frame.
            if (!next) stack.Pop(); else if (value is IEnumerator child) stack.Push(child); else yield return value;
        }
        updateRunning = false;
    }
    private IEnumerator AskUpdate(string detail)
    {
        // Consent is reset before the prompt appears, so a click from an earlier prompt cannot
        // skip this one.
        UpdateProgress(0, "Atualização disponível."); updateConsent = false;
        updatePromptText.text = detail; updatePrompt.SetActive(true);
        while (!updateConsent) yield return null;
        updatePrompt.SetActive(false);
    }

    private IEnumerator CheckUpdates()
    {
        UpdateProgress(0, "Verificando atualizações..."); updateDetail.text = "";
        StudyContentUpdates.Config config = StudyContentUpdates.Settings;
        // An API address that fails the SafeApi check ends the check before any request is sent.
        if (!StudyContentUpdates.SafeApi(config.api)) { UpdateFailure("O serviço de atualização está indisponível."); yield break; }
        string cached = StudyContentUpdates.CachedEnvelope(); StudyContentUpdates.Release installed;
        // Only the out value is used; later steps treat a null installed release as having no
        // verified cached content.
        StudyContentUpdates.Verify(cached, out installed);
        string envelope = "";
        // Trailing slashes are trimmed so that the configured base address and the path join with
        // a single slash.
        using (UnityWebRequest request = UnityWebRequest.Get(config.api.TrimEnd('/') + "/updates/v1/manifest?platform=" + StudyContentUpdates.Platform))
        {
            // When a verified cache exists, the ETag is the quoted, lowercase hex SHA-256 of the
            // cached envelope's UTF-8 bytes. This lets the server answer 304 Not Modified.
            if (installed != null) using (System.Security.Cryptography.SHA256 h = System.Security.Cryptography.SHA256.Create())
                    request.SetRequestHeader("If-None-Match", "\"" + BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(cached))).Replace("-", "").ToLowerInvariant() + "\"");
            // The request times out after 12 seconds and follows no redirects.
            request.timeout = 12; request.redirectLimit = 0; UnityWebRequestAsyncOperation pending = request.SendWebRequest();
            // A response larger than 131072 bytes (128 KiB) is aborted, and unless the 304 branch
            // applies it then fails the success check below.
            while (!pending.isDone) { if (request.downloadedBytes > 131072) { request.Abort(); break; } yield return null; }
            // A 304 reply reuses the cached envelope, but only when that cache was verified.
            if (request.responseCode == 304 && installed != null) envelope = cached;
            else if (request.result != UnityWebRequest.Result.Success) { UpdateFailure("Confira sua conexão e tente novamente."); yield break; }
            else envelope = request.downloadHandler.text;
        }
        StudyContentUpdates.Release release;
        // Rejects a manifest that fails verification and any downgrade. With installed revision 7,
        // revision 6 fails while revision 7 passes.
        if (!StudyContentUpdates.Verify(envelope, out release) || (installed != null && release.revision < installed.revision)) { UpdateFailure("A atualização não pôde ser verificada."); yield break; }
        // When the release needs a newer client build, no content is downloaded; after consent,
        // UpdateApplication ends the check.
        if (release.minClientBuild > config.clientBuild) { yield return AskUpdate("Uma nova versão do jogo está disponível.\nAtualize para continuar."); yield return UpdateApplication(); yield break; }
        long missing = StudyContentUpdates.MissingBytes(release);
        // Asks only when the release is newer than both the bundled and installed revisions, or
        // files are missing. Example: missing 3145728 bytes shows "3.0 MB" (3145728 / 1048576).
        if (release.revision > Mathf.Max(config.bundledRevision, installed?.revision ?? 0) || missing > 0)
            yield return AskUpdate("Atualize para continuar jogando." + (missing > 0 ? "\nDownload: " + (missing / 1048576f).ToString("0.0") + " MB" : ""));
        bool success = false;
        // Download runs even when no prompt was shown. The callback drives the bar and shows a
        // rounded percent, for example p = 0.456 shows "46%".
        yield return StudyContentUpdates.Download(release, (p, label) => { UpdateProgress(p, label); updateDetail.text = Mathf.RoundToInt(p * 100) + "%"; }, ok => success = ok);
        if (!success) { UpdateFailure("O download foi interrompido. Tente novamente."); yield break; }
        // Mount runs only after a successful download, and reuses success for its own result.
        UpdateProgress(1, "Aplicando atualização..."); yield return StudyContentUpdates.Mount(release, ok => success = ok);
        if (!success) { UpdateFailure("Os arquivos não puderam ser aplicados."); yield break; }
        StudyContentUpdates.Commit(envelope); StudyContentUpdates.Prune(release); StudyContentUpdates.AllowLogin();
        // A release with bundles replaces this menu. A persistent object with
        // StudyUpdatedMenuRestart outlives the destroyed front end and builds a new one. Without
        // bundles the flow goes straight to login.
        if (release.bundles.Length > 0)
        {
            GameObject gate = new GameObject("Reabrir menu atualizado");
            UnityEngine.Object.DontDestroyOnLoad(gate); gate.AddComponent<StudyUpdatedMenuRestart>();
            UnityEngine.Object.Destroy(gameObject);
        }
        else Navigate(Page.Login);
    }
    private IEnumerator UpdateApplication()
    {
        // UpdateFailure overwrites the status and detail set just before, so the failure message,
        // an empty bar and the retry button remain visible.
        UpdateProgress(0, "Atualizando o jogo..."); updateDetail.text = "Confirme a atualização na loja."; UpdateFailure("Esta versão precisa ser atualizada pelo instalador do jogo.");
        yield break;
    }
}
