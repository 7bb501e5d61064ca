/*
 * Builds dotted label keys for customizer labels from race, gender, part type and color type
 * names, and resolves a part's display name through the label manager.
 */
namespace chronicle
{
    public static class AppearanceLabels
    {
        public const string ROOT = "customize";
        public const string PART_ROOT = "customizer";

        public static string Race(CustomizableRace _race) => $"{ROOT}.race.{_race}";

        public static string Gender(CustomizableGender _gender) => $"{ROOT}.gender.{_gender}";

        public static string PartType(CustomizablePartType _type) => $"{ROOT}.partType.{_type}";

        public static string ColorType(CustomizableColorType _type) => $"{ROOT}.colorType.{_type}";

        public static string Color(string _id) => "customize.color." + _id;

        public static string Part(CustomizableRace _race, CustomizableGender _gender, CustomizablePartType _type, string _id)
        {
            return $"{PART_ROOT}.{_race}.{_gender}.{_type}.{_id}";
        }

        public static string PartName(CustomizableRace _race, CustomizableGender _gender, CustomizablePartType _type, string _id)
        {
            // Returns null for a null id. Otherwise it looks up the part key and falls back to the
            // raw id when LabelManager.Instance is null or the lookup returns null.
            return _id == null ? null : LabelManager.Instance?.GetLabel(Part(_race, _gender, _type, _id), null, _id) ?? _id;
        }
    }
}
