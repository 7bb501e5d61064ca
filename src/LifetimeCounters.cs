/*
 * Accumulates positive lifetime totals per Activity and, while playing is set, per race and
 * activity, and round-trips them through flat string-keyed JSON. Keys are Activity names or
 * ScopedName strings. Static tables built from every enum value map keys back on load; unknown
 * keys, non-numeric values and non-positive amounts are dropped. The changed set remembers keys
 * touched by Add so NamedChanged can report only those, and a weak table attaches counters to an
 * owner object without keeping the owner alive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace chronicle
{
	public class LifetimeCounters
	{
		static readonly Dictionary<string, Activity> byName = MakeNames();
		static readonly Dictionary<string, (CustomizableRace race, Activity activity)> byScopedName = MakeScopedNames();
		/// <summary>
		/// Keys are held weakly, so an entry goes away when its owner is collected.
		/// </summary>
		static readonly ConditionalWeakTable<object, LifetimeCounters> owners = new ConditionalWeakTable<object, LifetimeCounters>();

		readonly Dictionary<Activity, double> totals = new Dictionary<Activity, double>();
		readonly Dictionary<(CustomizableRace race, Activity activity), double> raceTotals = new Dictionary<(CustomizableRace race, Activity activity), double>();
		readonly HashSet<string> changed = new HashSet<string>(StringComparer.Ordinal);

		public IReadOnlyDictionary<Activity, double> All => totals;

		public IReadOnlyDictionary<(CustomizableRace race, Activity activity), double> AllByRace => raceTotals;

		public CustomizableRace? playing { get; set; }

		public void Add(Activity _activity, double _amount)
		{
			// The negated comparison also rejects NaN, since NaN > 0 is false.
			if (!(_amount > 0) || double.IsInfinity(_amount)) {
				return;
			}
			totals.TryGetValue(_activity, out double current);
			totals[_activity] = current + _amount;
			// Loaded values go through AddNamed, which does not touch changed, so a freshly loaded
			// instance reports nothing from NamedChanged until Add runs.
			changed.Add(_activity.ToString());
			if (playing.HasValue) {
				AddScoped(playing.Value, _activity, _amount);
				changed.Add(ScopedName(playing.Value, _activity));
			}
		}

		public double Get(Activity _activity)
		{
			// Activities never added read as 0 rather than throwing.
			return totals.TryGetValue(_activity, out double value) ? value : 0;
		}

		public double Get(Activity _activity, CustomizableRace? _race)
		{
			// A null race falls back to the overall total across all races.
			return _race.HasValue
				? (raceTotals.TryGetValue((_race.Value, _activity), out double value) ? value : 0)
				: Get(_activity);
		}

		public static string ScopedName(CustomizableRace _race, Activity _activity)
		{
			// Joins the enum names with an underscore, so race R and activity A give "R_A";
			// MakeScopedNames builds its lookup through this same method, so saved keys parse
			// back.
			return string.Format("{0}_{1}", _race, _activity);
		}

		public IEnumerable<KeyValuePair<string, double>> NamedChanged()
		{
			foreach (KeyValuePair<string, double> entry in Named()) {
				if (changed.Contains(entry.Key)) {
					yield return entry;
				}
			}
		}

		public IEnumerable<KeyValuePair<string, double>> Named()
		{
			foreach (KeyValuePair<Activity, double> entry in totals) {
				yield return new KeyValuePair<string, double>(entry.Key.ToString(), entry.Value);
			}
			foreach (KeyValuePair<(CustomizableRace race, Activity activity), double> entry in raceTotals) {
				yield return new KeyValuePair<string, double>(ScopedName(entry.Key.race, entry.Key.activity), entry.Value);
			}
		}

		public JObject ToJObject()
		{
			JObject json = new JObject();
			foreach (KeyValuePair<string, double> entry in Named()) {
				json[entry.Key] = entry.Value;
			}
			return json;
		}

		public string ToJson()
		{
			return ToJObject().ToString(Formatting.None);
		}

		public static LifetimeCounters FromJObject(JToken _json)
		{
			LifetimeCounters counters = new LifetimeCounters();
			if (!(_json is JObject json)) {
				return counters;
			}
			foreach (JProperty property in json.Properties()) {
				// Only numeric values are read; strings, nulls and nested objects are skipped.
				if (property.Value.Type == JTokenType.Integer || property.Value.Type == JTokenType.Float) {
					counters.AddNamed(property.Name, property.Value.Value<double>());
				}
			}
			return counters;
		}

		public static LifetimeCounters FromTotals(IReadOnlyDictionary<string, double> _totals)
		{
			LifetimeCounters counters = new LifetimeCounters();
			if (_totals == null) {
				return counters;
			}
			foreach (KeyValuePair<string, double> entry in _totals) {
				// Skipped because Dictionary lookups throw on a null key.
				if (entry.Key != null) {
					counters.AddNamed(entry.Key, entry.Value);
				}
			}
			return counters;
		}

		public static LifetimeCounters FromJson(string _json)
		{
			if (string.IsNullOrEmpty(_json)) {
				return new LifetimeCounters();
			}
			try {
				return FromJObject(JToken.Parse(_json));
			} catch(JsonException) {
				return new LifetimeCounters();
			}
		}

		public static void Bind(object _owner, LifetimeCounters _counters)
		{
			if (_owner == null) {
				return;
			}
			// Removed first because ConditionalWeakTable.Add throws when the key is already
			// present; passing null counters just unbinds.
			owners.Remove(_owner);
			if (_counters != null) {
				owners.Add(_owner, _counters);
			}
		}

		public static LifetimeCounters Of(object _owner)
		{
			return _owner != null && owners.TryGetValue(_owner, out LifetimeCounters counters) ? counters : null;
		}

		public static bool TalliesIn(MatchRulesetType? _ruleset)
		{
			// A null ruleset counts as tallying; only Fun is excluded.
			return _ruleset != MatchRulesetType.Fun;
		}

		void AddScoped(CustomizableRace _race, Activity _activity, double _amount)
		{
			// Repeated here because AddNamed passes loaded values straight in, without the check
			// that Add does.
			if (!(_amount > 0) || double.IsInfinity(_amount)) {
				return;
			}
			(CustomizableRace race, Activity activity) key = (_race, _activity);
			raceTotals.TryGetValue(key, out double current);
			raceTotals[key] = current + _amount;
		}

		void AddNamed(string _name, double _amount)
		{
			if (byName.TryGetValue(_name, out Activity activity)) {
				if (!(_amount > 0) || double.IsInfinity(_amount)) {
					return;
				}
				totals.TryGetValue(activity, out double current);
				// Adds rather than assigns, so a key met twice sums.
				totals[activity] = current + _amount;
			} else if (byScopedName.TryGetValue(_name, out var scoped)) {
				AddScoped(scoped.race, scoped.activity, _amount);
			}
		}

		static Dictionary<string, Activity> MakeNames()
		{
			Dictionary<string, Activity> names = new Dictionary<string, Activity>(StringComparer.Ordinal);
			foreach (Activity activity in (Activity[])Enum.GetValues(typeof(Activity))) {
				names[activity.ToString()] = activity;
			}
			return names;
		}

		static Dictionary<string, (CustomizableRace race, Activity activity)> MakeScopedNames()
		{
			Dictionary<string, (CustomizableRace race, Activity activity)> names = new Dictionary<string, (CustomizableRace race, Activity activity)>(StringComparer.Ordinal);
			foreach (CustomizableRace race in (CustomizableRace[])Enum.GetValues(typeof(CustomizableRace))) {
				foreach (Activity activity in (Activity[])Enum.GetValues(typeof(Activity))) {
					// Covers every race and activity pairing, so any name ScopedName can produce
					// is found on load.
					names[ScopedName(race, activity)] = (race, activity);
				}
			}
			return names;
		}
	}
}
