using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI
{
	[UxmlElement]
	public partial class PingInfo : VisualElement
	{
		private Label label;
		private VisualElement pingRow;
		private VisualElement traffic;
		private UnityEngine.UIElements.Label up;
		private UnityEngine.UIElements.Label upUnit;
		private UnityEngine.UIElements.Label down;
		private UnityEngine.UIElements.Label downUnit;
		private UnityEngine.UIElements.Label window;

		/// <summary>
		/// -1 is no connection yet (shown as 999ms)
		/// </summary>
		public float Ping
		{
			get => ping;
			set
			{
				// Repeated equal values skip the relabel, since ping is pushed often.
				if (ping == value) return;
				ping = value;
				UpdateControl();
			}
		}
		/// <summary>
		/// -1 marks no connection yet and reads as 999 ms until a real ping arrives.
		/// </summary>
		private float ping = -1;

		public PingInfo()
		{
			VisualTreeAsset template = Resources.Load<VisualTreeAsset>("2D/UI/Components/Extended/Network/PingInfo/PingInfo");
			template.CloneTree(this);
			label = this.Q<Label>("Ping");
			pingRow = this.Q<VisualElement>("PingRow");
			traffic = this.Q<VisualElement>("Traffic");
			up = this.Q<UnityEngine.UIElements.Label>("Up");
			upUnit = this.Q<UnityEngine.UIElements.Label>("UpUnit");
			down = this.Q<UnityEngine.UIElements.Label>("Down");
			downUnit = this.Q<UnityEngine.UIElements.Label>("DownUnit");
			window = this.Q<UnityEngine.UIElements.Label>("Window");
			pickingMode = PickingMode.Ignore;
			UpdateControl();
		}

		/// <summary>
		/// The whole readout gate.
		/// </summary>
		public void Show(NetReadoutView _view)
		{
			// The visible flag hides the whole readout, whatever the row flags say.
			style.display = _view.Visible ? DisplayStyle.Flex : DisplayStyle.None;
			pingRow.style.display = _view.PingRow ? DisplayStyle.Flex : DisplayStyle.None;
			traffic.style.display = _view.Traffic ? DisplayStyle.Flex : DisplayStyle.None;

			// restyles the readout while the ping row is hidden
			EnableInClassList("pingInfo--noPing", !_view.PingRow);
		}

		/// <summary>
		/// One “up | down” readout pair.
		/// </summary>
		public void SetTraffic(float _upKBps, float _downKBps, int _samples)
		{
			up.text = BandwidthMeter.Number(_upKBps);
			upUnit.text = BandwidthMeter.Unit(_upKBps);
			down.text = BandwidthMeter.Number(_downKBps);
			downUnit.text = BandwidthMeter.Unit(_downKBps);

			// the readout is whatever the engine still remembers, so say how far back until a full window’s there
			bool warming = _samples < 60;
			window.text = BandwidthMeter.WindowLabel(_samples) + (warming ? " · warming up" : "");
			window.EnableInClassList("pingInfo_window--warming", warming);
		}

		private void UpdateControl()
		{
			// Capped at 999 so the text keeps at most three digits; 1234.7 shows "999 ms" and 42.9
			// shows "42 ms".
			label.LabelText = $"{(int)Mathf.Min(999, ping == -1 ? 999 : ping)} ms";
		}
	}
}
