/*
 * Holds the tuning for one boat type as an asset created from the editor menu: a display name, a
 * visual prefab, rigidbody mass, damping and speed cap, gas and steering values, and a player
 * attachment radius. It has public fields only and no logic.
 */
using UnityEngine;

namespace TalbeRen.Boats
{
    /// <summary>
    /// Bot tanımı (ScriptableObject). Rigidbody fizik ayarları + görsel prefab
    /// + oyuncu bağlantı radyüsü.
    /// </summary>
    [CreateAssetMenu(menuName = "TalbeRen/Boat Definition", fileName = "BoatDefinition")]
    public class BoatDefinition : ScriptableObject
    {
        [Header("Kimlik")]
        public string DisplayName = "Standart Bot";

        [Header("Görsel")]
        public GameObject VisualPrefab;

        [Header("Rigidbody")]
        public float Mass = 40f;
        public float LinearDamping = 0.4f;
        public float AngularDamping = 2.0f;
        public float MaxSpeed = 14f;

        [Header("Gaz / Kuvvet")]
        public float GasEfficiency = 1f;
        public float SteerTorque = 6f;

        [Header("Oyuncu Bağlantı")]
        public float AttachmentRadius = 1.4f;
    }
}
