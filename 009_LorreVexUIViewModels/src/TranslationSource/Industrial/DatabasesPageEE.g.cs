using System.Text;

namespace TranslationSource.Industrial
{
    [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Auto, CharSet = global::System.Runtime.InteropServices.CharSet.Auto)]
    internal partial class mk
    {
        internal static byte[] aoh;
        internal static string[] aoi;

        private static string DecodeString(int index, int offset, int length)
        {
            var text = Encoding.UTF8.GetString(mk.aoh, offset, length);
            mk.aoi[index] = text;
            return text;
        }

        public static string A()
        {
            return mk.aoi[0] ?? mk.DecodeString(0, 0, 10);
        }

        public static string a()
        {
            return mk.aoi[1] ?? mk.DecodeString(1, 10, 3);
        }

        public static string B()
        {
            return mk.aoi[2] ?? mk.DecodeString(2, 13, 8);
        }

        public static string b()
        {
            return mk.aoi[3] ?? mk.DecodeString(3, 21, 10);
        }

        public static string C()
        {
            return mk.aoi[4] ?? mk.DecodeString(4, 31, 11);
        }

        public static string c()
        {
            return mk.aoi[5] ?? mk.DecodeString(5, 42, 9);
        }

        public static string D()
        {
            return mk.aoi[6] ?? mk.DecodeString(6, 51, 7);
        }

        public static string d()
        {
            return mk.aoi[7] ?? mk.DecodeString(7, 58, 9);
        }

        public static string E()
        {
            return mk.aoi[8] ?? mk.DecodeString(8, 67, 13);
        }

        public static string e()
        {
            return mk.aoi[9] ?? mk.DecodeString(9, 80, 12);
        }

        public static string F()
        {
            return mk.aoi[10] ?? mk.DecodeString(10, 92, 12);
        }

        public static string f()
        {
            return mk.aoi[11] ?? mk.DecodeString(11, 104, 9);
        }

        public static string G()
        {
            return mk.aoi[12] ?? mk.DecodeString(12, 113, 12);
        }

        public static string g()
        {
            return mk.aoi[13] ?? mk.DecodeString(13, 125, 9);
        }

        public static string H()
        {
            return mk.aoi[14] ?? mk.DecodeString(14, 134, 10);
        }

        public static string h()
        {
            return mk.aoi[15] ?? mk.DecodeString(15, 144, 10);
        }

        public static string I()
        {
            return mk.aoi[16] ?? mk.DecodeString(16, 154, 10);
        }

        public static string i()
        {
            return mk.aoi[17] ?? mk.DecodeString(17, 164, 11);
        }

        public static string J()
        {
            return mk.aoi[18] ?? mk.DecodeString(18, 175, 14);
        }

        public static string j()
        {
            return mk.aoi[19] ?? mk.DecodeString(19, 189, 12);
        }

        public static string K()
        {
            return mk.aoi[20] ?? mk.DecodeString(20, 201, 13);
        }

        public static string k()
        {
            return mk.aoi[21] ?? mk.DecodeString(21, 214, 9);
        }

        public static string L()
        {
            return mk.aoi[22] ?? mk.DecodeString(22, 223, 12);
        }

        public static string l()
        {
            return mk.aoi[23] ?? mk.DecodeString(23, 235, 11);
        }

        public static string M()
        {
            return mk.aoi[24] ?? mk.DecodeString(24, 246, 9);
        }

        public static string m()
        {
            return mk.aoi[25] ?? mk.DecodeString(25, 255, 19);
        }

        public static string N()
        {
            return mk.aoi[26] ?? mk.DecodeString(26, 274, 14);
        }

        public static string n()
        {
            return mk.aoi[27] ?? mk.DecodeString(27, 288, 12);
        }

        public static string O()
        {
            return mk.aoi[28] ?? mk.DecodeString(28, 300, 12);
        }

        public static string o()
        {
            return mk.aoi[29] ?? mk.DecodeString(29, 312, 9);
        }

        public static string P()
        {
            return mk.aoi[30] ?? mk.DecodeString(30, 321, 19);
        }

        public static string p()
        {
            return mk.aoi[31] ?? mk.DecodeString(31, 340, 7);
        }

        public static string Q()
        {
            return mk.aoi[32] ?? mk.DecodeString(32, 347, 7);
        }

        public static string q()
        {
            return mk.aoi[33] ?? mk.DecodeString(33, 354, 9);
        }

        public static string R()
        {
            return mk.aoi[34] ?? mk.DecodeString(34, 363, 10);
        }

        public static string r()
        {
            return mk.aoi[35] ?? mk.DecodeString(35, 373, 11);
        }

        public static string S()
        {
            return mk.aoi[36] ?? mk.DecodeString(36, 384, 11);
        }

        public static string s()
        {
            return mk.aoi[37] ?? mk.DecodeString(37, 395, 27);
        }

        public static string T()
        {
            return mk.aoi[38] ?? mk.DecodeString(38, 422, 18);
        }

        public static string t()
        {
            return mk.aoi[39] ?? mk.DecodeString(39, 440, 1);
        }

        public static string U()
        {
            return mk.aoi[40] ?? mk.DecodeString(40, 441, 0);
        }

        public static string u()
        {
            return mk.aoi[41] ?? mk.DecodeString(41, 441, 10);
        }

        public static string V()
        {
            return mk.aoi[42] ?? mk.DecodeString(42, 451, 2);
        }

        public static string v()
        {
            return mk.aoi[43] ?? mk.DecodeString(43, 453, 28);
        }

        public static string W()
        {
            return mk.aoi[44] ?? mk.DecodeString(44, 481, 16);
        }

        public static string w()
        {
            return mk.aoi[45] ?? mk.DecodeString(45, 497, 18);
        }

        public static string X()
        {
            return mk.aoi[46] ?? mk.DecodeString(46, 515, 43);
        }

        public static string x()
        {
            return mk.aoi[47] ?? mk.DecodeString(47, 558, 1);
        }

        public static string Y()
        {
            return mk.aoi[48] ?? mk.DecodeString(48, 559, 1);
        }

        public static string y()
        {
            return mk.aoi[49] ?? mk.DecodeString(49, 560, 3);
        }

        public static string Z()
        {
            return mk.aoi[50] ?? mk.DecodeString(50, 563, 4);
        }

        public static string z()
        {
            return mk.aoi[51] ?? mk.DecodeString(51, 567, 6);
        }

        public static string aA()
        {
            return mk.aoi[52] ?? mk.DecodeString(52, 573, 1);
        }

        public static string aa()
        {
            return mk.aoi[53] ?? mk.DecodeString(53, 574, 1);
        }

        public static string aB()
        {
            return mk.aoi[54] ?? mk.DecodeString(54, 575, 4);
        }

        public static string ab()
        {
            return mk.aoi[55] ?? mk.DecodeString(55, 579, 1);
        }

        public static string aC()
        {
            return mk.aoi[56] ?? mk.DecodeString(56, 580, 2);
        }

        public static string ac()
        {
            return mk.aoi[57] ?? mk.DecodeString(57, 582, 13);
        }

        public static string aD()
        {
            return mk.aoi[58] ?? mk.DecodeString(58, 595, 8);
        }

        public static string ad()
        {
            return mk.aoi[59] ?? mk.DecodeString(59, 603, 16);
        }

        public static string aE()
        {
            return mk.aoi[60] ?? mk.DecodeString(60, 619, 10);
        }

        public static string ae()
        {
            return mk.aoi[61] ?? mk.DecodeString(61, 629, 6);
        }

        public static string aF()
        {
            return mk.aoi[62] ?? mk.DecodeString(62, 635, 11);
        }

        public static string af()
        {
            return mk.aoi[63] ?? mk.DecodeString(63, 646, 8);
        }

        public static string aG()
        {
            return mk.aoi[64] ?? mk.DecodeString(64, 654, 13);
        }

        public static string ag()
        {
            return mk.aoi[65] ?? mk.DecodeString(65, 667, 13);
        }

        public static string aH()
        {
            return mk.aoi[66] ?? mk.DecodeString(66, 680, 14);
        }

        public static string ah()
        {
            return mk.aoi[67] ?? mk.DecodeString(67, 694, 13);
        }

        public static string aI()
        {
            return mk.aoi[68] ?? mk.DecodeString(68, 707, 11);
        }

        public static string ai()
        {
            return mk.aoi[69] ?? mk.DecodeString(69, 718, 15);
        }

        public static string aJ()
        {
            return mk.aoi[70] ?? mk.DecodeString(70, 733, 9);
        }

        public static string aj()
        {
            return mk.aoi[71] ?? mk.DecodeString(71, 742, 9);
        }

        public static string aK()
        {
            return mk.aoi[72] ?? mk.DecodeString(72, 751, 11);
        }

        public static string ak()
        {
            return mk.aoi[73] ?? mk.DecodeString(73, 762, 15);
        }

        public static string aL()
        {
            return mk.aoi[74] ?? mk.DecodeString(74, 777, 12);
        }

        public static string al()
        {
            return mk.aoi[75] ?? mk.DecodeString(75, 789, 7);
        }

        public static string aM()
        {
            return mk.aoi[76] ?? mk.DecodeString(76, 796, 6);
        }

        public static string am()
        {
            return mk.aoi[77] ?? mk.DecodeString(77, 802, 10);
        }

        public static string aN()
        {
            return mk.aoi[78] ?? mk.DecodeString(78, 812, 10);
        }

        public static string an()
        {
            return mk.aoi[79] ?? mk.DecodeString(79, 822, 8);
        }

        public static string aO()
        {
            return mk.aoi[80] ?? mk.DecodeString(80, 830, 7);
        }

        public static string ao()
        {
            return mk.aoi[81] ?? mk.DecodeString(81, 837, 7);
        }

        public static string aP()
        {
            return mk.aoi[82] ?? mk.DecodeString(82, 844, 11);
        }

        public static string ap()
        {
            return mk.aoi[83] ?? mk.DecodeString(83, 855, 11);
        }

        public static string aQ()
        {
            return mk.aoi[84] ?? mk.DecodeString(84, 866, 9);
        }

        public static string aq()
        {
            return mk.aoi[85] ?? mk.DecodeString(85, 875, 12);
        }

        public static string aR()
        {
            return mk.aoi[86] ?? mk.DecodeString(86, 887, 7);
        }

        public static string ar()
        {
            return mk.aoi[87] ?? mk.DecodeString(87, 894, 9);
        }

        public static string aS()
        {
            return mk.aoi[88] ?? mk.DecodeString(88, 903, 8);
        }

        public static string @as()
        {
            return mk.aoi[89] ?? mk.DecodeString(89, 911, 10);
        }

        public static string aT()
        {
            return mk.aoi[90] ?? mk.DecodeString(90, 921, 12);
        }

        public static string at()
        {
            return mk.aoi[91] ?? mk.DecodeString(91, 933, 42);
        }

        public static string aU()
        {
            return mk.aoi[92] ?? mk.DecodeString(92, 975, 22);
        }

        public static string au()
        {
            return mk.aoi[93] ?? mk.DecodeString(93, 997, 12);
        }

        public static string aV()
        {
            return mk.aoi[94] ?? mk.DecodeString(94, 1009, 21);
        }

        public static string av()
        {
            return mk.aoi[95] ?? mk.DecodeString(95, 1030, 49);
        }

        public static string aW()
        {
            return mk.aoi[96] ?? mk.DecodeString(96, 1079, 17);
        }

        public static string aw()
        {
            return mk.aoi[97] ?? mk.DecodeString(97, 1096, 8);
        }

        public static string aX()
        {
            return mk.aoi[98] ?? mk.DecodeString(98, 1104, 1);
        }

        public static string ax()
        {
            return mk.aoi[99] ?? mk.DecodeString(99, 1105, 16);
        }

        public static string aY()
        {
            return mk.aoi[100] ?? mk.DecodeString(100, 1121, 8);
        }

        public static string ay()
        {
            return mk.aoi[101] ?? mk.DecodeString(101, 1129, 11);
        }

        public static string aZ()
        {
            return mk.aoi[102] ?? mk.DecodeString(102, 1140, 9);
        }

        public static string az()
        {
            return mk.aoi[103] ?? mk.DecodeString(103, 1149, 11);
        }

        public static string BA()
        {
            return mk.aoi[104] ?? mk.DecodeString(104, 1160, 9);
        }

        public static string Ba()
        {
            return mk.aoi[105] ?? mk.DecodeString(105, 1169, 9);
        }

        public static string BB()
        {
            return mk.aoi[106] ?? mk.DecodeString(106, 1178, 15);
        }

        public static string Bb()
        {
            return mk.aoi[107] ?? mk.DecodeString(107, 1193, 11);
        }

        public static string BC()
        {
            return mk.aoi[108] ?? mk.DecodeString(108, 1204, 5);
        }

        public static string Bc()
        {
            return mk.aoi[109] ?? mk.DecodeString(109, 1209, 8);
        }

        public static string BD()
        {
            return mk.aoi[110] ?? mk.DecodeString(110, 1217, 36);
        }

        public static string Bd()
        {
            return mk.aoi[111] ?? mk.DecodeString(111, 1253, 29);
        }

        public static string BE()
        {
            return mk.aoi[112] ?? mk.DecodeString(112, 1282, 44);
        }

        public static string Be()
        {
            return mk.aoi[113] ?? mk.DecodeString(113, 1326, 88);
        }

        public static string BF()
        {
            return mk.aoi[114] ?? mk.DecodeString(114, 1414, 10);
        }

        public static string Bf()
        {
            return mk.aoi[115] ?? mk.DecodeString(115, 1424, 3);
        }

        public static string BG()
        {
            return mk.aoi[116] ?? mk.DecodeString(116, 1427, 2);
        }

        public static string Bg()
        {
            return mk.aoi[117] ?? mk.DecodeString(117, 1429, 131);
        }

        public static string BH()
        {
            return mk.aoi[118] ?? mk.DecodeString(118, 1560, 21);
        }

        public static string Bh()
        {
            return mk.aoi[119] ?? mk.DecodeString(119, 1581, 53);
        }

        public static string BI()
        {
            return mk.aoi[120] ?? mk.DecodeString(120, 1634, 327);
        }

        public static string Bi()
        {
            return mk.aoi[121] ?? mk.DecodeString(121, 1961, 372);
        }

        public static string BJ()
        {
            return mk.aoi[122] ?? mk.DecodeString(122, 2333, 3);
        }

        public static string Bj()
        {
            return mk.aoi[123] ?? mk.DecodeString(123, 2336, 6);
        }

        public static string BK()
        {
            return mk.aoi[124] ?? mk.DecodeString(124, 2342, 7);
        }

        public static string Bk()
        {
            return mk.aoi[125] ?? mk.DecodeString(125, 2349, 7);
        }

        public static string BL()
        {
            return mk.aoi[126] ?? mk.DecodeString(126, 2356, 12);
        }

        public static string Bl()
        {
            return mk.aoi[127] ?? mk.DecodeString(127, 2368, 6);
        }

        public static string BM()
        {
            return mk.aoi[128] ?? mk.DecodeString(128, 2374, 10);
        }

        public static string Bm()
        {
            return mk.aoi[129] ?? mk.DecodeString(129, 2384, 12);
        }

        public static string BN()
        {
            return mk.aoi[130] ?? mk.DecodeString(130, 2396, 12);
        }

        public static string Bn()
        {
            return mk.aoi[131] ?? mk.DecodeString(131, 2408, 11);
        }

        public static string BO()
        {
            return mk.aoi[132] ?? mk.DecodeString(132, 2419, 7);
        }

        public static string Bo()
        {
            return mk.aoi[133] ?? mk.DecodeString(133, 2426, 9);
        }

        public static string BP()
        {
            return mk.aoi[134] ?? mk.DecodeString(134, 2435, 12);
        }

        public static string Bp()
        {
            return mk.aoi[135] ?? mk.DecodeString(135, 2447, 12);
        }

        public static string BQ()
        {
            return mk.aoi[136] ?? mk.DecodeString(136, 2459, 9);
        }

        public static string Bq()
        {
            return mk.aoi[137] ?? mk.DecodeString(137, 2468, 9);
        }

        public static string BR()
        {
            return mk.aoi[138] ?? mk.DecodeString(138, 2477, 25);
        }

        public static string Br()
        {
            return mk.aoi[139] ?? mk.DecodeString(139, 2502, 84);
        }

        public static string BS()
        {
            return mk.aoi[140] ?? mk.DecodeString(140, 2586, 25);
        }

        public static string Bs()
        {
            return mk.aoi[141] ?? mk.DecodeString(141, 2611, 31);
        }

        public static string BT()
        {
            return mk.aoi[142] ?? mk.DecodeString(142, 2642, 8);
        }

        public static string Bt()
        {
            return mk.aoi[143] ?? mk.DecodeString(143, 2650, 80);
        }

        public static string BU()
        {
            return mk.aoi[144] ?? mk.DecodeString(144, 2730, 30);
        }

        public static string Bu()
        {
            return mk.aoi[145] ?? mk.DecodeString(145, 2760, 56);
        }

        public static string BV()
        {
            return mk.aoi[146] ?? mk.DecodeString(146, 2816, 54);
        }

        public static string Bv()
        {
            return mk.aoi[147] ?? mk.DecodeString(147, 2870, 606);
        }

        public static string BW()
        {
            return mk.aoi[148] ?? mk.DecodeString(148, 3476, 103);
        }

        public static string Bw()
        {
            return mk.aoi[149] ?? mk.DecodeString(149, 3579, 6);
        }

        public static string BX()
        {
            return mk.aoi[150] ?? mk.DecodeString(150, 3585, 13);
        }

        public static string Bx()
        {
            return mk.aoi[151] ?? mk.DecodeString(151, 3598, 14);
        }

        public static string BY()
        {
            return mk.aoi[152] ?? mk.DecodeString(152, 3612, 19);
        }

        public static string By()
        {
            return mk.aoi[153] ?? mk.DecodeString(153, 3631, 9);
        }

        public static string BZ()
        {
            return mk.aoi[154] ?? mk.DecodeString(154, 3640, 2);
        }

        public static string Bz()
        {
            return mk.aoi[155] ?? mk.DecodeString(155, 3642, 4);
        }

        public static string bA()
        {
            return mk.aoi[156] ?? mk.DecodeString(156, 3646, 7);
        }

        public static string ba()
        {
            return mk.aoi[157] ?? mk.DecodeString(157, 3653, 4);
        }

        public static string bB()
        {
            return mk.aoi[158] ?? mk.DecodeString(158, 3657, 4);
        }

        public static string bb()
        {
            return mk.aoi[159] ?? mk.DecodeString(159, 3661, 3);
        }

        public static string bC()
        {
            return mk.aoi[160] ?? mk.DecodeString(160, 3664, 9);
        }

        public static string bc()
        {
            return mk.aoi[161] ?? mk.DecodeString(161, 3673, 5);
        }

        public static string bD()
        {
            return mk.aoi[162] ?? mk.DecodeString(162, 3678, 8);
        }

        public static string bd()
        {
            return mk.aoi[163] ?? mk.DecodeString(163, 3686, 4);
        }

        public static string bE()
        {
            return mk.aoi[164] ?? mk.DecodeString(164, 3690, 8);
        }

        public static string be()
        {
            return mk.aoi[165] ?? mk.DecodeString(165, 3698, 9);
        }

        public static string bF()
        {
            return mk.aoi[166] ?? mk.DecodeString(166, 3707, 3);
        }

        public static string bf()
        {
            return mk.aoi[167] ?? mk.DecodeString(167, 3710, 5);
        }

        public static string bG()
        {
            return mk.aoi[168] ?? mk.DecodeString(168, 3715, 4);
        }

        public static string bg()
        {
            return mk.aoi[169] ?? mk.DecodeString(169, 3719, 8);
        }

        public static string bH()
        {
            return mk.aoi[170] ?? mk.DecodeString(170, 3727, 4);
        }

        public static string bh()
        {
            return mk.aoi[171] ?? mk.DecodeString(171, 3731, 8);
        }

        public static string bI()
        {
            return mk.aoi[172] ?? mk.DecodeString(172, 3739, 7);
        }

        public static string bi()
        {
            return mk.aoi[173] ?? mk.DecodeString(173, 3746, 6);
        }

        public static string bJ()
        {
            return mk.aoi[174] ?? mk.DecodeString(174, 3752, 12);
        }

        public static string bj()
        {
            return mk.aoi[175] ?? mk.DecodeString(175, 3764, 5);
        }

        public static string bK()
        {
            return mk.aoi[176] ?? mk.DecodeString(176, 3769, 2);
        }

        public static string bk()
        {
            return mk.aoi[177] ?? mk.DecodeString(177, 3771, 11);
        }

        public static string bL()
        {
            return mk.aoi[178] ?? mk.DecodeString(178, 3782, 32);
        }

        public static string bl()
        {
            return mk.aoi[179] ?? mk.DecodeString(179, 3814, 7);
        }

        public static string bM()
        {
            return mk.aoi[180] ?? mk.DecodeString(180, 3821, 4);
        }

        public static string bm()
        {
            return mk.aoi[181] ?? mk.DecodeString(181, 3825, 9);
        }

        public static string bN()
        {
            return mk.aoi[182] ?? mk.DecodeString(182, 3834, 5);
        }

        public static string bn()
        {
            return mk.aoi[183] ?? mk.DecodeString(183, 3839, 5);
        }

        public static string bO()
        {
            return mk.aoi[184] ?? mk.DecodeString(184, 3844, 12);
        }

        public static string bo()
        {
            return mk.aoi[185] ?? mk.DecodeString(185, 3856, 8);
        }

        public static string bP()
        {
            return mk.aoi[186] ?? mk.DecodeString(186, 3864, 8);
        }

        public static string bp()
        {
            return mk.aoi[187] ?? mk.DecodeString(187, 3872, 17);
        }

        public static string bQ()
        {
            return mk.aoi[188] ?? mk.DecodeString(188, 3889, 16);
        }

        public static string bq()
        {
            return mk.aoi[189] ?? mk.DecodeString(189, 3905, 28);
        }

        public static string bR()
        {
            return mk.aoi[190] ?? mk.DecodeString(190, 3933, 17);
        }

        public static string br()
        {
            return mk.aoi[191] ?? mk.DecodeString(191, 3950, 24);
        }

        public static string bS()
        {
            return mk.aoi[192] ?? mk.DecodeString(192, 3974, 63);
        }

        public static string bs()
        {
            return mk.aoi[193] ?? mk.DecodeString(193, 4037, 37);
        }

        public static string bT()
        {
            return mk.aoi[194] ?? mk.DecodeString(194, 4074, 21);
        }

        public static string bt()
        {
            return mk.aoi[195] ?? mk.DecodeString(195, 4095, 2);
        }

        public static string bU()
        {
            return mk.aoi[196] ?? mk.DecodeString(196, 4097, 63);
        }

        public static string bu()
        {
            return mk.aoi[197] ?? mk.DecodeString(197, 4160, 41);
        }

        public static string bV()
        {
            return mk.aoi[198] ?? mk.DecodeString(198, 4201, 21);
        }

        public static string bv()
        {
            return mk.aoi[199] ?? mk.DecodeString(199, 4222, 37);
        }

        public static string bW()
        {
            return mk.aoi[200] ?? mk.DecodeString(200, 4259, 16);
        }

        public static string bw()
        {
            return mk.aoi[201] ?? mk.DecodeString(201, 4275, 39);
        }

        public static string bX()
        {
            return mk.aoi[202] ?? mk.DecodeString(202, 4314, 26);
        }

        public static string bx()
        {
            return mk.aoi[203] ?? mk.DecodeString(203, 4340, 35);
        }

        public static string bY()
        {
            return mk.aoi[204] ?? mk.DecodeString(204, 4375, 37);
        }

        public static string by()
        {
            return mk.aoi[205] ?? mk.DecodeString(205, 4412, 38);
        }

        public static string bZ()
        {
            return mk.aoi[206] ?? mk.DecodeString(206, 4450, 33);
        }

        public static string bz()
        {
            return mk.aoi[207] ?? mk.DecodeString(207, 4483, 36);
        }

        public static string CA()
        {
            return mk.aoi[208] ?? mk.DecodeString(208, 4519, 7);
        }

        public static string Ca()
        {
            return mk.aoi[209] ?? mk.DecodeString(209, 4526, 20);
        }

        public static string CB()
        {
            return mk.aoi[210] ?? mk.DecodeString(210, 4546, 9);
        }

        public static string Cb()
        {
            return mk.aoi[211] ?? mk.DecodeString(211, 4555, 78);
        }

        public static string CC()
        {
            return mk.aoi[212] ?? mk.DecodeString(212, 4633, 9);
        }

        public static string Cc()
        {
            return mk.aoi[213] ?? mk.DecodeString(213, 4642, 10);
        }

        public static string CD()
        {
            return mk.aoi[214] ?? mk.DecodeString(214, 4652, 56);
        }

        public static string Cd()
        {
            return mk.aoi[215] ?? mk.DecodeString(215, 4708, 12);
        }

        public static string CE()
        {
            return mk.aoi[216] ?? mk.DecodeString(216, 4720, 75);
        }

        public static string Ce()
        {
            return mk.aoi[217] ?? mk.DecodeString(217, 4795, 19);
        }

        public static string CF()
        {
            return mk.aoi[218] ?? mk.DecodeString(218, 4814, 23);
        }

        public static string Cf()
        {
            return mk.aoi[219] ?? mk.DecodeString(219, 4837, 26);
        }

        public static string CG()
        {
            return mk.aoi[220] ?? mk.DecodeString(220, 4863, 37);
        }

        public static string Cg()
        {
            return mk.aoi[221] ?? mk.DecodeString(221, 4900, 47);
        }

        public static string CH()
        {
            return mk.aoi[222] ?? mk.DecodeString(222, 4947, 56);
        }

        public static string Ch()
        {
            return mk.aoi[223] ?? mk.DecodeString(223, 5003, 5);
        }

        public static string CI()
        {
            return mk.aoi[224] ?? mk.DecodeString(224, 5008, 51);
        }

        public static string Ci()
        {
            return mk.aoi[225] ?? mk.DecodeString(225, 5059, 11);
        }

        public static string CJ()
        {
            return mk.aoi[226] ?? mk.DecodeString(226, 5070, 10);
        }

        public static string Cj()
        {
            return mk.aoi[227] ?? mk.DecodeString(227, 5080, 22);
        }

        public static string CK()
        {
            return mk.aoi[228] ?? mk.DecodeString(228, 5102, 17);
        }

        public static string Ck()
        {
            return mk.aoi[229] ?? mk.DecodeString(229, 5119, 10);
        }

        public static string CL()
        {
            return mk.aoi[230] ?? mk.DecodeString(230, 5129, 5);
        }

        public static string Cl()
        {
            return mk.aoi[231] ?? mk.DecodeString(231, 5134, 13);
        }

        public static string CM()
        {
            return mk.aoi[232] ?? mk.DecodeString(232, 5147, 2);
        }

        public static string Cm()
        {
            return mk.aoi[233] ?? mk.DecodeString(233, 5149, 14);
        }

        public static string CN()
        {
            return mk.aoi[234] ?? mk.DecodeString(234, 5163, 10);
        }

        public static string Cn()
        {
            return mk.aoi[235] ?? mk.DecodeString(235, 5173, 18);
        }

        public static string CO()
        {
            return mk.aoi[236] ?? mk.DecodeString(236, 5191, 12);
        }

        public static string Co()
        {
            return mk.aoi[237] ?? mk.DecodeString(237, 5203, 4);
        }

        public static string CP()
        {
            return mk.aoi[238] ?? mk.DecodeString(238, 5207, 12);
        }

        public static string Cp()
        {
            return mk.aoi[239] ?? mk.DecodeString(239, 5219, 16);
        }

        public static string CQ()
        {
            return mk.aoi[240] ?? mk.DecodeString(240, 5235, 24);
        }

        public static string Cq()
        {
            return mk.aoi[241] ?? mk.DecodeString(241, 5259, 18);
        }

        public static string CR()
        {
            return mk.aoi[242] ?? mk.DecodeString(242, 5277, 45);
        }

        public static string Cr()
        {
            return mk.aoi[243] ?? mk.DecodeString(243, 5322, 99);
        }

        public static string CS()
        {
            return mk.aoi[244] ?? mk.DecodeString(244, 5421, 30);
        }

        public static string Cs()
        {
            return mk.aoi[245] ?? mk.DecodeString(245, 5451, 4);
        }

        public static string CT()
        {
            return mk.aoi[246] ?? mk.DecodeString(246, 5455, 19);
        }

        public static string Ct()
        {
            return mk.aoi[247] ?? mk.DecodeString(247, 5474, 287);
        }

        public static string CU()
        {
            return mk.aoi[248] ?? mk.DecodeString(248, 5761, 20);
        }

        public static string Cu()
        {
            return mk.aoi[249] ?? mk.DecodeString(249, 5781, 46);
        }

        public static string CV()
        {
            return mk.aoi[250] ?? mk.DecodeString(250, 5827, 119);
        }

        public static string Cv()
        {
            return mk.aoi[251] ?? mk.DecodeString(251, 5946, 32);
        }

        public static string CW()
        {
            return mk.aoi[252] ?? mk.DecodeString(252, 5978, 55);
        }

        public static string Cw()
        {
            return mk.aoi[253] ?? mk.DecodeString(253, 6033, 15);
        }

        public static string CX()
        {
            return mk.aoi[254] ?? mk.DecodeString(254, 6048, 13);
        }

        public static string Cx()
        {
            return mk.aoi[255] ?? mk.DecodeString(255, 6061, 12);
        }

        public static string CY()
        {
            return mk.aoi[256] ?? mk.DecodeString(256, 6073, 12);
        }

        public static string Cy()
        {
            return mk.aoi[257] ?? mk.DecodeString(257, 6085, 4);
        }

        public static string CZ()
        {
            return mk.aoi[258] ?? mk.DecodeString(258, 6089, 16);
        }

        public static string Cz()
        {
            return mk.aoi[259] ?? mk.DecodeString(259, 6105, 14);
        }

        public static string cA()
        {
            return mk.aoi[260] ?? mk.DecodeString(260, 6119, 16);
        }

        public static string ca()
        {
            return mk.aoi[261] ?? mk.DecodeString(261, 6135, 18);
        }

        public static string cB()
        {
            return mk.aoi[262] ?? mk.DecodeString(262, 6153, 14);
        }

        public static string cb()
        {
            return mk.aoi[263] ?? mk.DecodeString(263, 6167, 12);
        }

        public static string cC()
        {
            return mk.aoi[264] ?? mk.DecodeString(264, 6179, 8);
        }

        public static string cc()
        {
            return mk.aoi[265] ?? mk.DecodeString(265, 6187, 25);
        }

        public static string cD()
        {
            return mk.aoi[266] ?? mk.DecodeString(266, 6212, 9);
        }

        public static string cd()
        {
            return mk.aoi[267] ?? mk.DecodeString(267, 6221, 20);
        }

        public static string cE()
        {
            return mk.aoi[268] ?? mk.DecodeString(268, 6241, 11);
        }

        public static string ce()
        {
            return mk.aoi[269] ?? mk.DecodeString(269, 6252, 8);
        }

        public static string cF()
        {
            return mk.aoi[270] ?? mk.DecodeString(270, 6260, 36);
        }

        public static string cf()
        {
            return mk.aoi[271] ?? mk.DecodeString(271, 6296, 7);
        }

        public static string cG()
        {
            return mk.aoi[272] ?? mk.DecodeString(272, 6303, 20);
        }

        public static string cg()
        {
            return mk.aoi[273] ?? mk.DecodeString(273, 6323, 28);
        }

        public static string cH()
        {
            return mk.aoi[274] ?? mk.DecodeString(274, 6351, 8);
        }

        public static string ch()
        {
            return mk.aoi[275] ?? mk.DecodeString(275, 6359, 7);
        }

        public static string cI()
        {
            return mk.aoi[276] ?? mk.DecodeString(276, 6366, 6);
        }

        public static string ci()
        {
            return mk.aoi[277] ?? mk.DecodeString(277, 6372, 9);
        }

        public static string cJ()
        {
            return mk.aoi[278] ?? mk.DecodeString(278, 6381, 2);
        }

        public static string cj()
        {
            return mk.aoi[279] ?? mk.DecodeString(279, 6383, 9);
        }

        public static string cK()
        {
            return mk.aoi[280] ?? mk.DecodeString(280, 6392, 3);
        }

        public static string ck()
        {
            return mk.aoi[281] ?? mk.DecodeString(281, 6395, 4);
        }

        public static string cL()
        {
            return mk.aoi[282] ?? mk.DecodeString(282, 6399, 13);
        }

        public static string cl()
        {
            return mk.aoi[283] ?? mk.DecodeString(283, 6412, 3);
        }

        public static string cM()
        {
            return mk.aoi[284] ?? mk.DecodeString(284, 6415, 4);
        }

        public static string cm()
        {
            return mk.aoi[285] ?? mk.DecodeString(285, 6419, 22);
        }

        public static string cN()
        {
            return mk.aoi[286] ?? mk.DecodeString(286, 6441, 3);
        }

        public static string cn()
        {
            return mk.aoi[287] ?? mk.DecodeString(287, 6444, 7);
        }

        public static string cO()
        {
            return mk.aoi[288] ?? mk.DecodeString(288, 6451, 16);
        }

        public static string co()
        {
            return mk.aoi[289] ?? mk.DecodeString(289, 6467, 3);
        }

        public static string cP()
        {
            return mk.aoi[290] ?? mk.DecodeString(290, 6470, 10);
        }

        public static string cp()
        {
            return mk.aoi[291] ?? mk.DecodeString(291, 6480, 19);
        }

        public static string cQ()
        {
            return mk.aoi[292] ?? mk.DecodeString(292, 6499, 3);
        }

        public static string cq()
        {
            return mk.aoi[293] ?? mk.DecodeString(293, 6502, 18);
        }

        public static string cR()
        {
            return mk.aoi[294] ?? mk.DecodeString(294, 6520, 3);
        }

        public static string cr()
        {
            return mk.aoi[295] ?? mk.DecodeString(295, 6523, 8);
        }

        public static string cS()
        {
            return mk.aoi[296] ?? mk.DecodeString(296, 6531, 6);
        }

        public static string cs()
        {
            return mk.aoi[297] ?? mk.DecodeString(297, 6537, 14);
        }

        public static string cT()
        {
            return mk.aoi[298] ?? mk.DecodeString(298, 6551, 3);
        }

        public static string ct()
        {
            return mk.aoi[299] ?? mk.DecodeString(299, 6554, 5);
        }

        public static string cU()
        {
            return mk.aoi[300] ?? mk.DecodeString(300, 6559, 9);
        }

        public static string cu()
        {
            return mk.aoi[301] ?? mk.DecodeString(301, 6568, 3);
        }

        public static string cV()
        {
            return mk.aoi[302] ?? mk.DecodeString(302, 6571, 7);
        }

        public static string cv()
        {
            return mk.aoi[303] ?? mk.DecodeString(303, 6578, 20);
        }

        public static string cW()
        {
            return mk.aoi[304] ?? mk.DecodeString(304, 6598, 3);
        }

        public static string cw()
        {
            return mk.aoi[305] ?? mk.DecodeString(305, 6601, 6);
        }

        public static string cX()
        {
            return mk.aoi[306] ?? mk.DecodeString(306, 6607, 15);
        }

        public static string cx()
        {
            return mk.aoi[307] ?? mk.DecodeString(307, 6622, 3);
        }

        public static string cY()
        {
            return mk.aoi[308] ?? mk.DecodeString(308, 6625, 6);
        }

        public static string cy()
        {
            return mk.aoi[309] ?? mk.DecodeString(309, 6631, 16);
        }

        public static string cZ()
        {
            return mk.aoi[310] ?? mk.DecodeString(310, 6647, 3);
        }

        public static string cz()
        {
            return mk.aoi[311] ?? mk.DecodeString(311, 6650, 7);
        }

        public static string DA()
        {
            return mk.aoi[312] ?? mk.DecodeString(312, 6657, 15);
        }

        public static string Da()
        {
            return mk.aoi[313] ?? mk.DecodeString(313, 6672, 5);
        }

        public static string DB()
        {
            return mk.aoi[314] ?? mk.DecodeString(314, 6677, 13);
        }

        public static string Db()
        {
            return mk.aoi[315] ?? mk.DecodeString(315, 6690, 3);
        }

        public static string DC()
        {
            return mk.aoi[316] ?? mk.DecodeString(316, 6693, 8);
        }

        public static string Dc()
        {
            return mk.aoi[317] ?? mk.DecodeString(317, 6701, 3);
        }

        public static string DD()
        {
            return mk.aoi[318] ?? mk.DecodeString(318, 6704, 10);
        }

        public static string Dd()
        {
            return mk.aoi[319] ?? mk.DecodeString(319, 6714, 6);
        }

        public static string DE()
        {
            return mk.aoi[320] ?? mk.DecodeString(320, 6720, 3);
        }

        public static string De()
        {
            return mk.aoi[321] ?? mk.DecodeString(321, 6723, 6);
        }

        public static string DF()
        {
            return mk.aoi[322] ?? mk.DecodeString(322, 6729, 7);
        }

        public static string Df()
        {
            return mk.aoi[323] ?? mk.DecodeString(323, 6736, 3);
        }

        public static string DG()
        {
            return mk.aoi[324] ?? mk.DecodeString(324, 6739, 4);
        }

        public static string Dg()
        {
            return mk.aoi[325] ?? mk.DecodeString(325, 6743, 3);
        }

        public static string DH()
        {
            return mk.aoi[326] ?? mk.DecodeString(326, 6746, 8);
        }

        public static string Dh()
        {
            return mk.aoi[327] ?? mk.DecodeString(327, 6754, 3);
        }

        public static string DI()
        {
            return mk.aoi[328] ?? mk.DecodeString(328, 6757, 7);
        }

        public static string Di()
        {
            return mk.aoi[329] ?? mk.DecodeString(329, 6764, 7);
        }

        public static string DJ()
        {
            return mk.aoi[330] ?? mk.DecodeString(330, 6771, 3);
        }

        public static string Dj()
        {
            return mk.aoi[331] ?? mk.DecodeString(331, 6774, 5);
        }

        public static string DK()
        {
            return mk.aoi[332] ?? mk.DecodeString(332, 6779, 3);
        }

        public static string Dk()
        {
            return mk.aoi[333] ?? mk.DecodeString(333, 6782, 4);
        }

        public static string DL()
        {
            return mk.aoi[334] ?? mk.DecodeString(334, 6786, 11);
        }

        public static string Dl()
        {
            return mk.aoi[335] ?? mk.DecodeString(335, 6797, 47);
        }

        public static string DM()
        {
            return mk.aoi[336] ?? mk.DecodeString(336, 6844, 43);
        }

        public static string Dm()
        {
            return mk.aoi[337] ?? mk.DecodeString(337, 6887, 69);
        }

        public static string DN()
        {
            return mk.aoi[338] ?? mk.DecodeString(338, 6956, 10);
        }

        public static string Dn()
        {
            return mk.aoi[339] ?? mk.DecodeString(339, 6966, 29);
        }

        public static string DO()
        {
            return mk.aoi[340] ?? mk.DecodeString(340, 6995, 49);
        }

        public static string Do()
        {
            return mk.aoi[341] ?? mk.DecodeString(341, 7044, 1);
        }

        public static string DP()
        {
            return mk.aoi[342] ?? mk.DecodeString(342, 7045, 2);
        }

        public static string Dp()
        {
            return mk.aoi[343] ?? mk.DecodeString(343, 7047, 5);
        }

        public static string DQ()
        {
            return mk.aoi[344] ?? mk.DecodeString(344, 7052, 10);
        }

        public static string Dq()
        {
            return mk.aoi[345] ?? mk.DecodeString(345, 7062, 10);
        }

        public static string DR()
        {
            return mk.aoi[346] ?? mk.DecodeString(346, 7072, 10);
        }

        public static string Dr()
        {
            return mk.aoi[347] ?? mk.DecodeString(347, 7082, 11);
        }

        public static string DS()
        {
            return mk.aoi[348] ?? mk.DecodeString(348, 7093, 8);
        }

        public static string Ds()
        {
            return mk.aoi[349] ?? mk.DecodeString(349, 7101, 8);
        }

        public static string DT()
        {
            return mk.aoi[350] ?? mk.DecodeString(350, 7109, 10);
        }

        public static string Dt()
        {
            return mk.aoi[351] ?? mk.DecodeString(351, 7119, 14);
        }

        public static string DU()
        {
            return mk.aoi[352] ?? mk.DecodeString(352, 7133, 10);
        }

        public static string Du()
        {
            return mk.aoi[353] ?? mk.DecodeString(353, 7143, 7);
        }

        public static string DV()
        {
            return mk.aoi[354] ?? mk.DecodeString(354, 7150, 7);
        }

        public static string Dv()
        {
            return mk.aoi[355] ?? mk.DecodeString(355, 7157, 10);
        }
    }
}
