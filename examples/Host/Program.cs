// Starts the game's part and prints what ValriNex did in each step.
using System;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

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
            Console.WriteLine("Kerbol's flare, dimmed this far out: " + Object.FindObjectOfType<SunFlare>().brightnessMultiplier);

            Console.WriteLine("== through the gate PHA_GateK to PHA_GateP");
            Game.MoveCraft(probe, FlightGlobals.GetBodyByName("PHA_GateK"), 5000);
            Game.Frame();
            Game.MoveCraft(probe, FlightGlobals.GetBodyByName("PHA_GateP"), 5000);
            Game.Frame();
            Game.Frame();
            Console.WriteLine("transit flare: " + string.Join(", ", Game.DrawnLayers().Where(l => l.Key.Contains("transit")).Select(l => l.Key + " (" + l.Value + " vertices)")));

            Console.WriteLine("== Ctrl+Shift+F10, twice");
            for (int i = 0; i < 2; i++)
            {
                Game.Press(KeyCode.F10, KeyCode.LeftControl, KeyCode.LeftShift);
                Game.Frame();
                Console.WriteLine("layers drawn: " + Game.DrawnLayers().Count);
            }

            Console.WriteLine("== the editor, a scene without sky, then the tracking station");
            Game.LoadScene(GameScenes.EDITOR);
            Game.Frame();
            Console.WriteLine("layers drawn in the editor: " + Game.DrawnLayers().Count);
            Game.LoadScene(GameScenes.TRACKSTATION);
            Game.Frame();
            Console.WriteLine("layers drawn in the tracking station: " + Game.DrawnLayers().Count);
        }

        static void Drawn()
        {
            foreach (var layer in Game.DrawnLayers()) Console.WriteLine("drawn: " + layer.Key + " (" + layer.Value + " vertices)");
        }
    }
}
