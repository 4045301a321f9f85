/*
 * Runs the mod through the host, one scenario per test. Each test feeds frames of held key names
 * and mouse movement, loads scenes or adds players. It then checks the free and gameplay cameras,
 * the time scale, the cursor, the canvases and the log captured from standard output.
 */
using System;
using System.IO;
using GBFreeCam;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.Universal;
using Xunit;

// Drives the mod as its host does: frames of held keys and mouse movement, scenes and players.
public class FreeCamModTests
{
    /// <summary>
    /// Receives everything written to Console, so a test can search it for the mod's log lines.
    /// </summary>
    private readonly StringWriter log = new StringWriter();
    private readonly Host host;

    public FreeCamModTests()
    {
        // The stand-ins hold static state: each test starts with no objects and nothing held.
        foreach (Transform t in UnityEngine.Object.FindObjectsOfType<Transform>(true))
        {
            // Every GameObject gets a Transform when it is built, so destroying the owner of each
            // Transform, inactive ones included, removes them all.
            UnityEngine.Object.Destroy(t.gameObject);
        }

        foreach (KeyControl key in Keyboard.current.allKeys)
        {
            key.Hold(false);
        }

        Time.timeScale = 1f;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        // Redirected before the Host is built, so whatever is logged while the mod starts is
        // captured; the first test looks for the load line there.
        Console.SetOut(log);
        host = new Host();
    }

    /// <summary>
    /// The tests expect null here whenever the free camera is off.
    /// </summary>
    private Camera Free => host.FreeCam;

    private void Frames(int count, params string[] held)
    {
        for (int i = 0; i < count; i++)
        {
            host.Frame(held);
        }
    }

    // A key pressed in one frame and released in the next.
    private void Press(string key)
    {
        Frames(1, key);
        Frames(1);
    }

    private void StartFreeCam()
    {
        host.LoadScene("Arena");
        Press("f1");
    }

    private Vector3 Moved(int frames, params string[] held)
    {
        Vector3 start = Free.transform.position;
        Frames(frames, held);
        return Free.transform.position - start;
    }

    private static void AssertNear(Vector3 expected, Vector3 actual)
    {
        // Each coordinate is compared to 3 decimal places, which leaves slack for float movement
        // summed frame by frame.
        Assert.Equal(expected.x, actual.x, 3);
        Assert.Equal(expected.y, actual.y, 3);
        Assert.Equal(expected.z, actual.z, 3);
    }

    [Fact]
    public void LoadFindsTheModThroughMelonInfoAndLogsTheKeys()
    {
        Assert.IsType<FreeCamMod>(host.Mod);
        Assert.Contains("[FreecamMod] loaded. F1 freecam | F2 gameplay HUD | F3 freeze | F4 slow-mo | F5 ortho | R reset view", log.ToString());
    }

    [Fact]
    public void F1TakesOverTheGameplayCameraAndGivesItBack()
    {
        Press("f1");
        // With no scene loaded there is no main camera, so F1 only logs a warning and the free
        // camera stays off.
        Assert.Null(Free);
        Assert.Contains("[WARNING] [FreecamMod] no main camera yet", log.ToString());

        host.LoadScene("Arena");
        host.Gameplay.fieldOfView = 50f;
        Press("f1");
        Assert.Equal(host.Gameplay.transform.position, Free.transform.position);
        Assert.Equal(host.Gameplay.transform.rotation, Free.transform.rotation);
        Assert.Equal(50f, Free.fieldOfView);
        // The free camera must carry URP camera data with post-processing turned on.
        Assert.True(Free.gameObject.TryGetComponent(out UniversalAdditionalCameraData data) && data.renderPostProcessing);
        Assert.False(host.Gameplay.enabled);
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        Assert.False(Cursor.visible);

        Press("f1");
        Assert.Null(Free);
        Assert.True(host.Gameplay.enabled);
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        Assert.True(Cursor.visible);
    }

    [Fact]
    public void FlyingMovesTwelveUnitsASecondOfUnscaledTime()
    {
        StartFreeCam();
        Press("f3");
        Assert.Equal(0f, Time.timeScale);
        Vector3 forward = host.Gameplay.transform.forward;
        Vector3 right = host.Gameplay.transform.right;

        // Time is frozen, yet each 30-frame run still moves 6 units. Shift multiplies that by 5 to
        // give 30, and ctrl by 0.2 to give 1.2.
        AssertNear(forward * 6f, Moved(30, "upArrow"));
        AssertNear(forward * -6f, Moved(30, "downArrow"));
        AssertNear(right * 6f, Moved(30, "rightArrow"));
        AssertNear(right * -6f, Moved(30, "leftArrow"));
        AssertNear(Vector3.up * 6f, Moved(30, "e"));
        AssertNear(Vector3.up * -6f, Moved(30, "q"));
        AssertNear(Vector3.up * 30f, Moved(30, "e", "leftShift"));
        AssertNear(Vector3.up * 1.2f, Moved(30, "e", "leftCtrl"));
        // Three directions held together still move 6 units in all, so the combined direction is
        // normalized before it is scaled.
        Assert.Equal(6f, Moved(30, "upArrow", "rightArrow", "e").magnitude, 3);
    }

