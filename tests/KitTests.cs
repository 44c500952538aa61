/*
 * xUnit tests that drive the patched server through chat and rcon commands and check inventories,
 * replies sent to players, and kit files. Server is a class fixture, so patching and startup
 * happen once and every test shares the two players, the static entity and file stores, and one
 * temporary working folder. Each test's constructor strips both inventories, deletes the kit
 * folder and points console output at a fresh writer, so assertions see only that test's lines.
 * ConsoleSystem.Run's own body always returns the line it printed, so a null result is read as the
 * mod having taken the command.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyKits;
using HarmonyLib;
using Network;
using UnityEngine;
using Xunit;

/// <summary>
/// Does the server's part once: patches the stand-in with the mod and starts up, in a temporary working
/// folder, with one admin and one player on the server.
/// </summary>
public class Server
{
    /// <summary>
    /// Holds only what patching and startup printed, captured before the players are added.
    /// </summary>
    public string StartupLog;
    public BasePlayer Admin = new BasePlayer { displayName = "admin", IsAdmin = true };
    public BasePlayer Bob = new BasePlayer { displayName = "bob" };

    public Server()
    {
        // Kit files are written under the relative HarmonyConfig path, so they land in this new
        // temporary folder.
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
        StringWriter log = new StringWriter();
        // Redirected before patching so the mod's startup message ends up in StartupLog.
        Console.SetOut(log);
        // Must come before StartupShared, or the prefix would not run and the loaded line would be
        // absent.
        new Harmony("HarmonyKits").PatchAll(typeof(main).Assembly);
        Bootstrap.StartupShared();
        StartupLog = log.ToString();
        BasePlayer.players.Add(Admin);
        BasePlayer.players.Add(Bob);
    }
}

/// <summary>
/// xUnit builds a new KitTests for each test but passes the same Server, so entity ids and stored
/// files keep growing across tests.
/// </summary>
public class KitTests : IClassFixture<Server>
{
    private Server server;
    private BasePlayer admin;
    private BasePlayer bob;
    private StringWriter output = new StringWriter();

    public KitTests(Server server)
    {
        this.server = server;
        admin = server.Admin;
        bob = server.Bob;
        // Strip only clears the item lists; entities created for earlier items stay registered.
        admin.inventory.Strip();
        bob.inventory.Strip();
        // Removes kits saved by earlier tests, for example an AutoKit that would otherwise change
        // what a respawn gives.
        if (Directory.Exists("HarmonyConfig"))
            Directory.Delete("HarmonyConfig", true);
        // Set after the fixture's own redirection, so output holds only this test's lines.
        Console.SetOut(output);
    }

    private static string Say(BasePlayer player, string text)
    {
        return ConsoleSystem.Run(new ConsoleSystem.Option { Connection = new Connection { player = player } }, "chat.say \"" + text + "\"");
    }

    private static string Rcon(string command)
    {
        return ConsoleSystem.Run(new ConsoleSystem.Option { FromRcon = true }, command);
    }

    /// <summary>
    /// The name must be in ItemManager.itemList, because CreateByName returns null otherwise; a
    /// full container refuses the move but the item is still returned.
    /// </summary>
    private static Item Give(ItemContainer container, string name, int amount = 1)
    {
        Item item = ItemManager.CreateByName(name, amount, 0);
        item.MoveToContainer(container, -1, true, false);
        return item;
    }

    private static string Items(ItemContainer container)
    {
        // Writes shortname and amount with no separator, so two five-wood items read
        // "wood5,wood5".
        return string.Join(",", container.itemList.Select(i => i.info.shortname + i.amount));
    }

    [Fact]
    public void StartupCreatesMainAndLogsLoaded()
    {
        Assert.NotNull(main.codebase);
        Assert.StartsWith("[Harmony] Loaded: HarmonyKits ", server.StartupLog);
        Assert.Contains(" by bralavia", server.StartupLog);
    }

    [Fact]
    public void SaveKitWritesTheAdminsInventory()
    {
        Give(admin.inventory.containerBelt, "wood", 5);
        Give(admin.inventory.containerWear, "hoodie");
        // The reply goes to the admin as a chat message rather than through Run's return value.
        Assert.Null(Say(admin, "/savekit k"));
        Assert.Equal("[to admin] Saved kit at k.xml", output.ToString().Trim());
        string xml = File.ReadAllText(Path.Combine("HarmonyConfig", "Kits", "k.xml"));
        Assert.Contains("<ItemName>wood</ItemName>", xml);
        Assert.Contains("<ItemName>hoodie</ItemName>", xml);
    }

    [Fact]
    public void LoadKitAddsToWhatTheAdminCarries()
    {
        Give(admin.inventory.containerMain, "wood", 5);
        Say(admin, "/savekit k");
        Assert.Null(Say(admin, "/loadkit k"));
        // Loading adds to what is carried: the five wood already held stay and the kit adds a
        // second item, since MoveToContainer never stacks.
        Assert.Equal("wood5,wood5", Items(admin.inventory.containerMain));
        Assert.Contains("[to admin] Applied Kit k", output.ToString());
    }

    [Fact]
    public void CopyKitSavesThePlayersInventoryAndRepliesToThem()
    {
        Give(bob.inventory.containerMain, "wood", 3);
        Assert.Null(Say(admin, "/copykit bob k"));
        // The confirmation goes to the copied player, not to the admin who asked.
        Assert.Equal("[to bob] Saved kit at k.xml", output.ToString().Trim());
        Assert.Contains("<ItemName>wood</ItemName>", File.ReadAllText(Path.Combine("HarmonyConfig", "Kits", "k.xml")));
    }

    [Fact]
    public void ClearKitStripsThePlayerNamedOrTheAdmin()
    {
        Give(admin.inventory.containerMain, "wood");
        Give(bob.inventory.containerBelt, "wood");
        Assert.Null(Say(admin, "/clearkit bob"));
        Assert.Equal("", Items(bob.inventory.containerBelt));
        Assert.Equal("wood1", Items(admin.inventory.containerMain));
        // With no name given, clearkit strips the admin who sent it.
        Assert.Null(Say(admin, "/clearkit"));
        Assert.Equal("", Items(admin.inventory.containerMain));
    }

    [Fact]
    public void GiveKitFromRconIsSwallowed()
    {
        Give(admin.inventory.containerMain, "wood", 2);
        Say(admin, "/savekit k");
        // Emptied so that only output produced by the rcon command is checked.
        output.GetStringBuilder().Clear();
        // A non-null value proves the mod resets LastError; Run's own path would have set it to an
        // unknown-command message instead.
        ConsoleSystem.LastError = "earlier";
        Assert.Null(Rcon("$givekit$ bob k"));
        Assert.Null(ConsoleSystem.LastError);
        Assert.Equal("wood2", Items(bob.inventory.containerMain));
        // The rcon give sends no chat message to anyone.
        Assert.DoesNotContain("[to", output.ToString());
    }

    [Fact]
    public void RespawnGivesAutoKitOnlyWhenItExists()
    {
        Give(bob.inventory.containerMain, "wood");
        // No AutoKit file exists yet, so bob keeps his wood.
        bob.RespawnAt(new Vector3(), new Quaternion());
        Assert.Equal("wood1", Items(bob.inventory.containerMain));
        Give(admin.inventory.containerWear, "hoodie");
        Say(admin, "/savekit AutoKit");
        // Once AutoKit is saved, a respawn replaces bob's items: main is emptied and the hoodie is
        // worn.
        bob.RespawnAt(new Vector3(), new Quaternion());
        Assert.Equal("", Items(bob.inventory.containerMain));
        Assert.Equal("hoodie1", Items(bob.inventory.containerWear));
    }

    [Fact]
    public void EverythingElsePassesToTheGame()
    {
        Give(admin.inventory.containerMain, "wood");
        Say(admin, "/savekit k");
        // A non-admin's kit command reaches the game as plain chat, and nothing is given.
        Assert.Equal("[chat] bob: /loadkit k", Say(bob, "/loadkit k"));
        Assert.Equal("", Items(bob.inventory.containerMain));
        Assert.Equal("[chat] admin: hello", Say(admin, "hello"));
        Assert.Equal("Unknown command: status", Rcon("status"));
        // Too few words make the hook throw, so the command reaches the game.
        Assert.Equal("Unknown command: $givekit$ bob", Rcon("$givekit$ bob"));
        Assert.Equal("Unknown command: $givekit$ bob", ConsoleSystem.LastError);
    }

    [Fact]
    public void KitKeepsEveryKindOfItem()
    {
        // The rifle definition has three slots, so the item gets a contents container that can
        // hold the silencer.
        Item rifle = Give(admin.inventory.containerBelt, "rifle");
        Give(rifle.contents, "silencer");
        BaseProjectile gun = (BaseProjectile)rifle.GetHeldEntity();
        gun.primaryMagazine.contents = 25;
        gun.primaryMagazine.ammoType = ItemManager.FindItemDefinition("ammo.rifle.hv");
        ((Chainsaw)Give(admin.inventory.containerBelt, "chainsaw").GetHeldEntity()).ammo = 40;
        // The photo's entity was made and registered when the item was created, so it is found by
        // instanceData.subEntity.
        Item photo = Give(admin.inventory.containerMain, "photo");
        ((PhotoEntity)BaseNetworkable.serverEntities.Find(photo.instanceData.subEntity)).SetImageData(7, new byte[] { 1, 2, 3 });
        Item cassette = Give(admin.inventory.containerMain, "cassette");
        Cassette tape = (Cassette)BaseNetworkable.serverEntities.Find(cassette.instanceData.subEntity);
        // The audio is stored under this tape's network id, and the returned CRC becomes its
        // AudioId.
        tape.SetAudioId(FileStorage.server.Store(new byte[] { 4, 5 }, FileStorage.Type.ogg, tape.net.ID), 9);
        // A nonzero blueprintTarget makes the item a blueprint.
        Give(admin.inventory.containerMain, "blueprintbase").blueprintTarget = 3;
        Item hoodie = Give(admin.inventory.containerWear, "hoodie");
        hoodie.skin = 42;
        hoodie.text = "mine";
        hoodie.condition = 50;

        // Saving, clearing and loading back should rebuild each item with its state.
        Say(admin, "/savekit all");
        Say(admin, "/clearkit");
        Say(admin, "/loadkit all");

        // Items come back in their saved order within each container.
        Assert.Equal("rifle1,chainsaw1", Items(admin.inventory.containerBelt));
        rifle = admin.inventory.containerBelt.itemList[0];
        Assert.Equal("silencer1", Items(rifle.contents));
        gun = (BaseProjectile)rifle.GetHeldEntity();
        Assert.Equal(25, gun.primaryMagazine.contents);
        Assert.Equal("ammo.rifle.hv", gun.primaryMagazine.ammoType.shortname);
        Assert.Equal(40, ((Chainsaw)admin.inventory.containerBelt.itemList[1].GetHeldEntity()).ammo);
        PhotoEntity newPhoto = (PhotoEntity)BaseNetworkable.serverEntities.Find(admin.inventory.containerMain.itemList[0].instanceData.subEntity);
        Assert.Equal(7uL, newPhoto.PhotographerSteamId);
        // The image must be found under the new photo entity's id, so loading has to store the
        // bytes again for that entity.
        Assert.Equal(new byte[] { 1, 2, 3 }, FileStorage.server.Get(newPhoto.ImageCrc, FileStorage.Type.png, newPhoto.net.ID));
        Cassette newTape = (Cassette)BaseNetworkable.serverEntities.Find(admin.inventory.containerMain.itemList[1].instanceData.subEntity);
        // The loaded tape is a new entity, yet its audio must be readable under its own id.
        Assert.NotEqual(tape.net.ID, newTape.net.ID);
        Assert.Equal(9uL, newTape.CreatorSteamId);
        Assert.Equal(new byte[] { 4, 5 }, FileStorage.server.Get(newTape.AudioId, FileStorage.Type.ogg, newTape.net.ID));
        Assert.Equal(3, admin.inventory.containerMain.itemList[2].blueprintTarget);
        hoodie = admin.inventory.containerWear.itemList[0];
        Assert.Equal((42uL, "mine", 50f), (hoodie.skin, hoodie.text, hoodie.condition));
    }

    [Fact]
    public void WrongWordCountsAreRejected()
    {
        Say(admin, "/savekit");
        Say(admin, "/loadkit");
        Say(admin, "/copykit bob");
        Assert.Equal(new[] { "Invalid /savekit args", "Invalid /loadkit args", "Invalid /copykit args" },
            output.ToString().Replace("[to admin] ", "").Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
        // A rejected command writes nothing, so the kit folder is never even created.
        Assert.False(Directory.Exists("HarmonyConfig"));
    }

    [Fact]
    public void UnknownPlayersAndMissingKitsAreReported()
    {
        Give(admin.inventory.containerMain, "wood");
        Say(admin, "/copykit nobody k");
        Say(admin, "/clearkit nobody");
        Say(admin, "/loadkit nope");
        Assert.Equal(new[] { "Couldn't find player nobody", "Couldn't find player nobody", "Kit nope doesnt exsist!" },
            output.ToString().Replace("[to admin] ", "").Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
        // Failed lookups leave the admin's inventory untouched.
        Assert.Equal("wood1", Items(admin.inventory.containerMain));
    }

    [Fact]
    public void BrokenKitFilesGiveOnlyWhatTheyCan()
    {
        Give(admin.inventory.containerMain, "wood");
        Give(admin.inventory.containerMain, "hoodie");
        Say(admin, "/savekit k");
        string path = Path.Combine("HarmonyConfig", "Kits", "k.xml");
        // Renames one saved item to a name ItemManager does not know.
        File.WriteAllText(path, File.ReadAllText(path).Replace("<ItemName>hoodie<", "<ItemName>nosuchitem<"));
        File.WriteAllText(Path.Combine("HarmonyConfig", "Kits", "bad.xml"), "not xml");
        Say(admin, "/clearkit");
        Say(admin, "/loadkit bad");
        Assert.Contains("Failed to Deserilise bad", output.ToString());
        // A file that cannot be read as a kit gives nothing.
        Assert.Equal("", Items(admin.inventory.containerMain));
        Say(admin, "/loadkit k");
        // The unknown item is skipped while the rest of the kit is still given.
        Assert.Equal("wood1", Items(admin.inventory.containerMain));
    }

    [Fact]
    public void GunWithoutAmmoTypeIsLeftOutOfSavedKit()
    {
        ((BaseProjectile)Give(admin.inventory.containerMain, "rifle").GetHeldEntity()).primaryMagazine.ammoType = null;
        Give(admin.inventory.containerMain, "wood");
        Say(admin, "/savekit k");
        string xml = File.ReadAllText(Path.Combine("HarmonyConfig", "Kits", "k.xml"));
        // A gun whose magazine has no ammo type is left out, while the other items are still
        // saved.
        Assert.DoesNotContain("rifle", xml);
        Assert.Contains("<ItemName>wood</ItemName>", xml);
    }
}
