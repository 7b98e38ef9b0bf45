/*
 * Keeps one byte array that the static constructor unmasks in place, and hands out strings from it
 * by index on demand. Each GetStringN getter first looks at DecodedCache slot N. On a miss it
 * calls Decode with a fixed offset and byte count, which turns that slice into UTF-8 text, stores
 * it in slot N and returns it. The runtime runs the static constructor before any static member is
 * used, so every getter reads bytes that are already unmasked. The slices sit back to back, each
 * one starting where the previous one ends, and slot N is written only through GetStringN's call.
 */
using System.Runtime.InteropServices;

namespace Strings
{
    /// <summary>
    /// The attribute only records layout and character-set metadata for the class; no member shown
    /// here reads it, and removing it would not change how strings are produced.
    /// </summary>
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    internal class StringTable
    {
        /// <summary>
        /// Holds masked bytes when it is first assigned, and the loop in the static constructor
        /// then overwrites them in place. After that, every Decode call reads plain UTF-8 from this
        /// array. The field is internal and writable, so code in the same assembly that changes it
        /// alters what later cache misses return, while strings already cached stay as they were.
        /// </summary>
        internal static byte[] EncodedData;

        /// <summary>
        /// Holds one slot per getter, 167 in all, with indexes 0 to 166. A null slot means that
        /// entry has not been decoded yet. Once a slot is filled, nothing here clears it, so each
        /// slice is normally converted only once per process.
        /// </summary>
        internal static string[] DecodedCache;

        /// <summary>
        /// Turns count bytes that start at offset into a string, stores it in slot index and
        /// returns it. Encoding.GetString throws ArgumentOutOfRangeException when offset plus count
        /// runs past the end of the array. If a slice cuts a multi-byte UTF-8 sequence, the cut
        /// part comes out as replacement characters. Offsets and counts must therefore stay in step
        /// with the byte layout.
        /// </summary>
        private static string Decode(int index, int offset, int count)
        {
            // Reads the bytes after they have been unmasked. The count is in bytes, not
            // characters, so the resulting string can be shorter than count when a character takes
            // several bytes.
            string value = System.Text.Encoding.UTF8.GetString(StringTable.EncodedData, offset, count);
            // Writing the slot before returning lets the next call with the same index skip
            // decoding. When two threads miss at the same time, both decode the same bytes and
            // both write equal strings, and the later write replaces the earlier one.
            StringTable.DecodedCache[index] = value;
            return value;
        }

        /// <summary>
        /// Runs once, before the first access to any static member of the class. Filling the cache
        /// and unmasking the array both finish before any getter can read them.
        /// </summary>
        static StringTable()
        {
            // The length must be the highest getter index plus one. A getter numbered 167 or
            // higher would throw IndexOutOfRangeException at its cache lookup.
            DecodedCache = new string[167];
            // The literal holds bytes in masked form, not as text. A byte edited here has to be
            // written in masked form for its exact position, because the loop below transforms
            // every position.
            EncodedData = new byte[]
            {
            194, 223, 220, 217, 221, 149, 131, 130, 195, 208, 201, 
            213, 210, 194, 199, 205, 148, 216, 215, 212, 145, 204, 
            211, 219, 198, 196, 209, 195, 211, 152, 199, 196, 230, 
            166, 250, 236, 237, 224, 250, 232, 240, 250, 173, 242, 
            242, 242, 224, 236, 245, 180, 240, 237, 234, 239, 239, 
            167, 189, 188, 241, 226, 255, 227, 224, 240, 137, 131, 
            198, 138, 129, 130, 195, 158, 141, 133, 148, 150, 135, 
            149, 129, 202, 137, 138, 148, 212, 154, 154, 144, 152, 
            134, 150, 148, 220, 146, 150, 128, 148, 168, 170, 187, 
            172, 227, 189, 169, 174, 173, 181, 165, 179, 191, 232, 
            133, 150, 247, 136, 137, 149, 243, 141, 153, 158, 157, 
            133, 149, 131, 143, 250, 135, 129, 127, 111, 97, 102, 
            111, 124, 1, 126, 115, 111, 13, 101, 99, 107, 97, 113, 
            127, 127, 21, 125, 127, 107, 125, 127, 115, 96, 117, 28, 
            100, 114, 119, 122, 92, 78, 90, 80, 79, 92, 95, 92, 67, 
            80, 68, 69, 110, 115, 112, 117, 105, 33, 55, 54, 127, 
            108, 117, 105, 102, 118, 115, 121, 56, 116, 123, 120, 69, 
            10, 24, 0, 65, 28, 29, 1, 17, 23, 21, 5, 15, 8, 73, 9, 
            19, 24, 29, 23, 13, 26, 83, 28, 17, 7, 25, 7, 23, 3, 17, 
            90, 34, 63, 60, 57, 61, 117, 99, 98, 35, 48, 41, 53, 50, 
            34, 39, 45, 116, 56, 55, 52, 113, 62, 44, 52, 125, 32, 
            33, 61, 50, 50, 56, 48, 222, 206, 204, 132, 194, 198, 
            207, 200, 204, 208, 197, 142, 199, 196, 208, 204, 204, 
            218, 204, 220, 145, 254, 239, 157, 225, 226, 252, 145, 
            228, 210, 215, 218, 252, 238, 250, 240, 174, 220, 248, 
            248, 230, 234, 239, 192, 213, 167, 215, 212, 214, 187, 
            220, 252, 242, 250, 232, 248, 246, 179, 212, 240, 226, 
            246, 246, 244, 153, 142, 200, 187, 139, 140, 131, 155, 
            135, 145, 153, 160, 181, 199, 183, 180, 182, 219, 170, 
            156, 157, 144, 138, 152, 128, 138, 208, 215, 214, 165, 
            145, 133, 171, 162, 186, 233, 157, 187, 185, 169, 171, 
            172, 147, 144, 138, 231, 151, 160, 168, 173, 189, 171, 
            254, 187, 189, 169, 179, 177, 177, 162, 179, 247, 166, 
            176, 73, 68, 94, 76, 92, 86, 12, 239, 149, 3, 82, 68, 
            86, 70, 77, 87, 26, 249, 143, 25, 76, 94, 82, 78, 93, 
            94, 71, 80, 68, 82, 20, 71, 111, 104, 103, 127, 107, 125, 
            117, 75, 107, 109, 100, 33, 98, 98, 104, 96, 110, 126, 
            124, 53, 62, 115, 115, 110, 102, 51, 113, 127, 114, 55, 
            113, 123, 9, 25, 17, 25, 26, 10, 8, 77, 49, 50, 44, 65, 
            53, 2, 22, 19, 31, 9, 88, 29, 31, 11, 29, 31, 19, 0, 21, 
            2, 86, 24, 26, 85, 43, 107, 44, 32, 61, 36, 108, 44, 44, 
            39, 96, 50, 35, 41, 32, 101, 46, 51, 61, 52, 126, 43, 51, 
            125, 38, 59, 53, 113, 23, 4, 116, 39, 207, 200, 199, 223, 
            203, 221, 213, 141, 206, 194, 194, 206, 212, 198, 208, 
            202, 200, 194, 152, 91, 62, 43, 156, 252, 225, 147, 249, 
            229, 150, 227, 241, 246, 194, 187, 166, 185, 160, 191, 
            162, 201, 231, 239, 229, 245, 227, 227, 169, 193, 251, 
            239, 249, 251, 255, 236, 249, 220, 193, 192, 193, 221, 
            187, 238, 237, 236, 147, 166, 165, 141, 138, 194, 164, 
            165, 143, 142, 147, 146, 163, 145, 141, 129, 159, 149, 
            155, 156, 184, 150, 144, 152, 210, 136, 208, 162, 153, 
            130, 134, 150, 175, 155, 169, 189, 166, 239, 241, 237, 
            238, 227, 131, 160, 181, 162, 148, 164, 174, 179, 248, 
            228, 254, 243, 252, 145, 183, 189, 183, 165, 190, 247, 
            233, 245, 6, 11, 123, 65, 79, 29, 25, 27, 2, 30, 0, 13, 
            6, 102, 64, 65, 95, 95, 109, 77, 93, 31, 1, 29, 126, 92, 
            87, 66, 121, 69, 93, 82, 99, 101, 105, 101, 89, 96, 126, 
            102, 107, 109, 103, 83, 99, 97, 97, 119, 127, 117, 123, 
            124, 76, 122, 127, 114, 100, 118, 98, 116, 114, 69, 113, 
            101, 5, 25, 28, 26, 13, 7, 9, 14, 9, 19, 15, 8, 8, 19, 
            23, 38, 27, 8, 29, 10, 29, 30, 15, 24, 17, 18, 3, 20, 88, 
            29, 7, 26, 36, 8, 41, 58, 43, 111, 108, 44, 46, 49, 37, 
            32, 34, 62, 100, 32, 34, 50, 43, 45, 45, 113, 31, 60, 33, 
            54, 112, 62, 38, 50, 58, 48, 206, 139, 202, 208, 142, 
            219, 201, 206, 202, 205, 201, 194, 207, 198, 202, 133, 
            220, 212, 202, 153, 221, 202, 207, 201, 221, 222, 213, 
            195, 213, 214, 199, 208, 164, 225, 251, 230, 224, 175, 
            229, 254, 162, 230, 237, 241, 242, 254, 170, 165, 232, 
            254, 247, 233, 251, 241, 249, 249, 188, 189, 228, 252, 
            230, 212, 251, 229, 147, 203, 135, 143, 206, 207, 136, 
            130, 135, 144, 192, 143, 137, 147, 196, 136, 155, 143, 
            155, 145, 222, 139, 148, 152, 210, 156, 130, 152, 145, 
            158, 154, 148, 166, 235, 224, 154, 134, 142, 225, 255, 
            247, 245, 224, 165, 175, 161, 162, 160, 168, 168, 241, 
            247, 155, 169, 181, 185, 183, 189, 179, 180, 246, 177, 
            189, 185, 79, 11, 8, 1, 96, 31, 12, 79, 91, 87, 69, 82, 
            15, 7, 119, 109, 123, 22, 10, 12, 8, 31, 16, 29, 64, 86, 
            86, 84, 68, 82, 90, 86, 111, 111, 40, 96, 96, 47, 124, 97, 
            99, 96, 101, 45, 38, 119, 118, 96, 105, 126, 106, 111, 
            123, 123, 60, 124, 97, 51, 48, 57, 100, 114, 117, 113, 
            71, 4, 6, 5, 23, 70, 36, 12, 17, 11, 9, 15, 1, 71, 39, 
            10, 10, 2, 17, 23, 25, 95, 53, 19, 27, 7, 25, 16, 26, 87, 
            53, 27, 43, 39, 49, 58, 39, 60, 4, 40, 35, 39, 37, 51, 
            102, 6, 42, 36, 54, 34, 43, 48, 45, 18, 57, 41, 51, 55, 
            49, 37, 55, 119, 21, 59, 203, 199, 209, 218, 199, 220, 
            254, 200, 196, 198, 210, 196, 200, 196, 193, 133, 249, 
            212, 213, 201, 223, 205, 213, 206, 221, 221, 224, 195, 
            211, 154, 230, 208, 250, 234, 225, 251, 222, 224, 255, 
            249, 175, 209, 229, 241, 231, 238, 246, 213, 245, 232, 
            236, 180, 204, 250, 255, 242, 228, 246, 226, 232, 198, 
            248, 231, 225, 199, 189, 137, 133, 135, 139, 141, 153, 
            139, 140, 142, 204, 147, 137, 138, 132, 151, 158, 156, 
            215, 148, 140, 147, 147, 177, 155, 149, 146, 157, 135, 
            155, 156, 164, 191, 242, 233, 228, 225, 166, 190, 173, 
            173, 133, 183, 175, 163, 161, 171, 185, 190, 157, 183, 
            170, 173, 165, 142, 183, 162, 165, 180, 184, 180, 177, 
            245, 23, 11, 4, 9, 122, 70, 65, 72, 119, 87, 67, 1, 27, 
            7, 8, 5, 118, 94, 78, 92, 82, 31, 1, 29, 30, 19, 115, 80, 
            66, 82, 83, 90, 120, 114, 40, 52, 46, 35, 44, 64, 103, 
            112, 115, 96, 97, 98, 36, 56, 58, 55, 56, 81, 127, 108, 
            116, 61, 47, 51, 81, 66, 59, 68, 69, 89, 71, 46, 62, 32, 
            42, 42, 34, 46, 39, 78, 44, 46, 33, 74, 50, 84, 31, 13, 
            17, 29, 27, 17, 31, 24, 92, 25, 3, 30, 24, 27, 17, 3, 35, 
            47, 45, 39, 45, 42, 98, 33, 45, 36, 74, 26, 63, 62, 61, 
            60, 119, 22, 21, 116, 58, 59, 124, 21, 26, 105, 61, 60, 
            108, 36, 39, 8, 138, 238, 198, 221, 220, 214, 140, 141, 
            203, 208, 128, 204, 207, 212, 215, 204, 212, 220, 152, 
            145, 216, 208, 201, 211, 214, 147, 153, 159, 150, 192, 
            213, 198, 170, 234, 228, 253, 235, 253, 233, 233, 172, 
            204, 240, 224, 225, 226, 164, 191, 233, 247, 247, 237, 
            190, 240, 250, 251, 225, 246, 228, 177, 166, 239, 204, 
            185, 202, 173, 129, 133, 139, 166, 136, 205, 223, 195, 
            204, 193, 182, 134, 131, 128, 179, 159, 216, 196, 222, 
            211, 220, 174, 158, 156, 132, 209, 203, 215, 216, 213, 
            133, 173, 174, 186, 171, 187, 236, 240, 226, 234, 147, 
            164, 176, 162, 182, 172, 174, 162, 248, 228, 254, 243, 
            252, 158, 189, 183, 181, 241, 235, 247, 248, 245, 105, 
            68, 69, 89, 65, 65, 73, 67, 86, 3, 29, 1, 10, 7, 115, 77, 
            95, 73, 93, 25, 3, 31, 16, 29, 96, 86, 83, 94, 64, 82, 70, 
            84, 104, 98, 100, 96, 122, 118, 44, 48, 34, 84, 111, 115, 
            109, 87, 118, 106, 125, 105, 125, 106, 109, 76, 104, 124, 
            117, 118, 48, 44, 54, 59, 52, 81, 5, 5, 13, 73, 83, 79, 
            64, 77, 54, 12, 20, 0, 10, 71, 89, 69, 86, 91, 62, 11, 
            31, 28, 8, 20, 29, 29, 80, 76, 86, 52, 27, 24, 58, 39, 45, 
            61, 43, 43, 108, 26, 43, 55, 40, 97, 17, 38, 54, 43, 51, 
            53, 63, 42, 14, 62, 46, 41, 59, 50, 60, 113, 4, 50, 55, 
            58, 220, 206, 218, 208, 228, 224, 238, 128, 230, 151, 66, 
            33, 0, 128, 134, 135, 152, 149, 150, 230, 236, 218, 218, 
            200, 193, 218, 222, 214, 150, 199, 213, 193, 226, 171, 
            231, 252, 250, 252, 229, 233, 231, 163, 244, 233, 227, 
            167, 235, 240, 238, 235, 237, 237, 190, 249, 243, 241, 
            246, 246, 226, 171, 182, 217, 251, 181, 133, 158, 156, 
            153, 155, 155, 204, 139, 141, 143, 132, 132, 148, 199, 
            147, 132, 137, 219, 155, 145, 145, 140, 153, 147, 220, 
            167, 152, 148, 214, 152, 129, 129, 186, 190, 188, 233, 
            168, 160, 160, 169, 167, 177, 224, 172, 179, 180, 176, 
            229, 184, 190, 248, 184, 254, 185, 169, 177, 190, 243, 
            160, 176, 162, 191, 244, 253, 76, 68, 90, 9, 75, 87, 77, 
            64, 82, 79, 69, 1, 98, 29, 120, 119, 95, 88, 87, 79, 91, 
            77, 89, 89, 27, 29, 100, 89, 83, 23, 91, 64, 126, 123, 
            125, 125, 46, 105, 99, 97, 102, 102, 114, 33, 118, 102, 
            112, 109, 58, 114, 107, 57, 112, 112, 104, 61, 100, 114, 
            124, 120, 114, 57, 64, 125, 15, 75, 12, 27, 7, 25, 9, 77, 
            66, 10, 19, 65, 8, 8, 16, 69, 27, 13, 25, 16, 18, 30, 30, 
            17, 23, 93, 36, 25, 19, 87, 27, 0, 62, 59, 61, 61, 110, 
            41, 35, 33, 38, 38, 50, 97, 47, 52, 100, 44, 52, 40, 49, 
            61, 59, 127, 40, 53, 55, 115, 54, 62, 58, 51, 49, 39, 138, 
            223, 192, 200, 218, 143, 196, 194, 206, 199, 211, 129, 
            210, 207, 193, 133, 213, 201, 209, 222, 215, 209, 221, 
            209, 146, 215, 209, 197, 215, 213, 213, 198, 239, 165, 
            168, 219, 235, 236, 227, 251, 231, 241, 229, 229, 166, 
            227, 229, 241, 251, 187, 245, 236, 237, 235, 188, 255, 
            247, 179, 231, 227, 255, 227, 224, 240, 132, 203, 155, 
            134, 131, 138, 155, 133, 135, 145, 133, 193, 131, 139, 
            151, 128, 218, 136, 151, 217, 138, 151, 153, 221, 151, 
            133, 153, 149, 147, 153, 151, 144, 234, 162, 187, 233, 
            160, 170, 186, 168, 176, 227, 173, 174, 162, 174, 162, 
            172, 191, 191, 246, 154, 177, 170, 176, 185, 242, 189, 
            191, 165, 246, 177, 189, 187, 78, 11, 73, 9, 72, 93, 73, 
            72, 2, 77, 65, 76, 67, 7, 66, 74, 72, 27, 123, 118, 112, 
            111, 110, 115, 115, 102, 104, 127, 99, 123, 119, 122, 
            68, 66, 70, 45, 77, 64, 66, 66, 87, 87, 36, 66, 73, 74, 
            52, 70, 85, 86, 41, 90, 81, 82, 46, 94, 93, 94, 35, 82, 
            89, 90, 32, 86, 37, 38, 93, 42, 33, 34, 90, 46, 45, 46, 
            87, 34, 41, 42, 92, 38, 53, 54, 65, 58, 49, 50, 190, 
            196, 49, 60, 61, 179, 196, 52, 59, 56, 136, 248, 4, 25, 
            26, 127, 0, 29, 22, 114, 12, 17, 18, 117, 8, 21, 14, 104, 
            20, 9, 10, 107, 16, 13, 6, 102, 28, 1, 2, 97, 24, 5, 254, 
            156, 228, 249, 250, 151, 224, 253, 246, 154, 236, 241, 
            242, 101, 29, 233, 234, 239, 122, 11, 242, 239, 232, 127, 
            1, 240, 209, 223, 213, 210, 216, 217, 239, 239, 168, 235, 
            247, 175, 248, 229, 231, 163, 245, 242, 227, 245, 170, 
            209, 242, 254, 184, 234, 251, 237, 234, 248, 224, 179, 
            226, 244, 229, 231, 251, 251, 153, 142, 200, 128, 157, 
            207, 152, 130, 141, 195, 140, 128, 148, 128, 129, 197, 
            210, 219, 154, 128, 138, 154, 143, 212, 220, 167, 152, 
            148, 214, 132, 145, 135, 188, 174, 186, 233, 188, 170, 
            191, 189, 173, 173, 179, 164, 230, 174, 183, 229, 174, 
            180, 183, 249, 178, 190, 174, 186, 183, 253
            };
            // Walks the whole array once, in ascending order, before any slice is read. Nothing
            // else writes to EncodedData afterwards.
            for (int i = 0; i < StringTable.EncodedData.Length; i++)
            {
                // XORs each byte with its own position and with 170, and the cast back to byte
                // keeps only the low eight bits. For example, position 3 gets the mask 3 ^ 170 =
                // 169. Position 259 gets 259 ^ 170 = 425, whose low byte is also 169, so positions
                // 256 apart share a mask. XOR undoes itself, so a stored byte is produced by
                // applying the same formula to the plain byte at its final position. Inserting or
                // removing a byte shifts every later position and changes all later masks.
                StringTable.EncodedData[i] = (byte)((int)StringTable.EncodedData[i] ^ i ^ 170);
            }
        }

        /// <summary>
        /// Slice 0 covers bytes 0 to 49, the first 50 bytes of the table. Like every getter here,
        /// it returns the cached string when slot 0 is filled, and otherwise decodes the slice and
        /// fills the slot.
        /// </summary>
        public static string GetString0()
        {
            return StringTable.DecodedCache[0] ?? StringTable.Decode(0, 0, 50);
        }

        /// <summary>
        /// Covers bytes 50 to 109, starting exactly where slice 0 ends. Changing the count of slice
        /// 0 would require moving this offset and every later one by the same amount.
        /// </summary>
        public static string GetString1()
        {
            return StringTable.DecodedCache[1] ?? StringTable.Decode(1, 50, 60);
        }

        public static string GetString2()
        {
            // 110 plus 22 gives 132, the offset where GetString3 starts, so these slices cover the
            // array with no gaps and no overlap.
            return StringTable.DecodedCache[2] ?? StringTable.Decode(2, 110, 22);
        }

        public static string GetString3()
        {
            // Covers 32 bytes, 132 to 163. The next slice begins at 164.
            return StringTable.DecodedCache[3] ?? StringTable.Decode(3, 132, 32);
        }

        public static string GetString4()
        {
            // Covers the four bytes 164 to 167. That is at most four characters, and fewer if any
            // character needs more than one UTF-8 byte.
            return StringTable.DecodedCache[4] ?? StringTable.Decode(4, 164, 4);
        }

        public static string GetString5()
        {
            // Another four-byte slice, 168 to 171. Slices 4 and 5 are adjacent and have the same
            // length.
            return StringTable.DecodedCache[5] ?? StringTable.Decode(5, 168, 4);
        }

        public static string GetString6()
        {
            // Covers 52 bytes, 172 to 223.
            return StringTable.DecodedCache[6] ?? StringTable.Decode(6, 172, 52);
        }

        public static string GetString7()
        {
            // Starts at 224, right after slice 6 ends (172 plus 52), and runs 53 bytes to 276.
            return StringTable.DecodedCache[7] ?? StringTable.Decode(7, 224, 53);
        }

        public static string GetString8()
        {
            return StringTable.DecodedCache[8] ?? StringTable.Decode(8, 277, 22);
        }

        public static string GetString9()
        {
            // Covers 32 bytes, 299 to 330. The following slice starts at 331.
            return StringTable.DecodedCache[9] ?? StringTable.Decode(9, 299, 32);
        }

        public static string GetString10()
        {
            return StringTable.DecodedCache[10] ?? StringTable.Decode(10, 331, 31);
        }

        public static string GetString11()
        {
            // Covers 61 bytes, 362 to 422.
            return StringTable.DecodedCache[11] ?? StringTable.Decode(11, 362, 61);
        }

        public static string GetString12()
        {
            // Covers 107 bytes, 423 to 529. Only slice 129 is longer.
            return StringTable.DecodedCache[12] ?? StringTable.Decode(12, 423, 107);
        }

        public static string GetString13()
        {
            return StringTable.DecodedCache[13] ?? StringTable.Decode(13, 530, 15);
        }

        public static string GetString14()
        {
            // Covers five bytes, 545 to 549, just before the one-byte slice at 550.
            return StringTable.DecodedCache[14] ?? StringTable.Decode(14, 545, 5);
        }

        public static string GetString15()
        {
            // A single byte at 550 gives exactly one character. A byte below 128 decodes to
            // itself; a lone byte above 127 becomes the replacement character.
            return StringTable.DecodedCache[15] ?? StringTable.Decode(15, 550, 1);
        }

        public static string GetString16()
        {
            // Has a count of zero, so Encoding.GetString reads no bytes and returns an empty
            // string. Offset 551 is also where slice 17 begins. The result is not null, so it is
            // cached, and later calls return it from slot 16.
            return StringTable.DecodedCache[16] ?? StringTable.Decode(16, 551, 0);
        }

        public static string GetString17()
        {
            // Covers 16 bytes from 551 to 566. It starts at the same offset as the empty slice 16,
            // but the two do not overlap because slice 16 is zero bytes long.
            return StringTable.DecodedCache[17] ?? StringTable.Decode(17, 551, 16);
        }

        public static string GetString18()
        {
            return StringTable.DecodedCache[18] ?? StringTable.Decode(18, 567, 6);
        }

        public static string GetString19()
        {
            return StringTable.DecodedCache[19] ?? StringTable.Decode(19, 573, 15);
        }

        public static string GetString20()
        {
            return StringTable.DecodedCache[20] ?? StringTable.Decode(20, 588, 12);
        }

        public static string GetString21()
        {
            // Covers three bytes, 600 to 602.
            return StringTable.DecodedCache[21] ?? StringTable.Decode(21, 600, 3);
        }

        public static string GetString22()
        {
            return StringTable.DecodedCache[22] ?? StringTable.Decode(22, 603, 13);
        }

        public static string GetString23()
        {
            return StringTable.DecodedCache[23] ?? StringTable.Decode(23, 616, 13);
        }

        public static string GetString24()
        {
            return StringTable.DecodedCache[24] ?? StringTable.Decode(24, 629, 11);
        }

        public static string GetString25()
        {
            return StringTable.DecodedCache[25] ?? StringTable.Decode(25, 640, 11);
        }

        public static string GetString26()
        {
            return StringTable.DecodedCache[26] ?? StringTable.Decode(26, 651, 13);
        }

        public static string GetString27()
        {
            // Covers four bytes, 664 to 667, between two slices of 13 and 8 bytes.
            return StringTable.DecodedCache[27] ?? StringTable.Decode(27, 664, 4);
        }

        public static string GetString28()
        {
            return StringTable.DecodedCache[28] ?? StringTable.Decode(28, 668, 8);
        }

        public static string GetString29()
        {
            return StringTable.DecodedCache[29] ?? StringTable.Decode(29, 676, 7);
        }

        public static string GetString30()
        {
            return StringTable.DecodedCache[30] ?? StringTable.Decode(30, 683, 9);
        }

        public static string GetString31()
        {
            // Covers nine bytes, 692 to 700, the same length as slice 30 just before it.
            return StringTable.DecodedCache[31] ?? StringTable.Decode(31, 692, 9);
        }

        public static string GetString32()
        {
            return StringTable.DecodedCache[32] ?? StringTable.Decode(32, 701, 7);
        }

        public static string GetString33()
        {
            return StringTable.DecodedCache[33] ?? StringTable.Decode(33, 708, 11);
        }

        public static string GetString34()
        {
            return StringTable.DecodedCache[34] ?? StringTable.Decode(34, 719, 5);
        }

        public static string GetString35()
        {
            // Covers four bytes, 724 to 727.
            return StringTable.DecodedCache[35] ?? StringTable.Decode(35, 724, 4);
        }

        public static string GetString36()
        {
            return StringTable.DecodedCache[36] ?? StringTable.Decode(36, 728, 9);
        }

        public static string GetString37()
        {
            return StringTable.DecodedCache[37] ?? StringTable.Decode(37, 737, 5);
        }

        public static string GetString38()
        {
            return StringTable.DecodedCache[38] ?? StringTable.Decode(38, 742, 16);
        }

        public static string GetString39()
        {
            return StringTable.DecodedCache[39] ?? StringTable.Decode(39, 758, 4);
        }

        public static string GetString40()
        {
            // Covers eleven bytes, 762 to 772.
            return StringTable.DecodedCache[40] ?? StringTable.Decode(40, 762, 11);
        }

        public static string GetString41()
        {
            return StringTable.DecodedCache[41] ?? StringTable.Decode(41, 773, 10);
        }

        public static string GetString42()
        {
            return StringTable.DecodedCache[42] ?? StringTable.Decode(42, 783, 5);
        }

        public static string GetString43()
        {
            return StringTable.DecodedCache[43] ?? StringTable.Decode(43, 788, 8);
        }

        public static string GetString44()
        {
            // Covers 19 bytes, 796 to 814.
            return StringTable.DecodedCache[44] ?? StringTable.Decode(44, 796, 19);
        }

        public static string GetString45()
        {
            return StringTable.DecodedCache[45] ?? StringTable.Decode(45, 815, 10);
        }

        public static string GetString46()
        {
            return StringTable.DecodedCache[46] ?? StringTable.Decode(46, 825, 4);
        }

        public static string GetString47()
        {
            return StringTable.DecodedCache[47] ?? StringTable.Decode(47, 829, 8);
        }

        public static string GetString48()
        {
            // Covers 47 bytes, 837 to 883, the longest slice between offsets 530 and 1556.
            return StringTable.DecodedCache[48] ?? StringTable.Decode(48, 837, 47);
        }

        public static string GetString49()
        {
            return StringTable.DecodedCache[49] ?? StringTable.Decode(49, 884, 8);
        }

        public static string GetString50()
        {
            return StringTable.DecodedCache[50] ?? StringTable.Decode(50, 892, 6);
        }

        public static string GetString51()
        {
            // Two bytes, 898 and 899. With slice 52 after it, these form a pair of two-byte
            // slices.
            return StringTable.DecodedCache[51] ?? StringTable.Decode(51, 898, 2);
        }

        public static string GetString52()
        {
            // Covers bytes 900 and 901. The next slice starts at 902.
            return StringTable.DecodedCache[52] ?? StringTable.Decode(52, 900, 2);
        }

        public static string GetString53()
        {
            return StringTable.DecodedCache[53] ?? StringTable.Decode(53, 902, 16);
        }

        public static string GetString54()
        {
            // Covers 21 bytes, 918 to 938.
            return StringTable.DecodedCache[54] ?? StringTable.Decode(54, 918, 21);
        }

        public static string GetString55()
        {
            return StringTable.DecodedCache[55] ?? StringTable.Decode(55, 939, 15);
        }

        public static string GetString56()
        {
            return StringTable.DecodedCache[56] ?? StringTable.Decode(56, 954, 12);
        }

        public static string GetString57()
        {
            return StringTable.DecodedCache[57] ?? StringTable.Decode(57, 966, 8);
        }

        public static string GetString58()
        {
            // Covers eight bytes, 974 to 981, the same length as slice 57 before it.
            return StringTable.DecodedCache[58] ?? StringTable.Decode(58, 974, 8);
        }

        public static string GetString59()
        {
            return StringTable.DecodedCache[59] ?? StringTable.Decode(59, 982, 16);
        }

        public static string GetString60()
        {
            return StringTable.DecodedCache[60] ?? StringTable.Decode(60, 998, 15);
        }

        public static string GetString61()
        {
            return StringTable.DecodedCache[61] ?? StringTable.Decode(61, 1013, 17);
        }

        public static string GetString62()
        {
            // Covers 20 bytes, 1030 to 1049.
            return StringTable.DecodedCache[62] ?? StringTable.Decode(62, 1030, 20);
        }

        public static string GetString63()
        {
            return StringTable.DecodedCache[63] ?? StringTable.Decode(63, 1050, 10);
        }

        public static string GetString64()
        {
            return StringTable.DecodedCache[64] ?? StringTable.Decode(64, 1060, 11);
        }

        public static string GetString65()
        {
            return StringTable.DecodedCache[65] ?? StringTable.Decode(65, 1071, 13);
        }

        public static string GetString66()
        {
            return StringTable.DecodedCache[66] ?? StringTable.Decode(66, 1084, 15);
        }

        public static string GetString67()
        {
            // A single byte at 1099, between a 15-byte slice and a 7-byte slice.
            return StringTable.DecodedCache[67] ?? StringTable.Decode(67, 1099, 1);
        }

        public static string GetString68()
        {
            return StringTable.DecodedCache[68] ?? StringTable.Decode(68, 1100, 7);
        }

        public static string GetString69()
        {
            return StringTable.DecodedCache[69] ?? StringTable.Decode(69, 1107, 5);
        }

        public static string GetString70()
        {
            return StringTable.DecodedCache[70] ?? StringTable.Decode(70, 1112, 10);
        }

        public static string GetString71()
        {
            // Covers the two bytes 1122 and 1123.
            return StringTable.DecodedCache[71] ?? StringTable.Decode(71, 1122, 2);
        }

        public static string GetString72()
        {
            return StringTable.DecodedCache[72] ?? StringTable.Decode(72, 1124, 6);
        }

        public static string GetString73()
        {
            return StringTable.DecodedCache[73] ?? StringTable.Decode(73, 1130, 13);
        }

        public static string GetString74()
        {
            return StringTable.DecodedCache[74] ?? StringTable.Decode(74, 1143, 11);
        }

        public static string GetString75()
        {
            return StringTable.DecodedCache[75] ?? StringTable.Decode(75, 1154, 12);
        }

        public static string GetString76()
        {
            // Covers ten bytes, 1166 to 1175.
            return StringTable.DecodedCache[76] ?? StringTable.Decode(76, 1166, 10);
        }

        public static string GetString77()
        {
            return StringTable.DecodedCache[77] ?? StringTable.Decode(77, 1176, 13);
        }

        public static string GetString78()
        {
            return StringTable.DecodedCache[78] ?? StringTable.Decode(78, 1189, 12);
        }

        public static string GetString79()
        {
            return StringTable.DecodedCache[79] ?? StringTable.Decode(79, 1201, 9);
        }

        public static string GetString80()
        {
            // Covers 22 bytes, 1210 to 1231.
            return StringTable.DecodedCache[80] ?? StringTable.Decode(80, 1210, 22);
        }

        public static string GetString81()
        {
            return StringTable.DecodedCache[81] ?? StringTable.Decode(81, 1232, 14);
        }

        public static string GetString82()
        {
            return StringTable.DecodedCache[82] ?? StringTable.Decode(82, 1246, 12);
        }

        public static string GetString83()
        {
            // Covers only byte 1258. Slice 84 takes the very next byte, 1259.
            return StringTable.DecodedCache[83] ?? StringTable.Decode(83, 1258, 1);
        }

        public static string GetString84()
        {
            // A one-byte slice at 1259. Because each slice stands alone, it decodes independently
            // of slice 83 even though the two bytes are adjacent.
            return StringTable.DecodedCache[84] ?? StringTable.Decode(84, 1259, 1);
        }

        public static string GetString85()
        {
            return StringTable.DecodedCache[85] ?? StringTable.Decode(85, 1260, 19);
        }

        public static string GetString86()
        {
            // Covers bytes 1279 and 1280.
            return StringTable.DecodedCache[86] ?? StringTable.Decode(86, 1279, 2);
        }

        public static string GetString87()
        {
            return StringTable.DecodedCache[87] ?? StringTable.Decode(87, 1281, 6);
        }

        public static string GetString88()
        {
            // Covers 19 bytes, 1287 to 1305, matching slice 85 in length.
            return StringTable.DecodedCache[88] ?? StringTable.Decode(88, 1287, 19);
        }

        public static string GetString89()
        {
            return StringTable.DecodedCache[89] ?? StringTable.Decode(89, 1306, 2);
        }

        public static string GetString90()
        {
            return StringTable.DecodedCache[90] ?? StringTable.Decode(90, 1308, 13);
        }

        public static string GetString91()
        {
            // A one-byte slice at 1321. Slices 93 and 96 are also single bytes, at 1327 and 1342.
            return StringTable.DecodedCache[91] ?? StringTable.Decode(91, 1321, 1);
        }

        public static string GetString92()
        {
            return StringTable.DecodedCache[92] ?? StringTable.Decode(92, 1322, 5);
        }

        public static string GetString93()
        {
            return StringTable.DecodedCache[93] ?? StringTable.Decode(93, 1327, 1);
        }

        public static string GetString94()
        {
            // Covers five bytes, 1328 to 1332, right after the single byte at 1327.
            return StringTable.DecodedCache[94] ?? StringTable.Decode(94, 1328, 5);
        }

        public static string GetString95()
        {
            return StringTable.DecodedCache[95] ?? StringTable.Decode(95, 1333, 9);
        }

        public static string GetString96()
        {
            return StringTable.DecodedCache[96] ?? StringTable.Decode(96, 1342, 1);
        }

        public static string GetString97()
        {
            // Covers two bytes, 1343 and 1344.
            return StringTable.DecodedCache[97] ?? StringTable.Decode(97, 1343, 2);
        }

        public static string GetString98()
        {
            return StringTable.DecodedCache[98] ?? StringTable.Decode(98, 1345, 9);
        }

        public static string GetString99()
        {
            return StringTable.DecodedCache[99] ?? StringTable.Decode(99, 1354, 11);
        }

        public static string GetString100()
        {
            return StringTable.DecodedCache[100] ?? StringTable.Decode(100, 1365, 9);
        }

        public static string GetString101()
        {
            return StringTable.DecodedCache[101] ?? StringTable.Decode(101, 1374, 11);
        }

        public static string GetString102()
        {
            // Covers one byte at 1385, between two eleven-byte slices.
            return StringTable.DecodedCache[102] ?? StringTable.Decode(102, 1385, 1);
        }

        public static string GetString103()
        {
            return StringTable.DecodedCache[103] ?? StringTable.Decode(103, 1386, 11);
        }

        public static string GetString104()
        {
            return StringTable.DecodedCache[104] ?? StringTable.Decode(104, 1397, 9);
        }

        public static string GetString105()
        {
            return StringTable.DecodedCache[105] ?? StringTable.Decode(105, 1406, 14);
        }

        public static string GetString106()
        {
            // Covers ten bytes, 1420 to 1429.
            return StringTable.DecodedCache[106] ?? StringTable.Decode(106, 1420, 10);
        }

        public static string GetString107()
        {
            // Covers 19 bytes, 1430 to 1448.
            return StringTable.DecodedCache[107] ?? StringTable.Decode(107, 1430, 19);
        }

        public static string GetString108()
        {
            return StringTable.DecodedCache[108] ?? StringTable.Decode(108, 1449, 12);
        }

        public static string GetString109()
        {
            return StringTable.DecodedCache[109] ?? StringTable.Decode(109, 1461, 8);
        }

        public static string GetString110()
        {
            return StringTable.DecodedCache[110] ?? StringTable.Decode(110, 1469, 9);
        }

        public static string GetString111()
        {
            return StringTable.DecodedCache[111] ?? StringTable.Decode(111, 1478, 10);
        }

        public static string GetString112()
        {
            return StringTable.DecodedCache[112] ?? StringTable.Decode(112, 1488, 13);
        }

        public static string GetString113()
        {
            // Covers 23 bytes, 1501 to 1523.
            return StringTable.DecodedCache[113] ?? StringTable.Decode(113, 1501, 23);
        }

        public static string GetString114()
        {
            return StringTable.DecodedCache[114] ?? StringTable.Decode(114, 1524, 16);
        }

        public static string GetString115()
        {
            return StringTable.DecodedCache[115] ?? StringTable.Decode(115, 1540, 4);
        }

        public static string GetString116()
        {
            // Covers two bytes, 1544 and 1545. Short slices of one to three bytes follow it up to
            // offset 1556.
            return StringTable.DecodedCache[116] ?? StringTable.Decode(116, 1544, 2);
        }

        public static string GetString117()
        {
            return StringTable.DecodedCache[117] ?? StringTable.Decode(117, 1546, 3);
        }

        public static string GetString118()
        {
            // One byte at 1549. Slice 119 takes byte 1550.
            return StringTable.DecodedCache[118] ?? StringTable.Decode(118, 1549, 1);
        }

        public static string GetString119()
        {
            return StringTable.DecodedCache[119] ?? StringTable.Decode(119, 1550, 1);
        }

        public static string GetString120()
        {
            // Covers bytes 1551 and 1552. Slice 121 continues with 1553 and 1554, and slice 122
            // with the single byte 1555.
            return StringTable.DecodedCache[120] ?? StringTable.Decode(120, 1551, 2);
        }

        public static string GetString121()
        {
            return StringTable.DecodedCache[121] ?? StringTable.Decode(121, 1553, 2);
        }

        public static string GetString122()
        {
            return StringTable.DecodedCache[122] ?? StringTable.Decode(122, 1555, 1);
        }

        public static string GetString123()
        {
            // Covers 41 bytes, 1556 to 1596. This is the first long slice after the run of short
            // ones.
            return StringTable.DecodedCache[123] ?? StringTable.Decode(123, 1556, 41);
        }

        public static string GetString124()
        {
            return StringTable.DecodedCache[124] ?? StringTable.Decode(124, 1597, 28);
        }

        public static string GetString125()
        {
            // Covers 65 bytes, 1625 to 1689.
            return StringTable.DecodedCache[125] ?? StringTable.Decode(125, 1625, 65);
        }

        public static string GetString126()
        {
            // Covers 36 bytes, 1690 to 1725.
            return StringTable.DecodedCache[126] ?? StringTable.Decode(126, 1690, 36);
        }

        public static string GetString127()
        {
            return StringTable.DecodedCache[127] ?? StringTable.Decode(127, 1726, 10);
        }

        public static string GetString128()
        {
            return StringTable.DecodedCache[128] ?? StringTable.Decode(128, 1736, 18);
        }

        public static string GetString129()
        {
            // Covers 153 bytes, 1754 to 1906, the longest slice in the table. It is decoded in one
            // call the first time and then served from slot 129.
            return StringTable.DecodedCache[129] ?? StringTable.Decode(129, 1754, 153);
        }

        public static string GetString130()
        {
            // Covers 31 bytes, 1907 to 1937.
            return StringTable.DecodedCache[130] ?? StringTable.Decode(130, 1907, 31);
        }

        public static string GetString131()
        {
            // Begins a run of four three-byte slices, 131 to 134, which together cover 1938 to
            // 1949.
            return StringTable.DecodedCache[131] ?? StringTable.Decode(131, 1938, 3);
        }

        public static string GetString132()
        {
            return StringTable.DecodedCache[132] ?? StringTable.Decode(132, 1941, 3);
        }

        public static string GetString133()
        {
            return StringTable.DecodedCache[133] ?? StringTable.Decode(133, 1944, 3);
        }

        public static string GetString134()
        {
            return StringTable.DecodedCache[134] ?? StringTable.Decode(134, 1947, 3);
        }

        public static string GetString135()
        {
            // Covers six bytes, 1950 to 1955. Slice 136 adds seven more, up to 1962.
            return StringTable.DecodedCache[135] ?? StringTable.Decode(135, 1950, 6);
        }

        public static string GetString136()
        {
            return StringTable.DecodedCache[136] ?? StringTable.Decode(136, 1956, 7);
        }

        public static string GetString137()
        {
            // Begins a run of ten four-byte slices, 137 to 146, covering 1963 to 2002. Slice N in
            // this run starts at 1963 plus 4 times (N minus 137), so slice 140 starts at 1975.
            return StringTable.DecodedCache[137] ?? StringTable.Decode(137, 1963, 4);
        }

        public static string GetString138()
        {
            return StringTable.DecodedCache[138] ?? StringTable.Decode(138, 1967, 4);
        }

        public static string GetString139()
        {
            return StringTable.DecodedCache[139] ?? StringTable.Decode(139, 1971, 4);
        }

        public static string GetString140()
        {
            return StringTable.DecodedCache[140] ?? StringTable.Decode(140, 1975, 4);
        }

        public static string GetString141()
        {
            return StringTable.DecodedCache[141] ?? StringTable.Decode(141, 1979, 4);
        }

        public static string GetString142()
        {
            // Covers 1983 to 1986. By the rule above, 1963 plus 4 times 5 gives 1983.
            return StringTable.DecodedCache[142] ?? StringTable.Decode(142, 1983, 4);
        }

        public static string GetString143()
        {
            return StringTable.DecodedCache[143] ?? StringTable.Decode(143, 1987, 4);
        }

        public static string GetString144()
        {
            return StringTable.DecodedCache[144] ?? StringTable.Decode(144, 1991, 4);
        }

        public static string GetString145()
        {
            return StringTable.DecodedCache[145] ?? StringTable.Decode(145, 1995, 4);
        }

        public static string GetString146()
        {
            // The last slice of the four-byte run, 1999 to 2002. Five-byte slices follow from
            // 2003.
            return StringTable.DecodedCache[146] ?? StringTable.Decode(146, 1999, 4);
        }

        public static string GetString147()
        {
            // Begins three five-byte slices, 147 to 149, covering 2003 to 2017.
            return StringTable.DecodedCache[147] ?? StringTable.Decode(147, 2003, 5);
        }

        public static string GetString148()
        {
            return StringTable.DecodedCache[148] ?? StringTable.Decode(148, 2008, 5);
        }

        public static string GetString149()
        {
            return StringTable.DecodedCache[149] ?? StringTable.Decode(149, 2013, 5);
        }

        public static string GetString150()
        {
            // Begins a second run of ten four-byte slices, 150 to 159, covering 2018 to 2057.
            // Slice 155 starts at 2018 plus 4 times 5, which is 2038.
            return StringTable.DecodedCache[150] ?? StringTable.Decode(150, 2018, 4);
        }

        public static string GetString151()
        {
            return StringTable.DecodedCache[151] ?? StringTable.Decode(151, 2022, 4);
        }

        public static string GetString152()
        {
            return StringTable.DecodedCache[152] ?? StringTable.Decode(152, 2026, 4);
        }

        public static string GetString153()
        {
            return StringTable.DecodedCache[153] ?? StringTable.Decode(153, 2030, 4);
        }

        public static string GetString154()
        {
            return StringTable.DecodedCache[154] ?? StringTable.Decode(154, 2034, 4);
        }

        public static string GetString155()
        {
            return StringTable.DecodedCache[155] ?? StringTable.Decode(155, 2038, 4);
        }

        public static string GetString156()
        {
            return StringTable.DecodedCache[156] ?? StringTable.Decode(156, 2042, 4);
        }

        public static string GetString157()
        {
            return StringTable.DecodedCache[157] ?? StringTable.Decode(157, 2046, 4);
        }

        public static string GetString158()
        {
            return StringTable.DecodedCache[158] ?? StringTable.Decode(158, 2050, 4);
        }

        public static string GetString159()
        {
            // Covers 2054 to 2057 and closes the second four-byte run.
            return StringTable.DecodedCache[159] ?? StringTable.Decode(159, 2054, 4);
        }

        public static string GetString160()
        {
            // Begins three more five-byte slices, 160 to 162, covering 2058 to 2072.
            return StringTable.DecodedCache[160] ?? StringTable.Decode(160, 2058, 5);
        }

        public static string GetString161()
        {
            return StringTable.DecodedCache[161] ?? StringTable.Decode(161, 2063, 5);
        }

        public static string GetString162()
        {
            return StringTable.DecodedCache[162] ?? StringTable.Decode(162, 2068, 5);
        }

        public static string GetString163()
        {
            // Covers 22 bytes, 2073 to 2094.
            return StringTable.DecodedCache[163] ?? StringTable.Decode(163, 2073, 22);
        }

        public static string GetString164()
        {
            // Covers 34 bytes, 2095 to 2128.
            return StringTable.DecodedCache[164] ?? StringTable.Decode(164, 2095, 34);
        }

        public static string GetString165()
        {
            // Covers eight bytes, 2129 to 2136.
            return StringTable.DecodedCache[165] ?? StringTable.Decode(165, 2129, 8);
        }

        public static string GetString166()
        {
            // The last slice, 33 bytes from 2137 to 2169. Nothing follows it. The array must hold
            // at least 2170 bytes, or this call throws ArgumentOutOfRangeException. Slot 166 is
            // the last index that the 167-slot cache allows.
            return StringTable.DecodedCache[166] ?? StringTable.Decode(166, 2137, 33);
        }
    }
}
