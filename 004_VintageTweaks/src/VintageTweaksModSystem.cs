/*
 * Middle-clicking an inventory slot on the client sends that inventory's id and the slot's index
 * to the server over the "vintagetweaks" channel. The server looks the inventory up again through
 * that player's own inventory manager and checks that the player has it open. For inventories tied
 * to a block, it also checks that the block is within the player's reach. Only then does
 * MiddleClickSortSlotSelector pick the slots and MiddleClickSortTransaction sort them. Both sides
 * register MiddleClickSortPacket on the same channel name, and only the server sets a handler, so
 * nothing comes back to the client.
 */
using ProtoBuf;
using VintageTweaks.src.features.MiddleClickSort;
using VintageTweaks.src.helpers;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace VintageTweaks;

[ProtoContract]
public sealed class MiddleClickSortPacket
{
    [ProtoMember(1)]
    public string InventoryId;

    [ProtoMember(2)]
    public int SlotId;
}

/// <summary>
/// A middle click on an inventory slot asks the server to sort the slots that sort together with it.
/// </summary>
public sealed class VintageTweaksModSystem : ModSystem
{
    private const string ChannelName = "vintagetweaks";

    private ICoreClientAPI _capi;
    private IClientNetworkChannel _clientChannel;
    private MiddleClickSortTransaction _sortTransaction;

    public override void StartServerSide(ICoreServerAPI api)
    {
        _sortTransaction = new MiddleClickSortTransaction(api);
        // Only the server side sets a message handler, so sort requests are acted on only here;
        // the client channel just sends.
        api.Network.RegisterChannel(ChannelName)
            .RegisterMessageType(typeof(MiddleClickSortPacket))
            .SetMessageHandler<MiddleClickSortPacket>(OnSortRequested);
    }

    public override void StartClientSide(ICoreClientAPI api)
    {
        _capi = api;
        _clientChannel = api.Network.RegisterChannel(ChannelName).RegisterMessageType(typeof(MiddleClickSortPacket));
        api.Event.MouseDown += OnMouseDown;
    }

    private void OnMouseDown(MouseEvent mouseEvent)
    {
        // Any other button returns before anything is touched, leaving the event unhandled for the
        // game.
        if (mouseEvent.Button != EnumMouseButton.Middle)
        {
            return;
        }

        // Before the player exists, or when no slot is hovered, the null checks end the click
        // without sending a packet.
        var hoveredSlot = _capi.World.Player?.InventoryManager.CurrentHoveredSlot;
        var inventory = hoveredSlot?.Inventory;
        if (inventory is null)
        {
            return;
        }

        _clientChannel.SendPacket(new MiddleClickSortPacket { InventoryId = inventory.InventoryID, SlotId = inventory.GetSlotId(hoveredSlot) });
        // The event is marked handled only after a packet went out, so a middle click that is not
        // over a slot still reaches other handlers.
        mouseEvent.Handled = true;
    }

    private void OnSortRequested(IServerPlayer player, MiddleClickSortPacket packet)
    {
        var inventoryManager = player.InventoryManager;
        // The packet comes from the client, so a null id ends the lookup here instead of being
        // passed to GetInventory.
        var inventory = packet.InventoryId is null ? null : inventoryManager.GetInventory(packet.InventoryId);
        var clickedSlot = inventory?[packet.SlotId];
        if (clickedSlot is null || !inventory.HasOpened(player))
        {
            return;
        }

        // A null Pos means the inventory is not tied to a block, so only the open check applies; a
        // block inventory also has to be within the player's reach.
        if (inventory.Pos is not null && !SafeBlockInteraction.IsWithinReach(player, inventory.Pos))
        {
            return;
        }

        // When the selector finds no slots to sort, the request ends without changing anything.
        if (MiddleClickSortSlotSelector.TryGetSlots(inventoryManager, inventory, clickedSlot, out var slots))
        {
            _sortTransaction.Sort(slots);
        }
    }
}
