/*
 * Plain data holder for a fadeOut flag, a TransitionDelegate and a lockTransition flag, with no
 * behaviour.
 */
using OgreDotNet;
using RaltaRio.GUI;

namespace RaltaRio.JOTDR
{
    class Transition
    {
        public bool fadeOut;
        public TransitionDelegate transitionDelegate;
        public bool lockTransition;
    }
}
