/*
 * Describes one possible telekinesis target: what it is, whether it allows a pull, its sight,
 * state, mass, distance and offset.
 */
namespace chronicle
{
    public struct TelekinesisCandidate
    {
        public bool isInteractable;
        public bool isUnit;
        public bool isSelf;
        public bool allowsPull;
        public bool lineOfSight;
        public InteractableState state;
        public float mass;
        public float distance;
        public float offset;
    }
}
