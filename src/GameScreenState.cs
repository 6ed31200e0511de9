/*
 * Names three screen states; a default-initialized GameScreenState is Active, the zero value.
 */
namespace CrystalSkies
{
    public enum GameScreenState
    {
        Active,
        TransitionIn,
        TransitionOut
    }
}
