/*
 * Waits one frame, creates a persistent object with a new StudyFrontEnd, unloads unused assets,
 * then destroys itself.
 */
using System.Collections;
using UnityEngine;

public sealed class StudyUpdatedMenuRestart : MonoBehaviour
{
    private IEnumerator Start()
    {
        yield return null;
        GameObject menu = new GameObject("Menu atualizado - Fart Capivare");
        Object.DontDestroyOnLoad(menu);
        menu.AddComponent<StudyFrontEnd>();
        yield return Resources.UnloadUnusedAssets();
        Object.Destroy(gameObject);
    }
}
