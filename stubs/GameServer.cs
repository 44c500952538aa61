// Stand-in for the dedicated game server that loads HarmonyKits. The real server is a host program that is
// not rebuilt here: these are only the server's types that the mod and the start program call, kept plain and
// in memory, so that each kit job can run and its results be seen.
using System;
using System.Collections.Generic;
using System.IO.Hashing;
using System.Runtime.CompilerServices;
using Network;
using UnityEngine;

public class Bootstrap
{
    // The server's startup; the mod patches a prefix in front of it. NoInlining keeps calls going through
    // the patched method.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void StartupShared()
    {
        Debug.Log("Server started");
    }
}

public class ConsoleSystem
{
    public static string LastError;

    public class Option
    {
        public bool FromRcon;
        public Connection Connection;
    }

    /// <summary>
    /// The game's own handling of a command that no patch swallowed: chat is shown with the speaker's
    /// name, any other command is unknown here. Returns the line printed.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string Run(Option options, string strCommand, params object[] args)
    {
        if (strCommand.StartsWith("chat.say "))
        {
            BasePlayer player = options.Connection?.player as BasePlayer;
            string line = "[chat] " + player?.displayName + ": " + strCommand.Substring(9).Trim('"');
            Debug.Log(line);
            return line;
        }
        LastError = "Unknown command: " + strCommand;
        Debug.LogError(LastError);
        return LastError;
    }
}

public class BaseNetworkable
{
    public static EntityList serverEntities = new EntityList();
    private static uint lastId;
    public Networkable net;

    // Every entity gets a unique network id and is registered, so serverEntities.Find(net.ID) finds it.
    public BaseNetworkable()
    {
        net = new Networkable { ID = ++lastId };
        serverEntities.entities[net.ID] = this;
    }

    // There are no clients to update in the stand-in.
    public void SendNetworkUpdateImmediate()
    {
    }
}

public class EntityList
{
    public Dictionary<uint, BaseNetworkable> entities = new Dictionary<uint, BaseNetworkable>();

    public BaseNetworkable Find(uint id)
    {
        entities.TryGetValue(id, out BaseNetworkable entity);
        return entity;
    }
}

public class BasePlayer : BaseNetworkable
{
    public static List<BasePlayer> players = new List<BasePlayer>();
    public string displayName;
    public bool IsAdmin;
    public bool IsNpc;
    public PlayerInventory inventory = new PlayerInventory();

    public static BasePlayer Find(string name)
    {
        return players.Find(p => p.displayName == name);
    }

    public void ChatMessage(string msg)
    {
        Debug.Log("[to " + displayName + "] " + msg);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RespawnAt(Vector3 position, Quaternion rotation)
    {
        Debug.Log(displayName + " respawned");
    }
}

public class PlayerInventory
{
    public ItemContainer containerBelt = new ItemContainer(6);
    public ItemContainer containerMain = new ItemContainer(24);
    public ItemContainer containerWear = new ItemContainer(7);

    public void Strip()
    {
        containerBelt.itemList.Clear();
        containerMain.itemList.Clear();
        containerWear.itemList.Clear();
    }
}

public class ItemContainer
{
    public List<Item> itemList = new List<Item>();
    public int capacity;

    public ItemContainer(int capacity)
    {
        this.capacity = capacity;
    }
}

public class Item
{
    public class InstanceData
    {
        public uint subEntity;
    }

    public ItemDefinition info;
    public int amount;
    public ulong skin;
    public float condition;
    public string text;
    public ItemContainer contents;
    public InstanceData instanceData;
    public BaseNetworkable heldEntity;
    public ItemContainer parent;
    // The id of the item a blueprint teaches; 0 for an item that is no blueprint.
    public int blueprintTarget;

    public bool IsBlueprint()
    {
        return blueprintTarget != 0;
    }

    public BaseNetworkable GetHeldEntity()
    {
        return heldEntity;
    }

