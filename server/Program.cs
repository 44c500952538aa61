// The game server's part, which the real server does when it loads HarmonyKits: patches the stand-in in
// stubs/ with the mod, starts up, puts two players on the server and runs console lines until the input ends.
using System;
using System.Linq;
using HarmonyLib;
using Network;
using UnityEngine;

// Applies every Harmony patch in the HarmonyKits assembly, calls StartupShared afterwards so any
// prefix put on it runs, registers an admin and a second player, then turns each console line into
// a server call until input ends. A line is split on single spaces and, except for rcon, its
// second word names the player; an unknown player or a word count that fits no branch falls
// through to the usage text.
new Harmony("HarmonyKits").PatchAll(typeof(HarmonyKits.main).Assembly);
Bootstrap.StartupShared();
BasePlayer.players.Add(new BasePlayer { displayName = "admin", IsAdmin = true });
BasePlayer.players.Add(new BasePlayer { displayName = "bob" });

string line;
while ((line = Console.ReadLine()) != null)
{
    string[] words = line.Split(' ');
    BasePlayer player = words.Length > 1 ? BasePlayer.Find(words[1]) : null;
    // Stays 1 unless the four-word give form parses a number; with three words TryParse is never
    // reached.
    int amount = 1;
    if (words[0] == "rcon" && words.Length > 1)
    {
        // Substring(5) drops "rcon " so, for example, "rcon $givekit$ bob k" sends "$givekit$ bob
        // k".
        ConsoleSystem.Run(new ConsoleSystem.Option { FromRcon = true }, line.Substring(5));
    }
    else if (player != null && words[0] == "say" && words.Length > 2)
    {
        // Words from the third on are joined back and quoted, so "say bob /loadkit k" runs
        // chat.say "/loadkit k" on bob's connection.
        ConsoleSystem.Run(new ConsoleSystem.Option { Connection = new Connection { player = player } }, "chat.say \"" + string.Join(' ', words[2..]) + "\"");
    }
    else if (player != null && words[0] == "respawn" && words.Length == 2)
    {
        player.RespawnAt(new Vector3(), new Quaternion());
    }
    else if (player != null && words[0] == "give" && (words.Length == 3 || words.Length == 4 && int.TryParse(words[3], out amount))
        && ItemManager.CreateByName(words[2], amount, 0) is Item item)
    {
        // An unknown item name makes CreateByName return null, so the pattern fails and usage is
        // printed.
        item.MoveToContainer(player.inventory.containerMain, -1, true, false);
    }
    else if (player != null && words[0] == "inv" && words.Length == 2)
    {
        Console.WriteLine("belt: " + List(player.inventory.containerBelt) + " | main: " + List(player.inventory.containerMain) + " | wear: " + List(player.inventory.containerWear));
    }
    else
    {
        Console.WriteLine("usage: say <player> <text> | rcon <command> | respawn <player> | give <player> <item> [amount] | inv <player>");
    }
}

// Formats items as "shortname xamount", such as "wood x5, hoodie x1", or an empty string for an
// empty container.
static string List(ItemContainer container)
{
    return string.Join(", ", container.itemList.Select(i => i.info.shortname + " x" + i.amount));
}
