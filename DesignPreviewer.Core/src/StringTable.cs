/*
 * Holds a fixed set of UTF-8 strings packed end to end in one byte array, which the static
 * constructor transforms in place once before any member is used. Each numbered accessor first
 * checks its own slot in a parallel string cache. Only on the first call for that slot does it ask
 * Decode to turn a fixed byte range into a string and store it there. The accessors and Decode
 * share the two static arrays, so the positions written into each accessor must stay in step with
 * the bytes in the array and with the cache size. Nothing is decoded up front, and a string that
 * is never requested is never built.
 */
using System.Runtime.InteropServices;
using System.Text;
namespace DesignPreviewer.Core {
    /// <summary>
    /// The class declares only static fields, so there are no instance fields for this layout
    /// setting to arrange.
    /// </summary>
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    internal class StringTable {
        /// <summary>
        /// After the static constructor has run, this holds the transformed bytes that the
        /// accessors slice by offset and length. Offsets are byte positions, and entries sit back
        /// to back with no separators, so each range is defined only by the two numbers in its
        /// accessor. Because the field is internal and not readonly, other code in the assembly can
        /// replace or alter it, which would change every string not yet cached.
        /// </summary>
        internal static byte[] data;
        /// <summary>
        /// Holds one slot per accessor, 174 in all for String0 to String173. A null slot means that
        /// entry has not been decoded yet. Once filled, a slot is returned as is on every later
        /// call, so changes made to data after that point no longer reach it.
        /// </summary>
        internal static string[] cache;
        /// <summary>
        /// Reads length bytes starting at offset as UTF-8, writes the result into cache[index] and
        /// returns that same instance, so the first caller and every later caller get the identical
        /// string object. index must be below 174, and offset plus length must not pass the end of
        /// data; otherwise the array write or GetString throws. Byte sequences that are not valid
        /// UTF-8 come back as replacement characters under Encoding.UTF8 rather than raising an
        /// error. The length counts bytes, not characters, so a character that takes two or three
        /// bytes makes the string shorter than length.
        /// </summary>
        private static string Decode(int index, int offset, int length) {
            // GetString builds a new string on each call, so storing it in the cache is what keeps
            // a slot from being decoded again.
            string text = Encoding.UTF8.GetString(data, offset, length);
            // The slot is filled before the value is returned, so it stays filled even if the
            // caller discards the result. Two threads calling the same accessor for the first time
            // can both get here. Each writes a string with the same content, and whichever write
            // lands last stays in the slot.
            cache[index] = text;
            return text;
        }
        /// <summary>
        /// The first entry starts at byte 0 and spans 53 bytes, positions 0 to 52. The ?? operator
        /// calls Decode only while the slot is still null, so in single-threaded use each slot is
        /// decoded at most once.
        /// </summary>
        public static string String0() {
            return cache[0] ?? Decode(0, 0, 53);
        }
        /// <summary>
        /// The offsets chain together. This entry starts at 53 because String0 covers 0 + 53 bytes,
        /// and it ends at 65, so String2 begins at 53 + 13 = 66. Changing any length means shifting
        /// the offset of every later accessor by the same amount, along with the bytes in the
        /// array.
        /// </summary>
        public static string String1() {
            return cache[1] ?? Decode(1, 53, 13);
        }
        public static string String2() {
            return cache[2] ?? Decode(2, 66, 10);
        }
        public static string String3() {
            return cache[3] ?? Decode(3, 76, 11);
        }
        public static string String4() {
            return cache[4] ?? Decode(4, 87, 9);
        }
        public static string String5() {
            return cache[5] ?? Decode(5, 96, 6);
        }
        /// <summary>
        /// This is a one-byte entry at position 102. A single byte decodes to exactly one
        /// character, either a character below 128 or a replacement character, so this accessor
        /// always returns a one-character string.
        /// </summary>
        public static string String6() {
            return cache[6] ?? Decode(6, 102, 1);
        }
        public static string String7() {
            return cache[7] ?? Decode(7, 103, 7);
        }
        public static string String8() {
            return cache[8] ?? Decode(8, 110, 6);
        }
        public static string String9() {
            return cache[9] ?? Decode(9, 116, 6);
        }
        public static string String10() {
            return cache[10] ?? Decode(10, 122, 13);
        }
        public static string String11() {
            return cache[11] ?? Decode(11, 135, 11);
        }
        public static string String12() {
            return cache[12] ?? Decode(12, 146, 6);
        }
        /// <summary>
        /// Each accessor writes its slot index twice, once in the cache read and once in the Decode
        /// call. The two must match. If they did not, the decoded value would land in another slot,
        /// and this accessor would find its own slot null and decode again on every call.
        /// </summary>
        public static string String13() {
            return cache[13] ?? Decode(13, 152, 5);
        }
        public static string String14() {
            return cache[14] ?? Decode(14, 157, 6);
        }
        public static string String15() {
            return cache[15] ?? Decode(15, 163, 9);
        }
        public static string String16() {
            return cache[16] ?? Decode(16, 172, 16);
        }
        public static string String17() {
            return cache[17] ?? Decode(17, 188, 10);
        }
        public static string String18() {
            return cache[18] ?? Decode(18, 198, 10);
        }
        public static string String19() {
            return cache[19] ?? Decode(19, 208, 7);
        }
        public static string String20() {
            return cache[20] ?? Decode(20, 215, 9);
        }
        public static string String21() {
            return cache[21] ?? Decode(21, 224, 6);
        }
        public static string String22() {
            return cache[22] ?? Decode(22, 230, 10);
        }
        public static string String23() {
            return cache[23] ?? Decode(23, 240, 7);
        }
        /// <summary>
        /// This entry spans 41 bytes, positions 247 through 287, so String25 begins at 247 + 41 =
        /// 288.
        /// </summary>
        public static string String24() {
            return cache[24] ?? Decode(24, 247, 41);
        }
        public static string String25() {
            return cache[25] ?? Decode(25, 288, 25);
        }
        public static string String26() {
            return cache[26] ?? Decode(26, 313, 29);
        }
        /// <summary>
        /// After the first call, the same cached instance comes back every time, so repeated calls
        /// return one reference. A new decode happens only if something sets the slot back to null.
        /// </summary>
        public static string String27() {
            return cache[27] ?? Decode(27, 342, 5);
        }
        public static string String28() {
            return cache[28] ?? Decode(28, 347, 7);
        }
        public static string String29() {
            return cache[29] ?? Decode(29, 354, 6);
        }
        public static string String30() {
            return cache[30] ?? Decode(30, 360, 5);
        }
        public static string String31() {
            return cache[31] ?? Decode(31, 365, 7);
        }
        public static string String32() {
            return cache[32] ?? Decode(32, 372, 10);
        }
        public static string String33() {
            return cache[33] ?? Decode(33, 382, 10);
        }
        public static string String34() {
            return cache[34] ?? Decode(34, 392, 15);
        }
        public static string String35() {
            return cache[35] ?? Decode(35, 407, 9);
        }
        public static string String36() {
            return cache[36] ?? Decode(36, 416, 7);
        }
        public static string String37() {
            return cache[37] ?? Decode(37, 423, 12);
        }
        public static string String38() {
            return cache[38] ?? Decode(38, 435, 10);
        }
        public static string String39() {
            return cache[39] ?? Decode(39, 445, 4);
        }
        public static string String40() {
            return cache[40] ?? Decode(40, 449, 4);
        }
        public static string String41() {
            return cache[41] ?? Decode(41, 453, 4);
        }
        public static string String42() {
            return cache[42] ?? Decode(42, 457, 5);
        }
        /// <summary>
        /// This entry spans 33 bytes, positions 462 to 494. Like every other entry, it is decoded
        /// only on demand, so the work of building it falls on the first call alone.
        /// </summary>
        public static string String43() {
            return cache[43] ?? Decode(43, 462, 33);
        }
        public static string String44() {
            return cache[44] ?? Decode(44, 495, 29);
        }
        public static string String45() {
            return cache[45] ?? Decode(45, 524, 22);
        }
        public static string String46() {
            return cache[46] ?? Decode(46, 546, 20);
        }
        public static string String47() {
            return cache[47] ?? Decode(47, 566, 11);
        }
        public static string String48() {
            return cache[48] ?? Decode(48, 577, 13);
        }
        public static string String49() {
            return cache[49] ?? Decode(49, 590, 23);
        }
        public static string String50() {
            return cache[50] ?? Decode(50, 613, 14);
        }
        public static string String51() {
            return cache[51] ?? Decode(51, 627, 23);
        }
        public static string String52() {
            return cache[52] ?? Decode(52, 650, 24);
        }
        public static string String53() {
            return cache[53] ?? Decode(53, 674, 9);
        }
        public static string String54() {
            return cache[54] ?? Decode(54, 683, 13);
        }
        public static string String55() {
            return cache[55] ?? Decode(55, 696, 10);
        }
        public static string String56() {
            return cache[56] ?? Decode(56, 706, 19);
        }
        public static string String57() {
            return cache[57] ?? Decode(57, 725, 16);
        }
        public static string String58() {
            return cache[58] ?? Decode(58, 741, 6);
        }
        public static string String59() {
            return cache[59] ?? Decode(59, 747, 16);
        }
        public static string String60() {
            return cache[60] ?? Decode(60, 763, 19);
        }
        public static string String61() {
            return cache[61] ?? Decode(61, 782, 8);
        }
        public static string String62() {
            return cache[62] ?? Decode(62, 790, 9);
        }
        public static string String63() {
            return cache[63] ?? Decode(63, 799, 13);
        }
        public static string String64() {
            return cache[64] ?? Decode(64, 812, 18);
        }
        public static string String65() {
            return cache[65] ?? Decode(65, 830, 8);
        }
        public static string String66() {
            return cache[66] ?? Decode(66, 838, 11);
        }
        public static string String67() {
            return cache[67] ?? Decode(67, 849, 4);
        }
        public static string String68() {
            return cache[68] ?? Decode(68, 853, 4);
        }
        public static string String69() {
            return cache[69] ?? Decode(69, 857, 8);
        }
        public static string String70() {
            return cache[70] ?? Decode(70, 865, 11);
        }
        /// <summary>
        /// This entry covers three bytes, 876 to 878. Short entries like this may decode to fewer
        /// characters than bytes whenever a character needs more than one byte in UTF-8.
        /// </summary>
        public static string String71() {
            return cache[71] ?? Decode(71, 876, 3);
        }
        public static string String72() {
            return cache[72] ?? Decode(72, 879, 15);
        }
        public static string String73() {
            return cache[73] ?? Decode(73, 894, 21);
        }
        public static string String74() {
            return cache[74] ?? Decode(74, 915, 9);
        }
        public static string String75() {
            return cache[75] ?? Decode(75, 924, 4);
        }
        public static string String76() {
            return cache[76] ?? Decode(76, 928, 8);
        }
        public static string String77() {
            return cache[77] ?? Decode(77, 936, 5);
        }
        public static string String78() {
            return cache[78] ?? Decode(78, 941, 9);
        }
        public static string String79() {
            return cache[79] ?? Decode(79, 950, 4);
        }
        public static string String80() {
            return cache[80] ?? Decode(80, 954, 4);
        }
        public static string String81() {
            return cache[81] ?? Decode(81, 958, 6);
        }
        public static string String82() {
            return cache[82] ?? Decode(82, 964, 7);
        }
        public static string String83() {
            return cache[83] ?? Decode(83, 971, 8);
        }
        public static string String84() {
            return cache[84] ?? Decode(84, 979, 3);
        }
        public static string String85() {
            return cache[85] ?? Decode(85, 982, 5);
        }
        public static string String86() {
            return cache[86] ?? Decode(86, 987, 4);
        }
        public static string String87() {
            return cache[87] ?? Decode(87, 991, 5);
        }
        public static string String88() {
            return cache[88] ?? Decode(88, 996, 4);
        }
        public static string String89() {
            return cache[89] ?? Decode(89, 1000, 9);
        }
        public static string String90() {
            return cache[90] ?? Decode(90, 1009, 10);
        }
        public static string String91() {
            return cache[91] ?? Decode(91, 1019, 8);
        }
        public static string String92() {
            return cache[92] ?? Decode(92, 1027, 9);
        }
        public static string String93() {
            return cache[93] ?? Decode(93, 1036, 7);
        }
        public static string String94() {
            return cache[94] ?? Decode(94, 1043, 6);
        }
        public static string String95() {
            return cache[95] ?? Decode(95, 1049, 10);
        }
        public static string String96() {
            return cache[96] ?? Decode(96, 1059, 5);
        }
        public static string String97() {
            return cache[97] ?? Decode(97, 1064, 11);
        }
        /// <summary>
        /// From here through String115 the entries are short, three to eight bytes each, packed
        /// from 1075 up to 1151, where String116 begins.
        /// </summary>
        public static string String98() {
            return cache[98] ?? Decode(98, 1075, 3);
        }
        public static string String99() {
            return cache[99] ?? Decode(99, 1078, 4);
        }
        public static string String100() {
            return cache[100] ?? Decode(100, 1082, 3);
        }
        public static string String101() {
            return cache[101] ?? Decode(101, 1085, 4);
        }
        public static string String102() {
            return cache[102] ?? Decode(102, 1089, 3);
        }
        public static string String103() {
            return cache[103] ?? Decode(103, 1092, 4);
        }
        public static string String104() {
            return cache[104] ?? Decode(104, 1096, 4);
        }
        public static string String105() {
            return cache[105] ?? Decode(105, 1100, 4);
        }
        public static string String106() {
            return cache[106] ?? Decode(106, 1104, 4);
        }
        public static string String107() {
            return cache[107] ?? Decode(107, 1108, 5);
        }
        public static string String108() {
            return cache[108] ?? Decode(108, 1113, 4);
        }
        public static string String109() {
            return cache[109] ?? Decode(109, 1117, 5);
        }
        public static string String110() {
            return cache[110] ?? Decode(110, 1122, 4);
        }
        public static string String111() {
            return cache[111] ?? Decode(111, 1126, 5);
        }
        public static string String112() {
            return cache[112] ?? Decode(112, 1131, 3);
        }
        public static string String113() {
            return cache[113] ?? Decode(113, 1134, 8);
        }
        public static string String114() {
            return cache[114] ?? Decode(114, 1142, 6);
        }
        public static string String115() {
            return cache[115] ?? Decode(115, 1148, 4);
        }
        /// <summary>
        /// This entry spans 36 bytes, positions 1152 to 1187. It is followed directly by the
        /// one-byte String117 at 1188, which String118 follows at 1189.
        /// </summary>
        public static string String116() {
            return cache[116] ?? Decode(116, 1152, 36);
        }
        public static string String117() {
            return cache[117] ?? Decode(117, 1188, 1);
        }
        public static string String118() {
            return cache[118] ?? Decode(118, 1189, 12);
        }
        public static string String119() {
            return cache[119] ?? Decode(119, 1201, 19);
        }
        public static string String120() {
            return cache[120] ?? Decode(120, 1220, 36);
        }
        public static string String121() {
            return cache[121] ?? Decode(121, 1256, 11);
        }
        /// <summary>
        /// This entry has length 0. It reads no bytes and yields an empty string, which is not
        /// null, so the slot counts as filled and later calls skip Decode. It takes up no room in
        /// the array, which is why String123 starts at the same position, 1267.
        /// </summary>
        public static string String122() {
            return cache[122] ?? Decode(122, 1267, 0);
        }
        public static string String123() {
            return cache[123] ?? Decode(123, 1267, 4);
        }
        public static string String124() {
            return cache[124] ?? Decode(124, 1271, 11);
        }
        public static string String125() {
            return cache[125] ?? Decode(125, 1282, 15);
        }
        public static string String126() {
            return cache[126] ?? Decode(126, 1297, 13);
        }
        /// <summary>
        /// This entry covers two bytes, 1310 and 1311. They can hold one character that needs two
        /// bytes or two single-byte characters, so the returned string has one or two characters.
        /// </summary>
        public static string String127() {
            return cache[127] ?? Decode(127, 1310, 2);
        }
        public static string String128() {
            return cache[128] ?? Decode(128, 1312, 5);
        }
        public static string String129() {
            return cache[129] ?? Decode(129, 1317, 4);
        }
        public static string String130() {
            return cache[130] ?? Decode(130, 1321, 5);
        }
        public static string String131() {
            return cache[131] ?? Decode(131, 1326, 12);
        }
        public static string String132() {
            return cache[132] ?? Decode(132, 1338, 5);
        }
        public static string String133() {
            return cache[133] ?? Decode(133, 1343, 1);
        }
        public static string String134() {
            return cache[134] ?? Decode(134, 1344, 30);
        }
        public static string String135() {
            return cache[135] ?? Decode(135, 1374, 4);
        }
        public static string String136() {
            return cache[136] ?? Decode(136, 1378, 18);
        }
        public static string String137() {
            return cache[137] ?? Decode(137, 1396, 38);
        }
        /// <summary>
        /// This entry spans 49 bytes, positions 1434 to 1482, so String139 begins at 1434 + 49 =
        /// 1483.
        /// </summary>
        public static string String138() {
            return cache[138] ?? Decode(138, 1434, 49);
        }
        public static string String139() {
            return cache[139] ?? Decode(139, 1483, 34);
        }
        public static string String140() {
            return cache[140] ?? Decode(140, 1517, 9);
        }
        public static string String141() {
            return cache[141] ?? Decode(141, 1526, 20);
        }
        public static string String142() {
            return cache[142] ?? Decode(142, 1546, 15);
        }
        public static string String143() {
            return cache[143] ?? Decode(143, 1561, 10);
        }
        public static string String144() {
            return cache[144] ?? Decode(144, 1571, 9);
        }
        public static string String145() {
            return cache[145] ?? Decode(145, 1580, 28);
        }
        public static string String146() {
            return cache[146] ?? Decode(146, 1608, 37);
        }
        /// <summary>
        /// At 50 bytes, positions 1645 to 1694, this is the longest entry, and String148 starts
        /// right after it at 1695.
        /// </summary>
        public static string String147() {
            return cache[147] ?? Decode(147, 1645, 50);
        }
        /// <summary>
        /// This starts a run of seven 36-byte entries, String148 to String154, covering 1695 to
        /// 1946. Each offset is the previous one plus 36; for example, 1731 = 1695 + 36.
        /// </summary>
        public static string String148() {
            return cache[148] ?? Decode(148, 1695, 36);
        }
        public static string String149() {
            return cache[149] ?? Decode(149, 1731, 36);
        }
        public static string String150() {
            return cache[150] ?? Decode(150, 1767, 36);
        }
        public static string String151() {
            return cache[151] ?? Decode(151, 1803, 36);
        }
        public static string String152() {
            return cache[152] ?? Decode(152, 1839, 36);
        }
        public static string String153() {
            return cache[153] ?? Decode(153, 1875, 36);
        }
        public static string String154() {
            return cache[154] ?? Decode(154, 1911, 36);
        }
        /// <summary>
        /// This 14-byte entry starts at 1947, directly after the run of 36-byte entries, since 1911
        /// + 36 = 1947.
        /// </summary>
        public static string String155() {
            return cache[155] ?? Decode(155, 1947, 14);
        }
        public static string String156() {
            return cache[156] ?? Decode(156, 1961, 13);
        }
        public static string String157() {
            return cache[157] ?? Decode(157, 1974, 12);
        }
        public static string String158() {
            return cache[158] ?? Decode(158, 1986, 7);
        }
        public static string String159() {
            return cache[159] ?? Decode(159, 1993, 9);
        }
        public static string String160() {
            return cache[160] ?? Decode(160, 2002, 10);
        }
        public static string String161() {
            return cache[161] ?? Decode(161, 2012, 10);
        }
        public static string String162() {
            return cache[162] ?? Decode(162, 2022, 18);
        }
        public static string String163() {
            return cache[163] ?? Decode(163, 2040, 18);
        }
        public static string String164() {
            return cache[164] ?? Decode(164, 2058, 11);
        }
        public static string String165() {
            return cache[165] ?? Decode(165, 2069, 10);
        }
        public static string String166() {
            return cache[166] ?? Decode(166, 2079, 8);
        }
        public static string String167() {
            return cache[167] ?? Decode(167, 2087, 15);
        }
        public static string String168() {
            return cache[168] ?? Decode(168, 2102, 15);
        }
        public static string String169() {
            return cache[169] ?? Decode(169, 2117, 8);
        }
        public static string String170() {
            return cache[170] ?? Decode(170, 2125, 8);
        }
        public static string String171() {
            return cache[171] ?? Decode(171, 2133, 14);
        }
        public static string String172() {
            return cache[172] ?? Decode(172, 2147, 15);
        }
        /// <summary>
        /// This is the last entry, 16 bytes from 2162 to 2177. The cache has exactly 174 slots, so
        /// 173 is the highest index an accessor may use. Adding an entry means enlarging the cache
        /// array in the static constructor as well as appending bytes.
        /// </summary>
        public static string String173() {
            return cache[173] ?? Decode(173, 2162, 16);
        }
        /// <summary>
        /// This runs once, before the first access to any static member of the class, and finishes
        /// before that access proceeds. That ordering is what ensures the accessors only ever slice
        /// bytes that have already been transformed.
        /// </summary>
        static StringTable() {
            // The array size matches the number of accessors, and every slot starts as null. A
            // smaller array would make the highest-numbered accessors throw
            // IndexOutOfRangeException on their first call.
            cache = new string[174];
            // This literal is the stored form and is not UTF-8 text until the loop below has
            // passed over every byte. Its length must reach at least 2178, the end of the last
            // entry, or String173 would throw when decoded.
            data = new byte[] {
                228, 196, 220, 137, 207, 143, 218, 204, 206, 
                202, 196, 129, 229, 227, 246, 138, 232, 242, 254, 255, 
                158, 217, 213, 209, 215, 147, 152, 220, 223, 196, 
                199, 220, 228, 236, 168, 174, 220, 198, 202, 203, 
                165, 163, 243, 232, 225, 233, 229, 241, 239, 233, 
                253, 176, 176, 220, 253, 243, 228, 242, 227, 193, 
                228, 242, 226, 252, 143, 156, 161, 132, 143, 136, 
                137, 186, 139, 135, 148, 137, 175, 138, 133, 130, 
                159, 179, 157, 144, 153, 151, 136, 180, 159, 146, 
                151, 148, 178, 150, 128, 148, 234, 251, 232, 166, 
                172, 165, 227, 226, 132, 170, 172, 181, 163, 181, 
                183, 177, 168, 190, 185, 180, 146, 186, 178, 186, 
                166, 187, 145, 130, 149, 158, 157, 237, 31, 111, 
                77, 74, 65, 75, 73, 107, 78, 66, 84, 68, 
                98, 66, 71, 74, 94, 94, 23, 109, 86, 74, 
                81, 95, 101, 90, 84, 69, 94, 127, 81, 92, 
                109, 99, 124, 77, 77, 91, 72, 104, 97, 108, 
                100, 100, 68, 110, 112, 118, 74, 126, 106, 90, 
                113, 114, 108, 114, 124, 118, 126, 101, 85, 120, 
                120, 122, 24, 56, 24, 8, 13, 10, 40, 8, 
                20, 10, 3, 4, 33, 21, 5, 28, 57, 26, 
                20, 62, 12, 30, 5, 57, 23, 5, 25, 18, 
                19, 37, 51, 55, 9, 42, 36, 27, 9, 13, 
                8, 40, 52, 42, 35, 36, 5, 10, 29, 14, 
                19, 53, 60, 60, 38, 58, 56, 19, 61, 39, 
                112, 48, 118, 33, 53, 57, 195, 207, 136, 249, 
                253, 235, 131, 253, 241, 225, 128, 199, 207, 203, 
                193, 133, 146, 217, 217, 221, 158, 204, 213, 218, 
                220, 210, 196, 196, 196, 210, 157, 155, 223, 229, 
                251, 252, 254, 255, 227, 255, 246, 230, 228, 161, 
                214, 212, 192, 165, 236, 254, 234, 234, 247, 240, 
                242, 167, 178, 198, 254, 244, 238, 231, 241, 246, 
                158, 142, 140, 201, 139, 129, 136, 205, 141, 133, 
                192, 177, 181, 163, 196, 150, 142, 137, 157, 152, 
                147, 209, 136, 156, 144, 159, 149, 161, 164, 190, 
                185, 180, 152, 146, 157, 135, 135, 158, 153, 136, 
                129, 139, 133, 130, 141, 129, 139, 151, 159, 146, 
                159, 151, 157, 144, 146, 142, 134, 129, 145, 152, 
                152, 131, 147, 156, 71, 76, 18, 64, 67, 78, 
                75, 72, 79, 70, 82, 70, 67, 67, 77, 72, 
                91, 92, 93, 23, 78, 81, 91, 73, 90, 70, 
                93, 83, 88, 86, 93, 89, 122, 121, 109, 127, 
                103, 106, 123, 34, 118, 107, 117, 108, 100, 105, 
                101, 108, 118, 104, 55, 54, 110, 109, 121, 107, 
                123, 118, 103, 98, 57, 57, 100, 123, 13, 69, 
                10, 4, 30, 65, 6, 29, 5, 77, 10, 17, 
                3, 0, 9, 0, 14, 26, 28, 24, 10, 30, 
                83, 9, 26, 6, 29, 19, 24, 22, 29, 25, 
                57, 100, 60, 33, 59, 34, 46, 35, 35, 42, 
                44, 111, 36, 42, 52, 40, 63, 47, 57, 61, 
                63, 43, 61, 114, 38, 59, 37, 60, 52, 57, 
                53, 60, 198, 216, 135, 217, 207, 200, 201, 156, 
                140, 193, 205, 209, 214, 213, 193, 211, 211, 222, 
                207, 202, 145, 203, 212, 200, 223, 209, 222, 208, 
                223, 219, 154, 197, 228, 236, 248, 251, 235, 249, 
                229, 232, 245, 240, 175, 241, 244, 226, 242, 236, 
                255, 236, 182, 233, 240, 248, 236, 239, 247, 229, 
                249, 244, 225, 185, 228, 251, 141, 159, 128, 156, 
                131, 141, 130, 140, 139, 143, 206, 145, 136, 128, 
                150, 128, 137, 148, 141, 139, 157, 154, 143, 210, 
                134, 155, 133, 156, 148, 153, 149, 156, 166, 229, 
                184, 167, 169, 171, 163, 174, 146, 177, 165, 183, 
                175, 162, 179, 235, 170, 181, 191, 136, 171, 182, 
                191, 182, 158, 188, 191, 186, 249, 131, 188, 160, 
                71, 73, 70, 72, 71, 67, 2, 93, 76, 68, 
                116, 73, 83, 74, 70, 75, 91, 82, 84, 74, 
                17, 75, 84, 72, 95, 81, 94, 80, 95, 91, 
                26, 69, 100, 108, 122, 108, 111, 107, 33, 98, 
                108, 111, 121, 111, 105, 115, 36, 118, 111, 107, 
                104, 118, 108, 107, 121, 121, 113, 114, 126, 103, 
                119, 100, 58, 115, 3, 12, 9, 25, 30, 3, 
                5, 14, 3, 23, 9, 14, 8, 72, 28, 72, 
                17, 9, 17, 13, 31, 59, 19, 30, 7, 30, 
                21, 31, 2, 89, 21, 7, 41, 35, 33, 63, 
                43, 97, 47, 37, 55, 45, 43, 40, 43, 38, 
                35, 32, 117, 52, 40, 60, 48, 45, 61, 46, 
                38, 54, 34, 60, 51, 35, 53, 49, 203, 223, 
                201, 134, 218, 199, 217, 192, 192, 205, 193, 200, 
                202, 212, 214, 204, 220, 221, 252, 216, 202, 222, 
                204, 207, 215, 197, 217, 212, 193, 196, 155, 209, 
                229, 232, 253, 228, 235, 225, 248, 163, 232, 240, 
                239, 239, 244, 226, 247, 234, 239, 233, 251, 252, 
                237, 176, 251, 239, 243, 227, 248, 248, 245, 228, 
                249, 244, 132, 130, 142, 140, 157, 155, 165, 129, 
                142, 150, 147, 149, 148, 134, 144, 138, 136, 186, 
                177, 192, 161, 190, 181, 204, 195, 186, 158, 181, 
                147, 132, 157, 146, 164, 141, 167, 187, 163, 174, 
                184, 143, 163, 167, 167, 164, 230, 188, 228, 151, 
                191, 168, 183, 172, 172, 188, 185, 147, 179, 190, 
                181, 241, 235, 247, 248, 245, 122, 89, 65, 68, 
                79, 93, 85, 104, 90, 87, 69, 79, 85, 78, 
                75, 75, 26, 6, 24, 73, 86, 80, 72, 82, 
                65, 91, 95, 65, 24, 71, 71, 81, 99, 101, 
                108, 108, 125, 102, 107, 99, 44, 106, 110, 101, 
                98, 100, 107, 119, 127, 119, 124, 107, 127, 104, 
                50, 126, 118, 97, 62, 114, 123, 111, 103, 126, 
                15, 31, 11, 1, 64, 28, 7, 8, 22, 0, 
                8, 0, 2, 8, 6, 0, 87, 3, 28, 87, 
                6, 27, 26, 20, 21, 30, 17, 95, 16, 30, 
                19, 30, 56, 34, 60, 40, 96, 36, 62, 44, 
                50, 49, 47, 34, 52, 34, 37, 49, 63, 117, 
                40, 43, 49, 60, 46, 56, 51, 39, 53, 48, 
                48, 49, 61, 59, 195, 223, 209, 135, 207, 201, 
                200, 200, 209, 202, 199, 207, 196, 203, 193, 203, 
                222, 222, 202, 151, 220, 211, 217, 211, 214, 208, 
                220, 216, 198, 196, 192, 192, 238, 226, 231, 167, 
                237, 227, 229, 253, 235, 239, 236, 244, 245, 243, 
                246, 228, 238, 244, 234, 183, 255, 246, 178, 248, 
                226, 224, 224, 245, 240, 185, 228, 241, 140, 152, 
                158, 142, 192, 156, 154, 138, 204, 140, 146, 128, 
                200, 151, 151, 135, 212, 139, 156, 157, 208, 143, 
                143, 153, 134, 221, 145, 152, 130, 217, 145, 133, 
                185, 173, 230, 170, 170, 187, 226, 164, 172, 167, 
                180, 239, 167, 161, 234, 164, 188, 171, 176, 182, 
                170, 176, 242, 188, 180, 163, 165, 179, 248, 188, 
                166, 175, 31, 30, 31, 106, 104, 27, 28, 27, 
                15, 18, 97, 17, 18, 10, 21, 20, 126, 8, 
                21, 0, 127, 8, 15, 16, 2, 3, 0, 1, 
                112, 15, 5, 112, 76, 56, 58, 76, 32, 64, 
                124, 104, 108, 84, 105, 117, 110, 41, 97, 125, 
                127, 88, 34, 69, 90, 122, 111, 116, 117, 125, 
                48, 65, 100, 114, 98, 124, 15, 28, 13, 27, 
                12, 10, 13, 84, 7, 5, 81, 86, 75, 95, 
                86, 3, 75, 86, 76, 31, 72, 79, 81, 68, 
                64, 75, 68, 92, 66, 17, 76, 17, 40, 124, 
                125, 42, 125, 45, 41, 116, 22, 58, 48, 36, 
                9, 49, 33, 55, 54, 58, 33, 101, 45, 41, 
                59, 14, 4, 20, 112, 53, 36, 54, 35, 60, 
                196, 204, 203, 198, 194, 192, 222, 144, 128, 128, 
                144, 145, 150, 151, 148, 149, 152, 216, 215, 213, 
                209, 205, 134, 158, 130, 131, 128, 129, 134, 135, 
                221, 209, 233, 231, 233, 250, 253, 231, 254, 232, 
                228, 224, 239, 237, 233, 245, 231, 240, 232, 233, 
                253, 247, 234, 220, 243, 241, 253, 225, 227, 229, 
                239, 251, 241, 181, 158, 132, 135, 201, 131, 142, 
                130, 148, 194, 145, 133, 135, 131, 149, 150, 140, 
                148, 156, 216, 138, 138, 134, 144, 152, 210, 129, 
                133, 157, 147, 132, 129, 135, 166, 227, 150, 149, 
                189, 229, 240, 145, 253, 187, 173, 173, 157, 153, 
                250, 152, 240, 135, 231, 231, 226, 224, 164, 176, 
                190, 243, 166, 180, 164, 164, 189, 186, 68, 22, 
                10, 24, 0, 31, 14, 13, 71, 77, 67, 78, 
                66, 78, 74, 66, 7, 25, 109, 109, 120, 18, 
                4, 31, 13, 13, 24, 14, 10, 22, 111, 105, 
                125, 49, 37, 84, 39, 108, 99, 97, 109, 113, 
                92, 114, 44, 58, 88, 118, 48, 51, 67, 59, 
                57, 66, 53, 65, 97, 57, 115, 100, 100, 101, 
                113, 123, 30, 8, 7, 5, 1, 29, 48, 30, 
                72, 63, 81, 73, 89, 91, 69, 62, 38, 12, 
                85, 36, 87, 28, 19, 17, 29, 1, 44, 2, 
                92, 77, 40, 6, 96, 40, 61, 59, 60, 42, 
                34, 57, 33, 44, 44, 46, 52, 104, 24, 111, 
                116, 113, 103, 5, 116, 112, 116, 6, 12, 40, 
                45, 12, 125, 126, 8, 46, 130, 240, 246, 210, 
                211, 242, 134, 132, 254, 222, 254, 250, 231, 138, 
                254, 196, 151, 193, 229, 226, 226, 200, 145, 224, 
                152, 239, 158, 153, 237, 235, 195, 152, 215, 160, 
                161, 170, 166, 212, 208, 250, 175, 222, 171, 168, 
                209, 238, 234, 225, 245, 236, 235, 183, 218, 254, 
                232, 252, 188, 195, 244, 247, 184, 199, 240, 243, 
                174, 132, 139, 156, 131, 138, 130, 153, 181, 138, 
                142, 133, 137, 144, 151, 203, 190, 154, 140, 152, 
                208, 175, 152, 155, 220, 163, 148, 151, 166, 150, 
                147, 144, 152, 174, 166, 173, 171, 189, 131, 189, 
                182, 170, 175, 175, 181, 144, 173, 171, 190, 180, 
                175, 170, 240, 140, 168, 178, 160, 178, 183, 180, 
                248, 132, 160, 167, 79, 74, 69, 90, 0, 102, 
                66, 96, 71, 78, 79, 83, 95, 117, 69, 75, 
                94, 84, 85, 120, 93, 92, 89, 78, 65, 96, 
                68, 67, 83, 86, 89, 1, 57, 56, 105, 57, 
                108, 58, 106, 32, 97, 51, 48, 54, 43, 51, 
                51, 61, 34, 54, 33, 41, 120, 45, 49, 45, 
                42, 34, 36, 34, 114, 46, 38, 39, 95, 82, 
                81, 8, 13, 88, 9, 15, 7, 7, 4, 76, 
                94, 87, 2, 4, 87, 79, 72, 65, 71, 82, 
                68, 73, 68, 22, 93, 73, 71, 21, 67, 66, 
                44, 45, 125, 40, 118, 121, 47, 116, 38, 33, 
                116, 35, 118, 36, 124, 104, 111, 104, 106, 105, 
                115, 107, 63, 59, 49, 126, 49, 53, 97, 97, 
                121, 97, 147, 152, 206, 205, 207, 203, 156, 200, 
                151, 154, 148, 146, 197, 158, 156, 149, 143, 141, 
                222, 148, 220, 136, 223, 219, 159, 135, 211, 131, 
                143, 154, 141, 212, 186, 191, 165, 188, 188, 235, 
                181, 189, 176, 181, 183, 231, 178, 181, 177, 188, 
                170, 174, 249, 169, 248, 250, 173, 176, 240, 240, 
                165, 162, 187, 166, 165, 241, 140, 198, 208, 138, 
                218, 214, 193, 221, 210, 210, 133, 213, 128, 132, 
                210, 221, 204, 159, 153, 201, 206, 207, 204, 205, 
                194, 192, 198, 220, 198, 199, 196, 197, 231, 251, 
                248, 249, 254, 226, 175, 253, 242, 243, 237, 241, 
                246, 247, 244, 245, 234, 235, 232, 233, 238, 235, 
                234, 237, 226, 227, 224, 225, 230, 231, 183, 248, 
                26, 27, 24, 25, 3, 31, 28, 29, 18, 14, 
                67, 17, 22, 23, 9, 21, 10, 11, 8, 9, 
                14, 15, 12, 13, 2, 7, 6, 114, 89, 91, 
                91, 71, 89, 123, 105, 106, 107, 70, 98, 107, 
                109, 64, 111, 108, 118, 104, 106, 96, 116, 111, 
                107, 57, 35, 63, 48, 61, 66, 114, 124, 116, 
                98, 99, 113, 53, 87, 75, 42, 5, 1, 13, 
                62, 8, 4, 49, 5, 0, 2, 2, 22, 69, 
                71, 91, 84, 89, 50, 16, 31, 28, 30, 83, 
                77, 81, 90, 87, 32, 26, 62, 42, 36, 105, 
                115, 111, 96, 109, 18, 34, 57, 45, 41, 38, 
                32, 10, 60, 61, 43, 60, 42, 127, 97, 125, 
                126, 115, 22, 56, 36, 36, 32, 26, 220, 206, 
                218, 207, 194, 192, 219, 141, 159, 131, 140, 129, 
                234, 194, 202, 194, 206, 211, 152, 132, 158, 236, 
                200, 196, 222, 214, 195, 217, 211, 210, 192, 231, 
                255, 231, 237, 250, 174, 178, 172, 161, 162, 194, 
                236, 237, 210, 230, 246, 226, 255, 239, 235, 185, 
                163, 191, 176, 189, 193, 246, 252, 247, 213, 248, 
                248, 250, 159, 153, 200, 212, 206, 191, 136, 139, 
                178, 130, 135, 132, 149, 183, 133, 130, 159, 136, 
                216, 196, 222, 211, 220, 173, 147, 148, 149, 178, 
                153, 130, 154, 129, 234, 246, 232, 229, 238, 137, 
                165, 191, 177, 183, 151, 168, 162, 179, 172, 229, 
                231, 251, 244, 249, 152, 182, 174, 174, 166, 155, 
                181, 184, 177, 191, 160, 245, 23, 11
            };
            // The loop covers the whole array in one pass, so every entry is transformed before
            // any accessor can run Decode on it.
            for (int i = 0; i < data.Length; i++) {
                // Each byte is XORed with its own position and with 170. The position is an int,
                // so the result is cast back to a byte and only the low eight bits of the position
                // count; at position 300, for example, the byte is combined with 44 (300 − 256)
                // and 170. XOR undoes itself, so running this loop a second time would restore the
                // stored form, which is why it must run exactly once, as the static constructor
                // ensures. Because each value depends on its position, bytes moved without being
                // re-encoded for their new positions would decode to the wrong text.
                data[i] = (byte) (data[i] ^ i ^ (byte) 170);
            }
        }
    }
}
