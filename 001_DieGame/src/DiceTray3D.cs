using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
namespace Die.Game;
// Lightweight 3D pass for d6s: visible throw, clattery tray, face results.
public partial class DiceTray3D:Node3D{
 Camera3D _camera;Node3D _table;AudioStreamPlayer _audio;float _soundCooldown,_width=13.8f,_depth=3.2f;bool _active;Vector2[] _anchors=System.Array.Empty<Vector2>();
 /// <summary>
 /// A fixed seed keeps throw jitter and sound choice the same from run to run. FaceBases maps face
 /// index to an orientation whose +Z is that face's normal.
 /// </summary>
 readonly List<Piece>_pieces=[];readonly Random _visualRandom=new(86431);readonly List<AudioStreamWav>_impacts=[];float _dieSize;static readonly Basis[]FaceBases={new(Vector3.Up,-Mathf.Pi/2),new(Vector3.Right,-Mathf.Pi/2),Basis.Identity,new(Vector3.Right,Mathf.Pi/2),new(Vector3.Up,Mathf.Pi/2),new(Vector3.Up,Mathf.Pi)};
 // covers both the physical fly and the blend back into the portrait's face
 public bool IsRolling=>_pieces.Any(piece=>piece.Rolling||piece.Docking&&piece.FromThrow);
 public bool IsAnimating=>_pieces.Any(piece=>piece.Rolling||piece.Docking);
 public int BodyCount=>_pieces.Count;
 public bool IsThrowing(int index)=>index<_pieces.Count&&(_pieces[index].Rolling||(_pieces[index].Docking&&_pieces[index].FromThrow));public bool IsLaunching(int index)=>_pieces[index].Launching;public float GetFaceBlend(int index)=>_pieces[index].FaceBlend;
 // committed state, including a dice's final screen after its throw has ended
 public TrayDie GetDieState(int index)=>_pieces[index].State;
 // the pre-throw face shown while an active launch marker is still visible
 public TrayDie GetDisplayedDieState(int index)=>_pieces[index].LaunchState??_pieces[index].State;
 public int CollisionCount{get;private set;}public int DiceCollisionCount{get;private set;}
 public IReadOnlyList<string>RollingIds=>_pieces.Where(piece=>piece.Rolling||(piece.Docking&&piece.FromThrow)).Select(piece=>piece.State.Id).ToArray();
 // process state and motion readback (the tray lives in its own world)
 public object AnimationDiagnostics()=>new{Active=_active,Mode=ProcessMode.ToString(),Processing=CanProcess(),Pieces=_pieces.Select(piece=>new{piece.State.Id,piece.Age,piece.Launching,piece.Rolling,piece.Docking,piece.FromThrow,piece.Body.Spinning,Y=piece.Body.Position.Y,Velocity=piece.Body.LinearVelocity.ToString(),Frozen=piece.Body.Freeze,Sleeping=piece.Body.Sleeping,Mode=piece.Body.ProcessMode.ToString(),Processing=piece.Body.CanProcess()}).ToArray()};
 // builds the camera, the impact sounds and the collider bounds
 public void Initialize(){
  _camera=new Camera3D{Projection=Camera3D.ProjectionType.Orthogonal,KeepAspect=Camera3D.KeepAspectEnum.Height,Position=new(0,13,8),Near=.1f,Far=70,Current=true};AddChild(_camera);_camera.LookAt(Vector3.Zero);
  _audio=new AudioStreamPlayer{VolumeDb=-14,MaxPolyphony=5};AddChild(_audio);
  for(int variant=0;variant<3;variant++)_impacts.Add(ImpactSound(variant));
  RebuildTable();
 }
 public void SetActive(bool active){_active=active;ProcessMode=active?ProcessModeEnum.Inherit:ProcessModeEnum.Disabled;}
 // the viewport size and portrait anchors the bounds; only a real change rebuilds & resettles
 public void Resize(Vector2I size,IReadOnlyList<Vector2>anchors,float dieSize){
  SubViewport viewport=(SubViewport)GetViewport();
  // Only a real change rebuilds the colliders and resettles, since SnapToResults would cancel any
  // throw in flight.
  if(viewport.Size==size&&_anchors.SequenceEqual(anchors)&&Mathf.IsEqualApprox(_dieSize,dieSize))return;
  viewport.Size=size;_anchors=anchors.ToArray();_dieSize=dieSize;
  float aspect=(float)size.X/Math.Max(1,size.Y);
  // keep the same orthographic dice-size ratio on scaled windows, while the
  // invisible walls use the actual camera frustum instead of a fixed "full HD" scene
  _camera.Size=1.3f/Math.Max(.01f,dieSize);
  // Walls are inset .8 from the visible width so a die never clips the frame edge.
  _width=_camera.Size*aspect-.8f;
  _depth=Math.Max(2.6f,_camera.Size/.868f-.7f);
  RebuildTable();SnapToResults();
 }
 public void Synchronize(IReadOnlyList<TrayDie>dice){
  // Bodies are rebuilt only when the id sequence differs, so the same dice in the same order keep
  // their in-flight state.
  if(_pieces.Count!=dice.Count||!_pieces.Select(piece=>piece.State.Id).SequenceEqual(dice.Select(die=>die.Id))){foreach(Piece piece in _pieces){RemoveChild(piece.Body);piece.Body.QueueFree();}_pieces.Clear();foreach(TrayDie die in dice)_pieces.Add(CreatePiece(die));SnapToResults();}
  // A dead die is frozen and removed from collisions at once. A live die whose kept flag or face
  // changed redocks, unless it is mid-throw, in which case the throw already ends on the new
  // result basis.
  for(int index=0;index<dice.Count;index++){Piece piece=_pieces[index];TrayDie next=dice[index];bool finalFaceChanged=next.Kept!=piece.State.Kept||next.FaceIndex!=piece.State.FaceIndex;piece.PreviousState=piece.State;piece.State=next;if(!next.Alive){piece.Rolling=piece.Docking=piece.Launching=false;piece.FaceBlend=1;piece.LaunchState=null;piece.Body.Freeze=true;piece.Body.CollisionLayer=0;}else if(finalFaceChanged&&!IsThrowing(index))BeginDock(piece);}
 }
 public void Roll(IEnumerable<string>ids){HashSet<string>wanted=ids.ToHashSet(StringComparer.Ordinal);
  for(int index=0;index<_pieces.Count;index++){Piece piece=_pieces[index];if(!piece.State.Alive||!wanted.Contains(piece.State.Id))continue;
   // LaunchState keeps the face that was shown before the throw, so overlays can keep drawing it
   // during the launch blend.
   piece.Age=0;piece.Rolling=true;piece.FromThrow=true;piece.Docking=false;piece.Launching=true;piece.FaceBlend=1;piece.LaunchState=piece.PreviousState??piece.State;piece.ContactAge=0;DieBody body=piece.Body;body.StopSpin();body.Position=DockPosition(index);body.CollisionLayer=1;body.Freeze=false;body.Sleeping=false;
   float side=index%2==0?-1:1;body.LinearVelocity=new(Next(-.25f,.25f),Next(4.3f,4.6f),side*Next(.15f,.3f));body.AngularVelocity=Vector3.Zero;}
 }
 public void SnapToResults(){
  for(int index=0;index<_pieces.Count;index++){Piece piece=_pieces[index];piece.Body.Freeze=true;piece.Body.StopSpin();piece.Rolling=false;piece.Docking=false;piece.Launching=false;piece.LaunchState=null;piece.FaceBlend=1;piece.FromThrow=false;piece.Body.Visible=false;piece.Body.Position=DockPosition(index);piece.Body.Basis=ResultBasis(index);piece.Body.CollisionLayer=(uint)(piece.State.Alive?1:0);}
 }
 // normalized center for overlay panel placement
 public Vector2 ScreenPosition(int index){
  if(index>=_pieces.Count)return new Vector2(.5f,.5f);
  return _camera.UnprojectPosition(_pieces[index].Body.Position)/(Vector2)((SubViewport)GetViewport()).Size;
 }
 // orthonormal basis whose Z (+Z) is the requested face's normal; used to project
 // the overlay pip pattern onto the die
 public static Basis CubeFaceBasis(int face)=>FaceBases[face];
 // normalized point on the tabletop (y = 0); when the die is face-on the plain
 // screen position and this coincide, when tumbling this stays on the
 // tabletop instead of floating in mid-air
 public Vector2 ScreenGroundPosition(int index){Vector3 ground=_pieces[index].Body.Position;ground.Y=0;return _camera.UnprojectPosition(ground)/(Vector2)((SubViewport)GetViewport()).Size;}
 // how squarely a face turns toward the light (0.7..1.0); a cheap stand-in
 // for a normal-map shader, it keeps the pips readable between the shaded 3D poses
 public float FaceLight(int index,int face){Vector3 normal=_pieces[index].Body.Basis*FaceBases[face].Z;return .7f+.3f*Math.Max(0,normal.Dot(new Vector3(-.35f,.9f,.4f).Normalized()));}
 // screen mapping of the face's textured quad: +X/+Y are the texture's right/down
 // at the unit-scaled quad. This keeps the footprint exact even when the die is
 // viewed face-on (no box rim in view).
 public Transform2D ScreenFaceTransform(int index,int face){Piece piece=_pieces[index];Basis faceBasis=FaceBases[face];Vector2 viewportSize=(Vector2)((SubViewport)GetViewport()).Size;
  Vector2 Project(Vector3 local)=>_camera.UnprojectPosition(piece.Body.Transform*local)/viewportSize;
  // The quad spans ±.45 around a face centre .45 out along its normal. Doubling the half-extents
  // gives unit-scaled axes, and -Y is used because texture Y runs down.
  Vector3 center=faceBasis.Z*.45f;Vector2 centerPosition=Project(center);return new Transform2D((Project(center+faceBasis.X*.45f)-centerPosition)*2f,(Project(center-faceBasis.Y*.45f)-centerPosition)*2f,centerPosition);}
 public Rect2 ScreenBounds(int index){if(index>=_pieces.Count)return new Rect2(.4f,.4f,.1f,.1f);
  DieBody body=_pieces[index].Body;Vector2 viewportSize=(Vector2)((SubViewport)GetViewport()).Size;Vector2 minimum=new(float.MaxValue,float.MaxValue),maximum=new(float.MinValue,float.MinValue);
  // Projects the eight corners of a .92 cube, slightly larger than the .88 collider, and takes
  // their screen min and max.
  foreach(float localX in new[]{-.46f,.46f})foreach(float localY in new[]{-.46f,.46f})foreach(float localZ in new[]{-.46f,.46f}){Vector2 point=_camera.UnprojectPosition(body.Transform*new Vector3(localX,localY,localZ))/viewportSize;minimum=minimum.Min(point);maximum=maximum.Max(point);}
  return new Rect2(minimum,maximum-minimum);
 }
 public Vector3 BodyPosition(int index)=>_pieces[index].Body.Position;public int UpFace(int index){Basis basis=_pieces[index].Body.Basis;return Enumerable.Range(0,6).MaxBy(face=>(basis*FaceBases[face].Z).Dot(Vector3.Up));}
 public override void _PhysicsProcess(double delta){
  // Sound cooldown ticks only while active; impacts within .045s of each other are dropped.
  if(!_active)return;float time=(float)delta;_soundCooldown=Math.Max(0,_soundCooldown-time);
  for(int index=0;index<_pieces.Count;index++){Piece piece=_pieces[index];piece.Age+=time;
   // For the first .11s the pre-throw face fades out (FaceBlend 1 to 0) before the body is handed
   // to the spin. The continue holds the die at its dock until then.
   if(piece.Launching){float amount=Mathf.Clamp(piece.Age/.11f,0,1);piece.FaceBlend=1-SmootherStep(amount);if(amount<1)continue;LaunchBody(piece,index);}
   // Docking waits until the scripted spin has finished. It then starts after .85s, or after .3s
   // once the die has been low and nearly still vertically for more than .05s. ContactAge resets
   // on any frame off the floor.
   if(piece.Rolling){bool onFloorContact=piece.Body.Position.Y<.75f&&Math.Abs(piece.Body.LinearVelocity.Y)<.6f;piece.ContactAge=onFloorContact?piece.ContactAge+time:0;if(!piece.Body.Spinning&&(piece.Age>.85f||(piece.Age>.3f&&piece.ContactAge>.05f)))BeginDock(piece);}
   if(!piece.Docking)continue;
   float dockProgress=Mathf.Clamp(piece.Age/piece.DockDuration,0,1),eased=SmootherStep(dockProgress);if(piece.FromThrow)piece.FaceBlend=eased;Vector3 target=DockPosition(index);
   float dockProgressSquared=dockProgress*dockProgress,dockProgressCubed=dockProgressSquared*dockProgress;
   // Cubic Hermite curve from From, starting at FromVelocity scaled by DockDuration, to the anchor
   // at zero velocity. At dockProgress=0 it sits at From, at 1 at target, so a thrown die leaves along
   // its flight direction without a kink.
   piece.Body.Position=piece.From*(2*dockProgressCubed-3*dockProgressSquared+1)+piece.FromVelocity*piece.DockDuration*(dockProgressCubed-2*dockProgressSquared+dockProgress)+target*(-2*dockProgressCubed+3*dockProgressSquared);
   // A thrown die keeps its landed rotation while FaceBlend fades in the overlay face; only a
   // non-throw redock slerps toward the result basis.
   piece.Body.Quaternion=piece.FromThrow?piece.FromRotation:piece.FromRotation.Slerp(ResultBasis(index).GetRotationQuaternion(),eased);
   if(dockProgress>=1){piece.Docking=piece.FromThrow=false;piece.FaceBlend=1;piece.Body.Visible=false;piece.Body.CollisionLayer=1;}
  }
 }
 /// <summary>
 /// Freezing and clearing the collision layer hands the body to the scripted dock curve. A throw
 /// carries its live velocity and takes .26s; a face change docks from rest in .16s.
 /// </summary>
 void BeginDock(Piece piece){piece.FromVelocity=piece.FromThrow?piece.Body.LinearVelocity:Vector3.Zero;piece.Body.Freeze=true;piece.Body.CollisionLayer=0;piece.Rolling=false;piece.Docking=true;piece.Age=0;piece.DockDuration=piece.FromThrow?.26f:.16f;piece.FaceBlend=piece.FromThrow?0:1;piece.Body.LinearVelocity=piece.Body.AngularVelocity=Vector3.Zero;piece.From=piece.Body.Position;piece.FromRotation=piece.Body.Quaternion.Normalized();}
 void LaunchBody(Piece piece,int index){piece.Launching=false;piece.LaunchState=null;piece.FaceBlend=0;float side=index%2==0?-1:1;
  piece.Body.SpinTo(ResultBasis(index).GetRotationQuaternion(),new(Next(7,10)*side,Next(-4,4),Next(6,9)*-side),Next(.2f,.23f));}
 static float SmootherStep(float t)=>t*t*t*(t*(t*6-15)+10);
 /// <summary>
 /// Intersects the camera ray through the anchor with the plane y=.46 (half a die above the table),
 /// so a docked die rests on the table under its anchor. With no anchor for this index it falls
 /// back to the table centre.
 /// </summary>
 Vector3 DockPosition(int index){if(index>=_anchors.Length)return new(0,.46f,0);Vector2 screen=_anchors[index]*(Vector2)((SubViewport)GetViewport()).Size;Vector3 origin=_camera.ProjectRayOrigin(screen),direction=_camera.ProjectRayNormal(screen);return origin+direction*((.46f-origin.Y)/direction.Y);}
 /// <summary>
 /// Small yaw per index (-.08, 0, +.08 rad for index%3 of 0, 1, 2) so rows of dice don't look
 /// identical. The Right rotation turns the face's +Z up toward the camera, and the inverted face
 /// basis brings the rolled face to +Z first. FaceIndex is clamped, so out-of-range values still
 /// show face 0 or 5.
 /// </summary>
 Basis ResultBasis(int index)=>new Basis(Vector3.Up,((index%3)-1)*.08f)*new Basis(Vector3.Right,-Mathf.Pi/2)*FaceBases[Math.Clamp(_pieces[index].State.FaceIndex,0,5)].Inverse();
 Piece CreatePiece(TrayDie state){DieBody body=new(){Name="Die_"+_pieces.Count,Mass=.65f,Freeze=true,GravityScale=1.7f,Visible=false,LockRotation=true,LinearDamp=1.2f,AngularDamp=1.8f,ContinuousCd=true,ContactMonitor=true,MaxContactsReported=6,PhysicsMaterialOverride=new(){Friction=.72f,Bounce=.27f}};body.AddChild(new CollisionShape3D{Shape=new BoxShape3D{Size=Vector3.One*.88f,Margin=.02f}});AddChild(body);
  body.BodyEntered+=other=>{CollisionCount++;if(other is RigidBody3D)DiceCollisionCount++;
   // Slow contacts below .7 m/s are counted but make no sound.
   if(!_active||_soundCooldown>0||body.LinearVelocity.Length()<.7f)return;_soundCooldown=.045f;_audio.Stream=_impacts[_visualRandom.Next(_impacts.Count)];_audio.PitchScale=Next(.88f,1.12f);_audio.Play();};
  return new(){Body=body,State=state};
 }
 void RebuildTable(){if(_table!=null){RemoveChild(_table);_table.QueueFree();}
  _table=new Node3D{Name="DiceTrayColliders"};AddChild(_table);
  AddCollider(new(0,-.16f,0),new(_width,.3f,_depth));
  foreach(int x in new[]{-1,1}){AddCollider(new(x*(_width/2+.08f),.18f,0),new(.22f,.66f,_depth+.4f));AddCollider(new(0,.18f,x*(_depth/2+.08f)),new(_width+.4f,.66f,.22f));}
 }
 void AddCollider(Vector3 position,Vector3 size){StaticBody3D body=new(){Position=position};body.AddChild(new CollisionShape3D{Shape=new BoxShape3D{Size=size}});_table.AddChild(body);}
 float Next(float min,float max)=>min+(float)_visualRandom.NextDouble()*(max-min);
 sealed class Piece{public required DieBody Body;public required TrayDie State;public TrayDie PreviousState,LaunchState;public bool Launching,Rolling,Docking,FromThrow;public Vector3 From,FromVelocity;public Quaternion FromRotation;public float DockDuration,ContactAge,Age=2,FaceBlend=1;}
 partial class DieBody:RigidBody3D{
  Quaternion _from,_result;Vector3 _axis;float _age,_duration;public bool Spinning{get;private set;}
  /// <summary>
  /// _from is taken from the current quaternion, so the spin starts from whatever pose the body
  /// holds now.
  /// </summary>
  public void SpinTo(Quaternion result,Vector3 axis,float duration){_from=Quaternion.Normalized();_result=result;_axis=axis.Normalized();_age=0;_duration=duration;Spinning=true;}
  public void StopSpin()=>Spinning=false;
  /// <summary>
  /// Rotation is driven here, not by the solver. The body spins a full turn about _axis on top of a
  /// slerp toward the result, so at t=1 it lands exactly on the rolled face. Angular velocity is
  /// zeroed so physics never adds tumble of its own.
  /// </summary>
  public override void _IntegrateForces(PhysicsDirectBodyState3D state){if(!Spinning)return;_age+=state.Step;float t=Mathf.Clamp(_age/_duration,0,1),eased=t*t*(3-2*t);Quaternion q=t>=1?_result:new Quaternion(_axis,Mathf.Tau*eased)*_from.Slerp(_result,eased);state.Transform=new Transform3D(new(q),state.Transform.Origin);state.AngularVelocity=Vector3.Zero;if(t>=1)Spinning=false;}
 }
 /// <summary>
 /// A 1874-sample 16-bit little-endian buffer, about 85ms at 22050Hz. Low-passed noise plus a
 /// variant-pitched sine fade out with exp(-65t).
 /// </summary>
 static AudioStreamWav ImpactSound(int variant){byte[]data=new byte[3748];Random random=new(713+variant);double low=0;for(int index=0;index<data.Length/2;index++){double time=index/22050.0;low=low*.35+(random.NextDouble()*2-1)*.65;short sample=(short)((low*.65+Math.Sin(time*(740+variant*170)*Math.Tau)*.35)*Math.Exp(-time*65)*14000);data[index*2]=(byte)sample;data[index*2+1]=(byte)(sample>>8);}
  return new AudioStreamWav{Format=AudioStreamWav.FormatEnum.Format16Bits,MixRate=22050,Data=data};}
}
