/*
 * Tests of AnimationController on one stub entity. Each test queues animations by name and
 * advances time with AddTime. It then compares the entity's animation-state weights, or the event
 * IDs the controller reports, with an expected string. xUnit builds a new instance for each test,
 * so each test gets a new Root, entity and controller. Weights turns each state into its weight,
 * or "-" when it is disabled. Run records those weights after every time step, so each ";
 * "-separated group in an expected string is one step.
 */
using System.Globalization;
using OgreDotNet;
using RaltaRio.JOTDR;
using Xunit;

namespace JOTDR.Tests
{
    // The animation controller on an entity of the renderer stand-in, whose animations are 1 s long.
    public class AnimationControllerTests
    {
        private Entity entity;
        private AnimationController controller;

        public AnimationControllerTests()
        {
            Root root = new Root("plugins.cfg", "ogre.cfg", "ogre.log");
            entity = root.CreateSceneManager(1, "scene").CreateEntity("dragon", "dragon.mesh");
            controller = new AnimationController(entity);
        }

        // The weight of each named animation, "-" while it is not enabled.
        private string Weights(params string[] names)
        {
            string[] weights = new string[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                AnimationState state = entity.GetAnimationState(names[i]);
                // The invariant culture and "0.##" make 0.25 read the same under any locale, and
                // make full weight print as "1".
                weights[i] = state.Enabled ? state.Weight.ToString("0.##", CultureInfo.InvariantCulture) : "-";
            }
            return string.Join(" ", weights);
        }

        // The weights after each of the given times.
        private string Run(float[] times, params string[] names)
        {
            string seen = "";
            foreach (float time in times)
            {
                controller.AddTime(time);
                seen += Weights(names) + "; ";
            }
            return seen;
        }

        [Fact]
        public void InstantFadeFadesTheNewAnimationInWhileTheOldFadesOut()
        {
            controller.AddAnimation("Fly", false, null, 0f, 0.2f, TransitionMethod.InstantFade, true);
            controller.AddTime(0.1f);
            controller.AddAnimation("Glide", false, null, 0.4f, 0.2f, TransitionMethod.InstantFade, true);

            // Glide gains 0.25 per 0.1 s step, so it needs 0.4 s to reach full weight. Over the
            // same steps Fly drops from 1 to 0.5 and is then disabled.
            Assert.Equal("1 0.25; 0.5 0.5; - 0.75; - 1; ", Run(new float[] { 0.1f, 0.1f, 0.1f, 0.1f }, "Fly", "Glide"));
        }

        [Fact]
        public void WaitOnPreviousAnimationStartsAsThePreviousFadesOutAtItsEnd()
        {
            controller.AddAnimation("Flap", false, null, 0f, 0.2f, TransitionMethod.InstantFade, false);
            controller.AddAnimation("Glide", false, null, 1f, 0.2f, TransitionMethod.WaitOnPreviousAnimation, true);
            controller.AddTime(0.5f);
            // Half way through Flap's 1 s pass, Glide has not started: it is waiting on Flap.
            Assert.Equal("1 -", Weights("Flap", "Glide"));
            Assert.Equal("Flap", controller.GetCurrentAnimationName());

            // The steps end at 0.85, 0.95 and 1.05 s. Flap loses 0.5 per 0.1 s and is off once its
            // non-looping 1 s pass is over. Glide rises by 0.1 per step, so the two overlap while
            // Flap fades out, and Glide becomes current once Flap is gone.
            Assert.Equal("0.75 0.35; 0.25 0.45; - 0.55; ", Run(new float[] { 0.35f, 0.1f, 0.1f }, "Flap", "Glide"));
            Assert.Equal("Glide", controller.GetCurrentAnimationName());
        }

