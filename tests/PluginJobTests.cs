using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using EnemyHealthBar.Config;
using EnemyHealthBar.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace EnemyHealthBar.Tests;

/// <summary>The plug-in loaded once, as the mod loader loads it, from a config folder outside the checkout.</summary>
public sealed class LoadedPlugin : IDisposable
{
    /// <summary>
    /// Kept so Dispose can step back out of the temporary folder before it deletes it.
    /// </summary>
    private readonly string _startFolder = Directory.GetCurrentDirectory();
    internal readonly string Folder = Directory.CreateTempSubdirectory("EnemyHealthBar.Tests").FullName;
    internal readonly Camera Camera;
    /// <summary>
    /// Not readonly, because Unload_RemovesThePatches destroys this object and stores a freshly
    /// loaded one.
    /// </summary>
    internal GameObject Manager;

    public LoadedPlugin()
    {
        // Must come before Load: the base plug-in builds the relative path
        // BepInEx/config/<GUID>.cfg, which resolves against the current folder, so the config is
        // written inside the temporary folder.
        Directory.SetCurrentDirectory(Folder);
        Manager = Load();
        GameObject cameraObject = new("Main Camera");
        cameraObject.transform.position = new Vector3(0f, 2.6f, -4f);
        // Bar_SitsAboveTheEnemyFacesTheCameraAndFadesOut expects the bar to take this same
        // rotation and measures its fade from this position.
        cameraObject.transform.rotation = new Quaternion(0f, 0.1f, 0f, 0.995f);
        Camera = cameraObject.AddComponent<Camera>();
    }

    internal static GameObject Load()
    {
        GameObject manager = new("BepInEx_Manager");
        manager.AddComponent<Plugin>();
        return manager;
    }

    public void Dispose()
    {
        Directory.SetCurrentDirectory(_startFolder);
        Directory.Delete(Folder, true);
    }
}

public sealed class PluginJobTests : IClassFixture<LoadedPlugin>, IDisposable
{
    private const float Frame = 1f / 60f;
    private readonly LoadedPlugin _host;
    /// <summary>
    /// Each enemy's root object is listed here so Dispose can destroy it after the test.
    /// </summary>
    private readonly List<GameObject> _enemies = new();

    public PluginJobTests(LoadedPlugin host) => _host = host;

    private static ModConfig Settings => Plugin.Settings;

    public void Dispose()
    {
        _enemies.ForEach(Object.Destroy);
        // Two seconds is longer than the popups' 1.05 s life, so no popup from one test is still
        // on screen when the next test counts them.
        Play(2f);
    }

    [Fact]
    public void Load_WritesEveryDefaultReadsSavedValuesAndFallsBackOnBadColours()
    {
        string written = File.ReadAllText(Path.Combine(_host.Folder, "BepInEx", "config", Plugin.ModGuid + ".cfg"));
        // One config line is expected per instance field of ModConfig, so adding a setting without
        // binding it fails the count below.
        int settingCount = typeof(ModConfig).GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Length;
        Assert.Equal(settingCount, written.Split('\n').Count(line => line.Contains(" = ")));
        Assert.Contains("[Health Bar]", written);
        Assert.Contains("BarScale = 0.0068", written);
        Assert.Contains("BackgroundColor = #16191ECC", written);
        Assert.Contains("TextFormat = -{damage}", written);

        string saved = Path.Combine(_host.Folder, "saved.cfg");
        File.WriteAllText(saved, "[Health Bar]\nBarWidth = 300\n\n[Damage Text]\nEnabled = false\n");
        // Only BarWidth and the damage-text Enabled are saved here, so HealthBarEnabled must keep
        // its default of true.
        ModConfig config = new(new ConfigFile(saved));
        Assert.Equal(300f, config.BarWidth.Value);
        Assert.False(config.DamageTextEnabled.Value);
        Assert.True(config.HealthBarEnabled.Value);

        EnemyHealth enemy = Spawn(0f);
        // "crimson" has no leading # and does not parse, so the fill must show #FF0000 instead.
        With(Settings.BarColor, "crimson", () =>
        {
            enemy.Hurt(10, Vector3.up);
            Time.PlayFrame(Frame);
            Assert.Equal("#FF0000", Hex(Bar(0f).Fill.color));
        });
    }

