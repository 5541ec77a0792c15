using System;
using System.Collections.Generic;
using OgreDotNet;

namespace RaltaRio.JOTDR
{
    /// <summary>
    /// Stores the data for a trigger event. When animations reach the time specified,
    /// the event will be triggered and the ID will be available from GetTriggeredEvents.
    /// </summary>
    internal class AnimationEvent
    {
        /// <summary>
        /// Name of the animation that the event belongs to
        /// </summary>
        internal string animationName;

        /// <summary>
        /// The time in the animation to trigger the event
        /// </summary>
        internal float time;

        /// <summary>
        /// The event ID of the event
        /// </summary>
        internal uint eventID;
    }

    /// <summary>
    /// A class associated with an Entity to handle its animations
    /// </summary>
    internal class AnimationController
    {
        /// <summary>
        /// A reference to the Ogre entity, which provides access to the animation function
        /// exposed by Ogre
        /// </summary>
        private Entity ogreEntity;

        /// <summary>
        /// A list of animations that are queued or are playing on this entity
        /// </summary>
        private LinkedList<SingleAnimation> animations = new LinkedList<SingleAnimation>();

        /// <summary>
        /// If one of the fade in animations completes its fade in, it will queue to be removed
        /// on the next AddTime(), as that's when the fading happens
        /// </summary>
        private LinkedList<SingleAnimation> animationsToRemove = new LinkedList<SingleAnimation>();

        /// <summary>
        /// A list of animation trigger events to be checked on every AddTime
        /// </summary>
        private LinkedList<AnimationEvent> animationEvents = new LinkedList<AnimationEvent>();

        /// <summary>
        /// This list is cleared every AddTime and is filled with the event IDs that were just
        /// triggered in that AddTime. prevTime and time values are checked against the event
        /// trigger times
        /// </summary>
        private LinkedList<uint> triggeredEvents = new LinkedList<uint>();

        /// <summary>
        /// Creates a new animation controller object.
        /// </summary>
        /// <param name="ogreEntity">The Ogre entity on which to perform the animations</param>
        public AnimationController(Entity ogreEntity)
        {
            this.ogreEntity = ogreEntity;
        }

        /// <summary>
        /// Adds an animation trigger event, that triggers when the animation reaches a certain point.
        /// The trigger time can match the size of the animation for a guaranteed trigger, or it
        /// can be after the length of the animation for a loop animation with potential to fire the
        /// trigger multiple times or never at all.
        /// </summary>
        /// <param name="animationName">The name of the animation to check</param>
        /// <param name="time">The time to wait on and then trigger the animation</param>
        /// <param name="eventID">An ID used to identify the event when it is triggered</param>
        public void AddEvent(string animationName, float time, uint eventID)
        {
            AnimationEvent newEvent = new AnimationEvent();
            newEvent.animationName = animationName;
            newEvent.time = time;
            newEvent.eventID = eventID;

            // Events are checked independently, so duplicate names, times or IDs each fire on
            // their own.
            animationEvents.AddLast(newEvent);
        }

        /// <summary>
        /// Returns an array of all of the triggered events from the last AddTime call. ALL
        /// events are cleared when AddTime is called.
        /// </summary>
        /// <returns>An array of triggered event ids</returns>
        public uint[] GetTriggeredEvents()
        {
            // The array is a snapshot sized to the current count. It is empty when nothing fired.
            uint[] events = new uint[triggeredEvents.Count];

            uint pos = 0;
            foreach (uint i in triggeredEvents)
            {
                events[pos] = i;
                pos++;
            }

            return events;
        }

