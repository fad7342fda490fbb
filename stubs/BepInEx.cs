// Stand-in for the mod loader's BepInEx types that Plugin is declared with.
using System;
using UnityEngine;

namespace BepInEx;

public class BaseUnityPlugin : MonoBehaviour { }

[AttributeUsage(AttributeTargets.Class)]
public sealed class BepInPlugin : Attribute
{
    public BepInPlugin(string guid, string name, string version) { }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class BepInDependency : Attribute
{
    public enum DependencyFlags { HardDependency = 1 }

    public BepInDependency(string guid, DependencyFlags flags) { }
}
