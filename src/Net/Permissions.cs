/*
 * Holds the host's drone rules and the per-player pilot list, and turns them into and out of the
 * byte message MavicNet sends to clients. FromHostSettings builds a RuleSet from host settings
 * plus the PilotList entries. Write and Read must keep the same field order and Version. PilotList
 * stores its entries as a semicolon-separated string in DroneSettings, loads it once on first use,
 * and saves after every change, which also calls Rules.HostChanged.
 */
using System;
using System.Collections.Generic;
using MavicDrone.Settings;
namespace MavicDrone.Net;
internal sealed class RuleSet
{
    /// <summary>
    /// Bits tested against PilotEntry.Flags by Allows and by PilotList.
    /// </summary>
    public const byte MavicBit=1,FpvBit=2;
    public float BatteryMinutes=5f,MaxRange=250f,MaxAltitude=100f,DropCooldown=1f,Damage=1f,RespawnCooldown=15f;
    public bool ReloadNearPilot=true,BigExplosions,Infinite,ModGrenades,HurtPlayers=true,Shootable=true,Previews,Thermal=true,FireSpread=true,Targets;
    public bool NewMavic=true,NewFpv=true,HostAlways=true;
    public int Reloads=3,MaxSlots=4,DefaultLimit;
    public ulong HostId;
    public readonly Dictionary<ulong,PilotEntry> Pilots=new();

    public static RuleSet FromHostSettings()
    {
        var r=new RuleSet
        {
            BatteryMinutes=S.HostBatteryMinutes.Value,
            MaxRange=S.HostMaxRange.Value,
            MaxAltitude=S.HostMaxAltitude.Value,
            DropCooldown=S.HostDropCooldown.Value,
            Damage=S.HostDamage.Value,
            RespawnCooldown=S.HostRespawnCooldown.Value,
            ReloadNearPilot=S.HostReloadNearPilot.Value,
            BigExplosions=S.HostBigExplosions.Value,
            Infinite=S.HostInfinite.Value,
            ModGrenades=S.HostModGrenades.Value,
            HurtPlayers=S.HostHurtPlayers.Value,
            Shootable=S.HostShootable.Value,
            Previews=S.HostPreviews.Value,
            Thermal=S.HostThermal.Value,
            FireSpread=S.HostFireSpread.Value,
            Targets=S.HostTargets.Value,
            NewMavic=S.HostNewMavic.Value,
            NewFpv=S.HostNewFpv.Value,
            HostAlways=S.HostHostAlways.Value,
            Reloads=S.HostReloads.Value,
            MaxSlots=S.HostMaxSlots.Value,
            DefaultLimit=S.HostDroneLimit.Value,
            HostId=MavicNet.LocalPlatformId
        };
        PilotList.Load();
        // Only the dictionary is new; the PilotEntry objects are shared with PilotList.Entries.
        foreach(var kv in PilotList.Entries) r.Pilots[kv.Key]=kv.Value;
        return r;
    }

    /// <summary>
    /// Read rejects any message whose first byte differs, so a layout change needs a new number
    /// here.
    /// </summary>
    const byte Version=2;

    public byte[] Write()
    {
        using var ms=new System.IO.MemoryStream();
        using(var w=new System.IO.BinaryWriter(ms))
        {
            w.Write(Version);
            w.Write(BatteryMinutes);w.Write(MaxRange);w.Write(MaxAltitude);
            w.Write(DropCooldown);w.Write(Damage);w.Write(RespawnCooldown);
            w.Write(ReloadNearPilot);w.Write(BigExplosions);w.Write(Infinite);w.Write(ModGrenades);
            w.Write(HurtPlayers);w.Write(Shootable);w.Write(Previews);
            w.Write(Thermal);w.Write(FireSpread);w.Write(Targets);
            w.Write(NewMavic);w.Write(NewFpv);w.Write(HostAlways);
            w.Write(Reloads);w.Write(MaxSlots);w.Write(DefaultLimit);w.Write(HostId);
            // Each pilot entry takes 17 bytes: an 8-byte id, a flags byte, then 4-byte limit and
            // used counts.
            w.Write(Pilots.Count);
            foreach(var kv in Pilots)
            {
                w.Write(kv.Key);
                w.Write(kv.Value.Flags);
                w.Write(kv.Value.Limit);
                w.Write(kv.Value.Used);
            }
        }
        return ms.ToArray();
    }

