/*
 * Bundles a device, its manifest and a slot index for a save; SavedLevel stays null unless set.
 */
using Microsoft.Xna.Framework.Storage;

namespace CrystalSkies
{
    public class SaveGameInfo
    {
        public StorageDevice StorageDevice;
        public GameSaveManifest GameSaveManifest;
        public int SaveSlot;
        public SavedLevel SavedLevel = null;
    }
}
