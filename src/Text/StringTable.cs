/*
 * Holds the program's fixed texts as static members, numbered with gaps. Most entries return their
 * own name. A few return the literal that a caller needs: a separator, an address, a host name,
 * the truthy ini words or a log format. Some entries are methods and others properties, so each
 * caller's syntax depends on the form of the entry it reads.
 */
namespace App.Text;

/// <summary>
/// The program's texts. The real ones are hidden and stay hidden: an entry returns its own name, except
/// where the code's own logic, a file format or a protocol needs a particular value.
/// </summary>
internal static class StringTable
{
    /// <summary>
    /// Each nameof entry is fixed at compile time to the member's name, so renaming a member also
    /// changes the text it returns.
    /// </summary>
    public static string Text3() => nameof(Text3);
    // Launcher's EmptyValue; also the default that IniFile reads back as missing.
    public static string Text17() => "";
    // Joins the client's command line.
    public static string Text34() => " ";
    /// <summary>
    /// ServerState joins this entry and Text48 under IniFile's base directory to form its settings
    /// path. As written, that path ends in a folder named Text47 and a file named Text48.
    /// </summary>
    public static string Text47() => nameof(Text47);
    public static string Text48() => nameof(Text48);
    public static string Text49() => nameof(Text49);
    public static string Text50() => nameof(Text50);
    // Launcher's ClientExecutable.
    public static string Text51() => "Client.exe";
    /// <summary>
    /// Text68 to Text72 return the names of Text52 to Text56. Renaming one of these five methods
    /// therefore also changes a key that Launcher requires.
    /// </summary>
    public static string Text52() => nameof(Text52);
    public static string Text53() => nameof(Text53);
    public static string Text54() => nameof(Text54);
    public static string Text55() => nameof(Text55);
    public static string Text56() => nameof(Text56);
    public static string Text57() => nameof(Text57);
    public static string Text58() => nameof(Text58);
    public static string Text59() => nameof(Text59);
    public static string Text60() => nameof(Text60);
    public static string Text61() => nameof(Text61);
    public static string Text62() => nameof(Text62);
    public static string Text63() => nameof(Text63);
    public static string Text64() => nameof(Text64);
    public static string Text65() => nameof(Text65);
    public static string Text66() => nameof(Text66);
    public static string Text67() => nameof(Text67);
    // Text68 to Text72 are keys Launcher requires among the fixed arguments it builds.
    public static string Text68() => nameof(Text52);
    public static string Text69() => nameof(Text53);
    public static string Text70() => nameof(Text54);
    public static string Text71() => nameof(Text55);
    public static string Text72() => nameof(Text56);
    public static string Text73() => nameof(Text73);
    public static string Text74() => nameof(Text74);
    public static string Text75() => nameof(Text75);
    public static string Text76() => nameof(Text76);
    public static string Text77() => nameof(Text77);
    public static string Text78() => nameof(Text78);
    // The address the first relay listens on.
    public static string Text79() => "127.0.0.1";
    // Resolved by Launcher and compared with the hosts of channel info.
    public static string Text80 => "localhost";
    /// <summary>
    /// Text80 above is a property, while the entries from here to Text108 are methods again.
    /// Changing an entry between the two forms breaks its callers.
    /// </summary>
    public static string Text81() => nameof(Text81);
    public static string Text82() => nameof(Text82);
    public static string Text83() => nameof(Text83);
    public static string Text84() => nameof(Text84);
    public static string Text85() => nameof(Text85);
    public static string Text86() => nameof(Text86);
    public static string Text87() => nameof(Text87);
    public static string Text88() => nameof(Text88);
    public static string Text89() => nameof(Text89);
    public static string Text90() => nameof(Text90);
    public static string Text91() => nameof(Text91);
    public static string Text92() => nameof(Text92);
    public static string Text93() => nameof(Text93);
    public static string Text94() => nameof(Text94);
    public static string Text95() => nameof(Text95);
    public static string Text96() => nameof(Text96);
    public static string Text97() => nameof(Text97);
    public static string Text98() => nameof(Text98);
    public static string Text99() => nameof(Text99);
    public static string Text100() => nameof(Text100);
    public static string Text101() => nameof(Text101);
    public static string Text102() => nameof(Text102);
    public static string Text103() => nameof(Text103);
    public static string Text104() => nameof(Text104);
    public static string Text105() => nameof(Text105);
    public static string Text106() => nameof(Text106);
    public static string Text107() => nameof(Text107);
    public static string Text108() => nameof(Text108);
    // The ini values that IniFile.ReadBool reads as true, after lowercasing.
    public static string Text118 => "true";
    public static string Text119 => "yes";
    public static string Text120 => "1";
    /// <summary>
    /// From here to Text171 the entries are properties, read without parentheses.
    /// </summary>
    public static string Text121 => nameof(Text121);
    public static string Text122 => nameof(Text122);
    public static string Text123 => nameof(Text123);
    public static string Text124 => nameof(Text124);
    public static string Text125 => nameof(Text125);
    public static string Text126 => nameof(Text126);
    public static string Text127 => nameof(Text127);
    public static string Text128 => nameof(Text128);
    public static string Text129 => nameof(Text129);
    public static string Text130 => nameof(Text130);
    public static string Text131 => nameof(Text131);
    public static string Text132 => nameof(Text132);
    public static string Text133 => nameof(Text133);
    // FileTraceListener's line: {0} time, {1} level, {2} message.
    public static string Text134 => "{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}";
    public static string Text135 => nameof(Text135);
    public static string Text136 => nameof(Text136);
    public static string Text137 => nameof(Text137);
    public static string Text138 => nameof(Text138);
    public static string Text139 => nameof(Text139);
    public static string Text140 => nameof(Text140);
    public static string Text141 => nameof(Text141);
    public static string Text142 => nameof(Text142);
    public static string Text143 => nameof(Text143);
    public static string Text144 => nameof(Text144);
    public static string Text145 => nameof(Text145);
    public static string Text146 => nameof(Text146);
    public static string Text147 => nameof(Text147);
    public static string Text148 => nameof(Text148);
    public static string Text149 => nameof(Text149);
    public static string Text150 => nameof(Text150);
    public static string Text151 => nameof(Text151);
    public static string Text152 => nameof(Text152);
    public static string Text153 => nameof(Text153);
    public static string Text154 => nameof(Text154);
    public static string Text155 => nameof(Text155);
    public static string Text156 => nameof(Text156);
    public static string Text157 => nameof(Text157);
    public static string Text158 => nameof(Text158);
    public static string Text159 => nameof(Text159);
    public static string Text171 => nameof(Text171);
    /// <summary>
    /// Methods resume here. Text425 to Text432 below are properties again.
    /// </summary>
    public static string Text205() => nameof(Text205);
    // LoadMounts splits the mounts file on ','.
    public static string Text231() => ",";
    public static string Text414() => nameof(Text414);
    public static string Text415() => nameof(Text415);
    public static string Text425 => nameof(Text425);
    public static string Text426 => nameof(Text426);
    // Base64 of Text80, decoded by RelayConnection.ResolveServerAddress.
    public static string Text427 => "bG9jYWxob3N0";
    /// <summary>
    /// Text427 and Text80 are separate literals. A change to Text80 does not reach Text427, so the
    /// encoded text has to be redone at the same time to keep the two equal.
    /// </summary>
    public static string Text428 => nameof(Text428);
    public static string Text429 => nameof(Text429);
    public static string Text430 => nameof(Text430);
    public static string Text431 => nameof(Text431);
    public static string Text432 => nameof(Text432);
}
