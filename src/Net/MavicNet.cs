/*
 * Syncs the local drone and its grenade events over a multiplayer session through MavicFusion, and
 * shows other players' drones as MavicPuppet objects keyed by each sender's small id. Init must
 * run once to register with MavicFusion, and until that succeeds every session query reports no
 * session. Update runs each frame. It reacts when a session starts or ends, lets the host
 * rebroadcast the rule set, sends the local drone state at a throttled rate and removes puppets
 * that have gone quiet. Each message is a kind byte plus a BinaryWriter payload, and OnReceive
 * reads each kind back in the same field order, so every writer and its reader must change
 * together.
 */
namespace MavicDrone.Net;
using System;
using System.Collections.Generic;
using System.IO;
using MavicDrone.Drone;
using MavicDrone.Settings;
internal static class MavicNet
{
    /// <summary>
    /// OnReceive switches on these values, so sender and receiver must use the same numbers for
    /// every kind.
    /// </summary>
    public const byte KState=1, KDespawn=2, KDrop=3, KExplode=4, KHit=5, KRules=6, KSpawned=7;
    /// <summary>
    /// _registered is set only after MavicFusion.Register succeeds, and every server query checks
    /// it; _available can later be cleared by Init if registration fails.
    /// </summary>
    private static bool _checked, _available, _registered;
    /// <summary>
    /// A sender has at most one puppet, which is replaced when the stored one is no longer Alive.
    /// </summary>
    private static readonly Dictionary<byte,MavicPuppet> _puppets=new();
    private static float _sendTimer, _rulesTimer;
    /// <summary>
    /// _wasSession and _hadDrone hold the previous frame's values so Update acts only on changes;
    /// _rulesSoon forces a rules send on the host's next Update.
    /// </summary>
    private static bool _rulesSoon, _wasSession, _hadDrone;
    public static IEnumerable<MavicPuppet> Puppets => _puppets.Values;

    public static bool Available
    {
        get
        {
            // The result is cached after the first read, so the assembly scan runs only once.
            if(_checked) return _available;
            _checked=true;
            foreach(var a in AppDomain.CurrentDomain.GetAssemblies())
                if(a.GetName().Name=="LabFusion") {_available=true;break;}
            return _available;
        }
    }

    public static void Init()
    {
        if(!Available) {Log.Msg("Fusion not found - multiplayer sync off.");return;}
        try {MavicFusion.Register();_registered=true;Log.Msg("Fusion found - drone multiplayer sync on.");}
        catch(Exception e){_available=false;Log.Warn("Fusion sync could not start: "+e.Message);}
    }

    public static bool InServer
    {
        get
        {
            // Needs both a successful registration and S.FusionSync; an exception from the server
            // check counts as no session.
            if(!_registered||!S.FusionSync) return false;
            try{return MavicFusion.HasServer();}catch{return false;}
        }
    }
    public static bool InSession=>InServer;
    public static bool IsHost
    {
        get{try{return InServer&&MavicFusion.IsHost();}catch{return false;}}
    }
    public static ulong LocalPlatformId
    {
        get{try{return _registered?MavicFusion.LocalPlatformId():0;}catch{return 0;}}
    }
    public static byte LocalSmallId
    {
        get{try{return _registered?MavicFusion.LocalSmallId():(byte)0;}catch{return 0;}}
    }
    public static List<(byte small,ulong platform,string name)> Players()
    {
        var list=new List<(byte,ulong,string)>();
        // Outside a session, or when the query throws, the list comes back empty and the error
        // goes to Log.Once.
        try{if(InServer)MavicFusion.Players(list);}catch(Exception e){Log.Once("Fusion player list",e);}
        return list;
    }
    public static string NameOf(byte small)
    {
        foreach(var p in Players()) if(p.small==small) return p.name;
        // An unknown id gets a fallback label, e.g. small id 7 gives "Player 7".
        return "Player "+small;
    }

    public static void SendRulesSoon() {_rulesSoon=true;}

