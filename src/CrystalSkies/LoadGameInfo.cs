/*
 * Names the storage device and slot index of a save to load.
 */
using Microsoft.Xna.Framework.Storage;

namespace CrystalSkies
{
    public class LoadGameInfo
    {
        public StorageDevice StorageDevice;
        public int SaveSlot;
    }
}
