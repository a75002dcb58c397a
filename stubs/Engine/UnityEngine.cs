// Stand-in for the UnityEngine members that src/ and the game stand-in call; not the engine.
namespace UnityEngine;

using System;
using System.Collections.Generic;
using System.Linq;

public class Object
{
    public string name;
}

public class GameObject : Object
{
    private readonly List<Component> components = new List<Component>();

    public T AddComponent<T>() where T : Component, new()
    {
        T component = new T { gameObject = this };
        components.Add(component);
        return component;
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
}

public class Component : Object
{
    public string tag = "Untagged";

    public GameObject gameObject { get; internal set; }

    public bool CompareTag(string tag) => this.tag == tag;

    public T GetComponent<T>() => gameObject.GetComponent<T>();
}

public class MonoBehaviour : Component
{
}

public static class Application
{
    public static event Action onBeforeRender;

    public static event Action quitting;

    public static void Render() => onBeforeRender?.Invoke();

    public static void Quit() => quitting?.Invoke();
}

public static class Time
{
    /// <summary>
    /// This is a settable field here; in Unity, unscaledTime is a read-only property that the
    /// engine advances.
    /// </summary>
    public static float unscaledTime;
}
