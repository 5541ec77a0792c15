/*
 * Drives the player's dragon and NPC dragons through mouse and key events injected into a fresh
 * LevelHarness for each test. Frames of 0.05 s or 0.1 s are stepped, and the tests check physics
 * bodies, private fields and GUI bars. The helpers pick out fireballs by their generatingObject
 * field, click a button as a down and up pair, and dive the player nose-down before firing so
 * ground targets lie ahead. Most tests call Play to get past the story; one uses Begin with both
 * texts to walk through it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.DirectX;
using OgreDotNet;
using RaltaRio.JOTDR;
using Xunit;
using Application = RaltaRio.JOTDR.Application;

namespace JOTDR.Tests
{
    // In-level play behind the demo check (LevelHarness): story text, the player's dragon, fireballs, NPC dragons, Esc.
    public class LevelTests : IDisposable
    {
        private LevelHarness h = new LevelHarness();

        public void Dispose()
        {
            h.Dispose();
        }

        private List<FireBall> FireBalls(GameObject from)
        {
            List<FireBall> fireBalls = h.All<FireBall>();
            // Fireballs are kept only when their generatingObject is the given object, compared by
            // reference.
            fireBalls.RemoveAll(delegate(FireBall fireBall) { return AppHarness.Field<GameObject>(fireBall, "generatingObject") != from; });
            return fireBalls;
        }

        private void Click(uint button)
        {
            // Down and up are injected with no frame between them, so the next frame receives
            // both.
            h.Input.InjectMouseDown(button);
            h.Input.InjectMouseUp(button);
        }

        // The player, 100 above the ground facing -Z, noses fully down, then fires at what is ahead on the ground.
        private PlayerDragon DiveAndFire()
        {
            PlayerDragon player = h.Player(new Vector3(5000, 100, 5000), 0, 100);
            h.Play();
            // The move is applied during one 0.05 s frame before the click, so the shot leaves
            // along the lowered nose.
            h.Input.InjectMouseMove(0, -1000);
            h.Frames(1, 0.05f);
            Click((uint)MouseButtonID.MB_Left);
            h.Frames(1, 0.05f);
            return player;
        }

        [Fact]
        public void APlayersFireballThatReachesAnEnemySoldierTakesItsHitPointsFinishesAndTheSoldierIsThrownThenRemoved()
        {
            // Thirty enemy soldiers lie 60 units in front of the player along -Z, in the path of
            // the diving shot.
            h.Level.CreateSoldiers(4999, 4940, 2, 60, 1, 30, "soldier1_", ObjectSide.AgainstPlayer, 0, 10, "soldier", null);
            FireBall fireBall = FireBalls(DiveAndFire())[0];
            // The shot gets up to 10 frames (0.5 s) to reach the ground.
            for (int i = 0; i < 10 && !AppHarness.Field<bool>(fireBall, "finished"); i++)
                h.Frames(1, 0.05f);
            Assert.True(AppHarness.Field<bool>(fireBall, "finished"));
            List<Soldier> hit = h.All<Soldier>();
            // Soldiers still at their full 10 hit points are dropped, leaving only those the
            // fireball hurt; exactly one may remain.
            hit.RemoveAll(delegate(Soldier soldier) { return AppHarness.Field<float>(soldier, "hitPoints") >= 10; });
            Assert.Single(hit);
            Assert.Equal(0f, AppHarness.Field<float>(hit[0], "hitPoints"));
            // Thrown up and away from the fireball, which came from +Z.
            Assert.True(hit[0].PhysicsBody.Velocity.Y > 0 && hit[0].PhysicsBody.Velocity.Z < -5);
            // Three seconds later the thrown soldier has left the level, and 29 of the 30 enemies
            // remain.
            h.Frames(60, 0.05f);
            Assert.DoesNotContain(hit[0], h.Objects("gameObjects"));
            Assert.Equal(29, h.Objects("gameObjects_Enemies").Count);
        }

        [Fact]
        public void TheLeftButtonFiresOnceRechargedAndTheFireballBarFollows()
        {
            PlayerDragon player = h.Player(new Vector3(5000, 500, 5000), 0, 100);
            h.Play();
            // The first click fires. The second, 0.1 s later, is ignored because the fireball is
            // still recharging, and the bar then reads 0.1.
            Click((uint)MouseButtonID.MB_Left);
            h.Frames(2, 0.05f);
            Click((uint)MouseButtonID.MB_Left);
            h.Frames(1, 0.05f);
            Assert.Single(FireBalls(player));
            Assert.Equal(0.1f, h.App.gui.inGameFireball.Progress, 3);
            // 19 more frames fill the bar, and a click after that fires a second fireball.
            h.Frames(19, 0.05f);
            Assert.Equal(1f, h.App.gui.inGameFireball.Progress, 3);
            Click((uint)MouseButtonID.MB_Left);
            h.Frames(1, 0.05f);
            Assert.Equal(2, FireBalls(player).Count);
        }

        [Theory]
        [InlineData("dragon")]
        [InlineData("catapult")]
        public void AnEnemyDragonOrCatapultAtNoHitPointsTeleportsAwayAndLeavesTheLevel(string kind)
        {
            GameObject enemy;
            if (kind == "dragon")
            {
                // The dragon row places the enemy 200 units straight ahead at the player's height,
                // so a level shot reaches it. The catapult row places it 25 ahead on the ground,
                // so the player dives before firing.
                enemy = h.Dragon(ObjectSide.AgainstPlayer, new Vector3(5000, 100, 4800), 0, 20, false);
                h.Player(new Vector3(5000, 100, 5000), 0, 100);
                h.Play();
                Click((uint)MouseButtonID.MB_Left);
            }
            else
            {
                enemy = h.Add(new Catapult(h.Scene, h.World, h.Space, h.Level, "catapult1", new Vector3(5000, 0, 4975), ObjectSide.AgainstPlayer, 0, 20, 45, 100, "blue"));
                DiveAndFire();
            }
            h.Frames(20, 0.05f);
            // The first fireball has taken 10 hit points, and the enemy is still a target.
            Assert.Equal(10f, AppHarness.Field<float>(enemy, "hitPoints"));
            Assert.True(enemy.IsTarget);
            // One extra frame makes the second click come after the recharge seen in the previous
            // test; that shot takes the last 10 hit points.
            h.Frames(1, 0.05f);
            Click((uint)MouseButtonID.MB_Left);
            h.Frames(20, 0.05f);
            Assert.Equal(0f, AppHarness.Field<float>(enemy, "hitPoints"));
            Assert.False(enemy.IsTarget);
            // At zero hit points the enemy has stopped being a target but is still in the level.
            // Three seconds later it is gone, and no enemies remain.
            Assert.Contains(enemy, h.Objects("gameObjects"));
            h.Frames(60, 0.05f);
            Assert.DoesNotContain(enemy, h.Objects("gameObjects"));
            Assert.Empty(h.Objects("gameObjects_Enemies"));
        }

        [Fact]
        public void AKeyShowsTheObjectiveTextThenTheNextFadesIntoPlayWithTheInGameOverlay()
        {
            h.Player(new Vector3(5000, 500, 5000), 0, 100);
            h.Begin("Long ago", "Hold the castle");
            h.Frames(1, 0.1f);
            // Moving the mouse, releasing a button and releasing a key do not change the text;
            // only the key press does.
            h.Input.InjectMouseMove(50, 50);
            h.Input.InjectMouseUp((uint)MouseButtonID.MB_Left);
            h.Input.InjectKeyRelease(KeyCode.KC_A, 'a');
            h.Frames(1, 0.1f);
            Assert.Equal("Long ago", h.App.gui.storyText.Text);
            h.Input.InjectKeyPress(KeyCode.KC_A, 'a');
            h.Frames(1, 0.1f);
            Assert.Equal("Hold the castle", h.App.gui.storyText.Text);
            // After 1 s on the objective text the story is still up; the next key ends it, and 3 s
            // covers the fade into play.
            h.Frames(10, 0.1f);
            Assert.True(h.Level.DisplayingStory);
            h.Key(KeyCode.KC_A, 'a');
            h.Frames(30, 0.1f);
            Assert.False(h.Level.DisplayingStory);
            Assert.False(AppHarness.Shown(h.App.gui.storyOverlay));
            Assert.True(AppHarness.Shown(h.App.gui.inGameOverlay));
        }

        // Mouse right and back: the dragon turns right and its nose rises (falls with invert mouse). Simple controls
        // hold the pitch the mouse gives; full controls take it as a rate and keep pitching.
        [Theory]
        [InlineData(DifficultyLevel.Easy, false, true)]
        [InlineData(DifficultyLevel.Normal, true, true)]
        [InlineData(DifficultyLevel.High, false, false)]
        [InlineData(DifficultyLevel.Advanced, true, false)]
        public void MouseMovementRollsAndPitchesThePlayersDragon(DifficultyLevel difficulty, bool invert, bool simple)
        {
            h.App.userSettings.difficultyLevel = difficulty;
            h.App.userSettings.invertMouse = invert;
            PlayerDragon player = h.Player(new Vector3(5000, 1500, 5000), 0, 100);
            h.Play();
            // A positive X moves right and a positive Y moves back.
            h.Input.InjectMouseMove(60, 60);
            h.Frames(5, 0.05f);
            Vector3 forward = LevelHarness.Forward(player);
            // After 0.25 s the nose points up, or down with invert mouse.
            Assert.Equal(invert ? -1 : 1, Math.Sign(forward.Y));
            h.Frames(5, 0.05f);
            // After 0.5 s the forward vector has swung toward +X, meaning the dragon has turned
            // right.
            Assert.True(LevelHarness.Forward(player).X > 0.01f);
            // Pitch change over the second 0.25 s: under 0.001 with simple controls, over 0.05
            // with full ones.
            float pitchChange = Math.Abs(LevelHarness.Forward(player).Y - forward.Y);
            Assert.True(simple ? pitchChange < 0.001f : pitchChange > 0.05f);
        }

        [Fact]
        public void XAndZRaiseAndLowerTheSpeedAndTheSpeedBarFollows()
        {
            PlayerDragon player = h.Player(new Vector3(5000, 1500, 5000), 0, 100);
            h.Play();
            h.Key(KeyCode.KC_X, 'x');
            h.Frames(1, 0.05f);
            // One press of X takes the speed bar to 110/300.
            Assert.Equal(110f / 300f, h.App.gui.inGameSpeed.Progress, 3);
            h.Input.InjectKeyPress(KeyCode.KC_X, 'x');
            // Holding X for 2 s fills the bar to 1; after 2 more seconds the dragon's forward
            // speed is above 200.
            h.Frames(40, 0.05f);
            h.Input.InjectKeyRelease(KeyCode.KC_X, 'x');
            Assert.Equal(1f, h.App.gui.inGameSpeed.Progress, 3);
            h.Frames(40, 0.05f);
            Assert.True(player.currentForwardsVelocity > 200);
            h.Input.InjectKeyPress(KeyCode.KC_Z, 'z');
            h.Frames(40, 0.05f);
            // Holding Z for 2 s brings the bar down to 0.
            Assert.Equal(0f, h.App.gui.inGameSpeed.Progress, 3);
        }

        [Fact]
        public void TheRightButtonMakesThePlayersDragonFlyUp()
        {
            PlayerDragon player = h.Player(new Vector3(5000, 500, 5000), 0, 100);
            h.Play();
            h.Frames(20, 0.05f);
            // In level flight with no input the height stays at 500 to within 0.1 for 1 s.
            Assert.Equal(500f, player.PhysicsBody.Position.Y, 1);
            Click((uint)MouseButtonID.MB_Right);
            // After a right click, 2 s of flight lift the dragon more than 100 above its start.
            h.Frames(40, 0.05f);
            Assert.True(player.PhysicsBody.Position.Y > 600);
        }

        // Flying at the edge of the world nose down (up): the bounds and the ground (50 above it) hold the dragon.
        [Theory]
        [InlineData(9950, 100, 90, -200, 10000, 50)]
        [InlineData(50, 2950, 270, 200, 0, 3000)]
        public void TheWorldBoundsAndTheGroundHoldThePlayersDragon(float x, float y, float rotation, float mouseY, float heldX, float heldY)
        {
            // First row: 50 short of maxX 10000 facing +X, nose down; it is held at x 10000 and y
            // 50. Second row: 50 past minX 0 facing -X, nose up; it is held at x 0 and at maxY
            // 3000.
            PlayerDragon player = h.Player(new Vector3(x, y, 5000), rotation, 100);
            h.Play();
            h.Key(KeyCode.KC_X, 'x');
            h.Input.InjectMouseMove(0, mouseY);
            h.Frames(60, 0.05f);
            Assert.Equal(heldX, player.PhysicsBody.Position.X, 1);
            Assert.Equal(heldY, player.PhysicsBody.Position.Y, 1);
        }

        // An enemy dragon between a soldier on our side (farther) and a dragon on our side (nearer than the player).
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AnNpcDragonTakesTheNearestTargetGroundTargetsFirstWhenSoSet(bool groundFirst)
        {
            // The enemy is at z 5000. The friendly dragon is about 1000 away, the player 1500 and
            // the friendly soldier about 1499. The friendly dragon is nearest overall, but with
            // groundFirst set the soldier is taken even though it is farther.
            NonPlayerDragon enemy = h.Dragon(ObjectSide.AgainstPlayer, new Vector3(5000, 500, 5000), 0, 100, groundFirst);
            PlayerDragon player = h.Player(new Vector3(5000, 500, 3500), 0, 100);
            NonPlayerDragon friend = h.Dragon(ObjectSide.WithPlayer, new Vector3(5000, 500, 6000), 0, 100, false);
            h.Level.CreateSoldiers(4999, 6499, 2, 2, 1, 1, "soldier1_", ObjectSide.WithPlayer, 0, 10, "soldier", null);
            h.Play();
            h.Frames(60, 0.05f);
            GameObject target = AppHarness.Field<GameObject>(enemy, "target");
            Assert.IsType(groundFirst ? typeof(Soldier) : typeof(NonPlayerDragon), target);
            // A dragon must never pick itself.
            Assert.NotEqual<GameObject>(enemy, target);
        }

        [Fact]
        public void AnNpcDragonAttacksAndFiresAtItsTargetThenFliesAwayAndTheHitPointsBarFollows()
        {
            PlayerDragon player = h.Player(new Vector3(5000, 500, 5000), 0, 100);
            // The enemy starts 1500 ahead of the player and faces it.
            NonPlayerDragon enemy = h.Dragon(ObjectSide.AgainstPlayer, new Vector3(5000, 500, 3500), 180, 100, false);
            h.Play();
            bool fired = false;
            // Runs up to 160 frames (8 s) and stops once the enemy has fired and is flying away.
            for (int i = 0; i < 160 && !(fired && AppHarness.Field<NonPlayerDragonState>(enemy, "state") == NonPlayerDragonState.FlyingAway); i++)
            {
                h.Frames(1, 0.05f);
                fired |= FireBalls(enemy).Count > 0;
            }
            Assert.True(fired);
            Assert.Equal(NonPlayerDragonState.FlyingAway, AppHarness.Field<NonPlayerDragonState>(enemy, "state"));
            Assert.True(player.HitPoints < 100);
            // The bar shows the remaining hit points as a fraction of the starting 100.
            Assert.Equal(player.HitPoints / 100, h.App.gui.inGameHitPoints.Progress, 3);
        }

        [Fact]
        public void AnNpcDragonHoldsFireWhenAFriendlyDragonIsInTheWay()
        {
            h.Player(new Vector3(5000, 500, 5000), 0, 100);
            NonPlayerDragon ahead = h.Dragon(ObjectSide.AgainstPlayer, new Vector3(5000, 500, 3500), 180, 100, false);
            // Behind is 500 farther out on the same line, so ahead sits between it and the player.
            NonPlayerDragon behind = h.Dragon(ObjectSide.AgainstPlayer, new Vector3(5000, 500, 3000), 180, 100, false);
            h.Play();
            bool aheadFired = false;
            for (int i = 0; i < 80; i++)
            {
                h.Frames(1, 0.05f);
                aheadFired |= FireBalls(ahead).Count > 0;
                // Checked every frame for 4 s: behind must never fire, while ahead must fire at
                // least once.
                Assert.Empty(FireBalls(behind));
            }
            Assert.True(aheadFired);
        }

        [Fact]
        public void AnNpcDragonTurnsAwayFromWhatItBumpsInto()
        {
            // The player is 4000 behind the enemy and facing away, so the enemy's first encounter
            // is the block.
            h.Player(new Vector3(5000, 500, 9000), 180, 100);
            NonPlayerDragon enemy = h.Dragon(ObjectSide.AgainstPlayer, new Vector3(5000, 500, 5000), 0, 100, false);
            // The castle block sits 100 units ahead of the enemy, at its height and on its course
            // along -Z.
            h.Add(new CastleBlock(h.Scene, h.World, h.Space, h.Level, new Vector3(5000, 500, 4900), new Vector3(1, 1, 1), false, 0, "tower", null, null));
            h.Play();
            bool avoided = false;
            for (int i = 0; i < 40; i++)
            {
                h.Frames(1, 0.05f);
                avoided |= AppHarness.Field<NonPlayerDragonState>(enemy, "state") == NonPlayerDragonState.Avoiding;
            }
            Assert.True(avoided);
            // Entering Avoiding at any point in 2 s counts; the forward Z above 0.5 shows the
            // enemy now heads mostly toward +Z.
            Assert.True(LevelHarness.Forward(enemy).Z > 0.5f);
        }

        // Esc once shows the message; twice leaves the level for the chapter list, or in test-level mode saves the
        // settings and ends the program.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void EscOnceAsksForEscAgainTwiceLeavesTheLevel(bool testLevel)
        {
            h.App.testingLevel = testLevel;
            h.Player(new Vector3(5000, 500, 5000), 0, 100);
            h.Play();
            h.Key(KeyCode.KC_ESCAPE, (char)27);
            // The first Esc leaves the program running and shows the translated prompt.
            Assert.True(h.Frames(1, 0.05f));
            Assert.True(h.App.gui.inGameMessage.Visible);
            Assert.Equal(Application.GetMiscTranslationText("hitESCAgainToExit"), h.App.gui.inGameMessage.Text);
            h.Key(KeyCode.KC_ESCAPE, (char)27);
            // In normal mode the program keeps running, and the level ends at the chapter list. In
            // test-level mode the frame loop reports stopped and UserSettings.xml exists.
            bool running = h.Frames(40, 0.05f);
            Assert.Equal(!testLevel, running);
            Assert.Equal(testLevel, File.Exists(h.Host.PathOf("UserSettings.xml")));
            Assert.Equal(!testLevel, AppHarness.Field<bool>(h.Level, "finished"));
            Assert.Equal(!testLevel, AppHarness.Shown(h.App.gui.chooseChapterOverlay));
        }
    }
}
