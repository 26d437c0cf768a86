/*
 * Shows one remote player's drone as a locally built model that follows the state messages
 * MavicNet passes to it. Receive stores the latest pose, velocity, thrust, flags, scale and
 * payload, and snaps the model into place on the first message. Update runs each frame, eases
 * toward a position extrapolated from that state, and drives the rotors, lights, motor sound and
 * smoke from the flags. Destroy removes the objects and leaves Alive false, after which MavicNet
 * builds a new puppet if that player sends state again.
 */
namespace MavicDrone.Net;
using System.Collections.Generic;
using MavicDrone.Drone;
using UnityEngine;
internal sealed class MavicPuppet
{
    /// <summary>
    /// Set by MavicNet.SendState; either FlagSmoke or FlagDowned makes Update emit smoke.
    /// </summary>
    public const byte FlagMotors=1, FlagDowned=2, FlagSmoke=4;
    public byte Owner {get;}
    public GameObject Root {get;private set;}
    public float LastHeard {get;private set;}
    public bool Alive=>Root!=null;

    private readonly DroneModel _model=new();
    private AudioSource _motor;
    private AudioLowPassFilter _lowpass;
    private Vector3 _targetPos,_vel;
    private Quaternion _targetRot=Quaternion.identity;
    private float _recvTime,_thrust,_smokeAcc;
    private byte _flags;
    /// <summary>
    /// _placed stays false until the first Receive, so Update does nothing before a real pose
    /// arrives.
    /// </summary>
    private bool _placed;

    public Transform PayloadMount => _model.PayloadMount;
    private readonly List<GrenadeKind> _payload=new();
    private readonly List<GameObject> _payloadVisuals=new();
    private string _payloadSig="";

    public MavicPuppet(byte owner)
    {
        Owner=owner;
        Root=new GameObject("VELMENIX Mavic (player "+owner+")");
        _model.Build(Root.transform);
        var col=Root.AddComponent<BoxCollider>();
        col.center=_model.ColliderCenter;col.size=_model.ColliderSize;
        // PuppetOf matches against this collider, and the kinematic body leaves all movement to
        // this class.
        var rb=Root.AddComponent<Rigidbody>();rb.isKinematic=true;
        // If sound setup throws, the puppet runs silent, and Update skips audio while _motor is
        // null.
        try {_motor=MotorSound.Setup(Root,out _lowpass);}
        catch {_motor=null;}
    }

    public void Receive(Vector3 pos,Quaternion rot,Vector3 vel,float thrust,byte flags,float scale,List<GrenadeKind> payload)
    {
        if(!Alive) return;
        _targetPos=pos;_targetRot=rot;_vel=vel;_thrust=thrust;_flags=flags;
        _recvTime=LastHeard=Time.time;
        // Scale is clamped to 0.3..4, so a received 10 becomes 4.
        Root.transform.localScale=Vector3.one*Mathf.Clamp(scale,0.3f,4f);
        if(!_placed) {Root.transform.SetPositionAndRotation(pos,rot);_placed=true;}

        // Compared as a comma-joined string, so visuals are rebuilt only when the list of grenade
        // kinds changes.
        string sig=string.Join(",",payload);
        if(sig!=_payloadSig)
        {
            _payloadSig=sig;
            _payload.Clear();_payload.AddRange(payload);
            RebuildPayload();
        }
    }

    private void RebuildPayload()
    {
        foreach(var v in _payloadVisuals) if(v!=null) UnityEngine.Object.Destroy(v);
        _payloadVisuals.Clear();
        if(_model.PayloadMount==null) return;
        int n=_payload.Count;
        for(int i=0;i<n;i++)
        {
            var go=Grenades.CreateVisual(_payload[i],_model.PayloadMount);
            // Grenades are spaced 0.045 apart and centred on the mount: for n=3, i=0,1,2 give x of
            // -0.045, 0 and 0.045, all 0.11 below it.
            go.transform.localPosition=new Vector3((i-(n-1)*0.5f)*0.045f,-0.11f,0);
            go.transform.localRotation=Quaternion.Euler(90,0,0);
            _payloadVisuals.Add(go);
        }
    }

    public bool IsPayload(Vector3 point)
    {
        if(_model.PayloadMount==null) return false;
        // The radius scales with the root, e.g. 0.12 at scale 1 and 0.24 at scale 2.
        return (point-_model.PayloadMount.position).magnitude<0.12f*Root.transform.lossyScale.x;
    }

    public void Update(float dt)
    {
        if(!Alive||!_placed) return;
        var t=Root.transform;
        // At most 0.25 s of velocity is extrapolated, so a stalled stream cannot carry the drone
        // far past its last state.
        Vector3 predicted=_targetPos+_vel*Mathf.Min(Time.time-_recvTime,0.25f);
        // Frame-rate independent smoothing: dt=1/60 gives about 0.21, and dt=1/30 gives about
        // 0.37.
        float snap=1f-Mathf.Exp(-14f*dt);
        // A gap of more than 5 units (squared 25) jumps straight to the prediction instead of
        // lerping.
        Vector3 newPos=(predicted-t.position).sqrMagnitude>25f?predicted:Vector3.Lerp(t.position,predicted,snap);
        t.SetPositionAndRotation(newPos,Quaternion.Slerp(t.rotation,_targetRot,snap));

        bool motors=(_flags&FlagMotors)!=0;
        // Spin runs from 1800 at zero thrust to 4200 at thrust 1, times S.RotorSpeed; a rotor
        // without a RotorDirs entry uses 1.
        float spin=motors?(1800f+2400f*_thrust)*MavicDrone.Settings.S.RotorSpeed:0f;
        for(int i=0;i<_model.Rotors.Count;i++)
            _model.Rotors[i].Rotate(0,spin*dt*(i<_model.RotorDirs.Count?_model.RotorDirs[i]:1f),0,Space.Self);
        // Lights blink with a one second period, full for the first half and 0.05 for the second.
        _model.SetLights(motors,Mathf.Repeat(Time.time,1f)<0.5f?1f:0.05f);
        if(_motor!=null) MotorSound.Apply(_motor,_lowpass,newPos,motors?_thrust:0f,false);

        if((_flags&(FlagSmoke|FlagDowned))!=0)
            FX.Explosion.TrailSmoke(newPos,_vel,(_flags&FlagDowned)!=0?12f:4f,dt,ref _smokeAcc,(_flags&FlagDowned)!=0);
    }

    public void Destroy()
    {
        foreach(var v in _payloadVisuals) if(v!=null) UnityEngine.Object.Destroy(v);
        _payloadVisuals.Clear();
        _model.Destroy();
        if(Root!=null) UnityEngine.Object.Destroy(Root);
        // Clearing Root makes Alive false, so later Receive and Update calls do nothing.
        Root=null;
    }
}
