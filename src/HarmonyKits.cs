/*
 * Gives players saved inventory kits stored as XML files, driven by three Harmony patches on
 * server startup, player respawn and console command dispatch. Startup puts the shared main
 * instance into the static codebase field, and the respawn and console patches both call through
 * it, so that patch has to run first. Saving walks the belt, main and wear containers, turns each
 * item into an ItemDetails with ProcessItem and writes one KitProfile as XML under
 * HarmonyConfig/Kits. Loading reads that file back and rebuilds each entry with CreateItem. Photo
 * and cassette items carry their image or audio as base64 inside the Data string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using HarmonyLib;
using Network;
using UnityEngine;

namespace HarmonyKits
{
    [HarmonyPatch(typeof(Bootstrap), "StartupShared")]
    internal class Bootstrap_StartupShared
    {
        [HarmonyPrefix]
        private static bool Prefix()
        {
            // Creates the one instance that every other patch reaches through main.codebase.
            main.codebase = new main();
            Debug.LogWarning($"[Harmony] Loaded: HarmonyKits {System.Reflection.Assembly.GetExecutingAssembly().GetName().Version} by bralavia");
            // Returning true lets the original StartupShared run after this prefix.
            return true;
        }
    }

    /// <summary>
    /// Targets only the RespawnAt overload that takes a position and a rotation; the postfix runs
    /// after the respawn has finished.
    /// </summary>
    [HarmonyPatch(typeof(BasePlayer), "RespawnAt", new Type[] { typeof(Vector3), typeof(Quaternion) })]
    class BasePlayer_RespawnAt
    {
        [HarmonyPostfix]
        static void Postfix(BasePlayer __instance)
        {
            // Auto-kit is on only while HarmonyConfig/Kits/AutoKit.xml exists; without the file,
            // respawned players keep what the original method gave them.
            if (File.Exists("HarmonyConfig" + Path.DirectorySeparatorChar + "Kits" + Path.DirectorySeparatorChar + "AutoKit.xml"))
            {
                    // Stripping first makes the kit replace the default respawn items instead of
                    // adding to them; console=true keeps LoadKit from sending chat messages.
                    __instance.inventory.Strip();
                    main.codebase.LoadKit(__instance, "AutoKit", true);
            }
        }
    }
    [HarmonyPatch(typeof(ConsoleSystem), "Run", new Type[] { typeof(ConsoleSystem.Option), typeof(string), typeof(object[])})]
    class ConsoleSystem_Run
    {
        [HarmonyPrefix]
        static bool Prefix(ConsoleSystem.Option options, string strCommand, params object[] args)
        {
            // Any exception from CommandHook is swallowed and falls through to return true, so the
            // original Run still executes the command.
            try
            {
                // A false result skips the original Run, which is how handled commands are
                // consumed.
                return main.codebase.CommandHook(options, strCommand, args);
            }
            catch { }
            return true;
        }
    }
}
namespace HarmonyKits
{
    /// <summary>
    /// One item held in another item's contents, kept only as a shortname and an amount.
    /// </summary>
    public class ItemModz
    {
        public string ItemName = "";
        public int ItemAmount = 1;
    }
    /// <summary>
    /// Snapshot of one item, filled by ProcessItem and read back by CreateItem; its fields are
    /// public so XmlSerializer writes each of them.
    /// </summary>
    public class ItemDetails
    {
        public bool ItemBluePrint = false;
        public int ItemBluePrintTarget = 0;
        public string ItemName = "";
        public List<ItemModz> ItemMods = new List<ItemModz>();
        public string ItemText = "";
        public ulong ItemSkin = 0;
        public float ItemConditon;
        public int ItemQuanity;
        /// <summary>
        /// Zero means CreateItem leaves the magazine or fuel as the new item has it.
        /// </summary>
        public int ItemAmmoAmount = 0;
        public string ItemAmmoType = "";
        /// <summary>
        /// Either empty, or a sender id followed by &lt;IDATA&gt; or &lt;SDATA&gt; and the base64
        /// file bytes, as built by GetExtraItemData.
        /// </summary>
        public string Data = "";
    }
    /// <summary>
    /// Root element of a kit file; the three lists mirror the player's containers, in each
    /// container's itemList order.
    /// </summary>
    public class KitProfile
    {
        public List<ItemDetails> Belt = new List<ItemDetails>();
        public List<ItemDetails> Main = new List<ItemDetails>();
        public List<ItemDetails> Wear = new List<ItemDetails>();
    }
    public class main
    {
        public static main codebase;
        //--- CHAT/ConsoleMessages -----///
        public bool CommandHook(ConsoleSystem.Option options, string strCommand, params object[] args)
        {
            // Only RCON can use this form, "$givekit$ <player> <kit>", split on spaces so index 1
            // is the player lookup and index 2 the kit name.
            if (options.FromRcon && strCommand.StartsWith("$givekit$")) //Console
            {
                string[] ArgList = strCommand.Split(' ');
                Debug.Log(ArgList.Length);
                BasePlayer player = BasePlayer.Find(ArgList[1]);
                if (player != null)
                {
                    LoadKit(player, ArgList[2], true);
                }
                // Clearing LastError and returning false stops the original Run from handling the
                // unknown command; if no player is found, nothing is given.
                ConsoleSystem.LastError = null;
                return false;
            }

            BasePlayer basePlayer = options.Connection.player as BasePlayer;
            // Quotes are stripped so chat.say "/loadkit pvp" becomes chat.say /loadkit pvp before
            // any matching.
            strCommand = strCommand.Replace("\"", "");
            // Only admin chat is handled here; every other command and non-admin chat returns true
            // and runs normally.
            if (basePlayer != null && basePlayer.IsAdmin && strCommand.StartsWith("chat.say")) //Chat
            {
                // For example "chat.say /savekit pvp" becomes "/savekit pvp", which splits into
                // ["/savekit", "pvp"].
                string message = strCommand.Replace("chat.say ", "");
                if (message.StartsWith("/savekit"))
                {
                    string[] ArgList = message.Split(' ');
                    // Exactly two parts are needed, so a kit name containing a space is rejected.
                    if (ArgList != null && ArgList.Length == 2)
                    {
                        SaveKit(basePlayer, ArgList[1]);
                    }
                    else
                    {
                        basePlayer.ChatMessage("Invalid /savekit args");
                    }
                    return false;
                }
                else if (message.StartsWith("/copykit"))
                {
                    string[] ArgList = message.Split(' ');
                    // "/copykit <player> <kit>" saves the target's inventory; SaveKit sends its
                    // confirmation to the target, not to the admin.
                    if (ArgList != null && ArgList.Length == 3)
                    {
                        BasePlayer target = BasePlayer.Find(ArgList[1]);
                        if (target != null)
                            SaveKit(target, ArgList[2]);
                        else
                            basePlayer.ChatMessage("Couldn't find player " + ArgList[1]);
                    }
                    else
                    {
                        basePlayer.ChatMessage("Invalid /copykit args");
                    }
                    return false;
                }
                else if (message.StartsWith("/clearkit"))
                {
                    string[] ArgList = message.Split(' ');
                    // With a player name the target is stripped; with any other count of parts,
                    // including none, the admin's own inventory is stripped.
                    if (ArgList != null && ArgList.Length == 2)
                    {
                        BasePlayer target = BasePlayer.Find(ArgList[1]);
                        if (target != null)
                            target.inventory.Strip();
                        else
                            basePlayer.ChatMessage("Couldn't find player " + ArgList[1]);
                    }
                    else
                    {
                        basePlayer.inventory.Strip();
                    }
                    return false;
                }
                else if (message.StartsWith("/loadkit"))
                {
                    string[] ArgList = message.Split(' ');
                    if (ArgList != null && ArgList.Length == 2)
                    {
                        // LoadKit does not strip first, so kit items are added to what the admin
                        // already carries; console is false, so result messages go to chat.
                        LoadKit(basePlayer, ArgList[1]);
                    }
                    else
                    {
                        basePlayer.ChatMessage("Invalid /loadkit args");
                    }
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Returns an empty string for null items, items without a sub-entity, or sub-entities that
        /// are neither photos nor cassettes.
        /// </summary>
        public string GetExtraItemData(Item item)
        {
            if (item == null)
                return "";
            string data = "";
            // A subEntity of 0 means the item has no attached entity.
            if (item.instanceData != null && item.instanceData.subEntity != 0)
            {
                var subEnt = BaseNetworkable.serverEntities.Find(item.instanceData.subEntity);
                if (subEnt != null)
                {
                    if (subEnt is PhotoEntity entity)
                    {
                        var file = FileStorage.server.Get(entity.ImageCrc, FileStorage.Type.png, entity.net.ID);
                        if (file != null)
                        {
                            // Layout is "<photographer id><IDATA><base64 png>", which CreateItem
                            // splits on the same marker.
                            data = entity.PhotographerSteamId.ToString() + "<IDATA>" + Convert.ToBase64String(file);
                        }
                    }
                    if (subEnt is Cassette tape)
                    {
                        var file = FileStorage.server.Get(tape.AudioId, FileStorage.Type.ogg, tape.net.ID);
                        if (file != null)
                        {
                            data = tape.CreatorSteamId.ToString() + "<SDATA>" + Convert.ToBase64String(file);

                        }
                    }
                }
            }
            return data;
        }

        /// <summary>
        /// Builds one item by shortname, amount and skin and puts it into the given container; an
        /// unknown shortname makes CreateByName return null and the entry is skipped without
        /// notice.
        /// </summary>
        public void CreateItem(BasePlayer npc, ItemDetails itemdetails, ItemContainer container)
        {
            if (npc == null || itemdetails == null)
                return;
            Item item = ItemManager.CreateByName(itemdetails.ItemName, itemdetails.ItemQuanity, itemdetails.ItemSkin);
            if (item == null)
                return;
            item.condition = itemdetails.ItemConditon;
            item.text = itemdetails.ItemText;
            if (itemdetails.ItemBluePrint)
                item.blueprintTarget = itemdetails.ItemBluePrintTarget;
            if (itemdetails.ItemMods != null && itemdetails.ItemMods.Count != 0)
            {
                foreach (var Mod in itemdetails.ItemMods)
                {
                    // Contents items are recreated with the default skin; if MoveToContainer
                    // refuses one, it is appended to the contents list directly.
                    Item modItem = ItemManager.CreateByName(Mod.ItemName, Mod.ItemAmount, 0UL);
                    if (modItem != null && !modItem.MoveToContainer(item.contents, -1, true, false))
                    {
                        item.contents.itemList.Add(modItem);
                    }
                }
            }
            // A newly created photo or cassette item already has its own sub-entity, which
            // receives the saved image or audio here.
            if (item.instanceData != null)
            {
                var subEnt = BaseNetworkable.serverEntities.Find(item.instanceData.subEntity);
                if (subEnt != null)
                {
                    if (subEnt is PhotoEntity entity && itemdetails.Data.Contains("<IDATA>"))
                    {
                        // RemoveEmptyEntries plus the length check means the data is used only
                        // when both the id and the file part are present.
                        string[] FileData = itemdetails.Data.Split(new string[] { "<IDATA>" }, StringSplitOptions.RemoveEmptyEntries);
                        if (FileData.Length == 2)
                        {
                            if (ulong.TryParse(FileData[0], out ulong PhotographerSteamId)) //UserID
                            {
                                entity.SetImageData(PhotographerSteamId, Convert.FromBase64String(FileData[1]));
                            }
                        }
                    }
                    if (subEnt is Cassette tape && itemdetails.Data.Contains("<SDATA>"))
                    {
                        string[] FileData = itemdetails.Data.Split(new string[] { "<SDATA>" }, StringSplitOptions.RemoveEmptyEntries);
                        if (FileData.Length == 2)
                        {
                            if (ulong.TryParse(FileData[0], out ulong CreatorSteamId)) //UserID
                            {
                                tape.CreatorSteamId = CreatorSteamId;
                                // The audio bytes are stored again under this tape's network id,
                                // and the id returned by Store is what the tape plays.
                                tape.SetAudioId(FileStorage.server.Store(Convert.FromBase64String(FileData[1]), FileStorage.Type.ogg, tape.net.ID), CreatorSteamId);
                            }
                        }
                    }
                }
            }
            // If no free slot accepts the item, it is appended to the container's itemList anyway,
            // so kit items are not dropped.
            if (!item.MoveToContainer(container, -1, false, false))
            {
                container.itemList.Add(item);
            }

            // Ammo is restored after placement and only for projectile weapons or chainsaws; other
            // held entities ignore it.
            if (itemdetails.ItemAmmoAmount != 0)
            {
                var entity = item.GetHeldEntity();
                if (entity != null)
                {
                    BaseProjectile baseProjectile = entity as BaseProjectile;
                    if (baseProjectile != null)
                    {
                        baseProjectile.primaryMagazine.contents = itemdetails.ItemAmmoAmount;
                        // The ammo type is looked up by the saved shortname; a chainsaw entry has
                        // no type saved, so only its ammo count is applied.
                        baseProjectile.primaryMagazine.ammoType = ItemManager.FindItemDefinition(itemdetails.ItemAmmoType);
                        baseProjectile.SendNetworkUpdateImmediate();
                    }
                    Chainsaw chainsaw = entity as Chainsaw;
                    if (chainsaw != null)
                    {
                        chainsaw.ammo = itemdetails.ItemAmmoAmount;
                        chainsaw.SendNetworkUpdateImmediate();
                    }
                }
            }
        }
        /// <summary>
        /// Reads HarmonyConfig/Kits/&lt;KitName&gt;.xml relative to the working directory and gives
        /// belt, main and wear entries in that order; the inventory is not cleared here.
        /// </summary>
        public void LoadKit(BasePlayer player, string KitName, bool console = false)
        {
            if (File.Exists("HarmonyConfig" + Path.DirectorySeparatorChar + "Kits" + Path.DirectorySeparatorChar + KitName + ".xml"))
            {
                // DeSerilisePlugin returns null when the XML cannot be parsed, which is caught
                // just below.
                KitProfile profile = DeSerilisePlugin<KitProfile>(File.ReadAllBytes("HarmonyConfig" + Path.DirectorySeparatorChar + "Kits" + Path.DirectorySeparatorChar + KitName + ".xml"));
                if (profile == null)
                {
                    Debug.LogError("Failed to Deserilise " + KitName);
                    return;
                }

                //Give Belt
                foreach (var t in profile.Belt)
                {
                    CreateItem(player, t, player.inventory.containerBelt);
                }
                //Give Items
                foreach (var t in profile.Main)
                {
                    CreateItem(player, t, player.inventory.containerMain);
                }
                //Give Wear
                foreach (var t in profile.Wear)
                {
                    CreateItem(player, t, player.inventory.containerWear);
                }
                // The confirmation goes only to real players and only on the chat path.
                if (!player.IsNpc && !console)
                {
                    player.ChatMessage("Applied Kit " + KitName);
                }
            }
            else
            {
                // For a missing kit, console calls for NPCs log an error, console calls for
                // players stay silent, and chat calls tell the player.
                if (player.IsNpc && console)
                {
                    Debug.LogError("Kit " + KitName + " doesnt exsist!");
                    return;
                }

                if (!console)
                {
                    player.ChatMessage("Kit " + KitName + " doesnt exsist!");
                }
            }

        }
        /// <summary>
        /// Each item is processed in its own try, so one failing item is left out while the rest
        /// are saved; the outer catch reports directory or write failures.
        /// </summary>
        public void SaveKit(BasePlayer player, string KitName)
        {
            try
            {
                KitProfile profile = new KitProfile();
                foreach (Item item in player.inventory.containerBelt.itemList) //Inventory
                {
                    try
                    {
                        profile.Belt.Add(ProcessItem(item));
                    }
                    catch { }
                }
                foreach (Item item in player.inventory.containerMain.itemList) //Inventory
                {
                    try
                    {
                        profile.Main.Add(ProcessItem(item));
                    }
                    catch { }
                }
                foreach (Item item in player.inventory.containerWear.itemList) //Inventory
                {
                    try
                    {
                        profile.Wear.Add(ProcessItem(item));
                    }
                    catch { }
                }
                //Save Profile
                if (!Directory.Exists("HarmonyConfig" + Path.DirectorySeparatorChar + "Kits"))
                {
                    // CreateDirectory also creates the HarmonyConfig parent when it is missing.
                    Directory.CreateDirectory("HarmonyConfig" + Path.DirectorySeparatorChar + "Kits");
                }
                if (!Directory.Exists("HarmonyConfig"))
                {
                    Directory.CreateDirectory("HarmonyConfig");
                }
                // An existing kit with the same name is overwritten; if SerilisePlugin returns
                // null, WriteAllBytes throws and the player is told the save failed.
                File.WriteAllBytes("HarmonyConfig" + Path.DirectorySeparatorChar + "Kits" + Path.DirectorySeparatorChar + KitName + ".xml", SerilisePlugin(profile));
                player.ChatMessage("Saved kit at " + KitName + ".xml");
            }
            catch
            {
                player.ChatMessage("Fault Saving Kit");
            }

        }
        /// <summary>
        /// Copies one live item into an ItemDetails; items inside it are flattened to shortname and
        /// amount, so their own skin, condition and contents are not kept.
        /// </summary>
        public ItemDetails ProcessItem (Item item)
        {
            ItemDetails itemDetails = new ItemDetails();
            itemDetails.ItemName = item.info.shortname;
            if (item.contents != null && item.contents.itemList != null && item.contents.itemList.Count != 0)
            {
                foreach (var Mod in item.contents.itemList)
                {
                    ItemModz itemMod = new ItemModz();
                    itemMod.ItemName = Mod.info.shortname;
                    itemMod.ItemAmount = Mod.amount;
                    itemDetails.ItemMods.Add(itemMod);
                }
            }
            if (item.IsBlueprint())
            {
                itemDetails.ItemBluePrint = true;
                itemDetails.ItemBluePrintTarget = item.blueprintTarget;
            }
            if (item.GetHeldEntity() != null)
            {
                var entity = item.GetHeldEntity();
                if (entity != null)
                {
                    BaseProjectile baseProjectile = entity as BaseProjectile;
                    if (baseProjectile != null)
                    {
                        itemDetails.ItemAmmoAmount = baseProjectile.primaryMagazine.contents;
                        // The magazine's ammo definition is saved by shortname so CreateItem can
                        // find it again with FindItemDefinition.
                        itemDetails.ItemAmmoType = baseProjectile.primaryMagazine.ammoType.shortname;
                    }
                    Chainsaw chainsaw = entity as Chainsaw;
                    if (chainsaw != null)
                    {
                        // A chainsaw keeps only its ammo count; ItemAmmoType stays empty.
                        itemDetails.ItemAmmoAmount = chainsaw.ammo;
                    }
                }
            }
            itemDetails.ItemText = item.text;
            itemDetails.ItemSkin = item.skin;
            itemDetails.ItemConditon = item.condition;
            itemDetails.ItemQuanity = item.amount;
            // Photo or cassette file bytes travel inside Data as base64.
            itemDetails.Data = GetExtraItemData(item);
            return itemDetails;
        }
        /// <summary>
        /// Returns null for a null value or when serialization throws; the exception is written to
        /// the log.
        /// </summary>
        public byte[] SerilisePlugin<T>(T value)
        {
            if (value == null)
                return null;
            byte[] result;
            try
            {
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));
                    xmlSerializer.Serialize(memoryStream, value);
                    result = memoryStream.ToArray();
                }
            }
            catch (Exception ex)
            {
                Debug.Log(ex.Message + "\n" + ex.StackTrace);
                result = null;
            }
            return result;
        }
        /// <summary>
        /// Returns default(T), which is null for KitProfile, when the bytes are null or are not
        /// valid XML for T; the exception is logged.
        /// </summary>
        public T DeSerilisePlugin<T>(byte[] bytes)
        {
            T result;
            try
            {
                using (MemoryStream memoryStream = new MemoryStream(bytes))
                {
                    XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));
                    result = (T)xmlSerializer.Deserialize(memoryStream);
                }
            }
            catch (Exception ex)
            {
                Debug.Log(ex.Message + " " + ex.StackTrace);
                result = default(T);
            }
            return result;
        }
    }
}
