// Stand-in for Path of Valheiman's cooking credit (PassiveTree.Credit): it notes who put each item on a
// cooking station so that the cook gets the credit when it is done. Listen adds the note as Dictionary.Add
// does, so the same item put on again throws the "same key" ArgumentException.
using System.Collections.Generic;

namespace PassiveTree
{
    public static class Credit
    {
        static readonly Dictionary<string, long> cooks = new Dictionary<string, long>();

        public static void Listen(string item, long cook) => cooks.Add(item, cook);
    }
}
