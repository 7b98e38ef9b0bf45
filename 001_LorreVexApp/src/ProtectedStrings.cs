/*
 * Holds 116 text values as one byte array that a static constructor unmasks in place. Each value
 * has its own accessor, which decodes a fixed byte slice on first use and stores the result. Each
 * accessor pairs a cache slot with an offset and a byte length. The slices sit back to back, so
 * each offset equals the previous offset plus the previous length. Decode turns a slice into a
 * string with UTF-8 and stores it, and later calls to the same accessor return the stored string
 * without reading the bytes again. ThemedDialog reads its resource keys, a font family fallback
 * and the primary button style key from here.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace LorreVex.App
{
    /// <summary>
    /// All members are static, so the layout attribute has no instance fields to act on.
    /// </summary>
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)] internal class ProtectedStrings
    {
        // Byte-Array mit verschlüsseltem Text
        internal static byte[] encryptedBytes;

        // Cache für den entschlüsselten Text
        internal static string[] cache;

        /// <summary>
        /// Entschlüsselt und cached den Text bei Bedarf
        /// </summary>
        private static string Decode(int index, int offset, int length)
        {
            // Offset and length count bytes, not characters, so a slice holding multi-byte UTF-8
            // sequences yields a string shorter than its length. A slice running past the end of
            // the array makes GetString throw ArgumentOutOfRangeException before anything is
            // cached.
            string text = Encoding.UTF8.GetString(encryptedBytes, offset, length);
            // Storing the string is what makes the accessor's ?? check succeed on the next call.
            // The index must match the calling accessor's slot, or a different accessor would
            // later return this text.
            cache[index] = text;
            // The first call returns the same string instance that later calls read back from the
            // cache.
            return text;
        }

        /// <summary>
        /// Every accessor has this shape: read its own slot, and decode and store only when the
        /// slot is null. Text0 takes bytes 0 to 13, and Text1 then starts at 0 + 14 = 14; the same
        /// chaining runs down the whole list.
        /// </summary>
        public static string Text0() { return cache[0] ?? Decode(0, 0, 14); }
        public static string Text1() { return cache[1] ?? Decode(1, 14, 10); }
        public static string Text2() { return cache[2] ?? Decode(2, 24, 13); }
        public static string Text3() { return cache[3] ?? Decode(3, 37, 17); }
        public static string Text4() { return cache[4] ?? Decode(4, 54, 16); }
        /// <summary>
        /// A longer slice like this 58-byte one costs more only on the first call; after that every
        /// call is a null check and an array read.
        /// </summary>
        public static string Text5() { return cache[5] ?? Decode(5, 70, 58); }
        public static string Text6() { return cache[6] ?? Decode(6, 128, 17); }
        /// <summary>
        /// A 133-byte slice covering bytes 145 to 277; Text8 starts at 145 + 133 = 278, which keeps
        /// the chain unbroken.
        /// </summary>
        public static string Text7() { return cache[7] ?? Decode(7, 145, 133); }
        public static string Text8() { return cache[8] ?? Decode(8, 278, 8); }
        public static string Text9() { return cache[9] ?? Decode(9, 286, 5); }
        public static string Text10() { return cache[10] ?? Decode(10, 291, 2); }
        public static string Text11() { return cache[11] ?? Decode(11, 293, 6); }
        public static string Text12() { return cache[12] ?? Decode(12, 299, 4); }
        public static string Text13() { return cache[13] ?? Decode(13, 303, 4); }
        /// <summary>
        /// This and the other Dialog accessors supply the resource keys and fallback that
        /// ThemedDialog.Build looks up. Their slots (14, 15, 17, 18, 29 to 33) sit among the
        /// numbered Text accessors, and a method's name has no effect on which slice it reads; only
        /// its slot, offset and length do.
        /// </summary>
        public static string DialogAccentConfirmKey() { return cache[14] ?? Decode(14, 307, 4); }
        public static string DialogAccentErrorKey() { return cache[15] ?? Decode(15, 311, 3); }
        public static string Text16() { return cache[16] ?? Decode(16, 314, 5); }
        public static string DialogAccentInfoKey() { return cache[17] ?? Decode(17, 319, 6); }
        public static string DialogTextBrushKey() { return cache[18] ?? Decode(18, 325, 3); }
        public static string Text19() { return cache[19] ?? Decode(19, 328, 4); }
        public static string Text20() { return cache[20] ?? Decode(20, 332, 4); }
        public static string Text21() { return cache[21] ?? Decode(21, 336, 3); }
        public static string Text22() { return cache[22] ?? Decode(22, 339, 3); }
        public static string Text23() { return cache[23] ?? Decode(23, 342, 3); }
        public static string Text24() { return cache[24] ?? Decode(24, 345, 12); }
        /// <summary>
        /// Length 0 decodes to an empty string that is not null, so slot 25 is still filled on the
        /// first call. Text26 starts at the same offset, 357, because this slice takes no bytes.
        /// </summary>
        public static string Text25() { return cache[25] ?? Decode(25, 357, 0); }
        public static string Text26() { return cache[26] ?? Decode(26, 357, 10); }
        public static string Text27() { return cache[27] ?? Decode(27, 367, 65); }
        public static string Text28() { return cache[28] ?? Decode(28, 432, 2); }
        public static string DialogSurfaceBrushKey() { return cache[29] ?? Decode(29, 434, 5); }
        public static string DialogFontFamilyKey() { return cache[30] ?? Decode(30, 439, 6); }
        /// <summary>
        /// ThemedDialog uses this value as a font family name only when no FontFamily resource is
        /// found under the key returned by DialogFontFamilyKey.
        /// </summary>
        public static string DialogFontFamilyFallback() { return cache[31] ?? Decode(31, 445, 8); }
        public static string DialogBorderBrushKey() { return cache[32] ?? Decode(32, 453, 4); }
        public static string DialogTitleTextBrushKey() { return cache[33] ?? Decode(33, 457, 9); }
        public static string NoLabel() { return cache[34] ?? Decode(34, 466, 2); }
        public static string YesLabel() { return cache[35] ?? Decode(35, 468, 3); }
        public static string OkLabel() { return cache[36] ?? Decode(36, 471, 2); }
        public static string Text37() { return cache[37] ?? Decode(37, 473, 11); }
        public static string Text38() { return cache[38] ?? Decode(38, 484, 18); }
        public static string Text39() { return cache[39] ?? Decode(39, 502, 10); }
        public static string Text40() { return cache[40] ?? Decode(40, 512, 31); }
        public static string Text41() { return cache[41] ?? Decode(41, 543, 8); }
        public static string Text42() { return cache[42] ?? Decode(42, 551, 7); }
        public static string Text43() { return cache[43] ?? Decode(43, 558, 5); }
        public static string Text44() { return cache[44] ?? Decode(44, 563, 6); }
        public static string Text45() { return cache[45] ?? Decode(45, 569, 9); }
        public static string Text46() { return cache[46] ?? Decode(46, 578, 6); }
        /// <summary>
        /// A one-byte slice always decodes to a one-character string. That character is either
        /// ASCII or, for a byte of 128 or more, the replacement character that Encoding.UTF8
        /// substitutes for an incomplete sequence.
        /// </summary>
        public static string Text47() { return cache[47] ?? Decode(47, 584, 1); }
        public static string Text48() { return cache[48] ?? Decode(48, 585, 3); }
        public static string Text49() { return cache[49] ?? Decode(49, 588, 1); }
        public static string Text50() { return cache[50] ?? Decode(50, 589, 1); }
        public static string Text51() { return cache[51] ?? Decode(51, 590, 11); }
        public static string Text52() { return cache[52] ?? Decode(52, 601, 11); }
        public static string Text53() { return cache[53] ?? Decode(53, 612, 2); }
        public static string Text54() { return cache[54] ?? Decode(54, 614, 8); }
        public static string Text55() { return cache[55] ?? Decode(55, 622, 4); }
        public static string Text56() { return cache[56] ?? Decode(56, 626, 4); }
        public static string Text57() { return cache[57] ?? Decode(57, 630, 3); }
        public static string Text58() { return cache[58] ?? Decode(58, 633, 11); }
        public static string Text59() { return cache[59] ?? Decode(59, 644, 6); }
        public static string Text60() { return cache[60] ?? Decode(60, 650, 9); }
        public static string Text61() { return cache[61] ?? Decode(61, 659, 11); }
        public static string Text62() { return cache[62] ?? Decode(62, 670, 15); }
        public static string Text63() { return cache[63] ?? Decode(63, 685, 8); }
        public static string Text64() { return cache[64] ?? Decode(64, 693, 4); }
        public static string Text65() { return cache[65] ?? Decode(65, 697, 8); }
        public static string Text66() { return cache[66] ?? Decode(66, 705, 7); }
        public static string Text67() { return cache[67] ?? Decode(67, 712, 9); }
        public static string Text68() { return cache[68] ?? Decode(68, 721, 6); }
        public static string Text69() { return cache[69] ?? Decode(69, 727, 11); }
        public static string Text70() { return cache[70] ?? Decode(70, 738, 10); }
        public static string Text71() { return cache[71] ?? Decode(71, 748, 4); }
        public static string Text72() { return cache[72] ?? Decode(72, 752, 8); }
        public static string Text73() { return cache[73] ?? Decode(73, 760, 9); }
        public static string Text74() { return cache[74] ?? Decode(74, 769, 8); }
        public static string Text75() { return cache[75] ?? Decode(75, 777, 6); }
        public static string Text76() { return cache[76] ?? Decode(76, 783, 11); }
        public static string Text77() { return cache[77] ?? Decode(77, 794, 7); }
        public static string Text78() { return cache[78] ?? Decode(78, 801, 11); }
        public static string Text79() { return cache[79] ?? Decode(79, 812, 6); }
        public static string Text80() { return cache[80] ?? Decode(80, 818, 52); }
        public static string Text81() { return cache[81] ?? Decode(81, 870, 23); }
        public static string Text82() { return cache[82] ?? Decode(82, 893, 10); }
        public static string Text83() { return cache[83] ?? Decode(83, 903, 11); }
        public static string Text84() { return cache[84] ?? Decode(84, 914, 5); }
        public static string Text85() { return cache[85] ?? Decode(85, 919, 5); }
        public static string Text86() { return cache[86] ?? Decode(86, 924, 9); }
        public static string Text87() { return cache[87] ?? Decode(87, 933, 4); }
        public static string Text88() { return cache[88] ?? Decode(88, 937, 6); }
        public static string Text89() { return cache[89] ?? Decode(89, 943, 8); }
        public static string Text90() { return cache[90] ?? Decode(90, 951, 10); }
        public static string Text91() { return cache[91] ?? Decode(91, 961, 7); }
        public static string Text92() { return cache[92] ?? Decode(92, 968, 7); }
        public static string Text93() { return cache[93] ?? Decode(93, 975, 14); }
        public static string Text94() { return cache[94] ?? Decode(94, 989, 10); }
        public static string Text95() { return cache[95] ?? Decode(95, 999, 42); }
        public static string Text96() { return cache[96] ?? Decode(96, 1041, 9); }
        public static string Text97() { return cache[97] ?? Decode(97, 1050, 6); }
        public static string Text98() { return cache[98] ?? Decode(98, 1056, 9); }
        public static string Text99() { return cache[99] ?? Decode(99, 1065, 11); }
        public static string Text100() { return cache[100] ?? Decode(100, 1076, 37); }
        public static string Text101() { return cache[101] ?? Decode(101, 1113, 7); }
        public static string Text102() { return cache[102] ?? Decode(102, 1120, 5); }
        public static string Text103() { return cache[103] ?? Decode(103, 1125, 3); }
        public static string Text104() { return cache[104] ?? Decode(104, 1128, 2); }
        public static string Text105() { return cache[105] ?? Decode(105, 1130, 1); }
        public static string Text106() { return cache[106] ?? Decode(106, 1131, 14); }
        public static string Text107() { return cache[107] ?? Decode(107, 1145, 12); }
        public static string Text108() { return cache[108] ?? Decode(108, 1157, 16); }
        /// <summary>
        /// The longest slice, 194 bytes from offset 1173; the next accessor starts at 1173 + 194 =
        /// 1367, continuing the back-to-back layout.
        /// </summary>
        public static string Text109() { return cache[109] ?? Decode(109, 1173, 194); }
        public static string Text110() { return cache[110] ?? Decode(110, 1367, 12); }
        public static string Text111() { return cache[111] ?? Decode(111, 1379, 12); }
        public static string Text112() { return cache[112] ?? Decode(112, 1391, 17); }
        public static string Text113() { return cache[113] ?? Decode(113, 1408, 6); }
        public static string Text114() { return cache[114] ?? Decode(114, 1414, 2); }
        /// <summary>
        /// Slot 115 is the highest, which is why cache has 116 entries. This slice covers bytes
        /// 1416 to 1422, so every accessor can decode only if the array holds at least 1423 bytes.
        /// ThemedDialog looks this key up only when building a primary button.
        /// </summary>
        public static string PrimaryButtonStyleKey() { return cache[115] ?? Decode(115, 1416, 7); }

        /// <summary>
        /// The runtime runs this once, before the first access to any static member, so every
        /// accessor sees an unmasked array and an allocated cache. If it threw, every later use of
        /// the class would fail with TypeInitializationException.
        /// </summary>
        static ProtectedStrings()
        {
            // Sized to the highest slot used, 115, plus one. A new array starts with every entry
            // null, which the accessors read as not yet decoded.
            cache = new string[116];
            // Each stored byte is a UTF-8 byte combined with its own position. Only after the loop
            // below does the array hold bytes that Decode can read as text.
            encryptedBytes = new byte[] { 235, 248, 251, 248, 226, 240, 232, 236, 246, 226, 255, 229, 239, 245, 229, 246, 154, 242, 236, 153, 234, 250, 255, 245, 193, 214, 196, 197, 223, 217, 211, 198, 164, 225, 251, 230, 224, 219, 228, 232, 239, 230, 243, 174, 202, 238, 227, 237, 238, 181, 224, 248, 243, 243, 200, 245, 247, 254, 245, 226, 185, 211, 245, 231, 129, 197, 144, 136, 131, 131, 195, 172, 177, 206, 179, 176, 170, 202, 182, 128, 153, 148, 142, 156, 140, 134, 209, 175, 151, 131, 145, 152, 132, 218, 167, 129, 191, 175, 161, 166, 245, 153, 253, 227, 243, 237, 245, 239, 246, 252, 167, 170, 183, 171, 183, 183, 187, 177, 168, 242, 179, 163, 160, 255, 174, 182, 185, 185, 75, 88, 91, 76, 90, 92, 3, 94, 82, 79, 65, 82, 78, 9, 84, 75, 93, 104, 105, 117, 30, 108, 89, 79, 68, 86, 66, 17, 82, 86, 64, 84, 104, 106, 123, 108, 46, 105, 101, 97, 103, 112, 32, 41, 44, 41, 105, 97, 124, 32, 50, 55, 112, 123, 122, 38, 56, 61, 124, 117, 112, 62, 104, 63, 68, 6, 12, 15, 85, 69, 66, 3, 6, 5, 91, 75, 72, 11, 0, 3, 6, 58, 20, 21, 94, 25, 21, 17, 23, 0, 80, 147, 246, 227, 84, 16, 100, 44, 102, 105, 43, 33, 47, 63, 59, 51, 52, 36, 34, 103, 39, 42, 42, 50, 61, 42, 126, 40, 53, 41, 58, 115, 49, 63, 118, 54, 48, 49, 207, 207, 136, 204, 214, 219, 201, 195, 209, 202, 207, 207, 134, 143, 142, 139, 144, 146, 196, 147, 144, 149, 255, 242, 252, 245, 249, 227, 251, 151, 253, 251, 204, 196, 168, 179, 174, 202, 222, 223, 205, 209, 160, 206, 246, 226, 234, 194, 245, 244, 252, 206, 255, 237, 242, 223, 243, 247, 221, 228, 226, 242, 240, 212, 137, 136, 141, 135, 154, 166, 130, 134, 134, 140, 142, 132, 136, 130, 156, 145, 20, 103, 70, 23, 99, 87, 18, 89, 109, 161, 145, 152, 154, 164, 145, 153, 175, 168, 188, 172, 170, 167, 164, 145, 248, 174, 173, 157, 252, 180, 183, 234, 155, 136, 245, 138, 143, 147, 241, 143, 183, 176, 191, 167, 179, 165, 173, 248, 120, 78, 88, 72, 71, 93, 1, 126, 86, 86, 68, 72, 73, 28, 114, 20, 20, 10, 22, 12, 16, 15, 7, 94, 93, 94, 64, 94, 88, 82, 90, 65, 37, 102, 105, 96, 96, 120, 101, 99, 102, 108, 119, 47, 126, 102, 105, 105, 55, 54, 72, 120, 110, 122, 110, 72, 123, 85, 127, 127, 98, 68, 113, 114, 5, 14, 72, 60, 39, 33, 13, 27, 27, 48, 20, 19, 15, 23, 48, 0, 2, 15, 54, 22, 39, 26, 15, 50, 57, 50, 0, 1, 26, 30, 23, 20, 62, 34, 39, 39, 27, 33, 41, 53, 50, 38, 35, 53, 35, 35, 100, 32, 40, 41, 55, 43, 100, 127, 57, 47, 32, 60, 34, 34, 120, 35, 44, 33, 235, 248, 136, 250, 255, 227, 140, 255, 199, 192, 207, 215, 195, 213, 221, 133, 156, 155, 234, 220, 206, 222, 213, 207, 146, 224, 196, 196, 210, 222, 219, 152, 167, 249, 237, 231, 234, 234, 254, 193, 235, 224, 229, 239, 245, 226, 199, 228, 233, 254, 235, 180, 179, 251, 253, 239, 249, 215, 241, 226, 254, 245, 251, 244, 152, 143, 197, 196, 129, 159, 137, 131, 194, 195, 156, 193, 154, 238, 182, 128, 153, 148, 142, 156, 140, 158, 158, 145, 151, 211, 130, 148, 149, 152, 130, 144, 184, 174, 172, 233, 128, 255, 190, 168, 163, 176, 175, 175, 252, 231, 130, 132, 147, 151, 136, 152, 141, 140, 252, 242, 242, 254, 253, 163, 179, 177, 177, 167, 79, 69, 75, 76, 3, 2, 95, 69, 77, 87, 13, 12, 69, 72, 74, 83, 95, 73, 76, 90, 81, 81, 74, 88, 64, 71, 30, 69, 78, 67, 91, 64, 126, 123, 125, 125, 46, 105, 99, 97, 102, 102, 114, 59, 38, 72, 116, 96, 116, 53, 104, 119, 121, 85, 115, 127, 97, 121, 127, 115, 101, 57, 96, 109, 30, 42, 6, 8, 2, 22, 22, 8, 48, 6, 6, 4, 20, 2, 10, 6, 31, 47, 25, 27, 18, 26, 15, 14, 7, 30, 29, 16, 4, 14, 90, 1, 50, 63, 60, 40, 44, 35, 41, 62, 108, 55, 56, 53, 104, 55, 42, 34, 62, 52, 54, 60, 112, 43, 36, 41, 127, 126, 34, 52, 53, 56, 34, 48, 216, 134, 133, 205, 204, 193, 205, 192, 199, 199, 201, 211, 195, 196, 208, 215, 223, 216, 215, 207, 219, 205, 146, 201, 202, 199, 226, 212, 213, 216, 194, 208, 248, 217, 237, 234, 225, 249, 233, 255, 172, 243, 238, 230, 171, 170, 244, 228, 253, 254, 215, 233, 251, 241, 245, 243, 245, 179, 228, 249, 243, 183, 242, 252, 134, 142, 155, 201, 137, 134, 154, 136, 140, 195, 143, 143, 198, 147, 140, 128, 218, 152, 151, 148, 147, 158, 146, 153, 210, 159, 153, 159, 147, 215, 146, 148, 163, 167, 173, 173, 244, 239, 166, 162, 160, 176, 237, 160, 160, 179, 161, 183, 247, 186, 182, 184, 178, 166, 175, 180, 161, 253, 164, 169, 162, 250, 249, 180, 73, 95, 65, 95, 79, 91, 73, 65, 75, 64, 69, 79, 85, 66, 10, 81, 66, 79, 105, 76, 91, 77, 69, 16, 31, 64, 65, 93, 71, 66, 81, 71, 115, 37, 124, 113, 122, 75, 101, 126, 105, 46, 45, 114, 101, 102, 106, 97, 115, 104, 115, 55, 106, 103, 104, 48, 63, 123, 117, 105, 59, 113, 97, 121, 6, 3, 13, 17, 64, 27, 20, 25, 79, 78, 9, 12, 7, 0, 1, 54, 18, 30, 10, 21, 7, 17, 47, 28, 31, 51, 66, 66, 41, 5, 17, 25, 37, 42, 44, 103, 58, 55, 56, 109, 38, 34, 52, 32, 36, 38, 55, 32, 41, 123, 57, 63, 42, 58, 46, 125, 32, 54, 60, 62, 55, 51, 61, 59, 205, 139, 220, 193, 203, 143, 199, 200, 210, 215, 128, 210, 197, 198, 202, 158, 154, 210, 213, 216, 217, 218, 146, 201, 202, 199, 152, 223, 217, 217, 209, 156, 216, 206, 206, 220, 221, 202, 200, 183, 162, 174, 173, 237, 231, 229, 169, 236, 247, 250, 255, 252, 182, 243, 253, 255, 253, 225, 241, 229, 249, 229, 237, 181, 129, 142, 145, 201, 128, 128, 152, 205, 141, 141, 192, 149, 142, 142, 151, 197, 153, 148, 149, 137, 139, 139, 153, 143, 219, 159, 145, 147, 216, 131, 140, 129, 154, 170, 175, 172, 189, 135, 169, 181, 134, 241, 159, 165, 175, 166, 168, 170, 189, 132, 187, 182, 176, 185, 181, 175, 191, 183, 185, 176, 186, 184, 179, 138, 79, 89, 90, 70, 92, 100, 73, 84, 81, 3, 65, 79, 66, 7, 77, 75, 94, 94, 64, 92, 77, 108, 75, 84, 70, 80, 88, 17, 89, 81, 82, 21, 126, 99, 109, 41, 104, 96, 126, 104, 107, 100, 110, 33, 109, 98, 125, 118, 58, 122, 118, 125, 62, 108, 121, 126, 125, 125, 116, 112, 100, 110, 52, 124, 4, 15, 13, 17, 11, 28, 76, 2, 4, 67, 37, 25, 7, 10, 20, 9, 31, 63, 25, 13, 31, 29, 29, 14, 23, 76, 122, 123, 33, 31, 29, 25, 47, 107, 60, 33, 43, 54, 108, 44, 48, 38, 96, 46, 32, 33, 104, 101, 9, 10, 20, 121, 13, 58, 46, 43, 55, 33, 112, 53, 57, 50, 39, 117, 196, 196, 220, 137, 205, 199, 201, 206, 201, 131, 208, 192, 212, 194, 202, 209, 154, 148, 152, 218, 214, 214, 208, 217, 146, 223, 217, 223, 221, 196, 148, 220, 228, 171, 252, 225, 231, 252, 172, 233, 227, 247, 225, 227, 231, 244, 225, 171, 186, 206, 235, 252, 190, 189, 207, 234, 251, 231, 243, 249, 182, 252, 241, 236, 153, 203, 167, 167, 206, 142, 139, 140, 139, 141, 194, 193, 135, 129, 144, 128, 136, 140, 153, 139, 154, 140, 210, 144, 151, 128, 131, 144, 145, 146, 135, 219, 190, 179, 188, 228, 227, 171, 169, 172, 161, 183, 169, 183, 167, 179, 161, 183, 191, 183, 189, 184, 173, 186, 184, 253, 189, 189, 188, 184, 184, 178, 238, 245, 17, 11, 70, 70, 89, 15, 67, 70, 114, 81, 73, 76, 71, 85, 93 };
            // One pass rewrites the whole array in place, so it must run exactly once. XOR undoes
            // itself, so a second pass would bring back the stored values.
            for (int index = 0; index < encryptedBytes.Length; index++)
            {
                // XOR with the position and the constant 170, then cast back to byte, so only the
                // low 8 bits of the index count. The mask repeats every 256 positions: index 2 and
                // index 258 both give 2 ^ 170 = 168.
                encryptedBytes[index] = (byte)(encryptedBytes[index] ^ index ^ 170);
            }
        }
    }
}