        /// <summary>
        /// Orders an animation to continue, which will play in a queue.
        /// </summary>
        /// <param name="animationName">Name of the animation to play</param>
        /// <param name="continueFromLastPosition">Indicates that the animation should start from the
        /// time it was last at, if false the animation must start from 0</param>
        /// <param name="timeMultiplier">Optional speedup value, leave empty to have the animation
        /// continue at its default speed</param>
        /// <param name="fadeInTime">The time taken for the animation to fade in</param>
        /// <param name="fadeOutTime">The time taken for the animation to fade out</param>
        /// <param name="transitionMethod">How the animation should fade into eachother</param>
        /// <param name="loop">Indicates if the animation should loop forever</param>
        public void AddAnimation(string animationName, bool continueFromLastPosition,
                            float? timeMultiplier, float fadeInTime, float fadeOutTime,
                            TransitionMethod transitionMethod, bool loop)
        {
            SingleAnimation anim = new SingleAnimation();
            anim.animationName = animationName;
            anim.animationState = ogreEntity.GetAnimationState(animationName);
            anim.fadeOutTime = fadeOutTime;
            anim.fadeInTime = fadeInTime;
            anim.loop = loop;
            anim.timeMultiplier = timeMultiplier;
            anim.continueFromLastPosition = continueFromLastPosition;
            anim.currentFadeOutTime = null;
            anim.transitionMethod = transitionMethod;
            // Every entry starts out waiting. AddTime decides when it becomes active.
            anim.waitingToStart = true;

            // Marking the entry currently last in the queue as fadeAtEnd makes it start fading out
            // only within fadeOutTime of its end, not as soon as this new entry appears after it.
            if (transitionMethod == TransitionMethod.WaitOnPreviousAnimation && animations.Last != null)
            {
                animations.Last.Value.fadeAtEnd = true;
            }

            animations.AddLast(anim);
        }

