/*
 * Tests drive the plug-in through Anfitrion, using the registered content and Catalogo's static
 * fields. They check which patches it places, how the transpiler refuses other IL, what
 * registration computes, and, over 400 seeds, how often tapes turn up. Non-public Sorteo methods
 * are called by reflection, so each private step can be checked alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BalanceWesley;
using HarmonyLib;
using LethalLevelLoader;
using Xunit;

// One class, so that no two tests touch the static state at once.
public class PluginTests
{
    /// <summary>
    /// The static constructor runs once per process, so Awake patches only once.
    /// </summary>
    static PluginTests() => Anfitrion.CargarPlugin();

    /// <summary>
    /// xUnit builds a new instance for each test, so content is registered afresh each time. That
    /// undoes changes such as a nulled ExtendedMod or Catalogo.Hyve set to null.
    /// </summary>
    public PluginTests() => Anfitrion.RegistrarContenido();

    /// <summary>
    /// DoNotWrapExceptions lets Assert.Throws see the method's own InvalidOperationException rather
    /// than a TargetInvocationException.
    /// </summary>
    private static object Sorteo(string metodo, params object[] args) =>
        typeof(Sorteo).GetMethod(metodo, BindingFlags.NonPublic | BindingFlags.Static)
            .Invoke(null, BindingFlags.DoNotWrapExceptions, null, args, null);

    private static ExtendedItem Objeto(string nombre) => PatchedContent.ExtendedItems.Find(i => i.name == nombre);

    private static string[] Planetas(string nombre) =>
        Objeto(nombre).LevelMatchingProperties.planetNames.Select(p => p.Name).ToArray();

    private static (int, int) Rango(string escena) => (Anfitrion.Nivel(escena).minScrap, Anfitrion.Nivel(escena).maxScrap);

    /// <summary>
    /// Only Gloom and Hyve count as tapes here, the two that GrabacionEnBlackMesa can add.
    /// </summary>
    private static bool EsCinta(Item item) => item == Catalogo.Gloom || item == Catalogo.Hyve;

    [Fact]
    public void LoadPatchesBothMethods()
    {
        // Each method must carry exactly one patch, and that patch must be owned by the plug-in's
        // Harmony id.
        var contenido = Harmony.GetPatchInfo(AccessTools.Method(typeof(PatchedContent), "PopulateContentDictionaries"));
        var ronda = Harmony.GetPatchInfo(AccessTools.Method(typeof(RoundManager), "SpawnScrapInLevel"));
        Assert.Equal("pellatro.balancewesley", Assert.Single(contenido.Postfixes).owner);
        Assert.Equal("pellatro.balancewesley", Assert.Single(ronda.Transpilers).owner);
    }

    [Fact]
    public void TranspilerThrowsOnAnotherShape()
    {
        // GetOriginalInstructions gives the unpatched IL. Dropping every List<Item>.Count call
        // removes the hook point, and GetRandomWeightedIndex has a wholly different shape; both
        // must make the transpiler throw.
        List<CodeInstruction> original = PatchProcessor.GetOriginalInstructions(AccessTools.Method(typeof(RoundManager), "SpawnScrapInLevel"));
        MethodInfo contar = AccessTools.PropertyGetter(typeof(List<Item>), "Count");
        Assert.Throws<InvalidOperationException>(() => Sorteo("Transpiler", original.Where(i => !i.Calls(contar))));
        Assert.Throws<InvalidOperationException>(() => Sorteo("Transpiler",
            PatchProcessor.GetOriginalInstructions(AccessTools.Method(typeof(RoundManager), "GetRandomWeightedIndex"))));
    }

    [Fact]
    public void RegistrationSetsMoonsRangesAndTapes()
    {
        // RepressScene is tagged yet is left out of Lunas and keeps 10 to 14, while the other two
        // widen to 21 to 24 and 23 to 28.
        Assert.Equal(new[] { "Asteroid13Scene", "JunicScene" }, Catalogo.Lunas.Select(l => l.sceneName).Order());
        Assert.Equal((21, 24), Rango("Asteroid13Scene"));
        Assert.Equal((23, 28), Rango("JunicScene"));
        Assert.Equal((10, 14), Rango("RepressScene"));
        // Only MagicWesley's items count as recordings, so JunicTape is left out, even though its
        // planets match.
        Assert.Equal(["AcidirTape", "FloppyDisk", "GloomTape", "HyveTape"], Catalogo.Grabaciones.Select(i => i.name).Order());
        Assert.Same(Objeto("GloomTapeExtendedItem").Item, Catalogo.Gloom);
        Assert.Same(Objeto("HyveTapeExtendedItem").Item, Catalogo.Hyve);
        // Hyve and FloppyDisk have "Asteroid" rewritten to "Asteroid-13", while Gloom and
        // JunicTape keep it as it was.
        Assert.Equal(["Asteroid-13", "Junic"], Planetas("HyveTapeExtendedItem"));
        Assert.Equal(["Asteroid-13", "Asteroid-7"], Planetas("FloppyDiskExtendedItem"));
        Assert.Equal(["Asteroid"], Planetas("GloomTapeExtendedItem"));
        Assert.Equal(["Asteroid"], Planetas("JunicTapeExtendedItem"));
    }

    [Fact]
    public void RegistrationSkipsItemsWithoutMagicWesleysModAndStartsAgainFromEmpty()
    {
        // A null ExtendedMod must be skipped, not thrown on. A second PopulateContentDictionaries
        // must also rebuild from empty, so stale entries disappear.
        Objeto("HyveTapeExtendedItem").ExtendedMod = null;
        Objeto("AcidirTapeExtendedItem").ExtendedMod.AuthorName = "SomeoneElse";
        PatchedContent.ExtendedLevels.Find(l => l.SelectableLevel.sceneName == "JunicScene").ContentTags.Clear();
        PatchedContent.PopulateContentDictionaries();

        Assert.Equal("Asteroid13Scene", Assert.Single(Catalogo.Lunas).sceneName);
        Assert.Equal(["FloppyDisk", "GloomTape"], Catalogo.Grabaciones.Select(i => i.name).Order());
        Assert.Null(Catalogo.Hyve);
    }

    [Fact]
    public void TapeOddsOnTaggedMoonsComeNearTwoThirdsWithoutTape()
    {
        // MarchScene is untagged, so its acidir weight stays 2 out of 1000. With 12 pieces, 1 -
        // 0.998^12 is about 2.4%, so nearly every round goes without a tape.
        double SinCinta(string escena) => Enumerable.Range(0, 400)
            .Count(s => !Anfitrion.JugarRonda(Anfitrion.Nivel(escena), s).Any(Catalogo.Grabaciones.Contains)) / 400.0;
        Assert.InRange(SinCinta("Asteroid13Scene"), 0.58, 0.75);
        Assert.InRange(SinCinta("MarchScene"), 0.9, 1.0);
    }

    [Theory]
    [InlineData("Asteroid13Scene", 0, new[] { 600, 300, 98, 2 })]
    [InlineData("RepressScene", 22, new[] { 600, 300, 98, 2 })]
    [InlineData("Asteroid13Scene", 22, new[] { 600, 300, 98, 0 })]
    [InlineData("Asteroid13Scene", 22, new[] { 600, 300, 98 })]
    [InlineData("Asteroid13Scene", 22, new[] { 600, -1, 98, 2 })]
    [InlineData("Asteroid13Scene", 22, new[] { 1, 1, 1, 600 })]
    [InlineData("Asteroid13Scene", 1, new[] { 2_000_000_000, 0, 0, 10 })]
    public void AjustarPesosKeepsTheWeights(string escena, int piezas, int[] pesos)
    {
        // The copy is taken first, so changes made in place to the array passed in also fail the
        // test.
        int[] antes = (int[])pesos.Clone();
        Assert.Equal(antes, (int[])Sorteo("AjustarPesos", pesos, new RoundManager { currentLevel = Anfitrion.Nivel(escena) }, piezas));
    }

    [Fact]
    public void BlackMesaGetsOneTapeInAboutOneRoundInFour()
    {
        // BlackMesaScene has no tapes in its list, so any tape found here was added by
        // GrabacionEnBlackMesa, never more than one per round.
        List<List<Item>> rondas = Enumerable.Range(0, 400).Select(s => Anfitrion.JugarRonda(Anfitrion.Nivel("BlackMesaScene"), s)).ToList();
        Assert.InRange(rondas.Count(r => r.Any(EsCinta)) / 400.0, 0.17, 0.30);
        Assert.All(rondas, r => Assert.InRange(r.Count(EsCinta), 0, 1));
    }

    [Fact]
    public void GrabacionEnBlackMesaNeedsFreeDrawsAndBothTapes()
    {
        // A fixed seed makes GrabacionEnBlackMesa's draw the same on every run. An index of -1
        // stands for free draws, and 0 for a round where every piece is of one kind.
        StartOfRound.Instance = new() { randomMapSeed = 1 };
        List<Item> Botin(string escena, int indice, int piezas = 2)
        {
            List<Item> botin = Enumerable.Range(0, piezas).Select(_ => new Item()).ToList();
            Sorteo("GrabacionEnBlackMesa", botin, new RoundManager { currentLevel = Anfitrion.Nivel(escena) }, indice);
            return botin;
        }
        Assert.Single(Botin("BlackMesaScene", -1), EsCinta);
        Assert.DoesNotContain(Botin("BlackMesaScene", 0), EsCinta);
        Assert.DoesNotContain(Botin("MarchScene", -1), EsCinta);
        Assert.Empty(Botin("BlackMesaScene", -1, 0));
        Catalogo.Hyve = null;
        Assert.DoesNotContain(Botin("BlackMesaScene", -1), EsCinta);
    }
}
