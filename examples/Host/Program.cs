// Starts the game's part and prints what ValriNex did in each step.
using System;
using System.Linq;
using UnityEngine;

namespace Host
{
    public static class Program
    {
        public static void Main()
        {
            Game.Boot();
            Console.WriteLine("== main menu");
            Game.LoadScene(GameScenes.MAINMENU);
            Game.Frame();
            GameObject sky = Resources.FindObjectsOfTypeAll<GameObject>().First(g => g.name == "ValriNex");
            Console.WriteLine("ValriNex object carries: " + string.Join(", ", sky.GetComponents<Component>().Select(c => c.GetType().Name)));

            Console.WriteLine("== space center: the sky");
            Game.LoadScene(GameScenes.SPACECENTER);
            for (int i = 0; i < 3; i++) Game.Frame();
            Drawn();

            Console.WriteLine("== flight by PHA_Haven, under the star PHA_Alpha");
            Vessel probe = World.Craft("Phoenix Probe", FlightGlobals.GetBodyByName("PHA_Haven"), 400000);
            Game.Fly(probe);
            for (int i = 0; i < 3; i++) Game.Frame();
            Drawn();
        }

        static void Drawn()
        {
            foreach (var layer in Game.DrawnLayers()) Console.WriteLine("drawn: " + layer.Key + " (" + layer.Value + " vertices)");
        }
    }
}
