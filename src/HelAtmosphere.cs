/*
 * Tints the chamber red for each camera render. OnPreCull saves the fog, ambient light, sun and
 * shader colours and swaps in Hel values; OnPostRender or OnDisable puts the saved values back.
 * Unity calls these hooks on a component attached to a camera, so the change lasts for one render
 * of that camera.
 */
using UnityEngine;
using UnityEngine.Rendering;
namespace HelResurrection;
	public sealed class HelAtmosphere : MonoBehaviour
	{
		/// <summary>
		/// applied pairs each capture with one restore; a second capture before a restore would
		/// save the Hel values as the originals.
		/// </summary>
		private bool applied, fog;
		private FogMode mode;
		private Color color;
		private float density, start, end;
		private Color ambient;
		private AmbientMode ambientMode;
		private Light sun;
		private bool sunEnabled;
		private Color shaderSun, shaderAmbient;
		private void OnPreCull()
		{
			if (!Client.InChamber || !Chamber.Root || applied) return;
			fog = RenderSettings.fog;
			mode = RenderSettings.fogMode;
			color = RenderSettings.fogColor;
			density = RenderSettings.fogDensity;
			start = RenderSettings.fogStartDistance;
			end = RenderSettings.fogEndDistance;
			ambient = RenderSettings.ambientLight;
			ambientMode = RenderSettings.ambientMode;
			sun = RenderSettings.sun;
			// The sun light is switched off, and its previous enabled state is kept for Restore.
			if (sun) { sunEnabled = sun.enabled; sun.enabled = false; }
			// Replace the sun, ambient light and fog for this camera pass only.
			RenderSettings.ambientMode = AmbientMode.Flat;
			RenderSettings.ambientLight = new Color(.22f, .075f, .065f);
			shaderSun = Shader.GetGlobalColor("_SunColor");
			shaderAmbient = Shader.GetGlobalColor("_AmbientColor");
			// Valheim's shaders also read these global colours.
			Shader.SetGlobalColor("_SunColor", new Color(.36f,.12f,.075f));
			Shader.SetGlobalColor("_AmbientColor", new Color(.23f,.085f,.06f));
			applied = true;
			RenderSettings.fog = true;
			RenderSettings.fogMode = FogMode.ExponentialSquared;
			RenderSettings.fogColor = new Color(.065f, .012f, .016f);
			// Exponential-squared fog with density 0.018; the saved start and end distances are
			// restored but this mode does not use them.
			RenderSettings.fogDensity = .018f;
		}
		private void OnPostRender() => Restore();
		private void OnDisable() => Restore();
		private void Restore()
		{
			if (!applied) return;
			RenderSettings.fog = fog; RenderSettings.fogMode = mode; RenderSettings.fogColor = color;
			RenderSettings.fogDensity = density; RenderSettings.fogStartDistance = start; RenderSettings.fogEndDistance = end;
			RenderSettings.ambientMode = ambientMode; RenderSettings.ambientLight = ambient;
			// A sun destroyed in the meantime is skipped.
			if (sun) sun.enabled = sunEnabled;
			Shader.SetGlobalColor("_SunColor", shaderSun);
			Shader.SetGlobalColor("_AmbientColor", shaderAmbient);
			applied = false;
		}
	}
