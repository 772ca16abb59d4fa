// Stand-in for PlayMaker, the game's state machines: only its global variables, as named bools.
using System.Collections.Generic;

namespace HutongGames.PlayMaker
{
    public class FsmBool
    {
        public bool Value;
    }

    public class FsmVariables
    {
        public static FsmVariables GlobalVariables = new FsmVariables();

        readonly Dictionary<string, FsmBool> bools = new Dictionary<string, FsmBool>();

        public FsmBool FindFsmBool(string name)
        {
            // Unknown names create a false bool here; PlayMaker returns null.
            if (!bools.ContainsKey(name)) { bools[name] = new FsmBool(); }
            return bools[name];
        }
    }
}
