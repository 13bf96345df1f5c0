using System;
using System.Collections.Generic;
using System.Globalization;

namespace MidgardPlus.Lodge
{
    /// <summary>A license a player has been granted, kept in the hunt book. It does not change from one meeting to the next.</summary>
    [Serializable]
    public sealed class LicenseRec
    {
        public long player;
        public string name = "";
        public int number;
        public int day;
        public long at;
        public int thing;
        public int rank;
        public int aff;
        public List<string> trials = new List<string>();
        public List<int> times = new List<int>();
        public int v = 1;
        public string path = "";
    }

    /// <summary>The stored book of the hunt: the licenses granted, the key of the last meeting
    /// that was run and the next license number.</summary>
    [Serializable]
    public sealed class HuntBook
    {
        public List<LicenseRec> licenses = new List<LicenseRec>();
        public string lastKey = "";
        public int next = 1;
        public int held;
        public int v = 1;
    }

    /// <summary>One place handed out, with the reach around it.</summary>
    [Serializable]
    public sealed class HuntSpot
    {
        public float x;
        public float y;
        public float z;
        public float r;
    }

    /// <summary>What the server passes down for one meeting. Every field has a default,
    /// so a missing field reads as a hunt that looks empty rather than one that is lost.</summary>
    [Serializable]
    public sealed class HuntView
    {
        public string phase = "";
        public string stage = "";
        public int index = -1;
        public string why = "";
        public float left;
        public int candidates;
        public List<HuntSpot> route = new List<HuntSpot>();
        public bool signed;
        public bool outed;
        public bool passed;
        public int have;
        public int need;
        public bool felled;
        public bool entered;
        public int stars;
        public HuntSpot ring = new HuntSpot();
        public HuntSpot area = new HuntSpot();
        public HuntSpot beast = new HuntSpot();
        public HuntSpot duel = new HuntSpot();
        public HuntSpot home = new HuntSpot();
        public string prey = "";
        public float health = 1f;
        public string champion = "";
        public int tier = 1;
        public int standing;
        public long ticket;
        public bool fast;
        public int number;
        public float nextIn = -1f;
        public List<string> trials = new List<string>();
    }

    /// <summary>The rules of a meeting: what runs when, when one is due, where places lie and who may sign.
    /// Nothing in here touches Unity.</summary>
    public static class HuntRules
    {
        /// <summary>
        /// The order here is the order the trials run in. Status falls back to the first entry when
        /// no stage is named, and PassedAll needs every entry, in any order.
        /// </summary>
        public static readonly string[] Stages = { Run, Track, Watch, Duel };

        /// <summary>
        /// Phase and reason values are compared as plain strings with what the server sends in
        /// HuntView, so changing one changes that exchange.
        /// </summary>
        public const string PhaseMuster = "muster";
        public const string PhaseStage = "stage";
        public const string PhaseRest = "rest";

        // What the trials are called, and why a hunter's run ended.
        public const string Run = "skeid";
        public const string Track = "spor";
        public const string Watch = "vaka";
        public const string Duel = "holm";

        public const string WhyTime = "time";
        public const string WhyDied = "died";
        public const string WhyLeft = "left";
        public const string WhyLate = "late";
        public const string WhyLost = "lost";
        public const string WhyStopped = "stopped";

        // Answers to a signer.
        public const string NoThing = "nothing";
        public const string NotNow = "not_now";
        public const string Far = "far";
        public const string LowRank = "rank";
        public const string HasLicense = "licensed";

        public const string Signed = "signed";
        public const string Off = "off";
        public const string Full = "full";

        public const float HomeReach = 30f;
        public const float CairnReach = 9f;
        public const float SignReach = 80f;
        public const float OutsideGrace = 12f;

        public const int LateMinutes = 10;

        // How long a trial lasts at the given scale, and the short fixed lengths of a fast run.
        public static int StageSeconds(string stage, float scale, bool fast)
        {
            if (fast)
            {
                switch (stage)
                {
                    case Run: return 120;
                    case Track: return 180;
                    case Watch: return 45;
                    default: return 150;
                }
            }

            // The scale is held to 0.5–3, so at scale 1.5 a track lasts 900 × 1.5 = 1350 seconds,
            // and any scale above 3 gives 2700.
            float s = Math.Max(0.5f, Math.Min(3f, scale));
            switch (stage)
            {
                case Run: return (int)Math.Round(420 * s);
                case Track: return (int)Math.Round(900 * s);
                case Watch: return (int)Math.Round(480 * s);
                default: return (int)Math.Round(300 * s);
            }
        }

