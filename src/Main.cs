/*
 * Lets the game's distributors that have no filter of their own move several item types, by
 * building extra supply/demand pairs and giving each one a temporary filter on every tick. Awake
 * binds the debug setting and applies every Harmony patch in the assembly. Closing the distributor
 * window starts a traffic refresh. The refresh postfix then pairs each filterless distributor with
 * matching partners and rematches its pairs. Around each InternalTick, a prefix picks one item by
 * tick time and sets it as the filter, handing that item to the postfix through Harmony's __state,
 * and the postfix clears the filter again.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Reflection;

namespace DSPMultiDistributor
{
    /// <summary>
    /// The GUID here is the same string used as the Harmony id in Awake.
    /// </summary>
    [BepInPlugin("Zalvebex.DSP.plugin.MultiDistributor", "DSPMultiDistributor", "0.0.5")]
    [HarmonyPatch]
    public class Main : BaseUnityPlugin
    {
        /// <summary>
        /// Static logging shared by every patch method; each call does nothing while Logger is
        /// null, and LogDebug also needs DebugEnabled.
        /// </summary>
        public class LogManager
        {
            public static ManualLogSource Logger;
            public static bool DebugEnabled;
            public static void LogDebug(string message) { if (DebugEnabled && Logger != null) Logger.LogInfo("[DSPMultiDistributor] " + message); }
            public static void LogWarning(string message) { if (Logger != null) Logger.LogWarning("[DSPMultiDistributor] " + message); }
            public static void LogError(string message) { if (Logger != null) Logger.LogError("[DSPMultiDistributor] " + message); }
        }

        public void Awake()
        {
            // Assigned first because every LogManager method drops its message while Logger is
            // null.
            LogManager.Logger = this.Logger;
            // Debug visibility must be resolved before the patches are applied,
            // since the patching itself logs debug messages.
            LogManager.DebugEnabled = this.Config.Bind("Debug", "EnableDebugLogging", false,
                "Enable verbose debug logging to the BepInEx log. Off by default.").Value;
            LogManager.LogDebug("DSPMultiDistributor loaded, applying Harmony patches...");
            try
            {
                // PatchAll picks up every patch method declared in this assembly, which covers all
                // the patches in this class.
                new Harmony("Zalvebex.DSP.plugin.MultiDistributor").PatchAll(Assembly.GetExecutingAssembly());
                LogManager.LogDebug("Harmony patches applied successfully.");
            }
            catch (Exception ex)
            {
                LogManager.LogError("Failed to apply Harmony patches: " + ex.ToString());
                // Rethrown after logging so a failed patch still reaches the loader rather than
                // leaving the plugin silently half patched.
                throw;
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(UIDispenserWindow), "_OnClose")]
        public static void UIDispenserWindow_OnClose_Prefix(UIDispenserWindow __instance)
        {
            LogManager.LogDebug("UIDispenserWindow closed -> calling RefreshDispenserTraffic()");
            // Needs a loaded local planet factory; keyId 0 is passed on to the refresh, so the
            // postfix below runs with it too.
            GameMain.data.localLoadedPlanetFactory.transport.RefreshDispenserTraffic(0);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(PlanetTransport), "RefreshDispenserTraffic")]
        public static void PlanetTransport_RefreshDispenserTraffic_Postfix(PlanetTransport __instance, int keyId)
        {
            LogManager.LogDebug("=== RefreshDispenserTraffic postfix: dispenserCursor=" + __instance.dispenserCursor + " keyId=" + keyId);
            // Pool slots start at 1 and dispenserCursor is an exclusive bound; a slot whose id
            // differs from its index is taken as unused and skipped.
            for (int cursorIndex = 1; cursorIndex < __instance.dispenserCursor; cursorIndex++)
            {
                // Each distributor gets its own try, so an exception in one is logged and the loop
                // goes on with the next.
                try
                {
                    DispenserComponent d = __instance.dispenserPool[cursorIndex];
                    if (d == null || d.storage == null || d.id != cursorIndex) continue;
                    if (d.filter != 0) continue; // filtered distributors are handled by game native code

                    // Filterless distributors: pair them one-to-many with matching supply/demand distributors.
                    LogManager.LogDebug("  filterless dispenser " + cursorIndex + " mode=" + d.storageMode + " storageSize=" + d.storage.size);
                    // Every non-empty storage slot is checked against every demand distributor, so
                    // a demand that wants an item held in two slots is paired once per slot.
                    if (d.storageMode == EStorageDeliveryMode.Supply)
                    {
                        for (int index = 0; index < d.storage.size; index++)
                        {
                            int supplyItemId = d.storage.grids[index].itemId;
                            if (supplyItemId <= 0) continue;
                            LogManager.LogDebug("    [SUPPLY] slot " + index + " contains item " + supplyItemId + " (gridFilter=" + d.storage.grids[index].filter + ")");
                            for (int demandIndex = 1; demandIndex < __instance.dispenserCursor; demandIndex++)
                            {
                                DispenserComponent demand = __instance.dispenserPool[demandIndex];
                                if (demand == null || demand.id != demandIndex) continue;
                                if (demand.storageMode != EStorageDeliveryMode.Demand) continue;
                                // A demand matches either through its own filter or through any
                                // storage slot filter, via DispenserRequestsItem.
                                bool matches = demand.filter == supplyItemId || DispenserRequestsItem(demand, supplyItemId);
                                LogManager.LogDebug("      check demand " + demandIndex + " filter=" + demand.filter +
                                    " wants " + supplyItemId + " -> " + matches);
                                if (matches)
                                {
                                    // Both ends get the same pair, with the supply index first and
                                    // the demand index second, so each side records the link.
                                    d.AddPair(cursorIndex, 0, demandIndex, 0);
                                    demand.AddPair(cursorIndex, 0, demandIndex, 0);
                                    LogManager.LogDebug("      [SUPPLY] PAIRED supply " + cursorIndex + " -> demand " + demandIndex);
                                }
                            }
                        }
                    }
                    else if (d.storageMode == EStorageDeliveryMode.Demand)
                    {
                        for (int index = 0; index < d.storage.size; index++)
                        {
                            // Demand slots are keyed by their grid filter, the item they request,
                            // not by what they currently hold.
                            int demandItemId = d.storage.grids[index].filter;
                            if (demandItemId <= 0) continue;
                            LogManager.LogDebug("    [DEMAND] slot " + index + " requests item " + demandItemId);
                            for (int supplyIndex = 1; supplyIndex < __instance.dispenserCursor; supplyIndex++)
                            {
                                DispenserComponent supply = __instance.dispenserPool[supplyIndex];
                                if (supply == null || supply.id != supplyIndex) continue;
                                if (supply.storageMode != EStorageDeliveryMode.Supply) continue;
                                // Only supply distributors with their own filter match here; a
                                // filterless supply has filter 0, and zero never passes the
                                // demandItemId check above, so those supplies are paired from
                                // their own side instead.
                                if (supply.filter == demandItemId)
                                {
                                    d.AddPair(supplyIndex, 0, cursorIndex, 0);
                                    supply.AddPair(supplyIndex, 0, cursorIndex, 0);
                                    LogManager.LogDebug("      [DEMAND] PAIRED supply " + supplyIndex + " -> demand " + cursorIndex);
                                }
                            }
                        }
                    }

                    LogManager.LogDebug("  dispenser " + cursorIndex + " calling OnRematchPairs");
                    // Runs for every filterless distributor that reaches this point, whatever its
                    // mode and even when no pair was added, using the courier carry amount from
                    // game history.
                    d.OnRematchPairs(__instance.factory, __instance.dispenserPool, keyId, GameMain.history.logisticCourierCarries);
                }
                catch (Exception e)
                {
                    LogManager.LogError("Exception in RefreshDispenserTraffic postfix at dispenser " + cursorIndex + ": " + e);
                }
            }
        }

        /// <summary>
        /// Gives a filterless distributor a temporary filter for the duration of its tick, rotating
        /// through its stored items (supply) or requested items (demand) by tick time.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(DispenserComponent), "InternalTick")]
        public static void DispenserComponent_InternalTick_Prefix(DispenserComponent __instance, ref int __state, long time)
        {
            // Reset first so the postfix clears the filter only when this prefix actually set one.
            __state = 0;
            if (__instance.filter != 0 || __instance.storage == null) return; // filtered distributors use the vanilla filter path
            if (__instance.storageMode == EStorageDeliveryMode.Supply)
            {
                int availableCount = 0;
                for (int i = 0; i < __instance.storage.size; i++)
                    if (__instance.storage.grids[i].itemId > 0) availableCount++;
                if (availableCount <= 0) return;
                // For example, items in grids 0, 2 and 5 give availableCount 3; at time 10 pick is
                // 1, so the item in grid 2 is used. Each occupied slot counts separately, so an
                // item stored in more slots is picked more often.
                int pick = (int)(time % availableCount);
                int seen = 0;
                int supplyItemId = -1;
                for (int i = 0; i < __instance.storage.size; i++)
                {
                    int itemId = __instance.storage.grids[i].itemId;
                    if (itemId > 0)
                    {
                        if (seen == pick) { supplyItemId = itemId; break; }
                        seen++;
                    }
                }
                if (supplyItemId <= 0) return; // safety: never set an invalid filter
                __state = supplyItemId;
                // While this filter is set, the game's own tick code treats the distributor as
                // filtered to this single item.
                __instance.filter = supplyItemId;
                LogManager.LogDebug("  [DISPATCH] temp filter set on filterless supply dispenser " + __instance.id + " -> item " + supplyItemId);
            }
            else if (__instance.storageMode == EStorageDeliveryMode.Demand)
            {
                int activeCount = 0;
                for (int i = 0; i < __instance.storage.size; i++)
                    if (__instance.storage.grids[i].filter > 0) activeCount++;
                if (activeCount <= 0) return;
                // Same rotation as the supply side, but counting slots that have a request filter,
                // whether or not they hold items.
                int pick = (int)(time % activeCount);
                int seen = 0;
                int demandItemId = -1;
                for (int i = 0; i < __instance.storage.size; i++)
                {
                    int filter = __instance.storage.grids[i].filter;
                    if (filter > 0)
                    {
                        if (seen == pick) { demandItemId = filter; break; }
                        seen++;
                    }
                }
                if (demandItemId <= 0) return; // safety: never set an invalid filter
                __state = demandItemId;
                __instance.filter = demandItemId;
                LogManager.LogDebug("  [DISPATCH] temp filter set on filterless demand dispenser " + __instance.id + " -> fetch item " + demandItemId);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(DispenserComponent), "InternalTick")]
        public static void DispenserComponent_InternalTick_Postfix(DispenserComponent __instance, int __state)
        {
            // The prefix sets a filter only when the original filter was 0, so setting it back to
            // 0 restores the original state.
            if (__state > 0) __instance.filter = 0;
        }

        // ---------------------------------------------------------------------
        // Helpers
        // ---------------------------------------------------------------------
        private static bool DispenserRequestsItem(DispenserComponent dispenser, int itemId)
        {
            if (dispenser.storage == null) return false;
            for (int index = 0; index < dispenser.storage.size; index++)
            {
                if (dispenser.storage.grids[index].filter == itemId) return true;
            }
            return false;
        }
    }
}
