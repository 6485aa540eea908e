using System;

namespace _RENDAVAN
{
#if WINDOWS || XBOX
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                using (GameNetworked game = new GameNetworked())
                {
                    game.Run();
                }
            }
            catch (Exception)
            {
                // Crash without dialog box
            }
        }
    }
#endif
}
