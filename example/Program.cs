// The start: neither the game nor BepInEx is here, so this plays their part. It loads the plug-in as
// BepInEx would, closes the distributor window on a planet with a few distributors, then ticks them.
using System;
using System.Linq;
using DSPMultiDistributor;

// Runs the plug-in's start-up so that its patches are in place before the window closes and the
// ticks run below.
new Main().Awake();

const int ItemA = 1101, ItemB = 1102, ItemC = 1104;
// Pool index 0 stays empty and each id equals its index. Distributor 1 supplies A and B with no
// filter, 2 wants A by filter, 3 asks for B in a slot, 4 supplies C filtered, and 5 asks for C in
// a slot.
DispenserComponent[] pool =
{
    null,
    Dispenser(1, EStorageDeliveryMode.Supply, 0, (ItemA, 0, 20), (ItemB, 0, 20)),
    Dispenser(2, EStorageDeliveryMode.Demand, ItemA, (0, 0, 0)),
    Dispenser(3, EStorageDeliveryMode.Demand, 0, (0, ItemB, 0), (0, 0, 0)),
    Dispenser(4, EStorageDeliveryMode.Supply, ItemC, (ItemC, 0, 20)),
    Dispenser(5, EStorageDeliveryMode.Demand, 0, (0, ItemC, 0)),
};
PlanetFactory factory = new PlanetFactory();
// The cursor is one past the last entry, so the refresh reaches distributors 1 to 5.
factory.transport = new PlanetTransport { factory = factory, dispenserPool = pool, dispenserCursor = pool.Length };
// Each pair moves at most 2 items per tick.
GameMain.history = new GameHistoryData { logisticCourierCarries = 2 };
GameMain.data = new GameData { localLoadedPlanetFactory = factory };

// Closing the window rebuilds the pairs of the locally loaded planet set above.
new UIDispenserWindow()._OnClose();
foreach (DispenserComponent d in pool.Skip(1))
    Console.WriteLine("distributor " + d.id + " (" + d.storageMode + ", filter " + d.filter + ") pairs: " +
        string.Join(", ", d.pairs.Select(p => p.supplyId + "->" + p.demandId)));

// Four ticks at times 0 to 3 let a filterless distributor's rotating pick reach each of its stored
// items.
for (long time = 0; time < 4; time++)
    foreach (DispenserComponent d in pool.Skip(1))
        d.InternalTick(factory, pool, time, GameMain.history.logisticCourierCarries);
foreach (DispenserComponent d in pool.Skip(1))
    Console.WriteLine("distributor " + d.id + " holds: " +
        string.Join(", ", d.storage.grids.Where(g => g.count > 0).Select(g => g.count + " x " + g.itemId)));

// Each slot is (itemId, filter, count), and the storage size equals the number of slots.
static DispenserComponent Dispenser(int id, EStorageDeliveryMode mode, int filter, params (int itemId, int filter, int count)[] slots) =>
    new DispenserComponent
    {
        id = id, storageMode = mode, filter = filter,
        storage = new StorageComponent
        {
            size = slots.Length,
            grids = slots.Select(s => new StorageComponent.GRID { itemId = s.itemId, filter = s.filter, count = s.count }).ToArray(),
        },
    };
