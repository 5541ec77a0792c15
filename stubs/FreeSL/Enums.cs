// Stand-in for FreeSL (sound library, SWIG .NET binding): the enums with the members the game uses.

public enum FSL_SOUND_SYSTEM
{
    FSL_SS_DIRECTSOUND3D,
    FSL_SS_DIRECTSOUND
}

public enum FSL_LISTENER_ENVIRONMENT
{
    FSL_ENVIRONMENT_MOUNTAINS
}