        /// <summary>
        /// Tells the animation controller how much time has passed, and updates all of the
        /// animation states in the Ogre library. Animations are updated (after the start
        /// until fade out has complete)
        /// </summary>
        /// <param name="time">How much time has passed</param>
        public void AddTime(float time)
        {
            // canNext passes from each entry to the one after it whether a WaitOn* animation may
            // start. It starts true so that the first entry in the queue can start.
            bool canNext = true;
            // Once any entry in this pass is fading out, this stays true for the rest of the pass.
            bool lastIsFadeOut = false;

            // Events fired in the previous call can be read only until this call begins.
            triggeredEvents.Clear();

            // Removals are collected in animationsToRemove because changing the list during this
            // enumeration would throw.
            foreach (SingleAnimation animation in animations)
            {
                //Start animations waiting to start

                if (animation.waitingToStart)
                {
                    Boolean startAnimation = false;

                    // Instant methods start as soon as they are reached. The WaitOn* methods start
                    // only when canNext allows. Any other value leaves the entry waiting.
                    switch (animation.transitionMethod)
                    {
                        case TransitionMethod.InstantReplace:
                            startAnimation = true;
                            break;
                        case TransitionMethod.InstantFade:
                            startAnimation = true;
                            break;
                        case TransitionMethod.WaitOnPreviousAnimation:
                            if (canNext)
                            {
                                startAnimation = true;
                            }
                            break;
                        case TransitionMethod.WaitOnPreviousTransition:
                            if (canNext)
                            {
                                startAnimation = true;
                            }
                            break;
                    }

                    if (startAnimation)
                    {
                        //Iterate all previous animations and force the old ones to remove, along with the
                        //instantreplaces

                        foreach (SingleAnimation prev in animations)
                        {
                            if (prev == animation)
                            {
                                break;
                            }

                            if (prev.animationName == animation.animationName)
                            {
                                // The same entry may be queued for removal on several passes. The
                                // extra Remove calls are harmless because LinkedList.Remove
                                // returns false when the item is absent.
                                animationsToRemove.AddLast(prev);
                            }
                            else
                            {
                                if (animation.transitionMethod == TransitionMethod.InstantReplace)
                                {
                                    prev.animationState.Enabled = false;
                                    animationsToRemove.AddLast(prev);                                    
                                }
                            }
                        }

                        animation.waitingToStart = false;
                        animation.animationState.Enabled = true;

                        // When continuing, the entry keeps whatever time position the Ogre state
                        // already holds.
                        if (!animation.continueFromLastPosition)
                        {
                            animation.animationState.SetTimePosition(0);
                        }

                        // currentFadeInTime is null when no fade-in is running. A zero fade-in
                        // goes straight to full weight.
                        if (animation.fadeInTime == 0)
                        {
                            animation.animationState.Weight = 1;
                            animation.currentFadeInTime = null;
                        }
                        else
                        {
                            animation.animationState.Weight = 0;
                            animation.currentFadeInTime = 0;
                        }

                        animation.animationState.Loop = animation.loop;
                    }
                }

                //Update the animation
                
                float startTime;
                float changeTime;

                if (!animation.waitingToStart) //Do not bother updating animation if it hasn't started
                {
                    // The position is taken before advancing so that the event checks see the
                    // whole step.
                    startTime = animation.animationState.TimePosition;

                    if (animation.timeMultiplier.HasValue)
                    {
                        // changeTime is the scaled step. For example, time 0.1 with multiplier 2
                        // advances the state by 0.2.
                        changeTime = time * (float)animation.timeMultiplier;
                        animation.animationState.AddTime(changeTime);                        
                    }
                    else
                    {
                        changeTime = time;
                        animation.animationState.AddTime(time);
                    }

                    //Check all of the event triggers and add the ids to the event list if necessary

                    foreach (AnimationEvent animEvent in animationEvents)
                    {
                        if (animEvent.animationName == animation.animationName)
                        {
                            if (!animation.animationState.Loop) //Non looped animation
                            {
                                // A non-looped event fires when its time lies in (startTime,
                                // startTime + changeTime]. For example, start 0.9 and step 0.2
                                // fire an event at 1.0 but not one at 0.9.
                                if (startTime < animEvent.time && startTime + changeTime >= animEvent.time)
                                {
                                    triggeredEvents.AddLast(animEvent.eventID);
                                }
                            }
                            else //Looping animation
                            {
                                float timeUntilEvent;
                                float timeLeft = changeTime;

                                if (startTime < animEvent.time)
                                {
                                    timeUntilEvent = animEvent.time - startTime;
                                }
                                else
                                {
                                    // The event time was already passed in this loop, so the wait
                                    // runs to the end and wraps round. For example, Length 2,
                                    // start 1.5 and event 0.5 give a wait of 1.
                                    timeUntilEvent = animation.animationState.Length - startTime + animEvent.time;
                                }

                                // The event can fire several times in one call. With the numbers
                                // above and changeTime 3 it fires at 1 and 3, leaving 0. An event
                                // time past Length can never be reached.
                                while (timeLeft >= timeUntilEvent)
                                {
                                    triggeredEvents.AddLast(animEvent.eventID);

                                    timeLeft -= timeUntilEvent;
                                    timeUntilEvent = animation.animationState.Length;
                                }
                            }
                        }
                    }

                    // Fade-in uses unscaled time. For example, fadeInTime 0.5 gives a weight of
                    // 0.4 after 0.2.
                    if (animation.currentFadeInTime != null) //Fading in
                    {
                        animation.currentFadeInTime += time;

                        if (animation.currentFadeInTime >= animation.fadeInTime && animation.currentFadeInTime != null) //Fade in complete
                        {
                            animation.animationState.Weight = 1;
                            animation.currentFadeInTime = null;
                        }
                        else
                        {
                            if (animation.currentFadeInTime == 0)
                            {
                                animation.animationState.Weight = 0;
                            }
                            else
                            {
                                animation.animationState.Weight = (float)animation.currentFadeInTime / animation.fadeInTime;
                            }
                        }
                    }
                }

                //Update the fade values for the animation queue

                Boolean found = false;
                // Only the entry right after this one is examined, since every branch below
                // breaks. Finding it decides whether this animation starts fading out.
                Boolean nextFound = false;
                Boolean willFadeAtEnd = false;

                foreach (SingleAnimation nextAnim in animations)
                {
                    if (animation == nextAnim)
                    {
                        found = true;
                        continue;
                    }

                    if (found)
                    {
                        // A WaitOnPreviousTransition successor counts only if no earlier entry is
                        // fading out in this pass, so those transitions chain one at a time.
                        if (nextAnim.transitionMethod == TransitionMethod.WaitOnPreviousTransition)
                        {
                            if (lastIsFadeOut)
                            {
                                break;
                            }
                            else
                            {
                                nextFound = true;
                                break;
                            }
                        }
                        else
                        {
                            if (animation.fadeAtEnd)
                            {
                                // Until the fade window is reached the successor is not counted.
                                // For example, Length 3 and fadeOutTime 0.5 mean it counts from
                                // position 2.5.
                                if (animation.animationState.TimePosition < animation.animationState.Length - animation.fadeOutTime)
                                {
                                    break;
                                }

                                nextFound = true;
                                willFadeAtEnd = true;
                                break;
                            }
                            else
                            {
                                nextFound = true;
                                break;
                            }
                        }                        
                    }
                }

                if (animation.currentFadeOutTime == null)
                {
                    if (nextFound)
                    {
                        if (willFadeAtEnd)
                        {
                            // This offset makes the fade end exactly at the animation's end. For
                            // example, Length 3, fadeOutTime 0.5 and position 2.7 give 0.3,
                            // leaving 0.2 to fade.
                            animation.currentFadeOutTime = animation.fadeOutTime - (animation.animationState.Length - animation.animationState.TimePosition);
                        }
                        else
                        {
                            // A successor without fadeAtEnd starts a full-length fade-out from
                            // now.
                            animation.currentFadeOutTime = 0;
                        }
                    }
                    else if (!animation.loop)
                    {
                        // A non-looping entry with no successor also fades into its own end. At or
                        // past Length the fade counts as complete and the entry is removed in this
                        // pass. A looping entry with no successor never starts a fade here.
                        if (animation.animationState.TimePosition >= animation.animationState.Length - animation.fadeOutTime)
                        {
                            if (animation.animationState.TimePosition >= animation.animationState.Length)
                            {
                                animation.currentFadeOutTime = animation.fadeOutTime;
                            }
                            else
                            {
                                animation.currentFadeOutTime = animation.fadeOutTime - (animation.animationState.Length - animation.animationState.TimePosition);
                            }
                        }
                    }
                }
                else
                {
                    // Once started, the fade-out advances by unscaled time, so timeMultiplier does
                    // not change its duration.
                    animation.currentFadeOutTime += time;
                }

                //Update the fade value, remove if completed

                if (animation.currentFadeOutTime >= animation.fadeOutTime && animation.currentFadeOutTime != null)
                {
                    // After a finished fade, canNext is true, so the next waiting entry can start
                    // later in this same pass.
                    animation.animationState.Enabled = false;
                    animationsToRemove.AddLast(animation);

                    canNext = true;
                }
                else
                {
                    // While this entry plays, a waiting WaitOn* entry after it may start only once
                    // a successor was counted above.
                    if (nextFound)
                    {
                        canNext = true;
                    }
                    else
                    {
                        canNext = false;
                    }

                    if (animation.currentFadeOutTime != null)
                    {
                        lastIsFadeOut = true;

                        if (animation.currentFadeOutTime == 0)
                        {
                            animation.animationState.Weight = 1;
                        }
                        else
                        {
                            // This weight overrides any fade-in weight set earlier in the pass.
                            // For example, 0.2 elapsed of a 0.5 fade gives a weight of 0.6.
                            animation.animationState.Weight = 1 - (float)animation.currentFadeOutTime / animation.fadeOutTime;
                        }
                    }
                }
            }

            // Removal happens after the loop so that the enumeration is not invalidated.
            RemoveAnimations();
        }

