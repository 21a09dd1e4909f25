using System;
using System.Collections.Generic;
using UnityEngine;

// Finds the M6's lamp parts in its mesh and gives each lamp its own material instances.
public static partial class PritaTra
{
	// The reverse flood light is the Light on the mesh's descendant named "ReverseFlood".
	private const string FloodName = "ReverseFlood";

	private static LampSet Resolve(EntityVehicle entity)
	{
		Transform mesh = entity.vehicle != null ? entity.vehicle.GetMeshTransform() : null;
		if (mesh == null)
		{
			return null;
		}
		LampSet set = new LampSet();
		set.Entity = entity;
		List<Light> glows = new List<Light>();
		foreach (Renderer renderer in mesh.GetComponentsInChildren<Renderer>(true))
		{
			Tier tier;
			// A renderer that TierFor does not place still takes its red lens materials, into
			// TailHousing, the tier TierFor gives out when it finds none.
			bool named = TierFor(renderer.name, out tier);
			Material[] materials = renderer.sharedMaterials;
			bool replaced = false;
			for (int index = 0; index < materials.Length; index++)
			{
				Material source = materials[index];
				if (source == null || !(named || source.name.StartsWith(LensMaterialPrefix, StringComparison.Ordinal)))
				{
					continue;
				}
				materials[index] = Instance(source, tier);
				List<Material> tierMaterials;
				if (!set.Tiers.TryGetValue(tier, out tierMaterials))
				{
					tierMaterials = new List<Material>();
					set.Tiers[tier] = tierMaterials;
				}
				tierMaterials.Add(materials[index]);
				replaced = true;
			}
			if (!replaced)
			{
				continue;
			}
			// The renderer takes the new array; the shared source materials stay as they are.
			renderer.sharedMaterials = materials;
			// The tail tiers are the ones with red levels; their lamps' lights are the glows.
			if (RedLevels.ContainsKey(tier))
			{
				glows.AddRange(renderer.GetComponentsInChildren<Light>(true));
			}
		}
		if (set.Tiers.Count == 0)
		{
			return null;
		}
		set.Glows = glows.ToArray();
		Transform flood = FindDescendant(mesh, FloodName);
		set.Flood = flood != null ? flood.GetComponent<Light>() : null;
		// Drive, which runs next, keeps it off until the vehicle reverses.
		if (set.Flood != null)
		{
			set.Flood.intensity = FloodIntensity;
		}
		return set;
	}
}