    [Fact]
    public void Spawn_AttachesABarThatStaysHiddenUntilHitUnlessAlwaysVisible()
    {
        EnemyHealth enemy = Make(0f);
        // The display already exists before OnSpawn. Even so, no bar is drawn until the first hit,
        // unless AlwaysVisible is on.
        Assert.NotNull(enemy.GetComponent<EnemyHealthBarDisplay>());
        enemy.OnSpawn();
        Play(0.5f);
        Assert.Empty(Bars());

        With(Settings.AlwaysVisible, true, () =>
        {
            Time.PlayFrame(Frame);
            Assert.Equal("100 / 100", Bar(0f).Text.text);
            Assert.Equal(1f, Bar(0f).Fill.fillAmount);
        });
    }

    [Fact]
    public void HostHit_ShowsHealthEasesTheFillAndTurnsLowAtTheThreshold()
    {
        EnemyHealth enemy = Spawn(0f);
        // A hit of 0 must show neither a bar nor a popup.
        enemy.Hurt(0, Vector3.up);
        Play(0.25f);
        Assert.Empty(Bars());
        Assert.Empty(Popups());

        enemy.Hurt(30, Vector3.up);
        Time.PlayFrame(Frame);
        Assert.Equal("70 / 100", Bar(0f).Text.text);
        // The fill eases toward 0.7 and does not jump. One frame after the hit it is still between
        // 0.71 and 0.99, and after another second it is within 0.01 of 0.7.
        Assert.InRange(Bar(0f).Fill.fillAmount, 0.71f, 0.99f);
        Play(1f);
        Assert.Equal(0.7f, Bar(0f).Fill.fillAmount, 0.01f);
        Assert.Equal("#B32B24", Hex(Bar(0f).Fill.color));
        Assert.Equal("#F7F8FA", Hex(Bar(0f).Text.color));

        // 70 - 40 leaves 30 of 100, which switches the fill and the text to the low colours.
        enemy.Hurt(40, Vector3.up);
        Time.PlayFrame(Frame);
        Assert.Equal("#C79A1E", Hex(Bar(0f).Fill.color));
        Assert.Equal("#FFD447", Hex(Bar(0f).Text.color));
        With(Settings.ShowMaxHealth, false, () =>
        {
            Time.PlayFrame(Frame);
            Assert.Equal("30", Bar(0f).Text.text);
        });
    }

    [Fact]
    public void ClientHit_EstimatesFromTheDamageAndStartsAgainOnANewMax()
    {
        EnemyHealth enemy = Spawn(0f);
        // False makes this run act as a client, where only HurtRPC is heard. The finally block
        // sets it back because the flag is static.
        SemiFunc.MasterClientOrSingleplayer = false;
        try
        {
            enemy.HurtRPC(25, Vector3.up);
            enemy.HurtRPC(25, Vector3.up);
            Time.PlayFrame(Frame);
            // The client estimates from the damage alone: 100 - 25 - 25 = 50.
            Assert.Equal("50 / 100", Bar(0f).Text.text);

            enemy.health = 200;
            // A new max of 200 starts the estimate again from full: 200 - 10 = 190.
            enemy.HurtRPC(10, Vector3.up);
            Time.PlayFrame(Frame);
            Assert.Equal("190 / 200", Bar(0f).Text.text);
        }
        finally
        {
            SemiFunc.MasterClientOrSingleplayer = true;
        }
    }

