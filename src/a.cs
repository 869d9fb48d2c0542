/*
 * Stand-in for the obfuscator's string decoder that the first commit calls as a.bkj(text, key).
 * It decodes nothing: it returns its first argument unchanged, so the hidden strings stay hidden.
 */
public static class a
{
    public static string bkj(string s, int n) => s;
}
