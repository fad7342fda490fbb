// Does the host's part: loads the plug-in as the mod loader would, registers content as the level
// loader would and plays one round as the game would, on the moon and map seed given.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BalanceWesley;
using LethalLevelLoader;

// CargarPlugin has to run before RegistrarContenido, which ends with PopulateContentDictionaries,
// where Catalogo's postfix hangs. Registered the other way round, the moons would keep their plain
// scrap ranges and the tape lists would stay unset.
Anfitrion.CargarPlugin();
Anfitrion.RegistrarContenido();
// These are the ranges after the plug-in has run, not the 10 to 14 that Luna sets: Asteroid13Scene
// prints 21 to 24 and JunicScene 23 to 28, while RepressScene stays at 10 to 14 although it is
// tagged.
foreach (ExtendedLevel level in PatchedContent.ExtendedLevels)
    Console.WriteLine($"{level.SelectableLevel.sceneName}: scrap {level.SelectableLevel.minScrap} to {level.SelectableLevel.maxScrap}");
foreach (ExtendedItem item in PatchedContent.ExtendedItems)
    Console.WriteLine($"{item.name} ({item.AuthorName}): {string.Join(", ", item.LevelMatchingProperties.planetNames.Select(p => p.Name))}");

// Nivel gives null for a scene that is not registered, so a missing or unknown first argument ends
// in the usage line.
SelectableLevel nivel = args.Length > 0 ? Anfitrion.Nivel(args[0]) : null;
if (nivel == null)
{
    Console.WriteLine("Usage: <scene> [map seed]; scenes: " +
        string.Join(", ", PatchedContent.ExtendedLevels.Select(l => l.SelectableLevel.sceneName)));
    return;
}
// The seed defaults to 0, and int.Parse throws on a second argument that is not a number.
Console.WriteLine(string.Join(", ", Anfitrion.JugarRonda(nivel, args.Length > 1 ? int.Parse(args[1]) : 0).Select(i => i.name)));

public static class Anfitrion
{
    /// <summary>
    /// Awake is a non-public instance method, so it is found by reflection and called on a Plugin
    /// built without the engine.
    /// </summary>
    public static void CargarPlugin() =>
        typeof(Plugin).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(new Plugin(), null);

    public static void RegistrarContenido()
    {
        Item perno = new() { name = "Bolt" }, engranaje = new() { name = "Cog" };
        // The Item takes the entry's name without "ExtendedItem", so "AcidirTapeExtendedItem"
        // gives "AcidirTape", the name the tests look for in Catalogo.Grabaciones.
        ExtendedItem Cinta(string nombre, string autor, params string[] planetas) => new()
        {
            name = nombre, Item = new() { name = nombre.Replace("ExtendedItem", "") },
            ExtendedMod = new() { AuthorName = autor },
            LevelMatchingProperties = new() { planetNames = planetas.Select(p => new PlanetName { Name = p }).ToList() },
        };
        // The moons' scrap lists below use the Items of these two: acidir with no planets and otra
        // from another author.
        ExtendedItem acidir = Cinta("AcidirTapeExtendedItem", "MagicWesley"),
            otra = Cinta("JunicTapeExtendedItem", "SomeoneElse", "Asteroid");
        PatchedContent.ExtendedItems = [acidir, otra, Cinta("GloomTapeExtendedItem", "MagicWesley", "Asteroid"),
            Cinta("HyveTapeExtendedItem", "MagicWesley", "Asteroid", "Junic"),
            Cinta("FloppyDiskExtendedItem", "MagicWesley", "Asteroid", "Asteroid-7")];

        // The tapes are rare beside the rest, so AjustarPesos raises them on the tagged moons.
        ExtendedLevel Luna(string escena, bool etiquetada, bool cintas) => new()
        {
            SelectableLevel = new()
            {
                sceneName = escena, minScrap = 10, maxScrap = 14, spawnableScrap =
                [
                    new() { spawnableItem = perno, rarity = 600 }, new() { spawnableItem = engranaje, rarity = 300 },
                    .. cintas ? new SpawnableItemWithRarity[]
                        { new() { spawnableItem = otra.Item, rarity = 98 }, new() { spawnableItem = acidir.Item, rarity = 2 } } : [],
                ],
            },
            ContentTags = etiquetada ? [new() { contentTagName = "Wesleys Moons Tag" }] : [],
        };
        // Three moons are tagged and have tapes, BlackMesaScene has neither, and MarchScene has
        // tapes but no tag.
        PatchedContent.ExtendedLevels = [Luna("Asteroid13Scene", true, true), Luna("JunicScene", true, true),
            Luna("RepressScene", true, true), Luna("BlackMesaScene", false, false), Luna("MarchScene", false, true)];
        // This call has to come last, because the postfix reads both lists as they stand at this
        // point.
        PatchedContent.PopulateContentDictionaries();
    }

    /// <summary>
    /// It returns the first moon with that scene name, or null through ?. when none matches.
    /// </summary>
    public static SelectableLevel Nivel(string escena) =>
        PatchedContent.ExtendedLevels.Find(l => l.SelectableLevel.sceneName == escena)?.SelectableLevel;

    public static List<Item> JugarRonda(SelectableLevel nivel, int semilla)
    {
        // The draw seeds its Random from randomMapSeed, so the same moon and seed give the same
        // loot.
        StartOfRound.Instance = new() { randomMapSeed = semilla };
        // A new RoundManager for each round starts with an empty spawnedScrap and a multiplier of
        // 1.
        RoundManager ronda = new() { currentLevel = nivel };
        ronda.SpawnScrapInLevel();
        return ronda.spawnedScrap;
    }
}
