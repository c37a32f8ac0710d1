/// <summary>
/// Holds two shared static string-to-integer maps, which stay null until something assigns them.
/// </summary>
internal class LookupTables {

internal static System.Collections.Generic.Dictionary<string, int> NameIndex;
internal static System.Collections.Generic.Dictionary<string, int> AliasIndex;

}
