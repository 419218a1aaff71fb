/*
 * Watches for idle time while the overworld player HUD is showing and draws a centered IMGUI
 * warning once no input has arrived for a configurable delay. Update advances the state: disabling
 * the feature, losing window focus or leaving the overworld resets it, a fresh overworld entry
 * starts the clock, and any keyboard, mouse or Rewired button activity restarts it. Draw renders
 * only while Update has set the alert flag. Both share static fields, and the textures and styles
 * are built lazily on the first draw.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using Rewired;
using UnityEngine;

namespace FTK_MultiMax_Rework
{
    /// <summary>
    /// Shows a manual GUI alert when the player has been away from the overworld controls for too long.
    /// This intentionally uses IMGUI instead of relying on Unity's optional UGUI/TextMesh Pro assemblies.
    /// </summary>
    public static class TurnReminder
    {
        /// <summary>
        /// When no cached HUD is valid, FindObjectsOfType is retried at most once per 0.75 seconds
        /// of unscaled time.
        /// </summary>
        private const float HudSearchInterval = 0.75f;

        private static float _nextHudSearch;
        /// <summary>
        /// Cached HUD, reused while its object is active in the hierarchy and its m_Cow is set.
        /// </summary>
        private static uiPlayerMainHud _activeHud;
        /// <summary>
        /// False means the next overworld frame counts as a fresh entry that restarts the idle
        /// clock.
        /// </summary>
        private static bool _wasGameplayActive;
        /// <summary>
        /// Stays false until a position is recorded, so the first sample is never counted as
        /// movement.
        /// </summary>
        private static bool _hasMousePosition;
        private static Vector3 _lastMousePosition;
        private static float _lastActivityTime;
        private static bool _alertVisible;
        /// <summary>
        /// The reflection lookup runs once; a null method result means the Rewired button check is
        /// skipped from then on.
        /// </summary>
        private static bool _rewiredMethodChecked;
        private static MethodInfo _rewiredAnyButtonDownMethod;

        private static Texture2D _backgroundTexture;
        private static Texture2D _borderTexture;
        private static GUIStyle _titleStyle;
        private static GUIStyle _detailStyle;
        private static GUIStyle _hintStyle;

        public static void Update()
        {
            if (!IsEnabled())
            {
                ResetReminderState();
                return;
            }

            // Do not treat minimized/background focus as an AFK overworld period.
            if (!Application.isFocused)
            {
                ResetReminderState();
                RememberMousePosition();
                return;
            }

            if (!IsOverworldHudActive())
            {
                ResetReminderState();
                RememberMousePosition();
                return;
            }

            // Unscaled time keeps the idle timer running even when the game's time scale is
            // changed or paused.
            float now = Time.unscaledTime;

            // New visit to the overworld: either first load, after room loading, after battle, after a menu, etc.
            if (!_wasGameplayActive)
            {
                _wasGameplayActive = true;
                _lastActivityTime = now;
                _alertVisible = false;
                RememberMousePosition();
                // Returning here makes the entry frame only a baseline, so input is first compared
                // on the following frame.
                return;
            }

            if (HasUserActivity())
            {
                _lastActivityTime = now;
                _alertVisible = false;
                return;
            }

            // Example: with a 30 second delay and last activity at 100 s, the alert appears at 130
            // s or later and stays until activity.
            if (now - _lastActivityTime >= GetIdleDelaySeconds())
            {
                _alertVisible = true;
            }
        }

        public static void Draw()
        {
            if (!_alertVisible || !IsEnabled())
                return;

            EnsureGuiResources();

            // If the background, border or title style is missing, nothing is drawn.
            if (_backgroundTexture == null || _borderTexture == null || _titleStyle == null)
                return;

            // Depth and color are saved and restored at the end, so later GUI drawing is
            // unaffected.
            int previousDepth = GUI.depth;
            Color previousColor = GUI.color;

            GUI.depth = -10000;
            GUI.color = Color.white;

            // Example: a 1920 wide screen gives 550; a 250 wide screen gives 226, which is under
            // 260, so the width becomes max(220, 238) = 238.
            float panelWidth = Mathf.Min(550f, Screen.width - 24f);
            if (panelWidth < 260f)
                panelWidth = Mathf.Max(220f, Screen.width - 12f);

            float x = (Screen.width - panelWidth) * 0.5f;
            // The panel is a fixed 94 units tall and centered both ways.
            float y = (Screen.height - 94f) * 0.5f;

            Rect panelRect = new Rect(x, y, panelWidth, 94f);
            // The border rectangle extends 2 units on each side and is drawn first, so the panel
            // covers all but a thin frame.
            Rect borderRect = new Rect(panelRect.x - 2f, panelRect.y - 2f, panelRect.width + 4f, panelRect.height + 4f);

            GUI.DrawTexture(borderRect, _borderTexture);
            GUI.DrawTexture(panelRect, _backgroundTexture);

            GUI.Label(new Rect(x + 10f, y + 7f, panelWidth - 20f, 28f), "¡NO OLVIDES PASAR TURNO!", _titleStyle);
            // The clamped delay is shown, so it matches the value that actually triggers the
            // alert.
            GUI.Label(new Rect(x + 10f, y + 36f, panelWidth - 20f, 22f), "Sin actividad durante " + GetIdleDelaySeconds() + " segundos", _detailStyle);
            GUI.Label(new Rect(x + 10f, y + 60f, panelWidth - 20f, 22f), "Pulsa un botón o mueve el ratón para cerrar", _hintStyle);

            GUI.color = previousColor;
            GUI.depth = previousDepth;
        }

        private static bool IsEnabled()
        {
            ConfigEntry<bool> configEntry = ConfigHandler.TurnReminderEnabledConfig;
            // A missing config entry counts as enabled.
            return configEntry == null || configEntry.Value;
        }

        private static int GetIdleDelaySeconds()
        {
            ConfigEntry<int> configEntry = ConfigHandler.TurnReminderIdleSecondsConfig;
            // Defaults to 30 and is clamped to 5..600, so 2 becomes 5 and 1000 becomes 600.
            int seconds = configEntry == null ? 30 : configEntry.Value;
            return Mathf.Clamp(seconds, 5, 600);
        }

        private static bool IsOverworldHudActive()
        {
            // Fast path: a still-valid cached HUD avoids the scene search.
            if (_activeHud != null && _activeHud.gameObject != null && _activeHud.gameObject.activeInHierarchy && _activeHud.m_Cow != null)
            {
                return GameLogic.Instance != null;
            }

            // Between searches this returns false, so Update treats those frames as outside the
            // overworld and resets the state.
            if (Time.unscaledTime < _nextHudSearch)
                return false;

            _nextHudSearch = Time.unscaledTime + HudSearchInterval;
            // Cleared before searching, so a search that finds nothing leaves no stale HUD behind.
            _activeHud = null;

            try
            {
                UnityEngine.Object[] huds = UnityEngine.Object.FindObjectsOfType(typeof(uiPlayerMainHud));
                for (int i = 0; i < huds.Length; i++)
                {
                    uiPlayerMainHud hud = huds[i] as uiPlayerMainHud;
                    // The first active HUD with m_Cow set is taken.
                    if (hud != null && hud.gameObject != null && hud.gameObject.activeInHierarchy && hud.m_Cow != null)
                    {
                        _activeHud = hud;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Main.Log("Turn reminder: could not check overworld HUD: " + ex.Message);
                _activeHud = null;
            }

            return _activeHud != null && GameLogic.Instance != null;
        }

        private static bool HasUserActivity()
        {
            Vector3 currentMousePosition = Input.mousePosition;
            // Movement is compared against the previous frame's position before that position is
            // overwritten.
            bool mouseMoved = _hasMousePosition && currentMousePosition != _lastMousePosition;
            _lastMousePosition = currentMousePosition;
            _hasMousePosition = true;

            // Input.anyKey also reports held keys, so a key held down keeps resetting the idle
            // clock.
            if (Input.anyKey || Input.anyKeyDown || mouseMoved || Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1) || Input.GetMouseButtonDown(2))
                return true;

            // Rewired covers controller buttons/joystick buttons when available. This is optional: if the API shape changes, normal Input still covers keyboard and mouse.
            try
            {
                int playerCount = ReInput.players.playerCount;
                for (int i = 0; i < playerCount; i++)
                {
                    Rewired.Player player = ReInput.players.GetPlayer(i);
                    if (player == null)
                        continue;

                    // The method is looked up on the first non-null player's runtime type and then
                    // cached for every player; if it is not found, null is cached and the lookup
                    // is never retried.
                    if (!_rewiredMethodChecked)
                    {
                        _rewiredAnyButtonDownMethod = player.GetType().GetMethod(
                            "GetAnyButtonDown",
                            BindingFlags.Public | BindingFlags.Instance,
                            null,
                            Type.EmptyTypes,
                            null);
                        _rewiredMethodChecked = true;
                    }

                    // Invoke returns an object, which is unboxed to bool; any exception lands in
                    // the empty catch below.
                    if (_rewiredAnyButtonDownMethod != null && (bool)_rewiredAnyButtonDownMethod.Invoke(player, null))
                        return true;
                }
            }
            catch
            {
                // Ignore Rewired differences silently; the rest of input detection still works.
            }

            return false;
        }

        private static void RememberMousePosition()
        {
            _lastMousePosition = Input.mousePosition;
            _hasMousePosition = true;
        }

        private static void ResetReminderState()
        {
            _wasGameplayActive = false;
            // Setting the clock to now means a later re-entry never starts with a stale elapsed
            // time.
            _lastActivityTime = Time.unscaledTime;
            _alertVisible = false;
        }

        private static void EnsureGuiResources()
        {
            if (_backgroundTexture == null)
                _backgroundTexture = CreateTexture(new Color(0.157f, 0.494f, 0.663f, 1f));

            if (_borderTexture == null)
                _borderTexture = CreateTexture(new Color(0.12f, 0.83f, 0.96f, 1f));

            if (_titleStyle == null)
            {
                // Every style copies the current skin's label style, so GUI.skin must be
                // available, which holds inside a GUI pass such as Draw.
                _titleStyle = new GUIStyle(GUI.skin.label);
                _titleStyle.alignment = TextAnchor.MiddleCenter;
                _titleStyle.fontSize = 21;
                _titleStyle.fontStyle = FontStyle.Bold;
                _titleStyle.normal.textColor = Color.white;
                _titleStyle.wordWrap = false;
            }

            if (_detailStyle == null)
            {
                _detailStyle = new GUIStyle(GUI.skin.label);
                _detailStyle.alignment = TextAnchor.MiddleCenter;
                _detailStyle.fontSize = 15;
                _detailStyle.normal.textColor = new Color(0.8f, 0.96f, 1f, 1f);
                _detailStyle.wordWrap = false;
            }

            if (_hintStyle == null)
            {
                _hintStyle = new GUIStyle(GUI.skin.label);
                _hintStyle.alignment = TextAnchor.MiddleCenter;
                _hintStyle.fontSize = 13;
                _hintStyle.normal.textColor = new Color(0.55f, 0.88f, 1f, 1f);
                _hintStyle.wordWrap = false;
            }
        }

        private static Texture2D CreateTexture(Color color)
        {
            // A 1x1 texture is enough because DrawTexture stretches it over the rectangle.
            Texture2D texture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            texture.SetPixel(0, 0, color);
            texture.Apply();
            // HideAndDontSave keeps the texture out of the hierarchy and prevents it from being
            // unloaded with scenes, so the static reference stays valid.
            texture.hideFlags = HideFlags.HideAndDontSave;
            return texture;
        }
    }
}
