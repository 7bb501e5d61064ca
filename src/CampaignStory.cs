using System.Collections.Generic;

namespace chronicle
{
	/// <summary>An Act of the campaign and its chapters.</summary>
	public sealed class CampaignAct
	{
		public Act act {
			get;
		}
		public int number => (int)act;

		/// <summary>The chapters, in reading order.</summary>
		public IReadOnlyList<CampaignChapter> chapters {
			get;
		}

		public string titleKey => $"campaign.act.{number}";

		public CampaignAct(Act _act, List<CampaignChapter> _chapters = null)
		{
			act = _act;
			chapters = _chapters ?? new List<CampaignChapter>();
			// Each chapter's back-reference is set here, so a chapter placed in two acts points to
			// the last one built.
			foreach (CampaignChapter c in chapters) {
				c.act = this;
			}
		}
	}

	/// <summary>A chapter: a titled stretch of an Act and its missions.</summary>
	public sealed class CampaignChapter
	{
		public int number {
			get;
		}
		public IReadOnlyList<CampaignMission> missions {
			get;
		}

		/// <summary>The act this chapter belongs to; CampaignAct wires it at construction.</summary>
		public CampaignAct act {
			get;
			internal set;
		}

		public int boundaryIndex {
			get;
			internal set;
		}

		/// <summary>
		/// Throws if the chapter has not yet been placed in an act.
		/// </summary>
		public string titleKey => $"campaign.chapter.{(int)act.act}_{number}";

		public CampaignChapter(int _number, List<CampaignMission> _missions)
		{
			number = _number;
			missions = _missions ?? new List<CampaignMission>();
			foreach (CampaignMission m in missions) {
				m.chapter = this;
			}
		}
	}

	/// <summary>A level instance of the campaign, identified by its scene name.</summary>
	public sealed class CampaignMission
	{
		public int number {
			get;
		}

		/// <summary>The level's scene name.</summary>
		public string scene {
			get;
		}

		/// <summary>The chapter this mission belongs to; CampaignChapter wires it at construction.</summary>
		public CampaignChapter chapter {
			get;
			internal set;
		}

		/// <summary>
		/// Valid only after both the chapter and the act have wired their back-references.
		/// </summary>
		public Act act => chapter.act.act;

		public string titleKey => $"campaign.mission.{(int)act}_{chapter.number}_{number}";

		public CampaignMission(int _number, string _scene)
		{
			number = _number;
			scene = _scene;
		}
	}
}
