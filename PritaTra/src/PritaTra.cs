/*
 * Drives each vehicle's lamps from a Harmony postfix on EntityVehicle.Update, which calls Drive.
 * Drive caches one LampSet per entity id and packs the headlight, brake and reverse flags into a
 * small bitmask. It rewrites emission colors and light settings only when that mask changes.
 * Whenever a new id is cached, sets whose entity has gone are pruned and their material copies
 * destroyed. Any exception, at install or in the postfix, sets the shared disabled flag, and the
 * lamps then stop updating.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Drives the M6 tail, brake, reverse, DRL and projector lamp materials and
/// lights from the vehicle's headlight, brake and reverse state. Lamp
/// materials are per-lamp instances, so shared materials are never mutated.
/// </summary>
public static partial class PritaTra
{
	/// <summary>
	/// Entry point that applies every Harmony patch in this assembly; if patching throws, it logs
	/// and sets disabled so the postfix does nothing.
	/// </summary>
	public sealed class ModApi : IModApi
	{
		public void InitMod(Mod _modInstance)
		{
			try
			{
				harmony = new Harmony(HarmonyId);
				harmony.PatchAll(Assembly.GetExecutingAssembly());
				Debug.Log("[SelriTo] M6 lamps active on " + Constants.cVersionInformation.LongString + ": tail tiers, reverse and plate lamps, DRL rings and projectors driven from headlight, brake and reverse state.");
			}
			catch (Exception exception)
			{
				Debug.LogWarning("[SelriTo] M6 lamps disabled: " + exception.Message);
				disabled = true;
			}
		}
	}

	/// <summary>
	/// Each tier is a group of lamp materials that share one emission color; the first four are the
	/// red tail tiers scaled through RedLevels.
	/// </summary>
	private enum Tier
	{
		TailCover,
		TailBars,
		TailMid,
		TailHousing,
		Reverse,
		Drl,
		Projector,
		ProjectorHousing
	}

	private const string HarmonyId = "com.selrito.sevendays.m6.taillights";
	private const string LensMaterialPrefix = "BW_F06_Taillight_Red_Lens";
	private static Harmony harmony;
	private static bool disabled;
	private static readonly Color Red = new Color(1f, 0.075f, 0.03f);
	private static readonly Color White = new Color(1f, 0.96f, 0.88f);
	/// <summary>
	/// Components above 1 make this an HDR emission color.
	/// </summary>
	private static readonly Color DrlBlue = new Color(0.58f, 1.12f, 1.8f);
	/// <summary>
	/// Index 0 is the running level used with headlights on, and index 1 is the brake level;
	/// braking overrides headlights, so TailBars gives Red*2.6 with headlights only and Red*4.6
	/// under braking either way.
	/// </summary>
	private static readonly Dictionary<Tier, float[]> RedLevels = new Dictionary<Tier, float[]>
	{
		{ Tier.TailCover, new[] { 0.95f, 1.9f } },
		{ Tier.TailBars, new[] { 2.6f, 4.6f } },
		{ Tier.TailMid, new[] { 0.9f, 1.8f } },
		{ Tier.TailHousing, new[] { 0.25f, 0.55f } }
	};
	private const float ReverseLevel = 2.4f;
	private const float ProjectorLevel = 2.2f;
	private const float ProjectorHousingLevel = 0.22f;
	private const float GlowRunning = 1f;
	private const float GlowBrake = 2.2f;
	private const float FloodIntensity = 1.8f;

	/// <summary>
	/// Keyed by entityId; a null set is stored too, so an entity whose set came back null is not
	/// resolved again every frame.
	/// </summary>
	private static readonly Dictionary<int, LampSet> Sets = new Dictionary<int, LampSet>();
	/// <summary>
	/// Reused scratch list, because Sets cannot be modified while it is being enumerated.
	/// </summary>
	private static readonly List<int> Dead = new List<int>();

	private sealed class LampSet
	{
		internal EntityVehicle Entity;
		internal readonly Dictionary<Tier, List<Material>> Tiers = new Dictionary<Tier, List<Material>>();
		internal Light[] Glows = new Light[0];
		internal Light Flood;
		/// <summary>
		/// -1 matches no real mask (0 to 7), so the first Drive always applies colors, even the
		/// all-off state 0.
		/// </summary>
		internal int LastState = -1;
	}

	private static void Drive(EntityVehicle entity)
	{
		LampSet set;
		if (!Sets.TryGetValue(entity.entityId, out set))
		{
			set = Resolve(entity);
			Sets[entity.entityId] = set;
			Prune();
		}
		// A cached set that belongs to a different entity object with the same id is left
		// untouched.
		if (set == null || set.Entity != entity)
		{
			return;
		}
		bool headlights = entity.IsHeadlightOn;
		bool brake = entity.vehicle != null && entity.vehicle.CurrentIsBreak;
		bool reverse = Reversing(entity);
		// For example, headlights with reverse gives 1|4 = 5, and adding brake gives 7.
		int state = (headlights ? 1 : 0) | (brake ? 2 : 0) | (reverse ? 4 : 0);
		if (state == set.LastState)
		{
			return;
		}
		set.LastState = state;

		foreach (KeyValuePair<Tier, float[]> levels in RedLevels)
		{
			float level = brake ? levels.Value[1] : (headlights ? levels.Value[0] : 0f);
			Set(set, levels.Key, Red * level);
		}
		Set(set, Tier.Reverse, White * (reverse ? ReverseLevel : 0f));
		Set(set, Tier.Drl, headlights ? DrlBlue : Color.black);
		Set(set, Tier.Projector, White * (headlights ? ProjectorLevel : 0f));
		Set(set, Tier.ProjectorHousing, White * (headlights ? ProjectorHousingLevel : 0f));
		// Braking gives 2.2, running gives 1, and off gives 0, which also disables the glow
		// lights.
		float glow = brake ? GlowBrake : (headlights ? GlowRunning : 0f);
		for (int index = 0; index < set.Glows.Length; index++)
		{
			if (set.Glows[index] == null)
			{
				continue;
			}
			set.Glows[index].enabled = glow > 0f;
			set.Glows[index].intensity = glow;
		}
		if (set.Flood != null)
		{
			set.Flood.enabled = reverse;
		}
	}

	/// <summary>
	/// Tiers with no materials in this set are skipped, and null entries are ignored.
	/// </summary>
	private static void Set(LampSet set, Tier tier, Color emission)
	{
		List<Material> materials;
		if (!set.Tiers.TryGetValue(tier, out materials))
		{
			return;
		}
		for (int index = 0; index < materials.Count; index++)
		{
			if (materials[index] != null)
			{
				materials[index].SetColor("_EmissionColor", emission);
			}
		}
	}

	/// <summary>
	/// True only for backward input past a small deadzone while horizontal speed along the body's
	/// forward is under 0.5; pressing back at forward speed 3 returns false. With no rigidbody,
	/// along stays 0, so the input alone counts.
	/// </summary>
	private static bool Reversing(EntityVehicle entity)
	{
		if (entity.movementInput == null)
		{
			return false;
		}
		if (entity.movementInput.moveForward >= -0.05f)
		{
			return false;
		}
		float along = 0f;
		Rigidbody body = entity.vehicleRB;
		if (body != null)
		{
			along = Vector3.Dot(Vector3.ProjectOnPlane(body.velocity, Vector3.up), body.transform.forward);
		}
		return along < 0.5f;
	}

	/// <summary>
	/// Runs only when a new id is cached; it removes sets whose Entity is null and keeps
	/// null-valued sets.
	/// </summary>
	private static void Prune()
	{
		Dead.Clear();
		foreach (KeyValuePair<int, LampSet> pair in Sets)
		{
			if (pair.Value != null && pair.Value.Entity == null)
			{
				Dead.Add(pair.Key);
			}
		}
		for (int index = 0; index < Dead.Count; index++)
		{
			// The set's material copies are its own, so they are destroyed with it.
			foreach (List<Material> materials in Sets[Dead[index]].Tiers.Values)
			{
				foreach (Material material in materials)
				{
					UnityEngine.Object.Destroy(material);
				}
			}
			Sets.Remove(Dead[index]);
		}
	}

	/// <summary>
	/// Matches lower-cased substrings in order, and the first match wins. The reverse check needs
	/// no rear or headlight part, while "dxo" and "pink" map to different tiers on rear and
	/// headlight parts. On no match it returns false with tier left as TailHousing.
	/// </summary>
	private static bool TierFor(string name, out Tier tier)
	{
		string lower = name.ToLowerInvariant();
		bool rear = lower.Contains("taillight") || lower.Contains("tailgate");
		bool light = lower.Contains("headlight") && !lower.Contains("headlightglass");
		tier = Tier.TailHousing;
		if (lower.Contains("zadhod") || lower.StartsWith("brakelight_l"))
		{
			tier = Tier.Reverse;
			return true;
		}
		if (rear && lower.Contains("signal_l"))
		{
			tier = Tier.TailBars;
			return true;
		}
		if (rear && lower.Contains("peredfari"))
		{
			tier = Tier.TailCover;
			return true;
		}
		if (rear && lower.Contains("dxo"))
		{
			tier = Tier.TailMid;
			return true;
		}
		if (rear && (lower.Contains("pink") || lower.Contains("taillightglass")))
		{
			tier = Tier.TailHousing;
			return true;
		}
		if (light && lower.Contains("dxo"))
		{
			tier = Tier.Drl;
			return true;
		}
		if (light && lower.Contains("dalniy"))
		{
			tier = Tier.Projector;
			return true;
		}
		if (light && lower.Contains("pink"))
		{
			tier = Tier.ProjectorHousing;
			return true;
		}
		return false;
	}

	/// <summary>
	/// The copy starts with emission enabled but black, so the lamp stays dark until Drive sets its
	/// color.
	/// </summary>
	private static Material Instance(Material source, Tier tier)
	{
		Material material = new Material(source);
		material.name = source.name + "_" + tier.ToString();
		material.EnableKeyword("_EMISSION");
		material.SetColor("_EmissionColor", Color.black);
		if (tier == Tier.TailCover)
		{
			MakeTransparentRedGlass(material);
		}
		else if (tier == Tier.Reverse)
		{
			material.SetColor("_Color", new Color(0.72f, 0.72f, 0.7f, 1f));
			material.SetFloat("_Glossiness", 0.85f);
		}
		return material;
	}

	/// <summary>
	/// Sets the standard transparent-mode properties for premultiplied blending (One,
	/// OneMinusSrcAlpha) with no depth writes in the transparent queue, switches the keywords to
	/// match, and tints the glass at alpha 0.62.
	/// </summary>
	private static void MakeTransparentRedGlass(Material mat)
	{
		mat.SetFloat("_Mode", 3f);
		mat.SetOverrideTag("RenderType", "Transparent");
		mat.SetInt("_SrcBlend", (int)BlendMode.One);
		mat.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
		mat.SetInt("_ZWrite", 0);
		mat.DisableKeyword("_ALPHATEST_ON");
		mat.DisableKeyword("_ALPHABLEND_ON");
		mat.EnableKeyword("_ALPHAPREMULTIPLY_ON");
		mat.renderQueue = (int)RenderQueue.Transparent;
		mat.SetColor("_Color", new Color(0.55f, 0.02f, 0.02f, 0.62f));
		mat.SetFloat("_Glossiness", 0.92f);
	}

	/// <summary>
	/// Depth-first search that checks the root itself first and returns the first exact name match;
	/// a null root gives null.
	/// </summary>
	private static Transform FindDescendant(Transform root, string name)
	{
		if (root == null)
		{
			return null;
		}
		if (root.name == name)
		{
			return root;
		}
		for (int index = 0; index < root.childCount; index++)
		{
			Transform found = FindDescendant(root.GetChild(index), name);
			if (found != null)
			{
				return found;
			}
		}
		return null;
	}

	[HarmonyPatch(typeof(EntityVehicle), "Update")]
	private static class UpdatePatch
	{
		/// <summary>
		/// Runs after every vehicle update; the first exception sets disabled, which stops lamp
		/// driving for all vehicles.
		/// </summary>
		private static void Postfix(EntityVehicle __instance)
		{
			if (disabled || __instance == null)
			{
				return;
			}
			try
			{
				Drive(__instance);
			}
			catch (Exception exception)
			{
				disabled = true;
				Debug.LogWarning("[SelriTo] M6 lamps disabled after " + exception.GetType().Name + ": " + exception.Message);
			}
		}
	}
}
