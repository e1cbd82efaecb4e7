/*
 * Four music states, two of them fades in either direction.
 */
namespace SuperTowerDefense
{
    public enum MusicState { Stopped, Playing, FadingIn, FadingOut }
}
