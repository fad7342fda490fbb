/*
 * Adjusts scrap spawning for a tagged group of moons, once when content is registered and again
 * each time a round spawns scrap. Catalogo runs after LethalLevelLoader fills its content
 * dictionaries. It sets scrap ranges on two moons and renames a planet match entry on two tapes.
 * It also stores the tagged moons, the tape items and the Gloom and Hyve tapes in static fields.
 * Sorteo rewrites RoundManager.SpawnScrapInLevel so that these fields drive a reweighting of the
 * scrap weight array and an occasional tape swap into the interior loot list.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using LethalLevelLoader;
using UnityEngine;

namespace BalanceWesley;

[BepInDependency("JacobG5.WesleyMoons", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("imabatby.lethallevelloader", BepInDependency.DependencyFlags.HardDependency)]
[BepInPlugin("pellatro.balancewesley", "Botín y grabaciones de Wesley", "0.2.0")]
public sealed class Plugin : BaseUnityPlugin
{
    private void Awake()
    {
        // PatchAll scans the whole assembly, so both Catalogo and Sorteo are applied here.
        new Harmony("pellatro.balancewesley").PatchAll(typeof(Plugin).Assembly);
    }
}

[HarmonyPatch(typeof(PatchedContent), "PopulateContentDictionaries")]
internal static class Catalogo
{
    /// <summary>
    /// Content tag name that marks a level as one of the handled moons.
    /// </summary>
    private const string LunasWesley = "Wesleys Moons Tag";

    /// <summary>
    /// Refilled by Postfix; AjustarPesos only reweights levels found in this set.
    /// </summary>
    internal static readonly HashSet<SelectableLevel> Lunas = new();
    internal static readonly HashSet<Item> Grabaciones = new();

    internal static Item Gloom;
    internal static Item Hyve;

    /// <summary>
    /// Item names accepted as tapes; ordinal comparison requires an exact, case-sensitive match.
    /// </summary>
    private static readonly HashSet<string> Opcionales = new(StringComparer.Ordinal)
    {
#pragma warning disable format
        "AcidirTapeExtendedItem", "AtlanticaTapeExtendedItem", "EternTapeExtendedItem",
        "FilitriosTapeExtendedItem", "GloomTapeExtendedItem", "GratarTapeExtendedItem",
        "HyveTapeExtendedItem", "JunicTapeExtendedItem", "MotraTapeExtendedItem",
        "OldredTapeExtendedItem", "UtrilTapeExtendedItem", "VindictTapeExtendedItem",
        "HalloweenTapeBExtendedItem", "HalloweenTapeCExtendedItem", "HalloweenTapeDExtendedItem",
        "HalloweenTapeEExtendedItem", "HalloweenTapeFExtendedItem", "FloppyDiskExtendedItem",
#pragma warning restore format
    };

    [HarmonyPostfix]
    private static void Postfix()
    {
        // Clearing first stops entries from an earlier run surviving when the dictionaries are
        // populated again.
        Lunas.Clear(); Grabaciones.Clear(); Hyve = Gloom = null;

        foreach (ExtendedLevel level in PatchedContent.ExtendedLevels)
            if (level.ContentTags.Exists(t => t != null && t.contentTagName == LunasWesley))
            {
                SelectableLevel nivel = level.SelectableLevel;

                // RepressScene is tagged but kept out of Lunas, so AjustarPesos never changes its
                // weights.
                if (nivel.sceneName != "RepressScene") Lunas.Add(nivel);

                switch (nivel.sceneName)
                {
                    case "Asteroid13Scene": nivel.minScrap = 21; nivel.maxScrap = 24; break;
                    case "JunicScene": nivel.minScrap = 23; nivel.maxScrap = 28; break;
                }
            }

        // An item counts only when its name is listed and AuthorName matches, so same-named items
        // from other authors are skipped.
        foreach (ExtendedItem item in PatchedContent.ExtendedItems)
            if (Opcionales.Contains(item.name) &&
                item.ExtendedMod != null && item.AuthorName == "MagicWesley")
            {
                Grabaciones.Add(item.Item);
                if (item.name == "GloomTapeExtendedItem") Gloom = item.Item;
                if (item.name == "HyveTapeExtendedItem") Hyve = item.Item;

                // For these two items, any planet entry named exactly "Asteroid" becomes
                // "Asteroid-13"; other entries are untouched.
                if (item.name == "HyveTapeExtendedItem" ||
                    item.name == "FloppyDiskExtendedItem")
                    foreach (var planeta in item.LevelMatchingProperties.planetNames)
                        if (planeta.Name == "Asteroid") planeta.Name = "Asteroid-13";
            }
    }
}

[HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SpawnScrapInLevel))]
internal static class Sorteo
{
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> code = new(instructions);
        MethodInfo sortear = AccessTools.Method(typeof(RoundManager), "GetRandomWeightedIndex", new[]
        {
            typeof(int[]),
            typeof(System.Random),
        });
        MethodInfo tabla = AccessTools.Method(typeof(List<int>), "ToArray");
        int primero = code.FindIndex(i => i.Calls(sortear));
        // FindLastIndex(primero, …) searches backward from the first draw, so llamada is the
        // ToArray that builds the array passed to it.
        int llamada = primero < 0 ? -1 : code.FindLastIndex(primero, i => i.Calls(tabla));
        FieldInfo multiplicador = AccessTools.Field(typeof(RoundManager), "scrapAmountMultiplier");
        int mul = code.FindIndex(i => i.LoadsField(multiplicador));
        // Local 1, stored three instructions after the multiplier load, is the value passed as
        // piezas; any other shape throws so patching fails rather than inserting in the wrong
        // place.
        if (llamada < 0 || mul < 0 || mul + 3 >= llamada || code[mul + 3].opcode != OpCodes.Stloc_1)
            throw new InvalidOperationException("No se reconoce el sorteo de chatarra de Lethal Company v81.");

        MethodInfo contarBotin = AccessTools.PropertyGetter(typeof(List<Item>), nameof(List<Item>.Count));
        // The first List<Item>.Count after the draw, where the list is on the stack.
        int chequeoBotin = code.FindIndex(primero + 1, i => i.Calls(contarBotin));
        if (chequeoBotin < 0) throw new InvalidOperationException("No se reconoce la lista de botín interior de v81.");

        // Dup leaves the list for Count while GrabacionEnBlackMesa consumes the copy; this insert
        // must come first because inserting at llamada + 1 would shift chequeoBotin.
        code.InsertRange(chequeoBotin,
        [
            new CodeInstruction(OpCodes.Dup),
            new CodeInstruction(OpCodes.Ldarg_0),
            new CodeInstruction(OpCodes.Ldloc_2),
            new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Sorteo), nameof(GrabacionEnBlackMesa))),
        ]);

        // Right after ToArray the weight array is on the stack; GetRandomWeightedIndex receives
        // the array AjustarPesos returns.
        code.InsertRange(llamada + 1,
        [
            new CodeInstruction(OpCodes.Ldarg_0),
            new CodeInstruction(OpCodes.Ldloc_1),
            new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Sorteo), nameof(AjustarPesos))),
        ]);
        return code;
    }

    private static void GrabacionEnBlackMesa(List<Item> botin, RoundManager ronda, int indiceDeObjetoUnico)
    {
        // Acts only when the int from local 2 is -1, the list is non-empty and both tapes were
        // found.
        if (ronda.currentLevel.sceneName != "BlackMesaScene" || indiceDeObjetoUnico != -1 || botin.Count == 0 ||
            Catalogo.Gloom == null || Catalogo.Hyve == null) return;

        // Seeding from randomMapSeed gives the same outcome for every round with that seed.
        System.Random azar = new(StartOfRound.Instance.randomMapSeed ^ 0x2A7B6303);
        if (azar.Next(4) != 0) return;
        // Overwrites one entry at a random index, Gloom or Hyve with equal odds; the list length
        // stays the same.
        botin[azar.Next(botin.Count)] = azar.Next(2) == 0 ? Catalogo.Gloom : Catalogo.Hyve;
    }

    private static int[] AjustarPesos(int[] pesos, RoundManager ronda, int piezas)
    {
        SelectableLevel nivel = ronda.currentLevel;
        if (piezas <= 0 || !Catalogo.Lunas.Contains(nivel)) return pesos;
        List<SpawnableItemWithRarity> tabla = nivel.spawnableScrap;
        // Tape membership is read from tabla[i], so weights must line up index for index with
        // spawnableScrap.
        if (tabla.Count != pesos.Length) return pesos;

        long total = 0, grabaciones = 0;
        for (int i = 0; i < pesos.Length; i++)
        {
            if (pesos[i] < 0) return pesos;
            total += pesos[i];
            if (Catalogo.Grabaciones.Contains(tabla[i].spawnableItem)) grabaciones += pesos[i];
        }
        if (grabaciones == 0) return pesos;

        long resto = total - grabaciones;
        // Sets the tape-to-other ratio to 1.5^(1/piezas) − 1, so the chance of no tape over piezas
        // draws is about 2/3; piezas 1 with resto 900 gives objetivo 450, a per-draw tape chance of
        // 450/1350.
        long objetivo = (long)Math.Ceiling(resto * (Math.Pow(1.5, 1.0 / piezas) - 1.0));
        // After scaling, the total is grabaciones × (resto + objetivo), and this test keeps it within
        // int.
        if (objetivo <= grabaciones || resto + objetivo > int.MaxValue / grabaciones) return pesos;

        for (int i = 0; i < pesos.Length; i++)
        {
            // The tapes' total becomes grabaciones × objetivo against grabaciones × resto for the
            // rest: grabaciones 100, objetivo 450 and resto 900 give 45000 against 90000.
            long m = Catalogo.Grabaciones.Contains(tabla[i].spawnableItem) ? objetivo : grabaciones;
            pesos[i] = (int)(pesos[i] * m);
        }
        return pesos;
    }
}
