/*
 * Writes paint-kit properties into the M6's item properties, calls SetColors, and checks the paint
 * metallic and gloss values and the caliper tint. It then clears the kit to check that the
 * defaults come back, and gives an unparsable metallic value to check that only that value falls
 * back.
 */
using UnityEngine;
using Xunit;

[Collection("mods")]
public sealed class PaintTests
{
    [Fact]
    public void APaintKitSetsMetallicGlossAndCaliperTintAndTakingItOutRestoresThem()
    {
        M6 car = new M6();
        DynamicProperties kit = car.Vehicle.itemValue.Properties;
        kit["BwPaintKit"] = "Frozen Black";
        kit["BwPaintMetallic"] = "0.85";
        kit["BwPaintGloss"] = "0.9";
        // The caliper colour is given as comma-separated r,g,b.
        kit["BwCaliperColor"] = "1,0.5,0";
        car.Vehicle.SetColors();
        Assert.Equal(0.85f, car.Paint.GetFloat("_Metallic"));
        Assert.Equal(0.9f, car.Paint.GetFloat("_Glossiness"));
        // Each caliper gets its own material, separate from the other caliper and from the shared
        // CaliperMaterial, which keeps its blue.
        Assert.NotSame(car.Calipers[0].sharedMaterial, car.Calipers[1].sharedMaterial);
        foreach (Renderer caliper in car.Calipers)
        {
            Assert.NotSame(car.CaliperMaterial, caliper.sharedMaterial);
            Assert.Equal(new Color(1f, 0.5f, 0f), caliper.sharedMaterial.color);
        }
        Assert.Equal(new Color(0.1f, 0.2f, 0.8f), car.CaliperMaterial.color);

        // With no kit properties, SetColors restores 0.6 metallic, 0.7 gloss and the blue
        // calipers.
        kit.Clear();
        car.Vehicle.SetColors();
        Assert.Equal(0.6f, car.Paint.GetFloat("_Metallic"));
        Assert.Equal(0.7f, car.Paint.GetFloat("_Glossiness"));
        Assert.All(car.Calipers, caliper => Assert.Equal(new Color(0.1f, 0.2f, 0.8f), caliper.sharedMaterial.color));

        kit["BwPaintKit"] = "Frozen Black";
        // "abc" does not parse, so metallic stays at the 0.6 default while gloss still becomes
        // 0.9.
        kit["BwPaintMetallic"] = "abc";
        kit["BwPaintGloss"] = "0.9";
        car.Vehicle.SetColors();
        Assert.Equal(0.6f, car.Paint.GetFloat("_Metallic"));
        Assert.Equal(0.9f, car.Paint.GetFloat("_Glossiness"));
    }
}
