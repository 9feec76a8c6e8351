/*
 * Loads asset bundles from the persistent data folder through one manager object that survives
 * scene loads, and caches each bundle by name so a later request reuses it. Each request runs as a
 * coroutine: onLoaded gets the bundle once it is ready, or onFail gets the name when none comes
 * back. Nothing is cached in that case, so a later request tries the file again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace LuaFramework {
    public sealed class AssetBundleManager : MonoBehaviour {
        private static AssetBundleManager m_instance;
        public static AssetBundleManager Instance {
            get {
                if (m_instance == null) {
                    var go = new GameObject();

                    m_instance = go.AddComponent<AssetBundleManager>();
                }

                return m_instance;
            }
        }

        private readonly Dictionary<string, AssetBundle> _bundles = new Dictionary<string, AssetBundle>();

        private void Awake() {
            // The object is named here because the Instance getter creates it without a name.
            name = "[AssetBundleManager]";
            DontDestroyOnLoad(gameObject);
        }

        /// <summary>
        /// Loads persistentDataPath/abName once and keeps it.
        /// </summary>
        public void LoadAsset(string abName, Action<AssetBundle> onLoaded, Action<string> onFail) {
            StartCoroutine(OnLoadAsset(abName, onLoaded, onFail));
        }

        private IEnumerator OnLoadAsset(string abName, Action<AssetBundle> onLoaded, Action<string> onFail) {
            AssetBundle ab;
            if (!_bundles.TryGetValue(abName, out ab)) {
                var request = AssetBundle.LoadFromFileAsync(Application.persistentDataPath + "/" + abName);
                yield return request;

                ab = request.assetBundle;
                if (ab == null) {
                    Debug.LogError("AssetBundleManager>> missing bundle: " + abName);
                    if (onFail != null) onFail(abName);
                    yield break;
                }

                _bundles[abName] = ab;
            }

            if (onLoaded != null) onLoaded(ab);
        }
    }
}
