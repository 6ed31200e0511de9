/*
 * Pairs a GameState and a SavedLevel in one value type.
 */
#region Using Statements
using Microsoft.Xna.Framework;
#endregion

namespace CrystalSkies
{
    public struct GameStateSaveStruct
    {
        public GameState GameState;
        public SavedLevel SavedLevel;
    }
}
