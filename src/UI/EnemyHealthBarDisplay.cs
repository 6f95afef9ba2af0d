/*
 * Draws a world-space health bar above one enemy and keeps it in step with the values pushed by
 * SetHealth or ApplyClientDamage. Those calls set the displayed current and maximum and a target
 * fill, and non-silent updates stamp a reveal time. Each LateUpdate decides visibility from the
 * settings, the reveal timer and camera distance, and builds the canvas lazily. It then places the
 * bar above the enemy's anchor at an offset re-measured from bounds, turns it to match the camera,
 * and eases the fill toward the target. The bar lives on its own GameObject, so it is destroyed
 * whenever this component is disabled, destroyed or loses its EnemyHealth.
 */
namespace EnemyHealthBar.UI;

using EnemyHealthBar.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

internal sealed class EnemyHealthBarDisplay : MonoBehaviour
{
    /// <summary>
    /// Seconds between bounds measurements for the automatic height, which otherwise would scan
    /// every renderer each frame.
    /// </summary>
    private const float BoundsRefreshInterval = 0.65f;

    private EnemyHealth _enemyHealth = null!;
    private GameObject? _root;
    private RectTransform? _canvasRect;
    private Image? _foreground;
    private Image? _background;
    private TextMeshProUGUI? _healthText;

    private int _displayedCurrent;
    private int _displayedMax;
    private bool _hasHealthState;
    /// <summary>
    /// _targetFill is the exact health fraction, while _smoothedFill trails it and is what the bar
    /// actually draws.
    /// </summary>
    private float _targetFill = 1f;
    private float _smoothedFill = 1f;
    /// <summary>
    /// Starts far in the past, so the bar counts as timed out until the first reveal unless
    /// AlwaysVisible is set.
    /// </summary>
    private float _lastRevealTime = -999f;
    private float _nextBoundsRefreshTime;
    /// <summary>
    /// Height above the anchor used until the first successful bounds measurement replaces it.
    /// </summary>
    private float _verticalBarOffset = 1.7f;
    private Transform? _followAnchor;
    /// <summary>
    /// Shared by all bars; re-fetched from Camera.main when unset or when the cached camera has
    /// been destroyed.
    /// </summary>
    private static Camera? _mainCamera;
    private static Sprite? _whiteSprite;

    private void Awake()
    {
        _enemyHealth = GetComponent<EnemyHealth>();
    }

    private void Start()
    {
        if (!Plugin.Settings.HealthBarEnabled.Value || _enemyHealth == null)
        {
            return;
        }

        // Seeds full health silently, matching the OnSpawn postfix, but only when health bars are
        // enabled.
        SetHealth(_enemyHealth.health, _enemyHealth.health, true);
    }

    private void LateUpdate()
    {
        // The EnemyHealth component is gone, so the display removes its bar and then itself.
        if (_enemyHealth == null)
        {
            DestroyRoot();
            Destroy(this);
            return;
        }

        // A disabled feature, a display that has never received health, or zero displayed health
        // hides the bar but keeps it for reuse.
        if (!Plugin.Settings.HealthBarEnabled.Value || !_hasHealthState || _displayedCurrent <= 0)
        {
            HideRoot();
            return;
        }

        // Without AlwaysVisible, a bar not revealed within HideAfterSeconds stays hidden;
        // CalculateVisibilityAlpha applies the same timeout with a floor of 0.1 seconds.
        if (!Plugin.Settings.AlwaysVisible.Value && Time.time - _lastRevealTime > Plugin.Settings.HideAfterSeconds.Value)
        {
            HideRoot();
            return;
        }

        EnsureCanvas();

        if (_root == null || _canvasRect == null)
        {
            return;
        }

        Vector3 targetPosition = CalculateTargetPosition();
        _root.transform.position = targetPosition;

        Camera? camera = ResolveMainCamera();
        if (camera != null)
        {
            // Copying the camera's rotation makes the flat canvas face the screen from any viewing
            // angle.
            _root.transform.rotation = camera.transform.rotation;
        }

        float alpha = CalculateVisibilityAlpha(targetPosition, camera);
        if (alpha <= 0f)
        {
            HideRoot();
            return;
        }

        if (!_root.activeSelf)
        {
            _root.SetActive(true);
        }

        // Reapplied every frame so that BarScale changes reach a bar that is already built.
        _canvasRect.localScale = Vector3.one * Mathf.Max(0.001f, Plugin.Settings.BarScale.Value);
        RefreshVisuals(alpha);
    }

