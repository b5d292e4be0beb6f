/*
 * Play schedules Stop after the data's duration plus a backup destroy; Stop halts coroutines and
 * destroys the GameObject after a delay.
 */
using UnityEngine;
namespace GarvaTra.ElementalVFX
{
    public class BaseVfx : MonoBehaviour
    {
        [SerializeField]float _SafetyDestroy;
        [SerializeField]float _DestoyDelay;

        protected VfxData _data;
        public virtual void Play(VfxData data)
        {
            _data = data;
            if(_data.Duration>_SafetyDestroy)
            {
                // Example: safety 2 and duration 5 give 7, so the backup destroy fires after Stop.
                _SafetyDestroy+=_data.Duration;
            }

            Destroy(gameObject, _SafetyDestroy);
            Invoke("Stop", _data.Duration);
            StopAllCoroutines();
        }
        public virtual void Stop()
        {
            StopAllCoroutines();
            Destroy(gameObject, _DestoyDelay);
        }
    }
}