    // Takes the item out of its old container; refuses when the target is full. Items do not stack here.
    public bool MoveToContainer(ItemContainer container, int slot, bool allowStack, bool ignoreStackLimit)
    {
        if (container.itemList.Count >= container.capacity)
            return false;
        parent?.itemList.Remove(this);
        parent = container;
        container.itemList.Add(this);
        return true;
    }
}

public class ItemDefinition
{
    public string shortname;
    // What a new item of this kind is created with: attachment slots, a held entity, a sub-entity.
    public int slots;
    public Func<BaseNetworkable> heldEntity;
    public Func<BaseNetworkable> subEntity;
}

public static class ItemManager
{
    // One item of each kind that the mod treats apart.
    public static List<ItemDefinition> itemList = new List<ItemDefinition>
    {
        new ItemDefinition { shortname = "rifle", slots = 3, heldEntity = () => new BaseProjectile { primaryMagazine = { ammoType = FindItemDefinition("ammo.rifle") } } },
        new ItemDefinition { shortname = "ammo.rifle" },
        new ItemDefinition { shortname = "ammo.rifle.hv" },
        new ItemDefinition { shortname = "silencer" },
        new ItemDefinition { shortname = "chainsaw", heldEntity = () => new Chainsaw() },
        new ItemDefinition { shortname = "photo", subEntity = () => new PhotoEntity() },
        new ItemDefinition { shortname = "cassette", subEntity = () => new Cassette() },
        new ItemDefinition { shortname = "hoodie" },
        new ItemDefinition { shortname = "wood" },
        new ItemDefinition { shortname = "blueprintbase" },
    };

    public static ItemDefinition FindItemDefinition(string shortname)
    {
        return itemList.Find(d => d.shortname == shortname);
    }

    public static Item CreateByName(string name, int amount, ulong skin)
    {
        ItemDefinition info = FindItemDefinition(name);
        if (info == null)
            return null;
        Item item = new Item { info = info, amount = amount, skin = skin, heldEntity = info.heldEntity?.Invoke() };
        if (info.slots != 0)
            item.contents = new ItemContainer(info.slots);
        if (info.subEntity != null)
            item.instanceData = new Item.InstanceData { subEntity = info.subEntity().net.ID };
        return item;
    }
}

public class BaseProjectile : BaseNetworkable
{
    public class Magazine
    {
        public int contents;
        public ItemDefinition ammoType;
    }

    public Magazine primaryMagazine = new Magazine();
}

public class Chainsaw : BaseNetworkable
{
    public int ammo;
}

public class PhotoEntity : BaseNetworkable
{
    public uint ImageCrc;
    public ulong PhotographerSteamId;

    public void SetImageData(ulong steamId, byte[] data)
    {
        PhotographerSteamId = steamId;
        ImageCrc = FileStorage.server.Store(data, FileStorage.Type.png, net.ID);
    }
}

public class Cassette : BaseNetworkable
{
    public uint AudioId;
    public ulong CreatorSteamId;

    public void SetAudioId(uint id, ulong userId)
    {
        AudioId = id;
        CreatorSteamId = userId;
    }
}

public class FileStorage
{
    public enum Type
    {
        png,
        ogg
    }

    public static FileStorage server = new FileStorage();
    private Dictionary<(uint, Type, uint), byte[]> files = new Dictionary<(uint, Type, uint), byte[]>();

    // Keeps the bytes in memory under their CRC-32, their type and the entity they belong to.
    public uint Store(byte[] data, Type type, uint entityId)
    {
        uint crc = Crc32.HashToUInt32(data);
        files[(crc, type, entityId)] = data;
        return crc;
    }

    public byte[] Get(uint crc, Type type, uint entityId)
    {
        files.TryGetValue((crc, type, entityId), out byte[] data);
        return data;
    }
}

namespace Network
{
    public class Connection
    {
        public object player;
    }

    public class Networkable
    {
        public uint ID;
    }
}

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogWarning(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogError(object message)
        {
            Console.WriteLine(message);
        }
    }

    public struct Vector3
    {
    }

    public struct Quaternion
    {
    }
}
