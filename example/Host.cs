// The host's part, shared by the example and the tests: it loads the mod as MelonLoader does, and
// plays the frames, scenes and players that the game would.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MelonLoader;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

public sealed class Host
{
    private int scenesLoaded;

    public Host()
    {
        MelonInfoAttribute info = Assembly.Load("FreeCamMod").GetCustomAttribute<MelonInfoAttribute>();
        Mod = (MelonMod)Activator.CreateInstance(info.SystemType);
        Mod.OnInitializeMelon();
    }

    public MelonMod Mod { get; }

    // The gameplay camera and canvases of the scene loaded last.
    public Camera Gameplay { get; private set; }

    public List<Canvas> Canvases { get; } = new List<Canvas>();

    public Camera FreeCam => UnityEngine.Object.FindObjectsOfType<Camera>(true).FirstOrDefault(c => c != Gameplay);

    // One frame with these keys held and this mouse movement, 1/60 s of unscaled time.
    public void Frame(ICollection<string> held, Vector2 mouse = default)
    {
        foreach (KeyControl key in Keyboard.current.allKeys)
        {
            key.Hold(held.Contains(key.name));
        }

        Mouse.current.delta.value = mouse;
        Time.unscaledDeltaTime = 1f / 60f;
        Mod.OnUpdate();
    }

    // Loads a scene and fills it as the game would: a gameplay camera looking slightly up, a HUD,
    // a pause menu, an inactive canvas and the local player.
    public void LoadScene(string name)
    {
        SceneManager.LoadScene(name);
        Gameplay = new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
        Gameplay.transform.position = new Vector3(10f, 2f, -5f);
        Gameplay.transform.rotation = Quaternion.Euler(-10f, 30f, 0f);
        Canvases.Clear();
        foreach (string canvas in new[] { "HUD", "PauseMenu", "Minimap" })
        {
            Canvases.Add(new GameObject(canvas).AddComponent<Canvas>());
        }

        Canvases[2].gameObject.SetActive(false);
        AddPlayer(0);
        Mod.OnSceneWasLoaded(scenesLoaded++, name);
    }

    // A root object as the game names each player's character.
    public void AddPlayer(int id) => new GameObject($"PlayerID: {id}, PlayerQueueNum: 0");
}
