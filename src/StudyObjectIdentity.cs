/*
 * Extension that returns any Unity object's GetInstanceID value.
 */
using UnityEngine;

public static class StudyObjectIdentity
{
    public static int StudyInstanceId(this Object value) { return value.GetInstanceID(); }
}
