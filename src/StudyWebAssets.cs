using UnityEngine;

/// <summary>
/// Web builds reference assets directly by GUID instead of through Addressables; they sit under
/// Resources/WebAssets/&lt;guid&gt;.
/// </summary>
public static class StudyWebAssets
{
    public static bool DirectReferences => Application.platform == RuntimePlatform.WebGLPlayer;
    public static T Load<T>(string guid) where T : Object => string.IsNullOrEmpty(guid) ? null : Resources.Load<T>("WebAssets/" + guid);
}