    internal void SetHealth(int current, int max, bool silent)
    {
        // Max is at least 1, which keeps the fill division from dividing by zero, and current is
        // clamped to that range; SetHealth(-5, 0) becomes 0 of 1.
        _displayedMax = Mathf.Max(1, max);
        _displayedCurrent = Mathf.Clamp(current, 0, _displayedMax);
        _hasHealthState = true;
        _targetFill = Mathf.Clamp01(_displayedCurrent / (float)_displayedMax);

        if (silent)
        {
            // Silent updates jump the drawn fill straight to the target instead of animating
            // toward it.
            _smoothedFill = _targetFill;
        }
        else
        {
            Reveal();
        }
    }

    internal void ApplyClientDamage(int damage, int max)
    {
        int safeMax = Mathf.Max(1, max);
        // Clients never see the real current health, so the first hit, or a change of max,
        // restarts the estimate at full before subtracting; with max 100, hits of 30 and 25 show
        // 70, then 45.
        if (!_hasHealthState || _displayedMax != safeMax)
        {
            _displayedMax = safeMax;
            _displayedCurrent = safeMax;
            _hasHealthState = true;
            _smoothedFill = 1f;
        }

        // Negative damage counts as zero, and the estimate never drops below zero.
        _displayedCurrent = Mathf.Clamp(_displayedCurrent - Mathf.Max(0, damage), 0, _displayedMax);
        _targetFill = Mathf.Clamp01(_displayedCurrent / (float)_displayedMax);
        Reveal();
    }

    internal void Reveal()
    {
        _lastRevealTime = Time.time;
        // Reactivates a bar that is already built; LateUpdate still decides each frame whether it
        // stays shown.
        if (_root != null && !_root.activeSelf)
        {
            _root.SetActive(true);
        }
    }

    internal void KillImmediately()
    {
        DestroyRoot();
        Destroy(this);
    }

    /// <summary>
    /// Multiplies a timeout fade by a distance fade. With HideAfterSeconds 5 and HideFadeDuration
    /// 1, a bar revealed at t=0 has 0.5 seconds left at t=4.5, giving 0.5. At 10 units from the
    /// camera with FadeDistance 20 that is halved again to 0.25. At 20 units or more the alpha is 0
    /// and LateUpdate hides the bar.
    /// </summary>
    private float CalculateVisibilityAlpha(Vector3 barPosition, Camera? camera)
    {
        float alpha = 1f;

        if (!Plugin.Settings.AlwaysVisible.Value)
        {
            float visibleDuration = Mathf.Max(0.1f, Plugin.Settings.HideAfterSeconds.Value);
            float secondsRemaining = _lastRevealTime + visibleDuration - Time.time;
            if (secondsRemaining <= 0f)
            {
                return 0f;
            }

            float fadeDuration = Mathf.Max(0.01f, Plugin.Settings.HideFadeDuration.Value);
            if (secondsRemaining < fadeDuration)
            {
                alpha *= Mathf.Clamp01(secondsRemaining / fadeDuration);
            }
        }

        if (camera != null)
        {
            float fadeDistance = Mathf.Max(1f, Plugin.Settings.FadeDistance.Value);
            float distance = Vector3.Distance(camera.transform.position, barPosition);
            alpha *= Mathf.Clamp01(1f - (distance / fadeDistance));
        }

        return alpha;
    }

    private Vector3 CalculateTargetPosition()
    {
        // The anchor is found once and cached; the vertical offset is re-measured at most every
        // BoundsRefreshInterval.
        Transform anchor = ResolveFollowAnchor();
        RefreshVerticalOffset(anchor);
        // A negative HeightAboveEnemy counts as zero on top of the measured offset.
        return anchor.position + Vector3.up * (_verticalBarOffset + Mathf.Max(0f, Plugin.Settings.HeightAboveEnemy.Value));
    }

    private static Camera? ResolveMainCamera()
    {
        // Unity's overloaded null check also treats a destroyed camera as null, so a replacement
        // main camera gets picked up.
        if (_mainCamera == null)
        {
            _mainCamera = Camera.main;
        }

        return _mainCamera;
    }

    private Transform ResolveFollowAnchor()
    {
        if (_followAnchor != null)
        {
            return _followAnchor;
        }

        _followAnchor = FindFollowAnchor();
        return _followAnchor;
    }

    /// <summary>
    /// Prefers an EnemyRigidbody under the enemy root, including inactive ones, then the first
    /// descendant whose name contains "center" in any case, and otherwise this object's own
    /// transform.
    /// </summary>
    private Transform FindFollowAnchor()
    {
        Transform? enemyRoot = ResolveEnemyRootForBounds();
        if (enemyRoot != null)
        {
            EnemyRigidbody? enemyRigidbody = enemyRoot.GetComponentInChildren<EnemyRigidbody>(true);
            if (enemyRigidbody != null)
            {
                return enemyRigidbody.transform;
            }

            Transform? center = FindNamedDescendant(enemyRoot, "Center");
            if (center != null)
            {
                return center;
            }
        }

        return transform;
    }

