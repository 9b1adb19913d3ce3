/*
 * Keeps a single scene component that initializes ReInput in Awake, drives ReInput.RunUpdate from
 * every Update, and deinitializes when the active instance is destroyed.
 */
using UnityEngine;

namespace Rewired {

    [AddComponentMenu("Rewired/Input Manager")]
    public sealed class InputManager : MonoBehaviour {

        private static InputManager _instance;

        [SerializeField]
        private bool _dontDestroyOnLoad = true;

        private void Awake() {

            // Implement singleton pattern
            if (_instance != null && _instance != this) {
                // Removes only this duplicate component, not its GameObject, and skips
                // initialization; its OnDestroy leaves ReInput running because it is not the
                // instance.
                Destroy(this); // There can be only one...
                return;
            }
            _instance = this;
            if (_dontDestroyOnLoad) DontDestroyOnLoad(gameObject);

            ReInput.Initialize(_dontDestroyOnLoad);
        }

        private void Update() {
            ReInput.RunUpdate();
        }

        private void OnDestroy() {
            if (_instance == this) {
                _instance = null;
                ReInput.Deinitialize();
            }
        }
    }
}
