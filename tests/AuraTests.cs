/*
 * Builds a creature whose "Aura" child holds an authored mist, glow and fog, and checks that
 * attaching an aura overwrites those settings with the default look and that applying a preset
 * starts again from the authored values. The same file checks that Attach refuses a creature
 * without an "Aura" child, that colour and vector text parsing returns the given fallback on bad
 * input, and that the generated scream clip holds non-silent samples.
 */
using System.Linq;
using TrueTerrorInside;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using Xunit;

public class AuraTests
{
    /// <summary>A creature object with an "Aura" child holding an authored mist, fog and glow.</summary>
    static GameObject Creature(out ParticleSystem mist, out Light glow, out LocalVolumetricFog fog)
    {
        // Clears the shared scene first, so objects left by an earlier test cannot be found as
        // this creature's parts.
        Engine.Reset();
        var creature = new GameObject("Creature");
        var aura = new GameObject("Aura");
        // Passing false keeps the zero local placement, so each part sits exactly at its parent's
        // origin.
        aura.transform.SetParent(creature.transform, false);
        var m = new GameObject("AuraMist");
        m.transform.SetParent(aura.transform, false);
        m.transform.localPosition = new Vector3(0f, 0.6f, 0f);
        mist = m.AddComponent<ParticleSystem>();
        m.AddComponent<ParticleSystemRenderer>().sharedMaterial = new Material(Shader.Find("Mist"));
        var g = new GameObject("AuraGlow");
        g.transform.SetParent(aura.transform, false);
        glow = g.AddComponent<Light>();
        // The authored range of 7 is what the test expects to see again after the "current" preset
        // is applied.
        glow.range = 7f;
        var f = new GameObject("AuraFog");
        f.transform.SetParent(aura.transform, false);
        fog = f.AddComponent<LocalVolumetricFog>();
        return creature;
    }

    [Fact]
    public void AttachAppliesTheShippedLookAndApplyLookStartsFromTheAuthoredSettings()
    {
        var creature = Creature(out var mist, out var glow, out var fog);
        var aura = TTIAura.Attach(creature.transform, Color.white, null);

        // After Attach the authored values are gone: the look named "low-shroud" leaves 260
        // particles, a mean free path of 0.25 and a fog box of 1.8 by 2 by 1.8.
        Assert.Equal("low-shroud", aura.LookName);
        Assert.Equal(260, mist.main.maxParticles);
        Assert.Equal(0.25f, fog.parameters.meanFreePath);
        Assert.Equal(new Vector3(1.8f, 2f, 1.8f), fog.parameters.size);

        // The test expects "current" to restore the authored object: 1000 particles, a free path
        // of 10 and the glow range of 7 set in Creature.
        var current = AuraPresets.All().First(l => l.name == "current");
        aura.ApplyLook(current);
        Assert.Equal("current", aura.LookName);
        Assert.Equal(1000, mist.main.maxParticles);
        Assert.Equal(10f, fog.parameters.meanFreePath);
        Assert.Equal(7f, glow.range);
    }

    [Fact]
    public void AttachNeedsAnAuraChild()
    {
        Engine.Reset();
        Assert.Null(TTIAura.Attach(new GameObject("Bare").transform, Color.white, null));
    }

    [Fact]
    public void ParseFallsBackOnBadText()
    {
        // Six hex digits without a leading '#' are read as red, while a colour name is not
        // understood and gives the fallback.
        Assert.Equal(new Color(1f, 0f, 0f, 1f), AuraParse.Col("FF0000", Color.black));
        Assert.Equal(Color.black, AuraParse.Col("red", Color.black));
        Assert.Equal(new Vector3(2f, 1.9f, 2f), AuraParse.Vec("2,1.9,2", Vector3.zero));
        // Four parts, or a part that is not a number, make the whole vector fall back rather than
        // being read partly.
        Assert.Equal(Vector3.one, AuraParse.Vec("1,9,2,0", Vector3.one));
        Assert.Equal(Vector3.one, AuraParse.Vec("1,x,2", Vector3.one));
    }

    [Fact]
    public void PlaceholderAudioBuildsClipsWithSamples()
    {
        var clip = PlaceholderAudio.Scream();
        Assert.True(clip.samples > 0);
        // The buffer holds samples times channels floats because GetData fills interleaved
        // channels.
        var data = new float[clip.samples * clip.channels];
        clip.GetData(data, 0);
        Assert.Contains(data, s => s != 0f);
    }
}
