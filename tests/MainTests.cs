/*
 * Loads the plug-in once with debug logging switched on in its config file and captures everything
 * written to the console. Each test then builds a fresh planet with Planet(), which replaces the
 * shared GameMain globals. It calls the game methods the plug-in patches (the window close,
 * RefreshDispenserTraffic, InternalTick) and checks the pairs, the items held or the log text.
 * Log() hands back and clears the captured output, so each check sees only what was written since
 * the previous call.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DSPMultiDistributor;
using HarmonyLib;
using Xunit;

// One class, so the tests run one at a time: they share GameMain and the console.
public class MainTests
{
    /// <summary>
    /// Carries is both the courier capacity stored in GameMain.history and the amount passed to
    /// every tick, so one tick moves at most 4 of an item per pair.
    /// </summary>
    private const int A = 1101, B = 1102, C = 1104, Carries = 4;
    private static readonly StringWriter log = new StringWriter();

    // Harmony patches are process-wide, so the plug-in is loaded once, as BepInEx would, with debug logging on.
    static MainTests()
    {
        Directory.CreateDirectory("BepInEx/config");
        // The path matches the one the BaseUnityPlugin stub builds from the GUID, and the file is
        // written before Awake so that Bind reads true instead of the default.
        File.WriteAllText("BepInEx/config/Zalvebex.DSP.plugin.MultiDistributor.cfg", "[Debug]\nEnableDebugLogging = true\n");
        // Redirected before Awake so that lines logged while loading are captured as well.
        System.Console.SetOut(log);
        new Main().Awake();
    }

    [Fact]
    public void LoadingAppliesTheFourPatches()
    {
        // Gathers the prefixes and postfixes of every patched method in the process, so any patch
        // from another owner would break the count of 4.
        var patches = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo).SelectMany(p => p.Prefixes.Concat(p.Postfixes)).ToList();
        Assert.Equal(4, patches.Count);
        Assert.All(patches, p => Assert.Equal("Zalvebex.DSP.plugin.MultiDistributor", p.owner));
    }

    [Fact]
    public void DebugLinesReachTheLogOnlyWhenTheConfigSwitchIsOn()
    {
        Assert.True(Main.LogManager.DebugEnabled);
        // An empty planet, only so that GameMain.data is set when the window closes.
        Planet();
        new UIDispenserWindow()._OnClose();
        // The stub logger's "[Info:source]" comes first, then the plug-in's own prefix.
        Assert.Contains("[Info:DSPMultiDistributor] [DSPMultiDistributor] UIDispenserWindow closed", Log());
        // The flag is static and shared by every test, so the finally puts it back even when the
        // assertion fails.
        Main.LogManager.DebugEnabled = false;
        try
        {
            new UIDispenserWindow()._OnClose();
            Assert.Empty(Log());
        }
        finally { Main.LogManager.DebugEnabled = true; }
    }

    [Fact]
    public void ClosingTheWindowRefreshesTheLocalPlanetsTraffic()
    {
        DispenserComponent[] pool = Planet(Supply(0, A), Demand(A));
        new UIDispenserWindow()._OnClose();
        // A pair is (supplyId, supplyIndex, demandId, demandIndex), and both ends hold the same
        // pair.
        Assert.Equal(new[] { (1, 0, 2, 0) }, pool[1].pairs);
        Assert.Equal(new[] { (1, 0, 2, 0) }, pool[2].pairs);
    }

    [Fact]
    public void RefreshPairsFilterlessDistributorsAndLeavesFreeEntriesAndFilteredOnesAlone()
    {
        // Pool 1 supplies A and B with no filter, 2 wants A by filter, 3 asks for B in a slot, 4
        // supplies C filtered, 5 asks for C, 6 asks for A, 7 supplies A filtered.
        DispenserComponent[] pool = Planet(Supply(0, A, B), Demand(A), Demand(0, B), Supply(C, C), Demand(0, C), Demand(0, A), Supply(A, A));
        pool[6].id = 0; // a free pool entry
        GameMain.data.localLoadedPlanetFactory.transport.RefreshDispenserTraffic(0);
        Assert.Equal(new[] { (1, 0, 2, 0), (1, 0, 3, 0) }, pool[1].pairs);
        Assert.Equal(new[] { (1, 0, 2, 0) }, pool[2].pairs);
        Assert.Equal(new[] { (1, 0, 3, 0) }, pool[3].pairs);
        Assert.Equal(new[] { (4, 0, 5, 0) }, pool[4].pairs);
        Assert.Equal(new[] { (4, 0, 5, 0) }, pool[5].pairs);
        // Pool 6 is free, so no pair is formed with 1 even though it asks for A. Pool 7 and pool 2
        // both filter A, but neither end is filterless, and the stub's refresh only clears pairs.
        Assert.Empty(pool[6].pairs);
        Assert.Empty(pool[7].pairs);
    }

    [Fact]
    public void ADistributorThatThrowsIsLoggedAndTheRefreshGoesOn()
    {
        DispenserComponent[] pool = Planet(Supply(0, 0), Demand(0, C), Supply(C, C));
        // Reading slot 1 runs past the one-element grids array, so handling dispenser 1 throws.
        pool[1].storage.size = 2; // one grid more than it has
        // Drains the earlier output so that only the refresh's lines are checked.
        Log();
        GameMain.data.localLoadedPlanetFactory.transport.RefreshDispenserTraffic(0);
        Assert.Contains("[Error:DSPMultiDistributor] [DSPMultiDistributor] Exception in RefreshDispenserTraffic postfix at dispenser 1", Log());
        // Even though dispenser 1 threw, dispenser 3, filtered for C, is still paired with 2,
        // which asks for C.
        Assert.Equal(new[] { (3, 0, 2, 0) }, pool[2].pairs);
    }

    [Fact]
    public void AFilterlessTickGetsATemporaryFilterThatRotatesByTime()
    {
        DispenserComponent[] pool = Planet(Supply(0, A, B), Demand(A, 0), Demand(B, 0));
        new UIDispenserWindow()._OnClose();
        // Two stored items mean time 0 picks A and time 1 picks B. Each batch of 4 goes only to
        // the demand whose filter matches, and the filter is reset to 0 after each tick.
        Tick(pool, 1, 0);
        Assert.Equal(0, pool[1].filter);
        Tick(pool, 1, 1);
        Assert.Equal(0, pool[1].filter);
        Assert.Equal(new[] { (A, Carries) }, Held(pool[2]));
        Assert.Equal(new[] { (B, Carries) }, Held(pool[3]));
        // A filtered distributor keeps its own filter.
        Tick(pool, 2, 1);
        Assert.Equal(A, pool[2].filter);
        // Pool 2 ticks its own pair with pool 1 under filter A, and takes 4 more of the 6 A left.
        Assert.Equal(new[] { (A, 2 * Carries) }, Held(pool[2]));
    }

    [Fact]
    public void SupplyRotatesOverStoredItemsAndDemandOverSlotFilters()
    {
        // Slots 0, 2 and 5 hold (supply) or request (demand) A, B and C; time 7 picks the second, slot 2.
        DispenserComponent[] pool = Planet(Supply(0, A, 0, B, 0, 0, C), Demand(0, A, 0, B, 0, 0, C));
        // The pairs are added by hand because Tick does no refresh, and both ends get the pair
        // just as a refresh would give it.
        pool[1].AddPair(1, 0, 2, 0);
        pool[2].AddPair(1, 0, 2, 0);
        Tick(pool, 1, 7);
        Assert.Equal(new[] { (B, Carries) }, Held(pool[2]));
        Tick(pool, 2, 7);
        // The demand side rotates over its own slot filters A, B and C, and time 7 lands on B
        // again. Any other pick would bring a second item into Held.
        Assert.Equal(new[] { (B, 2 * Carries) }, Held(pool[2]));
    }

    private static string Log()
    {
        string text = log.ToString();
        // Clearing the live builder means the next call returns only newer output.
        log.GetStringBuilder().Clear();
        return text;
    }

    private static IEnumerable<(int, int)> Held(DispenserComponent d) =>
        d.storage.grids.Where(g => g.count > 0).Select(g => (g.itemId, g.count));

    private static void Tick(DispenserComponent[] pool, int index, long time) =>
        pool[index].InternalTick(GameMain.data.localLoadedPlanetFactory, pool, time, Carries);

    private static DispenserComponent[] Planet(params DispenserComponent[] dispensers)
    {
        // The null at index 0 makes each id equal its pool index, and the refresh loop, which
        // starts at 1, reaches them all.
        DispenserComponent[] pool = dispensers.Prepend(null).ToArray();
        for (int i = 1; i < pool.Length; i++) pool[i].id = i;
        PlanetFactory factory = new PlanetFactory();
        factory.transport = new PlanetTransport { factory = factory, dispenserPool = pool, dispenserCursor = pool.Length };
        // The globals are replaced for each test, which is why the tests must not run side by
        // side.
        GameMain.data = new GameData { localLoadedPlanetFactory = factory };
        GameMain.history = new GameHistoryData { logisticCourierCarries = Carries };
        return pool;
    }

    // A supply's slots hold 10 of each item given, a demand's request them; 0 leaves a slot empty.
    private static DispenserComponent Supply(int filter, params int[] items) =>
        Dispenser(EStorageDeliveryMode.Supply, filter, items.Select(i => new StorageComponent.GRID { itemId = i, count = i > 0 ? 10 : 0 }));

    private static DispenserComponent Demand(int filter, params int[] requests) =>
        Dispenser(EStorageDeliveryMode.Demand, filter, requests.Select(i => new StorageComponent.GRID { filter = i }));

    private static DispenserComponent Dispenser(EStorageDeliveryMode mode, int filter, IEnumerable<StorageComponent.GRID> slots)
    {
        StorageComponent.GRID[] grids = slots.ToArray();
        return new DispenserComponent { storageMode = mode, filter = filter, storage = new StorageComponent { size = grids.Length, grids = grids } };
    }
}