    public static void Update(float dt)
    {
        bool sess=InServer;
        // Rules is notified when a session starts or ends, and leaving also destroys every puppet
        // so no remote drones stay behind.
        if(sess!=_wasSession)
        {
            _wasSession=sess;
            Rules.OnSessionChanged();
            if(!sess) ClearPuppets();
        }
        if(!sess) return;

        if(IsHost)
        {
            _rulesTimer-=dt;
            // The host sends the rules reliably every 4 seconds, or on the next frame after
            // SendRulesSoon, and the timer resets either way; nothing is sent while Rules.Current
            // is null.
            if(_rulesSoon||_rulesTimer<=0) {_rulesSoon=false;_rulesTimer=4f;var r=Rules.Current;if(r!=null)Send(KRules,r.Write(),true);}
        }

        var d=DroneManager.Current;
        bool has=d?.Go!=null;
        // The timer keeps counting down while there is no drone, so a newly spawned drone sends
        // its state on its first frame.
        _sendTimer-=dt;
        if(has&&_sendTimer<=0)
        {
            // A rate of 20 gives one send every 0.05 s, and a rate of 100 is clamped to 40, giving
            // 0.025 s.
            _sendTimer=1f/UnityEngine.Mathf.Clamp(S.SyncRate.Value,5,40);
            SendState(d);
        }
        // Exactly one reliable despawn goes out, on the frame the local drone disappears.
        if(_hadDrone&&!has) Send(KDespawn,new byte[0],true);
        _hadDrone=has;

        // Ids are collected first and removed after the loop because the dictionary cannot change
        // while it is enumerated.
        var dead=new List<byte>();
        foreach(var kv in _puppets)
        {
            var p=kv.Value;
            // A puppet is dropped when destroyed or silent for more than 4 seconds, and an
            // exception in its Update also removes it rather than retrying every frame.
            if(!p.Alive||UnityEngine.Time.time-p.LastHeard>4f) dead.Add(kv.Key);
            else try{p.Update(dt);}catch(Exception e){Log.Warn("Remote drone update: "+e.Message);dead.Add(kv.Key);}
        }
        foreach(var id in dead) RemovePuppet(id);
    }

    private static void Send(byte kind,byte[] payload,bool reliable)
    {
        // Failures are logged through Log.Once per kind and never reach the caller.
        try{MavicFusion.Send(kind,payload,reliable);}catch(Exception e){Log.Once("Fusion send "+kind,e);}
    }

    /// <summary>
    /// Layout: position (3 floats), rotation (4), velocity (3), thrust, flags byte, scale float,
    /// payload count byte, then one byte per GrenadeKind. The KState branch of OnReceive reads this
    /// order, and unlike the event messages the state is sent unreliably.
    /// </summary>
    private static void SendState(DroneRig d)
    {
        using var ms=new MemoryStream();
        using(var w=new BinaryWriter(ms))
        {
            var t=d.Go.transform;
            W(w,t.position);W(w,t.rotation);W(w,d.Body.velocity);
            w.Write(d.Thrust);
            byte flags=0;
            if(d.MotorsOn) flags|=MavicPuppet.FlagMotors;
            if(d.Downed) flags|=MavicPuppet.FlagDowned;
            if(d.Damaged) flags|=MavicPuppet.FlagSmoke;
            w.Write(flags);
            w.Write(S.DroneScale.Value);
            // At most 12 payload entries are sent, so with 15 loaded only the first 12 appear on
            // remote puppets.
            int n=Math.Min(d.Loaded.Count,12);
            w.Write((byte)n);
            for(int i=0;i<n;i++) w.Write((byte)d.Loaded[i]);
        }
        Send(KState,ms.ToArray(),false);
    }

    public static void SendDrop(GrenadeKind kind,UnityEngine.Vector3 pos,UnityEngine.Quaternion rot,UnityEngine.Vector3 vel)
    {
        if(!InServer) return;
        // Layout: kind byte, position, rotation, velocity, which the KDrop branch reads to spawn a
        // replica.
        using var ms=new MemoryStream();using(var w=new BinaryWriter(ms)){w.Write((byte)kind);W(w,pos);W(w,rot);W(w,vel);}
        Send(KDrop,ms.ToArray(),true);
    }

    public static void SendExplode(UnityEngine.Vector3 pos,int kind,int fires,int smoke)
    {
        if(!InServer) return;
        // Fire and smoke counts are clamped to fit a byte, e.g. 300 fires is sent as 255.
        using var ms=new MemoryStream();using(var w=new BinaryWriter(ms)){W(w,pos);w.Write((byte)kind);w.Write((byte)UnityEngine.Mathf.Clamp(fires,0,255));w.Write((byte)UnityEngine.Mathf.Clamp(smoke,0,255));}
        Send(KExplode,ms.ToArray(),true);
    }

    public static void SendSpawned()
    {
        if(!InServer) return;
        // The receiver never reads the byte; receipt alone lets the host count a spawn for the
        // sender.
        Send(KSpawned,new byte[]{1},true);
    }

    public static ulong PlatformOf(byte small)
    {
        // Returns 0 for a small id not in the player list, and CountSpawn ignores 0.
        foreach(var p in Players()) if(p.small==small) return p.platform;
        return 0;
    }

