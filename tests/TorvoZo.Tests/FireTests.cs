/*
 * Exercises placed stations through the shared World helpers: each test sets options with
 * WithConfig, places and loads a station, lights it, advances time with Run or RunUntil and checks
 * what the station shows or plays. Fire reads six fire values off the station's enabled object in
 * one tuple so each phase can be checked in a single assertion. The timings are built from
 * StationConfig values such as CoolDownSeconds and WindUpSeconds, so the expectations follow those
 * settings rather than fixed seconds.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static TorvoZo.Tests.World;

namespace TorvoZo.Tests;

public class FireTests
{
    /// <summary>
    /// Traverse reads m_baseIntensity by name, and the true flags on GetComponentInChildren also
    /// find inactive children, so this works while the fire object is switched off. Emission is
    /// checked only by the red channel of _EmissionColor.
    /// </summary>
    private static (float Light, float Emission, bool MeshOn, float Flames, float Glow, float Crackle) Fire(Station s)
    {
        GameObject fire = s.Smelter.m_enabledObject;
        MeshRenderer mesh = fire.GetComponentInChildren<MeshRenderer>(true);
        return (Traverse.Create(fire.GetComponentInChildren<LightFlicker>(true)).Field<float>("m_baseIntensity").Value,
            mesh.sharedMaterials[0].GetColor("_EmissionColor").r, mesh.enabled,
            fire.transform.Find("flames").GetComponent<ParticleSystem>().emission.rateOverTimeMultiplier,
            fire.transform.Find("glow").GetComponent<ParticleSystem>().emission.rateOverTimeMultiplier,
            fire.transform.Find("sfx_fire_loop").GetComponent<AudioSource>().volume);
    }

    [Fact]
    public void FireAndCrackleRiseWithTheHeatAndFallAsItCools()
    {
        // WithConfig holds the crackle volume at 0.5 only inside this callback.
        WithConfig(StationConfig.FireCrackleVolume, 0.5f, () =>
        {
            Station s = Place("smelter");
            Assert.False(s.Smelter.m_enabledObject.activeSelf);
            s.Load(("CopperOre", 5), ("Coal", 10));
            s.Light();
            Run(8f);
            Assert.True(s.Smelter.m_enabledObject.activeSelf);
            // At full heat, with the crackle setting at 0.5, the crackle source sits at 0.4.
            Assert.Equal((2f, 1f, true, 20f, 10f, 0.4f), Fire(s));
            Assert.True(s.Smelter.m_enabledObject.GetComponentInChildren<Light>().intensity > 1.5f);
            Power.Click();
            // After 75% of the cool-down, flames and crackle are already at zero, but light and
            // emission are only partly faded. The light falls from 2 into the range 0.5 to 1.5.
            Run(StationConfig.CoolDownSeconds.Value * 0.75f, 0.5f);        // a quarter of the heat left
            var cooling = Fire(s);
            Assert.True(cooling.Light is > 0.5f and < 1.5f && cooling.Emission is > 0.25f and < 0.75f);
            Assert.Equal((0f, 0f), (cooling.Flames, cooling.Crackle));
            Assert.True(s.Smelter.m_enabledObject.activeSelf);
            // This adds another 30%, for 105% of the cool-down in all, which is past its end, so
            // the enabled object is switched off.
            Run(StationConfig.CoolDownSeconds.Value * 0.3f, 0.5f);
            Assert.False(s.Smelter.m_enabledObject.activeSelf);
        });
    }

    [Fact]
    public void RefineryLoopFollowsRunningVolumeAndWindUp()
    {
        WithConfig(StationConfig.RefineryLoopVolume, 0.5f, () =>
        {
            Station r = Place("eitrrefinery");
            r.LoadRefinery(3, 3);
            r.Light();
            Run(2.5f);
            AudioSource loop = r.Smelter.m_enabledObject.transform.Find("sfx_refinery_loop").GetComponent<AudioSource>();
            // At 2.5 seconds the loop is still winding up. Its volume is below the 0.5 setting and
            // its pitch is below 1. After a further WindUpSeconds, both reach their full values.
            Assert.True(loop.volume is > 0.05f and < 0.45f && loop.pitch < 0.95f);
            Run(StationConfig.WindUpSeconds.Value);
            Assert.Equal((0.5f, 1f), (loop.volume, loop.pitch));
        });
    }

    [Fact]
    public void MachinesWindUpAfterLightingAndDownAfterStopping()
    {
        Station b = Place("blastfurnace", 3f);
        Animator wheel = b.Smelter.m_animators[0];
        b.Load(("BlackMetalScrap", 5), ("Coal", 10));
        b.Light();
        Run(3f);
        Assert.True(wheel.GetBool("active"));
        // Three seconds after lighting, both the speed and the activef parameter are only partway
        // to 1.
        Assert.True(wheel.speed is > 0.5f and < 0.9f && wheel.GetFloat("activef") is > 0.2f and < 0.8f);
        Run(StationConfig.WindUpSeconds.Value);
        Assert.Equal((1f, 1f), (wheel.speed, wheel.GetFloat("activef")));
        Power.Click();
        Run(StationConfig.CoolDownSeconds.Value / 2f);
        Assert.True(wheel.speed is > 0.3f and < 0.7f);
        // This is the rest of the cool-down plus 26 seconds. After it the wheel rests at speed
        // 0.35, with activef at 0 and active false.
        Run(StationConfig.CoolDownSeconds.Value / 2f + 26f, 0.5f);
        Assert.Equal((false, 0f, 0.35f), (wheel.GetBool("active"), wheel.GetFloat("activef"), wheel.speed));

        // With WindAnimation off, the animator jumps straight to full values with no ramp.
        WithConfig(StationConfig.WindAnimation, false, () =>
        {
            Station c = Place("blastfurnace", 3f);
            c.Load(("BlackMetalScrap", 5), ("Coal", 10));
            c.Light();
            Run(2f);
            Assert.Equal((true, 1f, 1f), (c.Smelter.m_animators[0].GetBool("active"), c.Smelter.m_animators[0].GetFloat("activef"), c.Smelter.m_animators[0].speed));
        });
    }

    [Fact]
    public void FinishEffectsPlayShapedToTheirSettings()
    {
        WithConfig(StationConfig.FinishSoundVolume, 0.5f, () =>
        {
            Station s = Place("smelter");
            s.Load(("CopperOre", 1), ("Coal", 10));
            // Existing add-effect clones are counted first, so the assertion checks that lighting
            // spawns exactly two new ones.
            int adds = Object.FindObjectsOfType<ZSFX>().Count(z => z.name == "sfx_smelter_add(Clone)");
            s.Light();
            Assert.Equal(adds + 2, Object.FindObjectsOfType<ZSFX>().Count(z => z.name == "sfx_smelter_add(Clone)"));
            RunUntil(() => s.Count("Copper") > 0, 40f);
            // Each of the three finish sounds is spawned with its max pitch and max volume shaped
            // to 0.5.
            foreach (string sfx in new[] { "sfx_cauldron_bubble", "sfx_cooking_done", "sfx_kiln_produce" })
                Assert.Equal((0.5f, 0.5f), (Newest<ZSFX>(sfx).m_maxPitch, Newest<ZSFX>(sfx).m_maxVol));
            Run(0.2f);
            // After 0.2 seconds the spawned AudioSource is playing fully 3D, with linear rolloff.
            AudioSource played = Newest<AudioSource>("sfx_cauldron_bubble");
            Assert.Equal((0.5f, 1f, AudioRolloffMode.Linear), (played.pitch, played.spatialBlend, played.rolloffMode));
        });

        WithConfig(StationConfig.RefineryPitch, 0.3f, () =>
        {
            Station r = Place("eitrrefinery");
            r.LoadRefinery(1, 1);
            r.Light();
            RunUntil(() => r.Count("Eitr") > 0, 45f);
            Assert.Equal((0.3f, 1f), (Newest<ZSFX>("sfx_build_hammer_stone").m_maxPitch, Newest<ZSFX>("sfx_build_hammer_stone").m_maxVol));
            Assert.Equal(0.3f, Newest<ZSFX>("sfx_cauldron_bubble").m_maxPitch);
        });

        Station k = Place("charcoal_kiln");
        k.Load(("Wood", 1));
        k.Light();
        // The newest kiln effect is captured before the run, so NotSame proves that finishing
        // spawned a new one.
        ZSFX before = Newest<ZSFX>("sfx_kiln_produce");
        RunUntil(() => k.Count("Coal") > 0, 25f);
        Assert.NotSame(before, Newest<ZSFX>("sfx_kiln_produce"));
        Assert.Equal(StationConfig.FinishSoundPitch.Value, Newest<ZSFX>("sfx_kiln_produce").m_maxPitch);

        // The private static _modelLogged set already holds "smelter" from the earlier placements.
        // Placing another smelter must therefore print nothing. Console output is redirected to
        // catch this and is restored in finally for later tests.
        var logged = Traverse.Create(typeof(StationContainer)).Field<System.Collections.Generic.HashSet<string>>("_modelLogged").Value;
        Assert.Contains("smelter", logged);
        var console = new System.IO.StringWriter();
        System.IO.TextWriter stdout = System.Console.Out;
        System.Console.SetOut(console);
        try { Place("smelter"); Run(0.5f); }
        finally { System.Console.SetOut(stdout); }
        Assert.DoesNotContain("Station model log", console.ToString());
    }
}
