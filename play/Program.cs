using System;

/// <summary>
/// The console start: builds the scene, then reads one command a line (drag N, drag N out,
/// pickup, restart, quit) and prints the screen after the game has settled. An optional
/// argument seeds UnityEngine.Random, so a deal can be replayed.
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        if (args.Length > 0) UnityEngine.Random.InitState(int.Parse(args[0]));
        Scene scene = new Scene();
        scene.Settle();
        Console.WriteLine(scene.Screen());

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            int index;
            if (words.Length == 0) continue;
            if (words[0] == "quit") break;
            if (words[0] == "drag" && words.Length > 1 && int.TryParse(words[1], out index))
            {
                if (!scene.Drag(index, words.Length > 2 && words[2] == "out")) Console.WriteLine("Нет клавиши " + index);
            }
            else if (words[0] == "pickup") scene.Click(scene.battle.pickupButton);
            else if (words[0] == "restart") scene.Click(scene.battle.restartButton);
            else
            {
                Console.WriteLine("Команды: drag N, drag N out, pickup, restart, quit");
                continue;
            }
            scene.Settle();
            Console.WriteLine(scene.Screen());
        }
    }
}
