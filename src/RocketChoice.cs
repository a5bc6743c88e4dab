/*
 * Lists the four characters a rocket can become; the settings menu and the rocket patch switch on
 * it.
 */
namespace CustomSkulls
{
    public enum RocketChoice
    {
        Pomni,
        Caine,
        Kinger,
        Jax
    }
}
