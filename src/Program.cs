namespace CrystalSkies
{
    /// <summary>
    /// Starts the game.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] Args)
        {
            using (Game Game = new Game())
                Game.Run();
        }
    }
}
