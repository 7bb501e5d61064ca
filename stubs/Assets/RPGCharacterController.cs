// Stand-in for the RPG Character Mecanim Animation Pack's controller: the type its action handlers take.
using UnityEngine;

namespace RPGCharacterAnims
{
    public class RPGCharacterController : MonoBehaviour
    {
    }
}