        /// <summary>
        /// Stops an animation
        /// </summary>
        /// <param name="animationName">The name of the animation</param>
        /// <param name="stopAnimationOption">Indicates how to stop the animation</param>
        public void StopAnimation(string animationName, StopAnimationOption stopAnimationOption)
        {
            // This acts on every entry with the name, including ones still waiting to start.
            foreach (SingleAnimation animation in animations)
            {
                if (animation.animationName == animationName)
                {
                    if (stopAnimationOption == StopAnimationOption.Now)
                    {                        
                        animation.animationState.Enabled = false;
                        animationsToRemove.AddLast(animation);
                    }
                    else if (stopAnimationOption == StopAnimationOption.Fade)
                    {
                        animation.currentFadeOutTime = 0;                        
                    }
                    else if (stopAnimationOption == StopAnimationOption.WaitTillEnd)
                    {
                        // If more than fadeOutTime remains, looping is switched off so that
                        // AddTime fades the entry into its end. Otherwise it is already inside the
                        // fade window.
                        if (animation.animationState.Length - animation.animationState.TimePosition > animation.fadeOutTime)
                        {
                            animation.loop = animation.animationState.Loop = false;
                        }
                        else
                        {
                            animation.fadeAtEnd = true;                            
                        }
                    }
                }
            }

            // Entries stopped with Now are removed only after the loop, because the list is being
            // enumerated.
            RemoveAnimations();
        }

