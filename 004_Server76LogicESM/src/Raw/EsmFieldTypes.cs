/*
 * Holds fixed sets of four-letter field tags, packed into uints the same little-endian way as the
 * EsmSig constants, and answers membership tests on them, plus a range check on FormIDs. The sets
 * overlap, so one tag can pass several of the tests.
 */
namespace Server76.Logic.ESM.Raw {
    using System.Collections.Generic;

    public static class EsmFieldTypes
    {
        /// <summary>
        /// Packs the first four characters low byte first, so "EDID" gives 0x44494445, the value of
        /// EsmSig.EDID; a string shorter than four characters throws.
        /// </summary>
        private static uint Sig(string s) => (uint)(s[0] | (s[1] << 8) | (s[2] << 16) | (s[3] << 24));

        private static HashSet<uint> Set(params string[] sigs)
        {
            // Capacity is preset to the argument count; a repeated tag is stored once.
            var set = new HashSet<uint>(sigs.Length);
            foreach (var s in sigs) set.Add(Sig(s));
            return set;
        }

        public static readonly HashSet<uint> LStringSigs = Set(
            "ACTV", "ANAM", "ATTX", "BNAM", "BPTN", "BTXT", "CNAM", "DESC", "DNAM", "FMRN",
            "FNAM", "FULL", "HNAM", "ITXT", "LSST", "MNAM", "MPPN", "NAM0", "NAM1", "NNAM",
            "ONAM", "PBLT", "PBRT", "PEWR", "QMOT", "QRWT", "RDMP", "RNAM", "SHRT", "SNAM",
            "TTGP", "UNAM", "VNAM", "WNAM");

        public static readonly HashSet<uint> StringSigs = Set(
            "ALID", "ANAM", "ATKE", "ATKT", "BNAM", "BPNN", "BPNT", "BPVB", "BSMB", "CIS1",
            "CIS2", "CNAM", "CRVE", "DIMG", "DMDL", "DNAM", "DSTA", "DURL", "ECIL", "EDID",
            "ENAM", "ETDI", "ETIP", "FCHT", "FLTR", "FNAM", "FPRT", "FTAG", "FULL", "GNAM",
            "HLTX", "HNAM", "ICO2", "ICON", "INAM", "INRF", "IOVR", "JASF", "LNAM", "MCHT",
            "MIC2", "MICO", "MNAM", "MOD2", "MOD4", "MODL", "MPGN", "MPPM", "MPRT", "MSM0",
            "MSM1", "MTNM", "NAM0", "NAM1", "NAM2", "NAM3", "NAM4", "NAM5", "NAM7", "NAM8",
            "NAM9", "NAME", "NNAM", "OBST", "PEPI", "PEWI", "PHTN", "PNAM", "PRFI", "QMDN",
            "QQSK", "QQSV", "QTVR", "RNAM", "SAPT", "SCCM", "SCFC", "SGNM", "SNAM", "SSPN",
            "SWFI", "TNAM", "TTET", "TX00", "TX01", "TX02", "TX03", "TX04", "TX05", "TX06",
            "TX07", "TX08", "TX09", "TX10", "UNAM", "VNAM", "WMAP", "XMRK", "XWEM", "ZNAM");

        /// <summary>
        /// Every tag here also appears in LStringSigs, and FULL is in all three sets.
        /// </summary>
        public static readonly HashSet<uint> ReliableLStringSigs = Set(
            "FULL", "DESC", "SHRT", "ATTX", "BTXT", "ITXT", "TTGP", "RDMP", "QMOT", "QRWT",
            "PBLT", "PBRT", "PEWR", "MPPN", "LSST", "BPTN"
        );

        public static bool IsLString(uint sig) => LStringSigs.Contains(sig);
        public static bool IsReliableLString(uint sig) => ReliableLStringSigs.Contains(sig);
        public static bool IsString(uint sig) => StringSigs.Contains(sig);
        /// <summary>
        /// Rejects 0 and 0xFFFFFFFF, then accepts any id with a nonzero top byte, or else one whose
        /// low 24 bits are at least 0x800: 0x00000800 passes, 0x000007FF fails, 0x01000005 passes.
        /// </summary>
        public static bool IsPlausibleFormId(uint id) => id != 0 && id != uint.MaxValue && (id >> 24 != 0 || (id & 0xFFFFFF) >= 0x800);
    }
}
