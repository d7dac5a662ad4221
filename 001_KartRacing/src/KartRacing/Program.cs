/*
 * Entry point that creates the kart racing game and runs its loop.
 */
namespace KartRacing
{
    static class Program
    {
        static void Main()
        {
            new KartRacingGame().Run();
        }
    }
}
