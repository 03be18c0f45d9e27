// Plain stand-in for the game's clothing slots; the value is the slot's index in the character
// inventory. Shirt and Pants are other names of UpperBody and LowerBody.
namespace Vintagestory.API.Common
{
    public enum EnumCharacterDressType
    {
        Head, Shoulder, UpperBody, LowerBody, Foot, Hand, Neck, Emblem, Face, Arm, Waist, UpperBodyOver, ArmorHead, ArmorBody, ArmorLegs,
        Shirt = UpperBody, Pants = LowerBody,
    }
}
