/*
 * A UI Toolkit bar that sizes a fill element to current over max and colours it by stat kind. It
 * also has text, a gloss overlay, a band overlay and an optional damage trail behind the fill.
 * Each UXML property stores its value and calls UpdateControl, which rebuilds the whole look from
 * the fields. The gloss and band textures come from BarGloss and are shared between bars. The
 * trail is a DamageTrail advanced by a scheduled tick that runs only while the trail is wider than
 * the fill and pauses itself once it lands.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI
{
    [UxmlElement]
    public partial class StatsBar : VisualElement
    {
        public enum StatType
        {
            Custom,
            Health,
            Stamina,
            Mana,
            XP
        }


        private VisualElement fill;
        private UnityEngine.UIElements.Label text;

        // Both authored by StatsBar.uxml; null tolerated in case a UXML without
        // them is ever instantiated directly.
        private VisualElement gloss;
        private VisualElement bandElement;

        private VisualElement trailElement;

        [UxmlAttribute]
        public int MaxValue
        {
            get => maxValue;
            set
            {
                maxValue = value;
                // Lowering the maximum pulls current down with it, e.g. current 80 becomes 50 when
                // MaxValue is set to 50.
                current = Mathf.Clamp(current, 0, maxValue);
                UpdateControl();
            }
        }

        [UxmlAttribute]
        public int Current
        {
            get => current;
            set
            {
                // Clamping uses the maximum at the time of setting. With the default maxValue of
                // 100, a value of 150 becomes 100 and stays there even if MaxValue is raised
                // afterwards.
                current = Mathf.Clamp(value, 0, maxValue);
                UpdateControl();
            }
        }

        [UxmlAttribute]
        public StatType Stat
        {
            get => statType;
            set
            {
                statType = value;
                UpdateControl();
            }
        }

        [UxmlAttribute]
        public bool ShowText
        {
            get => showText;
            set
            {
                showText = value;
                UpdateControl();
            }
        }

        [UxmlAttribute]
        public bool ShowPercent
        {
            get => showPercent;
            set
            {
                showPercent = value;
                UpdateControl();
            }
        }

        [UxmlAttribute]
        public bool Gloss
        {
            get => glossOn;
            set
            {
                glossOn = value;
                UpdateControl();
            }
        }

        [UxmlAttribute]
        public bool ShowTrail
        {
            get => showTrail;
            set
            {
                showTrail = value;
                // Resetting to the current fraction means switching the trail on never starts with
                // a gap left over from earlier changes.
                trail.Reset(Fraction());
                UpdateControl();
            }
        }

        [UxmlAttribute]
        public bool ShowBand
        {
            get => showBand;
            set
            {
                showBand = value;
                UpdateControl();
            }
        }

        private StatType statType;
        private int maxValue = 100;
        private int current = 25;
        private bool showText = true;
        private bool showPercent;
        private Color barColor = Color.red;

        /// <summary>Fill colour override, per instance, applied over both the
        /// stat's own colour and <see cref="BarColor"/>.</summary>
        public Color? ColorOverride
        {
            get => colorOverride;
            set
            {
                colorOverride = value;
                UpdateControl();
            }
        }
        private bool glossOn = true;
        private bool showBand = true;
        private bool showTrail;
        private Color? colorOverride;

        private readonly DamageTrail trail = new DamageTrail();
        private IVisualElementScheduledItem trailTick;

        public Color BarColor
        {
            get => barColor;
            set
            {
                // Only meaningful for Custom. A stat that owns a fixed colour
                // ignores it.
                if (statType != StatType.Custom)
                    return;

                barColor = value;
                UpdateControl();
            }
        }

        public StatsBar()
        {
            var path = "2D/UI/Components/Extended/Stat/StatsBar/StatsBar";
            var template = Resources.Load<VisualTreeAsset>(path);
            template.CloneTree(this);

            fill = this.Q<VisualElement>("Fill");
            text = this.Q<UnityEngine.UIElements.Label>("Text");
            gloss = this.Q<VisualElement>("Gloss");
            if (gloss != null) gloss.style.backgroundImage = new StyleBackground(BarGloss.Texture);

            // The band's texture is built at runtime and shared by every bar.
            bandElement = this.Q<VisualElement>("Band");
            if (bandElement != null) bandElement.style.backgroundImage = new StyleBackground(BarGloss.Band);

            trailElement = this.Q<VisualElement>("Trail");
            // Runs about every 16 ms. It starts paused and is resumed by UpdateControl only when a
            // fall opens a gap.
            trailTick = schedule.Execute(t =>
            {
                // deltaTime is in milliseconds, while DamageTrail steps in seconds.
                StepTrail(t.deltaTime / 1000f);
            }).Every(16);
            trailTick.Pause();

            // Applies the defaults, e.g. 25 of 100 with a Custom stat gives a red fill 25% wide.
            UpdateControl();
        }

        /// <summary>
        /// Advances the damage trail by <paramref name="_seconds"/> and pauses the animation once it lands.
        /// </summary>
        /// <param name="_seconds">Elapsed real time.</param>
        public void StepTrail(float _seconds)
        {
            trail.Step(_seconds);
            ApplyTrail();

            // Pausing once the trail sits on the fill stops the tick while nothing animates. The
            // next fall in UpdateControl resumes it.
            if (!trail.Active)
                trailTick?.Pause();
        }

        private void UpdateControl()
        {
            float _fraction = Fraction();

            fill.style.width = Length.Percent(_fraction * 100);

            Color _barColor = barColor;
            switch (statType)
            {
                case StatType.Health:
                    // Stat colours come from ColorManager when it exists and from a fixed fallback
                    // otherwise; barColor only reaches the fill for Custom.
                    _barColor = ColorManager.Instance?.health ?? Color.red;
                    break;

                case StatType.Stamina:
                    _barColor = ColorManager.Instance?.stamina ?? Color.orange;
                    break;

                case StatType.Mana:
                    _barColor = ColorManager.Instance?.mana ?? Color.blue;
                    break;

                case StatType.XP:
                    _barColor = ColorManager.Instance?.xp ?? Color.blue;
                    break;
            }

            if (colorOverride is { } _colorOverride)
                _barColor = _colorOverride;

            fill.style.backgroundColor = _barColor;

            // Percent mode formats the fraction times 100, e.g. 25 of 100 gives 25 followed by "
            // %". Otherwise the raw numbers are shown as "25 / 100".
            text.text = showPercent ? EvraRex.Format.FloatToString(_fraction * 100, 0) + " %" : $"{current} / {maxValue}";
            text.style.display = showText ? DisplayStyle.Flex : DisplayStyle.None;

            if (gloss != null) gloss.style.display = glossOn ? DisplayStyle.Flex : DisplayStyle.None;

            if (bandElement != null) bandElement.style.display = showBand ? DisplayStyle.Flex : DisplayStyle.None;

            // The trail is fed only while it is enabled. While it is off it keeps its last state,
            // which is why ShowTrail resets it.
            if (showTrail)
            {
                trail.SetFill(_fraction);

                // Only animate while there is a gap.
                if (trail.Active)
                    trailTick?.Resume();
            }

            // Runs whether or not the trail is enabled, so switching it off hides the element
            // straight away.
            ApplyTrail();
        }

        /// <summary>
        /// The current value as a 0 to 1 fraction of the maximum, 0 when the maximum is zero or negative.
        /// </summary>
        private float Fraction()
        {
            // Converting to float before dividing makes 25 of 100 give 0.25 instead of integer 0.
            return maxValue > 0 ? Mathf.Clamp01((float)current / maxValue) : 0f;
        }

        /// <summary>
        /// Sizes and shows the trail element around the trail's progress, or hides it while there is no gap.
        /// </summary>
        private void ApplyTrail()
        {
            if (trailElement == null)
                return;

            // The element is hidden both when the trail is off and when it has no gap, i.e. when
            // trail.Value equals the fill fraction.
            bool _show = showTrail && trail.Active;
            trailElement.style.display = _show ? DisplayStyle.Flex : DisplayStyle.None;

            if (_show)
                trailElement.style.width = Length.Percent(trail.Value * 100f);
        }
    }
}
