// Stand-in for the game's own types, in the global namespace as in its assembly. SpawnScrapInLevel
// does one round's scrap draw in the IL shape that Sorteo's transpiler reads.
using System.Collections.Generic;
using UnityEngine;

public class Item : ScriptableObject { }

public class SpawnableItemWithRarity
{
    public Item spawnableItem;
    public int rarity;
}

public class SelectableLevel
{
    public string sceneName;
    public int minScrap;
    public int maxScrap;
    public List<SpawnableItemWithRarity> spawnableScrap = new();
}

public class StartOfRound
{
    public static StartOfRound Instance;
    public int randomMapSeed;
}

public class RoundManager
{
    public SelectableLevel currentLevel;
    public float scrapAmountMultiplier = 1f;
    public List<Item> spawnedScrap = new();

    public int GetRandomWeightedIndex(int[] weights, System.Random random)
    {
        int total = 0;
        foreach (int weight in weights) total += weight;
        int tirada = random.Next(total);
        for (int i = 0; i < weights.Length; i++)
            if ((tirada -= weights[i]) < 0) return i;
        return weights.Length - 1;
    }

    public void SpawnScrapInLevel()
    {
        System.Random random = new(StartOfRound.Instance.randomMapSeed);
        int piezas = (int)(random.Next(currentLevel.minScrap, currentLevel.maxScrap + 1) * scrapAmountMultiplier);
        // Now and then a round uses one scrap kind for all its pieces.
        int unico = random.Next(20) == 0 ? random.Next(currentLevel.spawnableScrap.Count) : -1;
        List<int> pesos = new();
        foreach (SpawnableItemWithRarity scrap in currentLevel.spawnableScrap) pesos.Add(scrap.rarity);

        List<Item> botin = new();
        for (int i = 0; i < piezas; i++)
            botin.Add(currentLevel.spawnableScrap[unico != -1 ? unico : GetRandomWeightedIndex(pesos.ToArray(), random)].spawnableItem);

        // The first read of botin.Count after the draw, where Sorteo hangs GrabacionEnBlackMesa.
        if (botin.Count > 0) spawnedScrap.AddRange(botin);
    }
}
