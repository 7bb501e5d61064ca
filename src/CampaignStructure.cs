using System;
using System.Collections.Generic;
using System.Linq;

namespace chronicle
{
    /// <summary>
    /// The campaign's shape: a list of acts, each a list of chapters, each an ordered list
    /// of missions. Only missions hold scenes, so this tree is the place that knows which
    /// scene belongs to which mission.
    /// </summary>
    public sealed class CampaignStructure
    {
        /// <summary>
        /// The campaign built once from the content tables, shared by every later caller.
        /// </summary>
        public static CampaignStructure Chronicle => chronicle ??= Build( ChronicleContent.BuildCampaign() );

        /// <summary>
        /// Built lazily on first read of Chronicle; a Build that throws leaves this null, so the
        /// next read tries again.
        /// </summary>
        private static CampaignStructure chronicle;

        /// <summary>
        /// Builds a checked campaign: numbers, act order and scene names are validated before
        /// anything relies on them, and a campaign that fails validation is not built.
        /// </summary>
        public static CampaignStructure Build( List<CampaignAct> _acts )
        {
            // The constructor assigns boundary indexes before validation runs, so even a campaign
            // that is about to be rejected has mutated its chapters.
            CampaignStructure campaign = new CampaignStructure( _acts );

            List<string> errors = campaign.Validate();
            // Every error is collected first, so one exception reports all problems at once
            // instead of only the first.
            if ( errors.Count > 0 )
            {
                throw new InvalidOperationException( "Campaign is invalid:\n" + string.Join( "\n", errors ) );
            }

            return campaign;
        }

        /// <summary>
        /// A campaign with no acts at all.
        /// </summary>
        public static readonly CampaignStructure Empty = new CampaignStructure( new List<CampaignAct>() );

        /// <summary>
        /// The acts in order.
        /// </summary>
        public IReadOnlyList<CampaignAct> acts { get; }

        public CampaignStructure( List<CampaignAct> _acts )
        {
            // A null act list becomes an empty campaign rather than failing later in the
            // enumerations.
            acts = _acts ?? new List<CampaignAct>();

            // A chapter 0 at the start means the boundaries start after it, so the first
            // numbered chapter gets boundary index 1.
            CampaignChapter first = chapters.FirstOrDefault();
            // Starts one lower when the first chapter is numbered 0, so the running count gives 0
            // to that chapter and 1 to the next. Example: chapters 0,1,2 get 0,1,2; chapters 1,2
            // get 1,2.
            int index = first != null && first.number == 0 ? -1 : 0;

            foreach ( CampaignChapter chapter in chapters )
            {
                // Indexes run across acts without resetting, one per chapter in campaign order.
                chapter.boundaryIndex = ( index += 1 );
            }
        }

        public IEnumerable<CampaignChapter> chapters => acts.SelectMany( a => a.chapters );

        public IEnumerable<CampaignMission> missions => chapters.SelectMany( c => c.missions );

        /// <summary>
        /// The mission that uses this scene, if there is one.
        /// </summary>
        public CampaignMission FindMission( string _scene )
        {
            if ( string.IsNullOrEmpty( _scene ) )
            {
                return null;
            }

            // Only the first match is returned; Validate reports a scene shared by several
            // missions.
            return missions.FirstOrDefault( m => m.scene == _scene );
        }

        /// <summary>
        /// Act and chapter numbers in order, missions numbered 1..n without gaps, and one scene
        /// per mission. An empty list means the campaign is valid.
        /// </summary>
        public List<string> Validate()
        {
            List<string> errors = new List<string>();
            Act? previous = null;

            foreach ( CampaignAct act in acts )
            {
                // Acts must strictly increase; a repeated act is reported as well as one out of
                // order.
                if ( previous.HasValue && act.act <= previous.Value )
                {
                    errors.Add( $"act {act.number} comes after act {(int) previous.Value}" );
                }

                // Compared against the last act seen even when that one was out of order, so each
                // act is checked only against its neighbour.
                previous = act.act;

                // Chapter numbering may start at 0 only if the act's first chapter is 0; otherwise
                // it must start at 1.
                int first = act.chapters.Count > 0 && act.chapters[0].number == 0 ? 0 : 1;
                CheckNumbers( act.chapters.Select( c => c.number ), first, $"act {act.number}", "chapter", errors );

                foreach ( CampaignChapter chapter in act.chapters )
                {
                    string where = $"act {act.number} chapter {chapter.number}";
                    CheckNumbers( chapter.missions.Select( m => m.number ), 1, where, "mission", errors );

                    foreach ( CampaignMission mission in chapter.missions )
                    {
                        if ( string.IsNullOrWhiteSpace( mission.scene ) )
                        {
                            errors.Add( $"{where} mission {mission.number} has no scene" );
                        }
                    }
                }
            }

            // Blank scenes are left out here because the loop above already reports them once per
            // mission.
            foreach ( IGrouping<string, CampaignMission> shared in missions.Where( m => !string.IsNullOrWhiteSpace( m.scene ) ).GroupBy( m => m.scene ) )
            {
                if ( shared.Count() > 1 )
                {
                    errors.Add( $"scene {shared.Key} belongs to {shared.Count()} missions" );
                }
            }

            return errors;
        }

        /// <summary>
        /// Reports every number that does not follow its predecessor. Example: 1,2,4,5 reports only
        /// 4, because the expected number restarts from whatever was found.
        /// </summary>
        private static void CheckNumbers( IEnumerable<int> _numbers, int _first, string _where, string _what, List<string> _errors )
        {
            int expected = _first;

            foreach ( int number in _numbers )
            {
                if ( number != expected )
                {
                    _errors.Add( $"{_where}: {_what} {number} where {_what} {expected} was expected" );
                }

                // Continues from the found number, so one gap yields one error instead of one for
                // every later item.
                expected = number + 1;
            }
        }
    }
}
