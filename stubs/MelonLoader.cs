// Stand-in for MelonLoader, the mod loader that hosts the mod: only the members that the mod and
// its host's part use. The loader finds a mod through MelonInfo and calls its hooks.
using System;

namespace MelonLoader
{
    public abstract class MelonMod
    {
        public virtual void OnInitializeMelon()
        {
        }

        public virtual void OnUpdate()
        {
        }

        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
        }

        public virtual void OnApplicationQuit()
        {
        }
    }

    public static class MelonLogger
    {
        public static void Msg(string txt) => Console.WriteLine(txt);

        public static void Warning(string txt) => Console.WriteLine("[WARNING] " + txt);

        public static void Error(string txt) => Console.WriteLine("[ERROR] " + txt);
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
            Name = name;
            Version = version;
            Author = author;
        }

        public Type SystemType { get; }

        public string Name { get; }

        public string Version { get; }

        public string Author { get; }
    }
}
