// Stand-in for the engine's UnityEngine types that the plug-in and the stand-ins use.
namespace UnityEngine;

public class Object
{
    public string name;
}

public class ScriptableObject : Object { }

public class MonoBehaviour : Object { }
