using System;
using System.Collections.Generic;
using System.Text;

namespace TacticsGame.Roster
{
    /// <summary>
    /// Order-2 Markov-chain fantasy-name generator. Trains on an embedded corpus
    /// of handcrafted fantasy names and produces single-word names between 4 and 9
    /// characters with a fantasy-flavoured syllabic cadence.
    ///
    /// <para>
    /// Order-2 chains (two-char prefix -> next-char distribution) produce names with
    /// the right balance: not so random they read as tokens, not so copied they
    /// repeat the source names. Singular words only.
    /// </para>
    ///
    /// <para>
    /// Default singleton via <see cref="Default"/>; corpus is static so the same
    /// process shares one trained model across all callers.
    /// </para>
    /// </summary>
    public class FantasyNameGenerator
    {
        /// <summary>
        /// Length of the prefix used as a chain key. Only training names longer than this
        /// contribute.
        /// </summary>
        private readonly int _order;
        /// <summary>
        /// Successor lists keep duplicates, so a uniform pick from a list weights each next
        /// character by how often it followed the key in the corpus.
        /// </summary>
        private readonly Dictionary<string, List<char>> _chain = new Dictionary<string, List<char>>();
        /// <summary>
        /// Distinct opening prefixes. They are deduplicated, so each is picked with equal chance
        /// however many names share it.
        /// </summary>
        private readonly List<string> _starts = new List<string>();
        private readonly Random _rng;
        private readonly int _minLen;
        private readonly int _maxLen;

        /// <summary>
        /// Built on the first read of Default and reused after that.
        /// </summary>
        private static FantasyNameGenerator _default;

        /// <summary>Lazily-built shared generator with the embedded corpus, order-2 chains,
        /// and 4..9 char range. Subsequent calls return the same instance.</summary>
        public static FantasyNameGenerator Default =>
            _default ?? (_default = new FantasyNameGenerator(DefaultCorpus));

        /// <summary>
        /// Build a generator from <paramref name="trainingData"/> with the given
        /// Markov order and length bounds. Pass <c>seed = -1</c> (default) for a
        /// non-deterministic RNG; pass a non-negative value for tests / reproducibility.
        /// </summary>
        public FantasyNameGenerator(IEnumerable<string> trainingData, int order = 2, int minLen = 4, int maxLen = 9, int seed = -1)
        {
            _order = order;
            _minLen = minLen;
            _maxLen = maxLen;
            // Any negative seed gives an unseeded Random. A fixed non-negative seed with the same
            // corpus and settings repeats the same name sequence.
            _rng = seed < 0 ? new Random() : new Random(seed);
            Train(trainingData);
        }

        private void Train(IEnumerable<string> names)
        {
            foreach (var rawName in names)
            {
                // Training is case-insensitive. Next() restores a capital only on the first
                // letter.
                var name = rawName.ToLower();
                if (name.Length <= _order) continue;

                var start = name.Substring(0, _order);
                if (!_starts.Contains(start)) _starts.Add(start);

                // Each window of _order characters maps to the character after it. With order 2,
                // "kael" adds ka -> e and ae -> l.
                for (int i = 0; i < name.Length - _order; i++)
                {
                    var key = name.Substring(i, _order);
                    var next = name[i + _order];
                    if (!_chain.TryGetValue(key, out var arr))
                        _chain[key] = arr = new List<char>();
                    arr.Add(next);
                }
            }
        }

        /// <summary>
        /// Generate one fantasy name. Retries up to 100 times to land a
        /// length-in-range result; falls back to a hardcoded fallback
        /// (<c>"Aldric"</c>) otherwise. Output is title-cased on the first letter.
        /// </summary>
        public string Next()
        {
            for (int attempt = 0; attempt < 100; attempt++)
            {
                // Every name starts with a prefix that opened some corpus name. Next() needs at
                // least one trained start, because it indexes this list.
                var sb = new StringBuilder(_starts[_rng.Next(_starts.Count)]);
                // Growth stops at _maxLen, so the length check below can only fail on names that
                // are too short.
                while (sb.Length < _maxLen)
                {
                    // The start holds exactly _order characters, so there are always enough
                    // characters to take the last _order as the key.
                    var key = sb.ToString(sb.Length - _order, _order);
                    // A dead end: these last characters only ever ended corpus names.
                    if (!_chain.TryGetValue(key, out var candidates) || candidates.Count == 0)
                        break;
                    sb.Append(candidates[_rng.Next(candidates.Count)]);
                }

                var result = sb.ToString();
                // Short names from dead ends are thrown away, and a new attempt starts from a
                // fresh prefix.
                if (result.Length >= _minLen && result.Length <= _maxLen)
                    return char.ToUpper(result[0]) + result.Substring(1);
            }
            // Reached only after 100 failed attempts in a row.
            return "Aldric";
        }

        // Embedded training corpus. Hand-edits to tune quality go here.
        private static readonly string[] DefaultCorpus = {
            "Aldric","Brakken","Calder","Draven","Edrin","Fenric","Gareth","Halric","Irondar","Jareth",
            "Kael","Lorcan","Marthon","Norvik","Orvald","Percen","Rathan","Storn","Thadric","Ulvren",
            "Varkos","Wulfric","Zephron","Tormund","Corvyn","Beldric","Harketh","Rendal","Graven","Thundral",
            "Aelindra","Brielle","Celeste","Dariel","Elowen","Fiora","Gaelira","Helena","Isolde","Jessamine",
            "Kaelith","Lirien","Miravel","Nathiel","Orielle","Prielle","Rosenna","Seliene","Thessaly","Ularia",
            "Vaelith","Wynelle","Ysolde","Zariel","Amoryn","Ceridwen","Elwynn","Isariel","Melisande","Thessara",
            "Ash","Bren","Cade","Dain","Eira","Finn","Gale","Hale","Ivar","Jace",
            "Kira","Lorn","Mira","Neva","Orin","Pike","Riel","Sael","Tarn","Vale",
            "Wren","Yael","Zev","Rhys",
            "Azrathel","Belthazar","Cyranthos","Draelith","Entharon","Fyrenthos","Ghalindra","Heraziel",
            "Ithrandel","Jhaelon","Khalithor","Lythrandel","Mythrandel","Nytheris","Oxandrel","Pythandros",
            "Quorathel","Rythendal","Sythranor","Thyrindel","Aldwin","Brannon","Colwen","Dunstan","Emrys",
            "Fendrel","Gorwin","Hadley","Idris","Jormund","Kenric","Landon","Morvyn","Nestor","Oswin",
            "Phelan","Rodric","Sedric","Torvin","Ulfric","Vaughn","Warrick","Yorick","Brennan","Aethon",
            "Caelwyn","Elithar","Faelorn","Galathir","Ilmaren","Kelendor","Lotheris","Maelstyn","Netharis",
            "Orathyn","Quelindra","Raelisth","Sylvaren","Thalindor","Velanthos","Xerathyn","Zeraphel",
            "Astarien","Dawniel"
        };
    }
}
