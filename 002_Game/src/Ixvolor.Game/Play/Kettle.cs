/*
 * Runs a pressure-driven boss as a timed state machine. Think advances the byte State using the
 * timer T and the cooldown _cd, and hands each attack to Broadcast as a code plus two vectors and
 * a size. Attack turns those same codes into hazards, sounds and barks. While walking, pressure
 * builds until the boss whistles, builds up, fires steam rings and then opens its lid, which is
 * the only time WeakOpen is true. Animate reads the same State and T to shake the lid, swell the
 * body, show the core and swing the legs.
 */
using System.Collections.Generic;
using Godot;
using Ixvolor.Core;
using Ixvolor.Game.Art;
using Ixvolor.Game.Audio;
namespace Ixvolor.Game.Play;
/// <summary>Boss: pressure—builds, then vents/sprays/hops. The lid opens after venting and exposes the weak point.</summary>
public partial class Kettle : BossEnemy
{
    /// <summary>
    /// Values for State, used by both Think and Animate.
    /// </summary>
    private const byte Walk=0,Building=1,Vent=2,SprayWind=3,Spraying=4,HopWind=5,Hop=6,LidOpen=7;
    /// <summary>
    /// Codes shared by Broadcast and Attack; Attack_Phase and Attack_Whistle only play cues and add
    /// no hazard.
    /// </summary>
    private const byte Attack_Vent=0,Attack_Spray=1,Attack_Hop=2,Attack_Phase=8,Attack_Whistle=9;
    private MeshInstance3D _body,_lid,_spout,_core;
    private readonly MeshInstance3D[] _legs=new MeshInstance3D[2]; private readonly Node3D[] _boots=new Node3D[2];
    /// <summary>
    /// _cd delays the first attack choice by 3 s. _pressure gains 0.1 per second, so a vent comes
    /// after about 10 s of walking, or about 7.4 s at the phase-2 pace of 1.35. _rings counts the
    /// vents still to fire.
    /// </summary>
    private float _cd=3f,_pressure; private int _rings; private Vector3 _hopTarget;
    public override float AimHeight=>3.36f; public override float BodyRadius=>3.36f; public override bool Iron=>true;
    /// <summary>
    /// 4.6 is multiplied by the 1.4 visual scale, so the point sits 6.44 above the origin, where
    /// the scaled core shows.
    /// </summary>
    public override Vector3 WeakPoint=>GlobalPosition+Vector3.Up*4.6f*1.4f;
    public override bool WeakOpen=>State==LidOpen;
    protected override void BuildVisual()
    {
        Vis.Scale=Vector3.One*1.4f;
        ShaderMaterial m=Mats.Toon(outlinePx:3,hatch:.3f,rim:.8f);
        var domeP=new List<Vector2>{new(0,1),new(2,1.05f),new(2.6f,1.8f),new(2.7f,2.8f),new(2.3f,3.8f),new(1.2f,4.3f),new(0,4.35f)};
        var f=FaceStyle.Smudge(); f.Skin=new Color(.5f,.5f,.52f); f.EyePos=new Vector2(.28f,.05f); f.MouthY=-.3f; f.MouthW=.5f; f.SkinDanger=.2f;
        _body=Part(MeshKit.Lathe(domeP,28),Mats.Face(f,outlinePx:2.6f),.5f,Vis); _body.SetInstanceShaderParameter(Paint.Mood,5f); FaceMesh=_body;
        var lidP=new List<Vector2>{new(0,0),new(1.3f,0),new(1.2f,.3f),new(.3f,.45f),new(.35f,.75f),new(0,.8f)};
        _lid=Part(MeshKit.Lathe(lidP,20),m,.4f,Vis); _lid.Position=new Vector3(0,4.3f,0);
        _core=Part(new SphereMesh{Radius=.9f,Height=1.2f},Mats.Toon(glow:1.2f,hatch:.55f),.4f,Vis);
        Paint.Dangerous(_core); _core.Visible=false; _core.Position=new Vector3(0,4.2f,0);
        var spoutP=new List<Vector2>{new(0,0),new(.55f,0),new(.35f,1.6f),new(.42f,2.2f),new(0,2.25f)};
        _spout=Part(MeshKit.Lathe(spoutP,14),m,.45f,Vis); _spout.Position=new Vector3(0,2.4f,-2.2f); _spout.RotationDegrees=new Vector3(-55,0,0);
        var ringP=new List<Vector2>{new(1.7f,0),new(1.9f,.2f),new(1.7f,.4f)};
        var ring=Part(MeshKit.Lathe(ringP,24,1f,.15f),m,.25f,Vis); ring.Position=new Vector3(0,4f,.5f); ring.RotationDegrees=new Vector3(90,0,0);
        for(int k=0;k<2;k++)
        { _legs[k]=Hose(Vis,.28f,.06f,.2f); _boots[k]=Part(MeshKit.Blob(.7f,.05f,30+k,2,squash:new Vector3(.9f,.55f,1.4f)),Mats.Toon(outlinePx:2.4f),.08f,Vis); }
        // Handle on side
        var hP=new List<Vector2>{new(0,0),new(.4f,0),new(.45f,.1f),new(0,.12f)};
        var h=Part(MeshKit.Lathe(hP,16),Mats.Toon(outlinePx:1.8f),.9f,Vis); h.Position=new Vector3(1.9f,3.2f,-1.2f); h.RotationDegrees=new Vector3(0,-55,90);
    }
    protected override void Think(float dt,float slow)
    {
        // Pace 1.35 in phase 2 speeds up both walking and pressure gain.
        var (tgt,_,_)=Target(); _cd-=dt; float pace=Phase>=2?1.35f:1f;
        switch(State)
        {
            case Walk:
                Seek(tgt,Def.Speed*pace*(1-slow),dt,6f); Face(tgt,dt,2.5f);
                _pressure+=dt*.1f*pace;
                if(_cd<=0)
                {
                    float d=GlobalPosition.DistanceTo(tgt);
                    // Full pressure wins over distance. Otherwise a target closer than 9 gets a
                    // spray and a farther one gets a hop.
                    if(_pressure>=1f) { SetState(Building); Broadcast(Attack_Whistle,GlobalPosition,Vector3.Zero,1.6f); }
                    else if(d<9f)       SetState(SprayWind); else SetState(HopWind);
                }
                break;
            case Building:
                // Horizontal motion stops and only gravity acts during the build-up.
                Velocity=new Vector3(0,Velocity.Y-24f*dt,0); MoveAndSlide();
                // Ring count is 1, plus 2 in phase 2, plus 1 when Extra is at least 1. For
                // example, phase 2 with Extra 1 gives 4.
                if(T>1.6f) { _rings=1+(Phase>=2?2:0)+(Extra>=1?1:0); SetState(Vent); }
                break;
            case Vent:
                // The count check matches only while no ring has fired yet. After each ring T
                // resets, so the later rings come 0.65 s apart.
                if(T>.65f||_rings==1+(Phase>=2?2:0)+(Extra>=1?1:0))   // the first ring goes off at once
                {
                    // Each ring sits at floor height under the boss with size 9 plus 1.5 per
                    // phase, which is 12 in phase 2.
                    if(_rings>0){ Vector3 ap=GlobalPosition; ap.Y=World.I?.FloorHeight(GlobalPosition,2)??0f; Broadcast(Attack_Vent,ap,Vector3.Zero,9f+Phase*1.5f); _rings--; T=0;
                        // With Extra at least 3, the last ring also spawns three Sootlings at
                        // random x offsets.
                        if(Extra>=3&&_rings==0) for(int e=0;e<3;e++) World.I?.HostSpawn(EnemyKind.Sootling,GlobalPosition+new Vector3(Rng.RandfRange(-3f,3f),.5f,-3f),false); }
                    else { _pressure=0; SetState(LidOpen); }
                }
                break;
            case LidOpen:
                // The lid stays open for 2.6 s before walking resumes with a fresh cooldown.
                if(T>2.6f) { _cd=Rng.RandfRange(1.5f,2.5f); SetState(Walk); }
                break;
            case SprayWind:
                Face(tgt,dt,3f);
                // The spray aims from the spout tip at a point 1 above the target. With Extra at
                // least 2, a second, smaller spray goes at another target if one exists.
                if(T>.8f) { Vector3 dir=(tgt+Vector3.Up-SpoutTip).Normalized(); Broadcast(Attack_Spray,SpoutTip,dir,1.5f); if(Extra>=2){var o=World.I.OtherTarget(this,tgt);if(o!=null)Broadcast(Attack_Spray,SpoutTip,((Vector3)o-SpoutTip).Normalized(),1.2f);} SetState(Spraying); }
                break;
            case Spraying:
                if(T>1.5f) { _cd=Rng.RandfRange(1.2f,2.2f); SetState(Walk); }
                break;
            case HopWind:
                Face(tgt,dt,4f);
                // Dividing the offset by 1 covers the whole distance in about a second. An upward
                // speed of 12 against gravity of 24 peaks at 0.5 s and returns to the start height
                // near 1 s.
                if(T>.7f) { _hopTarget=tgt; Vector3 land=tgt; land.Y=World.I?.FloorHeight(tgt,2)??0f; Broadcast(Attack_Hop,land,Vector3.Zero,1f); Vector3 to=tgt-GlobalPosition; Velocity=new Vector3(to.X,0,to.Z)/1f+Vector3.Up*12f; SetState(Hop); }
                break;
            case Hop:
                Velocity+=Vector3.Down*24f*dt; MoveAndSlide();
                // The 0.3 s guard keeps the take-off frame, still on the floor, from ending the
                // hop.
                if(T>.3f&&IsOnFloor()) { _cd=Rng.RandfRange(1.4f,2.4f); SetState(Walk); }
                break;
        }
        // Checked every tick after the state logic. The Phase==1 test makes the switch happen
        // once, when HP falls below half.
        if(Phase==1&&S!=null&&S.Hp<S.MaxHp*.5f) { Phase=2; World.I?.BossPhase(2,"Boiling Over!"); Broadcast(Attack_Phase,GlobalPosition,Vector3.Zero); }
    }
    /// <summary>
    /// Sits 2.2 along the spout's local up axis, near the top of its lathe profile.
    /// </summary>
    private Vector3 SpoutTip=>_spout.GlobalPosition+_spout.GlobalBasis.Y*2.2f;
    public override void Attack(byte attack,Vector3 a,Vector3 b,float f)
    {
        switch(attack)
        {
            case Attack_Vent: AddHazard(HazardKind.SteamColumn,a,Vector3.Zero,f,Dmg); Sfx.At("steam_vent",a,4f,1f,.06f); Fx.Puff(a+Vector3.Up*4.5f,4,2,0,.9f,Vector3.Up*6); break;
            // The cone deals half damage and the hop's landing pool deals 1.3 times damage.
            case Attack_Spray: AddHazard(HazardKind.SteamCone,a,b,f,Dmg*.5f); Sfx.At("steam_spray",a,2f,1f,.06f); break;
            case Attack_Hop: AddHazard(HazardKind.SteamPool,a,Vector3.Zero,f,Dmg*1.3f); Bark("Hup!"); break;
            case Attack_Phase: Bark("I'm BOILING OVER!"); Sfx.At("whistle",GlobalPosition+Vector3.Up*5,6f,1.3f); break;
            case Attack_Whistle: Sfx.At("whistle",GlobalPosition+Vector3.Up*5,4f,1f); Main.I.Hud?.Toast("The Kettle's whistling. Get ready to jump!"); break;
        }
    }
    protected override void Animate(float dt)
    {
        // Shake and stride use engine ticks, not T, so they run continuously.
        float t=Time.GetTicksMsec()/1000f; bool open=State==LidOpen;
        float shake=State==Building?Mathf.Sin(t*70)*.12f:0;
        // An open lid rises 1.4, slides 1.2 forward and tilts 0.9 rad. While Building it jitters
        // up by the shake's absolute value.
        _lid.Position=new Vector3(0,4.3f+(open?1.4f:Mathf.Abs(shake)),open?1.2f:0);
        _lid.Rotation=new Vector3(open?.9f:shake*.4f,0,shake);
        _core.Visible=open;
        // The body swells up to 10% over the 1.6 s build, and only half as much vertically. At
        // T=0.8, sw is 1.05 and height is 1.025.
        float sw=State==Building?1f+Mathf.Min(T/1.6f,1)*.1f:1f; _body.Scale=new Vector3(sw,1+(sw-1)*.5f,sw);
        bool mouth=State==Vent||State==Spraying; _body.SetInstanceShaderParameter(Paint.MouthOpen,mouth?1f:.2f);
        if(State==Building&&Rng.Randf()<.5f) Fx.Puff(SpoutTip,1.2f,2,0,.5f,_spout.GlobalBasis.Y*4);
        float ws=State==Walk?t*5:0;
        for(int s=0;s<2;s++)
        {
            // The legs are half a cycle apart, and only the positive half of the sine lifts a
            // foot, so the feet rise in turn by up to 0.5.
            float sd=s==0?-1:1; float lift=State==Walk?Mathf.Max(0,Mathf.Sin(ws+s*Mathf.Pi))*.5f:0;
            Vector3 foot=new(sd*1.4f,.35f+lift,Mathf.Cos(ws+s*Mathf.Pi)*.6f);
            Enemy.SetHose(_legs[s],new Vector3(sd*1.1f,1.3f,0),new Vector3(sd*1.9f,.9f,-.3f),foot);
            _boots[s].Position=foot+new Vector3(0,-.1f,-.3f);
        }
    }
}
