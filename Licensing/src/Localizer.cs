/*
 * Picks one interface language code from a fixed list of five and replaces known interface texts
 * with their translation in that language. The first read of Language loads the saved option,
 * checks it through Normalize, and keeps the result in a static field. Normalize falls back to the
 * two-letter name of the current UI culture and then to a fixed default. Localize uses the cached
 * code to pick one slot in the translation table and otherwise returns the text it was given.
 * FormatLocalized runs Localize first and then fills in the arguments, so the translated template
 * decides where the arguments go.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Licensing {
    /// <summary>
    /// Everything is static, and the cached language is shared by every caller in the process.
    /// </summary>
    internal static class Localizer {
        /// <summary>
        /// The position of a code in this array is meaningful. Position 0 is the language the
        /// source texts are already written in, so Localize returns them unchanged. Positions 1 to
        /// 4 map to slots 0 to 3 of each translation array. Reordering this array silently changes
        /// which translation every text gets.
        /// </summary>
        public static readonly string[] SupportedLanguages = new[] { Strings.aei(), Strings.aeh(), Strings.aej(), Strings.aek(), Strings.ael() };
        /// <summary>
        /// Holds five entries, the same count as SupportedLanguages, so a name and a code can be
        /// paired by position as long as both arrays keep the same order.
        /// </summary>
        public static readonly string[] LanguageNames = new[] { Strings.aem(), Strings.aen(), Strings.aeo(), Strings.aep(), Strings.aeq() };

        /// <summary>
        /// Holds the resolved language code. It is null until the getter or setter of Language
        /// first runs, and the getter uses that null to know it still has to read the settings.
        /// </summary>
        private static string language;

        /// <summary>
        /// Maps each source text, matched exactly and case-sensitively, to four translations in the
        /// order of SupportedLanguages positions 1 to 4. A slot that repeats the key keeps that
        /// text unchanged for that language. Several keys share identical arrays. The collection
        /// initializer calls Add, so two keys returning the same string would throw during type
        /// initialization, and every use of the class would then fail. Keep the keys distinct and
        /// every array at four entries when adding rows.
        /// </summary>
        private static readonly Dictionary<string, string[]> translations = new Dictionary<string, string[]> {
            { Strings.ru(), new[] { Strings.aer(), Strings.aes(), Strings.aet(), Strings.aeu() } },
            { Strings.rv(), new[] { Strings.aev(), Strings.aew(), Strings.aex(), Strings.aey() } },
            { Strings.tn(), new[] { Strings.aez(), Strings.afa(), Strings.afb(), Strings.afc() } },
            { Strings.to(), new[] { Strings.afd(), Strings.afe(), Strings.aff(), Strings.afg() } },
            { Strings.tq(), new[] { Strings.afh(), Strings.afi(), Strings.afj(), Strings.afk() } },
            { Strings.afl(), new[] { Strings.afm(), Strings.afn(), Strings.afo(), Strings.afp() } },
            { Strings.tr(), new[] { Strings.afq(), Strings.afr(), Strings.afs(), Strings.aft() } },
            { Strings.ts(), new[] { Strings.afu(), Strings.afv(), Strings.afw(), Strings.afx() } },
            { Strings.afy(), new[] { Strings.afy(), Strings.afz(), Strings.afy(), Strings.aga() } },
            { Strings.rj(), new[] { Strings.agb(), Strings.agc(), Strings.agd(), Strings.age() } },
            { Strings.rk(), new[] { Strings.agf(), Strings.agg(), Strings.agh(), Strings.agi() } },
            { Strings.rr(), new[] { Strings.agj(), Strings.agk(), Strings.agl(), Strings.agm() } },
            { Strings.rs(), new[] { Strings.agn(), Strings.ago(), Strings.agp(), Strings.agq() } },
            { Strings.rn(), new[] { Strings.agr(), Strings.ags(), Strings.agt(), Strings.agu() } },
            { Strings.ry(), new[] { Strings.agv(), Strings.agw(), Strings.agx(), Strings.agy() } },
            { Strings.sb(), new[] { Strings.agz(), Strings.aha(), Strings.ahb(), Strings.ahc() } },
            { Strings.sd(), new[] { Strings.ahd(), Strings.ahe(), Strings.ahf(), Strings.ahg() } },
            { Strings.sg(), new[] { Strings.ahh(), Strings.ahi(), Strings.ahj(), Strings.ahk() } },
            { Strings.sh(), new[] { Strings.ahl(), Strings.ahm(), Strings.ahl(), Strings.ahn() } },
            { Strings.sq(), new[] { Strings.aho(), Strings.ahp(), Strings.ahq(), Strings.ahr() } },
            { Strings.sy(), new[] { Strings.ahs(), Strings.aht(), Strings.ahu(), Strings.ahv() } },
            { Strings.sz(), new[] { Strings.ahw(), Strings.ahx(), Strings.ahy(), Strings.ahz() } },
            { Strings.uc(), new[] { Strings.aia(), Strings.aib(), Strings.aic(), Strings.aid() } },
            { Strings.uk(), new[] { Strings.aie(), Strings.aif(), Strings.aig(), Strings.aih() } },
            { Strings.ul(), new[] { Strings.aii(), Strings.aij(), Strings.aik(), Strings.ail() } },
            { Strings.um(), new[] { Strings.aim(), Strings.ain(), Strings.aio(), Strings.aip() } },
            { Strings.uo(), new[] { Strings.aiq(), Strings.air(), Strings.ais(), Strings.ait() } },
            { Strings.vc(), new[] { Strings.aiu(), Strings.aiv(), Strings.aiw(), Strings.aix() } },
            { Strings.vd(), new[] { Strings.aiy(), Strings.aiz(), Strings.aja(), Strings.ajb() } },
            { Strings.ve(), new[] { Strings.ajc(), Strings.ajd(), Strings.aje(), Strings.ajf() } },
            { Strings.vf(), new[] { Strings.ajg(), Strings.ajh(), Strings.aji(), Strings.ajj() } },
            { Strings.vg(), new[] { Strings.ajk(), Strings.ajl(), Strings.ajm(), Strings.ajn() } },
            { Strings.vh(), new[] { Strings.ajo(), Strings.vh(), Strings.ajp(), Strings.ajq() } },
            { Strings.vi(), new[] { Strings.ajr(), Strings.ajs(), Strings.ajt(), Strings.aju() } },
            { Strings.xe(), new[] { Strings.ajv(), Strings.ajw(), Strings.ajx(), Strings.ajy() } },
            { Strings.xu(), new[] { Strings.ajz(), Strings.aka(), Strings.akb(), Strings.akc() } },
            { Strings.xw(), new[] { Strings.akd(), Strings.ake(), Strings.akf(), Strings.akg() } },
            { Strings.xy(), new[] { Strings.akh(), Strings.aki(), Strings.akj(), Strings.akk() } },
            { Strings.yb(), new[] { Strings.akl(), Strings.akm(), Strings.akn(), Strings.ako() } },
            { Strings.yc(), new[] { Strings.akp(), Strings.akq(), Strings.akr(), Strings.aks() } },
            { Strings.yd(), new[] { Strings.akt(), Strings.aku(), Strings.akv(), Strings.akw() } },
            { Strings.ye(), new[] { Strings.akx(), Strings.aky(), Strings.akz(), Strings.ala() } },
            { Strings.yf(), new[] { Strings.alb(), Strings.alc(), Strings.ald(), Strings.ale() } },
            { Strings.yg(), new[] { Strings.alf(), Strings.alg(), Strings.alh(), Strings.ali() } },
            { Strings.yh(), new[] { Strings.alj(), Strings.alk(), Strings.all(), Strings.alm() } },
            { Strings.yi(), new[] { Strings.aln(), Strings.alo(), Strings.alp(), Strings.alq() } },
            { Strings.yj(), new[] { Strings.alr(), Strings.als(), Strings.alt(), Strings.alu() } },
            { Strings.yk(), new[] { Strings.alv(), Strings.alw(), Strings.alx(), Strings.aly() } },
            { Strings.yl(), new[] { Strings.alz(), Strings.ama(), Strings.amb(), Strings.amc() } },
            { Strings.ym(), new[] { Strings.amd(), Strings.ame(), Strings.amf(), Strings.amg() } },
            { Strings.yn(), new[] { Strings.amh(), Strings.ami(), Strings.amj(), Strings.amk() } },
            { Strings.zb(), new[] { Strings.aml(), Strings.amm(), Strings.amn(), Strings.amo() } },
            { Strings.ze(), new[] { Strings.amp(), Strings.amq(), Strings.amr(), Strings.ams() } },
            { Strings.zf(), new[] { Strings.amt(), Strings.amu(), Strings.amv(), Strings.amw() } },
            { Strings.zg(), new[] { Strings.amx(), Strings.amy(), Strings.amz(), Strings.ana() } },
            { Strings.zi(), new[] { Strings.anb(), Strings.anc(), Strings.ane(), Strings.anf() } },
            { Strings.zt(), new[] { Strings.ang(), Strings.anh(), Strings.ani(), Strings.anj() } },
            { Strings.zu(), new[] { Strings.ank(), Strings.anl(), Strings.anm(), Strings.ann() } },
            { Strings.zv(), new[] { Strings.ano(), Strings.anp(), Strings.anq(), Strings.anr() } },
            { Strings.zx(), new[] { Strings.zx(), Strings.ans(), Strings.ant(), Strings.ans() } },
            { Strings.zy(), new[] { Strings.anu(), Strings.anv(), Strings.anw(), Strings.anx() } },
            { Strings.aaa(), new[] { Strings.any(), Strings.anz(), Strings.aoa(), Strings.aob() } },
            { Strings.aae(), new[] { Strings.aoc(), Strings.aod(), Strings.aoe(), Strings.aof() } },
            { Strings.aaf(), new[] { Strings.aog(), Strings.aoh(), Strings.aoi(), Strings.aoj() } },
            { Strings.aag(), new[] { Strings.aok(), Strings.aol(), Strings.aom(), Strings.aon() } },
            { Strings.aah(), new[] { Strings.aoo(), Strings.aop(), Strings.aoq(), Strings.aor() } },
            { Strings.aai(), new[] { Strings.aos(), Strings.aos(), Strings.aot(), Strings.aou() } },
            { Strings.aaj(), new[] { Strings.aov(), Strings.aow(), Strings.aox(), Strings.aoy() } },
            { Strings.aak(), new[] { Strings.aoz(), Strings.apa(), Strings.apb(), Strings.apc() } },
            { Strings.aal(), new[] { Strings.apd(), Strings.ape(), Strings.apf(), Strings.apg() } },
            { Strings.abm(), new[] { Strings.aph(), Strings.api(), Strings.apj(), Strings.apk() } },
            { Strings.abl(), new[] { Strings.apl(), Strings.apm(), Strings.apn(), Strings.apo() } },
            { Strings.abo(), new[] { Strings.app(), Strings.apq(), Strings.apr(), Strings.aps() } },
            { Strings.abn(), new[] { Strings.apt(), Strings.apu(), Strings.apv(), Strings.apw() } },
            { Strings.abs(), new[] { Strings.apx(), Strings.apy(), Strings.apz(), Strings.aqa() } },
            { Strings.abr(), new[] { Strings.aqb(), Strings.aqc(), Strings.aqd(), Strings.aqe() } },
            { Strings.abu(), new[] { Strings.aqf(), Strings.aqg(), Strings.aqh(), Strings.aqi() } },
            { Strings.aby(), new[] { Strings.aqj(), Strings.aqk(), Strings.aql(), Strings.aqm() } },
            { Strings.aca(), new[] { Strings.aqn(), Strings.aqo(), Strings.aqp(), Strings.aqq() } },
            { Strings.acb(), new[] { Strings.aqr(), Strings.aqs(), Strings.aqt(), Strings.aqu() } },
            { Strings.acc(), new[] { Strings.aqv(), Strings.aqw(), Strings.aqx(), Strings.aqy() } },
            { Strings.acd(), new[] { Strings.aqz(), Strings.ara(), Strings.arb(), Strings.arc() } },
            { Strings.ace(), new[] { Strings.ard(), Strings.are(), Strings.arf(), Strings.arg() } },
            { Strings.acf(), new[] { Strings.arh(), Strings.ari(), Strings.arj(), Strings.ark() } },
            { Strings.acg(), new[] { Strings.acg(), Strings.arl(), Strings.arm(), Strings.arn() } },
            { Strings.ach(), new[] { Strings.ach(), Strings.aro(), Strings.arp(), Strings.arq() } },
            { Strings.aci(), new[] { Strings.arr(), Strings.ars(), Strings.art(), Strings.aru() } },
            { Strings.acj(), new[] { Strings.arv(), Strings.arw(), Strings.arx(), Strings.ary() } },
            { Strings.ack(), new[] { Strings.arz(), Strings.asa(), Strings.asb(), Strings.asc() } },
            { Strings.acn(), new[] { Strings.asd(), Strings.ase(), Strings.asf(), Strings.asg() } },
            { Strings.act(), new[] { Strings.ash(), Strings.asi(), Strings.asj(), Strings.ask() } },
            { Strings.acw(), new[] { Strings.asl(), Strings.asm(), Strings.asn(), Strings.aso() } },
            { Strings.acy(), new[] { Strings.asp(), Strings.asq(), Strings.asr(), Strings.ass() } },
            { Strings.ada(), new[] { Strings.ast(), Strings.asu(), Strings.asv(), Strings.asw() } },
            { Strings.rb(), new[] { Strings.agj(), Strings.agk(), Strings.agl(), Strings.agm() } },
            { Strings.asx(), new[] { Strings.asy(), Strings.asz(), Strings.ata(), Strings.atb() } },
            { Strings.atc(), new[] { Strings.atd(), Strings.ate(), Strings.atf(), Strings.atg() } },
            { Strings.ath(), new[] { Strings.ati(), Strings.atj(), Strings.atk(), Strings.atl() } },
            { Strings.atm(), new[] { Strings.atn(), Strings.ato(), Strings.atp(), Strings.atq() } },
            { Strings.atr(), new[] { Strings.ats(), Strings.att(), Strings.atu(), Strings.atv() } },
            { Strings.tu(), new[] { Strings.atw(), Strings.atx(), Strings.aty(), Strings.atz() } },
            { Strings.aua(), new[] { Strings.aub(), Strings.auc(), Strings.aud(), Strings.aue() } },
            { Strings.auf(), new[] { Strings.aug(), Strings.auh(), Strings.aui(), Strings.auj() } },
            { Strings.auk(), new[] { Strings.aul(), Strings.aum(), Strings.aun(), Strings.auo() } },
            { Strings.aup(), new[] { Strings.auq(), Strings.aur(), Strings.aus(), Strings.aut() } },
            { Strings.auu(), new[] { Strings.auv(), Strings.auw(), Strings.aux(), Strings.auy() } },
            { Strings.auz(), new[] { Strings.ava(), Strings.avb(), Strings.avc(), Strings.avd() } },
            { Strings.ave(), new[] { Strings.avf(), Strings.avf(), Strings.avg(), Strings.avh() } },
            { Strings.avi(), new[] { Strings.avj(), Strings.avk(), Strings.avl(), Strings.avm() } },
            { Strings.avn(), new[] { Strings.avo(), Strings.avp(), Strings.avq(), Strings.avr() } },
            { Strings.avs(), new[] { Strings.avt(), Strings.avf(), Strings.avu(), Strings.avv() } },
            { Strings.avw(), new[] { Strings.avx(), Strings.avy(), Strings.avz(), Strings.awa() } },
            { Strings.awb(), new[] { Strings.awc(), Strings.awd(), Strings.awe(), Strings.awf() } },
            { Strings.awg(), new[] { Strings.awh(), Strings.awi(), Strings.awj(), Strings.awk() } },
            { Strings.awl(), new[] { Strings.awm(), Strings.awn(), Strings.awo(), Strings.awp() } },
            { Strings.awq(), new[] { Strings.awr(), Strings.aws(), Strings.awt(), Strings.awu() } },
            { Strings.awv(), new[] { Strings.aww(), Strings.awx(), Strings.awy(), Strings.awz() } },
            { Strings.axa(), new[] { Strings.axb(), Strings.axc(), Strings.axd(), Strings.axe() } },
            { Strings.axf(), new[] { Strings.axg(), Strings.axh(), Strings.axi(), Strings.axj() } },
            { Strings.axk(), new[] { Strings.axl(), Strings.axm(), Strings.axn(), Strings.axo() } },
            { Strings.axp(), new[] { Strings.axq(), Strings.axr(), Strings.axs(), Strings.axt() } },
            { Strings.axu(), new[] { Strings.axv(), Strings.axw(), Strings.axx(), Strings.axy() } },
            { Strings.axz(), new[] { Strings.aya(), Strings.ayb(), Strings.ayc(), Strings.ayd() } },
            { Strings.aye(), new[] { Strings.ayf(), Strings.ayg(), Strings.ayh(), Strings.ayi() } },
            { Strings.ayj(), new[] { Strings.ayk(), Strings.ayl(), Strings.aym(), Strings.ayn() } },
            { Strings.ayo(), new[] { Strings.ayp(), Strings.ayq(), Strings.ayr(), Strings.ays() } },
            { Strings.ayt(), new[] { Strings.ayu(), Strings.ayv(), Strings.ayw(), Strings.ayx() } },
            { Strings.ayy(), new[] { Strings.ayz(), Strings.aza(), Strings.azb(), Strings.azc() } },
            { Strings.azd(), new[] { Strings.aze(), Strings.azf(), Strings.azg(), Strings.azh() } },
            { Strings.azi(), new[] { Strings.azj(), Strings.azk(), Strings.azl(), Strings.azm() } },
            { Strings.azn(), new[] { Strings.azo(), Strings.azp(), Strings.azq(), Strings.azr() } },
            { Strings.azs(), new[] { Strings.azt(), Strings.azu(), Strings.azv(), Strings.azw() } },
            { Strings.azx(), new[] { Strings.azy(), Strings.azz(), Strings.baa(), Strings.bab() } },
            { Strings.bac(), new[] { Strings.bad(), Strings.bae(), Strings.baf(), Strings.bag() } },
            { Strings.bah(), new[] { Strings.bai(), Strings.baj(), Strings.bak(), Strings.bal() } },
            { Strings.bam(), new[] { Strings.ban(), Strings.bao(), Strings.bap(), Strings.baq() } },
            { Strings.bar(), new[] { Strings.bas(), Strings.bat(), Strings.bau(), Strings.bav() } },
            { Strings.baw(), new[] { Strings.bax(), Strings.bay(), Strings.baz(), Strings.bba() } },
            { Strings.bbb(), new[] { Strings.bbc(), Strings.bbd(), Strings.bbe(), Strings.bbf() } },
            { Strings.bbg(), new[] { Strings.bbh(), Strings.bbi(), Strings.bbj(), Strings.bbk() } },
            { Strings.bbl(), new[] { Strings.bbm(), Strings.bbn(), Strings.bbo(), Strings.bbp() } },
            { Strings.bbq(), new[] { Strings.bbr(), Strings.bbs(), Strings.bbt(), Strings.bbu() } },
            { Strings.bbv(), new[] { Strings.bbw(), Strings.bbx(), Strings.bby(), Strings.bbz() } },
            { Strings.bca(), new[] { Strings.bca(), Strings.bcb(), Strings.bcc(), Strings.bcd() } },
            { Strings.bce(), new[] { Strings.bcf(), Strings.bcg(), Strings.bch(), Strings.bci() } },
            { Strings.bcj(), new[] { Strings.bck(), Strings.bcl(), Strings.bcm(), Strings.bcn() } },
            { Strings.bco(), new[] { Strings.bcp(), Strings.bcq(), Strings.bcr(), Strings.bcs() } },
            { Strings.bct(), new[] { Strings.bcu(), Strings.bcv(), Strings.bcw(), Strings.bcx() } },
            { Strings.bcy(), new[] { Strings.zk(), Strings.bcz(), Strings.bda(), Strings.bdb() } },
            { Strings.bdc(), new[] { Strings.bdd(), Strings.bde(), Strings.bdf(), Strings.bdg() } },
            { Strings.bdh(), new[] { Strings.bdi(), Strings.bdj(), Strings.bdk(), Strings.bdl() } },
            { Strings.bdm(), new[] { Strings.bdn(), Strings.bdo(), Strings.bdp(), Strings.bdq() } },
            { Strings.bdr(), new[] { Strings.bds(), Strings.bdt(), Strings.bdu(), Strings.bdv() } },
            { Strings.bdw(), new[] { Strings.bdx(), Strings.bdy(), Strings.bdz(), Strings.bea() } },
            { Strings.beb(), new[] { Strings.bec(), Strings.bed(), Strings.bee(), Strings.bef() } },
            { Strings.beg(), new[] { Strings.beh(), Strings.bei(), Strings.bej(), Strings.bek() } },
            { Strings.zh(), new[] { Strings.bel(), Strings.bem(), Strings.ben(), Strings.beo() } },
            { Strings.aav(), new[] { Strings.aav(), Strings.aav(), Strings.bep(), Strings.beq() } },
            { Strings.aaw(), new[] { Strings.aaw(), Strings.aaw(), Strings.ber(), Strings.bes() } },
            { Strings.aax(), new[] { Strings.aax(), Strings.bet(), Strings.beu(), Strings.bev() } },
            { Strings.bew(), new[] { Strings.bex(), Strings.bey(), Strings.bez(), Strings.bfa() } },
            { Strings.zw(), new[] { Strings.bfb(), Strings.bfc(), Strings.bfd(), Strings.bfe() } },
            { Strings.ui(), new[] { Strings.bff(), Strings.bfg(), Strings.bfh(), Strings.bfi() } },
            { Strings.acr(), new[] { Strings.bfj(), Strings.bfk(), Strings.bfl(), Strings.bfm() } },
            { Strings.ro(), new[] { Strings.bfn(), Strings.bfo(), Strings.bfp(), Strings.bfq() } },
            { Strings.bfr(), new[] { Strings.bfs(), Strings.bft(), Strings.bfu(), Strings.bfv() } },
            { Strings.bfw(), new[] { Strings.bfx(), Strings.bfy(), Strings.bfz(), Strings.bga() } },
            { Strings.bgb(), new[] { Strings.bgc(), Strings.bgd(), Strings.bge(), Strings.bgf() } },
            { Strings.bgg(), new[] { Strings.bgh(), Strings.bgi(), Strings.bgj(), Strings.bgk() } },
            { Strings.bgl(), new[] { Strings.bgm(), Strings.bgn(), Strings.bgo(), Strings.bgp() } },
            { Strings.bgq(), new[] { Strings.bgr(), Strings.bgs(), Strings.bgt(), Strings.bgu() } },
            { Strings.bgv(), new[] { Strings.bgw(), Strings.bgx(), Strings.bgy(), Strings.bgz() } },
            { Strings.bha(), new[] { Strings.bhb(), Strings.bhc(), Strings.bhd(), Strings.bhe() } },
            { Strings.bhf(), new[] { Strings.bhg(), Strings.bhh(), Strings.bhi(), Strings.bhj() } }
        };

        /// <summary>
        /// Reads are lazy: the first read resolves and caches the code, and later reads return the
        /// cached value without touching the settings again.
        /// </summary>
        public static string Language {
            get {
                // The check and the assignment are not locked. Two first reads at the same time
                // can both load the settings, but each stores the result of the same steps.
                if (language == null) {
                    // Serves as the candidate when loading the settings fails. It still goes
                    // through Normalize, so it is only kept if it is one of the supported codes.
                    string configured = Strings.se();
                    // Any exception from loading or reading the settings is swallowed here. A
                    // missing or broken settings store therefore never stops the interface from
                    // getting a language; it just leads to the fallback candidate.
                    try { configured = AppSettings.Load().PrimaryOption; } catch { }
                    // Normalize guarantees that an unsupported saved value is never cached. For
                    // example, a saved code that differs from a supported one only in letter case
                    // fails the exact match and is replaced by the culture-based choice.
                    language = Normalize(configured);
                }
                return language;
            }
            // Setting a value also normalizes it, so an unsupported code is not stored. Setting
            // null does not bring back the lazy settings read; it stores the culture-based choice
            // instead. After any set, the saved settings are not read again.
            set {
                language = Normalize(value);
            }
        }

        /// <summary>
        /// Returns the value itself if it exactly matches a supported code. Otherwise it returns
        /// the current UI culture's two-letter language name if that is supported, and otherwise
        /// SupportedLanguages[1].
        /// </summary>
        private static string Normalize(string value) {
            // Array.IndexOf compares with string equality, so the match is ordinal and
            // case-sensitive. The empty check makes an empty saved option fall through to the
            // culture, the same as null.
            if (!string.IsNullOrEmpty(value) && Array.IndexOf(SupportedLanguages, value) >= 0) return value;
            // Preset to the final default so that a failing culture lookup still leaves a usable
            // candidate for the check below.
            string sys = Strings.aeh();
            // Only the two-letter part of the culture is used, so regional variants of one
            // language all lead to the same code.
            try { sys = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName; } catch { }
            // If the culture's language is not in the list, the default at position 1 is used
            // rather than position 0. An unsupported system language therefore gets translated
            // texts rather than the untranslated source texts.
            return Array.IndexOf(SupportedLanguages, sys) >= 0 ? sys : Strings.aeh();
        }

        /// <summary>
        /// Returns the translation for the current language, or the input unchanged when it is
        /// null, not in the table, or has no translation in that slot. It never throws for a
        /// missing entry.
        /// </summary>
        public static string Localize(string text) {
            // Reading Language here triggers the one-time settings load on the first call.
            string lang = Language;
            // Null is returned before the lookup because Dictionary.TryGetValue throws on a null
            // key. The position-0 language skips the table entirely, since the source texts are
            // already in that language.
            if (lang == Strings.aei() || text == null) return text;
            string[] localized;
            // The lookup is on the whole text, so a text with different spacing, punctuation or
            // case than its key is not found and comes back unchanged.
            if (translations.TryGetValue(text, out localized)) {
                // Turns the language position into a slot index by skipping position 0. For
                // example, the code at position 3 gives k = 2, the third translation. A cached
                // code that is somehow not in the list gives IndexOf -1, so k = -2, and the range
                // check below rejects it.
                int k = Array.IndexOf(SupportedLanguages, lang) - 1;
                // The bounds and emptiness checks let a short array or an empty slot fall back to
                // the source text instead of throwing or showing a blank label.
                if (k >= 0 && k < localized.Length && !string.IsNullOrEmpty(localized[k])) return localized[k];
            }
            // This is the path for texts with no table entry; they are shown exactly as passed in.
            return text;
        }
        /// <summary>
        /// Translates the template before filling in the arguments. Each translation must therefore
        /// keep the same numbered placeholders as its source text, or the arguments end up in the
        /// wrong place.
        /// </summary>
        public static string FormatLocalized(string text, params object[] args) {
            // string.Format throws FormatException when the translated template refers to an
            // argument index that args does not have. It throws ArgumentNullException when text is
            // null, because Localize passes null straight through.
            return string.Format(Localize(text), args);
        }
    }
}
