/*
 * Loads Mímir's quiz from an embedded JSON resource into static tables and scores chosen answer
 * ids into a wheel path, which becomes an Affinity for a first oath. Check and Score read
 * Questions and Wheel, so Ensure or Load must succeed first. Trials packs a player's progress into
 * a ten-slot array that Passed and Lines read by index. Watch runs every frame to keep fight
 * flags, which OnReplayBoss reads when a replayed boss falls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace MidgardPlus.Lodge
{
	/// <summary>
	/// One of Mímir's questions: its id, its text by language code, and its answers in order.
	/// </summary>
	public sealed class QuizQuestion
	{
		public string id = "";

		public Dictionary<string, string> text = new Dictionary<string, string>();

		public List<QuizAnswer> answers = new List<QuizAnswer>();
	}

	/// <summary>
	/// One answer: its text by language code, how odd it is (odd answers lean to odr), and the
	/// weight it adds to each wheel path.
	/// </summary>
	public sealed class QuizAnswer
	{
		public string id = "";

		public Dictionary<string, string> text = new Dictionary<string, string>();

		/// <summary>
		/// Score adds only positive odd values, so a negative one counts as zero.
		/// </summary>
		public int odd;

		public Dictionary<string, int> weights = new Dictionary<string, int>();
	}

	/// <summary>
	/// What a set of answers scored: the total of every wheel path, the summed oddness, the best
	/// ordinary path, and the path named in the end.
	/// </summary>
	public sealed class QuizOutcome
	{
		public Dictionary<string, int> Totals = new Dictionary<string, int>();

		public int Odd;

		public string Common = "";

		public string Id = "";
	}

	/// <summary>
	/// Load fills every collection here, and the lookup and scoring methods all read that one
	/// shared copy.
	/// </summary>
	public static class QuizBook
	{
		public const string Resource = "MidgardPlusLodge.Data.quiz.json";

		public const string BadAnswers = "quiz_answers";

		public const string NotFirst = "rank";

		public const string Odr = "odr";

		/// <summary>
		/// Codes and Languages are parallel arrays: Code maps a language name to the code at the
		/// same index.
		/// </summary>
		public static readonly string[] Codes = new[] { "en", "ru", "es", "pt", "it" };

		public static readonly string[] Languages = { "English", "Russian", "Spanish", "Portuguese_Brazilian", "Italian" };

		/// <summary>
		/// The order matters because Best looks at each path's neighbours, wrapping from last to
		/// first.
		/// </summary>
		public static string[] Wheel = new string[0];

		public static readonly List<QuizQuestion> Questions = new List<QuizQuestion>();

		public static readonly Dictionary<string, Dictionary<string, object>> Results = new Dictionary<string, Dictionary<string, object>>();

		public static readonly Dictionary<string, Dictionary<string, string>> Ui = new Dictionary<string, Dictionary<string, string>>();

		/// <summary>
		/// Defaults of 99 keep odr out of reach until Load reads real thresholds.
		/// </summary>
		public static int OddMin = 99;

		public static int OddMixMin = 99;

		public static int OddMixGap = -1;

		/// <summary>
		/// An FNV-1a hash of the last loaded text in eight hex digits, with carriage returns
		/// removed so line endings do not change it.
		/// </summary>
		public static string Hash = "";

		private static bool _tried;

		public static bool Loaded { get; private set; }

		public static string Problem { get; private set; } = "";

		/// <summary>
		/// The resource is read only on the first call. On a missing resource or an exception,
		/// Problem holds the reason, and later calls return the stored Loaded flag without
		/// retrying.
		/// </summary>
		public static bool Ensure()
		{
			bool result;
			if (!Loaded)
			{
				if (!_tried)
				{
					_tried = true;
					try
					{
						Stream stream = typeof(QuizBook).Assembly.GetManifestResourceStream("MidgardPlusLodge.Data.quiz.json");
						try
						{
							if (stream == null)
							{
								Problem = "quiz.json is not embedded";
								result = false;
							}
							else
							{
								StreamReader streamReader = new StreamReader(stream, Encoding.UTF8);
								try
								{
									result = Load(streamReader.ReadToEnd());
								}
								finally
								{
									if (streamReader != null)
									{
										streamReader.Dispose();
									}
								}
							}
							return result;
						}
						finally
						{
							if (stream != null)
							{
								stream.Dispose();
							}
						}
					}
					catch (Exception ex)
					{
						Problem = ex.Message;
						return false;
					}
				}
			}
			result = Loaded;
			return result;
		}

		public static bool Load(string json)
		{
			// Everything is cleared first, so text that fails to parse leaves no questions,
			// results or ui text. Wheel and the odd thresholds keep their earlier values in that
			// case.
			Loaded = false;
			Questions.Clear();
			Results.Clear();
			Ui.Clear();
			Dictionary<string, object> root = MiniJson.Map(MiniJson.Parse(json ?? ""));
			if (root == null)
			{
				Problem = "quiz.json does not parse";
				return false;
			}
			Wheel = MiniJson.Texts(root, "wheel").ToArray();
			object scoringValue;
			Dictionary<string, object> scoring = MiniJson.Map((!root.TryGetValue("scoring", out scoringValue)) ? null : scoringValue) ?? new Dictionary<string, object>();
			OddMin = MiniJson.Whole(scoring, "oddMin", 99);
			if (scoring.ContainsKey("oddMixMin"))
			{
				OddMixMin = MiniJson.Whole(scoring, "oddMixMin", 99);
				OddMixGap = MiniJson.Whole(scoring, "oddMixGap", 0);
			}
			else
			{
				// Without oddMixMin, the oddTieMin key sets the minimum and the gap is 0, so the
				// mixed rule in Score applies only to an exact tie.
				OddMixMin = MiniJson.Whole(scoring, "oddTieMin", 99);
				OddMixGap = 0;
			}
			object weightsValue;
			foreach (object questionRow in MiniJson.Rows(root, "questions"))
			{
				Dictionary<string, object> questionMap = MiniJson.Map(questionRow);
				if (questionMap != null)
				{
					QuizQuestion quizQuestion = new QuizQuestion
					{
						id = MiniJson.Text(questionMap, "id", ""),
						text = Words(questionMap, "text")
					};
					foreach (object answerRow in MiniJson.Rows(questionMap, "answers"))
					{
						Dictionary<string, object> answerMap = MiniJson.Map(answerRow);
						if (answerMap != null)
						{
							QuizAnswer quizAnswer = new QuizAnswer
							{
								id = MiniJson.Text(answerMap, "id", ""),
								text = Words(answerMap, "text"),
								odd = MiniJson.Whole(answerMap, "odd", 0)
							};
							// Every key is kept even if it names no Wheel path; Score skips those.
							Dictionary<string, object> weights = MiniJson.Map((!answerMap.TryGetValue("weights", out weightsValue)) ? null : weightsValue);
							if (weights != null)
							{
								using (Dictionary<string, object>.Enumerator entries = weights.GetEnumerator())
								{
									while (entries.MoveNext())
									{
										KeyValuePair<string, object> weight = entries.Current;
										quizAnswer.weights[weight.Key] = MiniJson.Whole(weights, weight.Key, 0);
									}
								}
							}
							quizQuestion.answers.Add(quizAnswer);
						}
					}
					Questions.Add(quizQuestion);
				}
			}
			object resultsValue;
			Dictionary<string, object> results = MiniJson.Map((!root.TryGetValue("results", out resultsValue)) ? null : resultsValue);
			if (results != null)
			{
				using (Dictionary<string, object>.Enumerator entries = results.GetEnumerator())
				{
					while (entries.MoveNext())
					{
						KeyValuePair<string, object> pair = entries.Current;
						Dictionary<string, object> fields = MiniJson.Map(pair.Value);
						// Results whose value is not an object are dropped.
						if (fields != null)
						{
							Results[pair.Key] = fields;
						}
					}
				}
			}
			object uiValue;
			Dictionary<string, object> ui = MiniJson.Map((!root.TryGetValue("ui", out uiValue)) ? null : uiValue);
			if (ui != null)
			{
				using (Dictionary<string, object>.KeyCollection.Enumerator keys = ui.Keys.GetEnumerator())
				{
					while (keys.MoveNext())
					{
						string key = keys.Current;
						Ui[key] = Words(ui, key);
					}
				}
			}
			Hash = Fnv(json.Replace("\r", ""));
			// Loading counts as done only with exactly six wheel paths and at least one question.
			Loaded = Wheel.Length == 6 && Questions.Count > 0;
			Problem = ((!Loaded) ? "quiz.json has no wheel or no questions" : "");
			return Loaded;
		}

		/// <summary>
		/// Turns an object of language codes into a text dictionary; a missing or non-object value
		/// gives an empty one.
		/// </summary>
		private static Dictionary<string, string> Words(Dictionary<string, object> map, string key)
		{
			Dictionary<string, string> words = new Dictionary<string, string>();
			object found;
			Dictionary<string, object> byCode = MiniJson.Map((!map.TryGetValue(key, out found)) ? null : found);
			if (byCode == null)
			{
				return words;
			}
			using (Dictionary<string, object>.KeyCollection.Enumerator enumerator = byCode.Keys.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					string code = enumerator.Current;
					words[code] = MiniJson.Text(byCode, code, "");
				}
				return words;
			}
		}

		public static string Code(string language)
		{
			int index = Array.IndexOf(Languages, language ?? "");
			return (index >= 0) ? Codes[index] : "en";
		}

		/// <summary>
		/// Falls back to English when the code is missing or its text is empty. A null code is read
		/// as English, and no English entry gives "".
		/// </summary>
		public static string Pick(Dictionary<string, string> words, string code)
		{
			if (words == null)
			{
				return "";
			}
			if (words.TryGetValue(code ?? "en", out var value) && !string.IsNullOrEmpty(value))
			{
				return value;
			}
			if (!words.TryGetValue("en", out value))
			{
				return "";
			}
			return value;
		}

		public static string UiText(string key, string code)
		{
			if (!Ui.TryGetValue(key, out var value))
			{
				return "";
			}
			return Pick(value, code);
		}

		/// <summary>
		/// A field that is a plain string is used for every language; otherwise it is read as a
		/// per-language object.
		/// </summary>
		public static string ResultText(string id, string key, string code)
		{
			if (!Results.TryGetValue(id ?? "", out var fields))
			{
				return "";
			}
			if (fields.TryGetValue(key, out var field) && field is string result)
			{
				return result;
			}
			return Pick(Words(fields, key), code);
		}

		public static QuizAnswer Find(QuizQuestion question, string answerId)
		{
			if (question == null)
			{
				return null;
			}
			return question.answers.Find((QuizAnswer a) => a.id == answerId);
		}

		/// <summary>
		/// Returns "count" for null or a wrong number of answers, "answer" at the first id its
		/// question lacks, and "" otherwise.
		/// </summary>
		public static string Check(IList<string> answers)
		{
			if (answers == null || answers.Count != Questions.Count)
			{
				return "count";
			}
			for (int i = 0; i < Questions.Count; i++)
			{
				if (Find(Questions[i], answers[i]) == null)
				{
					return "answer";
				}
			}
			return "";
		}

		public static QuizOutcome Score(IList<string> answers)
		{
			QuizOutcome quizOutcome = new QuizOutcome();
			foreach (string key in Wheel)
			{
				// Every wheel path starts at zero, so each has a total even if no answer weights
				// it.
				quizOutcome.Totals[key] = 0;
			}
			if (answers != null)
			{
				// Unknown ids and answers beyond the question count are skipped here; Check is
				// what rejects them.
				for (int j = 0; j < Questions.Count && j < answers.Count; j++)
				{
					QuizAnswer quizAnswer = Find(Questions[j], answers[j]);
					if (quizAnswer == null)
					{
						continue;
					}
					quizOutcome.Odd += Math.Max(0, quizAnswer.odd);
					using Dictionary<string, int>.Enumerator enumerator = quizAnswer.weights.GetEnumerator();
					while (enumerator.MoveNext())
					{
						KeyValuePair<string, int> weight = enumerator.Current;
						if (weight.Key != "odr" && quizOutcome.Totals.ContainsKey(weight.Key))
						{
							quizOutcome.Totals[weight.Key] += weight.Value;
						}
					}
				}
			}
			// Ties count twice: two paths at 5 give top 5 and second 5, a gap of 0.
			int top = int.MinValue;
			int second = int.MinValue;
			foreach (string path in Wheel)
			{
				if (!(path == "odr"))
				{
					int total = quizOutcome.Totals[path];
					if (total > top)
					{
						second = top;
						top = total;
					}
					else if (total > second)
					{
						second = total;
					}
				}
			}
			quizOutcome.Common = Best(quizOutcome.Totals, top);
			// Odr wins when oddness reaches OddMin, or reaches OddMixMin with a lead of at most
			// OddMixGap. Second stays int.MinValue with fewer than two ordinary paths, which turns
			// the mixed rule off.
			bool odr = quizOutcome.Odd >= OddMin || (quizOutcome.Odd >= OddMixMin && second != int.MinValue && top - second <= OddMixGap);
			quizOutcome.Id = (odr ? "odr" : quizOutcome.Common);
			return quizOutcome;
		}

		/// <summary>
		/// Breaks ties at the top total by the sum of each path's two wheel neighbours. The strict
		/// comparison keeps the earlier Wheel path when those sums also tie.
		/// </summary>
		private static string Best(Dictionary<string, int> totals, int top)
		{
			string result = "";
			int best = int.MinValue;
			for (int i = 0; i < Wheel.Length; i++)
			{
				string path = Wheel[i];
				if (!(path == "odr") && totals[path] == top)
				{
					int sum = Near(totals, i);
					if (sum > best)
					{
						best = sum;
						result = path;
					}
				}
			}
			return result;
		}

		private static int Near(Dictionary<string, int> totals, int at)
		{
			// Adding Length before the modulo makes the first path's left neighbour the last one;
			// odr neighbours add nothing.
			string before = Wheel[(at + Wheel.Length - 1) % Wheel.Length];
			string after = Wheel[(at + 1) % Wheel.Length];
			return ((before == "odr") ? 0 : totals[before]) + (((after == "odr") ? 0 : totals[after]));
		}

		public static Affinity Of(string id)
		{
			return id switch
			{
				"styrkr" => Affinity.Styrkr,
				"hamr" => Affinity.Hamr,
				"skot" => Affinity.Skot,
				"smid" => Affinity.Smid,
				"stjorn" => Affinity.Stjorn,
				"odr" => Affinity.Odr,
				_ => Affinity.None,
			};
		}

		public static Affinity Sworn(QuizOutcome outcome, bool odrAllowed)
		{
			if (outcome == null)
			{
				return Affinity.None;
			}
			if (outcome.Id == "odr")
			{
				// When odr is not allowed, the best ordinary path is used instead.
				return (!odrAllowed) ? Of(outcome.Common) : Affinity.Odr;
			}
			return Of(outcome.Id);
		}

		public static string FirstProblem(LodgeState state, LedgerRecord record, IList<string> answers, out Affinity sworn)
		{
			sworn = Affinity.None;
			// "rank" covers a missing state or record, rank below 2, an existing affinity, or any
			// earlier change.
			if (state == null || record == null || state.rank < 2 || state.aff != 0 || state.changes != 0 || record.changes != 0)
			{
				return "rank";
			}
			if (Check(answers).Length > 0)
			{
				return "quiz_answers";
			}
			sworn = Sworn(Score(answers), odrAllowed: true);
			// A scored path that maps to no Affinity is reported like bad answers.
			return (sworn == Affinity.None) ? "quiz_answers" : "";
		}

		private static string Fnv(string text)
		{
			uint hash = 2166136261u;
			for (int i = 0; i < text.Length; i++)
			{
				char c = text[i];
				hash ^= c;
				hash *= 16777619;
			}
			return hash.ToString("x8");
		}
	}
	/// <summary>
	/// Boss stages come either from boss trophies or from replayed kills recorded in the lodge
	/// state.
	/// </summary>
	public static class Trials
	{
		public const string Boss1 = "boss_1";

		public const string Boss2 = "boss_2";

		public const string Boss3 = "boss_3";

		public const string Deeds1 = "deeds_1";

		public const string Hunt1 = "bounty_1";

		public const int ProofLength = 10;

		public const int ProofMode = 0;

		public const int ProofDeedsSimple = 1;

		public const int ProofDeeds = 2;

		public const int ProofHuntSimple = 3;

		public const int ProofHunt = 4;

		public const int ProofBossSimple = 5;

		public const int ProofBoss1 = 6;

		public const int ProofBoss2 = 7;

		public const int ProofMegin = 8;

		public const int ProofBoss3 = 9;

		/// <summary>
		/// Passed, Lines, Proof and OnReplayBoss use literals equal to these values rather than the
		/// constants themselves.
		/// </summary>
		public const int RingDeeds = 5;

		public const int RingKills = 50;

		public const int RingBounties = 3;

		public const int RingTrophies = 3;

		public const int DrengrMegin = 45;

		public const int DrengrDeeds = 25;

		public const int DrengrKills = 400;

		public const int DrengrBounties = 15;

		public const int DrengrTrophies = 12;

		public const int DrengrBossTier = 3;

		public const int MeistariMegin = 100;

		public const int MeistariDeeds = 50;

		public const int MeistariKills = 1500;

		public const int MeistariBossTier = 5;

		public const int ReplaySwamp = 2;

		public const int ReplayLate = 6;

		/// <summary>
		/// Name fragments per boss tier, with index 0 the lowest.
		/// </summary>
		private static readonly string[][] BossWords = new string[7][]
		{
			new string[2] { "eikthyr", "mosskin" },
			new string[3] { "gdking", "gd_king", "elder" },
			new string[3] { "bonemass", "vordr", "gravejarl" },
			new string[4] { "dragon", "moder", "ulfarr", "hraevengr" },
			new string[3] { "goblinking", "yagluth", "bokr" },
			new string[2] { "queen", "thogn" },
			new string[2] { "fader", "redone" }
		};

		/// <summary>
		/// Trophies for the same seven tiers, in the same order as BossWords.
		/// </summary>
		private static readonly string[] BossTrophies = new string[7] { "TrophyEikthyr", "TrophyTheElder", "TrophyBonemass", "TrophyDragonQueen", "TrophyGoblinKing", "TrophySeekerQueen", "TrophyFader" };

		private static bool _hooked;

		private static bool _inFight;

		private static bool _diedInFight;

		private static float _fightSeen;

		private static float _next;

		public static bool InFight => _inFight;

		public static bool None => LodgeSettings.TrialMode != null && LodgeSettings.TrialMode.Value == "None";

		public static bool DeedsSimple
		{
			get
			{
				// Deeds fall back to kill counts in Simple mode, with the book off, or with its
				// deeds off.
				if (!Simple)
				{
					if (MidgardPlus.Api.SagaApi.BookOn)
					{
						return !MidgardPlus.Api.SagaApi.DeedsOn;
					}
					return true;
				}
				return true;
			}
		}

		public static bool HuntSimple
		{
			get
			{
				if (!Simple)
				{
					if (MidgardPlus.Api.SagaApi.BookOn)
					{
						return !MidgardPlus.Api.SagaApi.BountiesOn;
					}
					return true;
				}
				return true;
			}
		}

		public static bool BossSimple
		{
			get
			{
				if (!Simple)
				{
					return !MidgardPlus.Api.SagaApi.BookOn;
				}
				return true;
			}
		}

		private static bool Simple => LodgeSettings.TrialMode != null && LodgeSettings.TrialMode.Value == "Simple";

		public static int[] Proof(Player player)
		{
			// A null player gets all zeros.
			int[] array = new int[10];
			if (player == null)
			{
				return array;
			}
			LodgeState state = Lodge.State(player);
			array[0] = ((!None) ? 1 : 0);
			array[1] = (DeedsSimple ? 1 : 0);
			array[2] = (DeedsSimple ? Kills() : MidgardPlus.Api.SagaApi.DeedsEarned(player));
			array[3] = (HuntSimple ? 1 : 0);
			array[4] = (HuntSimple ? TrophyCount(player) : MidgardPlus.Api.SagaApi.BountiesDone(player));
			array[5] = (BossSimple ? 1 : 0);
			// Example: in simple boss mode, holding TrophyDragonQueen at most gives tier 3, so
			// stages 1 and 2 pass and stage 3 does not.
			int num = (BossSimple ? TrophyTier(player) : (-1));
			array[6] = (((!BossSimple) ? state.trials.Contains("boss_1") : (num >= 0)) ? 1 : 0);
			array[7] = (((!BossSimple) ? state.trials.Contains("boss_2") : (num >= 3)) ? 1 : 0);
			array[9] = (((!BossSimple) ? state.trials.Contains("boss_3") : (num >= 5)) ? 1 : 0);
			array[8] = Lodge.MeginLevel(player);
			return array;
		}

		public static bool Passed(string kind, int[] proof, out string reason)
		{
			reason = "";
			if (proof == null || proof.Length < 10)
			{
				reason = "trial";
				return false;
			}
			bool flag = proof[1] != 0;
			bool flag2 = proof[3] != 0;
			switch (kind)
			{
			case "ring":
				if (proof[0] == 0)
				{
					return true;
				}
				if (proof[2] >= (flag ? 50 : 5) && proof[4] >= (flag2 ? 3 : 3) && proof[6] != 0)
				{
					return true;
				}
				reason = "trial";
				return false;
			case "drengr":
			{
				// Megin is checked before the trial mode, so drengr and meistari still need it
				// when trials are off. Meistari has no hunt requirement.
				if (proof[8] < 45)
				{
					reason = "level";
					return false;
				}
				if (proof[0] == 0)
				{
					return true;
				}
				if (proof[2] >= (flag ? 400 : 25) && proof[4] >= (flag2 ? 12 : 15) && proof[7] != 0)
				{
					return true;
				}
				reason = "trial";
				return false;
			}
			case "meistari":
			{
				if (proof[8] < 100)
				{
					reason = "level";
					return false;
				}
				if (proof[0] == 0)
				{
					return true;
				}
				if (proof[2] >= (flag ? 1500 : 50) && proof[9] != 0)
				{
					return true;
				}
				reason = "trial";
				return false;
			}
			// Unknown kinds pass.
			default:
				return true;
			}
		}

		/// <summary>
		/// Builds the checklist shown for a rank, each line paired with whether it is met. It uses
		/// the thresholds from Passed and caps shown counts at the target, so 70 kills reads as 50
		/// of 50.
		/// </summary>
		public static List<KeyValuePair<string, bool>> Lines(Player player, string kind)
		{
			List<KeyValuePair<string, bool>> list = new List<KeyValuePair<string, bool>>();
			int[] array = Proof(player);
			if (array[0] == 0 && kind == "ring")
			{
				list.Add(new KeyValuePair<string, bool>(MidgardPlus.Api.TextApi.T("lodgew_trial_none"), true));
				return list;
			}
			bool flag = array[1] != 0;
			bool flag2 = array[3] != 0;
			bool flag3 = array[5] != 0;
			int num = ((kind == "ring") ? (flag ? 50 : 5) : ((kind == "drengr") ? (flag ? 400 : 25) : (flag ? 1500 : 50)));
			int num2 = ((kind == "ring") ? (flag2 ? 3 : 3) : ((kind == "drengr") ? (flag2 ? 12 : 15) : 0));
			int num3 = ((kind == "drengr") ? 45 : ((kind == "meistari") ? 100 : 0));
			if (num3 > 0)
			{
				list.Add(new KeyValuePair<string, bool>(MidgardPlus.Api.TextApi.T("lodgew_trial_megin", array[8], num3), array[8] >= num3));
			}
			// With trials off only the megin line remains.
			if (array[0] == 0)
			{
				return list;
			}
			list.Add(new KeyValuePair<string, bool>(MidgardPlus.Api.TextApi.T(flag ? "lodgew_trial_kills" : "lodgew_trial_deeds", Mathf.Min(array[2], num), num), array[2] >= num));
			if (num2 > 0)
			{
				list.Add(new KeyValuePair<string, bool>(MidgardPlus.Api.TextApi.T(flag2 ? "lodgew_trial_trophies" : "lodgew_trial_bounties", Mathf.Min(array[4], num2), num2), array[4] >= num2));
			}
			int index = ((kind == "ring") ? 6 : ((kind == "drengr") ? 7 : 9));
			string text = (flag3 ? "lodgew_trial_boss_trophy_" : "lodgew_trial_boss_replay_") + ((kind == "ring") ? "1" : ((kind == "drengr") ? "2" : "3"));
			bool flag4 = array[index] != 0;
			string text2 = MidgardPlus.Api.TextApi.T(text);
			// In replay mode an unmet boss line also explains how to earn it.
			if (!flag3 && !flag4)
			{
				text2 = text2 + "\n" + MidgardPlus.Api.TextApi.T("lodgew_trial_boss_how");
			}
			list.Add(new KeyValuePair<string, bool>(text2, flag4));
			return list;
		}

		/// <summary>
		/// Searches from the highest tier down, so a key holding fragments of several tiers gets
		/// the highest. "Bonemass" gives 2, and no match gives -1.
		/// </summary>
		public static int Tier(string bossKey)
		{
			if (string.IsNullOrEmpty(bossKey))
			{
				return -1;
			}
			string text = bossKey.ToLowerInvariant();
			for (int num = BossWords.Length - 1; num >= 0; num--)
			{
				string[] array = BossWords[num];
				foreach (string value in array)
				{
					if (text.Contains(value))
					{
						return num;
					}
				}
			}
			return -1;
		}

		internal static void Hook()
		{
			if (!_hooked)
			{
				// Set first so a second call adds no duplicate handlers.
				_hooked = true;
				MidgardPlus.Api.SagaApi.ReplayBossFelled += OnReplayBoss;
				MidgardPlus.Lodge.Plugin.Frame += Watch;
			}
		}

		internal static void Reset()
		{
			_inFight = false;
			_diedInFight = false;
			_fightSeen = 0f;
			_next = 0f;
		}

		/// <summary>
		/// Runs every frame but scans only once a second. A living boss within 90 units starts or
		/// extends a fight, which ends 20 seconds after a boss was last seen.
		/// </summary>
		private static void Watch(float dt)
		{
			Player localPlayer = Player.m_localPlayer;
			if (localPlayer == null || !Lodge.On)
			{
				return;
			}
			// Death is checked every frame while in a fight, not only on scans.
			if (_inFight && localPlayer.IsDead())
			{
				_diedInFight = true;
			}
			if (!(Time.time < _next))
			{
				_next = Time.time + 1f;
				bool flag = false;
				List<Character> allCharacters = Character.GetAllCharacters();
				foreach (Character item in allCharacters)
				{
					if (item != null && item.IsBoss() && !item.IsDead() && Vector3.Distance(item.transform.position, localPlayer.transform.position) < 90f)
					{
						flag = true;
						break;
					}
				}
				if (flag)
				{
					if (!_inFight)
					{
						_inFight = true;
						// A fight that starts while the player is dead counts as died in.
						_diedInFight = localPlayer.IsDead();
					}
					_fightSeen = Time.time;
				}
				else if (_inFight && Time.time - _fightSeen > 20f)
				{
					_inFight = false;
				}
			}
		}

		private static void OnReplayBoss(string bossKey)
		{
			Player localPlayer = Player.m_localPlayer;
			if (localPlayer == null || !Lodge.On || string.IsNullOrEmpty(bossKey))
			{
				return;
			}
			// A kill after dying in the fight marks no stage and clears both flags.
			if (_diedInFight || localPlayer.IsDead())
			{
				_inFight = false;
				_diedInFight = false;
				localPlayer.Message(MessageHud.MessageType.Center, MidgardPlus.Api.TextApi.T("lodgew_trial_boss_died"), 0, null, false);
				return;
			}
			_inFight = false;
			int num = Tier(bossKey);
			int num2 = Tier(MidgardPlus.Api.SagaApi.HighestBossFelled());
			LodgeState lodgeState = Lodge.State(localPlayer);
			bool flag = false;
			flag |= Pass(lodgeState, "boss_1");
			// Stage 2 needs a replayed tier of 2 or more with the HighestBossFelled tier at 3 or
			// more, or a tier-6 replay. Stage 3 needs tier 5 felled instead. Example: replaying
			// Bonemass (2) after Moder (3) passes stages 1 and 2 only.
			if (num >= 6 || (num >= 2 && num2 >= 3))
			{
				flag |= Pass(lodgeState, "boss_2");
			}
			if (num >= 6 || (num >= 2 && num2 >= 5))
			{
				flag |= Pass(lodgeState, "boss_3");
			}
			// State is saved only when a stage was newly passed.
			if (flag)
			{
				Lodge.SaveState(localPlayer);
				localPlayer.Message(MessageHud.MessageType.Center, MidgardPlus.Api.TextApi.T("lodgew_trial_boss_done"), 0, null, false);
			}
			else if (!None && !BossSimple && (!lodgeState.trials.Contains("boss_2") || !lodgeState.trials.Contains("boss_3")))
			{
				localPlayer.Message(MessageHud.MessageType.Center, MidgardPlus.Api.TextApi.T("lodgew_trial_boss_early"), 0, null, false);
			}
		}

		/// <summary>
		/// Returns true only when the id is new, so repeats neither duplicate nor trigger a save.
		/// </summary>
		private static bool Pass(LodgeState state, string id)
		{
			if (state.trials.Contains(id))
			{
				return false;
			}
			state.trials.Add(id);
			return true;
		}

		/// <summary>
		/// Sums enemy kills over every stats entry in the profile and rounds; no profile or any
		/// exception gives 0.
		/// </summary>
		private static int Kills()
		{
			try
			{
				PlayerProfile playerProfile = ((Game.instance != null) ? Game.instance.GetPlayerProfile() : null);
				if (playerProfile == null)
				{
					return 0;
				}
				float num = 0f;
				foreach (PlayerProfile.PlayerStats playerStat in playerProfile.m_playerStats)
				{
					if (playerStat != null)
					{
						if (playerStat.m_stats.TryGetValue(PlayerStatType.EnemyKills, out var value))
						{
							num += value;
						}
					}
				}
				return Mathf.RoundToInt(num);
			}
			catch (Exception)
			{
				return 0;
			}
		}

		private static int TrophyCount(Player player)
		{
			return player.GetTrophies().Count;
		}

		/// <summary>
		/// Returns the highest tier whose trophy the player holds, or -1.
		/// </summary>
		private static int TrophyTier(Player player)
		{
			List<string> trophies = player.GetTrophies();
			for (int num = BossTrophies.Length - 1; num >= 0; num--)
			{
				if (trophies.Contains(BossTrophies[num]))
				{
					return num;
				}
			}
			return -1;
		}
	}
}
