/*
 * Harmony prefixes that keep the local player from taking damage or dying while they are inside
 * the chamber room and not waiting there as a dead soul; a prefix that returns false skips the
 * original method.
 */
using HarmonyLib;
using UnityEngine;
namespace HelResurrection;
	public static class ChamberSafety
	{
		internal static bool Protected(Character player) =>
			player == Player.m_localPlayer && Client.InChamber && !Client.Waiting && !player.IsDead() && Chamber.Contains(player.transform.position, Client.Room);
		[HarmonyPatch(typeof(Character), "ApplyDamage")]
		private static class DamageTicks
		{
			private static bool Prefix(Character __instance) => !Protected(__instance);
		}
		[HarmonyPatch(typeof(Character), "RPC_Damage")]
		private static class IncomingDamage
		{
			private static bool Prefix(Character __instance) => !Protected(__instance);
		}
		[HarmonyPatch(typeof(Character), "SetHealth")]
		private static class MinimumHealth
		{
			private static void Prefix(Character __instance, ref float health)
			{
				// Raises any lower value to 1, e.g. -20 becomes 1.
				if (Protected(__instance)) health = Mathf.Max(1, health);
			}
		}
		[HarmonyPatch(typeof(Character), "CheckDeath")]
		private static class DeathCheck
		{
			private static bool Prefix(Character __instance)
			{
				if (!Protected(__instance)) return true;
				// Lift health back to 1 and skip the death check entirely.
				if (__instance.GetHealth() <= 0) __instance.SetHealth(1);
				return false;
			}
		}
	}