    private void RefreshVerticalOffset(Transform anchor)
    {
        if (anchor == null || Time.time < _nextBoundsRefreshTime)
        {
            return;
        }

        // The next refresh time is set before measuring, so a failed measurement also waits a full
        // interval and keeps the previous offset.
        _nextBoundsRefreshTime = Time.time + BoundsRefreshInterval;
        Transform? enemyRoot = ResolveEnemyRootForBounds();
        if (enemyRoot == null || !TryResolveTopY(enemyRoot, out float topY))
        {
            return;
        }

        // The offset is the distance from the anchor up to the highest bound, clamped to 0 through
        // MaxAutoHeight; a top of 3.2 over an anchor at 1.0 with MaxAutoHeight 1.5 gives 1.5.
        _verticalBarOffset = Mathf.Clamp(
            topY - anchor.position.y,
            0f,
            Mathf.Max(0f, Plugin.Settings.MaxAutoHeight.Value));
    }

    private Transform? ResolveEnemyRootForBounds()
    {
        // Treats the EnemyHealth object's parent as the enemy root for bounds and anchor search;
        // without a parent it falls back to this object.
        if (_enemyHealth != null && _enemyHealth.transform != null && _enemyHealth.transform.parent != null)
        {
            return _enemyHealth.transform.parent;
        }

        return transform;
    }

    /// <summary>
    /// Builds the view once: a canvas root, a background filling it, a foreground inset by 3 units
    /// that fills horizontally from the left, and the text.
    /// </summary>
    private void EnsureCanvas()
    {
        if (_root != null)
        {
            return;
        }

        _root = new GameObject("EnemyHealthBar_View");
        Canvas canvas = _root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.WorldSpace;

        _canvasRect = canvas.GetComponent<RectTransform>();
        _canvasRect.sizeDelta = new Vector2(Plugin.Settings.BarWidth.Value, Plugin.Settings.BarHeight.Value);
        _canvasRect.localScale = Vector3.one * Mathf.Max(0.001f, Plugin.Settings.BarScale.Value);

        _background = CreateImage(_canvasRect, "Background");
        StretchToParent(_background.rectTransform, 0f);

        _foreground = CreateImage(_canvasRect, "Foreground");
        StretchToParent(_foreground.rectTransform, 3f);
        _foreground.type = Image.Type.Filled;
        _foreground.fillMethod = Image.FillMethod.Horizontal;
        _foreground.fillOrigin = (int)Image.OriginHorizontal.Left;
        // Starts from the trailing fill, so a bar first built after damage continues the animation
        // rather than resetting to full.
        _foreground.fillAmount = _smoothedFill;

        CreateHealthText(_canvasRect);
    }

    private static Image CreateImage(Transform parent, string name)
    {
        GameObject imageObject = new(name);
        imageObject.transform.SetParent(parent, false);

        Image image = imageObject.AddComponent<Image>();
        image.sprite = GetWhiteSprite();
        // Turning off raycast targeting keeps the bar from intercepting UI pointer events.
        image.raycastTarget = false;
        return image;
    }

    private void CreateHealthText(Transform parent)
    {
        GameObject textObject = new("HealthText");
        textObject.transform.SetParent(parent, false);

        _healthText = textObject.AddComponent<TextMeshProUGUI>();
        _healthText.alignment = TextAlignmentOptions.Center;
        _healthText.enableAutoSizing = false;
        _healthText.raycastTarget = false;

        if (Plugin.Settings.TextBold.Value)
        {
            _healthText.fontStyle = FontStyles.Bold;
        }

        // Width is clamped to 0 through 1, and a width of 0 leaves the outline unset.
        float outlineWidth = Mathf.Clamp01(Plugin.Settings.TextOutlineWidth.Value);
        if (outlineWidth > 0f)
        {
            _healthText.outlineWidth = outlineWidth;
            _healthText.outlineColor = ColorUtils.Parse(Plugin.Settings.TextOutlineColor.Value, Color.black);
        }

        StretchToParent(_healthText.rectTransform, 0f);
    }