        public static int RestSeconds(bool fast) { return fast ? 6 : 30; }
        public static int EnterSeconds(bool fast) { return fast ? 20 : 90; }
        public static int DuelMinSeconds(bool fast) { return fast ? 3 : LateMinutes; }
        public static int TrackMinSeconds(bool fast) { return fast ? 3 : 15; }
        /// <summary>
        /// Minutes are held to 1–60 here and in Due, so the countdown shown and the window Due
        /// opens stay the same length. A fast run always counts 25 seconds.
        /// </summary>
        public static int CountdownSeconds(int minutes, bool fast) { return fast ? 25 : Math.Max(1, Math.Min(60, minutes)) * 60; }

        /// <summary>Hour and minute out of 04:30 or 4:30.</summary>
        public static bool ParseTime(string text, out int hour, out int minute)
        {
            hour = 0;
            minute = 0;
            // "4:30", "4.30" and "4h30" all split into hour and minute. "4" or "4h" leaves the
            // minute at 0, because an empty second part is allowed.
            string[] parts = (text ?? "").Trim().Split(new[] { ':', '.', 'h' });
            if (parts.Length < 1 || parts.Length > 2 || !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out hour))
            {
                return false;
            }

            if (parts.Length == 2 && parts[1].Length > 0 && !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out minute))
            {
                return false;
            }

