// The host's part: loads the plug-in as the mod loader does and plays the game around it.
// Usage: dotnet run --project example -- [damage ...]
using System;
using System.Globalization;
using System.Linq;
using EnemyHealthBar;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

int[] damages = args.Length > 0 ? args.Select(int.Parse).ToArray() : new[] { 12, 0, 30, 45 };

// The mod loader: a manager object gets the plug-in, whose Awake binds the config and patches.
GameObject manager = new("BepInEx_Manager");
manager.AddComponent<Plugin>();

// The game: a main camera and two enemies.
GameObject cameraObject = new("Main Camera");
cameraObject.transform.position = new Vector3(0f, 1.5f, -4f);
cameraObject.AddComponent<Camera>();
EnemyHealth enemyA = MakeEnemy("Enemy A", -1.5f);
EnemyHealth enemyB = MakeEnemy("Enemy B", 1.5f);

foreach (int damage in damages)
{
    // A is on the host or in single player; B is seen from a client, which only hears HurtRPC.
    enemyA.Hurt(damage, Vector3.up);
    SemiFunc.MasterClientOrSingleplayer = false;
    enemyB.HurtRPC(damage, Vector3.up);
    SemiFunc.MasterClientOrSingleplayer = true;
    Print($"after a hit of {damage}", 0.25f);
}

Print("after HideAfterSeconds without a hit", 8.5f);
enemyA.Death();
enemyB.DeathRPC();
Print("after both enemies died", 0.25f);

// The game quits: the manager object goes, so the plug-in unpatches.
UnityEngine.Object.Destroy(manager);
EnemyHealth enemyC = MakeEnemy("Enemy C", 0f);
enemyC.Hurt(20, Vector3.up);
Print("after the plug-in unloaded, a new enemy hit for 20", 0.25f);

static EnemyHealth MakeEnemy(string name, float x)
{
    GameObject root = new(name);
    root.transform.position = new Vector3(x, 0f, 0f);
    GameObject body = new("EnemyHealth");
    body.transform.SetParent(root.transform);
    body.transform.position = root.transform.position;
    EnemyHealth enemy = body.AddComponent<EnemyHealth>();
    enemy.health = 100;
    GameObject rigidbody = new("Rigidbody");
    rigidbody.transform.SetParent(root.transform);
    rigidbody.transform.position = new Vector3(x, 1f, 0f);
    rigidbody.AddComponent<EnemyRigidbody>();
    GameObject mesh = new("Mesh");
    mesh.transform.SetParent(root.transform);
    mesh.AddComponent<Renderer>().bounds = new Bounds(new Vector3(x, 1.1f, 0f), new Vector3(1f, 2.2f, 1f));
    enemy.OnSpawn();
    Time.PlayFrame(1f / 60f);
    return enemy;
}

static void Print(string title, float seconds)
{
    for (int frame = 0; frame < MathF.Round(seconds * 60f); frame++) Time.PlayFrame(1f / 60f);
    Console.WriteLine($"{title} (t = {N(Time.time)} s):");
    Canvas[] canvases = UnityEngine.Object.FindObjectsOfType<Canvas>();
    foreach (Canvas bar in canvases.Where(c => c.name == "EnemyHealthBar_View"))
    {
        Image fill = bar.GetComponentsInChildren<Image>(false).First(image => image.name == "Foreground");
        TextMeshProUGUI? text = bar.GetComponentInChildren<TextMeshProUGUI>(false);
        Console.WriteLine($"  bar at {V(bar.transform.position)}: fill {N(fill.fillAmount)} {C(fill.color)}, text \"{text?.text}\" {(text == null ? "" : C(text.color))}");
    }
    foreach (Canvas popup in canvases.Where(c => c.name == "EnemyHealthBar_DamageText"))
    {
        TextMeshProUGUI text = popup.GetComponentInChildren<TextMeshProUGUI>(false);
        Console.WriteLine($"  popup \"{text.text}\" {C(text.color)} size {N(text.fontSize)} alpha {N(text.alpha)} at {V(popup.transform.position)}");
    }
    if (canvases.Length == 0) Console.WriteLine("  nothing on screen");
    int barComponents = UnityEngine.Object.FindObjectsOfType<MonoBehaviour>().Count(b => b.GetType().Name == "EnemyHealthBarDisplay");
    Console.WriteLine($"  health bar components in the scene: {barComponents}");
}

static string N(float value) => value.ToString("F2", CultureInfo.InvariantCulture);

static string V(Vector3 v) => $"({N(v.x)}, {N(v.y)}, {N(v.z)})";

static string C(Color c) => "#" + string.Concat(new[] { c.r, c.g, c.b, c.a }.Select(part => ((int)MathF.Round(Mathf.Clamp01(part) * 255f)).ToString("X2")));
