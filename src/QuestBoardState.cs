/*
 * Plain data holders for a quest board. ActiveJob, Payout and ExamRecord are nested inside
 * QuestRecord, while QuestView gathers ActiveJob, Offer and Payout lists. QuestClaim carries a
 * smaller set of the same counters and string lists. None of the types has methods, so any
 * validation, ordering or sharing of state happens in the code that uses them. Every class except
 * QuestContext is marked Serializable, strings start empty, and lists start empty but non-null.
 */
using System;
using System.Collections.Generic;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// Element type of the jobs lists in QuestRecord and QuestView; tier starts at 1 rather than 0,
    /// and vows starts as an empty list.
    /// </summary>
    [Serializable]
    public sealed class ActiveJob
    {
        public string key = "";
        public int seed;
        public string job = "";
        public int tier = 1;
        public int step;
        public int progress;
        public long acceptedAt;
        public bool broken;
        public bool raced;
        public bool group;
        public long progressAt;
        public List<string> vows = new List<string>() { };
        public string note = "";
    }

    /// <summary>
    /// Element type of the owed lists in QuestRecord and QuestView; every field starts at zero,
    /// false or an empty string.
    /// </summary>
    [Serializable]
    public sealed class Payout
    {
        public long id;
        public int coins;
        public int standing;
        public float megin;
        public int star;
        public string key = "";
        public string job = "";
        public int count;
        public string word = "";
        public string item = "";
    }

    /// <summary>
    /// Held by QuestRecord.exam; all counters and timestamps start at zero, and tries starts as an
    /// empty list of ints.
    /// </summary>
    [Serializable]
    public sealed class ExamRecord
    {
        public int state;
        public int stage;
        public int fails;
        public long retryAt;
        public long failedAt;
        public long passedAt;
        public List<int> tries = new List<int>() { };
    }

    /// <summary>
    /// Holds nine lists plus an ExamRecord, and is the only class here that nests another of these
    /// classes as a single field rather than a list element.
    /// </summary>
    [Serializable]
    public sealed class QuestRecord
    {
        /// <summary>
        /// v starts at 1 here and in QuestClaim and QuestView; nothing in these types changes or
        /// checks it.
        /// </summary>
        public int v = 1;
        public long player;
        public string name = "";
        public int standing;
        public int earned;
        public string calling = "";
        public long callingAt;
        public int callingChanges;
        public int stars;
        public int story;
        public int ordeal;
        public int done;
        public long abandonedAt;
        public long payoutSeq;
        public long lastFailAt;
        public string lastFail = "";
        /// <summary>
        /// Created along with the record, so a new record's exam fields can be read without a null
        /// check.
        /// </summary>
        public ExamRecord exam = new ExamRecord();
        public List<ActiveJob> jobs = new List<ActiveJob>() { };
        public List<string> taken = new List<string>() { };
        public List<string> trained = new List<string>() { };
        public List<string> rivals = new List<string>() { };
        public List<string> rumours = new List<string>() { };
        public List<string> chains = new List<string>() { };
        public List<string> daily = new List<string>() { };
        public List<string> recent = new List<string>() { };
        public List<Payout> owed = new List<Payout>() { };
    }

    /// <summary>
    /// Shares standing, earned, calling, stars, story, ordeal, done, trained, rivals and chains
    /// with QuestRecord, but replaces the ExamRecord with a single bool and the owed Payout list
    /// with paid, a list of long values.
    /// </summary>
    [Serializable]
    public sealed class QuestClaim
    {
        public int v = 1;
        public int standing;
        public int earned;
        public string calling = "";
        public int stars;
        public int story;
        public int ordeal;
        public int done;
        public bool exam;
        public List<string> trained = new List<string>() { };
        public List<string> rivals = new List<string>() { };
        public List<string> chains = new List<string>() { };
        public List<long> paid = new List<long>() { };
    }

    /// <summary>
    /// Element type of QuestView.offers. It shares key, seed, job, tier, group and raced with
    /// ActiveJob and adds taken and locked flags, both false by default.
    /// </summary>
    [Serializable]
    public sealed class Offer
    {
        public string key = "";
        public int seed;
        public string job = "";
        public int tier = 1;
        public bool group;
        public bool raced;
        public bool taken;
        public bool locked;
    }

    /// <summary>
    /// Its jobs and owed lists use the same element types as QuestRecord.jobs and QuestRecord.owed,
    /// alongside an Offer list that QuestRecord lacks.
    /// </summary>
    [Serializable]
    public sealed class QuestView
    {
        public int v = 1;
        public bool on;
        public long now;
        public long epoch;
        public long epochEnds;
        public int rank;
        public int megin;
        public int worldTier;
        public int standing;
        public int earned;
        public string calling = "";
        public long callingFree;
        public int stars;
        public int story;
        public int ordeal;
        public int done;
        public int maxActive;
        public int maxVows;
        public int examState;
        public int examStage;
        public int examFails;
        public long examRetryAt;
        public List<string> examPlan = new List<string>() { };
        public List<string> examCases = new List<string>() { };
        public long lastFailAt;
        public string lastFail = "";
        public List<string> rivalNews = new List<string>() { };
        public List<ActiveJob> jobs = new List<ActiveJob>() { };
        public List<Offer> offers = new List<Offer>() { };
        public List<string> trained = new List<string>() { };
        public List<string> rivals = new List<string>() { };
        public List<string> chains = new List<string>() { };
        public List<string> daily = new List<string>() { };
        public List<string> recent = new List<string>() { };
        public List<Payout> owed = new List<Payout>() { };
    }

    /// <summary>
    /// Unlike the other classes here, this one is not marked Serializable and uses PascalCase
    /// fields. Several fields have non-zero defaults: WorldTier 1, AtLodge, On and ExamNeeded true,
    /// EpochMinutes 60, RetryMinutes 20 and Strength 1f.
    /// </summary>
    public sealed class QuestContext
    {
        public long Player;
        public long Now;
        public int Rank;
        public int Megin;
        public int Coins;
        public bool Trusting;
        public string Salt = "";
        public int WorldTier = 1;
        public bool AtLodge = true;
        public bool On = true;
        public bool ExamNeeded = true;
        public int EpochMinutes = 60;
        public int RetryMinutes = 20;
        public float Strength = 1f;
    }
}
