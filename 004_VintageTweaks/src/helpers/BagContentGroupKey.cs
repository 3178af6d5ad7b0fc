/*
 * A key deciding which bag content slots sort together. Backpack contents group by slot type and
 * storage type across all backpacks, while contents of any other owner group only with slots of
 * the same owner.
 */
using Vintagestory.API.Common;

namespace VintageTweaks.src.helpers;

public readonly struct BagContentGroupKey
{
    private readonly bool _isBackpackGroup;
    private readonly System.Type _slotType;
    private readonly EnumItemStorageFlags _storageType;
    private readonly ItemSlot _ownerSlot;

    public BagContentGroupKey(ItemSlotBagContent contentSlot, ItemSlot ownerSlot)
    {
        _isBackpackGroup = ownerSlot is ItemSlotBackpack;
        _slotType = contentSlot.GetType();
        _storageType = contentSlot.StorageType;
        _ownerSlot = ownerSlot;
    }

    public bool Matches(BagContentGroupKey other)
    {
        // Backpack and non-backpack content never share a group.
        if (_isBackpackGroup != other._isBackpackGroup)
        {
            return false;
        }

        return _isBackpackGroup
            ? _slotType == other._slotType && _storageType == other._storageType
            : _ownerSlot == other._ownerSlot;
    }
}
