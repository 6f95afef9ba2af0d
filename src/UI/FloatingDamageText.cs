/*
 * A self-contained world-space damage number. Initialize builds its canvas and text from a
 * DamageTextStyle and places it at a randomly jittered point. LateUpdate then raises the number,
 * keeps it facing the camera and fades it, and destroys its GameObject once its lifetime ends.
 */
namespace EnemyHealthBar.UI;

using TMPro;
using UnityEngine;

internal sealed class FloatingDamageText : MonoBehaviour
{
    private TextMeshProUGUI? _text;
    private Vector3 _startWorldPosition;
    private float _age;
    private float _lifetime;
    private float _riseDistance;
    private float _fadeMultiplier;

    internal void Initialize(int damage, Vector3 position, Services.DamageTextStyle style)
    {
        // The jitter is a random point inside a sphere whose radius is DamageTextRandomOffset.
        _startWorldPosition = position + Random.insideUnitSphere * Plugin.Settings.DamageTextRandomOffset.Value;
        _lifetime = Mathf.Max(0.05f, style.Lifetime);
        // FloatSpeed acts as the total rise over the whole lifetime, not as a per-second speed,
        // because the rise is scaled by the normalised life.
        _riseDistance = style.FloatSpeed;
        _fadeMultiplier = Mathf.Max(0.01f, style.FadeMultiplier);

        Canvas canvas = gameObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.WorldSpace;

        RectTransform rect = canvas.GetComponent<RectTransform>();
        rect.sizeDelta = new Vector2(150f, 72f);
        rect.localScale = Vector3.one * style.CanvasScale;

        GameObject textObject = new("Text");
        textObject.transform.SetParent(rect, false);

        _text = textObject.AddComponent<TextMeshProUGUI>();
        _text.alignment = TextAlignmentOptions.Center;
        _text.enableAutoSizing = false;
        _text.fontStyle = FontStyles.Bold;
        _text.raycastTarget = false;
        _text.text = FormatDamage(style.Format, damage);
        _text.color = style.Color;
        _text.fontSize = style.Size;

        RectTransform textRect = _text.rectTransform;
        textRect.anchorMin = Vector2.zero;
        textRect.anchorMax = Vector2.one;
        textRect.offsetMin = Vector2.zero;
        textRect.offsetMax = Vector2.zero;

        transform.position = _startWorldPosition;
        FaceMainCamera();
    }

    private void LateUpdate()
    {
        _age += Time.deltaTime;
        // Normalised age runs from 0 at spawn to 1 at the end of the lifetime.
        float life = Mathf.Clamp01(_age / _lifetime);
        if (life >= 1f)
        {
            Destroy(gameObject);
            return;
        }

        transform.position = _startWorldPosition + Vector3.up * (life * _riseDistance);
        FaceMainCamera();

        if (_text != null)
        {
            // Alpha follows 1 minus life squared, fading slowly at first and fast near the end; a
            // multiplier of 1.5 at life 0.5 gives 1.125, which clamps to 1, so the text stays
            // opaque longer.
            _text.alpha = Mathf.Clamp01((1f - life * life) * _fadeMultiplier);
        }
    }

    private static string FormatDamage(string format, int damage)
    {
        if (string.IsNullOrWhiteSpace(format))
        {
            // A blank format falls back to "-{damage}"; every "{damage}" token is replaced, so
            // "{damage}!" with 42 gives "42!".
            format = "-{damage}";
        }

        return format.Replace("{damage}", damage.ToString());
    }

    private void FaceMainCamera()
    {
        Camera? camera = Camera.main;
        if (camera != null)
        {
            transform.rotation = camera.transform.rotation;
        }
    }
}
