/*
 * Each numbered accessor, LoadString1060 through LoadString1263, returns the string held in its
 * slot of the shared static Cache, or calls DecodeAndCache to produce it. Each one passes three
 * values to DecodeAndCache: its own number, a start offset and a length. The runs these values
 * describe sit end to end from 23558 up to 28807. Each start equals the previous start plus the
 * previous length, so in this range no two accessors overlap and no gap is left between them. The
 * accessors share only Cache and can be called in any order.
 */
namespace App.Text {
    internal partial class StringTable
    {
        /// <summary>
        /// Arguments are slot 1060, start 23558 and length 14. The next entry starts at 23558 + 14
        /// = 23572. Every later start is found the same way, so changing one length without
        /// shifting all following starts would make neighbouring runs overlap or leave a gap.
        /// </summary>
        public static string LoadString1060() { return Cache[1060] ?? DecodeAndCache(1060, 23558, 14); }
        /// <summary>
        /// The ?? operator tests only for null. A slot holding any string, even an empty one, is
        /// returned at once without decoding. While the slot stays null, every call to this
        /// accessor reaches DecodeAndCache again.
        /// </summary>
        public static string LoadString1061() { return Cache[1061] ?? DecodeAndCache(1061, 23572, 54); }
        /// <summary>
        /// The first argument to DecodeAndCache matches the number in the method name and the Cache
        /// index on the left, as it does in every accessor here. If the two differed, the accessor
        /// would test one slot but pass a different number to DecodeAndCache.
        /// </summary>
        public static string LoadString1062() { return Cache[1062] ?? DecodeAndCache(1062, 23626, 44); }
        /// <summary>
        /// Cache is indexed directly, with no range check in this code. It must therefore accept
        /// every slot from 1060 to 1263. An indexer failure comes out of the accessor itself,
        /// before DecodeAndCache is reached.
        /// </summary>
        public static string LoadString1063() { return Cache[1063] ?? DecodeAndCache(1063, 23670, 66); }
        public static string LoadString1064() { return Cache[1064] ?? DecodeAndCache(1064, 23736, 14); }
        /// <summary>
        /// Start 23750 is 23736 + 14, the end of entry 1064. Adding this entry's 61 gives 23811,
        /// which is where entry 1066 begins.
        /// </summary>
        public static string LoadString1065() { return Cache[1065] ?? DecodeAndCache(1065, 23750, 61); }
        public static string LoadString1066() { return Cache[1066] ?? DecodeAndCache(1066, 23811, 52); }
        public static string LoadString1067() { return Cache[1067] ?? DecodeAndCache(1067, 23863, 24); }
        public static string LoadString1068() { return Cache[1068] ?? DecodeAndCache(1068, 23887, 46); }
        /// <summary>
        /// Start 23933 plus length 85 gives 24018, the start passed by LoadString1070 on the next
        /// line. An 85-unit run followed by an 8-unit one shows that lengths vary freely while the
        /// chain still holds.
        /// </summary>
        public static string LoadString1069() { return Cache[1069] ?? DecodeAndCache(1069, 23933, 85); }
        public static string LoadString1070() { return Cache[1070] ?? DecodeAndCache(1070, 24018, 8); }
        public static string LoadString1071() { return Cache[1071] ?? DecodeAndCache(1071, 24026, 21); }
        /// <summary>
        /// The run from 24047 to 24047 + 13 = 24060 ends exactly where entry 1073 starts. This is
        /// the same contiguity rule, checked here mid-block.
        /// </summary>
        public static string LoadString1072() { return Cache[1072] ?? DecodeAndCache(1072, 24047, 13); }
        public static string LoadString1073() { return Cache[1073] ?? DecodeAndCache(1073, 24060, 47); }
        public static string LoadString1074() { return Cache[1074] ?? DecodeAndCache(1074, 24107, 94); }
        /// <summary>
        /// Length 6 from 24201 ends at 24207. That value is the start given to LoadString1076,
        /// whose 12 units in turn end at 24219 for LoadString1077.
        /// </summary>
        public static string LoadString1075() { return Cache[1075] ?? DecodeAndCache(1075, 24201, 6); }
        public static string LoadString1076() { return Cache[1076] ?? DecodeAndCache(1076, 24207, 12); }
        public static string LoadString1077() { return Cache[1077] ?? DecodeAndCache(1077, 24219, 12); }
        public static string LoadString1078() { return Cache[1078] ?? DecodeAndCache(1078, 24231, 7); }
        public static string LoadString1079() { return Cache[1079] ?? DecodeAndCache(1079, 24238, 10); }
        public static string LoadString1080() { return Cache[1080] ?? DecodeAndCache(1080, 24248, 7); }
        public static string LoadString1081() { return Cache[1081] ?? DecodeAndCache(1081, 24255, 13); }
        public static string LoadString1082() { return Cache[1082] ?? DecodeAndCache(1082, 24268, 18); }
        /// <summary>
        /// Entry 1082 ends at 24268 + 18 = 24286, which is this entry's start. This entry's 20
        /// units then end at 24306, the start of LoadString1084.
        /// </summary>
        public static string LoadString1083() { return Cache[1083] ?? DecodeAndCache(1083, 24286, 20); }
        public static string LoadString1084() { return Cache[1084] ?? DecodeAndCache(1084, 24306, 38); }
        public static string LoadString1085() { return Cache[1085] ?? DecodeAndCache(1085, 24344, 29); }
        public static string LoadString1086() { return Cache[1086] ?? DecodeAndCache(1086, 24373, 55); }
        public static string LoadString1087() { return Cache[1087] ?? DecodeAndCache(1087, 24428, 12); }
        public static string LoadString1088() { return Cache[1088] ?? DecodeAndCache(1088, 24440, 7); }
        public static string LoadString1089() { return Cache[1089] ?? DecodeAndCache(1089, 24447, 8); }
        public static string LoadString1090() { return Cache[1090] ?? DecodeAndCache(1090, 24455, 7); }
        public static string LoadString1091() { return Cache[1091] ?? DecodeAndCache(1091, 24462, 10); }
        /// <summary>
        /// Length 1 is the smallest in this range, and no entry has length zero. The run covers
        /// only offset 24472, so LoadString1093 starts one unit later at 24473.
        /// </summary>
        public static string LoadString1092() { return Cache[1092] ?? DecodeAndCache(1092, 24472, 1); }
        public static string LoadString1093() { return Cache[1093] ?? DecodeAndCache(1093, 24473, 21); }
        public static string LoadString1094() { return Cache[1094] ?? DecodeAndCache(1094, 24494, 12); }
        public static string LoadString1095() { return Cache[1095] ?? DecodeAndCache(1095, 24506, 12); }
        public static string LoadString1096() { return Cache[1096] ?? DecodeAndCache(1096, 24518, 28); }
        public static string LoadString1097() { return Cache[1097] ?? DecodeAndCache(1097, 24546, 12); }
        public static string LoadString1098() { return Cache[1098] ?? DecodeAndCache(1098, 24558, 15); }
        public static string LoadString1099() { return Cache[1099] ?? DecodeAndCache(1099, 24573, 23); }
        /// <summary>
        /// Offsets are literals and are not computed from the accessor number. Entry 1100 starts at
        /// 24596 only because the earlier lengths, added to 23558, reach that value. Inserting an
        /// entry means re-adding lengths from that point on, not applying a formula.
        /// </summary>
        public static string LoadString1100() { return Cache[1100] ?? DecodeAndCache(1100, 24596, 13); }
        public static string LoadString1101() { return Cache[1101] ?? DecodeAndCache(1101, 24609, 5); }
        public static string LoadString1102() { return Cache[1102] ?? DecodeAndCache(1102, 24614, 46); }
        public static string LoadString1103() { return Cache[1103] ?? DecodeAndCache(1103, 24660, 18); }
        public static string LoadString1104() { return Cache[1104] ?? DecodeAndCache(1104, 24678, 4); }
        public static string LoadString1105() { return Cache[1105] ?? DecodeAndCache(1105, 24682, 13); }
        public static string LoadString1106() { return Cache[1106] ?? DecodeAndCache(1106, 24695, 12); }
        /// <summary>
        /// Length 122 is the largest in this range. From 24707 it ends at 24707 + 122 = 24829, the
        /// start of LoadString1108. The block from 23558 to here spans 24829 − 23558 = 1271 units
        /// across 48 accessors.
        /// </summary>
        public static string LoadString1107() { return Cache[1107] ?? DecodeAndCache(1107, 24707, 122); }
        public static string LoadString1108() { return Cache[1108] ?? DecodeAndCache(1108, 24829, 8); }
        public static string LoadString1109() { return Cache[1109] ?? DecodeAndCache(1109, 24837, 8); }
        public static string LoadString1110() { return Cache[1110] ?? DecodeAndCache(1110, 24845, 36); }
        public static string LoadString1111() { return Cache[1111] ?? DecodeAndCache(1111, 24881, 5); }
        public static string LoadString1112() { return Cache[1112] ?? DecodeAndCache(1112, 24886, 35); }
        public static string LoadString1113() { return Cache[1113] ?? DecodeAndCache(1113, 24921, 8); }
        public static string LoadString1114() { return Cache[1114] ?? DecodeAndCache(1114, 24929, 10); }
        /// <summary>
        /// From 24939, 52 units end at 24991. LoadString1116 then starts there and adds 58 to reach
        /// 25049.
        /// </summary>
        public static string LoadString1115() { return Cache[1115] ?? DecodeAndCache(1115, 24939, 52); }
        public static string LoadString1116() { return Cache[1116] ?? DecodeAndCache(1116, 24991, 58); }
        public static string LoadString1117() { return Cache[1117] ?? DecodeAndCache(1117, 25049, 16); }
        public static string LoadString1118() { return Cache[1118] ?? DecodeAndCache(1118, 25065, 14); }
        public static string LoadString1119() { return Cache[1119] ?? DecodeAndCache(1119, 25079, 8); }
        public static string LoadString1120() { return Cache[1120] ?? DecodeAndCache(1120, 25087, 19); }
        public static string LoadString1121() { return Cache[1121] ?? DecodeAndCache(1121, 25106, 18); }
        public static string LoadString1122() { return Cache[1122] ?? DecodeAndCache(1122, 25124, 15); }
        public static string LoadString1123() { return Cache[1123] ?? DecodeAndCache(1123, 25139, 5); }
        public static string LoadString1124() { return Cache[1124] ?? DecodeAndCache(1124, 25144, 11); }
        public static string LoadString1125() { return Cache[1125] ?? DecodeAndCache(1125, 25155, 12); }
        public static string LoadString1126() { return Cache[1126] ?? DecodeAndCache(1126, 25167, 12); }
        /// <summary>
        /// Entry 1126 ends at 25167 + 12 = 25179, this entry's start. This entry's 16 units then
        /// reach 25195.
        /// </summary>
        public static string LoadString1127() { return Cache[1127] ?? DecodeAndCache(1127, 25179, 16); }
        public static string LoadString1128() { return Cache[1128] ?? DecodeAndCache(1128, 25195, 6); }
        public static string LoadString1129() { return Cache[1129] ?? DecodeAndCache(1129, 25201, 16); }
        public static string LoadString1130() { return Cache[1130] ?? DecodeAndCache(1130, 25217, 12); }
        public static string LoadString1131() { return Cache[1131] ?? DecodeAndCache(1131, 25229, 16); }
        public static string LoadString1132() { return Cache[1132] ?? DecodeAndCache(1132, 25245, 14); }
        public static string LoadString1133() { return Cache[1133] ?? DecodeAndCache(1133, 25259, 10); }
        public static string LoadString1134() { return Cache[1134] ?? DecodeAndCache(1134, 25269, 13); }
        public static string LoadString1135() { return Cache[1135] ?? DecodeAndCache(1135, 25282, 14); }
        public static string LoadString1136() { return Cache[1136] ?? DecodeAndCache(1136, 25296, 18); }
        public static string LoadString1137() { return Cache[1137] ?? DecodeAndCache(1137, 25314, 32); }
        public static string LoadString1138() { return Cache[1138] ?? DecodeAndCache(1138, 25346, 36); }
        public static string LoadString1139() { return Cache[1139] ?? DecodeAndCache(1139, 25382, 15); }
        /// <summary>
        /// From 25397, 69 units end at 25466. That is the start for LoadString1141, whose 70 units
        /// end at 25536.
        /// </summary>
        public static string LoadString1140() { return Cache[1140] ?? DecodeAndCache(1140, 25397, 69); }
        public static string LoadString1141() { return Cache[1141] ?? DecodeAndCache(1141, 25466, 70); }
        public static string LoadString1142() { return Cache[1142] ?? DecodeAndCache(1142, 25536, 35); }
        public static string LoadString1143() { return Cache[1143] ?? DecodeAndCache(1143, 25571, 61); }
        public static string LoadString1144() { return Cache[1144] ?? DecodeAndCache(1144, 25632, 38); }
        public static string LoadString1145() { return Cache[1145] ?? DecodeAndCache(1145, 25670, 8); }
        public static string LoadString1146() { return Cache[1146] ?? DecodeAndCache(1146, 25678, 5); }
        public static string LoadString1147() { return Cache[1147] ?? DecodeAndCache(1147, 25683, 16); }
        public static string LoadString1148() { return Cache[1148] ?? DecodeAndCache(1148, 25699, 15); }
        public static string LoadString1149() { return Cache[1149] ?? DecodeAndCache(1149, 25714, 59); }
        public static string LoadString1150() { return Cache[1150] ?? DecodeAndCache(1150, 25773, 15); }
        public static string LoadString1151() { return Cache[1151] ?? DecodeAndCache(1151, 25788, 17); }
        public static string LoadString1152() { return Cache[1152] ?? DecodeAndCache(1152, 25805, 12); }
        public static string LoadString1153() { return Cache[1153] ?? DecodeAndCache(1153, 25817, 15); }
        public static string LoadString1154() { return Cache[1154] ?? DecodeAndCache(1154, 25832, 17); }
        public static string LoadString1155() { return Cache[1155] ?? DecodeAndCache(1155, 25849, 18); }
        public static string LoadString1156() { return Cache[1156] ?? DecodeAndCache(1156, 25867, 13); }
        public static string LoadString1157() { return Cache[1157] ?? DecodeAndCache(1157, 25880, 11); }
        public static string LoadString1158() { return Cache[1158] ?? DecodeAndCache(1158, 25891, 68); }
        /// <summary>
        /// Length 92 from 25959 ends at 26051. The next entry starts there and holds a single unit.
        /// </summary>
        public static string LoadString1159() { return Cache[1159] ?? DecodeAndCache(1159, 25959, 92); }
        /// <summary>
        /// A one-unit run at 26051 means LoadString1161 starts at 26052, one past this start.
        /// </summary>
        public static string LoadString1160() { return Cache[1160] ?? DecodeAndCache(1160, 26051, 1); }
        public static string LoadString1161() { return Cache[1161] ?? DecodeAndCache(1161, 26052, 14); }
        public static string LoadString1162() { return Cache[1162] ?? DecodeAndCache(1162, 26066, 15); }
        public static string LoadString1163() { return Cache[1163] ?? DecodeAndCache(1163, 26081, 14); }
        public static string LoadString1164() { return Cache[1164] ?? DecodeAndCache(1164, 26095, 13); }
        public static string LoadString1165() { return Cache[1165] ?? DecodeAndCache(1165, 26108, 19); }
        public static string LoadString1166() { return Cache[1166] ?? DecodeAndCache(1166, 26127, 18); }
        public static string LoadString1167() { return Cache[1167] ?? DecodeAndCache(1167, 26145, 12); }
        public static string LoadString1168() { return Cache[1168] ?? DecodeAndCache(1168, 26157, 43); }
        public static string LoadString1169() { return Cache[1169] ?? DecodeAndCache(1169, 26200, 36); }
        public static string LoadString1170() { return Cache[1170] ?? DecodeAndCache(1170, 26236, 10); }
        public static string LoadString1171() { return Cache[1171] ?? DecodeAndCache(1171, 26246, 29); }
        public static string LoadString1172() { return Cache[1172] ?? DecodeAndCache(1172, 26275, 24); }
        /// <summary>
        /// From 26299, 70 units end at 26369 for LoadString1174. Its 40 units then reach 26409.
        /// </summary>
        public static string LoadString1173() { return Cache[1173] ?? DecodeAndCache(1173, 26299, 70); }
        public static string LoadString1174() { return Cache[1174] ?? DecodeAndCache(1174, 26369, 40); }
        public static string LoadString1175() { return Cache[1175] ?? DecodeAndCache(1175, 26409, 32); }
        public static string LoadString1176() { return Cache[1176] ?? DecodeAndCache(1176, 26441, 28); }
        public static string LoadString1177() { return Cache[1177] ?? DecodeAndCache(1177, 26469, 36); }
        public static string LoadString1178() { return Cache[1178] ?? DecodeAndCache(1178, 26505, 3); }
        public static string LoadString1179() { return Cache[1179] ?? DecodeAndCache(1179, 26508, 21); }
        public static string LoadString1180() { return Cache[1180] ?? DecodeAndCache(1180, 26529, 37); }
        public static string LoadString1181() { return Cache[1181] ?? DecodeAndCache(1181, 26566, 73); }
        public static string LoadString1182() { return Cache[1182] ?? DecodeAndCache(1182, 26639, 65); }
        public static string LoadString1183() { return Cache[1183] ?? DecodeAndCache(1183, 26704, 60); }
        public static string LoadString1184() { return Cache[1184] ?? DecodeAndCache(1184, 26764, 11); }
        public static string LoadString1185() { return Cache[1185] ?? DecodeAndCache(1185, 26775, 74); }
        /// <summary>
        /// Length 81 from 26849 ends at 26930, the start of LoadString1187. That entry's 9 units
        /// then bring the chain to 26939.
        /// </summary>
        public static string LoadString1186() { return Cache[1186] ?? DecodeAndCache(1186, 26849, 81); }
        public static string LoadString1187() { return Cache[1187] ?? DecodeAndCache(1187, 26930, 9); }
        /// <summary>
        /// Entries 1188 and 1189 each take one unit, at 26939 and 26940. LoadString1190 therefore
        /// starts at 26941.
        /// </summary>
        public static string LoadString1188() { return Cache[1188] ?? DecodeAndCache(1188, 26939, 1); }
        public static string LoadString1189() { return Cache[1189] ?? DecodeAndCache(1189, 26940, 1); }
        public static string LoadString1190() { return Cache[1190] ?? DecodeAndCache(1190, 26941, 16); }
        public static string LoadString1191() { return Cache[1191] ?? DecodeAndCache(1191, 26957, 16); }
        public static string LoadString1192() { return Cache[1192] ?? DecodeAndCache(1192, 26973, 11); }
        public static string LoadString1193() { return Cache[1193] ?? DecodeAndCache(1193, 26984, 37); }
        public static string LoadString1194() { return Cache[1194] ?? DecodeAndCache(1194, 27021, 39); }
        public static string LoadString1195() { return Cache[1195] ?? DecodeAndCache(1195, 27060, 5); }
        public static string LoadString1196() { return Cache[1196] ?? DecodeAndCache(1196, 27065, 14); }
        public static string LoadString1197() { return Cache[1197] ?? DecodeAndCache(1197, 27079, 12); }
        public static string LoadString1198() { return Cache[1198] ?? DecodeAndCache(1198, 27091, 26); }
        public static string LoadString1199() { return Cache[1199] ?? DecodeAndCache(1199, 27117, 56); }
        public static string LoadString1200() { return Cache[1200] ?? DecodeAndCache(1200, 27173, 12); }
        public static string LoadString1201() { return Cache[1201] ?? DecodeAndCache(1201, 27185, 50); }
        public static string LoadString1202() { return Cache[1202] ?? DecodeAndCache(1202, 27235, 28); }
        public static string LoadString1203() { return Cache[1203] ?? DecodeAndCache(1203, 27263, 5); }
        public static string LoadString1204() { return Cache[1204] ?? DecodeAndCache(1204, 27268, 9); }
        public static string LoadString1205() { return Cache[1205] ?? DecodeAndCache(1205, 27277, 56); }
        /// <summary>
        /// Entry 1205 ends at 27277 + 56 = 27333. This single-unit entry sits there, and
        /// LoadString1207 starts at 27334.
        /// </summary>
        public static string LoadString1206() { return Cache[1206] ?? DecodeAndCache(1206, 27333, 1); }
        public static string LoadString1207() { return Cache[1207] ?? DecodeAndCache(1207, 27334, 26); }
        public static string LoadString1208() { return Cache[1208] ?? DecodeAndCache(1208, 27360, 14); }
        public static string LoadString1209() { return Cache[1209] ?? DecodeAndCache(1209, 27374, 4); }
        public static string LoadString1210() { return Cache[1210] ?? DecodeAndCache(1210, 27378, 26); }
        public static string LoadString1211() { return Cache[1211] ?? DecodeAndCache(1211, 27404, 19); }
        public static string LoadString1212() { return Cache[1212] ?? DecodeAndCache(1212, 27423, 4); }
        public static string LoadString1213() { return Cache[1213] ?? DecodeAndCache(1213, 27427, 15); }
        public static string LoadString1214() { return Cache[1214] ?? DecodeAndCache(1214, 27442, 9); }
        public static string LoadString1215() { return Cache[1215] ?? DecodeAndCache(1215, 27451, 46); }
        public static string LoadString1216() { return Cache[1216] ?? DecodeAndCache(1216, 27497, 12); }
        public static string LoadString1217() { return Cache[1217] ?? DecodeAndCache(1217, 27509, 17); }
        public static string LoadString1218() { return Cache[1218] ?? DecodeAndCache(1218, 27526, 66); }
        public static string LoadString1219() { return Cache[1219] ?? DecodeAndCache(1219, 27592, 51); }
        public static string LoadString1220() { return Cache[1220] ?? DecodeAndCache(1220, 27643, 43); }
        /// <summary>
        /// Entries 1221 and 1222 both have length 52 but read separate runs. 27686 + 52 = 27738
        /// starts 1222, which then reaches 27790.
        /// </summary>
        public static string LoadString1221() { return Cache[1221] ?? DecodeAndCache(1221, 27686, 52); }
        public static string LoadString1222() { return Cache[1222] ?? DecodeAndCache(1222, 27738, 52); }
        public static string LoadString1223() { return Cache[1223] ?? DecodeAndCache(1223, 27790, 50); }
        public static string LoadString1224() { return Cache[1224] ?? DecodeAndCache(1224, 27840, 44); }
        public static string LoadString1225() { return Cache[1225] ?? DecodeAndCache(1225, 27884, 44); }
        public static string LoadString1226() { return Cache[1226] ?? DecodeAndCache(1226, 27928, 38); }
        public static string LoadString1227() { return Cache[1227] ?? DecodeAndCache(1227, 27966, 9); }
        public static string LoadString1228() { return Cache[1228] ?? DecodeAndCache(1228, 27975, 21); }
        public static string LoadString1229() { return Cache[1229] ?? DecodeAndCache(1229, 27996, 6); }
        public static string LoadString1230() { return Cache[1230] ?? DecodeAndCache(1230, 28002, 7); }
        /// <summary>
        /// From 28009, 59 units end at 28068. That is the start of LoadString1232, whose 42 units
        /// end at 28110.
        /// </summary>
        public static string LoadString1231() { return Cache[1231] ?? DecodeAndCache(1231, 28009, 59); }
        public static string LoadString1232() { return Cache[1232] ?? DecodeAndCache(1232, 28068, 42); }
        public static string LoadString1233() { return Cache[1233] ?? DecodeAndCache(1233, 28110, 27); }
        public static string LoadString1234() { return Cache[1234] ?? DecodeAndCache(1234, 28137, 45); }
        public static string LoadString1235() { return Cache[1235] ?? DecodeAndCache(1235, 28182, 38); }
        public static string LoadString1236() { return Cache[1236] ?? DecodeAndCache(1236, 28220, 26); }
        public static string LoadString1237() { return Cache[1237] ?? DecodeAndCache(1237, 28246, 14); }
        /// <summary>
        /// Entries 1238 and 1239 are both 3 units long. They cover 28260 to 28263 and 28263 to
        /// 28266, and LoadString1240 picks up at 28266.
        /// </summary>
        public static string LoadString1238() { return Cache[1238] ?? DecodeAndCache(1238, 28260, 3); }
        public static string LoadString1239() { return Cache[1239] ?? DecodeAndCache(1239, 28263, 3); }
        public static string LoadString1240() { return Cache[1240] ?? DecodeAndCache(1240, 28266, 7); }
        public static string LoadString1241() { return Cache[1241] ?? DecodeAndCache(1241, 28273, 7); }
        public static string LoadString1242() { return Cache[1242] ?? DecodeAndCache(1242, 28280, 14); }
        public static string LoadString1243() { return Cache[1243] ?? DecodeAndCache(1243, 28294, 47); }
        public static string LoadString1244() { return Cache[1244] ?? DecodeAndCache(1244, 28341, 4); }
        public static string LoadString1245() { return Cache[1245] ?? DecodeAndCache(1245, 28345, 59); }
        public static string LoadString1246() { return Cache[1246] ?? DecodeAndCache(1246, 28404, 7); }
        public static string LoadString1247() { return Cache[1247] ?? DecodeAndCache(1247, 28411, 11); }
        public static string LoadString1248() { return Cache[1248] ?? DecodeAndCache(1248, 28422, 11); }
        public static string LoadString1249() { return Cache[1249] ?? DecodeAndCache(1249, 28433, 14); }
        /// <summary>
        /// Length 44 from 28447 ends at 28491, the start of entry 1251. That entry's 26 units end
        /// at 28517.
        /// </summary>
        public static string LoadString1250() { return Cache[1250] ?? DecodeAndCache(1250, 28447, 44); }
        public static string LoadString1251() { return Cache[1251] ?? DecodeAndCache(1251, 28491, 26); }
        public static string LoadString1252() { return Cache[1252] ?? DecodeAndCache(1252, 28517, 23); }
        public static string LoadString1253() { return Cache[1253] ?? DecodeAndCache(1253, 28540, 3); }
        public static string LoadString1254() { return Cache[1254] ?? DecodeAndCache(1254, 28543, 41); }
        public static string LoadString1255() { return Cache[1255] ?? DecodeAndCache(1255, 28584, 14); }
        public static string LoadString1256() { return Cache[1256] ?? DecodeAndCache(1256, 28598, 9); }
        public static string LoadString1257() { return Cache[1257] ?? DecodeAndCache(1257, 28607, 11); }
        public static string LoadString1258() { return Cache[1258] ?? DecodeAndCache(1258, 28618, 19); }
        public static string LoadString1259() { return Cache[1259] ?? DecodeAndCache(1259, 28637, 18); }
        /// <summary>
        /// Entry 1259 ends at 28637 + 18 = 28655, this entry's start. This entry's 31 units then
        /// end at 28686 for LoadString1261.
        /// </summary>
        public static string LoadString1260() { return Cache[1260] ?? DecodeAndCache(1260, 28655, 31); }
        public static string LoadString1261() { return Cache[1261] ?? DecodeAndCache(1261, 28686, 40); }
        public static string LoadString1262() { return Cache[1262] ?? DecodeAndCache(1262, 28726, 42); }
        /// <summary>
        /// This is the last accessor, using Cache slot 1263. Its run ends at 28768 + 39 = 28807, so
        /// an entry added after it would start at 28807 to keep the chain unbroken. The whole range
        /// spans 28807 − 23558 = 5249 units over 204 accessors.
        /// </summary>
        public static string LoadString1263() { return Cache[1263] ?? DecodeAndCache(1263, 28768, 39); }
    }
}
