// Stand-in for the Pix billing screen: keeps what it is given, pays nothing.
using System;
using UnityEngine;

/// <summary>
/// The Pix payment screen of web builds. Billing is not rebuilt here: the screen only keeps what
/// it is given.
/// </summary>
public sealed class StudyPixCheckout : MonoBehaviour
{
    static StudyPixCheckout instance;
    bool open;
    string status = "", code = "";
    int amountCents;
    Action retry;
    public static StudyPixCheckout Ensure()
    {
        if (!instance)
        {
            var holder = new GameObject("Pagamento Pix");
            DontDestroyOnLoad(holder);
            instance = holder.AddComponent<StudyPixCheckout>();
        }
        return instance;
    }
    /// <summary>A checkout shown for the previous account is closed and forgotten.</summary>
    public static void HideForAccountChange()
    {
        if (!instance) return;
        instance.open = false; instance.status = instance.code = ""; instance.amountCents = 0; instance.retry = null;
    }
    public void SetStatus(string text) { status = text ?? ""; }
    public void Show(string qrCodeBase64, string qrCode, int amountCents, long expiresAt, bool sandbox, Action retry)
    {
        open = true; status = ""; code = qrCode ?? ""; this.amountCents = amountCents; this.retry = retry;
    }
    void OnDestroy() { if (instance == this) instance = null; }
}
