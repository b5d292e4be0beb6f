// The host's part: plays the Unity player's role for the game assembly.
using System;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Console.WriteLine("The stand-in player is not written yet.");
            return 0;
        }
    }
}
