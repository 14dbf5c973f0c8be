// Stand-in for MelonLoader, the mod loader that runs inside the game: the base class a mod derives
// from, its logger (lines on the console), the game folder and the attribute that names the mod.
using System;
using System.IO;

namespace MelonLoader
{
    public abstract class MelonMod
    {
        public virtual void OnInitializeMelon() { }
        public virtual void OnLateInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnDeinitializeMelon() { }
    }

    public static class MelonLogger
    {
        public static void Msg(string text) => Console.WriteLine(text);
        public static void Warning(string text) => Console.WriteLine("[Warning] " + text);
        public static void Error(string text) => Console.WriteLine("[Error] " + text);
    }

    public static class MelonUtils
    {
        public static string GameDirectory { get; set; } = Directory.GetCurrentDirectory();
    }

    // Read by the loader at the start: which MelonMod type to create.
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author) => SystemType = type;

        public Type SystemType { get; }
    }
}
