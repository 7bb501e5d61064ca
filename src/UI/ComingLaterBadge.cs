using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI
{
    /// <summary>
    /// Status badge for features that are visible but intentionally not playable yet.
    /// </summary>
    [UxmlElement]
    public partial class ComingLaterBadge : VisualElement
    {
	    public const string NAME = "Later";
	    
        #region Creation
        
        public ComingLaterBadge()
        {
	        Resources.Load<VisualTreeAsset>("2D/UI/Components/Extended/ComingLaterBadge/ComingLaterBadge").CloneTree(this);

	        // The fixed name lets other code find the badge with a name query.
	        name = NAME;
	        AddToClassList("comingLaterBadge");
			
			// Every child, not just the root, ignores picking so the badge never intercepts input
			// meant for what it decorates.
			this.Query<VisualElement>().ForEach(e => e.pickingMode = PickingMode.Ignore);
			focusable  = false;
		}
		
        #endregion
	}
}