    [Fact]
    public void Bar_SitsAboveTheEnemyFacesTheCameraAndFadesOut()
    {
        EnemyHealth enemy = Spawn(0f);
        enemy.Hurt(10, Vector3.up);
        // Read before the frame is played, so the fade below is measured from the moment of the
        // hit.
        float hitTime = Time.time;
        Time.PlayFrame(Frame);
        (Canvas view, Image fill, _) = Bar(0f);
        // Anchor (the rigidbody) at 1, renderer top at 2.2, HeightAboveEnemy 0.4.
        Assert.Equal(2.6f, view.transform.position.y, 0.001f);
        Assert.Equal(_host.Camera.transform.rotation, view.transform.rotation);
        // The alpha drops linearly with distance and reaches 0 at 48 units. For example, a bar 4
        // units from the camera has alpha 1 - 4/48 ≈ 0.92.
        float distanceAlpha = 1f - Vector3.Distance(_host.Camera.transform.position, view.transform.position) / 48f;
        Assert.Equal(distanceAlpha, fill.color.a, 0.001f);

        Play(7.85f - Frame);
        // Now inside the last 0.45 s before the 8 s hide. For example, with 0.15 s left the alpha
        // is 0.15/0.45 = one third of distanceAlpha.
        Assert.Equal((hitTime + 8f - Time.time) / 0.45f * distanceAlpha, fill.color.a, 0.001f);
        Play(0.2f);
        // 0.2 s more passes the 8 s mark, and the bar is gone.
        Assert.Empty(Bars());

        // The renderer's top is 1.2 above the rigidbody, but a cap of 0.5 applies, so the bar sits
        // at 1 + 0.5 + 0.4 = 1.9.
        With(Settings.MaxAutoHeight, 0.5f, () =>
        {
            Spawn(3f).Hurt(10, Vector3.up);
            Time.PlayFrame(Frame);
            Assert.Equal(1f + 0.5f + 0.4f, Bar(3f).View.transform.position.y, 0.001f);
        });
    }

    [Fact]
    public void Death_AndDeathRpc_EachRemoveTheBarsViewAndComponent()
    {
        EnemyHealth onHost = Spawn(0f);
        EnemyHealth onClient = Spawn(3f);
        onHost.Hurt(10, Vector3.up);
        onClient.Hurt(10, Vector3.up);
        Time.PlayFrame(Frame);
        Assert.Equal(2, Bars().Length);

        onHost.Death();
        onClient.DeathRPC();
        // Checked without playing a frame: a Destroy outside a frame acts at once in this scene,
        // so the bars must already be gone.
        Assert.Empty(Bars());
        Assert.Null(onHost.GetComponent<EnemyHealthBarDisplay>());
        Assert.Null(onClient.GetComponent<EnemyHealthBarDisplay>());
    }

    [Fact]
    public void DamageText_TakesTheTierColourAndSizeAndFallsBackToTheDefaultFormat()
    {
        // Damage tiers: 12 gives an orange popup at size 30, 30 gives yellow at 35, and 60 gives
        // red at 42. The 1.2 s pause lets each popup end before the next Assert.Single.
        foreach ((int damage, string color, float size) in new[] { (12, "#FF9A2F", 30f), (30, "#FFD35A", 35f), (60, "#FF4E45", 42f) })
        {
            Spawn(0f).Hurt(damage, Vector3.up);
            TextMeshProUGUI text = Assert.Single(Popups()).GetComponentInChildren<TextMeshProUGUI>(false);
            Assert.Equal(("-" + damage, color, size), (text.text, Hex(text.color), text.fontSize));
            Play(1.2f);
        }

        // A blank format falls back to -{damage}.
        With(Settings.DamageTextFormat, " ", () =>
        {
            Spawn(0f).Hurt(5, Vector3.up);
            Assert.Equal("-5", Assert.Single(Popups()).GetComponentInChildren<TextMeshProUGUI>(false).text);
        });
    }

    [Fact]
    public void DamageText_ShowsOncePerBurstRisesFadesAndIsGoneOrOff()
    {
        EnemyHealth enemy = Spawn(0f);
        enemy.Hurt(5, Vector3.up);
        // Two hits in the same frame must give a single popup.
        enemy.Hurt(5, Vector3.up);
        Canvas popup = Assert.Single(Popups());
        float startY = popup.transform.position.y;

        Play(0.5f);
        // 0.5 s is 0.5/1.05 ≈ 0.476 of a popup's life. The popup rises 1.25 units over a full life
        // (≈ 0.60 here), and its alpha is 1 - life² ≈ 0.77.
        float life = 0.5f / 1.05f;
        Assert.Equal(startY + life * 1.25f, popup.transform.position.y, 0.02f);
        Assert.Equal(1f - life * life, popup.GetComponentInChildren<TextMeshProUGUI>(false).alpha, 0.02f);
        Play(0.6f);
        Assert.Empty(Popups());

        With(Settings.DamageTextEnabled, false, () =>
        {
            enemy.Hurt(5, Vector3.up);
            Assert.Empty(Popups());
        });
    }

