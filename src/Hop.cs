/*
 * Plain value pairing two names, Enter and Exit, with no logic.
 */
namespace ValriNex
{
    public struct Hop
    {
        public string Enter;
        public string Exit;
    }
}