    [Fact]
    public void MouseLookFollowsTheMouseWithPitchClamped()
    {
        StartFreeCam();
        // The gameplay camera looks 10 degrees up: the first move starts from there, no snap.
        host.Frame(Array.Empty<string>(), new Vector2(20f, 10f));
        // Starting from a pitch of 350, 10 mouse units up gives 348.5. That is 0.15 degrees per
        // unit, and moving the mouse up lowers x.
        AssertNear(new Vector3(348.5f, 33f, 0f), Free.transform.eulerAngles);

        host.Frame(Array.Empty<string>(), new Vector2(0f, -1000f));
        // However far the mouse goes, pitch stops at 89 looking down and at 271 (-89) looking up.
        Assert.Equal(89f, Free.transform.eulerAngles.x, 3);
        host.Frame(Array.Empty<string>(), new Vector2(0f, 2000f));
        Assert.Equal(271f, Free.transform.eulerAngles.x, 3);
    }

    [Fact]
    public void ZoomChangesFovOrOrthographicSizeWithinLimits()
    {
        StartFreeCam();
        // Zoom in and zoom out held together cancel. Held alone, each moves the field of view by 1
        // a frame, so 30 frames take 60 to 30.
        Frames(10, "equals", "minus");
        Assert.Equal(60f, Free.fieldOfView, 3);
        Frames(30, "equals");
        Assert.Equal(30f, Free.fieldOfView, 3);
        // 30 minus 60 would be -30, which is held at the lower limit of 10.
        Frames(60, "numpadPlus");
        Assert.Equal(10f, Free.fieldOfView, 3);
        Frames(60, "minus");
        Assert.Equal(70f, Free.fieldOfView, 3);
        // 70 plus 120 would be 190, which is held at the upper limit of 170.
        Frames(120, "numpadMinus");
        Assert.Equal(170f, Free.fieldOfView, 3);

        Press("f5");
        // In orthographic mode minus grows the size by 1 a frame: 5 becomes 35, then 155 is held
        // at 100, and 100 minus 120 is held at 0.1.
        Frames(30, "minus");
        Assert.Equal(35f, Free.orthographicSize, 3);
        Frames(120, "minus");
        Assert.Equal(100f, Free.orthographicSize, 3);
        Frames(120, "equals");
        Assert.Equal(0.1f, Free.orthographicSize, 3);
    }

    [Fact]
    public void F5SwitchesProjectionAndRResetsTheView()
    {
        StartFreeCam();
        Press("f5");
        Assert.True(Free.orthographic);
        // Switching to orthographic starts at size 5.
        Assert.Equal(5f, Free.orthographicSize);
        Frames(30, "minus");
        host.Frame(new[] { "upArrow" }, new Vector2(100f, 50f));

        Press("r");
        Assert.Equal(host.Gameplay.transform.position, Free.transform.position);
        Assert.Equal(host.Gameplay.transform.rotation, Free.transform.rotation);
        // R restores the gameplay camera's pose but keeps the orthographic size of 35.
        Assert.Equal(35f, Free.orthographicSize, 3);
        host.Frame(Array.Empty<string>(), new Vector2(1f, 0f));
        // The next mouse move starts again from the gameplay camera's pitch of 350, so R also
        // resets the angles that mouse look builds on.
        Assert.Equal(350f, Free.transform.eulerAngles.x, 3);

        Press("f5");
        Assert.False(Free.orthographic);
        Assert.Equal(60f, Free.fieldOfView);
        Frames(30, "minus");
        Press("r");
        // In perspective mode, R brings the field of view back to 60 after the 30 frames of minus.
        Assert.Equal(60f, Free.fieldOfView);
    }

