/*
 * Runs a grave revival ritual on the server and sends its replies to clients. Clients send Request
 * packages holding an action code, their own character ZDOID and a grave ZDOID. Receive checks
 * ownership and eligibility, then keeps one Session per grave, along with helper claims and hold
 * timers. It answers on Reply. Sessions, members, awakenings and Finished are static tables shared
 * by Receive, End, Release, SendRoster and Tick. Tick must run periodically on the server to drop
 * silent peers, resend rosters every second and end or release stale sessions.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace HelResurrection{
public static class Network{
public static Vector3 RoomAbove(Vector3 gravePosition)=>new Vector3(gravePosition.x,gravePosition.y+500f,gravePosition.z);
/// <summary>
/// Every new session joins the room of the first enumerated session. Only when none exist is a room
/// placed 500 units above the grave, so a grave at y=20 gets a room at y=520.
/// </summary>
static Vector3 ActiveRoomOrAbove(Vector3 gravePosition)=>Sessions.Count>0?Sessions.Values.First().Room:RoomAbove(gravePosition);
/// <summary>
/// Calls GetServerPeerID through reflection and yields 0 when no routed RPC instance exists.
/// </summary>
public static long ServerId=>ZRoutedRpc.instance==null?0:(long)AccessTools.Method(typeof(ZRoutedRpc),"GetServerPeerID").Invoke(ZRoutedRpc.instance,null);
public static readonly Dictionary<ZDOID,Session> Sessions=new Dictionary<ZDOID,Session>();
const string Request="selbedor.helresurrection.request";const string Reply="selbedor.helresurrection.reply";const string RitualSound="selbedor.helresurrection.ritualSound";
public const float PraySeconds=4f;public const float ReviveSeconds=4f;
public sealed class Session{
/// <summary>
/// Slot picks one of ten altar positions inside the shared room.
/// </summary>
public ZDOID Dead,Grave,Helper;public long DeadPeer,HelperPeer;public Vector3 Room,Return;public int Slot;
/// <summary>
/// HoldStage is 0 when idle, 1 while praying at the grave and 2 while reviving at the altar.
/// SoundStage remembers the last broadcast sound stage for throttling.
/// </summary>
public float DeadSeen,HelperSeen,HoldStarted,LastHold;public int HoldStage;public int SoundStage;public float NextSound;
}
/// <summary>
/// Dead characters whose session has ended; action 0 rejects them so an ended session cannot be
/// reopened.
/// </summary>
static readonly HashSet<ZDOID> Finished=new HashSet<ZDOID>();
static readonly Dictionary<ZDOID,Awakening> awakenings=new Dictionary<ZDOID,Awakening>();
static float nextRoster;
/// <summary>
/// A granted revive waiting up to 60 seconds for the dead client to confirm with action 6 that it
/// stands alive inside the room.
/// </summary>
sealed class Awakening{public Session Session;public long PlayerId;public float Expires;}
/// <summary>
/// A peer bound to a room. Seen is refreshed by its requests, and Tick drops the entry after 15
/// seconds of silence.
/// </summary>
sealed class Member{public ZDOID Character;public Vector3 Return,Room;public float Seen;}
static readonly Dictionary<long,Member> members=new Dictionary<long,Member>();
public static void Reset(){Sessions.Clear();Finished.Clear();awakenings.Clear();members.Clear();nextRoster=0f;RitualAudio.ClearRemote();}
public static void Register(ZRoutedRpc rpc){rpc.Register<ZPackage>(Request,Receive);rpc.Register<ZPackage>(Reply,Client.Receive);rpc.Register<ZPackage>(RitualSound,RitualAudio.Receive);}
public static void Send(int action,ZDOID grave){
Player player=Player.m_localPlayer;if(!player||ZRoutedRpc.instance==null||ZNet.GetConnectionStatus()!=ZNet.ConnectionStatus.Connected)return;
ZPackage p=new ZPackage();p.Write(action);p.Write(player.GetZDOID());p.Write(grave);
ZRoutedRpc.instance.InvokeRoutedRPC(ServerId,Request,p);
}
public static void Respond(long peer,int action,Session s){
ZPackage p=new ZPackage();p.Write(action);p.Write(s.Grave);p.Write(s.Dead);p.Write(s.Room);p.Write(s.Return);p.Write(s.Slot);
ZRoutedRpc.instance.InvokeRoutedRPC(peer,Reply,p);
}
static void ProgressReply(Session s,float progress){
// Action 7 carries the progress and the server time so clients can align their bars; the helper
// gets a copy only while one is assigned.
ZPackage p=new ZPackage();p.Write(7);p.Write(s.Grave);p.Write(s.Dead);p.Write(s.Room);p.Write(s.Return);p.Write(s.Slot);p.Write(progress);p.Write(ZNet.instance.GetTimeSeconds());
ZRoutedRpc.instance.InvokeRoutedRPC(s.DeadPeer,Reply,p);
if(s.Helper!=ZDOID.None)ZRoutedRpc.instance.InvokeRoutedRPC(s.HelperPeer,Reply,p);
}
/// <summary>
/// The -1 progress is sent only if a revive hold was active, telling clients to clear their bar.
/// </summary>
static void ClearProgress(Session s){Sound(s,0);if(s.HoldStage==2)ProgressReply(s,-1f);s.HoldStage=0;}
public static bool Eligible(ZDO grave,out ZDO dead){
dead=grave==null?null:ZDOMan.instance.GetZDO(grave.GetZDOID(Plugin.WaitingKey));
// Requires a two-way link: the grave's WaitingKey names the dead ZDO, which is dead and waiting
// and whose GraveKey names this grave back.
return grave!=null&&dead!=null&&dead.GetBool(ZDOVars.s_dead,false)&&dead.GetBool(Plugin.WaitingKey,false)&&dead.GetZDOID(Plugin.GraveKey)==grave.m_uid;
}
public static void Receive(long sender,ZPackage pkg){
if(!ZNet.instance||!ZNet.instance.IsServer())return;
try{
// Oversized packages are dropped before any field is read.
if(pkg.GetArray().Length>128)return;
int action=pkg.ReadInt();ZDOID d=pkg.ReadZDOID(),gid=pkg.ReadZDOID();
ZDO dead=ZDOMan.instance.GetZDO(d),grave=ZDOMan.instance.GetZDO(gid);
// A sender may only act for a character ZDO it owns.
if(dead==null||dead.GetOwner()!=sender)return;
Member isolatedMember;
// Action 10 is a member keepalive, answered with code 11 carrying only the room and the return
// point.
if(action==10&&members.TryGetValue(sender,out isolatedMember)&&isolatedMember.Character==d){
isolatedMember.Seen=Time.unscaledTime;Respond(sender,11,new Session{Room=isolatedMember.Room,Return=isolatedMember.Return});return;
}
Member revokedMember;
// Action 5 from a member leaves the room and releases every session it was helping without sending
// it back.
if(action==5&&members.TryGetValue(sender,out revokedMember)&&revokedMember.Character==d){
members.Remove(sender);
foreach(Session expelled in Sessions.Values.Where(s=>s.Helper==d).ToArray())Release(expelled,false);
SendRoster();return;
}
if(action==6){
Awakening answer;
if(!awakenings.TryGetValue(gid,out answer)||sender!=answer.Session.DeadPeer||answer.PlayerId==0L||dead.GetLong(ZDOVars.s_playerID,0)!=answer.PlayerId)return;
// The confirmation counts only if the character is alive, inside the room and within the 60-second
// window.
if(dead.GetBool(ZDOVars.s_dead,false)||Time.unscaledTime>answer.Expires||!Chamber.Contains(dead.GetPosition(),answer.Session.Room))return;
members[sender]=new Member{Character=d,Return=answer.Session.Return,Room=answer.Session.Room,Seen=Time.unscaledTime};
awakenings.Remove(gid);
Sound(answer.Session,3,dead.GetPosition());return;
}
if(action==0){
ZDO confirmed;
if(Finished.Contains(d)||!Eligible(grave,out confirmed)||confirmed.m_uid!=d)return;
Session s;
if(!Sessions.TryGetValue(gid,out s)){
// Takes the lowest slot from 0 to 9 not used by any session. The return point falls back to the
// grave position when ReturnKey is unset.
s=new Session{Dead=d,Grave=gid,DeadPeer=sender,Room=ActiveRoomOrAbove(grave.GetPosition()),Slot=Enumerable.Range(0,10).First(i=>Sessions.Values.All(active=>active.Slot!=i)),Return=grave.GetVec3(Plugin.ReturnKey,grave.GetPosition())};
Sessions.Add(gid,s);members[sender]=new Member{Character=d,Return=s.Return,Room=s.Room,Seen=Time.unscaledTime};SendRoster();
}
// Tick ends the session if this timestamp goes more than 12 seconds without a refresh.
s.DeadSeen=Time.unscaledTime;
Member bondedDead;if(members.TryGetValue(sender,out bondedDead))bondedDead.Seen=Time.unscaledTime;
Respond(sender,0,s);
return;
}
Session session;if(!Sessions.TryGetValue(gid,out session))return;
if(action==4&&d==session.Dead){End(session,false);return;}
if(action==5&&d==session.Helper){Release(session,true);return;}
ZDO waitingSoul;
// The remaining actions come from a living character other than the dead one.
if(!Eligible(grave,out waitingSoul)||dead.GetBool(ZDOVars.s_dead,false)||d==session.Dead)return;
float now=Time.unscaledTime;
if(action==1){
if(Vector3.Distance(dead.GetPosition(),grave.GetPosition())>4f)return;
if(session.Helper!=ZDOID.None&&session.Helper!=d)return;
// A session has at most one helper, and a character may help only one session.
if(Sessions.Values.Any(s=>s!=session&&s.Helper==d))return;
session.Helper=d;session.HelperPeer=sender;session.HelperSeen=now;
bool entered=Hold(session,1,now,PraySeconds);
Sound(session,1);
if(!entered)return;
ClearProgress(session);
// After four seconds of praying, the helper is sent into the room and bound to it as a member.
Respond(sender,1,session);members[sender]=new Member{Character=d,Return=session.Return,Room=session.Room,Seen=now};SendRoster();
return;
}
if(action!=2&&action!=3)return;
Member boundHelper;if(!members.TryGetValue(sender,out boundHelper)||boundHelper.Character!=d)return;
boundHelper.Seen=now;
// Actions 2 and 3 are accepted only from members bound to this session's room.
if((boundHelper.Room-session.Room).sqrMagnitude>1f)return;
// An unclaimed session can be taken by a room member standing within 3 units of its altar, which
// gives up any other session that member held.
if(action==2&&session.Helper==ZDOID.None&&Vector3.Distance(dead.GetPosition(),session.Room+Chamber.AltarPosition(session.Slot))<=3f){
foreach(Session expelled in Sessions.Values.Where(s=>s!=session&&s.Helper==d).ToArray())Release(expelled,false);
session.Helper=d;session.HelperPeer=sender;
}
if(d!=session.Helper)return;
session.HelperSeen=now;
Respond(sender,4,session);
if(action==3){ClearProgress(session);return;}
if(Vector3.Distance(dead.GetPosition(),session.Room+Chamber.AltarPosition(session.Slot))>3f){ClearProgress(session);return;}
bool revive=Hold(session,2,now,ReviveSeconds);
Sound(session,2);
// Progress is the elapsed hold over four seconds; HoldStarted 10 and now 12 give 0.5.
if(revive)End(session,true);else ProgressReply(session,Mathf.Clamp01((now-session.HoldStarted)/ReviveSeconds));
}catch(Exception ex){Plugin.Error(ex);}
}
/// <summary>
/// Broadcasts to every peer. A repeat of the same stage is throttled to once per 0.3 seconds, and a
/// stop is sent only if a sound is playing. Stage 3 is keyed by the grave at the given position.
/// Other stages are keyed by the helper, with a start time backdated to HoldStarted.
/// </summary>
static void Sound(Session session,int stage,Vector3? position=null){
if(session.Helper==ZDOID.None||ZRoutedRpc.instance==null)return;
if(stage==0&&session.SoundStage==0)return;
if(stage!=0&&session.SoundStage==stage&&Time.unscaledTime<session.NextSound)return;
ZDO helper=ZDOMan.instance.GetZDO(session.Helper);
if(helper==null&&!position.HasValue)return;
session.SoundStage=stage;session.NextSound=Time.unscaledTime+0.3f;
ZPackage pkg=new ZPackage();pkg.Write(stage==3?session.Grave:session.Helper);pkg.Write(stage);
pkg.Write(position??helper.GetPosition());
pkg.Write(stage==3?ZNet.instance.GetTimeSeconds():ZNet.instance.GetTimeSeconds()-(Time.unscaledTime-session.HoldStarted));
ZRoutedRpc.instance.InvokeRoutedRPC(0L,RitualSound,pkg);
}
public static bool Hold(Session s,int stage,float now,float duration){
// The timer restarts when the stage changes or reports are more than 0.7 seconds apart. Reports
// every 0.5 seconds reach four seconds; a 0.8-second gap starts over.
if(s.HoldStage!=stage||now-s.LastHold>0.7f){s.HoldStage=stage;s.HoldStarted=now;}
s.LastHold=now;return now-s.HoldStarted>=duration;
}
/// <summary>
/// The peer is captured before clearing, and reply 3 goes out only if a helper was actually
/// removed.
/// </summary>
public static void Release(Session s,bool returnHelper=true){long peer=s.HelperPeer;bool changed=s.Helper!=ZDOID.None;ClearProgress(s);s.Helper=ZDOID.None;s.HelperPeer=0;if(changed&&returnHelper)Respond(peer,3,s);}
public static void End(Session s,bool revive){
Sound(s,0);
// On revive the dead peer stays a member so its action 6 can be checked. Otherwise the helper is
// sent back only when no other session shares the room.
Sessions.Remove(s.Grave);Finished.Add(s.Dead);if(!revive)members.Remove(s.DeadPeer);SendRoster();
if(revive){
awakenings[s.Grave]=new Awakening{Session=s,PlayerId=ZDOMan.instance.GetZDO(s.Dead)?.GetLong(ZDOVars.s_playerID,0L)??0L,Expires=Time.unscaledTime+60f};
Respond(s.DeadPeer,2,s);
if(s.Helper!=ZDOID.None)Respond(s.HelperPeer,6,s);
}else Release(s,!Sessions.Values.Any(other=>(other.Room-s.Room).sqrMagnitude<1f));
}
public static void Tick(){
if(!ZNet.instance||!ZNet.instance.IsServer())return;
foreach(KeyValuePair<long,Member> stale in members.ToArray())if(Time.unscaledTime-stale.Value.Seen>15f)members.Remove(stale.Key);
if(Time.unscaledTime>=nextRoster){nextRoster=Time.unscaledTime+1f;SendRoster();}
foreach(KeyValuePair<ZDOID,Awakening> expired in awakenings.ToArray())if(Time.unscaledTime>expired.Value.Expires)awakenings.Remove(expired.Key);
foreach(Session s in Sessions.Values.ToArray()){
ZDO dead;
// Ends sessions whose grave link broke or whose dead client has been silent for more than 12
// seconds.
if(!Eligible(ZDOMan.instance.GetZDO(s.Grave),out dead)||Time.unscaledTime-s.DeadSeen>12f){End(s,false);continue;}
if(s.HoldStage!=0&&Time.unscaledTime-s.LastHold>0.7f)ClearProgress(s);
// A helper silent for more than 2 seconds is released, and sent back only if it is no longer a
// member.
if(s.Helper!=ZDOID.None&&Time.unscaledTime-s.HelperSeen>2f)Release(s,!members.ContainsKey(s.HelperPeer));
}
}
static void SendRoster(){
if(ZRoutedRpc.instance==null)return;
foreach(KeyValuePair<long,Member> entry in members.ToArray()){
// Each member gets code 8 listing the sessions in its own room, with a name fallback of "Viking".
Session[] room=Sessions.Values.Where(s=>(s.Room-entry.Value.Room).sqrMagnitude<1f).ToArray();
ZPackage pkg=new ZPackage();pkg.Write(8);pkg.Write(room.Length);
foreach(Session s in room){pkg.Write(s.Grave);pkg.Write(s.Dead);pkg.Write(s.Slot);pkg.Write(ZDOMan.instance.GetZDO(s.Dead)?.GetString("playerName","Viking")??"Viking");}
ZRoutedRpc.instance.InvokeRoutedRPC(entry.Key,Reply,pkg);
}
}
}
}
