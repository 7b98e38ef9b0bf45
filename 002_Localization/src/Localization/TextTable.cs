namespace Localization {
/// <summary>
/// Holds the built-in message texts as UTF-8 bytes packed end to end in one array. Each TextN
/// method turns its own byte range into a string on first use and caches it. There are 189 slots,
/// Text0 through Text188, and each one's cache index matches its N.
/// </summary>
[System.Runtime.InteropServices.StructLayoutAttribute(System.Runtime.InteropServices.LayoutKind.Auto, CharSet=System.Runtime.InteropServices.CharSet.Auto)]
internal class TextTable {
    /// <summary>
    /// Holds the stored form until the static constructor finishes, and the decoded UTF-8 bytes
    /// after that. Every Decode offset and length refers to positions in the decoded array, so
    /// entries must never be reordered or resized without moving every later offset too.
    /// </summary>
    internal static byte[] EncodedData;
    
    /// <summary>
    /// One slot per TextN method. A null slot means "not decoded yet", and the ?? in each accessor
    /// depends on that. The array length (189) must stay equal to the number of accessors. A new
    /// accessor whose index reaches past the end would throw IndexOutOfRangeException.
    /// </summary>
    internal static string[] TextCache;
    
    /// <summary>
    /// The index is the cache slot, the offset is the first byte in EncodedData, and the length is
    /// a byte count, not a character count. A text holding multi-byte UTF-8 characters has a
    /// shorter string Length than its byte length. If offset + length runs past the end of
    /// EncodedData, GetString throws ArgumentOutOfRangeException and nothing is cached.
    /// </summary>
    private static string Decode(int index, int offset, int length) {
        // If a range starts or ends in the middle of a multi-byte UTF-8 sequence, the broken bytes
        // decode to U+FFFD replacement characters rather than raising an error. This is why the
        // ranges must match the boundaries they were packed with.
        string text = System.Text.Encoding.UTF8.GetString(EncodedData, offset, length);
        // Storing before returning means later calls skip decoding. There is no lock. Two threads
        // that both see null will each decode, and the last write wins. Both results have equal
        // contents but may be different string instances, so callers should compare with Equals,
        // not by reference.
        TextCache[index] = text;
        return text;
    }
    
    /// <summary>
    /// Every accessor follows this pattern: return the cached string when present, otherwise decode
    /// once and cache. Each text starts where the previous one ended. Text0 covers bytes 0 to 30
    /// (offset 0, length 31), so Text1 starts at 31.
    /// </summary>
    public static string Text0() {
        return TextCache[0] ?? Decode(0, 0, 31);
    }
    
    /// <summary>
    /// Offset 31 = 0 + 31, the end of Text0. Editing any length means shifting the offset of every
    /// later accessor by the same difference.
    /// </summary>
    public static string Text1() {
        return TextCache[1] ?? Decode(1, 31, 1);
    }
    
    public static string Text2() {
        return TextCache[2] ?? Decode(2, 32, 5);
    }
    
    public static string Text3() {
        return TextCache[3] ?? Decode(3, 37, 10);
    }
    
    public static string Text4() {
        return TextCache[4] ?? Decode(4, 47, 3);
    }
    
    public static string Text5() {
        return TextCache[5] ?? Decode(5, 50, 16);
    }
    
    public static string Text6() {
        return TextCache[6] ?? Decode(6, 66, 4);
    }
    
    public static string Text7() {
        return TextCache[7] ?? Decode(7, 70, 16);
    }
    
    public static string Text8() {
        return TextCache[8] ?? Decode(8, 86, 2);
    }
    
    public static string Text9() {
        return TextCache[9] ?? Decode(9, 88, 21);
    }
    
    public static string Text10() {
        return TextCache[10] ?? Decode(10, 109, 1);
    }
    
    public static string Text11() {
        return TextCache[11] ?? Decode(11, 110, 7);
    }
    
    public static string Text12() {
        return TextCache[12] ?? Decode(12, 117, 8);
    }
    
    public static string Text13() {
        return TextCache[13] ?? Decode(13, 125, 7);
    }
    
    public static string Text14() {
        return TextCache[14] ?? Decode(14, 132, 7);
    }
    
    public static string Text15() {
        return TextCache[15] ?? Decode(15, 139, 6);
    }
    
    public static string Text16() {
        return TextCache[16] ?? Decode(16, 145, 7);
    }
    
    public static string Text17() {
        return TextCache[17] ?? Decode(17, 152, 9);
    }
    
    public static string Text18() {
        return TextCache[18] ?? Decode(18, 161, 7);
    }
    
    public static string Text19() {
        return TextCache[19] ?? Decode(19, 168, 15);
    }
    
    public static string Text20() {
        return TextCache[20] ?? Decode(20, 183, 8);
    }
    
    public static string Text21() {
        return TextCache[21] ?? Decode(21, 191, 1);
    }
    
    public static string Text22() {
        return TextCache[22] ?? Decode(22, 192, 2);
    }
    
    public static string Text23() {
        return TextCache[23] ?? Decode(23, 194, 18);
    }
    
    public static string Text24() {
        return TextCache[24] ?? Decode(24, 212, 11);
    }
    
    public static string Text25() {
        return TextCache[25] ?? Decode(25, 223, 10);
    }
    
    public static string Text26() {
        return TextCache[26] ?? Decode(26, 233, 12);
    }
    
    public static string Text27() {
        return TextCache[27] ?? Decode(27, 245, 6);
    }
    
    public static string Text28() {
        return TextCache[28] ?? Decode(28, 251, 1);
    }
    
    public static string Text29() {
        return TextCache[29] ?? Decode(29, 252, 6);
    }
    
    public static string Text30() {
        return TextCache[30] ?? Decode(30, 258, 7);
    }
    
    public static string Text31() {
        return TextCache[31] ?? Decode(31, 265, 2);
    }
    
    public static string Text32() {
        return TextCache[32] ?? Decode(32, 267, 16);
    }
    
    public static string Text33() {
        return TextCache[33] ?? Decode(33, 283, 2);
    }
    
    public static string Text34() {
        return TextCache[34] ?? Decode(34, 285, 11);
    }
    
    public static string Text35() {
        return TextCache[35] ?? Decode(35, 296, 2);
    }
    
    public static string Text36() {
        return TextCache[36] ?? Decode(36, 298, 1);
    }
    
    public static string Text37() {
        return TextCache[37] ?? Decode(37, 299, 4);
    }
    
    public static string Text38() {
        return TextCache[38] ?? Decode(38, 303, 4);
    }
    
    public static string Text39() {
        return TextCache[39] ?? Decode(39, 307, 8);
    }
    
    public static string Text40() {
        return TextCache[40] ?? Decode(40, 315, 7);
    }
    
    public static string Text41() {
        return TextCache[41] ?? Decode(41, 322, 5);
    }
    
    public static string Text42() {
        return TextCache[42] ?? Decode(42, 327, 5);
    }
    
    public static string Text43() {
        return TextCache[43] ?? Decode(43, 332, 10);
    }
    
    public static string Text44() {
        return TextCache[44] ?? Decode(44, 342, 6);
    }
    
    public static string Text45() {
        return TextCache[45] ?? Decode(45, 348, 9);
    }
    
    public static string Text46() {
        return TextCache[46] ?? Decode(46, 357, 8);
    }
    
    public static string Text47() {
        return TextCache[47] ?? Decode(47, 365, 7);
    }
    
    public static string Text48() {
        return TextCache[48] ?? Decode(48, 372, 2);
    }
    
    public static string Text49() {
        return TextCache[49] ?? Decode(49, 374, 9);
    }
    
    public static string Text50() {
        return TextCache[50] ?? Decode(50, 383, 18);
    }
    
    public static string Text51() {
        return TextCache[51] ?? Decode(51, 401, 7);
    }
    
    public static string Text52() {
        return TextCache[52] ?? Decode(52, 408, 19);
    }
    
    public static string Text53() {
        return TextCache[53] ?? Decode(53, 427, 10);
    }
    
    public static string Text54() {
        return TextCache[54] ?? Decode(54, 437, 8);
    }
    
    public static string Text55() {
        return TextCache[55] ?? Decode(55, 445, 19);
    }
    
    public static string Text56() {
        return TextCache[56] ?? Decode(56, 464, 5);
    }
    
    public static string Text57() {
        return TextCache[57] ?? Decode(57, 469, 10);
    }
    
    public static string Text58() {
        return TextCache[58] ?? Decode(58, 479, 4);
    }
    
    public static string Text59() {
        return TextCache[59] ?? Decode(59, 483, 4);
    }
    
    public static string Text60() {
        return TextCache[60] ?? Decode(60, 487, 7);
    }
    
    /// <summary>
    /// The longest single range in the table is 76 bytes, so this text ends at byte 570 (494 + 76).
    /// That value is Text62's offset.
    /// </summary>
    public static string Text61() {
        return TextCache[61] ?? Decode(61, 494, 76);
    }
    
    public static string Text62() {
        return TextCache[62] ?? Decode(62, 570, 8);
    }
    
    public static string Text63() {
        return TextCache[63] ?? Decode(63, 578, 12);
    }
    
    public static string Text64() {
        return TextCache[64] ?? Decode(64, 590, 19);
    }
    
    public static string Text65() {
        return TextCache[65] ?? Decode(65, 609, 17);
    }
    
    public static string Text66() {
        return TextCache[66] ?? Decode(66, 626, 14);
    }
    
    public static string Text67() {
        return TextCache[67] ?? Decode(67, 640, 26);
    }
    
    public static string Text68() {
        return TextCache[68] ?? Decode(68, 666, 17);
    }
    
    public static string Text69() {
        return TextCache[69] ?? Decode(69, 683, 8);
    }
    
    public static string Text70() {
        return TextCache[70] ?? Decode(70, 691, 7);
    }
    
    public static string Text71() {
        return TextCache[71] ?? Decode(71, 698, 18);
    }
    
    public static string Text72() {
        return TextCache[72] ?? Decode(72, 716, 4);
    }
    
    public static string Text73() {
        return TextCache[73] ?? Decode(73, 720, 3);
    }
    
    public static string Text74() {
        return TextCache[74] ?? Decode(74, 723, 7);
    }
    
    public static string Text75() {
        return TextCache[75] ?? Decode(75, 730, 46);
    }
    
    public static string Text76() {
        return TextCache[76] ?? Decode(76, 776, 70);
    }
    
    /// <summary>
    /// 92 bytes starting at 846 reach byte 937, so the next text begins at 938 (846 + 92).
    /// </summary>
    public static string Text77() {
        return TextCache[77] ?? Decode(77, 846, 92);
    }
    
    public static string Text78() {
        return TextCache[78] ?? Decode(78, 938, 11);
    }
    
    public static string Text79() {
        return TextCache[79] ?? Decode(79, 949, 5);
    }
    
    public static string Text80() {
        return TextCache[80] ?? Decode(80, 954, 8);
    }
    
    public static string Text81() {
        return TextCache[81] ?? Decode(81, 962, 6);
    }
    
    public static string Text82() {
        return TextCache[82] ?? Decode(82, 968, 8);
    }
    
    public static string Text83() {
        return TextCache[83] ?? Decode(83, 976, 6);
    }
    
    public static string Text84() {
        return TextCache[84] ?? Decode(84, 982, 9);
    }
    
    public static string Text85() {
        return TextCache[85] ?? Decode(85, 991, 22);
    }
    
    public static string Text86() {
        return TextCache[86] ?? Decode(86, 1013, 26);
    }
    
    public static string Text87() {
        return TextCache[87] ?? Decode(87, 1039, 5);
    }
    
    public static string Text88() {
        return TextCache[88] ?? Decode(88, 1044, 2);
    }
    
    public static string Text89() {
        return TextCache[89] ?? Decode(89, 1046, 8);
    }
    
    public static string Text90() {
        return TextCache[90] ?? Decode(90, 1054, 16);
    }
    
    public static string Text91() {
        return TextCache[91] ?? Decode(91, 1070, 1);
    }
    
    /// <summary>
    /// A length of 0 gives an empty string, not null. The cache slot is therefore filled after the
    /// first call, and this range adds nothing to the running offset.
    /// </summary>
    public static string Text92() {
        return TextCache[92] ?? Decode(92, 1071, 0);
    }
    
    /// <summary>
    /// This shares offset 1071 with Text92 because Text92 takes zero bytes. The ranges still do not
    /// overlap.
    /// </summary>
    public static string Text93() {
        return TextCache[93] ?? Decode(93, 1071, 2);
    }
    
    public static string Text94() {
        return TextCache[94] ?? Decode(94, 1073, 15);
    }
    
    public static string Text95() {
        return TextCache[95] ?? Decode(95, 1088, 15);
    }
    
    public static string Text96() {
        return TextCache[96] ?? Decode(96, 1103, 9);
    }
    
    public static string Text97() {
        return TextCache[97] ?? Decode(97, 1112, 10);
    }
    
    public static string Text98() {
        return TextCache[98] ?? Decode(98, 1122, 9);
    }
    
    public static string Text99() {
        return TextCache[99] ?? Decode(99, 1131, 16);
    }
    
    public static string Text100() {
        return TextCache[100] ?? Decode(100, 1147, 17);
    }
    
    public static string Text101() {
        return TextCache[101] ?? Decode(101, 1164, 12);
    }
    
    public static string Text102() {
        return TextCache[102] ?? Decode(102, 1176, 32);
    }
    
    public static string Text103() {
        return TextCache[103] ?? Decode(103, 1208, 10);
    }
    
    public static string Text104() {
        return TextCache[104] ?? Decode(104, 1218, 2);
    }
    
    public static string Text105() {
        return TextCache[105] ?? Decode(105, 1220, 6);
    }
    
    public static string Text106() {
        return TextCache[106] ?? Decode(106, 1226, 6);
    }
    
    public static string Text107() {
        return TextCache[107] ?? Decode(107, 1232, 6);
    }
    
    public static string Text108() {
        return TextCache[108] ?? Decode(108, 1238, 6);
    }
    
    public static string Text109() {
        return TextCache[109] ?? Decode(109, 1244, 12);
    }
    
    public static string Text110() {
        return TextCache[110] ?? Decode(110, 1256, 41);
    }
    
    public static string Text111() {
        return TextCache[111] ?? Decode(111, 1297, 16);
    }
    
    public static string Text112() {
        return TextCache[112] ?? Decode(112, 1313, 8);
    }
    
    public static string Text113() {
        return TextCache[113] ?? Decode(113, 1321, 11);
    }
    
    public static string Text114() {
        return TextCache[114] ?? Decode(114, 1332, 13);
    }
    
    public static string Text115() {
        return TextCache[115] ?? Decode(115, 1345, 14);
    }
    
    public static string Text116() {
        return TextCache[116] ?? Decode(116, 1359, 10);
    }
    
    public static string Text117() {
        return TextCache[117] ?? Decode(117, 1369, 4);
    }
    
    public static string Text118() {
        return TextCache[118] ?? Decode(118, 1373, 4);
    }
    
    public static string Text119() {
        return TextCache[119] ?? Decode(119, 1377, 2);
    }
    
    public static string Text120() {
        return TextCache[120] ?? Decode(120, 1379, 4);
    }
    
    public static string Text121() {
        return TextCache[121] ?? Decode(121, 1383, 9);
    }
    
    public static string Text122() {
        return TextCache[122] ?? Decode(122, 1392, 11);
    }
    
    public static string Text123() {
        return TextCache[123] ?? Decode(123, 1403, 7);
    }
    
    public static string Text124() {
        return TextCache[124] ?? Decode(124, 1410, 11);
    }
    
    public static string Text125() {
        return TextCache[125] ?? Decode(125, 1421, 31);
    }
    
    public static string Text126() {
        return TextCache[126] ?? Decode(126, 1452, 13);
    }
    
    public static string Text127() {
        return TextCache[127] ?? Decode(127, 1465, 16);
    }
    
    public static string Text128() {
        return TextCache[128] ?? Decode(128, 1481, 17);
    }
    
    public static string Text129() {
        return TextCache[129] ?? Decode(129, 1498, 21);
    }
    
    public static string Text130() {
        return TextCache[130] ?? Decode(130, 1519, 20);
    }
    
    public static string Text131() {
        return TextCache[131] ?? Decode(131, 1539, 16);
    }
    
    public static string Text132() {
        return TextCache[132] ?? Decode(132, 1555, 7);
    }
    
    public static string Text133() {
        return TextCache[133] ?? Decode(133, 1562, 34);
    }
    
    public static string Text134() {
        return TextCache[134] ?? Decode(134, 1596, 17);
    }
    
    public static string Text135() {
        return TextCache[135] ?? Decode(135, 1613, 32);
    }
    
    public static string Text136() {
        return TextCache[136] ?? Decode(136, 1645, 17);
    }
    
    public static string Text137() {
        return TextCache[137] ?? Decode(137, 1662, 10);
    }
    
    public static string Text138() {
        return TextCache[138] ?? Decode(138, 1672, 7);
    }
    
    public static string Text139() {
        return TextCache[139] ?? Decode(139, 1679, 7);
    }
    
    public static string Text140() {
        return TextCache[140] ?? Decode(140, 1686, 7);
    }
    
    public static string Text141() {
        return TextCache[141] ?? Decode(141, 1693, 11);
    }
    
    public static string Text142() {
        return TextCache[142] ?? Decode(142, 1704, 7);
    }
    
    public static string Text143() {
        return TextCache[143] ?? Decode(143, 1711, 13);
    }
    
    public static string Text144() {
        return TextCache[144] ?? Decode(144, 1724, 11);
    }
    
    public static string Text145() {
        return TextCache[145] ?? Decode(145, 1735, 7);
    }
    
    public static string Text146() {
        return TextCache[146] ?? Decode(146, 1742, 37);
    }
    
    public static string Text147() {
        return TextCache[147] ?? Decode(147, 1779, 11);
    }
    
    public static string Text148() {
        return TextCache[148] ?? Decode(148, 1790, 3);
    }
    
    public static string Text149() {
        return TextCache[149] ?? Decode(149, 1793, 8);
    }
    
    public static string Text150() {
        return TextCache[150] ?? Decode(150, 1801, 12);
    }
    
    public static string Text151() {
        return TextCache[151] ?? Decode(151, 1813, 17);
    }
    
    public static string Text152() {
        return TextCache[152] ?? Decode(152, 1830, 9);
    }
    
    public static string Text153() {
        return TextCache[153] ?? Decode(153, 1839, 34);
    }
    
    public static string Text154() {
        return TextCache[154] ?? Decode(154, 1873, 9);
    }
    
    public static string Text155() {
        return TextCache[155] ?? Decode(155, 1882, 42);
    }
    
    public static string Text156() {
        return TextCache[156] ?? Decode(156, 1924, 5);
    }
    
    public static string Text157() {
        return TextCache[157] ?? Decode(157, 1929, 7);
    }
    
    public static string Text158() {
        return TextCache[158] ?? Decode(158, 1936, 7);
    }
    
    public static string Text159() {
        return TextCache[159] ?? Decode(159, 1943, 7);
    }
    
    public static string Text160() {
        return TextCache[160] ?? Decode(160, 1950, 7);
    }
    
    public static string Text161() {
        return TextCache[161] ?? Decode(161, 1957, 7);
    }
    
    public static string Text162() {
        return TextCache[162] ?? Decode(162, 1964, 1);
    }
    
    public static string Text163() {
        return TextCache[163] ?? Decode(163, 1965, 9);
    }
    
    public static string Text164() {
        return TextCache[164] ?? Decode(164, 1974, 9);
    }
    
    public static string Text165() {
        return TextCache[165] ?? Decode(165, 1983, 5);
    }
    
    public static string Text166() {
        return TextCache[166] ?? Decode(166, 1988, 18);
    }
    
    public static string Text167() {
        return TextCache[167] ?? Decode(167, 2006, 6);
    }
    
    public static string Text168() {
        return TextCache[168] ?? Decode(168, 2012, 9);
    }
    
    public static string Text169() {
        return TextCache[169] ?? Decode(169, 2021, 3);
    }
    
    public static string Text170() {
        return TextCache[170] ?? Decode(170, 2024, 11);
    }
    
    public static string Text171() {
        return TextCache[171] ?? Decode(171, 2035, 3);
    }
    
    public static string Text172() {
        return TextCache[172] ?? Decode(172, 2038, 9);
    }
    
    public static string Text173() {
        return TextCache[173] ?? Decode(173, 2047, 11);
    }
    
    public static string Text174() {
        return TextCache[174] ?? Decode(174, 2058, 33);
    }
    
    public static string Text175() {
        return TextCache[175] ?? Decode(175, 2091, 3);
    }
    
    public static string Text176() {
        return TextCache[176] ?? Decode(176, 2094, 10);
    }
    
    public static string Text177() {
        return TextCache[177] ?? Decode(177, 2104, 2);
    }
    
    public static string Text178() {
        return TextCache[178] ?? Decode(178, 2106, 1);
    }
    
    public static string Text179() {
        return TextCache[179] ?? Decode(179, 2107, 2);
    }
    
    public static string Text180() {
        return TextCache[180] ?? Decode(180, 2109, 1);
    }
    
    public static string Text181() {
        return TextCache[181] ?? Decode(181, 2110, 31);
    }
    
    public static string Text182() {
        return TextCache[182] ?? Decode(182, 2141, 9);
    }
    
    public static string Text183() {
        return TextCache[183] ?? Decode(183, 2150, 22);
    }
    
    public static string Text184() {
        return TextCache[184] ?? Decode(184, 2172, 1);
    }
    
    public static string Text185() {
        return TextCache[185] ?? Decode(185, 2173, 14);
    }
    
    public static string Text186() {
        return TextCache[186] ?? Decode(186, 2187, 17);
    }
    
    public static string Text187() {
        return TextCache[187] ?? Decode(187, 2204, 6);
    }
    
    /// <summary>
    /// This is the last range: bytes 2210 to 2216 (2210 + 7 = 2217). EncodedData must hold at least
    /// 2217 bytes. A new text would go at offset 2217, with its bytes appended after the current
    /// last byte and TextCache grown by one.
    /// </summary>
    public static string Text188() {
        return TextCache[188] ?? Decode(188, 2210, 7);
    }
    /// <summary>
    /// The runtime runs a static constructor once, before the first access to any static member.
    /// Every TextN call therefore sees a filled cache array and already-decoded bytes. Moving this
    /// setup into a field initializer or a lazy method would need the same ordering.
    /// </summary>
    static TextTable() {
        // All slots start as null, which is the state the accessors read as "not decoded yet". Its
        // size matches the highest accessor index (188) plus one.
        TextCache = new string[189];
        // These bytes are the stored form. No range read by Decode is meaningful until the loop
        // below has rewritten the whole array in place.
        EncodedData = new byte[] {
                235, 248, 136, 250, 255, 227, 140, 255, 199, 192, 207, 215, 195, 213, 221, 133, 156, 155, 234, 220, 206, 222, 213, 207, 146, 224, 196, 196, 210, 222, 219, 149,
                170, 105, 8, 29, 174, 206, 223, 173, 203, 215, 160, 213, 195, 196, 204, 165, 181, 187, 217, 202, 190, 219, 221, 201, 211, 179, 194, 212, 213, 216, 194, 208,
                184, 178, 132, 128, 152, 138, 191, 131, 131, 147, 147, 137, 137, 147, 196, 131, 147, 151, 157, 138, 196, 223, 199, 221, 179, 160, 163, 160, 186, 168, 189, 187,
                137, 135, 157, 141, 139, 144, 136, 136, 142, 134, 148, 132, 130, 246, 165, 171, 187, 183, 161, 163, 187, 180, 185, 164, 161, 254, 191, 183, 176, 188, 177, 172,
                89, 6, 71, 71, 92, 74, 69, 67, 70, 70, 88, 64, 82, 83, 69, 70, 82, 73, 93, 74, 74, 80, 78, 88, 94, 90, 70, 84, 27, 84, 91, 69,
                115, 104, 103, 121, 103, 106, 104, 45, 67, 80, 83, 80, 74, 88, 64, 71, 69, 93, 87, 85, 90, 90, 78, 121, 123, 96, 123, 98, 117, 118, 122, 24,
                36, 91, 72, 27, 27, 1, 68, 30, 75, 67, 15, 7, 70, 23, 5, 2, 31, 8, 84, 89, 94, 15, 29, 26, 23, 0, 92, 81, 31, 25, 84, 29,
                34, 23, 114, 36, 35, 19, 118, 62, 49, 99, 96, 97, 102, 103, 100, 101, 122, 123, 120, 121, 126, 25, 19, 8, 28, 23, 89, 88, 95, 49, 61, 57,
                207, 139, 161, 217, 207, 200, 201, 222, 130, 131, 136, 129, 208, 194, 214, 204, 220, 210, 221, 221, 151, 182, 207, 205, 211, 221, 144, 255, 135, 151, 249, 247,
                131, 251, 225, 236, 237, 234, 255, 173, 198, 177, 223, 175, 232, 227, 226, 171, 247, 255, 254, 220, 198, 203, 206, 220, 209, 199, 153, 177, 230, 246, 243, 240,
                153, 226, 157, 135, 135, 155, 159, 184, 172, 170, 180, 232, 147, 137, 141, 145, 215, 139, 153, 158, 155, 140, 172, 188, 181, 182, 163, 248, 255, 152, 131, 155,
                175, 185, 187, 243, 238, 198, 190, 162, 174, 166, 179, 251, 230, 165, 165, 174, 190, 174, 181, 169, 238, 167, 252, 190, 186, 166, 190, 186, 165, 251, 244, 245,
                72, 82, 92, 76, 93, 15, 91, 95, 75, 87, 84, 68, 72, 7, 80, 74, 26, 89, 89, 82, 87, 81, 90, 82, 18, 80, 88, 68, 88, 92, 71, 21,
                110, 110, 107, 102, 106, 106, 104, 45, 107, 109, 32, 33, 117, 102, 105, 117, 118, 126, 107, 34, 62, 63, 108, 124, 117, 118, 99, 49, 62, 55, 119, 125,
                15, 8, 3, 26, 27, 2, 65, 27, 7, 17, 9, 7, 15, 2, 0, 76, 60, 50, 52, 60, 119, 118, 12, 28, 21, 22, 80, 24, 18, 4, 84, 85,
                100, 101, 104, 4, 15, 31, 69, 47, 35, 40, 114, 44, 34, 33, 16, 45, 51, 40, 120, 63, 55, 51, 57, 125, 59, 32, 112, 48, 118, 51, 53, 33,
                203, 201, 201, 218, 203, 143, 202, 196, 206, 198, 128, 192, 202, 213, 193, 196, 222, 194, 148, 153, 209, 205, 156, 211, 221, 147, 212, 208, 194, 214, 214, 212,
                249, 238, 168, 249, 239, 232, 233, 254, 162, 244, 229, 243, 227, 167, 226, 234, 239, 245, 252, 185, 247, 241, 188, 244, 230, 189, 242, 240, 245, 252, 225, 229,
                208, 203, 200, 153, 143, 136, 137, 158, 194, 133, 143, 148, 136, 131, 135, 138, 151, 139, 138, 156, 141, 140, 153, 153, 210, 145, 145, 146, 157, 130, 132, 207,
                234, 235, 171, 161, 187, 161, 167, 190, 226, 167, 165, 162, 169, 163, 161, 161, 246, 251, 248, 169, 191, 184, 185, 174, 242, 181, 191, 164, 184, 179, 248, 245,
                10, 73, 81, 93, 75, 92, 12, 89, 74, 66, 84, 1, 71, 85, 65, 5, 84, 84, 76, 25, 93, 87, 73, 83, 89, 64, 11, 17, 82, 86, 64, 84,
                42, 109, 97, 101, 107, 47, 127, 100, 120, 102, 32, 33, 100, 126, 112, 96, 105, 59, 48, 57, 110, 126, 123, 120, 97, 58, 48, 97, 119, 112, 113, 102,
                74, 28, 26, 0, 26, 27, 9, 3, 66, 23, 15, 65, 70, 14, 10, 69, 90, 8, 86, 11, 27, 28, 19, 11, 23, 1, 80, 81, 86, 87, 84, 85,
                106, 42, 59, 58, 63, 35, 108, 47, 35, 40, 114, 44, 34, 33, 100, 121, 56, 58, 59, 50, 43, 47, 114, 63, 51, 56, 110, 113, 106, 56, 33, 33,
                218, 222, 220, 135, 195, 203, 202, 147, 247, 208, 193, 198, 195, 157, 132, 196, 201, 200, 201, 213, 158, 222, 210, 220, 222, 202, 202, 212, 150, 139, 210, 220,
                230, 238, 166, 228, 234, 233, 178, 173, 217, 229, 233, 237, 227, 244, 170, 171, 180, 198, 184, 194, 179, 178, 238, 248, 244, 246, 226, 244, 248, 244, 241, 181,
                214, 153, 141, 143, 192, 130, 136, 139, 220, 195, 206, 207, 200, 186, 196, 197, 218, 219, 216, 217, 222, 158, 143, 142, 131, 159, 208, 131, 147, 148, 155, 131,
                175, 185, 232, 245, 168, 166, 160, 168, 236, 174, 164, 167, 248, 231, 159, 163, 179, 183, 189, 170, 240, 241, 242, 128, 242, 254, 253, 178, 165, 161, 244, 233,
                69, 94, 92, 89, 91, 91, 12, 75, 77, 79, 68, 68, 84, 25, 4, 126, 23, 22, 74, 92, 88, 90, 78, 88, 92, 80, 85, 17, 10, 69, 81, 83,
                36, 102, 108, 111, 48, 47, 34, 35, 44, 94, 45, 44, 116, 98, 98, 96, 104, 126, 118, 122, 123, 50, 49, 126, 97, 101, 61, 60, 101, 114, 102, 99,
                15, 25, 27, 12, 28, 25, 9, 31, 79, 78, 4, 3, 8, 6, 9, 0, 30, 25, 22, 24, 19, 26, 46, 24, 17, 28, 6, 20, 4, 18, 16, 120,
                11, 37, 41, 37, 55, 60, 37, 62, 98, 37, 41, 47, 47, 52, 44, 32, 62, 123, 49, 55, 126, 113, 124, 125, 114, 115, 112, 113, 118, 119, 116, 117,
                138, 139, 136, 137, 142, 143, 140, 141, 130, 131, 128, 129, 134, 135, 132, 227, 211, 215, 221, 153, 132, 159, 156, 223, 203, 199, 213, 194, 154, 151, 148, 197,
                235, 236, 237, 250, 162, 175, 234, 228, 238, 230, 160, 232, 226, 167, 173, 169, 186, 187, 236, 235, 255, 246, 240, 244, 252, 244, 176, 243, 239, 227, 241, 230,
                202, 203, 152, 136, 137, 138, 204, 158, 150, 130, 148, 132, 149, 221, 196, 179, 159, 137, 139, 144, 145, 145, 198, 221, 182, 146, 132, 144, 148, 150, 135, 144,
                240, 235, 139, 168, 186, 174, 160, 162, 165, 249, 224, 225, 179, 180, 161, 183, 250, 175, 185, 187, 178, 186, 244, 174, 251, 255, 240, 241, 186, 190, 186, 190,
                79, 79, 8, 93, 65, 15, 72, 76, 86, 66, 12, 1, 6, 74, 75, 65, 79, 87, 93, 17, 77, 22, 16, 29, 18, 85, 95, 67, 83, 94, 83, 91,
                42, 96, 109, 112, 38, 124, 37, 54, 34, 112, 121, 114, 114, 98, 105, 37, 110, 122, 122, 117, 123, 108, 38, 61, 86, 82, 93, 80, 81, 82, 52, 88,
                43, 59, 72, 73, 78, 8, 3, 2, 6, 67, 64, 65, 5, 12, 23, 69, 90, 91, 29, 23, 29, 95, 92, 93, 22, 30, 23, 81, 86, 87, 6, 26,
                61, 56, 96, 42, 47, 59, 101, 109, 98, 54, 46, 40, 34, 34, 42, 49, 51, 61, 49, 60, 58, 127, 51, 63, 56, 54, 51, 37, 126, 36, 125, 117,
                221, 194, 220, 193, 142, 203, 205, 217, 195, 131, 208, 192, 193, 194, 215, 133, 146, 155, 202, 220, 223, 219, 221, 223, 222, 214, 144, 193, 215, 208, 209, 198,
                163, 205, 193, 199, 202, 198, 194, 202, 209, 209, 197, 199, 195, 213, 193, 203, 217, 222, 162, 185, 190, 234, 239, 248, 224, 179, 228, 240, 244, 251, 241, 230,
                195, 203, 200, 138, 129, 130, 156, 140, 144, 138, 147, 142, 136, 221, 196, 197, 218, 150, 153, 137, 142, 150, 146, 154, 210, 211, 208, 209, 214, 215, 217, 203,
                234, 155, 248, 233, 161, 169, 236, 237, 226, 227, 224, 142, 150, 130, 138, 229, 142, 180, 172, 184, 178, 255, 168, 180, 191, 182, 240, 220, 134, 187, 181, 187,
                16, 11, 8, 93, 79, 77, 64, 72, 10, 80, 9, 13, 6, 7, 75, 71, 80, 94, 91, 77, 22, 76, 21, 19, 18, 19, 16, 17, 22, 23, 20, 21,
                42, 43, 40, 41, 46, 47, 44, 45, 34, 35, 32, 33, 71, 84, 87, 84, 86, 68, 86, 86, 65, 77, 83, 74, 65, 82, 67, 66, 71, 91, 75, 88,
                43, 51, 55, 61, 47, 45, 32, 40, 49, 34, 51, 50, 55, 43, 59, 36, 62, 63, 39, 52, 55, 44, 47, 52, 60, 52, 49, 34, 37, 38, 56, 42,
                24, 14, 10, 28, 7, 3, 8, 18, 11, 13, 4, 4, 30, 2, 23, 1, 59, 47, 57, 59, 63, 44, 57, 125, 49, 60, 60, 61, 55, 35, 61, 58,
                196, 145, 136, 129, 221, 202, 222, 219, 199, 209, 128, 197, 195, 193, 197, 208, 214, 207, 145, 252, 198, 207, 211, 207, 198, 147, 144, 194, 140, 151, 215, 199,
                239, 234, 252, 224, 224, 232, 172, 236, 236, 231, 160, 231, 239, 233, 237, 246, 242, 242, 246, 254, 190, 235, 253, 255, 254, 246, 227, 177, 182, 228, 184, 181,
                134, 132, 137, 141, 135, 129, 139, 205, 144, 140, 151, 146, 198, 199, 151, 201, 218, 143, 144, 156, 222, 141, 153, 142, 134, 211, 130, 148, 151, 147, 157, 155,
                173, 235, 169, 167, 170, 239, 163, 175, 168, 166, 163, 181, 181, 147, 165, 167, 182, 190, 171, 227, 254, 188, 179, 176, 162, 191, 181, 165, 179, 247, 248, 245,
                90, 74, 90, 93, 71, 78, 64, 13, 68, 66, 73, 77, 67, 67, 4, 30, 26, 73, 87, 78, 77, 31, 7, 29, 70, 90, 93, 84, 22, 23, 20, 90,
                104, 97, 109, 106, 122, 124, 54, 45, 34, 35, 102, 115, 105, 106, 36, 107, 117, 111, 56, 120, 106, 107, 121, 112, 98, 103, 117, 117, 88, 88, 64, 53,
                9, 25, 13, 8, 26, 10, 8, 14, 16, 6, 1, 21, 3, 3, 68, 69, 82, 20, 30, 89, 10, 23, 25, 14, 23, 83, 22, 3, 25, 26, 84, 1,
                34, 46, 104, 59, 43, 41, 41, 63, 39, 45, 35, 36, 102, 51, 33, 61, 46, 97, 120, 121, 126, 40, 52, 36, 114, 61, 63, 37, 118, 127, 125, 111,
                138, 139, 136, 137, 203, 129, 203, 131, 130, 226, 243, 242, 247, 235, 251, 231, 251, 248, 243, 236, 238, 237, 217, 205, 211, 218, 194, 212, 210, 151, 214, 212,
                233, 224, 253, 249, 180, 175, 252, 255, 237, 225, 236, 228, 235, 189, 164, 168, 183, 248, 235, 239, 190, 163, 243, 232, 230, 227, 229, 229, 182, 241, 251, 249,
                142, 142, 154, 215, 206, 134, 159, 205, 144, 134, 145, 148, 143, 149, 129, 129, 212, 139, 148, 152, 144, 210, 147, 147, 158, 138, 208, 133, 151, 149, 152, 144,
                226, 184, 225, 231, 238, 239, 236, 237, 226, 227, 224, 225, 230, 231, 228, 229, 250, 251, 248, 249, 254, 255, 252, 253, 242, 243, 240, 241, 246, 247, 244, 245,
                10, 11, 8, 9, 122, 78, 78, 65, 71, 108, 85, 85, 69, 72, 73, 64, 121, 90, 76, 88, 82, 80, 91, 112, 91, 64, 67, 88, 88, 80, 100, 84,
                120, 127, 97, 104, 98, 70, 98, 123, 99, 111, 105, 101, 43, 68, 107, 104, 106, 119, 125, 109, 123, 63, 48, 61, 116, 114, 121, 125, 115, 115, 52, 103,
                5, 28, 27, 73, 78, 12, 13, 25, 3, 15, 15, 6, 19, 2, 0, 94, 90, 15, 17, 20, 27, 95, 18, 18, 6, 22, 74, 81, 21, 22, 0, 20,
                38, 36, 47, 115, 110, 173, 204, 235, 79, 16, 35, 32, 40, 41, 45, 43, 61, 97, 120, 124, 126, 127, 124, 45, 51, 52, 53, 34, 118, 119, 116, 117,
                206, 202, 220, 200, 142, 223, 205, 202, 199, 208, 173, 242, 195, 198, 214, 198, 210, 210, 214, 222, 158, 203, 212, 216, 146, 209, 209, 210, 221, 194, 196, 149,
                236, 228, 250, 169, 254, 238, 235, 232, 241, 185, 160, 161, 166, 167, 137, 210, 232, 242, 236, 240, 240, 248, 166, 189, 224, 188, 224, 177, 166, 184, 189, 181,
                202, 203, 200, 201, 206, 207, 204, 205, 194, 195, 192, 193, 198, 199, 196, 197, 218, 219, 216, 217, 222, 223, 220, 221, 210, 211, 208, 209, 214, 133, 145, 147,
                175, 185, 173, 167, 173, 170, 235, 150, 156, 228, 157, 235, 225, 187, 152, 158, 129, 133, 132, 132, 131, 245, 128, 128, 174, 143, 180, 250, 252, 247, 186, 186,
                94, 11, 75, 91, 75, 78, 88, 72, 70, 25, 0, 96, 117, 116, 117, 105, 101, 122, 116, 117, 97, 123, 121, 113, 119, 103, 117, 117, 100, 120, 99, 102,
                79, 95, 40, 96, 96, 107, 105, 117, 34
        };
        // The loop covers the full array, not only the 2217 bytes the accessors read. Each byte is
        // transformed depending only on its own position, so the order of iteration does not
        // matter.
        for (int i = 0; i < EncodedData.Length; i++) {
            // The mixing value is the position's low 8 bits: the cast to byte keeps only those
            // bits of (value ^ i ^ 170). At position 300, for example, only 300 & 255 = 44 has an
            // effect, so a stored byte b becomes b ^ 44 ^ 170. Because XOR with the same values
            // undoes itself, running this loop a second time would bring back the stored form. It
            // must run exactly once. Inserting or removing a stored byte changes the position of
            // every byte after it, so each of those must be re-encoded for its new position.
            EncodedData[i] = ((byte)((EncodedData[i] ^ i) ^ 170));
        }
    }
}
}
