// Stand-in for Path of Valheiman's buried treasure-map chest (PassiveTree.Encounters.TreasureMapCache):
// it counts as dug out once the ground height map at its spot is no higher than the top of its lid.
// Digging (terraforming) changes the terrain's surface and collision, not that height map.
using UnityEngine;

namespace PassiveTree.Encounters
{
    public class TreasureMapCache : MonoBehaviour
    {
        /// <summary>The ground height map's value at the chest's spot.</summary>
        public float m_mapHeight;

        public Vector3 LidTop => transform.position + Vector3.up * 0.4f;

        public bool Exposed() => m_mapHeight <= LidTop.y;
    }
}
