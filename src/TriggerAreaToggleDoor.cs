/*
 * Opens every listed door when any collider enters this trigger and closes them all when any
 * collider exits.
 */
using System.Collections.Generic;
using UnityEngine;

public class TriggerAreaToggleDoor : MonoBehaviour
{
    public List<Technology_Door> targets;

    private void OnTriggerEnter(Collider other)
    {
        targets.ForEach(d => d.OpenDoor());
    }

    private void OnTriggerExit(Collider other)
    {
        targets.ForEach(d => d.CloseDoor());
    }
}
