/*
 * Deterministic per-player, per-night roll derived from hashing the world seed, night id, player
 * uid and trigger code. The same inputs always give the same result.
 */
namespace RenteVo.Celestial;
public static class SkyGiftRoll {
    public static double RollValue01(long worldSeed, int nightId, string playerUid, string triggerCode) {
        uint hash=2166136261u;
        void MixByte(byte b){unchecked{hash=(hash^b)*16777619u;}}
        // Bytes are fed low byte first. An int night id is sign-extended to eight bytes.
        void MixLong(long v){for(int i=0;i<8;i++) MixByte(unchecked((byte)(v>>(i*8))));}
        void MixString(string? s){if(s is null) return; foreach(char c in s){ushort u=c; MixByte((byte)(u&0xff)); MixByte((byte)(u>>8));}}
        MixLong(worldSeed); MixLong(nightId); MixString(playerUid); MixString(triggerCode);
        unchecked{hash^=hash>>16;hash*=0x85ebca6bu;hash^=hash>>13;hash*=0xc2b2ae35u;hash^=hash>>16;}
        // Keeps the top 24 bits over 2^24, giving a value in [0, 1).
        return (hash>>8)/16777216.0;}
    public static bool Rolls(double chance, long worldSeed, int nightId, string playerUid, string triggerCode) {
        // A chance of 0.3 passes when the roll is below 0.3.
        if(chance<=0.0) return false; if(chance>=1.0) return true;
        return RollValue01(worldSeed,nightId,playerUid,triggerCode)<chance;}}
