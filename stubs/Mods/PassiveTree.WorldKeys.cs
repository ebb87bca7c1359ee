// Stand-in for Path of Valheiman's world key ledger (PassiveTree.WorldKeys): the keys of the world's
// salvage finds, e.g. the key a floating cargo crate carries as "pt.salvage.k".
using System.Collections.Generic;

namespace PassiveTree
{
    public static class WorldKeys
    {
        public static readonly HashSet<string> Keys = new HashSet<string>();

        /// <summary>Takes the key out of the ledger; false when it was not there.</summary>
        public static bool Remove(string key) => Keys.Remove(key);
    }
}
