using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;

namespace chronicle;

/// <summary>
/// Met once the squad's lifetime tally of an activity (<see cref="Activity"/>) reaches <c>count</c>.
///
/// An optional <c>race</c> narrows the tally to one playable race; absent it reads the neutral tally.
/// </summary>
public class Condition_Activity : UnlockCondition
{
    public Activity activity { get; private set; }
    public double count { get; private set; }
    public CustomizableRace? race { get; private set; }

    public Condition_Activity(Activity _activity, double _count) : this(_activity, _count, null) { }

    public Condition_Activity(Activity _activity, double _count, CustomizableRace? _race) : base(ConditionKind.Activity)
    {
        activity = _activity;
        count = _count;
        race = _race;
    }

    public override bool IsMet(in ConditionContext _ctx)
    {
        // With no counters carried the gate reads as unmet; a zero or negative count is met as
        // soon as counters exist, since a tally starts at zero or more.
        return _ctx.counters != null && _ctx.counters.Get(activity, race) >= count;
    }

    // A tally only grows, so a count still short is always reachable.
    public override bool IsReachable(in ConditionContext _ctx) => true;

    public override string Describe()
    {
        string activityLabel = LabelManager.Translate(ActivityLabel(activity), activity.ToString());
        // Whole floors the count, so a fractional target such as 2.5 is shown as 2 while IsMet
        // still compares against 2.5.
        string n = Whole(count);

        if (race.HasValue)
        {
            string raceLabel = RaceName(race.Value);
            return LabelManager.Translate(
                "general.condition.activityAsRace",
                new() { [ "activity" ] = activityLabel, [ "count" ] = n, [ "race" ] = raceLabel },
                $"{activityLabel} as {raceLabel} {n}");
        }

        return LabelManager.Translate(
            "general.condition.activity",
            new() { [ "activity" ] = activityLabel, [ "count" ] = n },
            $"{activityLabel} {n}");
    }

    // The tally so far, capped at the count.
    public override string Progress(in ConditionContext _ctx)
        => Whole(Math.Min(_ctx.counters?.Get(activity, race) ?? 0d, count)) + "/" + Whole(count);

    /// <summary>
    /// Same progress as <see cref="Progress"/>, with grouped numbers and worded through a per-activity localization key
    /// (see <see cref="ProgressLabelKey"/>).
    /// </summary>
    public string ProgressLabel(in ConditionContext _ctx)
    {
        // Capped at the count so a tally past the target reads 250 / 250 rather than 300 / 250.
        double have = Math.Min(_ctx.counters?.Get(activity, race) ?? 0d, count);

        Dictionary<string, string> replacements = new()
        {
            [ "have" ]  = Grouped(have),
            [ "count" ] = Grouped(count),
        };

        // The fallback puts the numbers first and the activity name after, unlike Describe's
        // fallback, which puts the name first.
        string fallback = $"{Grouped(have)} / {Grouped(count)} {LabelManager.Translate(ActivityLabel(activity), activity.ToString())}";

        if (race.HasValue)
        {
            replacements[ "race" ] = RaceName(race.Value);
            fallback += $" as {replacements[ "race" ]}";
        }

        return LabelManager.Translate(ProgressLabelKey(activity, race), replacements, fallback);
    }

    /// <summary>
    /// The localization key of a counter gate's progress line: the activity's camelCase name, under a separate prefix
    /// for a racial tally.
    /// </summary>
    public static string ProgressLabelKey(Activity _activity, CustomizableRace? _race)
    {
        string name = _activity.ToString();
        // Only the first character is lowered, so ColdFood becomes coldFood; an empty enum name
        // would throw here.
        string camel = char.ToLowerInvariant(name[ 0 ]) + name[ 1.. ];

        return _race.HasValue ? $"general.activityProgressAsRace.{camel}" : $"general.activityProgress.{camel}";
    }

    /// <summary>
    /// A playable race's name, read from the race-perks label table; the raw enum name as fallback.
    /// </summary>
    public static string RaceName(CustomizableRace _race)
        => LabelManager.Translate($"{GameMode_withChronicle.lblC}.perks.race.{_race.ToString().ToLowerInvariant()}", _race.ToString());

    /// <summary>
    /// The localization key of <paramref name="_activity"/>'s display name: its camelCase name under general.activity.
    /// </summary>
    public static string ActivityLabel(Activity _activity)
    {
        string name = _activity.ToString();
        // Must produce the same camelCase as ProgressLabelKey, or the two keys for one activity
        // drift apart.
        return $"general.activity.{char.ToLowerInvariant(name[ 0 ]) + name[ 1.. ]}";
    }

    /// <summary>
    /// Invariant culture keeps digits unlocalized, and flooring means 9.99 shows as 9.
    /// </summary>
    private static string Whole(double _value) => Math.Floor(_value).ToString("0", CultureInfo.InvariantCulture);

    // Counts grouped in threes on a non-breaking space, whatever the locale's own separator.
    private static readonly NumberFormatInfo GROUPED = new()
    {
        NumberGroupSeparator = "\u00A0",
        NumberGroupSizes     = new[] { 3 },
    };

    /// <summary>
    /// For example, 1234567 becomes "1 234 567", with non-breaking spaces so the number is never
    /// split across lines.
    /// </summary>
    private static string Grouped(double _value) => Math.Floor(_value).ToString("#,0", GROUPED);
}
