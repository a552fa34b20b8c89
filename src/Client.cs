/*
 * Client-side state machine for the Hel chamber, covering both a dead player who waits at an altar
 * and a living player who prays to rescue them. Wait marks the death, and Tick polls input and
 * sends periodic messages. Receive applies server messages by kind, calling Enter, Respawn or
 * Cancel. State lives in shared static fields, and Reset returns most of them, along with the
 * chamber, music and gesture helpers, to the idle state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
namespace HelResurrection;
	public static class Client
	{
		/// <summary>
		/// One soul shown in the chamber; Souls keys it by grave id, and Slot selects its altar.
		/// </summary>
		public sealed class Soul { public ZDOID Grave, Dead; public int Slot; public string Name = "Viking"; }
		public static bool Waiting, InChamber, AllowRespawn, RescueComplete, SpawningInHel;
		public static ZDOID Grave, Dead;
		public static Vector3? ReturnPoint, RevivePoint;
		public static Vector3 Room;
		public static int AltarSlot;
		public static readonly Dictionary<ZDOID, Soul> Souls = new Dictionary<ZDOID, Soul>();
	    public static readonly RespawnHold RespawnGesture = new RespawnHold();
	    public static readonly RevivalProgress Revival = new RevivalProgress();
	    public const float DeathSceneSeconds = 2.5f;
		public static float ReceivedProgress => Revival.Evaluate(Time.unscaledTime, ZNet.instance ? ZNet.instance.GetTimeSeconds() : 0);
		public static bool BeingRevived => Waiting && InChamber && Revival.Active(Time.unscaledTime);
		public static float Progress, DeathStarted = -1, ChamberEntered = -1;
		private static float nextSend, nextMembership, holdStart, lastServer, nextEmote, nextWake, wakeDeadline, landingStarted;
		private static ZDOID wakeGrave;
		private static ZDOID praying;
		private static bool holding, wakePending;
		private static Vector3? landing;
		/// <summary>
		/// Custom-data key that holds the return point as round-trip invariant "x|y|z" text, so
		/// Recover can parse it back in any locale.
		/// </summary>
		private const string Recovery = "selbedor.helresurrection.return";
		/// <summary>
		/// Takes the return point from the grave's data, falling back to the grave's position;
		/// zeroing nextSend makes the next Tick send at once.
		/// </summary>
		public static void Wait(Player p, TombStone grave)
		{
			Waiting = true;
			DeathStarted = Time.unscaledTime;
			ChamberEntered = -1;
			Grave = Plugin.Data(grave).m_uid;
			Dead = p.GetZDOID();
			ReturnPoint = Plugin.Data(grave).GetVec3(Plugin.ReturnKey, grave.transform.position);
			Plugin.Data(p).Set(Plugin.WaitingKey, true);
			nextSend = 0;
		}
		/// <summary>
		/// Sets the rigidbody, the transform and the networked position together so that all three
		/// agree after the jump.
		/// </summary>
		public static void Move(Player p, Vector3 point)
		{
			Rigidbody body = p.GetComponent<Rigidbody>();
			body.position = point;
			body.linearVelocity = Vector3.zero;
			p.transform.position = point;
			Plugin.Data(p).SetPosition(point);
			// Reset the fall start height so the teleport causes no fall damage.
			AccessTools.Field(typeof(Character), "m_maxAirAltitude").SetValue(p, point.y);
			ZNet.instance.SetReferencePosition(point);
			Physics.SyncTransforms();
		}
		/// <summary>
		/// Lands the player at a saved return point. The entry is removed even when it fails to
		/// parse, so it is tried only once.
		/// </summary>
		public static void Recover(Player p)
		{
			if (InChamber || SpawningInHel) return;
			if (!p.m_customData.TryGetValue(Recovery, out string data)) return;
			string[] parts = data.Split('|');
			if (parts.Length == 3 && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y) && float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
				Land(p, new Vector3(x, y, z));
			p.m_customData.Remove(Recovery);
		}
		public static void Receive(long sender, ZPackage pkg)
		{
			// Only server packets of at most 4096 bytes are read; a malformed packet throws into
			// the catch and is logged.
			if (sender != Network.ServerId || pkg.GetArray().Length > 4096) return;
			try
			{
				int kind = pkg.ReadInt();
				// Kind 8 replaces the soul list. It is parsed into a temporary map first, so a bad
				// count or slot returns without touching Souls, and a repeated grave keeps its
				// last entry.
				if (kind == 8)
				{
					int count = pkg.ReadInt();
					if (count < 0 || count > 10) return;
					var values = new Dictionary<ZDOID, Soul>();
					for (int i = 0; i < count; i++)
					{
						var soul = new Soul { Grave = pkg.ReadZDOID(), Dead = pkg.ReadZDOID(), Slot = pkg.ReadInt(), Name = pkg.ReadString() };
						if (soul.Slot < 0 || soul.Slot >= 10) return;
						values[soul.Grave] = soul;
					}
					Souls.Clear();
					foreach (var value in values) Souls[value.Key] = value.Value;
					return;
				}
				// Every other kind shares this header, which is read before the local-player
				// check.
				ZDOID grave = pkg.ReadZDOID(), dead = pkg.ReadZDOID();
				Vector3 room = pkg.ReadVector3(), back = pkg.ReadVector3();
				int slot = pkg.ReadInt();
				var p = Player.m_localPlayer;
				if (!p) return;
				if (kind == 0 && Waiting && Grave == grave && Dead == dead)
				{
					// Refreshes the silence timer. A death at t=100 joins the room only with a
					// packet received at t≥102.5.
					lastServer = Time.unscaledTime;
					// Let the death scene play before joining the shared Hel room.
					if (!InChamber && Time.unscaledTime - DeathStarted >= DeathSceneSeconds) Enter(p, grave, dead, room, back, slot);
				}
				else if (kind == 1 && !p.IsDead() && !InChamber && praying == grave)
				{
					// Kind 1 admits a living player only while they are praying at that same
					// grave.
					Enter(p, grave, dead, room, back, slot);
				}
				else if (kind == 2 && Waiting && Grave == grave && Dead == dead)
				{
					Room = room; AltarSlot = slot; ReturnPoint = back;
					Respawn(true);
				}
				else if (kind == 3 && InChamber && !Waiting && !RescueComplete && Grave == grave) Cancel();
				else if (kind == 4 && InChamber && !Waiting && Grave == grave) lastServer = Time.unscaledTime;
				else if (kind == 7 && InChamber && !RescueComplete && Grave == grave && Dead == dead)
				{
					// Feeds the reported progress and server time to Revival, which
					// ReceivedProgress then evaluates.
					Revival.Receive(pkg.ReadSingle(), pkg.ReadDouble(), Time.unscaledTime);
				}
				else if (kind == 6 && InChamber && !Waiting && Grave == grave && Dead == dead)
				{
					RescueComplete = true;
					StopHold();
					// The rescue is complete: hide the revived soul's body locally.
					Chamber.HideBody(grave);
				}
				else if (kind == 11 && InChamber && !Waiting) lastServer = Time.unscaledTime;
			}
			catch (Exception e) { Plugin.Error(e); }
		}
		/// <summary>
		/// The recovery entry is written before the move, so Recover can later bring the player
		/// back. Waiting souls stand at their altar; rescuers stand at the room plus (0, 1, -16).
		/// </summary>
		private static void Enter(Player p, ZDOID grave, ZDOID dead, Vector3 room, Vector3 back, int slot)
		{
			landing = null;
			Grave = grave;
			Dead = dead;
			Room = room;
			ReturnPoint = back;
			AltarSlot = slot;
			p.m_customData[Recovery] = string.Join("|", new[]
			{
				back.x.ToString("R", CultureInfo.InvariantCulture),
				back.y.ToString("R", CultureInfo.InvariantCulture),
				back.z.ToString("R", CultureInfo.InvariantCulture)
			});
			UseInteraction.Reset();
			Chamber.Create(room, dead);
			InChamber = true;
			ChamberEntered = Time.unscaledTime;
			StopHold();
			Move(p, room + (Waiting ? Chamber.AltarPosition(slot) : new Vector3(0, 1, -16)));
			// Only a rescuer is welcomed; a waiting soul remains silent.
			if (!Waiting) Chamber.Root.GetComponentInChildren<HelFigure>().WelcomeRescuer();
			lastServer = Time.unscaledTime;
		}
			/// <summary>
			/// When revived, the player respawns with SpawningInHel set, so Spawned moves the new
			/// body to the altar. Otherwise it sends kind 4, moves the player to the return point,
			/// resets, then respawns. AllowRespawn is true only during RequestRespawn, and finally
			/// clears it even on an exception.
			/// </summary>
			public static void Respawn(bool revived = false)
			{
				if (!Waiting) return;
				if (revived)
				{
					var p = Player.m_localPlayer;
					if (p) Plugin.Data(p).Set(Plugin.WaitingKey, false);
					StopHold();
					RespawnGesture.Reset();
					Revival.Reset();
					Waiting = false;
					// Respawn the revived player at its altar inside the chamber.
					RescueComplete = SpawningInHel = true;
					RevivePoint = Room + Chamber.AltarPosition(AltarSlot) + Vector3.up * 0.2f;
					// Hide the old corpse locally.
					Chamber.HideBody(Grave);
					AllowRespawn = true;
					try { Game.instance.RequestRespawn(0f, true); }
					finally { AllowRespawn = false; }
					return;
				}
				Network.Send(4, Grave);
				var player = Player.m_localPlayer;
				if (player)
				{
					Plugin.Data(player).Set(Plugin.WaitingKey, false);
					if (ReturnPoint.HasValue) Move(player, ReturnPoint.Value);
					player.m_customData.Remove(Recovery);
				}
				Reset();
				AllowRespawn = true;
				try { Game.instance.RequestRespawn(0f, true); }
				finally { AllowRespawn = false; }
				if (!revived) RevivePoint = null;
			}
			public static void Spawned(Player player)
			{
				// Revived spawn: the player stays in the chamber as a rescued player, and the
				// return point is stored for later recovery.
				if (SpawningInHel && InChamber && ReturnPoint.HasValue)
				{
					Move(player, Room + Chamber.AltarPosition(AltarSlot) + Vector3.up * 0.2f);
					RevivePoint = null;
					landing = null;
					SpawningInHel = false;
					Waiting = false;
					RescueComplete = true;
					Vector3 back = ReturnPoint.Value;
					player.m_customData[Recovery] = string.Join("|", new[]
					{
						back.x.ToString("R", CultureInfo.InvariantCulture),
						back.y.ToString("R", CultureInfo.InvariantCulture),
						back.z.ToString("R", CultureInfo.InvariantCulture)
					});
						Chamber.HideBody(Grave);
						ChamberEntered = Time.unscaledTime;
						// Play the awakening sound, then keep resending the wake notice to the
						// server until it is confirmed or times out.
						RitualAudio.Awaken(Grave, player.transform.position);
						// Resends every 0.25 s for up to 10 s; WakeSoundConfirmed stops it early.
						wakePending = true; wakeGrave = Grave; nextWake = Time.unscaledTime + .25f;
						wakeDeadline = Time.unscaledTime + 10;
						Network.Send(6, Grave);
						return;
				}
				RevivePoint = null;
				// A rescuer still in the room after a rescue keeps their position.
				if (InChamber && RescueComplete) return;
				Recover(player);
			}
		/// <summary>
		/// Tick keeps moving the player back here until the area loads.
		/// </summary>
		private static void Land(Player player, Vector3 point)
		{
			landing = point;
			landingStarted = Time.unscaledTime;
			Move(player, point);
		}
		public static void Cancel()
		{
			if (Waiting) { Respawn(false); return; }
			// Grave and the chamber flag are captured first because Reset clears them, yet kind 5
			// must name the old grave.
			var grave = Grave;
			bool wasInChamber = InChamber;
			var p = Player.m_localPlayer;
			if (p && ReturnPoint.HasValue) { Land(p, ReturnPoint.Value); p.m_customData.Remove(Recovery); }
			Reset();
			if (wasInChamber) Network.Send(5, grave);
		}
		public static void PrepareLogout()
		{
			var p = Player.m_localPlayer;
			if (Waiting || InChamber)
			{
				Network.Send(Waiting ? 4 : 5, Grave);
				// Moves the player to the return point before Reset clears it.
				if (p) { if (Waiting) Plugin.Data(p)?.Set(Plugin.WaitingKey, false); if (ReturnPoint.HasValue) Move(p, ReturnPoint.Value); }
			}
			Reset();
			RevivePoint = null;
			landing = null;
		}
		public static void Reset()
		{
			ChamberMusic.Leave();
			wakePending = false;
			UseInteraction.Reset();
			StopHold();
			SpawningInHel = RescueComplete = InChamber = Waiting = false;
			Grave = Dead = ZDOID.None;
			ReturnPoint = null;
			Chamber.Destroy();
			Souls.Clear();
			RespawnGesture.Reset();
			Revival.Reset();
			nextSend = nextMembership = 0;
			DeathStarted = ChamberEntered = -1;
		}
		/// <summary>
		/// An unfocused window counts as a menu, which blocks prayer and the R gesture.
		/// </summary>
		private static bool MenuOpen() => Menu.IsVisible() || InventoryGui.IsVisible() || Console.IsVisible() || TextInput.IsVisible() || (Chat.instance && Chat.instance.HasFocus()) || Minimap.IsOpen() || !Application.isFocused;
	/// <summary>
	/// Order matters: wake resends run first, everything else waits while SpawningInHel is set, and
	/// a pending landing returns early so no interaction happens mid-teleport.
	/// </summary>
	public static void Tick()
		{
			var p = Player.m_localPlayer;
			if (wakePending && InChamber && RescueComplete && !SpawningInHel && p && !p.IsDead())
			{
				if (Time.unscaledTime > wakeDeadline) wakePending = false;
				else if (Time.unscaledTime >= nextWake) { nextWake = Time.unscaledTime+.25f; Network.Send(6, wakeGrave); }
			}
			if (SpawningInHel) return;
			if (landing.HasValue && p)
			{
				if (p.IsDead() || InChamber) landing = null;
				else
				{
					Move(p, landing.Value);
					// Surrounding terrain loads progressively. Hold the player at the landing
					// point until the area is ready or a timeout elapses.
					if ((Time.unscaledTime - landingStarted > .75f && ZNetScene.instance.IsAreaReady(landing.Value)) || Time.unscaledTime - landingStarted > 15f) landing = null;
					return;
				}
			}
			if (!p)
			{
				if (InChamber || Waiting) Reset();
				return;
			}
			if (!InChamber && !Waiting) Recover(p);
			if (Waiting)
			{
				// A waiting player who is no longer dead ends the wait.
				if (!p.IsDead()) { Reset(); return; }
				if (InChamber) Move(p, Room + Chamber.AltarPosition(AltarSlot));
				// Holding R gives up waiting and respawns normally.
				if (RespawnGesture.Step(Input.GetKey(KeyCode.R), !MenuOpen(), Time.unscaledTime)) { Respawn(); return; }
				// Heartbeat every 0.5 s while waiting.
				if (Time.unscaledTime >= nextSend) { nextSend = Time.unscaledTime + .5f; Network.Send(0, Grave); }
				return;
			}
			if (InChamber && p.IsDead()) { Cancel(); return; }
			if (InChamber && Time.unscaledTime >= nextMembership) { nextMembership = Time.unscaledTime + .5f; Network.Send(10, Grave); }
			if (TryExitPortal()) return;
			var hover = p.GetHoverObject();
			var grave = hover ? hover.GetComponentInParent<TombStone>() : null;
			// In the chamber the target is the soul whose altar is closest, within 3 units.
			// Outside it is the hovered grave, within 4 units and eligible.
			Soul nearby = InChamber ? Souls.Values.OrderBy(s => Vector3.Distance(p.transform.position, Room + Chamber.AltarPosition(s.Slot))).FirstOrDefault() : null;
			ZDOID target = InChamber ? (nearby?.Grave ?? ZDOID.None) : (grave && Network.Eligible(Plugin.Data(grave), out _) ? Plugin.Data(grave).m_uid : ZDOID.None);
			bool near = InChamber ? nearby != null && Vector3.Distance(p.transform.position, Room + Chamber.AltarPosition(nearby.Slot)) <= 3 : grave && Vector3.Distance(p.transform.position, grave.transform.position) <= 4;
			bool can = !p.IsDead() && !p.IsTeleporting() && !MenuOpen() && near && target != ZDOID.None;
			// Inside, a held use key is read directly; outside, UseInteraction.Tick decides.
			if (InChamber ? can && UseInteraction.Down : UseInteraction.Tick(p, grave, can))
			{
				// A new hold starts on the first press or when the target changes; otherwise the
				// emote is renewed at most once a second.
				if (!holding || praying != target)
				{
					if (InChamber && nearby != null)
					{
						// Stop the previous prayer before switching to the newly selected soul.
						StopHold();
						Grave = nearby.Grave;
						Dead = nearby.Dead;
						AltarSlot = nearby.Slot;
						RescueComplete = false;
					}
					BeginHold(target);
				}
				else if (Time.unscaledTime >= nextEmote && !p.InEmote()) { p.StartEmote(InChamber ? "kneel" : "despair", true); nextEmote = Time.unscaledTime + 1; }
				// Inside, progress comes from the server. Outside, it is local hold time over
				// PraySeconds, so holding for half that time gives 0.5, capped at 1.
				Progress = InChamber ? ReceivedProgress : Mathf.Clamp01((Time.unscaledTime - holdStart) / Network.PraySeconds);
				// Prayer messages go out every 0.2 s, kind 2 inside and kind 1 outside.
				if (Time.unscaledTime >= nextSend) { nextSend = Time.unscaledTime + .2f; Network.Send(InChamber ? 2 : 1, target); }
			}
			else
			{
				StopHold();
				// Not praying in the chamber repeats kind 3 every 0.3 s.
				if (InChamber && Time.unscaledTime >= nextSend) { nextSend = Time.unscaledTime + .3f; Network.Send(3, Grave); }
			}
			// Leaving the room bounds, or 12 s without a server message, ends the visit.
			if (InChamber && (!Chamber.Contains(p.transform.position, Room) || Time.unscaledTime - lastServer > 12)) Cancel();
		}
		internal static void WakeSoundConfirmed(ZDOID grave)
		{
			if (wakePending && Grave==grave) wakePending = false;
		}
		private static void BeginHold(ZDOID target)
		{
			StopHold();
			holding = true;
			praying = target;
			holdStart = Time.unscaledTime;
			Player.m_localPlayer.StartEmote(InChamber ? "kneel" : "despair", true);
			nextEmote = Time.unscaledTime + 1;
			RitualAudio.Start(InChamber);
		}
		/// <summary>
		/// Revival progress survives only for a waiting soul. The stop message goes out only if a
		/// hold was active. It names the current Grave inside, and the captured prayer target
		/// outside, because praying is already cleared by then.
		/// </summary>
		public static void StopHold()
		{
			RitualAudio.End();
			bool wasHolding = holding;
			ZDOID wasTarget = praying;
			holding = false;
			praying = ZDOID.None;
			Progress = 0;
			if (!Waiting) Revival.Reset();
			if (!wasHolding) return;
			if (Player.m_localPlayer) AccessTools.Method(typeof(Player), "StopEmote").Invoke(Player.m_localPlayer, null);
			Network.Send(InChamber ? 3 : 5, InChamber ? Grave : wasTarget);
		}
		/// <summary>
		/// Exiting through the portal is only for a living rescuer with a return point, and Cancel
		/// does the landing.
		/// </summary>
		public static bool TryExitPortal()
		{
			var p = Player.m_localPlayer;
			if (!InChamber || Waiting || !ReturnPoint.HasValue || !p || p.IsDead() || p.IsTeleporting()) return false;
			// Do not leave the room immediately after the chamber-entry teleport.
			if (Time.unscaledTime - ChamberEntered < 1 ||
				!Chamber.InExitPortal(p.transform.position)) return false;
			Cancel();
			return true;
		}
	}
