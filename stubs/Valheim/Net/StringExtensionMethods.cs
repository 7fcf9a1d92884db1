// Stand-in for the game's stable string hash.
public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int h = 5381;
            foreach (char c in str) h = h * 33 + c;
            return h;
        }
    }
}
