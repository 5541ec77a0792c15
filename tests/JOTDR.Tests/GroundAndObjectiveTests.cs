/*
 * Runs ground combat and the level-ending rules on a fresh LevelHarness for each test, which is
 * disposed afterwards. Each test places a distant player dragon and adds soldiers, catapults, wall
 * sections or objectives, the objectives by writing Level fields through reflection. It then calls
 * Play to get past the story and steps fixed 0.1 s frames. Results are read from private fields,
 * GUI overlays and the saved settings file. Soldier.currentMoveGroup is static and outlives a
 * test, so it is captured when the test instance is made and put back in Dispose. FixedRandom,
 * stored in the level's random field, makes NextDouble draws repeat, so fights and throws replay
 * the same way.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Microsoft.DirectX;
using RaltaRio.JOTDR;
using Xunit;

namespace JOTDR.Tests
{
    // In-level play behind the demo check (LevelHarness): soldiers, catapults and boulders, the castle, the objectives
    // and the end of a level.
    public class GroundAndObjectiveTests : IDisposable
    {
        private LevelHarness h = new LevelHarness();
        /// <summary>
        /// Captured before any test code runs, because the fight test overwrites this static to
        /// choose which soldier thinks first.
        /// </summary>
        private int moveGroup = Soldier.currentMoveGroup;

        public void Dispose()
        {
            Soldier.currentMoveGroup = moveGroup;
            h.Dispose();
        }

        // Every random number the level draws is this one.
        private sealed class FixedRandom : Random
        {
            private double value;

            public FixedRandom(double value)
            {
                this.value = value;
            }

            /// <summary>
            /// Only NextDouble is overridden; Next and the other Random members keep the base
            /// behaviour with the base seed.
            /// </summary>
            public override double NextDouble()
            {
                return value;
            }
        }

        /// <summary>
        /// The name prefix is built from the coordinates, so soldiers made at different spots get
        /// different IDs.
        /// </summary>
        private Soldier AddSoldier(float x, float z, ObjectSide side)
        {
            h.Level.CreateSoldiers(x, z, 2, 2, 1, 1, "soldier" + x + "_" + z + "_", side, 0, 10, "soldier", null);
            List<Soldier> soldiers = h.All<Soldier>();
            // Takes the last Soldier in gameObjects order, on the assumption that the soldier just
            // created was appended at the end.
            return soldiers[soldiers.Count - 1];
        }

        [Theory]
        [InlineData(DifficultyLevel.Easy, true)]
        [InlineData(DifficultyLevel.Normal, false)]
        public void SoldiersPairUpWithTheNearestEnemyAndTheLastBlowFollowsTheDifficulty(DifficultyLevel difficulty, bool oursWins)
        {
            h.App.userSettings.difficultyLevel = difficulty;
            // 0.6 is returned by every NextDouble call, so the side that lands each blow is the
            // same on every run; only the difficulty differs between the two rows.
            h.Set("random", new FixedRandom(0.6));
            // The player is kept well away from the soldiers grouped near (5000, 5000), so it
            // takes no part in the ground fight.
            h.Player(new Vector3(1000, 1000, 1000), 0, 100);
            Soldier ours = AddSoldier(4999, 4999, ObjectSide.WithPlayer);
            // near is 60 units from ours along Z and far is 300, so ours pairs with near and far
            // is left without a partner.
            Soldier near = AddSoldier(4999, 4939, ObjectSide.AgainstPlayer);
            Soldier far = AddSoldier(4999, 4699, ObjectSide.AgainstPlayer);
            h.Play();
            // The near enemy thinks first and leads the fight; at 0.6 the leader lands the last blow on Normal, and on
            // Easy only when on the player's side.
            Soldier.currentMoveGroup = AppHarness.Field<int>(near, "thisSoldierGroup") - 1;
            // Allows up to 600 frames (60 s of game time) and stops as soon as either fighter is
            // down to zero hit points.
            for (int i = 0; i < 600 && AppHarness.Field<float>(ours, "hitPoints") > 0 && AppHarness.Field<float>(near, "hitPoints") > 0; i++)
            {
                h.Frames(1, 0.1f);
                // Frame 100 (10 s in) checks the pairing mid-fight: ours follows near's lead, and
                // far has no target because both soldiers close to it are taken.
                if (i == 100)
                {
                    Assert.Equal(SoldierState.FightingTargetSlave, ours.State);
                    Assert.Equal(SoldierState.FightingTargetControl, near.State);
                    Assert.Equal(SoldierState.NoTarget, far.State);
                }
            }
            // Easy row: near loses. Normal row: ours loses. The loser ends at exactly 0, and the
            // winner still has its full 10, so it took no damage at all.
            Soldier loser = oursWins ? near : ours;
            Assert.Equal(0f, AppHarness.Field<float>(loser, "hitPoints"));
            Assert.Equal(10f, AppHarness.Field<float>(oursWins ? ours : near, "hitPoints"));
            // Three more seconds give the level time to drop the dead soldier from gameObjects.
            h.Frames(30, 0.1f);
            Assert.DoesNotContain(loser, h.All<Soldier>());
        }

        [Fact]
        public void ASoldierWearsACatapultDownTillItLeavesTheLevel()
        {
            h.Set("random", new FixedRandom(0.5));
            h.Player(new Vector3(1000, 1000, 1000), 0, 100);
            Soldier ours = AddSoldier(4999, 4999, ObjectSide.WithPlayer);
            // The catapult stands about 99 units in front of ours along -Z, so it is the only
            // target in reach.
            Catapult catapult = h.Add(new Catapult(h.Scene, h.World, h.Space, h.Level, "catapult1", new Vector3(5000, 0, 4900),
                ObjectSide.AgainstPlayer, 0, 20, 45, 100, "red"));
            h.Play();
            // After 22 s the soldier is fighting a target with no controller, and the catapult has
            // lost 10 hit points.
            h.Frames(220, 0.1f);
            Assert.Equal(SoldierState.FightingTargetNoController, ours.State);
            Assert.Equal(10f, AppHarness.Field<float>(catapult, "hitPoints"));
            // Ten more seconds take the catapult out of the target set, and the soldier goes back
            // to having no target.
            h.Frames(100, 0.1f);
            Assert.False(catapult.IsTarget);
            Assert.Equal(SoldierState.NoTarget, ours.State);
            // Another 4 s and the catapult has left the level's object list.
            h.Frames(40, 0.1f);
            Assert.DoesNotContain(catapult, h.All<Catapult>());
        }

        [Fact]
        public void ACatapultFacesTheNearestWallBlockInPlaceAndItsBoulderFliesUnderGravityIntoTheWall()
        {
            h.Set("random", new FixedRandom(0.4));
            h.Player(new Vector3(1000, 1000, 1000), 0, 100);
            // First section, rotated 90 and centred on the catapult's own X and Z. Its blocks are
            // lifted 50, off their initial positions, so the catapult must choose from the second
            // section 600 units away.
            h.WallSection(4600, 0, 5000, 90);
            foreach (GameObject block in h.Objects("gameObjects_WallBlocks"))
                if (block.PhysicsBody != null)
                    block.PhysicsBody.Position += new Vector3(0, 50, 0);
            h.WallSection(5000, 0, 4400, 0);
            Catapult catapult = h.Add(new Catapult(h.Scene, h.World, h.Space, h.Level, "catapult1", new Vector3(5000, 0, 5000),
                ObjectSide.AgainstPlayer, 0, 50, 45, 138.4f, "red"));
            // Read before Play, so the target has already been picked when the catapult is made.
            WallBlock target = AppHarness.Field<WallBlock>(catapult, "target");
            Assert.Equal(new Vector3(5000, 12, 4400), target.InitialPosition);
            // A forward Z of about -1 means the catapult points straight down -Z, toward the wall
            // at z 4400.
            Assert.InRange(LevelHarness.Forward(catapult).Z, -1.0001f, -0.999f);

            h.Play();
            List<Boulder> boulders = h.All<Boulder>();
            // Waits up to 30 s for the first launch, checking the boulder list after every frame.
            for (int i = 0; i < 300 && boulders.Count == 0; i++)
            {
                h.Frames(1, 0.1f);
                boulders = h.All<Boulder>();
            }
            Boulder boulder = Assert.Single(boulders);
            Vector3 velocity = boulder.PhysicsBody.Velocity;
            // The launch speed is upward and toward the wall, with both components above 90.
            Assert.True(velocity.Y > 90 && velocity.Z < -90);
            h.Frames(20, 0.1f);
            // Twenty 0.1 s frames are 2 s, so the change in vertical speed divided by 2 is the
            // vertical acceleration, expected near -32.2. Z speed must not change to 2 decimals,
            // so nothing slows the boulder horizontally.
            Assert.InRange((boulder.PhysicsBody.Velocity.Y - velocity.Y) / 2, -32.7f, -31.7f);
            Assert.Equal(velocity.Z, boulder.PhysicsBody.Velocity.Z, 2);
            // Flight ends when the boulder's finished flag is set, with up to 10 s allowed.
            for (int i = 0; i < 100 && !AppHarness.Field<bool>(boulder, "finished"); i++)
                h.Frames(1, 0.1f);
            // It comes to rest within 10 to 20 units of the wall's Z of 4400 and above the ground.
            // The target block has either moved from its initial position or is still moving.
            Assert.InRange(boulder.PhysicsBody.Position.Z, 4390, 4420);
            Assert.InRange(boulder.PhysicsBody.Position.Y, 6, 50);
            Assert.True((target.InitialPosition - target.CurrentPosition).LengthSq() > 0 || target.PhysicsBody.Velocity.LengthSq() > 0);
        }

        [Fact]
        public void WallBlocksPushedMoreThanTenUnitsAwayCountAsMissingFromTheCastle()
        {
            h.Player(new Vector3(1000, 1000, 1000), 0, 100);
            h.WallSection(5000, 0, 5000, 0);
            h.Set("objectiveCastle", true);
            // With a threshold of 10 percent, the four pushed blocks must be enough to trip the
            // objective once they count as missing.
            h.Set("objectiveCastlePercentage", 10f);
            h.Set("objectiveCastleMessage", "The wall is breached.");
            h.Play();
            List<GameObject> pushed = new List<GameObject>();
            foreach (GameObject block in h.Objects("gameObjects_WallBlocks"))
                if (block.PhysicsBody != null && pushed.Count < 4)
                    pushed.Add(block);
            // The first pass moves each chosen block 9.9 units along Z, and the check at the top
            // of the second pass proves this did not count. The second pass uses 10.1, which must
            // count.
            foreach (float distance in new float[] { 9.9f, 10.1f })
            {
                Assert.False(h.App.gui.inGameMessage.Visible);
                foreach (GameObject block in pushed)
                    block.PhysicsBody.Position = ((WallBlock)block).InitialPosition + new Vector3(0, 0, distance);
                h.Frames(1, 0.1f);
            }
            Assert.True(h.App.gui.inGameMessage.Visible);
            Assert.Equal("The wall is breached.", h.App.gui.inGameMessage.Text);
            // objectiveCastleWin is still true from the harness defaults, so the objective ends
            // the level as a success.
            Assert.Equal(MessageType.EndLevelSuccess, h.Get<MessageType>("displayingMessage"));
        }

        // The chapter being played is the first of the story Main (which the data has).
        private PlayerDragon PlayChapterOne(int chapterReached, string endingText)
        {
            AppHarness.SetField(h.App, "currentStoryID", "Main");
            AppHarness.SetField(h.App, "currentChapter", 1);
            foreach (UserStorySetting setting in h.App.userSettings.storySettings)
                setting.chapter = chapterReached;
            h.Set("endingStoryText", endingText);
            return h.Player(new Vector3(5000, 1000, 5000), 0, 100, "hero");
        }

        [Theory]
        [InlineData("noEnemies", true)]
        [InlineData("timeLimit", false)]
        [InlineData("position", true)]
        [InlineData("objectRemoved", false)]
        [InlineData("soldiers", false)]
        [InlineData("hitPoints", false)]
        public void AnObjectiveShowsItsMessageThenEndsTheLevel(string objective, bool win)
        {
            PlayerDragon player = PlayChapterOne(1, "And so it ended.");
            string message = objective + " message";
            GameObject leaving = null;
            switch (objective)
            {
                case "noEnemies":
                    h.Set("objectiveWinWhenNoEnemies", true);
                    h.Set("objectiveWinWhenNoEnemiesMessage", message);
                    // This soldier is the only enemy, so removing it leaves none.
                    leaving = AddSoldier(2000, 2000, ObjectSide.AgainstPlayer);
                    break;
                case "timeLimit":
                    h.Set("objectiveTime", true);
                    // Running out of time is a loss here. 1.1 s outlasts the 10 frames (1.0 s)
                    // before the first check and runs out within the next two frames (1.2 s).
                    h.Set("objectiveTimeLeftWin", false);
                    h.Set("objectiveTimeLeft", 1.1f);
                    h.Set("objectiveInitialTimeLeft", 1.1f);
                    h.Set("objectiveTimeMessage", message);
                    break;
                case "position":
                    DistanceToPositionObjective reach = new DistanceToPositionObjective();
                    reach.win = true;
                    reach.radius = 50;
                    // The goal point lies 2000 units ahead of the player. Moving the player to z
                    // 3040 puts it 40 away, inside the radius of 50.
                    reach.position = new Vector3(5000, 1000, 3000);
                    reach.objectID = "hero";
                    reach.message = message;
                    h.Get<LinkedList<DistanceToPositionObjective>>("distanceToPositionObjectives").AddLast(reach);
                    break;
                case "objectRemoved":
                    RemoveObjectObjective keep = new RemoveObjectObjective();
                    // win is false, so removing the object named ally ends the level as a failure.
                    keep.win = false;
                    keep.objectID = "ally";
                    keep.message = message;
                    h.Get<LinkedList<RemoveObjectObjective>>("removeObjectObjectives").AddLast(keep);
                    leaving = h.Add(new NonPlayerDragon(h.Scene, h.World, h.Space, h.Level, "npdW1", new Vector3(8000, 1000, 8000),
                        ObjectSide.WithPlayer, 100, 0, false, "dragon2", "ally"));
                    break;
                case "soldiers":
                    h.Level.CreateSoldiers(2000, 2000, 20, 2, 2, 1, "soldier1_", ObjectSide.WithPlayer, 0, 10, "soldier", null);
                    // The test expects that removing one of these soldiers leaves fewer than 60
                    // percent of them.
                    h.Set("objectiveMustKeepSoldierPercentage", (float?)60f);
                    h.Set("objectiveMustKeepSoldierPercentageMessage", message);
                    leaving = h.All<Soldier>()[0];
                    break;
                case "hitPoints":
                    // This row sets no message; it expects the level's own text when the player's
                    // hit points run out.
                    message = "Your dragon has lost all its health.";
                    break;
            }
            h.Play();
            h.Frames(10, 0.1f);
            Assert.False(h.App.gui.inGameMessage.Visible);
            // Removing the object through the level itself is the trigger for the noEnemies,
            // objectRemoved and soldiers rows.
            if (leaving != null)
                h.Level.RemoveObject(leaving);
            if (objective == "position")
                player.PhysicsBody.Position = new Vector3(5000, 1000, 3040);
            if (objective == "hitPoints")
                player.RemoveHitPoints(100);
            h.Frames(2, 0.1f);
            Assert.True(h.App.gui.inGameMessage.Visible);
            Assert.Equal(message, h.App.gui.inGameMessage.Text);
            // 2.5 s after the message the level is still running; 3 s later it has finished.
            h.Frames(25, 0.1f);
            Assert.False(AppHarness.Field<bool>(h.Level, "finished"));
            h.Frames(30, 0.1f);
            Assert.True(AppHarness.Field<bool>(h.Level, "finished"));
            // A win with ending text shows the ending overlay, and a loss returns to the chapter
            // list.
            Assert.Equal(win, AppHarness.Shown(h.App.gui.endStoryOverlay));
            Assert.Equal(!win, AppHarness.Shown(h.App.gui.chooseChapterOverlay));
        }

        [Theory]
        [InlineData(1, "And so it ended.")]
        [InlineData(2, null)]
        public void WinningTheChapterReachedUnlocksTheNextThenTheEndingOrTheChapterListAndTheMenuMusicFollow(int chapterReached, string endingText)
        {
            PlayChapterOne(chapterReached, endingText);
            // No enemies are added, so this win condition holds as soon as play starts.
            h.Set("objectiveWinWhenNoEnemies", true);
            h.Play();
            h.Frames(70, 0.1f);
            // The first story's chapter is 2 in both rows: raised from 1 in the first row, left at
            // 2 in the second.
            Assert.Equal(2, h.App.userSettings.storySettings.First.Value.chapter);
            // In the unlocking row, the file on disk must already carry the new chapter on its
            // first story element.
            if (chapterReached == 1)
            {
                XmlDocument saved = new XmlDocument();
                saved.Load(h.Host.PathOf("UserSettings.xml"));
                Assert.Equal("2", saved.GetElementsByTagName("story")[0].Attributes["chapter"].Value);
            }
            // With ending text the ending overlay shows it. Without it, the chapter list appears
            // with two entries.
            Assert.Equal(endingText != null, AppHarness.Shown(h.App.gui.endStoryOverlay));
            Assert.Equal(endingText == null, AppHarness.Shown(h.App.gui.chooseChapterOverlay));
            if (endingText != null)
                Assert.Equal(endingText, h.App.gui.endStoryText.Text);
            else
                Assert.Equal(2, h.App.gui.chooseChapterList.ItemCount);
            // Leaving the level switches the music back to the menu track, and that sound must be
            // playing.
            Assert.Equal("sound\\menu_music.ogg", AppHarness.Field<string>(h.App.soundController, "musicSource"));
            Assert.True(FreeSLDotNet.fslSoundIsPlaying(AppHarness.Field<uint?>(h.App.soundController, "musicSound").Value));
        }
    }
}
