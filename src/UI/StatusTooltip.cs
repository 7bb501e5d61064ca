/*
 * Builds a pool-status tooltip entirely in code: a head with a status dot, header and region line,
 * an optional message, and a container of tile grids. Render takes a PoolStatusModel, which may be
 * null, and a function that turns keys into text. It sets a state class for the light, the
 * uppercased header, the first region, the message and one grid per region view. Each grid lays
 * out tiles two per row, and each tile pairs a StatusIcon with its value, optional total and
 * caption. Every element built here ignores picking.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI
{
	/// <summary>
	/// The pool status tooltip: status head, region and one tile grid for each region.
	/// </summary>
	public partial class StatusTooltip : VisualElement
	{
		public const string CLASS = "statusTooltip";
		public const string TILE = "statusTooltip_tile";
		public const string TILE_VALUE = "statusTooltip_tileValue";
		public const string TILE_OF = "statusTooltip_tileOf";
		public const string TILE_LABEL = "statusTooltip_tileLabel";
		public const string GRID = "statusTooltip_grid";
		public const string REGION_ROW = "statusTooltip_regionRow";

		private const string STYLE = "2D/UI/Components/Extended/Matchmaking/StatusDot/StatusTooltip";

		private readonly VisualElement dot;
		private readonly UnityEngine.UIElements.Label header;
		private readonly VisualElement regionBox;
		private readonly UnityEngine.UIElements.Label region;
		private readonly UnityEngine.UIElements.Label message;
		private readonly VisualElement blocks;

		public string HeaderText => header.text;
		public string RegionText => region.text;
		/// <summary>
		/// Reports an empty string while the message is hidden, even if stale text remains on the
		/// label.
		/// </summary>
		public string MessageText => message.style.display == DisplayStyle.None ? string.Empty : message.text;

		public StatusTooltip()
		{
			StyleSheet sheet = Resources.Load<StyleSheet>(STYLE);
			// A missing stylesheet is tolerated; the tooltip still builds, just unstyled.
			if (sheet != null) styleSheets.Add(sheet);
			AddToClassList(CLASS);
			pickingMode = PickingMode.Ignore;

			// header: dot + title with the overall state
			VisualElement head = Make("statusTooltip_head");
			Add(head);
			dot = Make("statusTooltip_dot");
			head.Add(dot);
			header = Text("statusTooltip_header");
			head.Add(header);

			//Chosen locations
			regionBox = Make("statusTooltip_region");
			StatusIcon globe = new StatusIcon(StatusIconKind.Globe) { name = "RegionIcon" };
			regionBox.Add(globe);
			region = Text("statusTooltip_regionText");
			regionBox.Add(region);
			// The region line sits inside the head, after the header.
			head.Add(regionBox);

			// short “why”, under the heading, only when there’s something to say
			message = Text("statusTooltip_message");
			Add(message);

			// one tile grid per region
			blocks = Make("statusTooltip_blocks");
			Add(blocks);
		}

		public void Render(PoolStatusModel _model, Func<string, string> _label)
		{
			// Exactly one state class ends up on: each PoolLight value toggles its lowercase class
			// (Grey gives statusTooltip--grey), and a null model falls back to Grey.
			PoolLight light = _model?.Light ?? PoolLight.Grey;
			foreach (PoolLight s in Enum.GetValues(typeof(PoolLight)))
			{
				EnableInClassList("statusTooltip--" + s.ToString().ToLowerInvariant(), s == light);
			}

			// Without a model, the header is the translated grey-state key.
			header.text = (_model != null ? _model.Header(_label) : _label("general.poolStatus.state.grey")).ToUpperInvariant();

			IReadOnlyList<PoolRegionView> views = _model != null ? _model.RegionViews() : Array.Empty<PoolRegionView>();
			// The first region appears in the head; later regions get their own row labels among
			// the blocks below.
			region.text = views.Count > 0 ? views[0].region : string.Empty;
			regionBox.style.display = views.Count > 0 ? DisplayStyle.Flex : DisplayStyle.None;

			// A null model shows the unknown message, while a model whose MessageKey is null hides
			// the message.
			string why = _model != null ? _model.MessageKey : "general.poolStatus.unknown";
			message.text = why != null ? _label(why) : string.Empty;
			message.style.display = why != null ? DisplayStyle.Flex : DisplayStyle.None;

			blocks.Clear();
			for (int i = 0; i < views.Count; i++)
			{
				if (i > 0)
				{
					// for multiple regions, a list
					UnityEngine.UIElements.Label r = Text(REGION_ROW);
					r.text = views[i].region;
					blocks.Add(r);
				}
				blocks.Add(Grid(views[i], _label));
			}
		}

		private static VisualElement Grid(PoolRegionView _region, Func<string, string> _label)
		{
			VisualElement grid = Make(GRID);
			VisualElement row = null;

			for (int i = 0; i < _region.tiles.Count; i++)
			{
				// Even indices start a new row, so five tiles give rows of 2, 2 and 1; the tile at
				// each even index is marked as the left one.
				if (i % 2 == 0)
				{
					row = Make("statusTooltip_gridRow");
					// Only the first row is flagged, so styles can treat it differently.
					row.EnableInClassList("statusTooltip_gridRow--first", i == 0);
					grid.Add(row);
				}

				VisualElement t = Tile(_region.tiles[i], _label);
				t.EnableInClassList("statusTooltip_tile--left", i % 2 == 0);
				row.Add(t);
			}

			return grid;
		}

		// One tile: its glyph, the count with its optional "/ n" total, and the translated wording.
		private static VisualElement Tile(PoolTileView _tile, Func<string, string> _label)
		{
			VisualElement tile = Make(TILE);
			tile.Add(new StatusIcon(IconOf(_tile.tile)));
			UnityEngine.UIElements.Label value = Text(TILE_VALUE);
			value.text = _tile.value.ToString();
			tile.Add(value);
			// The total label appears only when a total exists; e.g. value 3 with of 8 shows "3"
			// and "/ 8".
			if (_tile.of.HasValue)
			{
				UnityEngine.UIElements.Label of = Text(TILE_OF);
				of.text = "/ " + _tile.of.Value;
				tile.Add(of);
			}
			UnityEngine.UIElements.Label caption = Text(TILE_LABEL);
			caption.text = _label(_tile.labelKey);
			tile.Add(caption);
			return tile;
		}

		private static StatusIconKind IconOf(PoolTile _tile)
		{
			switch (_tile)
			{
				case PoolTile.Servers: return StatusIconKind.Server;
				case PoolTile.Matches: return StatusIconKind.Swords;
				case PoolTile.Seats: return StatusIconKind.Seat;
				// Any other tile kind uses the search glyph.
				default: return StatusIconKind.Search;
			}
		}

		private static VisualElement Make(string _class)
		{
			// Helpers create unpickable elements, so pointer events pass through the tooltip's own
			// parts.
			VisualElement e = new VisualElement { pickingMode = PickingMode.Ignore };
			e.AddToClassList(_class);
			return e;
		}

		private static UnityEngine.UIElements.Label Text(string _class)
		{
			UnityEngine.UIElements.Label l = new UnityEngine.UIElements.Label { pickingMode = PickingMode.Ignore };
			// Rich text is off, so translated and region strings show literally, without tags
			// being parsed.
			l.enableRichText = false;
			l.AddToClassList(_class);
			return l;
		}
	}
}
