/*
 * Adds a free-flying camera to a Unity game running under MelonLoader, using URP and the new Input
 * System. Each frame, OnUpdate runs OnUpdateSafe inside a try/catch. OnUpdateSafe polls for
 * multiplayer once a second, handles the F1–F4 toggles and reapplies the time-scale override.
 * While the free cam is active it also keeps the gameplay camera disabled and moves, turns and
 * zooms the free cam. Disabled cameras, hidden canvases and the saved time scale each have their
 * own restore method. Shutdown calls all of them on quit or after repeated failures, and a scene
 * load releases time control and rebuilds or re-suppresses cameras after a settle delay.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

[assembly: MelonInfo(typeof(GBFreeCam.FreeCamMod), "FreecamMod", "1.0.0", "FreecamMod developers")]

namespace GBFreeCam
{
    public class FreeCamMod : MelonMod
    {
        /// <summary>
        /// Units per second. Shift gives 12 × 5 = 60 and Ctrl gives 12 × 0.2 = 2.4; holding both
        /// multiplies back to 12.
        /// </summary>
        private const float BaseSpeed = 12f;
        private const float FastMultiplier = 5f;
        private const float SlowMultiplier = 0.2f;
        /// <summary>
        /// Degrees per unit of raw mouse delta, so a 100-unit mouse move turns the view 15 degrees.
        /// </summary>
        private const float LookSensitivity = 0.15f;
        /// <summary>
        /// Per second of unscaled time. In perspective it is degrees of field of view; in
        /// orthographic mode it is units of orthographic size.
        /// </summary>
        private const float ZoomSpeed = 60f;
        private const float MinFov = 10f;
        private const float MaxFov = 170f;
        /// <summary>
        /// Keeps pitch just short of straight up or down, so the Euler rotation built in UpdateLook
        /// never flips over the pole.
        /// </summary>
        private const float MinPitch = -89f;
        private const float MaxPitch = 89f;
        /// <summary>
        /// ReleaseTimeOverride tests the time scale against 0.251 so that this value and 0 both
        /// count as "still ours".
        /// </summary>
        private const float SlowMotionScale = 0.25f;

        // Stop retrying if something keeps failing - never crash the game loop.
        private const int MaxErrors = 8;

        // Multiplayer detection is checked on a timer, never per frame.
        private const float MultiplayerPollInterval = 1f;

        // After a scene change, give Unity/IL2CPP a moment before re-checking cameras.
        private const float SceneSettleDelay = 0.35f;

        /// <summary>
        /// True only between a successful enable in ToggleFreeCam and the next DisableCamera.
        /// </summary>
        private bool active;
        /// <summary>
        /// Set once by HandleFailure and never cleared; both Unity callbacks return immediately
        /// while it is set.
        /// </summary>
        private bool selfDisabled;
        /// <summary>
        /// Counts failures from OnUpdate and OnSceneWasLoaded together and is never reset.
        /// </summary>
        private int errorCount;

        private GameObject camObject;
        private Camera freeCam;
        /// <summary>
        /// Yaw and pitch in degrees are the source of truth for the free cam's rotation. UpdateLook
        /// rebuilds the rotation from them, so they must be reseeded whenever the transform is set
        /// directly, as ToggleFreeCam and ResetView do.
        /// </summary>
        private float yaw;
        private float pitch;

        // Suppressed gameplay cameras are disabled so they cannot fight the free cam,
        // and remembered so they can be re-enabled afterwards.
        private readonly List<Camera> suppressedCams = new List<Camera>();

        /// <summary>
        /// frozen and slowMotion are the requested modes. timeOverridden says the mod has written
        /// Time.timeScale, and savedTimeScale is what gets written back.
        /// </summary>
        private bool frozen;
        private bool slowMotion;
        private bool timeOverridden;
        private float savedTimeScale = 1f;

        private bool hudHidden;
        private readonly List<Canvas> hiddenCanvases = new List<Canvas>();
        /// <summary>
        /// Parallel to hiddenCanvases: both lists are appended together and read with the same
        /// index, so they must always have the same length.
        /// </summary>
        private readonly List<bool> hiddenCanvasPrevState = new List<bool>();

        private bool inMultiplayer;
        /// <summary>
        /// False until the first successful poll after start-up or a scene load. The first result
        /// is adopted without a transition message, and detection errors are only logged in that
        /// state.
        /// </summary>
        private bool multiplayerKnown;
        private bool warnedTimeInMultiplayer;
        private bool warnedHudSkip;

        /// <summary>
        /// Both timers count down in unscaled time, so they keep running while time is frozen.
        /// </summary>
        private float multiplayerPollTimer;
        private float sceneSettleTimer;
        /// <summary>
        /// Lets RestoreCursor unlock only a cursor that LockCursor locked.
        /// </summary>
        private bool cursorWasLocked;

        public override void OnInitializeMelon()
        {
            MelonLogger.Msg("[FreecamMod] loaded. F1 freecam | F2 gameplay HUD | F3 freeze | F4 slow-mo | F5 ortho | R reset view");
        }

        /// <summary>
        /// Any exception from a frame is counted by HandleFailure instead of escaping into the game
        /// loop.
        /// </summary>
        public override void OnUpdate()
        {
            if (selfDisabled)
            {
                return;
            }

            try
            {
                OnUpdateSafe();
            }
            catch (Exception ex)
            {
                HandleFailure("OnUpdate", ex);
            }
        }

        private void OnUpdateSafe()
        {
            // Without a keyboard the whole frame is skipped, including the multiplayer poll.
            Keyboard kb = Keyboard.current;
            if (kb == null)
            {
                return;
            }

            if (sceneSettleTimer > 0f)
            {
                sceneSettleTimer -= Time.unscaledDeltaTime;
            }

            // --- multiplayer detection on a timer, never per-frame ---
            multiplayerPollTimer -= Time.unscaledDeltaTime;
            // The timer starts at 0, so the first frame polls at once, then once per second.
            if (multiplayerPollTimer <= 0f)
            {
                multiplayerPollTimer = MultiplayerPollInterval;
                RefreshMultiplayerState();
            }

            if (kb.f1Key.wasPressedThisFrame)
            {
                ToggleFreeCam();
            }

            if (kb.f2Key.wasPressedThisFrame)
            {
                ToggleHud();
            }

            if (kb.f3Key.wasPressedThisFrame)
            {
                ToggleFreeze();
            }

            if (kb.f4Key.wasPressedThisFrame)
            {
                ToggleSlowMotion();
            }

            // Re-apply the time override every frame so the game cannot reset it,
            // but only while an override is wanted or present.
            ApplyTimeOverride();

            // F5, R and all camera motion are ignored unless the free cam exists; the Unity null
            // check also catches a destroyed camera.
            if (active && freeCam != null)
            {
                // Gameplay cameras can be spawned or reactivated after the first suppression,
                // so keep re-suppressing them.
                MaintainCameraSuppression();

                if (kb.f5Key.wasPressedThisFrame)
                {
                    ToggleOrthographic();
                }

                if (kb.rKey.wasPressedThisFrame)
                {
                    ResetView();
                }

                // Movement, look and zoom all use unscaled time or raw mouse delta, so the free
                // cam keeps working while the game is frozen or slowed.
                UpdateMovement(kb);
                UpdateLook();
                UpdateZoom(kb);
            }
        }

        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            if (selfDisabled)
            {
                return;
            }

            try
            {
                // A hard scene change can destroy the cameras we disabled. Always
                // drop suppression/time state rather than trusting a stale list.
                sceneSettleTimer = SceneSettleDelay;
                // Zeroing the poll timer makes the next update re-detect multiplayer in the new
                // scene straight away.
                multiplayerPollTimer = 0f;
                multiplayerKnown = false;

                // This also clears the frozen and slow-motion requests, so any scene load returns
                // time to normal.
                ReleaseTimeOverride();

                if (!active)
                {
                    return;
                }

                // Restore cameras we had disabled; the scene's real gameplay cameras
                // are rediscovered once the settle window has passed.
                RestoreSuppressedCameras();
                ClearDestroyedSuppressedCameras();

                // The camera object survives loads through DontDestroyOnLoad, but if it is gone
                // anyway, clearing active makes ToggleFreeCam take its enable path. If no main
                // camera exists yet, that path only warns and the free cam stays off.
                if (freeCam == null || camObject == null)
                {
                    MelonLogger.Warning("[FreecamMod] free camera lost on scene load, rebuilding.");
                    active = false;
                    ToggleFreeCam();
                }

                // Restarts the settle window after any rebuild. MaintainCameraSuppression waits
                // for it before disabling the new scene's camera.
                sceneSettleTimer = SceneSettleDelay;
            }
            catch (Exception ex)
            {
                HandleFailure("OnSceneWasLoaded", ex);
            }
        }

        public override void OnApplicationQuit()
        {
            Shutdown();
        }

        /// <summary>
        /// Failures 1 to 7 are logged and ignored. The 8th restores the game through Shutdown and
        /// then blocks all further callbacks.
        /// </summary>
        private void HandleFailure(string where, Exception ex)
        {
            errorCount++;
            MelonLogger.Error($"[FreecamMod] {where} failed ({errorCount}/{MaxErrors}): {ex.GetType().Name}: {ex.Message}");

            if (errorCount < MaxErrors)
            {
                return;
            }

            MelonLogger.Error("[FreecamMod] too many failures - disabling the mod and restoring the game to its original state.");
            Shutdown();
            selfDisabled = true;
        }

        // Put everything back so the game is left in a normal state.
        private void Shutdown()
        {
            // The restores share one try block, so an exception in an earlier step skips the later
            // ones and is only logged.
            try
            {
                ReleaseTimeOverride();
                RestoreHud();
                DisableCamera();
                RestoreCursor();
            }
            catch (Exception ex)
            {
                MelonLogger.Error("[FreecamMod] shutdown error: " + ex.Message);
            }
        }

        /// <summary>
        /// Arrow keys move relative to where the camera faces, while E and Q move along world up
        /// and down.
        /// </summary>
        private void UpdateMovement(Keyboard kb)
        {
            float speed = BaseSpeed;

            if (kb.leftShiftKey.isPressed)
            {
                speed *= FastMultiplier;
            }

            if (kb.leftCtrlKey.isPressed)
            {
                speed *= SlowMultiplier;
            }

            Transform t = freeCam.transform;
            Vector3 move = Vector3.zero;

            if (kb.upArrowKey.isPressed)
            {
                move += t.forward;
            }

            if (kb.downArrowKey.isPressed)
            {
                move -= t.forward;
            }

            if (kb.rightArrowKey.isPressed)
            {
                move += t.right;
            }

            if (kb.leftArrowKey.isPressed)
            {
                move -= t.right;
            }

            if (kb.eKey.isPressed)
            {
                move += Vector3.up;
            }

            if (kb.qKey.isPressed)
            {
                move -= Vector3.up;
            }

            // Normalising keeps diagonal movement at the same speed. Opposite keys cancel to a
            // zero vector, which is skipped. Example: at 12 units/s and a 0.016 s frame the camera
            // moves 0.192 units.
            if (move.sqrMagnitude > 0f)
            {
                t.position += move.normalized * (speed * Time.unscaledDeltaTime);
            }
        }

        private void UpdateLook()
        {
            Mouse mouse = Mouse.current;
            if (mouse == null)
            {
                return;
            }

            // The raw per-frame mouse delta, not scaled by time, so turn speed depends only on how
            // far the mouse moves.
            Vector2 delta = mouse.delta.ReadValue();
            if (delta.sqrMagnitude <= 0f)
            {
                return;
            }

            // Pitch only changes this camera, never the player - gameplay is untouched.
            yaw += delta.x * LookSensitivity;
            // Positive Euler x tilts the camera down in Unity, so moving the mouse up must lower
            // pitch. Example: a delta of (20, -10) adds 3 to yaw and 1.5 to pitch.
            pitch = Mathf.Clamp(pitch - delta.y * LookSensitivity, MinPitch, MaxPitch);
            // Roll is always zero.
            freeCam.transform.rotation = Quaternion.Euler(pitch, yaw, 0f);
        }

        // = / numpad + = zoom in, - / numpad - = zoom out.
        private void UpdateZoom(Keyboard kb)
        {
            float amount = 0f;
            if (kb.equalsKey.isPressed || kb.numpadPlusKey.isPressed)
            {
                amount += ZoomSpeed * Time.unscaledDeltaTime;
            }

            if (kb.minusKey.isPressed || kb.numpadMinusKey.isPressed)
            {
                amount -= ZoomSpeed * Time.unscaledDeltaTime;
            }

            // Holding zoom-in and zoom-out together cancels to zero and does nothing.
            if (Mathf.Approximately(amount, 0f))
            {
                return;
            }

            if (freeCam.orthographic)
            {
                // A positive amount shrinks the orthographic size (zoom in), clamped to 0.1–100.
                // At 60 per second and 0.016 s that is 0.96 per frame.
                freeCam.orthographicSize = Mathf.Clamp(freeCam.orthographicSize - amount, 0.1f, 100f);
            }
            else
            {
                // A smaller field of view means zooming in too.
                freeCam.fieldOfView = Mathf.Clamp(freeCam.fieldOfView - amount, MinFov, MaxFov);
            }
        }

        private void ToggleFreeCam()
        {
            // The off path restores the gameplay camera before unlocking the cursor.
            if (active)
            {
                DisableCamera();
                RestoreCursor();
                MelonLogger.Msg("[FreecamMod] free camera off.");
                return;
            }

            // The main camera serves as the template for settings and starting pose, so enabling
            // fails until the game has one.
            Camera main = SafeGetMainCamera();
            if (main == null)
            {
                MelonLogger.Warning("[FreecamMod] no main camera yet - try again in a moment.");
                return;
            }

            camObject = new GameObject("FreecamMod_Camera");
            // Keeps the free cam alive across scene loads; OnSceneWasLoaded relies on this.
            UnityEngine.Object.DontDestroyOnLoad(camObject);
            freeCam = camObject.AddComponent<Camera>();
            freeCam.CopyFrom(main);

            // Copy (or create) the URP additional camera data and always keep post processing on.
            UniversalAdditionalCameraData freeData = camObject.AddComponent<UniversalAdditionalCameraData>();
            if (main.TryGetComponent(out UniversalAdditionalCameraData gameplayData))
            {
                // A JSON round-trip copies the serialized URP settings from the gameplay camera
                // onto the new component.
                JsonUtility.FromJsonOverwrite(JsonUtility.ToJson(gameplayData), freeData);
            }

            // Set after the copy so the copied value cannot turn post-processing off.
            freeData.renderPostProcessing = true;

            Transform mainT = main.transform;
            freeCam.transform.position = mainT.position;
            freeCam.transform.rotation = mainT.rotation;

            Vector3 euler = mainT.eulerAngles;
            // Seeding pitch and yaw from the main camera keeps the first mouse move from snapping
            // the view. Euler angles come in [0, 360), so pitch is brought into [-180, 180) first:
            // a camera looking 10 degrees up gives -10, not 350.
            pitch = Mathf.DeltaAngle(0f, euler.x);
            yaw = euler.y;

            freeCam.enabled = true;

            // The gameplay camera is only disabled after the free cam is fully set up and enabled.
            SuppressCamera(main);

            LockCursor();
            active = true;
            MelonLogger.Msg("[FreecamMod] free camera on.");
        }

        // --- suppression bookkeeping ---

        private void SuppressCamera(Camera cam)
        {
            // Skips null, the free cam itself, duplicates, and cameras that are already disabled.
            // The list therefore holds only cameras this mod turned off, and restoring never
            // re-enables one the game disabled itself.
            if (cam == null || cam == freeCam)
            {
                return;
            }

            for (int i = 0; i < suppressedCams.Count; i++)
            {
                if (suppressedCams[i] == cam)
                {
                    return; // already tracking it
                }
            }

            if (!cam.enabled)
            {
                return;
            }

            cam.enabled = false;
            suppressedCams.Add(cam);
        }

        /// <summary>
        /// Re-enables each tracked camera that still exists, with a separate try per camera so one
        /// failure does not stop the rest. The list is emptied afterwards.
        /// </summary>
        private void RestoreSuppressedCameras()
        {
            for (int i = 0; i < suppressedCams.Count; i++)
            {
                Camera cam = suppressedCams[i];
                if (cam == null)
                {
                    // Already destroyed (scene unload) - nothing to re-enable.
                    continue;
                }

                try
                {
                    cam.enabled = true;
                }
                catch (Exception ex)
                {
                    MelonLogger.Error("[FreecamMod] could not re-enable camera: " + ex.Message);
                }
            }

            suppressedCams.Clear();
        }

        // Remove entries that were destroyed when their scene unloaded.
        private void ClearDestroyedSuppressedCameras()
        {
            // Walks backwards so RemoveAt never shifts entries that have not been checked yet.
            for (int i = suppressedCams.Count - 1; i >= 0; i--)
            {
                if (suppressedCams[i] == null)
                {
                    suppressedCams.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Cameras are restored first so the game has a camera again. Destroy runs at end of frame,
        /// but the fields are cleared at once so other methods treat the free cam as gone.
        /// </summary>
        private void DisableCamera()
        {
            RestoreSuppressedCameras();

            if (camObject != null)
            {
                UnityEngine.Object.Destroy(camObject);
            }

            camObject = null;
            freeCam = null;
            active = false;
        }

        // Treat any failure of the main camera lookup as "not findable yet".
        private static Camera SafeGetMainCamera()
        {
            try
            {
                return Camera.main;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Once a camera is tracked, no other camera is looked for. After a scene load clears the
        /// list, the next main camera found after the settle delay is disabled.
        /// </summary>
        private void MaintainCameraSuppression()
        {
            // Right after a scene load, skip this for a moment so we don't compete
            // with the game while it sets up its real cameras.
            if (!active || sceneSettleTimer > 0f)
            {
                return;
            }

            ClearDestroyedSuppressedCameras();

            if (suppressedCams.Count > 0)
            {
                return;
            }

            // If a freshly-activated camera showed up, suppress it too.
            Camera main = SafeGetMainCamera();
            // The free cam is excluded so it never disables itself.
            if (main != null && main != freeCam)
            {
                SuppressCamera(main);
            }
        }

        /// <summary>
        /// Prefers the first surviving suppressed camera, which is the gameplay view. Camera.main
        /// only returns enabled cameras, so it is just the fallback.
        /// </summary>
        private void ResetView()
        {
            if (freeCam == null)
            {
                return;
            }

            Camera src = null;
            for (int i = 0; i < suppressedCams.Count; i++)
            {
                if (suppressedCams[i] != null)
                {
                    src = suppressedCams[i];
                    break;
                }
            }

            src = src != null ? src : SafeGetMainCamera();

            if (src != null)
            {
                Transform mainT = src.transform;
                freeCam.transform.position = mainT.position;
                freeCam.transform.rotation = mainT.rotation;

                Vector3 euler = mainT.eulerAngles;
                pitch = Mathf.DeltaAngle(0f, euler.x);
                yaw = euler.y;
            }

            // Only the perspective field of view is reset to 60; the orthographic size is left as
            // it is.
            if (!freeCam.orthographic)
            {
                freeCam.fieldOfView = 60f;
            }
        }

        private void ToggleOrthographic()
        {
            if (freeCam == null)
            {
                return;
            }

            // Each switch resets the new mode's size to a fixed default, 5 for orthographic or 60
            // degrees for perspective.
            freeCam.orthographic = !freeCam.orthographic;
            if (freeCam.orthographic)
            {
                freeCam.orthographicSize = 5f;
            }
            else
            {
                freeCam.fieldOfView = 60f;
            }
        }

        private void LockCursor()
        {
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            cursorWasLocked = true;
        }

        private void RestoreCursor()
        {
            if (!cursorWasLocked)
            {
                return;
            }

            cursorWasLocked = false;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        /// <summary>
        /// Hiding records every canvas it turns off; showing again replays that record through
        /// RestoreHud.
        /// </summary>
        private void ToggleHud()
        {
            if (hudHidden)
            {
                RestoreHud();
                MelonLogger.Msg("[FreecamMod] gameplay HUD shown.");
                return;
            }

            // The true argument includes inactive objects, but the activeSelf check below skips
            // them, so only canvases that are active themselves get hidden.
            Il2CppArrayBase<Canvas> canvases = UnityEngine.Object.FindObjectsOfType<Canvas>(true);
            if (canvases == null)
            {
                MelonLogger.Warning("[FreecamMod] no HUD found to hide.");
                return;
            }

            // Only hide real gameplay HUD - leave lobby, invite, friends/network session,
            // menus, and settings screens alone.
            int hiddenCount = 0;
            var skipped = new StringBuilder();
            for (int i = 0; i < canvases.Length; i++)
            {
                Canvas canvas = canvases[i];
                if (canvas == null)
                {
                    continue;
                }

                GameObject go = canvas.gameObject;
                if (go == null || !go.activeSelf)
                {
                    continue;
                }

                if (IsProtectedHud(go.name))
                {
                    // The length is checked before appending, so the text can run a little past
                    // 400 characters.
                    if (skipped.Length < 400)
                    {
                        skipped.Append(go.name).Append(", ");
                    }

                    continue;
                }

                try
                {
                    // The canvas is recorded before SetActive, so one whose deactivation throws is
                    // still in the list and RestoreHud will try to activate it.
                    hiddenCanvases.Add(canvas);
                    // Always true, because canvases that were not active were skipped above.
                    hiddenCanvasPrevState.Add(true);
                    go.SetActive(false);
                    hiddenCount++;
                }
                catch (Exception ex)
                {
                    MelonLogger.Error("[FreecamMod] could not hide canvas '" + go.name + "': " + ex.Message);
                }
            }

            // Set even when nothing was hidden, so the next F2 runs the restore path.
            hudHidden = true;
            MelonLogger.Msg($"[FreecamMod] gameplay HUD hidden ({hiddenCount} canvas(es)).");

            // The skipped names are logged only once per run.
            if (skipped.Length > 0 && !warnedHudSkip)
            {
                warnedHudSkip = true;
                MelonLogger.Msg("[FreecamMod] left lobby/menu UI alone: " + skipped.ToString().TrimEnd(',', ' '));
            }
        }

        /// <summary>
        /// Each recorded canvas gets its stored state back, destroyed ones are skipped, and both
        /// lists are emptied.
        /// </summary>
        private void RestoreHud()
        {
            for (int i = 0; i < hiddenCanvases.Count; i++)
            {
                Canvas canvas = hiddenCanvases[i];
                if (canvas == null)
                {
                    continue;
                }

                try
                {
                    canvas.gameObject.SetActive(hiddenCanvasPrevState[i]);
                }
                catch (Exception ex)
                {
                    MelonLogger.Error("[FreecamMod] could not restore canvas: " + ex.Message);
                }
            }

            hiddenCanvases.Clear();
            hiddenCanvasPrevState.Clear();
            hudHidden = false;
        }

        // Safety: never hide the screen that leads into (or beyond) a multiplayer session.
        private static readonly string[] HudSkipKeywords =
        {
            "lobby", "party", "invite", "friend", "network", "netcode", "session", "host",
            "menu", "pause", "settings", "option", "loading", "credit", "popup", "tooltip",
            "tutorial", "keyboard", "controller", "error", "disconnect", "kick", "chat",
            "steam", "overlay", "notify", "notification", "cursor"
        };

        /// <summary>
        /// Matching is a case-insensitive substring test, so it is broad. Example: "PauseMenu"
        /// matches "pause", and "GhostHUD" matches "host". Empty names also count as protected.
        /// </summary>
        private static bool IsProtectedHud(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return true;
            }

            for (int i = 0; i < HudSkipKeywords.Length; i++)
            {
                if (name.IndexOf(HudSkipKeywords[i], StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        private void ToggleFreeze()
        {
            if (!CanUseTimeControls())
            {
                return;
            }

            // Unfreezing also clears slow motion. ToggleSlowMotion refuses while frozen, so both
            // modes are never requested together.
            frozen = !frozen;
            if (!frozen)
            {
                slowMotion = false;
            }

            // Applied at once instead of waiting for the next frame's call.
            ApplyTimeOverride();
            MelonLogger.Msg(frozen ? "[FreecamMod] time frozen." : "[FreecamMod] time resumed.");
        }

        private void ToggleSlowMotion()
        {
            if (!CanUseTimeControls())
            {
                return;
            }

            if (frozen)
            {
                MelonLogger.Warning("[FreecamMod] resume time (F3) before using slow motion.");
                return;
            }

            slowMotion = !slowMotion;
            ApplyTimeOverride();
            MelonLogger.Msg(slowMotion ? "[FreecamMod] slow motion on." : "[FreecamMod] slow motion off.");
        }

        /// <summary>
        /// The warning is printed only once per run, because its flag is never reset.
        /// </summary>
        private bool CanUseTimeControls()
        {
            // A global timeScale change in multiplayer feels wrong, and could interact
            // badly with network timing. Refuse rather than apply it.
            if (inMultiplayer)
            {
                if (!warnedTimeInMultiplayer)
                {
                    warnedTimeInMultiplayer = true;
                    MelonLogger.Warning("[FreecamMod] freeze/slow-mo are disabled while in a multiplayer session (they change the global time scale).");
                }

                return false;
            }

            return true;
        }

        private void ApplyTimeOverride()
        {
            // Runs every frame. With neither mode requested it releases, which does nothing unless
            // the mod had overridden time.
            if (!frozen && !slowMotion)
            {
                ReleaseTimeOverride();
                return;
            }

            float wanted = frozen ? 0f : SlowMotionScale;

            if (!timeOverridden)
            {
                // Remember the game's own time scale exactly once, the first time we
                // take over - never overwrite that saved value later.
                if (Time.timeScale > 0f)
                {
                    savedTimeScale = Time.timeScale;
                }

                timeOverridden = true;
            }

            // Written every frame while a mode is on, so any change the game makes lasts at most
            // one frame.
            Time.timeScale = wanted;
        }

        /// <summary>
        /// Also clears both mode requests, so callers outside the toggles turn freeze and slow
        /// motion fully off.
        /// </summary>
        private void ReleaseTimeOverride()
        {
            if (!timeOverridden)
            {
                return;
            }

            timeOverridden = false;
            frozen = false;
            slowMotion = false;

            // Restore the saved value only if the time scale is still one we set.
            if (Time.timeScale <= 0.251f)
            {
                Time.timeScale = savedTimeScale > 0f ? savedTimeScale : 1f;
            }
        }

        // --- multiplayer detection ---

        private void RefreshMultiplayerState()
        {
            // A player counts as present when a root object's name carries an id. Example: a lone
            // "PlayerID: 0" gives {0} and no detection, while an id of 1, or ids 0 and 2 together,
            // means multiplayer.
            bool detected = false;

            try
            {
                Scene scene = SceneManager.GetActiveScene();
                if (!scene.IsValid() || !scene.isLoaded)
                {
                    // These early returns leave inMultiplayer and multiplayerKnown unchanged, so
                    // the last result stands.
                    return;
                }

                Il2CppArrayBase<GameObject> roots = scene.GetRootGameObjects();
                if (roots == null)
                {
                    return;
                }

                var ids = new HashSet<int>();
                for (int i = 0; i < roots.Length; i++)
                {
                    GameObject go = roots[i];
                    if (go == null)
                    {
                        continue;
                    }

                    int id = ParsePlayerId(go.name);
                    if (id < 0)
                    {
                        continue;
                    }

                    ids.Add(id);
                    if (id > 0)
                    {
                        detected = true;
                    }
                }

                // More than one player id means another player's character is present.
                if (ids.Count > 1)
                {
                    detected = true;
                }
            }
            catch (Exception ex)
            {
                if (!multiplayerKnown)
                {
                    MelonLogger.Error("[FreecamMod] multiplayer detection failed: " + ex.Message);
                }

                return;
            }

            // A change is announced only when a previous result existed. Entering a session drops
            // any active freeze or slow motion.
            if (multiplayerKnown && detected != inMultiplayer)
            {
                MelonLogger.Msg(detected
                    ? "[FreecamMod] multiplayer session detected - time controls disabled."
                    : "[FreecamMod] left multiplayer session - time controls available again.");

                // If a time override was active when a session got detected, drop it.
                if (detected)
                {
                    ReleaseTimeOverride();
                }
            }

            inMultiplayer = detected;
            multiplayerKnown = true;
        }

        private static readonly string[] PlayerIdMarkers = { "PlayerID:", "Player ID:", "PlayerId:" };

        // Extract N from names like "PlayerID: 1, PlayerQueueNum: 0".
        // Returns -1 when the name carries no id.
        private static int ParsePlayerId(string name)
        {
            // Markers are tried in order and matched case-insensitively. After a marker, spaces
            // are skipped and a run of digits is read. Example: "PlayerID: 1, PlayerQueueNum: 0"
            // gives a marker end at 9, the digit at 10, and a result of 1. A run too long for int
            // fails TryParse, the next marker is tried, and the result is -1.
            if (string.IsNullOrEmpty(name))
            {
                return -1;
            }

            for (int m = 0; m < PlayerIdMarkers.Length; m++)
            {
                int idx = name.IndexOf(PlayerIdMarkers[m], StringComparison.OrdinalIgnoreCase);
                if (idx < 0)
                {
                    continue;
                }

                int p = idx + PlayerIdMarkers[m].Length;
                while (p < name.Length && name[p] == ' ')
                {
                    p++;
                }

                int start = p;
                while (p < name.Length && char.IsDigit(name[p]))
                {
                    p++;
                }

                if (p > start && int.TryParse(name.Substring(start, p - start), NumberStyles.Integer, CultureInfo.InvariantCulture, out int id))
                {
                    return id;
                }
            }

            return -1;
        }
    }
}