    [Fact]
    public void Unload_RemovesThePatches()
    {
        // Destroyed outside a frame, so the plug-in unpatches at once. The finally block loads it
        // again so the tests that follow still have their patches.
        Object.Destroy(_host.Manager);
        try
        {
            EnemyHealth enemy = Spawn(0f);
            Assert.Null(enemy.GetComponent<EnemyHealthBarDisplay>());
            enemy.Hurt(10, Vector3.up);
            Time.PlayFrame(Frame);
            Assert.Empty(Bars());
            Assert.Empty(Popups());
        }
        finally
        {
            _host.Manager = LoadedPlugin.Load();
        }
    }

    /// <summary>An enemy as the game makes one: rigidbody 1 unit up, renderer top at 2.2.</summary>
    private EnemyHealth Make(float x)
    {
        GameObject root = new("Enemy");
        _enemies.Add(root);
        GameObject body = new("EnemyHealth");
        body.transform.SetParent(root.transform);
        // Each child's position is set on its own, because in this scene a parent's position is
        // not passed down to its children.
        body.transform.position = new Vector3(x, 0f, 0f);
        EnemyHealth enemy = body.AddComponent<EnemyHealth>();
        enemy.health = 100;
        GameObject rigidbody = new("Rigidbody");
        rigidbody.transform.SetParent(root.transform);
        rigidbody.transform.position = new Vector3(x, 1f, 0f);
        rigidbody.AddComponent<EnemyRigidbody>();
        GameObject mesh = new("Mesh");
        mesh.transform.SetParent(root.transform);
        // Centre 1.1 and height 2.2 put the renderer's top at 2.2, one unit above the rigidbody.
        mesh.AddComponent<Renderer>().bounds = new Bounds(new Vector3(x, 1.1f, 0f), new Vector3(1f, 2.2f, 1f));
        return enemy;
    }

    private EnemyHealth Spawn(float x)
    {
        EnemyHealth enemy = Make(x);
        enemy.OnSpawn();
        // The frame runs Start on the new components before the test's first hit.
        Time.PlayFrame(Frame);
        return enemy;
    }

    private static void Play(float seconds)
    {
        // The frame count is seconds / Frame, rounded. For example, 0.5 s plays 30 frames.
        for (int frame = 0; frame < MathF.Round(seconds / Frame); frame++) Time.PlayFrame(Frame);
    }

    /// <summary>
    /// Settings are static and shared by every test, so the old value is put back in finally, even
    /// when the check fails.
    /// </summary>
    private static void With<T>(ConfigEntry<T> setting, T value, Action check)
    {
        T saved = setting.Value;
        setting.Value = value;
        try
        {
            check();
        }
        finally
        {
            setting.Value = saved;
        }
    }

    private static Canvas[] Bars() => Object.FindObjectsOfType<Canvas>().Where(c => c.name == "EnemyHealthBar_View").ToArray();

    private static Canvas[] Popups() => Object.FindObjectsOfType<Canvas>().Where(c => c.name == "EnemyHealthBar_DamageText").ToArray();

    private static (Canvas View, Image Fill, TextMeshProUGUI Text) Bar(float x)
    {
        // Picks the one bar whose x is within 0.01 of the enemy's, and fails if there is none or
        // more than one.
        Canvas view = Assert.Single(Bars(), bar => MathF.Abs(bar.transform.position.x - x) < 0.01f);
        Image fill = view.GetComponentsInChildren<Image>(false).Single(image => image.name == "Foreground");
        return (view, fill, view.GetComponentInChildren<TextMeshProUGUI>(false));
    }

    /// <summary>
    /// Alpha is left out, so fading does not affect the colour checks.
    /// </summary>
    private static string Hex(Color c) => "#" + string.Concat(new[] { c.r, c.g, c.b }.Select(part => ((int)MathF.Round(part * 255f)).ToString("X2")));
}
