namespace CrystalSkies
{
    /// <summary>
    /// Contains all the information that needs to be saved for each player.
    /// </summary>
    public class GameState
    {
        public const int MaxHitPoints = 10;

        public int Score;
        public int LevelStartScore;

        public int Level = -1;
        public int HitPoints;
        public int Coins;
        public double Time;

        public bool EncounteredPowerup;

        public bool[] HasKey = new bool[4];
    }
}