    public static void SendHit(byte owner,UnityEngine.Vector3 point,UnityEngine.Vector3 dir,bool payload)
    {
        if(!InServer) return;
        // owner is the small id of the hit drone's pilot; only that player acts on the message.
        using var ms=new MemoryStream();using(var w=new BinaryWriter(ms)){w.Write(owner);W(w,point);W(w,dir);w.Write(payload);}
        Send(KHit,ms.ToArray(),true);
    }

    internal static void OnReceive(byte sender,byte kind,byte[] data)
    {
        // A truncated or malformed payload throws inside the try and is logged once per kind
        // instead of escaping.
        if(data==null) return;
        try
        {
            using var r=new BinaryReader(new MemoryStream(data));
            switch(kind)
            {
                case KState:
                {
                    // When S.FusionSync is false, incoming state is ignored and no puppets are
                    // created.
                    if(!S.FusionSync) return;
                    var pos=RV(r);var rot=RQ(r);var vel=RV(r);
                    float thrust=r.ReadSingle();byte flags=r.ReadByte();float scale=r.ReadSingle();
                    int n=r.ReadByte();var payload=new List<GrenadeKind>();
                    for(int i=0;i<n;i++) payload.Add((GrenadeKind)r.ReadByte());
                    // A fresh puppet is built on the first state from a sender, or when the
                    // previous one was destroyed, e.g. after expiring.
                    if(!_puppets.TryGetValue(sender,out var p)||!p.Alive) {p=new MavicPuppet(sender);_puppets[sender]=p;}
                    p.Receive(pos,rot,vel,thrust,flags,scale,payload);
                    break;
                }
                case KDespawn:
                    RemovePuppet(sender);
                    break;
                case KDrop:
                {
                    var grenade=(GrenadeKind)r.ReadByte();var pos=RV(r);var rot=RQ(r);var vel=RV(r);
                    Grenades.SpawnReplica(grenade,pos,rot,vel);
                    break;
                }
                case KExplode:
                {
                    var pos=RV(r);int blast=r.ReadByte();int fires=r.ReadByte();int smoke=r.ReadByte();
                    // A replica grenade near the blast point is removed before the explosion
                    // effect plays.
                    Grenades.RemoveReplicaNear(pos);
                    FX.Explosion.Explode(pos,1f,fires,false,blast,false,smoke);
                    break;
                }
                case KHit:
                {
                    byte owner=r.ReadByte();var point=RV(r);var dir=RV(r);bool payload=r.ReadBoolean();
                    // Hits on other players' drones are ignored, and the shooter's name is
                    // resolved from the sender id.
                    if(owner!=LocalSmallId) return;
                    DroneManager.Current?.OnShot(point,dir,payload,NameOf(sender));
                    break;
                }
                case KRules:
                    // RuleSet.Read parses the whole array, including its own version byte, and
                    // returns null on a mismatch.
                    Rules.OnReceived(RuleSet.Read(data));
                    break;
                case KSpawned:
                {
                    // Only a host with S.HostRules true counts spawns, after mapping the sender's
                    // small id to a platform id.
                    if(!IsHost||!S.HostRules) return;
                    PilotList.CountSpawn(PlatformOf(sender));
                    break;
                }
            }
        }
        catch(Exception e){Log.Once("Fusion message "+kind,e);}
    }

    public static MavicPuppet? PuppetOf(UnityEngine.Collider c)
    {
        if(c==null) return null;
        foreach(var p in _puppets.Values)
            if(p.Alive&&c.transform.IsChildOf(p.Root.transform)) return p;
        return null;
    }

    private static void RemovePuppet(byte id)
    {
        // Destroy errors are swallowed so the entry is always removed.
        if(_puppets.TryGetValue(id,out var p)) {try{p.Destroy();}catch{}}
        _puppets.Remove(id);
    }

    public static void ClearPuppets()
    {
        foreach(var p in _puppets.Values) {try{p.Destroy();}catch{}}
        _puppets.Clear();
    }

    /// <summary>
    /// Floats are written in x, y, z(, w) order, and RV and RQ read them back in that order.
    /// </summary>
    private static void W(BinaryWriter w,UnityEngine.Vector3 v){w.Write(v.x);w.Write(v.y);w.Write(v.z);}
    private static void W(BinaryWriter w,UnityEngine.Quaternion q){w.Write(q.x);w.Write(q.y);w.Write(q.z);w.Write(q.w);}
    private static UnityEngine.Vector3 RV(BinaryReader r){return new UnityEngine.Vector3(r.ReadSingle(),r.ReadSingle(),r.ReadSingle());}
    private static UnityEngine.Quaternion RQ(BinaryReader r){return new UnityEngine.Quaternion(r.ReadSingle(),r.ReadSingle(),r.ReadSingle(),r.ReadSingle());}
}
