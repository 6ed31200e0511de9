namespace CrystalSkies
{
    public enum GameScreenState
    {
        Show,
        TransitionIn,
        TransitionOut
    }
}
