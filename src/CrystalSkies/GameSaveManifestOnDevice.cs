/*
 * Pairs a storage device with the save manifest that belongs to it.
 */
using Microsoft.Xna.Framework.Storage;

namespace CrystalSkies
{
    public class GameSaveManifestOnDevice
    {
        public StorageDevice StorageDevice;
        public GameSaveManifest GameSaveManifest;
    }
}
