using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// 7 Days to Die ModAPI boot hook: paint kits for the M6 car.
/// Put a paint kit in the vehicle's dye slot and the car's paint material takes
/// the kit's metallic and gloss values (BwPaintMetallic, BwPaintGloss), and the
/// caliper renderers take the kit's caliper color (BwCaliperColor, "r,g,b").
/// Without a kit (no BwPaintKit property) the remembered original values return.
/// </summary>
public static class TalbeRix {
	private const string HarmonyId = "com.selrito.sevendays.m6.paintkits";
	private const string EntityClassName = "bwVehicleM6Performance";
	private const string PaintMaterial = "BW_F06_WarlockSanMarinoBlue_Unity";
	private const string CaliperMaterial = "BW_F06_M_Caliper_Blue";

	private static bool disabled;

	private static bool IsM6(EntityVehicle vehicle) {
		if (vehicle == null) return false;
		EntityClass entityClass;
		return EntityClass.list.TryGetValue(vehicle.entityClass, out entityClass)
			&& entityClass != null
			&& entityClass.entityClassName == EntityClassName;
	}

	/// <summary>
	/// Invariant culture makes "0.85" parse as 0.85 on locales that use a decimal comma.
	/// </summary>
	private static float ParseFloat(string text, float fallback) {
		float value;
		return !string.IsNullOrEmpty(text)
			&& float.TryParse(
				text,
				NumberStyles.Float,
				CultureInfo.InvariantCulture,
				out value)
			? value
			: fallback;
	}

	// remembered vanilla metallic/glossiness per material, so kits revert cleanly
	private static readonly Dictionary<Material, Vector2> paintOriginals = new Dictionary<Material, Vector2>();
	// remembered vanilla colors per caliper renderer
	private static readonly Dictionary<Renderer, Color> caliperOriginals = new Dictionary<Renderer, Color>();
	// last logged state per entity
	private static readonly Dictionary<int, string> lastLogged = new Dictionary<int, string>();

	public sealed class ModApi : IModApi {
		public void InitMod(Mod _modInstance) {
			try {
				new Harmony(HarmonyId).PatchAll(System.Reflection.Assembly.GetExecutingAssembly());
				Debug.Log("[SelriTo] M6 paint kits active on " + Constants.cVersionInformation.LongString
					+ ": put a SELREFEN M6 paint kit in the car's dye slot.");
			} catch (Exception e) {
				// If patching fails, the postfix stays inert.
				disabled = true;
				Debug.LogWarning("[SelriTo] M6 paint kits disabled: " + e.Message);
			}
		}
	}

	// Runs after the vehicle has applied its dye colors.
	[HarmonyPatch(typeof(Vehicle), "SetColors")]
	private static class SetColorsPatch {
		private static void Postfix(Vehicle __instance) {
			if (disabled || __instance == null || !IsM6(__instance.entity)) {
				return;
			}
			try {
				Material mat = __instance.mainEmissiveMat;
				// StartsWith rather than equality, since Unity appends suffixes such as
				// " (Instance)" to copied material names.
				if (mat == null || !mat.name.StartsWith(PaintMaterial, StringComparison.Ordinal)) {
					return;
				}
				ItemValue itemValue = __instance.itemValue;
				// A null property becomes "", so the Length checks below never see null.
				string kitName = itemValue != null ? (itemValue.GetPropertyOverride("BwPaintKit", "") ?? "") : "";
				Vector2 vanilla;
				// The originals are captured only the first time a material is seen, before this
				// method changes it, so later kit values never overwrite them; entries are keyed
				// by material instance.
				if (!paintOriginals.TryGetValue(mat, out vanilla)) {
					vanilla = new Vector2(mat.GetFloat("_Metallic"), mat.GetFloat("_Glossiness"));
					paintOriginals[mat] = vanilla;
				}

				// Without a kit, or with a missing or unparsable value, the remembered vanilla
				// value is used; for example "abc" falls back to vanilla.x.
				float metallic = kitName.Length > 0
					? ParseFloat(itemValue.GetPropertyOverride("BwPaintMetallic", ""), vanilla.x)
					: vanilla.x;
				float gloss = kitName.Length > 0
					? ParseFloat(itemValue.GetPropertyOverride("BwPaintGloss", ""), vanilla.y)
					: vanilla.y;
				mat.SetFloat("_Metallic", metallic);
				mat.SetFloat("_Glossiness", gloss);

				string caliperPropText = kitName.Length > 0
					? (itemValue.GetPropertyOverride("BwCaliperColor", "") ?? "")
					: "";

				// tint the single-material caliper renderers from the kit's caliper color
				Transform meshTransform = __instance.GetMeshTransform();
				int calipers = 0;
				if (meshTransform != null) {
					// Passing true includes inactive children, so hidden calipers are tinted as
					// well.
					foreach (Renderer renderer in meshTransform.GetComponentsInChildren<Renderer>(true)) {
						Material shared = renderer != null ? renderer.sharedMaterial : null;
						// Renderers with several materials are skipped, so only whole caliper
						// meshes are tinted.
						if (shared == null || renderer.sharedMaterials.Length != 1) continue;
						if (!shared.name.StartsWith(CaliperMaterial, StringComparison.Ordinal)) continue;
						ApplyCaliperTint(renderer, caliperPropText);
						calipers++;
					}
				}

				int id = __instance.entity.entityId;
				string status = (kitName.Length == 0 ? "none" : kitName)
					+ " metallic " + metallic.ToString("F2", CultureInfo.InvariantCulture)
					+ " gloss " + gloss.ToString("F2", CultureInfo.InvariantCulture)
					+ " calipers " + (caliperPropText.Length == 0 ? "stock" : caliperPropText);
				string last;
				// Logs only when the status text for this entity changes, so repeated SetColors
				// calls add no log lines.
				if (!lastLogged.TryGetValue(id, out last) || last != status) {
					lastLogged[id] = status;
					Color tint = mat.color;
					Debug.Log("[SelriTo] M6 paint kit on entity " + id
						+ ": " + status + ", tint ("
						+ tint.r.ToString("F3", CultureInfo.InvariantCulture) + ", "
						+ tint.g.ToString("F3", CultureInfo.InvariantCulture) + ", "
						+ tint.b.ToString("F3", CultureInfo.InvariantCulture) + "), "
						+ calipers + " caliper renderers");
				}
			} catch (Exception e) {
				// Any failure disables the postfix for every vehicle until the mod is loaded
				// again, so one error is logged once rather than on every SetColors call.
				disabled = true;
				Debug.LogWarning("[SelriTo] M6 paint kits skipped after "
					+ e.GetType().Name + ": " + e.Message);
			}
		}

		// Parses the color with Block.StringToVector3; empty text restores the remembered color.
		private static void ApplyCaliperTint(Renderer renderer, string colorText) {
			Color original;
			if (!caliperOriginals.TryGetValue(renderer, out original)) {
				// Read before any tint is applied, so this stays the stock caliper color.
				original = renderer.sharedMaterial.color;
				caliperOriginals[renderer] = original;
			}
			if (colorText.Length > 0) {
				Vector3 rgb = Block.StringToVector3(colorText);
				// Accessing renderer.material gives this renderer its own material copy, so other
				// renderers sharing the caliper material keep their color; alpha stays at the
				// original value.
				renderer.material.color = new Color(rgb.x, rgb.y, rgb.z, original.a);
			} else if (renderer.sharedMaterial.color != original) {
				renderer.material.color = original;
			}
		}
	}
}