            return hour >= 0 && hour <= 23 && minute >= 0 && minute <= 59;
        }

        private static readonly string[] DayNames = { "sun", "mon", "tue", "wed", "thu", "fri", "sat" };

        /// <summary>A day is named by its first three letters: sun or sunday. Empty is no day;
        /// the single star, daily, every day and all are read as every day.</summary>
        public static bool DayListed(string days, DayOfWeek day)
        {
            string text = (days ?? "").Trim().ToLowerInvariant();
            if (text.Length == 0)
            {
                return false;
            }

            // These words must make up the whole text. Once the text is split, each word only has
            // to start with the three letters of a day.
            if (text == "*" || text == "daily" || text == "every day" || text == "all")
            {
                return true;
            }

            string name = DayNames[(int)day];
            string[] names = text.Split(new[] { ',', ' ', ';', '/' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < names.Length; i++)
            {
                if (names[i].Length >= 3 && names[i].Substring(0, 3) == name)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>Two dates out of "yyyy-mm-dd..yyyy-mm-dd", in whichever order they lie.</summary>
        public static bool ParseDates(string dates, out DateTime from, out DateTime to)
        {
            from = DateTime.MinValue;
            to = DateTime.MinValue;
            string text = (dates ?? "").Trim();
            if (text.Length == 0)
            {
                return false;
            }

            // One date on its own is a range of a single day.
            string[] parts = text.Split(new[] { ".." }, StringSplitOptions.None);
            if (parts.Length > 2)
            {
                return false;
            }

            if (!DateTime.TryParseExact(parts[0].Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out from))
            {
                return false;
            }

            if (parts.Length == 1)
            {
                to = from;
                return true;
            }

            if (!DateTime.TryParseExact(parts[1].Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out to))
            {
                return false;
            }

            if (to < from)
            {
                DateTime swap = from;
                from = to;
                to = swap;
            }

            return true;
        }

        /// <summary>A dated range decides the day on its own. With no dates, the listed days decide.</summary>
        public static bool OnDay(DateTime day, string days, string dates)
        {
            DateTime from;
            DateTime to;
            // If the dates are missing or do not parse, the listed days decide.
            if (ParseDates(dates, out from, out to))
            {
                return day.Date >= from.Date && day.Date <= to.Date;
            }

            return DayListed(days, day.DayOfWeek);
        }

        /// <summary>One meeting is one start at one date and time. This is the key that names it.</summary>
        public static string Key(DateTime start)
        {
            // The invariant culture keeps the stored last key the same whatever the machine's
            // language. Two starts within the same minute share one key.
            return start.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        }

        /// <summary>Whether a meeting is due now: its countdown has begun and it is less than ten minutes past
        /// its start. Yesterday, today and tomorrow are looked at, so a start near midnight is found; the last key
        /// stops a meeting that already ran from being run again.</summary>
        public static bool Due(DateTime now, string days, string dates, string time, int countdownMinutes, string lastKey, out DateTime start)
        {
            start = DateTime.MinValue;
            int hour;
            int minute;
            if (!ParseTime(time, out hour, out minute))
            {
                return false;
            }

            int countdown = Math.Max(1, Math.Min(60, countdownMinutes));
            // This looks at back = 1, 0, -1, that is yesterday, today and tomorrow. With a
            // 30-minute countdown, a 00:10 start tomorrow is due from 23:40 today, and a 23:55
            // start yesterday is still due until 00:05.
            for (int back = 1; back >= -1; back--)
            {
                DateTime day = now.Date.AddDays(-back);
                DateTime at = day.AddHours(hour).AddMinutes(minute);
                if (!OnDay(day, days, dates))
                {
                    continue;
                }

                // The window opens when the countdown begins and closes LateMinutes after the
                // start. The closing moment itself is already too late.
                if (now < at.AddMinutes(-countdown) || now >= at.AddMinutes(LateMinutes))
                {
                    continue;
                }

                if (Key(at) == (lastKey ?? ""))
                {
                    continue;
                }

                start = at;
                return true;
            }

            return false;
        }

        /// <summary>Seconds until the next start, looking up to 400 days ahead; -1 if there is none.</summary>
        public static double NextIn(DateTime now, string days, string dates, string time)
        {
            int hour;
            int minute;
            if (!ParseTime(time, out hour, out minute))
            {
                return -1;
            }

            for (int ahead = 0; ahead <= 400; ahead++)
            {
                DateTime day = now.Date.AddDays(ahead);
                DateTime at = day.AddHours(hour).AddMinutes(minute);
                // A start that falls exactly now is not counted, so the next one is looked for on
                // a later day.
                if (at <= now)
                {
                    continue;
                }

                if (OnDay(day, days, dates))
                {
                    return (at - now).TotalSeconds;
                }
            }

            return -1;
        }

        /// <summary>How far one point is from another on the flat ground that everything here is measured on.</summary>
        public static float Flat(float ax, float az, float bx, float bz)
        {
            float dx = ax - bx;
            float dz = az - bz;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        public static bool Inside(HuntSpot spot, float x, float z, float reach)
        {
            return spot != null && Flat(spot.x, spot.z, x, z) <= reach;
        }

        /// <summary>How far along the cairns a hunter is: one step on when standing within reach of the next cairn.</summary>
        public static int RouteStep(List<HuntSpot> route, int have, float x, float z)
        {
            if (route == null || have < 0 || have >= route.Count)
            {
                return have;
            }

            HuntSpot next = route[have];
            float reach = next.r > 0 ? next.r : CairnReach;
            return Inside(next, x, z, reach) ? have + 1 : have;
        }

        private static bool Land(Func<float, float, float> height, float water, float x, float z)
        {
            // Without a height source every point counts as land, which leaves Pick working on the
            // first draw.
            if (height == null)
            {
                return true;
            }

            float here = height(x, z);
            // The point must stand at least 1.5 above the water, and the ground may change by less
            // than 3.5 over 4 metres towards +x and towards +z.
            if (here < water + 1.5f)
            {
                return false;
            }

            float rise = Math.Abs(height(x + 4, z) - here);
            float fall = Math.Abs(height(x, z + 4) - here);
            return Math.Max(rise, fall) < 3.5f;
        }

        /// <summary>Picks a point on dry, fairly flat land between near and far from the centre. It needs only a
        /// source of numbers, so the same seed always gives the same point. If no try finds land, the first try is used.</summary>
        public static HuntSpot Pick(Random dice, float cx, float cz, float near, float far, Func<float, float, float> height, float water, float spread = -1f, float fromAngle = 0f)
        {
            HuntSpot fallback = null;
            for (int n = 0; n < 60; n++)
            {
                // The first 30 tries keep to the given spread around fromAngle. The last 30 may
                // fall anywhere around the centre.
                double angle = spread > 0 && n < 30
                    ? fromAngle + (dice.NextDouble() - 0.5) * spread
                    : dice.NextDouble() * Math.PI * 2;
                // If far is less than near, every try lands exactly at near.
                double reach = near + dice.NextDouble() * Math.Max(0f, far - near);
                float x = cx + (float)(Math.Cos(angle) * reach);
                float z = cz + (float)(Math.Sin(angle) * reach);

                if (!Land(height, water, x, z))
                {
                    if (fallback == null)
                    {
                        // Only the first failed try is kept. Sixty tries always produce either
                        // land or this fallback, so Pick never returns null.
                        fallback = new HuntSpot { x = x, z = z, y = height != null ? height(x, z) : 0f };
                    }

                    continue;
                }

                return new HuntSpot { x = x, z = z, y = height != null ? height(x, z) : 0f };
            }

            return fallback;
        }

        /// <summary>The path: two to eight cairns set round the centre, each a further piece round from a
        /// starting angle taken from the seed, and ending back at the centre.</summary>
        public static List<HuntSpot> Route(int seed, float cx, float cz, int cairns, Func<float, float, float> height, float water)
        {
            // Each try takes the same number of draws, so a seed on the same ground always gives
            // the same cairns.
            var dice = new Random(seed);
            var list = new List<HuntSpot>();
            int count = Math.Max(2, Math.Min(8, cairns));
            double angle = dice.NextDouble() * Math.PI * 2;
            for (int i = 0; i < count; i++)
            {
                float bearing = (float)(angle + i * (Math.PI * 2 / count));
                // The spread of π/count keeps the first tries within a quarter of a sector on each
                // side of the bearing. With 4 cairns the bearings are 90° apart and each cairn
                // stays within ±22.5°.
                HuntSpot spot = Pick(dice, cx, cz, 120f, 240f, height, water, (float)(Math.PI / count), bearing);
                spot.r = CairnReach;
                list.Add(spot);
            }

            // Home is the last entry, so the list holds count + 1 spots. Asking for 10 cairns
            // gives 8 cairns plus home.
            list.Add(new HuntSpot { x = cx, z = cz, y = height != null ? height(cx, cz) : 0f, r = HomeReach });
            return list;
        }

        /// <summary>Where the ring stands, 140 to 220 metres from the centre, sized by the number of candidates.</summary>
        public static HuntSpot Ring(int seed, float cx, float cz, int candidates, Func<float, float, float> height, float water)
        {
            // The seed is mixed with a fixed value so that the ring's draws differ from those
            // Beast and Route make with the plain seed.
            HuntSpot took = Pick(new Random(seed ^ 23063), cx, cz, 140f, 220f, height, water);
            took.r = RingRadius(candidates);
            return took;
        }

        public static float RingRadius(int candidates)
        {
            // For example, 10 candidates give 22 + 20 = 42. Zero or one candidate gives 24, and 19
            // or more give 60.
            return Math.Max(24f, Math.Min(60f, 22f + 2f * Math.Max(1, candidates)));
        }

        public static HuntSpot Beast(int seed, float cx, float cz, Func<float, float, float> height, float water)
        {
            HuntSpot took = Pick(new Random(seed), cx, cz, 200f, 340f, height, water);
            took.r = 6f;
            return took;
        }

        public static HuntSpot Area(int seed, HuntSpot beast)
        {
            var dice = new Random(seed ^ 11051);
            double angle = dice.NextDouble() * Math.PI * 2;
            // The area is centred 15 to 50 metres from the beast and reaches 70, so the beast
            // always lies inside it.
            double reach = 15 + dice.NextDouble() * 35;
            return new HuntSpot
            {
                x = beast.x + (float)(Math.Cos(angle) * reach),
                z = beast.z + (float)(Math.Sin(angle) * reach),
                y = beast.y,
                r = 70f,
            };
        }

        /// <summary>Where the bout is. One alone stands at the centre; more are set in a circle around it.</summary>
        public static HuntSpot DuelSpot(float cx, float cy, float cz, int slot, int of)
        {
            int members = Math.Max(1, of);
            if (members == 1)
            {
                return new HuntSpot { x = cx, y = cy, z = cz, r = 14f };
            }

            // The circle grows by 1.2 per member up to 40, which is reached at 27 members (8 +
            // 32.4).
            float reach = Math.Min(40f, 8f + members * 1.2f);
            double angle = slot * (Math.PI * 2 / members);
            return new HuntSpot { x = cx + (float)(Math.Cos(angle) * reach), y = cy, z = cz + (float)(Math.Sin(angle) * reach), r = 14f };
        }

        /// <summary>The number on a licence, at least four digits.</summary>
        public static string Number(int number)
        {
            // Shorter numbers are padded, so 7 prints as 0007. Longer numbers print in full, and
            // negative numbers print as 0000.
            return Math.Max(0, number).ToString("0000", CultureInfo.InvariantCulture);
        }

        public static LicenseRec Find(HuntBook book, long player)
        {
            // Player 0 stands for nobody and never matches a licence.
            return book == null || book.licenses == null || player == 0
                ? null
                : book.licenses.Find(l => l != null && l.player == player);
        }

        /// <summary>Sets a licence down in the book. A player who already holds one gets that one back.</summary>
        public static LicenseRec Grant(HuntBook book, long player, string name, int day, long at, List<string> trials, List<int> times)
        {
            if (book == null || player == 0)
            {
                return null;
            }

            book.licenses = book.licenses ?? new List<LicenseRec>();
            LicenseRec have = Find(book, player);
            if (have != null)
            {
                // The licence already held comes back unchanged, and the counter does not move.
                return have;
            }

            // The lists are copied, so later changes to the caller's lists do not reach the stored
            // licence.
            var rec = new LicenseRec
            {
                player = player,
                name = name ?? "",
                number = Math.Max(1, book.next),
                day = Math.Max(0, day),
                at = at,
                thing = book.held,
                trials = new List<string>(trials ?? new List<string>()),
                times = new List<int>(times ?? new List<int>()),
            };
            // The counter follows the number just granted. A book whose next is 0 grants 1 and
            // then holds 2.
            book.next = rec.number + 1;
            book.licenses.Add(rec);
            return rec;
        }

        /// <summary>Drops broken and doubled licences and keeps the counter past the highest number.</summary>
        public static void Mend(HuntBook book)
        {
            if (book == null)
            {
                return;
            }

            book.licenses = book.licenses ?? new List<LicenseRec>();
            book.licenses.RemoveAll(l => l == null || l.player == 0);
            book.lastKey = book.lastKey ?? "";
            int highest = 0;
            var seen = new HashSet<long>();
            var kept = new List<LicenseRec>();
            foreach (LicenseRec have in book.licenses)
            {
                // When a player appears more than once, the earliest record in the list is kept.
                if (!seen.Add(have.player))
                {
                    continue;
                }

                have.name = have.name ?? "";
                have.path = have.path ?? "";
                have.trials = have.trials ?? new List<string>();
                have.times = have.times ?? new List<int>();
                highest = Math.Max(highest, have.number);
                kept.Add(have);
            }

            book.licenses = kept;
            // The counter only ever rises, so a number that was once handed out is not handed out
            // again after records are dropped.
            book.next = Math.Max(book.next, highest + 1);
        }

        public static bool PassedAll(List<string> passed)
        {
            if (passed == null)
            {
                return false;
            }

            foreach (string stage in Stages)
            {
                if (!passed.Contains(stage))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>A time left in minutes and seconds.</summary>
        public static string Clock(double seconds)
        {
            // Rounding up means 0.2 seconds left still shows 0:01, and 125.3 shows 2:06. Negative
            // time shows 0:00.
            int whole = Math.Max(0, (int)Math.Ceiling(seconds));
            return (whole / 60).ToString(CultureInfo.InvariantCulture) + ":" + (whole % 60).ToString("00", CultureInfo.InvariantCulture);
        }

        /// <summary>How long one has been outside; stepping back inside sets it to nothing.</summary>
        public static float WatchOutside(float outside, bool inside, float dt)
        {
            // A negative time step is ignored, so the count never drops while the hunter stays
            // outside.
            return inside ? 0f : outside + Math.Max(0f, dt);
        }

        /// <summary>
        /// The checks run in this order, so a signed hunter sees Signed before any other answer. An
        /// empty string means the hunter may sign.
        /// </summary>
        public static string SignBlock(string phase, bool atLodge, int rank, bool licensed, bool signed, int count)
        {
            if (phase != PhaseMuster)
            {
                return NotNow;
            }

            if (signed)
            {
                return Signed;
            }

            if (licensed)
            {
                return HasLicense;
            }

            if (rank < 1)
            {
                return LowRank;
            }

            if (!atLodge)
            {
                return Far;
            }

            return count >= MostCandidates ? Full : "";
        }

        public const int MostCandidates = 40;
    }
}
