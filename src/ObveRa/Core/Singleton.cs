/*
 * Keeps one static instance per concrete type T. The first instance to wake claims the slot, and
 * later ones destroy their own component and flag themselves as duplicates. Instance returns the
 * claimed object, or searches the scene once; a failed search is remembered so it is neither
 * repeated nor logged again until some instance wakes.
 */
using ObveRa.Utils;
using UnityEngine;

namespace ObveRa.Core
{
    public abstract class Singleton<T> : MonoBehaviour where T : MonoBehaviour
    {
        private static T _instance;
        /// <summary>
        /// Set after a failed scene search; cleared in Awake when an instance claims the slot.
        /// </summary>
        private static bool _searchedAndMissing;

        /// <summary>
        /// Override to return <c>true</c> to keep the instance across scene loads.
        /// </summary>
        protected virtual bool PersistAcrossScenes => false;

        public static T Instance
        {
            get
            {
                if (_instance != null)
                {
                    return _instance;
                }

                // While quitting, or after a search already failed, returns null without searching
                // or logging.
                if (ApplicationState.IsQuitting || _searchedAndMissing)
                {
                    return null;
                }

                _instance = FindFirstObjectByType<T>();

                if (_instance == null)
                {
                    _searchedAndMissing = true;
                    GameLogger.Error($"{typeof(T).Name} instance not found in scene. Please add it as a GameObject.", typeof(T).Name);
                }

                return _instance;
            }
        }

        /// <summary>
        /// True once an instance exists, without triggering a scene search the way
        /// <see cref="Instance"/> does when there is none.
        /// </summary>
        public static bool HasInstance => _instance != null;

        protected bool IsDuplicate { get; private set; }

        protected virtual void Awake()
        {
            if (_instance != null && _instance != this)
            {
                IsDuplicate = true;
                GameLogger.Warning($"{typeof(T).Name} instance already exists, destroying duplicate", typeof(T).Name);
                // Only this component is destroyed, not its GameObject; subclasses read
                // IsDuplicate to skip their own start-up work.
                Destroy(this);
                return;
            }

            _instance = this as T;
            _searchedAndMissing = false;

            if (PersistAcrossScenes)
            {
                DontDestroyOnLoad(gameObject);
            }
        }

        protected virtual void OnDestroy()
        {
            // A duplicate being destroyed leaves the instance that claimed the slot in place.
            if (_instance == this)
            {
                _instance = null;
            }
        }
    }
}
