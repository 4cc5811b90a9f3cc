// Stand-in for the game's head-up display (its loading screen, shown while the local player
// teleports), the engine's UI canvas group that it fades, and the game's Utils: fields the
// plug-ins read and write, plain bodies.
using UnityEngine;

public class Hud : MonoBehaviour
{
    public static Hud instance;
    /// <summary>The loading screen: fades in over a second while the local player teleports, out after.</summary>
    public CanvasGroup m_loadingScreen;

    private void Awake()
    {
        instance = this;
        if (!m_loadingScreen)
        {
            m_loadingScreen = new GameObject("LoadingScreen").AddComponent<CanvasGroup>();
            m_loadingScreen.transform.SetParent(transform, false);
        }
        m_loadingScreen.alpha = 0f;
        m_loadingScreen.gameObject.SetActive(false);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update() => UpdateBlackScreen(Player.m_localPlayer, Time.deltaTime);

    private void UpdateBlackScreen(Player player, float dt)
    {
        bool show = player != null && player.IsTeleporting();
        m_loadingScreen.alpha = Mathf.Clamp01(m_loadingScreen.alpha + (show ? dt : -dt));
        m_loadingScreen.gameObject.SetActive(m_loadingScreen.alpha > 0f);
    }
}

public static class Utils
{
    public static Camera GetMainCamera() => Camera.main;
}

namespace UnityEngine
{
    /// <summary>Fades a UI element and its children together.</summary>
    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }
}
