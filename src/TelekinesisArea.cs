using System.Collections.Generic;
using UnityEngine;

namespace chronicle {
/// <summary>
/// Area telekinesis: lists the interactables inside the caster's area box.
/// </summary>
public static class TelekinesisArea {
    /// <summary>
    /// Shared buffer: the query sees at most 64 colliders, and Collect must not run concurrently or
    /// re-enter itself.
    /// </summary>
    private static readonly Collider[] hits = new Collider[64];

    // Adds every valid networked interactable in the box in front of the caster, each once
    public static void Collect(UnitBase _caster, List<Interactable> _into) {
        Quaternion rotation = _caster.eyes.rotation;

        int count = Physics.OverlapBoxNonAlloc(TelekinesisMath.AreaBoxCenter(_caster.transform.position, rotation),
                                               TelekinesisMath.AREA_BOX_HALF_EXTENTS, hits, rotation,
                                               TelekinesisTargeting.QueryMask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; ++i) {
            Collider hit = hits[i];
            // An object with several colliders gives several hits; the Contains check keeps each
            // one once, including items already in _into.
            Interactable item = hit.GetComponentInParent<Interactable>();
            if (item != null && item.Object != null && item.Object.IsValid && !_into.Contains(item)) _into.Add(item);
        }
    }
}
}
