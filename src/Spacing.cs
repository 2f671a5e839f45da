/*
 * Inserts spaces inside runs of Hangul syllables and leaves every other character where it is.
 * Correct splits the text into words at non-syllable characters and passes each word of two or
 * more syllables to Splits. Splits runs a handler for each trigger syllable, such as 수, 것, 거 or 때.
 * Each handler tests neighbouring syllables against word lists and final consonants, then records
 * a rule id through Mark in one array that all handlers share for that word. Correct rebuilds the
 * word with a space before each recorded position and, when given a list, adds the ids to it in
 * order.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Dadeum {
    // 패턴 기반 단위 띄어쓰기. 모호하면 건드리지 않는다.
    public static class Spacing {
        /// <summary>
        /// Texts longer than this are returned unchanged, as are null and empty ones.
        /// </summary>
        public const int MaxLength = 256;
        /// <summary>
        /// Nieun and Rieul are the final-consonant indexes that Final yields for ㄴ and ㄹ.
        /// </summary>
        const int Nieun = 4;
        const int Rieul = 8;
        /// <summary>
        /// Syllables that form a noun of their own with a following 수, such as 홀수 or 실수, so Su
        /// leaves them joined.
        /// </summary>
        const string SuNouns = "실말별술홀철골";
        /// <summary>
        /// Stems after which 수 is still split when it ends the word or when only a final particle
        /// follows it.
        /// </summary>
        const string SuStems = "할될볼올쓸잘알놀울을를럴쩔걸줄칠팔풀빌질";
        /// <summary>
        /// Su uses the first entry that matches right after 수; each entry starts with a different
        /// syllable, so the order does not change which one matches.
        /// </summary>
        static readonly string[] SuParticles = { "밖에", "조차", "마저", "도", "가", "는", "를", "만" };
        static readonly string[] GeotParticles = { "이", "은", "도", "만", "을" };
        /// <summary>
        /// Endings that must fill the whole rest of the word after 것 for it to be split, because
        /// Tail needs an exact match: 것이다 qualifies, but an unlisted longer ending does not.
        /// </summary>
        static readonly string[] GeotTails = {
            "이", "을", "은", "도", "만", "과", "보다", "처럼", "만큼", "뿐", "들", "들이", "들을", "들은", "들도", "들의", "이다", "입니다",
            "이에요", "이야", "이지", "이지만", "이고", "이며", "이니", "이니까", "이라", "이라고", "이라는", "이라면", "이란", "이라서",
            "이었다", "이었고", "이었는데", "이었어", "이었어요", "이었습니다", "인데", "인지", "인가", "인가요", "일까", "일까요", "일지", "일지도",
            "으로", "으로는", "으로도", "에", "에는", "에도", "에서", "이나", "이든", "이든지", "이면", "까지", "마저", "조차", "이요", "이죠", "이네",
            "이네요", "이군", "이잖아", "이므로", "임", "임을", "의"};
        static readonly string[] GeoTails = {
            "야", "예요", "에요", "다", "지", "지요", "죠", "고", "면", "냐", "요", "는", "를", "도", "만", "라고", "랑", "잖아",
            "잖아요", "네", "네요", "임", "였어", "였다", "였는데", "였어요", "였지", "인데", "인지", "일까", "일걸", "야말로", "니까", "니깐",
            "보다", "처럼", "밖에", "만큼", "든가", "였음"};
        /// <summary>
        /// A leading ^ makes EndsWithListed match only at the start of the word.
        /// </summary>
        static readonly string[] GeotNouns = { "^날것", "^탈것", "^들것", "^별것", "^군것" };
        static readonly string[] GeoNouns = { "선거", "근거", "철거", "설거", "열거", "은거", "별거", "일거", "본거", "연거", "군거", "전거", "준거", "논거" };
        /// <summary>
        /// First syllables that let a two-syllable word ending in 거, such as 할거, be split; such a
        /// word still needs an ㄴ or ㄹ final and must not be in GeoNouns.
        /// </summary>
        const string GeoEndStems = "할갈올볼쓸살알줄될한간온본산된쓴준난탄낸큰단긴먼찬짠";
        static readonly string[] TtaeNouns = { "물때" };
        static readonly string[] TtaeTails = {
            "는", "도", "마다", "까지", "부터", "만", "에", "에는", "에도", "에만", "가", "를", "의", "면", "나", "라도", "처럼",
            "와", "랑", "엔", "보다", "이면", "마저", "조차", "이다", "였다", "야", "였어", "예요", "이에요", "인데", "이나", "이든", "이라도" };
        static readonly string[] DeutNouns = { "그럴듯", "반듯", "번듯", "불현듯" };
        static readonly string[] JulParticles = { "도", "은", "을", "만", "는", "이" };
        static readonly string[] JulVerbs = { "알", "몰", "모르", "모를", "아는", "안다" };
        const string JeokStems = "본한간온난든쓴은던운탄준낸된친산린른진긴핀";
        static readonly string[] JeokParticles = { "이", "은", "도", "는" };
        static readonly string[] ExistenceVerbs = { "있", "없" };
        static readonly string[] HadaVerbs = { "하", "한", "할", "합", "해", "했", "되", "된", "될", "됩", "돼", "됐" };
        static readonly string[] TeNouns = { "이를테" };
        static readonly string[] TeTails = { "니", "니까", "고", "야", "지", "지만", "다", "요", "면" };
        const string RiNouns = "멀널달실물";
        static readonly string[] RiParticles = { "가", "는", "도", "만" };
        static readonly string[] GePredicates = {
            "아니", "아냐", "있", "없", "좋", "낫", "나아", "맞", "많", "중요", "문제", "어때" };

        // 띄어쓰기를 고친 문자열. rules가 있으면 적용한 규칙 표식을 차례로 담는다.
        public static string Correct(string text) { return Correct(text, null); }

        public static string Correct(string text, List<string> rules) {
            // Null comes back as an empty string, while empty or over-long text comes back as the
            // same instance.
            if (String.IsNullOrEmpty(text) || text.Length > MaxLength) return text ?? "";
            StringBuilder b = null;
            int copied = 0, i = 0;
            while (i < text.Length) {
                // Only precomposed syllables form words, so spaces, punctuation, Latin letters and
                // loose jamo act as separators and are copied as they are.
                if (!Syllable(text[i])) { i++; continue; }
                int j = i;
                while (j < text.Length && Syllable(text[j])) j++;
                // One-syllable words are skipped because Mark never records index 0, so they could
                // not gain a space.
                if (j - i >= 2) {
                    string word = text.Substring(i, j - i);
                    // For 할수있다, marks come back at 1 and 2, so the loop below writes 할 수 있다 and
                    // adds ko-space-su twice to rules.
                    string[] marks = Splits(word);
                    if (marks != null) {
                        // The builder is created only when the first word changes, so text with no
                        // change returns the original string object.
                        if (b == null) b = new StringBuilder(text.Length + 8);
                        // copied is the index up to which text has already been appended; this
                        // step brings over everything between the last changed word and this one.
                        b.Append(text, copied, i - copied);
                        for (int k = 0; k < word.Length; k++) {
                            // The space goes before the syllable, so a mark at k splits the word
                            // between k-1 and k.
                            if (marks[k] != null) {
                                b.Append(' ');
                                if (rules != null) rules.Add(marks[k]);
                            }
                            b.Append(word[k]);
                        }
                        copied = j;
                    }
                }
                i = j;
            }
            // Appends whatever follows the last changed word.
            return b == null ? text : b.Append(text, copied, text.Length - copied).ToString();
        }

        // 한 단어의 분리 지점과 각 지점을 설명하는 규칙 표식. 항목이 null인 곳은 건드리지 않는다.
        static string[] Splits(string w) {
            // marks[k] holds the rule id for a space before syllable k; Mark keeps the first id
            // written, so the handler that reaches a position first wins it.
            string[] marks = new string[w.Length];
            bool any = false;
            for (int i = 0; i < w.Length; i++) {
                switch (w[i]) {
                case '수': any |= Su(w, i, marks); break;
                case '것': any |= Geot(w, i, marks, GeotTails, GeotNouns, null, "ko-space-geot"); break;
                case '거': any |= Geot(w, i, marks, GeoTails, GeoNouns, GeoEndStems, "ko-space-geo"); break;
                case '때': any |= Ttae(w, i, marks); break;
                case '줄': any |= Jul(w, i, marks); break;
                case '적': any |= Jeok(w, i, marks); break;
                case '듯': any |= Deut(w, i, marks); break;
                case '야': any |= Eoya(w, i, marks); break;
                case '테': case '텐': any |= Te(w, i, marks); break;
                case '리': any |= Ri(w, i, marks); break;
                case '뻔': any |= After(w, i, marks, Rieul, "ko-space-ppeon"); break;
                case '중': any |= Jung(w, i, marks); break;
                case '게': any |= Ge(w, i, marks); break;
                }
            }
            // Null tells Correct to copy the word unchanged.
            return any ? marks : null;
        }

        // '수'는 의존명사다. "할 수 있다"만이 아니라 "다 할 수가 있다"처럼 조사가 낀 형태도 언어학적으로는
        // 같은 구성이므로 함께 띄운다.
        static bool Su(string w, int i, string[] marks) {
            int previous = i - 1;
            // 수 at the start of a word splits only before a following 있.
            if (previous < 0) return At(w, 1, "있") && Mark(marks, 1, "ko-space-su");
            char before = w[previous];
            // 수 needs an ㄹ-final syllable before it, such as 할 or 볼, that is not in SuNouns.
            if (Final(before) != Rieul || Contains(SuNouns, before)) return false;
            int next = i + 1;
            // A bare 수 that ends the word, as in 할수, splits only after a SuStems syllable.
            if (next == w.Length) return Contains(SuStems, before) && Mark(marks, i, "ko-space-su");
            // & is used instead of && so that both positions get marked, since Mark returns true
            // in every case.
            if (Existence(w, next)) return Mark(marks, i, "ko-space-su") & Mark(marks, next, "ko-space-su");
            foreach (string p in SuParticles) {
                if (!At(w, next, p)) continue;
                int end = next + p.Length;
                // A particle that ends the word is enough on its own, except for 를.
                if (end == w.Length) return p != "를" && Contains(SuStems, before) && Mark(marks, i, "ko-space-su");
                // Otherwise 있 or 없 must follow the particle, so 할수가없다 becomes 할 수가 없다; the first
                // matching particle decides the result even when this test fails.
                return Existence(w, end) && Mark(marks, i, "ko-space-su") & Mark(marks, end, "ko-space-su");
            }
            return false;
        }

        // 관형형(ㄴ·ㄹ 받침) 뒤의 '것·거'를 띄우고, '것 같-', '것이 있-/없-/아니-' 꼴의 뒷말도 띄운다.
        static bool Geot(string w, int i, string[] marks, string[] tails, string[] nouns, string endStems, string id) {
            int next = i + 1;
            bool apart = false;
            // The predicate is split even when 것/거 itself is not: in 그것같다, 그 has no final, so the
            // result is 그것 같다. 같이 stays attached.
            if (At(w, next, "같") && !At(w, next, "같이")) {
                apart |= Mark(marks, next, id);
            } else {
                foreach (string p in GeotParticles) {
                    // The particle must be followed by at least one more syllable.
                    if (!At(w, next, p) || next + p.Length >= w.Length) continue;
                    int end = next + p.Length;
                    if (Existence(w, end) || At(w, end, "아니")
                        || At(w, end, "같") && !At(w, end, "같이")) {
                        apart |= Mark(marks, end, id);
                        break;
                    }
                }
            }
            // A word that starts with 것 or 거 can only take the predicate split.
            if (i == 0) return apart;
            // Only an ㄴ or ㄹ final on the syllable before lets 것/거 itself be split.
            int before = Final(w[i - 1]);
            if (before != Nieun && before != Rieul || EndsWithListed(w, i, nouns)) return apart;
            // 뒷말을 띄우지 않았다면 '것·거' 뒤에는 아는 조사나 어미만 온다.
            if (!apart && next < w.Length && !Tail(w, next, tails)) return false;
            // 두 글자 단어는 아는 어간으로 시작할 때만 띄운다.
            if (!apart && next == w.Length && i == 1 && endStems != null && !Contains(endStems, w[0])) return false;
            // In 먹을것이없다, 이 followed by 없 marks 4, and 을 has final ㄹ, so 2 is marked too, giving 먹을
            // 것이 없다.
            return Mark(marks, i, id) | apart;
        }

        // '때'는 명사로 앞말과 띄어 쓰고 '때문'은 한 단어다. '물때'는 예외다.
        static bool Ttae(string w, int i, string[] marks) {
            if (i == 0) return false;
            // 때문 splits before 때 whatever the syllable before it, so 그것때문에 becomes 그것 때문에.
            if (At(w, i + 1, "문")) return Mark(marks, i, "ko-space-ttaemun");
            // Otherwise 때 needs an ㄹ final before it and must end the word or be followed by
            // exactly one TtaeTails entry, so 갈때는 becomes 갈 때는.
            if (Final(w[i - 1]) == Rieul && !EndsWithListed(w, i, TtaeNouns)
                && (i + 1 == w.Length || Tail(w, i + 1, TtaeTails))) return Mark(marks, i, "ko-space-ttae");
            return false;
        }

        // '-ㄹ 줄 알-/모르-'. '줄'과 뒤따르는 동사를 띄운다.
        static bool Jul(string w, int i, string[] marks) {
            if (i == 0 || Final(w[i - 1]) != Rieul) return false;
            // Verb searches from i+1, so a real match is never 0, and 0 can safely mean none: 할줄몰라
            // becomes 할 줄 몰라.
            int verb = Verb(w, i + 1, JulParticles, JulVerbs);
            return verb > 0 && Mark(marks, i, "ko-space-jul") & Mark(marks, verb, "ko-space-jul");
        }

        // '-ㄴ 적이 있-/없-'.
        static bool Jeok(string w, int i, string[] marks) {
            // The syllable before 적 must be in JeokStems; its final consonant is not tested.
            if (i == 0 || !Contains(JeokStems, w[i - 1])) return false;
            // In 가본적이있다, 이 sits at 3 and 있 at 4, so 2 and 4 are marked, giving 가본 적이 있다.
            int verb = Verb(w, i + 1, JeokParticles, ExistenceVerbs);
            return verb > 0 && Mark(marks, i, "ko-space-jeok") & Mark(marks, verb, "ko-space-jeok");
        }

        // 관형형 뒤의 '듯'은 의존명사다. 목록에 있는 낱말(반듯 등)은 건드리지 않는다.
        static bool Deut(string w, int i, string[] marks) {
            if (i == 0) return false;
            int c = Final(w[i - 1]);
            // 할듯 becomes 할 듯, while 반듯 matches DeutNouns and is left alone.
            return (c == Nieun || c == Rieul) && !EndsWithListed(w, i, DeutNouns) && Mark(marks, i, "ko-space-deut");
        }

        // '-아야/-어야' 뒤에 오는 '하다·되다'를 띄운다.
        static bool Eoya(string w, int i, string[] marks) {
            // The syllable before 야 must have no final and one of the vowels EoVowel accepts; a
            // word that ends in 야 is skipped.
            if (i == 0 || i + 1 >= w.Length || Final(w[i - 1]) != 0 || !EoVowel(w[i - 1])) return false;
            foreach (string verb in HadaVerbs) {
                // The space goes after 야, not before it, so 해야한다 becomes 해야 한다.
                if (At(w, i + 1, verb)) return Mark(marks, i + 1, "ko-space-eoya");
            }
            return false;
        }

        // '-ㄹ 테-'와 '-ㄹ 텐데'를 띄운다. '이를테면'은 건드리지 않는다.
        static bool Te(string w, int i, string[] marks) {
            // 이를테면 is excluded through TeNouns before any tail is tested.
            if (i == 0 || Final(w[i - 1]) != Rieul || EndsWithListed(w, i, TeNouns)) return false;
            // 텐 needs 데 next, and 테 needs the rest of the word to be exactly one TeTails entry, so
            // 할테니 becomes 할 테니.
            bool ok = w[i] == '텐' ? At(w, i + 1, "데") : Tail(w, i + 1, TeTails);
            return ok && Mark(marks, i, "ko-space-te");
        }

        // '-ㄹ 리(가) 있-/없-/만무'. '멀리'처럼 한 단어인 것은 제외한다.
        static bool Ri(string w, int i, string[] marks) {
            // RiNouns holds syllables such as 멀 and 달, because in 멀리 or 달리 the 리 belongs to the
            // word.
            if (i == 0 || Final(w[i - 1]) != Rieul || Contains(RiNouns, w[i - 1])) return false;
            foreach (string p in RiParticles) {
                int e = i + 1 + p.Length;
                // A particle is required, so 리 directly followed by 없 is not split; e is where the
                // predicate must start.
                if (!At(w, i + 1, p) || !Existence(w, e) && !At(w, e, "만무")) continue;
                // 그럴리가없다 becomes 그럴 리가 없다.
                return Mark(marks, i, "ko-space-ri") & Mark(marks, e, "ko-space-ri");
            }
            return false;
        }

        // 관형형 '-는/-던' 뒤의 '중'을 띄운다.
        static bool Jung(string w, int i, string[] marks) {
            // Tests for the syllables 는 and 던 themselves, not for any ㄴ final, so 하는중 becomes 하는
            // 중.
            return i > 0 && (w[i - 1] == '는' || w[i - 1] == '던') && Mark(marks, i, "ko-space-jung");
        }

        // 관형형 '-는/-던' 뒤의 '게'를 띄우고, 뒤따르는 서술어도 띄운다.
        static bool Ge(string w, int i, string[] marks) {
            if (i == 0 || w[i - 1] != '는' && w[i - 1] != '던') return false;
            int k = i + 1;
            // A 게 that ends the word is split on its own; otherwise a GePredicates entry must
            // follow, as when 하는게좋다 becomes 하는 게 좋다.
            if (k == w.Length) return Mark(marks, i, "ko-space-ge");
            foreach (string p in GePredicates) {
                if (At(w, k, p)) return Mark(marks, i, "ko-space-ge") & Mark(marks, k, "ko-space-ge");
            }
            return false;
        }

        // 앞 글자의 받침이 final이면 띄운다(예: '-ㄹ 뻔').
        static bool After(string w, int i, string[] marks, int final, string id) {
            // Splits passes Rieul (ㄹ) for 뻔, so 죽을뻔 becomes 죽을 뻔.
            return i > 0 && Final(w[i - 1]) == final && Mark(marks, i, id);
        }

        /// <summary>
        /// Returns the index where a verb from verbs begins, either at j itself or after one
        /// particle, or 0 for none; the verbs are tried at j before any particle.
        /// </summary>
        static int Verb(string w, int j, string[] particles, string[] verbs) {
            foreach (string v in verbs) if (At(w, j, v)) return j;
            foreach (string p in particles) {
                if (!At(w, j, p)) continue;
                foreach (string v in verbs) if (At(w, j + p.Length, v)) return j + p.Length;
            }
            return 0;
        }

        static bool Existence(string w, int k) {
            return At(w, k, "있") || At(w, k, "없");
        }

        static bool Tail(string w, int j, string[] tails) {
            // True only when one entry covers the whole rest of the word from j, so a prefix match
            // is not enough.
            foreach (string t in tails) if (t.Length == w.Length - j && At(w, j, t)) return true;
            return false;
        }

        // '^'가 앞에 붙은 명사는 단어 첫머리에서 시작할 때만 일치한다('날것'에는 '것'을 띄지 않는다).
        static bool EndsWithListed(string w, int i, string[] nouns) {
            // Checks that the syllables before i spell the noun without its last syllable; the
            // syllable at i is taken to be that last one and is not compared.
            foreach (string n in nouns) {
                bool exact = n[0] == '^';
                string word = exact ? n.Substring(1) : n;
                int start = i - word.Length + 1;
                if (start < 0 || exact && start != 0) continue;
                if (At(w, start, word.Substring(0, word.Length - 1))) return true;
            }
            return false;
        }

        static bool Mark(string[] marks, int i, string id) {
            // Records nothing for index 0, for an index past the word or for a position that
            // already has an id, yet returns true in every case so it can close a && chain.
            if (i > 0 && i < marks.Length && marks[i] == null) marks[i] = id;
            return true;
        }

        static bool At(string w, int i, string s) {
            // Returns false instead of throwing when i is negative or s would run past the end of
            // the word.
            return i >= 0 && i + s.Length <= w.Length && String.CompareOrdinal(w, i, s, 0, s.Length) == 0;
        }

        static bool Contains(string set, char c) { return set.IndexOf(c) >= 0; }
        /// <summary>
        /// 44032 to 55203 is the Unicode range of precomposed Hangul syllables, U+AC00 to U+D7A3.
        /// </summary>
        static bool Syllable(char c) { return c >= 44032 && c <= 55203; }
        /// <summary>
        /// Syllables are ordered by initial, then vowel, then one of 28 finals, so the remainder is
        /// the final index: 0 for none, 4 for ㄴ, 8 for ㄹ.
        /// </summary>
        static int Final(char c) { return (c - 44032) % 28; }
        static bool EoVowel(char c) {
            // Vowel index; the accepted ones are ㅏ, ㅐ, ㅓ, ㅕ, ㅘ, ㅙ and ㅝ, as in 가야, 해야, 서야, 켜야, 봐야,
            // 돼야 and 줘야.
            int v = (c - 44032) / 28 % 21;
            return v == 0 || v == 1 || v == 4 || v == 6 || v == 9 || v == 10 || v == 14;
        }
    }
}