    private static void StretchToParent(RectTransform rect, float inset)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        // A positive inset shrinks the rect equally from all four sides.
        rect.offsetMin = new Vector2(inset, inset);
        rect.offsetMax = new Vector2(-inset, -inset);
    }

    private void RefreshVisuals(float alpha)
    {
        if (_foreground == null || _background == null)
        {
            return;
        }

        // Lerping by deltaTime times speed closes a fixed share of the remaining gap each frame;
        // speed 8 at 60 frames per second closes about 13 percent per frame.
        _smoothedFill = Mathf.Lerp(
            _smoothedFill,
            _targetFill,
            Time.deltaTime * Mathf.Max(0.01f, Plugin.Settings.BarLerpSpeed.Value));
        _foreground.fillAmount = _smoothedFill;

        float healthRatio = _displayedMax <= 0 ? 0f : Mathf.Clamp01(_displayedCurrent / (float)_displayedMax);
        // Colour switching uses the exact health ratio rather than the animated fill, so it
        // changes the moment health reaches LowHealthThreshold or below.
        bool isLowHealth = healthRatio <= Plugin.Settings.LowHealthThreshold.Value;

        Color foregroundColor = isLowHealth
            ? ColorUtils.Parse(Plugin.Settings.LowHealthBarColor.Value, Color.yellow)
            : ColorUtils.Parse(Plugin.Settings.BarColor.Value, Color.red);

        Color backgroundColor = ColorUtils.Parse(Plugin.Settings.BackgroundColor.Value, new Color(0f, 0f, 0f, 0.65f));
        Color textColor = isLowHealth
            ? ColorUtils.Parse(Plugin.Settings.LowHealthTextColor.Value, Color.yellow)
            : ColorUtils.Parse(Plugin.Settings.TextColor.Value, Color.white);

        _foreground.color = ColorUtils.WithAlpha(foregroundColor, alpha);
        // The background and text keep their configured alpha scaled by visibility, while the
        // foreground's own alpha is replaced by the visibility value.
        _background.color = ColorUtils.WithAlpha(backgroundColor, backgroundColor.a * alpha);

        if (_healthText == null)
        {
            return;
        }

        // Visibility, size, colour, offset and content are rewritten every frame, so text setting
        // changes apply to existing bars.
        _healthText.gameObject.SetActive(Plugin.Settings.ShowHealthText.Value);
        _healthText.fontSize = Plugin.Settings.TextSize.Value;
        _healthText.color = ColorUtils.WithAlpha(textColor, textColor.a * alpha);
        _healthText.rectTransform.anchoredPosition = new Vector2(0f, Plugin.Settings.TextOffsetY.Value);
        _healthText.text = Plugin.Settings.ShowMaxHealth.Value
            ? $"{_displayedCurrent} / {_displayedMax}"
            : _displayedCurrent.ToString();
    }

    /// <summary>
    /// Creates a sprite from Unity's built-in white texture once and shares it across all bars,
    /// which are tinted through Image.color.
    /// </summary>
    private static Sprite GetWhiteSprite()
    {
        if (_whiteSprite != null)
        {
            return _whiteSprite;
        }

        Texture2D texture = Texture2D.whiteTexture;
        _whiteSprite = Sprite.Create(
            texture,
            new Rect(0f, 0f, texture.width, texture.height),
            new Vector2(0.5f, 0.5f),
            100f);
        return _whiteSprite;
    }

    private static bool TryResolveTopY(Transform root, out float topY)
    {
        topY = 0f;
        bool found = false;

        // Only active renderers count, and particle renderers are skipped by type name so that
        // effects do not raise the measured top.
        foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(false))
        {
            if (renderer == null || renderer.GetType().Name == "ParticleSystemRenderer")
            {
                continue;
            }

            float candidateTop = renderer.bounds.max.y;
            if (!found || candidateTop > topY)
            {
                topY = candidateTop;
                found = true;
            }
        }

        if (found)
        {
            return true;
        }

        // Colliders are used only when no renderer qualified, and trigger colliders are ignored.
        foreach (Collider collider in root.GetComponentsInChildren<Collider>(false))
        {
            if (collider == null || collider.isTrigger)
            {
                continue;
            }

            float candidateTop = collider.bounds.max.y;
            if (!found || candidateTop > topY)
            {
                topY = candidateTop;
                found = true;
            }
        }

        return found;
    }

    private static Transform? FindNamedDescendant(Transform root, string namePart)
    {
        if (root == null)
        {
            return null;
        }

        // Matches a case-insensitive substring and returns the first hit in
        // GetComponentsInChildren order, which includes the root itself and inactive children.
        string lowerNamePart = namePart.ToLowerInvariant();
        foreach (Transform child in root.GetComponentsInChildren<Transform>(true))
        {
            if (child != null && child.name.ToLowerInvariant().Contains(lowerNamePart))
            {
                return child;
            }
        }

        return null;
    }

    private void HideRoot()
    {
        if (_root != null && _root.activeSelf)
        {
            _root.SetActive(false);
        }
    }

    private void DestroyRoot()
    {
        if (_root != null)
        {
            Destroy(_root);
            _root = null;
        }
    }

    /// <summary>
    /// The bar is a separate GameObject, so disabling this component destroys it; EnsureCanvas
    /// rebuilds it on the next visible frame.
    /// </summary>
    private void OnDisable()
    {
        DestroyRoot();
    }

    private void OnDestroy()
    {
        DestroyRoot();
    }
}