        /// <summary>
        /// Returns the current time location of the specified animation
        /// </summary>
        /// <param name="animationName">The name of the animation</param>
        /// <returns>The current time, or null if the animation does not exist</returns>
        public float? GetAnimationTime(string animationName)
        {
            // The first match in queue order wins when several entries share the name.
            foreach (SingleAnimation animation in animations)
            {
                if (animation.animationName == animationName)
                {
                    return animation.animationState.TimePosition;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the full length of the animation specified
        /// </summary>
        /// <param name="animationName">The name of the animation</param>
        /// <param name="includeFadeTime">Specifies that the time to fade out the animation
        /// should also be taken into consideration</param>
        /// <returns>The total length, or null if the animation is not found</returns>
        public float? GetAnimationLength(string animationName, bool includeFadeTime)
        {
            foreach (SingleAnimation animation in animations)
            {
                if (animation.animationName == animationName)
                {
                    if (includeFadeTime)
                    {
                        return animation.animationState.Length;
                    }
                    else
                    {
                        // Without fade time, the length ends where the fade-out would begin.
                        return animation.animationState.Length - animation.fadeOutTime;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the current animation playing (as long as one is active, returns null
        /// if not)
        /// </summary>
        /// <returns>The current animation name, or null if not found</returns>
        public string GetCurrentAnimationName()
        {
            // The value is overwritten on each match, so the result is the last started entry in
            // queue order. It is null when the queue is empty or every entry is waiting.
            string retVal = null;

            foreach (SingleAnimation animation in animations)
            {
                if (!animation.waitingToStart)
                {
                    retVal = animation.animationName;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Updates the animation time multiplier on an animation
        /// </summary>
        /// <param name="animationName">The name of the animation</param>
        /// <param name="timeMultiplier">The multiplier to use, null to not use a multiplier</param>
        public void UpdateTimeMultiplier(string animationName, float? timeMultiplier)
        {
            foreach (SingleAnimation animation in animations)
            {
                // Every entry with the name is changed, including queued ones, and the change
                // takes effect on the next AddTime.
                if (animation.animationName == animationName)
                {
                    animation.timeMultiplier = timeMultiplier;
                }
            }
        }

        /// <summary>
        /// Removes the animations in the remove queue
        /// </summary>
        private void RemoveAnimations()
        {
            foreach (SingleAnimation animation in animationsToRemove)
            {
                animations.Remove(animation);
            }

            animationsToRemove.Clear();
        }
    }
}
