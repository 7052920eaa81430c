using UnityEngine;

namespace QuameNix
{
    /// <summary>Marks a Bloodbug that belongs to a Bloodbug Mother.</summary>
    internal class BloodbugChild : MonoBehaviour
    {
        public const string Id = "arenamini_bloodbug_mother_baby";

        /// <summary>
        /// When a mini-boss falls, every living entity carrying this component is killed with it.
        /// </summary>
        public BloodbugMother mother;
        public bool baby;
    }
}
