// Stand-in for the level-loader library: the registered content that Catalogo reads.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace LethalLevelLoader;

public static class PatchedContent
{
    public static List<ExtendedLevel> ExtendedLevels = new();
    public static List<ExtendedItem> ExtendedItems = new();

    // Content registration ends here; Catalogo's postfix hangs on it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void PopulateContentDictionaries() { }
}

public class ExtendedLevel
{
    public SelectableLevel SelectableLevel;
    public List<ContentTag> ContentTags = new();
}

public class ContentTag
{
    public string contentTagName;
}

public class ExtendedMod
{
    public string AuthorName;
}

public class ExtendedItem : ScriptableObject
{
    public Item Item;
    public ExtendedMod ExtendedMod;
    public LevelMatchingProperties LevelMatchingProperties = new();

    public string AuthorName => ExtendedMod.AuthorName;
}

public class LevelMatchingProperties
{
    public List<PlanetName> planetNames = new();
}

public class PlanetName
{
    public string Name;
}
