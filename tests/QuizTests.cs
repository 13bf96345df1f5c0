/*
 * Drives Mímir's questions through the shared world: each test turns the local hunter into a
 * newcomer, spawns the well, feeds console and click commands through World.Run and checks the
 * returned text against the affinity the Lodge records. Both tests begin with Newcomer, which
 * resets the record, closes any open quiz and clears the offered flag before the well is spawned.
 * The second test also calls LodgeNet.SendQuiz directly and listens on the Quizzed event for the
 * server's answer, to see the refusal that follows once an affinity is sworn.
 */
using MidgardPlus.Api;
using MidgardPlus.Lodge.Example;
using Xunit;

namespace MidgardPlus.Lodge.Tests
{
    /// <summary>Mímir's questions at the well: a newcomer's answers name the affinity the server swears.</summary>
    [Collection("world")]
    public class QuizTests
    {
        /// <summary>
        /// The world comes from the "world" collection and is shared, so what one test leaves is
        /// seen by the next; Newcomer undoes it.
        /// </summary>
        private readonly World _world;
        public QuizTests(World world) { _world = world; }

        // A hunter with no affinity, never offered the questions, standing at a well.
        private void Newcomer()
        {
            // The confirmed reset clears the record, then rank 2 is set before the well is used.
            _world.Run("mpl_lodge reset confirm", "mpl_lodge rank 2");
            MimirQuiz.Close();
            // With the offered flag cleared, the next use of the well opens the questions instead
            // of asking for the twig.
            MimirQuiz.SetOffered(Player.m_localPlayer, false);
            _world.Run("!spawn MPL_Mimisbrunnr");
        }

        [Fact]
        public void Newcomer_answers_at_the_well_and_the_server_swears_the_affinity_named()
        {
            Newcomer();
            Assert.Equal(Affinity.None, Lodge.AffinityOf(Player.m_localPlayer));
            // Twelve answers are clicked by their shown text, and !screen captures the window
            // before the swear button. The swear label comes from TextApi so the click matches the
            // shown text, and the wait lets the server's answer arrive.
            string shown = _world.Run("!use MPL_Mimisbrunnr", "!click Begin",
                "!click Meet it head on.", "!click Ore for the forge.", "!click Strong arms.", "!click Pull at the oars until it passes.",
                "!click Run it down on foot.", "!click At the gate with my axe.", "!click Wrestling with friends.", "!click An axe or a mace.",
                "!click Give him food and a seat.", "!click The strongest.", "!click Climb a rock and shoot.", "!click That I never fell back.", "!screen", "!click " + TextApi.T("lodge_quiz_swear"), "!wait 0.5");
            Assert.Contains("Styrkr", shown);
            Assert.Equal(Affinity.Styrkr, Lodge.AffinityOf(Player.m_localPlayer));
            Assert.Contains(MidgardPlus.Api.TextApi.T("lodgew_omen_styrkr"), shown);
            Assert.False(MimirQuiz.IsOpen);
        }

        [Fact]
        public void Hunter_with_an_affinity_is_not_offered_and_a_second_swear_is_refused()
        {
            Newcomer();
            _world.Run("!use MPL_Mimisbrunnr", "!click Begin", "!click Shoot it from the ridge.", "!click A new trophy.",
                "!click A sharp eye.", "!click Leap to the sail and turn the ship.", "!click Wait downwind with my bow.", "!click On the roof with my bow.",
                "!click Fletching arrows for the morning.", "!click A bow.", "!click Watch him from the dark first.", "!click No one. I go my own way.",
                "!click Climb a rock and shoot.", "!click That my arrows never missed.", "!click " + TextApi.T("lodge_quiz_swear"), "!wait 0.5");
            Assert.Equal(Affinity.Skot, Lodge.AffinityOf(Player.m_localPlayer));

            // The well only names the affinity now, and the server refuses to swear the questions again.
            MimirQuiz.SetOffered(Player.m_localPlayer, false);
            // With the flag cleared, a hunter without an affinity would be shown the questions;
            // here the well only speaks the sworn affinity and IsOpen stays false.
            string shown = _world.Run("!use MPL_Mimisbrunnr");
            Assert.False(MimirQuiz.IsOpen);
            Assert.Contains(MidgardPlus.Api.TextApi.T("lodgew_well_spoken", Progression.AffinityName(Affinity.Skot)), shown);
            string reason = null;
            // An empty string marks acceptance and the reason marks a refusal, so reason stays
            // null only if no answer arrived within the wait.
            System.Action<bool, string> heard = (ok, why) => reason = ok ? "" : why;
            // The handler is removed in finally, so a failed send leaves no listener on the static
            // event for later tests.
            LodgeNet.Quizzed += heard;
            try
            {
                // Twelve answers, as many as the quiz has; only the refusal reason and the
                // unchanged affinity are checked.
                LodgeNet.SendQuiz(new[] { "a", "a", "a", "a", "a", "a", "a", "a", "a", "a", "a", "a" });
                _world.Run("!wait 0.5");
            }
            finally { LodgeNet.Quizzed -= heard; }
            Assert.Equal("rank", reason);
            Assert.Equal(Affinity.Skot, Lodge.AffinityOf(Player.m_localPlayer));
        }
    }
}
