/*
 * Groups a LevelID with its CoinsNeeded and ParTime integer values.
 */
namespace CrystalSkies
{
    public struct LevelInfo
    {
        public int LevelID;
        public int CoinsNeeded;
        public int ParTime;
    }
}
