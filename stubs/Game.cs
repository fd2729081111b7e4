// Stand-in for the game that loads the plug-in, which is not here: only the members that Main.cs,
// the start and the tests use. InternalTick is the courier hand-off in its plainest form.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public enum EStorageDeliveryMode { None, Supply, Demand }

public class StorageComponent
{
    public struct GRID { public int itemId; public int filter; public int count; }

    public int size;
    public GRID[] grids;
}

public class DispenserComponent
{
    public int id;
    public int filter;
    public EStorageDeliveryMode storageMode;
    public StorageComponent storage;
    public readonly List<(int supplyId, int supplyIndex, int demandId, int demandIndex)> pairs = new();

    public void AddPair(int supplyId, int supplyIndex, int demandId, int demandIndex) => pairs.Add((supplyId, supplyIndex, demandId, demandIndex));

    // The pairs are kept as they are.
    public void OnRematchPairs(PlanetFactory factory, DispenserComponent[] dispenserPool, int keyId, int courierCarries) { }

    /// <summary>For each pair, up to courierCarries items of filter move from the supply end into the demand end
    /// where that end's filter or one of its slot filters is the item.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InternalTick(PlanetFactory factory, DispenserComponent[] dispenserPool, long time, int courierCarries)
    {
        if (filter <= 0) return;
        foreach (var pair in pairs)
        {
            DispenserComponent demand = dispenserPool[pair.demandId];
            StorageComponent from = dispenserPool[pair.supplyId].storage, to = demand.storage;
            if (from == null || to == null) continue;
            if (demand.filter != filter && !Array.Exists(to.grids, g => g.filter == filter)) continue;
            int target = Array.FindIndex(to.grids, g => g.itemId == filter || g.itemId == 0 && (g.filter == filter || g.filter == 0));
            if (target < 0) continue;
            int moved = 0;
            for (int i = 0; i < from.size && moved < courierCarries; i++)
            {
                if (from.grids[i].itemId != filter) continue;
                int n = Math.Min(courierCarries - moved, from.grids[i].count);
                from.grids[i].count -= n;
                if (from.grids[i].count == 0) from.grids[i].itemId = 0;
                moved += n;
            }
            if (moved == 0) continue;
            to.grids[target].itemId = filter;
            to.grids[target].count += moved;
        }
    }
}

public class PlanetTransport
{
    public PlanetFactory factory;
    public DispenserComponent[] dispenserPool;
    public int dispenserCursor;

    /// <summary>Clears every distributor's pairs; the game's own pairing of filtered ones is left out.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshDispenserTraffic(int keyId)
    {
        for (int i = 1; i < dispenserCursor; i++) dispenserPool[i]?.pairs.Clear();
    }
}

public class PlanetFactory { public PlanetTransport transport; }

public class GameData { public PlanetFactory localLoadedPlanetFactory; }

public class GameHistoryData { public int logisticCourierCarries; }

public static class GameMain
{
    public static GameData data;
    public static GameHistoryData history;
}

public class UIDispenserWindow
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _OnClose() { }
}
