/*
 * Sets up a chest GameObject as the pirate reward container, reaching Valheim's Container, Piece
 * and WearNTear members by reflection; any member that is not found is skipped. Configure turns
 * off damage handling and removal, names the container and repairs item prefab links. Filling the
 * chest takes TryPrepareInventory to empty and name it, TryAddItem for each item, then Save on the
 * returned container. Configure and TryPrepareInventory both find the container through
 * TryGetInventory. Each entry point catches exceptions and logs them verbosely or returns false.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace AtlasPirateShips
{
    // Sets up the pirate reward chest through Valheim's Container/Piece types by reflection.
    internal static class PirateRewardChest
    {
        /// <summary>
        /// These types are resolved by name on first use and cached. A failed lookup stays null and
        /// is tried again on the next call.
        /// </summary>
        private static Type s_containerType;
        private static Type s_wearNTearType;
        private static Type s_pieceType;

        internal static void Configure(GameObject chestObject)
        {
            if (chestObject == null)
                return;
            try
            {
                if (s_wearNTearType is null)
                    s_wearNTearType = AccessTools.TypeByName("WearNTear");
                if (s_wearNTearType != null)
                    if (chestObject.GetComponent(s_wearNTearType) is Behaviour wearNTear)
                        wearNTear.enabled = false;
                if (s_pieceType is null)
                    s_pieceType = AccessTools.TypeByName("Piece");
                if (s_pieceType != null)
                {
                    Component piece = chestObject.GetComponent(s_pieceType);
                    // m_canBeRemoved is cleared only when the root object has a Piece whose field
                    // of that name is a bool.
                    FieldInfo removable = piece == null ? null : piece.GetType().GetField("m_canBeRemoved", AllFlags);
                    if (removable != null && removable.FieldType == typeof(bool))
                        removable.SetValue(piece, false);
                }
                if (TryGetInventory(chestObject, out Inventory inventory, out Component container))
                {
                    SetContainerName(container, "Pirate Spoils");
                    // Configure repairs the entries already present but never clears the
                    // inventory.
                    RepairDropPrefabReferences(inventory);
                }
            }
            catch (Exception e)
            {
                AtlasPirateShipsPlugin.Instance?.LogVerbose("Pirate reward crate configuration failed: " + e.Message);
            }
        }

        internal static bool TryPrepareInventory(GameObject chestObject, out Inventory inventory, out Component container)
        {
            inventory = null;
            container = null;
            if (!TryGetInventory(chestObject, out inventory, out container))
                return false;
            try
            {
                // Whatever the container already holds is removed before it is renamed. On an
                // exception both outputs are reset to null and false is returned.
                ClearInventory(inventory);
                SetContainerName(container, "Pirate Spoils");
                return true;
            }
            catch (Exception e)
            {
                AtlasPirateShipsPlugin.Instance?.LogVerbose("Pirate reward crate inventory setup failed: " + e.Message);
                inventory = null;
                container = null;
                return false;
            }
        }

        internal static bool TryAddItem(Inventory inventory, string itemName, int amount)
        {
            if (inventory is null || string.IsNullOrEmpty(itemName) || amount <= 0)
                return false;
            try
            {
                GameObject prefab = null;
                // The prefab is looked up in ObjectDB first, then through the plugin's own
                // FindPrefab.
                if (ObjectDB.instance != null)
                    prefab = ObjectDB.instance.GetItemPrefab(itemName);
                if (prefab == null)
                    prefab = AtlasPirateShipsPlugin.FindPrefab(itemName);
                if (prefab == null)
                    return false;
                ItemDrop drop = prefab.GetComponent<ItemDrop>();
                if (drop == null)
                    return false;

                object itemData = typeof(ItemDrop).GetField("m_itemData", AllFlags)?.GetValue(drop);
                if (itemData is null)
                    return false;

                // The stack size and drop prefab are set on the object Clone returns, not on the
                // prefab's own m_itemData.
                MethodInfo cloneMethod = itemData.GetType().GetMethod(
                    "Clone", AllFlags, null, Type.EmptyTypes, null);
                object instancedItemData = cloneMethod?.Invoke(itemData, null);
                if (instancedItemData is null)
                    return false;
                FieldInfo stackField = instancedItemData.GetType().GetField("m_stack", AllFlags);
                if (stackField is null)
                    return false;
                // The stack is set to the requested amount, with no check against the item's
                // maximum stack size here.
                stackField.SetValue(instancedItemData, Mathf.Max(1, amount));
                FieldInfo dropPrefabField = instancedItemData.GetType().GetField("m_dropPrefab", AllFlags);
                if (dropPrefabField is null || !typeof(GameObject).IsAssignableFrom(dropPrefabField.FieldType))
                    return false;
                // The drop prefab is set to the looked-up prefab and read back; a null after the
                // write counts as failure.
                dropPrefabField.SetValue(instancedItemData, prefab);
                if (dropPrefabField.GetValue(instancedItemData) is null)
                    return false;

                // The first AddItem overload with a single parameter that accepts the cloned item
                // is used; overloads with more parameters are never picked.
                MethodInfo addItem = inventory.GetType().GetMethods(AllFlags).FirstOrDefault(method =>
                    method.Name == "AddItem" && method.GetParameters().Length == 1 &&
                    method.GetParameters()[0].ParameterType.IsInstanceOfType(instancedItemData));
                if (addItem is null)
                    return false;
                object result = addItem.Invoke(inventory, new object[] { instancedItemData });
                // A return value that is not a bool, such as null from a void method, is taken as
                // success.
                return result is bool added ? added : true;
            }
            catch (Exception e)
            {
                AtlasPirateShipsPlugin.Instance?.LogVerbose("Could not add " + itemName + " to pirate reward crate: " + e.Message);
                return false;
            }
        }

        internal static void Save(Component container)
        {
            if (container == null)
                return;
            try
            {
                // A parameterless Save on the container type is called if there is one; otherwise
                // nothing happens.
                container.GetType().GetMethod("Save", AllFlags, null, Type.EmptyTypes, null)?.Invoke(container, null);
            }
            catch (Exception e)
            {
                AtlasPirateShipsPlugin.Instance?.LogVerbose("Pirate reward crate save failed: " + e.Message);
            }
        }

        private static bool TryGetInventory(GameObject chestObject, out Inventory inventory, out Component container)
        {
            inventory = null;
            container = null;
            if (chestObject == null)
                return false;
            try
            {
                if (s_containerType is null)
                    s_containerType = AccessTools.TypeByName("Container");
                if (s_containerType is null)
                    return false;
                container = chestObject.GetComponent(s_containerType);
                // If the root has no Container, the first one among its children, inactive ones
                // included, is used.
                if (container == null)
                {
                    Component[] components = chestObject.GetComponentsInChildren<Component>(true);
                    container = components.FirstOrDefault(component => component != null &&
                        s_containerType.IsAssignableFrom(component.GetType()));
                }
                if (container == null)
                    return false;
                MethodInfo getInventory = container.GetType().GetMethod(
                    "GetInventory", AllFlags, null, Type.EmptyTypes, null);
                // GetInventory() is tried first; if it is missing or returns null, the m_inventory
                // field is read instead.
                if (getInventory != null)
                    inventory = getInventory.Invoke(container, null) as Inventory;
                if (inventory == null)
                    inventory = container.GetType().GetField("m_inventory", AllFlags)?.GetValue(container) as Inventory;
                return inventory != null;
            }
            catch (Exception e)
            {
                AtlasPirateShipsPlugin.Instance?.LogVerbose("Pirate reward crate inventory lookup failed: " + e.Message);
                inventory = null;
                container = null;
                return false;
            }
        }

        // Fills in missing drop prefab references from the ObjectDB item with the same
        // shared name; entries that already have one are left as they are.
        private static void RepairDropPrefabReferences(Inventory inventory)
        {
            if (inventory is null || ObjectDB.instance == null)
                return;
            try
            {
                MethodInfo getAllItems = inventory.GetType().GetMethod(
                    "GetAllItems", AllFlags, null, Type.EmptyTypes, null);
                if (!(getAllItems?.Invoke(inventory, null) is IEnumerable allItems))
                    return;
                foreach (object item in allItems)
                {
                    if (item is null)
                        continue;
                    FieldInfo dropPrefabField = item.GetType().GetField("m_dropPrefab", AllFlags);
                    // Items are skipped when their m_dropPrefab field is missing, is not of a
                    // GameObject type, or is already set.
                    if (dropPrefabField == null || !typeof(GameObject).IsAssignableFrom(dropPrefabField.FieldType) ||
                        dropPrefabField.GetValue(item) != null)
                        continue;
                    GameObject matchingItemPrefab = FindMatchingItemPrefab(item);
                    if (matchingItemPrefab != null)
                        dropPrefabField.SetValue(item, matchingItemPrefab);
                }
            }
            catch (Exception e)
            {
                AtlasPirateShipsPlugin.Instance?.LogVerbose("Pirate reward item prefab repair failed: " + e.Message);
            }
        }

        /// <summary>
        /// Scans ObjectDB.m_items in order and returns the first prefab whose item shared name
        /// matches exactly, case included. It returns null for an empty name or when nothing
        /// matches, and errors during the scan are swallowed.
        /// </summary>
        private static GameObject FindMatchingItemPrefab(object itemData)
        {
            string sharedName = GetSharedItemName(itemData);
            if (string.IsNullOrEmpty(sharedName) || ObjectDB.instance == null)
                return null;
            try
            {
                IEnumerable items = ObjectDB.instance.GetType().GetField("m_items", AllFlags)?.GetValue(ObjectDB.instance) as IEnumerable;
                if (items is null)
                    return null;
                foreach (object candidate in items)
                {
                    GameObject prefab = candidate as GameObject;
                    ItemDrop drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
                    if (drop == null)
                        continue;
                    object dropItemData = drop.GetType().GetField("m_itemData", AllFlags)?.GetValue(drop);
                    if (string.Equals(GetSharedItemName(dropItemData), sharedName, StringComparison.Ordinal))
                        return prefab;
                }
            }
            catch
            {
            }
            return null;
        }

        private static string GetSharedItemName(object itemData)
        {
            // The name comes from m_shared.m_name. Any missing link or error yields an empty
            // string, which FindMatchingItemPrefab treats as no match.
            if (itemData is null)
                return string.Empty;
            try
            {
                object shared = itemData.GetType().GetField("m_shared", AllFlags)?.GetValue(itemData);
                if (shared is null)
                    return string.Empty;
                return shared.GetType().GetField("m_name", AllFlags)?.GetValue(shared) as string ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static void ClearInventory(Inventory inventory)
        {
            try
            {
                MethodInfo removeAll = inventory.GetType().GetMethod(
                    "RemoveAll", AllFlags, null, Type.EmptyTypes, null);
                // RemoveAll is used when present. Otherwise the value returned by GetAllItems is
                // cleared directly if it is an IList; any other return leaves the inventory
                // unchanged.
                if (removeAll != null)
                {
                    removeAll.Invoke(inventory, null);
                    return;
                }
                MethodInfo getAllItems = inventory.GetType().GetMethod(
                    "GetAllItems", AllFlags, null, Type.EmptyTypes, null);
                if (getAllItems?.Invoke(inventory, null) is IList items)
                    items.Clear();
            }
            catch (Exception e)
            {
                AtlasPirateShipsPlugin.Instance?.LogVerbose("Could not clear default pirate reward crate contents: " + e.Message);
            }
        }

        private static void SetContainerName(Component container, string name)
        {
            if (container == null || string.IsNullOrEmpty(name))
                return;
            try
            {
                FieldInfo nameField = container.GetType().GetField("m_name", AllFlags);
                // Only an m_name field of type string is written, and any error is ignored without
                // logging.
                if (nameField != null && nameField.FieldType == typeof(string))
                    nameField.SetValue(container, name);
            }
            catch
            {
            }
        }

        /// <summary>
        /// These flags cover public and non-public instance members, which makes private Valheim
        /// fields reachable.
        /// </summary>
        private static readonly BindingFlags AllFlags =
            BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public;
    }
}
