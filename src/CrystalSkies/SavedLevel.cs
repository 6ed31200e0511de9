using Microsoft.Xna.Framework;

using System.Xml.Serialization;

namespace CrystalSkies
{
    /// <summary>
    /// Holds all the info necessary for saving the state of a level.
    /// </summary>
    public class SavedLevel
    {        
        [XmlIgnore]
        public Tile[] TileMap;

        public int TileMapWidth;
        public int TileMapHeight;

        public int CoinsNeeded;
        public int ParTime;

        public float LevelRotation;
        public Vector2 PlayerPosition;
        public Vector2 PlayerVelocity;
        public float PlayerInvulnerabilityTimer;
        public float PlayerPowerupTimer;
    }
}
