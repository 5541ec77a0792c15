namespace RaltaRio.JOTDR
{
    /// <summary>
    /// The side a game object fights on.
    /// </summary>
    enum ObjectSide
    {
        Neutral,
        WithPlayer,
        AgainstPlayer
    }

    /// <summary>
    /// The message a level is displaying. None comes first: the level's
    /// field starts unset.
    /// </summary>
    enum MessageType
    {
        None,
        EndLevelFailure,
        EndLevelSuccess,
        Exit
    }

    enum SoldierState
    {
        NoTarget,
        RunningAround,
        RunningTowardsTarget,
        WalkingTowardsTarget,
        RunningTowardsFightPosition,
        FightingTargetControl,
        FightingTargetSlave,
        FightingTargetNoController
    }

    enum DragonAnimState
    {
        Flapping,
        FlappingFast,
        FlyingUp,
        Diving,
        Gliding
    }

    enum DragonRiderAnimState
    {
        Slow,
        Fast
    }

    /// <summary>
    /// Flying comes first: the player dragon's state starts unset.
    /// </summary>
    enum PlayerDragonState
    {
        Flying,
        Flaring
    }

    enum NonPlayerDragonState
    {
        FlyingAway,
        Avoiding,
        AttackingTarget,
        NoTarget
    }

    /// <summary>
    /// FightingTarget comes first: the catapult's state starts unset.
    /// </summary>
    enum CatapultState
    {
        FightingTarget
    }
}
