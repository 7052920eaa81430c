/*
 * Component tying an object to its MotherBarnacle, with a fixed id string.
 */
using UnityEngine;

namespace QuameNix
{
    internal class MotherChild : MonoBehaviour
    {
        public const string Id = "arenaboss_barnacle_mother_child";
        public MotherBarnacle mother;
    }
}