    public static RuleSet Read(byte[] data)
    {
        using var r=new System.IO.BinaryReader(new System.IO.MemoryStream(data));
        byte ver=r.ReadByte();
        // A mismatch returns null rather than a partial rule set, so callers must handle null.
        if(ver!=Version) return null;
        var rs=new RuleSet
        {
            BatteryMinutes=r.ReadSingle(),MaxRange=r.ReadSingle(),MaxAltitude=r.ReadSingle(),
            DropCooldown=r.ReadSingle(),Damage=r.ReadSingle(),RespawnCooldown=r.ReadSingle(),
            ReloadNearPilot=r.ReadBoolean(),BigExplosions=r.ReadBoolean(),Infinite=r.ReadBoolean(),ModGrenades=r.ReadBoolean(),
            HurtPlayers=r.ReadBoolean(),Shootable=r.ReadBoolean(),Previews=r.ReadBoolean(),
            Thermal=r.ReadBoolean(),FireSpread=r.ReadBoolean(),Targets=r.ReadBoolean(),
            NewMavic=r.ReadBoolean(),NewFpv=r.ReadBoolean(),HostAlways=r.ReadBoolean(),
            Reloads=r.ReadInt32(),MaxSlots=r.ReadInt32(),DefaultLimit=r.ReadInt32(),HostId=r.ReadUInt64()
        };
        // At most 512 entries are read, and a negative count reads none.
        int n=Math.Min(r.ReadInt32(),512);
        for(int i=0;i<n;i++)
        {
            ulong id=r.ReadUInt64();
            rs.Pilots[id]=new PilotEntry{Flags=r.ReadByte(),Limit=r.ReadInt32(),Used=r.ReadInt32()};
        }
        return rs;
    }

    public bool Allows(ulong player,byte bit)
    {
        if(HostAlways&&player==HostId) return true;
        if(Pilots.TryGetValue(player,out var e)) return (e.Flags&bit)!=0;
        // Unlisted players get the new-pilot default, and any bit other than MavicBit counts as
        // FPV.
        return bit==MavicBit?NewMavic:NewFpv;
    }

    public int DronesLeft(ulong player)
    {
        if(HostAlways&&player==HostId) return int.MaxValue;
        Pilots.TryGetValue(player,out var e);
        // A negative limit falls back to DefaultLimit, and zero or less means unlimited. Example:
        // limit 3 with 5 used gives 0; no entry with DefaultLimit 0 gives int.MaxValue.
        int lim=(e!=null&&e.Limit>=0)?e.Limit:DefaultLimit;
        if(lim<=0) return int.MaxValue;
        return Math.Max(0,lim-(e!=null?e.Used:0));
    }
}
internal sealed class PilotEntry
{
    public byte Flags;          // bit0 = Mavic, bit1 = FPV
    public int Limit = -1;      // -1 = use host default
    public int Used;
}

internal static class PilotList
{
    public static readonly Dictionary<ulong,PilotEntry> Entries=new();
    /// <summary>
    /// After the first Load, Entries is the working copy and Save writes it back.
    /// </summary>
    private static bool _loaded;

    public static void Load()
    {
        if(_loaded) return;
        _loaded=true;
        Entries.Clear();
        var raw=DroneSettings.PilotListRaw;
        if(string.IsNullOrEmpty(raw)) return;
        foreach(var item in raw.Split(';'))
        {
            // Items read as id=flags or id=flags:limit:used, and an item with a bad id or flags is
            // skipped. Example: 123=3:2:1 gives flags 3, limit 2, used 1; an unparsable limit or
            // used becomes 0.
            var kv=item.Split('=');
            if(kv.Length!=2||!ulong.TryParse(kv[0],out var id)) continue;
            var f=kv[1].Split(':');
            var e=new PilotEntry();
            if(!byte.TryParse(f[0],out e.Flags)) continue;
            if(f.Length>=3) {int.TryParse(f[1],out e.Limit);int.TryParse(f[2],out e.Used);}
            Entries[id]=e;
        }
    }

    private static PilotEntry Entry(ulong id)
    {
        Load();
        if(!Entries.TryGetValue(id,out var e))
        {
            // A player first seen here starts with the host's current defaults for new pilots.
            e=new PilotEntry{Flags=(byte)((S.HostNewMavic.Value?RuleSet.MavicBit:0)
                |(S.HostNewFpv.Value?RuleSet.FpvBit:0))};
            Entries[id]=e;
        }
        return e;
    }

    private static void Save()
    {
        var parts=new List<string>();
        foreach(var kv in Entries)
            parts.Add(kv.Key+"="+kv.Value.Flags+":"+kv.Value.Limit+":"+kv.Value.Used);
        DroneSettings.PilotListRaw=string.Join(";",parts);
        DroneSettings.SaveNow();
        Rules.HostChanged();
    }

    /// <summary>
    /// Creates a default entry if needed, then sets or clears the bit, e.g. flags 3 with FpvBit
    /// cleared gives 1.
    /// </summary>
    public static void Set(ulong id,byte bit,bool on)
    {var e=Entry(id);e.Flags=on?(byte)(e.Flags|bit):(byte)(e.Flags&~bit);Save();}

    public static bool Get(ulong id,byte bit)
    {
        Load();
        // Unlisted players get the host default without an entry being created.
        if(Entries.TryGetValue(id,out var e)) return (e.Flags&bit)!=0;
        return bit==RuleSet.MavicBit?S.HostNewMavic.Value:S.HostNewFpv.Value;
    }

    public static int GetLimit(ulong id)
    {Load();return Entries.TryGetValue(id,out var e)?e.Limit:-1;}
    public static int GetUsed(ulong id){Load();return Entries.TryGetValue(id,out var e)?e.Used:0;}

    public static void SetLimit(ulong id,int limit){Entry(id).Limit=limit;Save();}

    public static void ResetUsed(ulong id){Entry(id).Used=0;Save();}

    public static void CountSpawn(ulong id)
    {if(id==0)return;Entry(id).Used++;Save();}
}