        [Fact]
        public void WaitOnPreviousTransitionStartsWhenTheTransitionBeforeItHasEnded()
        {
            controller.AddAnimation("Fly", false, null, 0f, 0.2f, TransitionMethod.InstantFade, true);
            controller.AddTime(0.1f);
            controller.AddAnimation("Glide", false, null, 0.2f, 0.2f, TransitionMethod.InstantFade, true);
            controller.AddAnimation("Dive", false, null, 0f, 0.2f, TransitionMethod.WaitOnPreviousTransition, true);

            // For the first two steps Glide rises to full weight while Fly falls to 0.5, and Dive
            // stays off.
            Assert.Equal("1 0.5 -; 0.5 1 -; ", Run(new float[] { 0.1f, 0.1f }, "Fly", "Glide", "Dive"));
            Assert.Equal("Glide", controller.GetCurrentAnimationName());
            // Dive is enabled at full weight in the step in which Fly is gone. Glide then falls to
            // 0.5 and goes off over the next two steps, and Dive becomes current.
            Assert.Equal("- 1 1; - 0.5 1; - - 1; ", Run(new float[] { 0.1f, 0.1f, 0.1f }, "Fly", "Glide", "Dive"));
            Assert.Equal("Dive", controller.GetCurrentAnimationName());
        }

        private string Events()
        {
            string events = "";
            // IDs are joined as digits, so "77" means event 7 fired twice in one step.
            foreach (uint eventID in controller.GetTriggeredEvents())
                events += eventID;
            return events;
        }

        [Fact]
        public void EventsFireOncePerPassOfLoopingAndNonLoopingAnimations()
        {
            controller.AddEvent("Fly", 0.5f, 7);
            controller.AddEvent("Die", 1f, 9);
            controller.AddAnimation("Fly", false, null, 0f, 0.2f, TransitionMethod.InstantFade, true);
            string seen = "";
            foreach (float time in new float[] { 0.4f, 0.4f, 0.4f, 0.4f, 2.5f })
            {
                controller.AddTime(time);
                seen += Events() + ";";
            }
            controller.StopAnimation("Fly", StopAnimationOption.Now);
            controller.AddAnimation("Die", false, null, 0f, 0.2f, TransitionMethod.InstantFade, false);
            foreach (float time in new float[] { 0.6f, 0.6f, 0.6f })
            {
                controller.AddTime(time);
                seen += Events() + ";";
            }

            // Looping Fly passes its 0.5 s mark at 0.8 s and at 1.6 s of total time. The 2.5 s
            // step, from 1.6 to 4.1 s, crosses that mark at 2.5 and 3.5 s, which gives "77".
            // Non-looping Die fires 9 at its 1 s end in the step that reaches 1.2 s, and not in
            // the step after.
            Assert.Equal(";7;;7;77;;9;;", seen);
        }

        [Fact]
        public void StopAnimationEndsNowFadesOutOrWaitsForTheEndOfThePass()
        {
            string[] names = { "Roar", "Bite", "Flap" };
            StopAnimationOption[] options = { StopAnimationOption.Now, StopAnimationOption.Fade, StopAnimationOption.WaitTillEnd };
            AnimationController[] controllers = new AnimationController[3];
            // There are three controllers on the same entity, each playing its own animation, so
            // the three stop options can be compared in one run of time steps.
            for (int i = 0; i < 3; i++)
            {
                controllers[i] = new AnimationController(entity);
                controllers[i].AddAnimation(names[i], false, null, 0f, 0.2f, TransitionMethod.InstantFade, true);
                controllers[i].AddTime(0.3f);
                controllers[i].StopAnimation(names[i], options[i]);
            }
            Assert.Null(controllers[0].GetCurrentAnimationName());

            string seen = Weights(names) + "; ";
            foreach (float time in new float[] { 0.1f, 0.1f, 0.25f, 0.15f, 0.2f })
            {
                foreach (AnimationController animationController in controllers)
                    animationController.AddTime(time);
                seen += Weights(names) + "; ";
            }

            // Read after the first 0.3 s. Roar is off at once. Bite keeps weight 1 until time
            // passes, then halves per 0.1 s and is off after 0.2 s. Flap stays at 1 until a total
            // of 0.9 s, where it is at 0.5, and is off at 1.1 s: it fades out over the last 0.2 s
            // of its 1 s pass.
            Assert.Equal("- 1 1; - 0.5 1; - - 1; - - 1; - - 0.5; - - -; ", seen);
        }
    }
}