    [Fact]
    public void F2HidesOnlyActiveUnprotectedCanvases()
    {
        host.LoadScene("Arena");
        Canvas ghostBar = new GameObject("GhostBar").AddComponent<Canvas>();
        Canvas lobby = new GameObject("LOBBY").AddComponent<Canvas>();
        Canvas unnamed = new GameObject(null).AddComponent<Canvas>();
        // Canvases[1] and the GhostBar, LOBBY and unnamed canvases must all stay shown through F2.
        Canvas[] protectedOrInactive = { host.Canvases[1], ghostBar, lobby, unnamed };

        Press("f2");
        Assert.False(host.Canvases[0].gameObject.activeSelf);
        Assert.False(host.Canvases[2].gameObject.activeSelf);
        Assert.All(protectedOrInactive, c => Assert.True(c.gameObject.activeSelf));

        // The second F2 shows Canvases[0] again, but Canvases[2] stays hidden.
        Press("f2");
        Assert.True(host.Canvases[0].gameObject.activeSelf);
        Assert.False(host.Canvases[2].gameObject.activeSelf);
    }

    [Fact]
    public void F3FreezesAndF4SlowsTimeThenGiveBackTheGamesScale()
    {
        host.LoadScene("Arena");
        // F3 must hand back the game's own scale of 0.8, not 1.
        Time.timeScale = 0.8f;
        Press("f3");
        Assert.Equal(0f, Time.timeScale);
        // The override is applied again each frame.
        Time.timeScale = 1f;
        Frames(1);
        Assert.Equal(0f, Time.timeScale);
        Press("f3");
        Assert.Equal(0.8f, Time.timeScale);

        Press("f4");
        Assert.Equal(0.25f, Time.timeScale);
        Press("f3");
        Press("f4");
        // F4 while time is frozen is refused with a warning, and time stays at 0.
        Assert.Equal(0f, Time.timeScale);
        Assert.Contains("[WARNING] [FreecamMod] resume time (F3) before using slow motion.", log.ToString());
        Press("f3");
        Assert.Equal(0.8f, Time.timeScale);

        Press("f4");
        Time.timeScale = 0.7f;
        Press("f4");
        // Ending slow motion keeps the 0.7 set while it ran, rather than going back to the 0.8
        // from before it.
        Assert.Equal(0.7f, Time.timeScale);
    }

    [Fact]
    public void AnotherPlayerRefusesTimeControlsAndDropsTheOverride()
    {
        host.LoadScene("Arena");
        Press("f3");
        host.AddPlayer(1);
        // Once another player joins, the earlier freeze is dropped and time runs at 1 again.
        Frames(60);
        Assert.Equal(1f, Time.timeScale);
        Press("f3");
        Press("f4");
        Assert.Equal(1f, Time.timeScale);
        Assert.Contains("[WARNING] [FreecamMod] freeze/slow-mo are disabled while in a multiplayer session", log.ToString());

        // An object named for another player's ID, with or without spaces, counts as multiplayer;
        // a negative ID does not.
        foreach ((string name, bool multiplayer) in new[] { ("Player ID: 2", true), ("PlayerId:3", true), ("PlayerID: -3", false) })
        {
            host.LoadScene("Arena");
            new GameObject(name);
            Press("f3");
            Assert.Equal(multiplayer ? 1f : 0f, Time.timeScale);
        }
    }

    [Fact]
    public void SceneLoadReleasesTimeKeepsTheFreeCameraAndSuppressesAfterSettling()
    {
        StartFreeCam();
        Camera free = Free;
        Press("f3");

        host.LoadScene("Dock");
        // Loading a scene gives time back at 1 and keeps the same free camera object.
        Assert.Equal(1f, Time.timeScale);
        Assert.Same(free, Free);
        // After the load, the gameplay camera stays enabled through 20 frames and is disabled
        // within the next 2.
        Frames(20);
        Assert.True(host.Gameplay.enabled);
        Frames(2);
        Assert.False(host.Gameplay.enabled);

        UnityEngine.Object.Destroy(free.gameObject);
        // Once the free camera has been destroyed, a scene load logs a warning and builds a new
        // one at the gameplay camera's position.
        host.LoadScene("Yard");
        Assert.Contains("[WARNING] [FreecamMod] free camera lost on scene load, rebuilding.", log.ToString());
        Assert.Equal(host.Gameplay.transform.position, Free.transform.position);
    }

    [Fact]
    public void QuitRestoresTimeHudCamerasAndCursor()
    {
        StartFreeCam();
        Press("f2");
        Press("f3");

        // Quitting undoes every override at once: time, the hidden HUD, the free camera and the
        // cursor.
        host.Mod.OnApplicationQuit();
        Assert.Equal(1f, Time.timeScale);
        Assert.True(host.Canvases[0].gameObject.activeSelf);
        Assert.Null(Free);
        Assert.True(host.Gameplay.enabled);
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        Assert.True(Cursor.visible);
    }
}
