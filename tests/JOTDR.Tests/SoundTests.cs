/*
 * Each test builds groups, sounds and instances on a fresh SoundController, places the listener on
 * the x axis and calls Update, then checks the FreeSL sources directly. xUnit creates a new test
 * class for each test and calls Dispose after it, so every controller is cleaned up. The volume
 * tests read the controller's private fade and music fields through AppHarness.Field, and the
 * channel tests compare counts with fslGetMaxSources.
 */
using System;
using RaltaRio.CustomExceptions;
using RaltaRio.JOTDR;
using RaltaRio.Sound;
using Xunit;

namespace JOTDR.Tests
{
    // The sound system as Application and Level drive it, on the FreeSL stand-in device.
    public class SoundTests : IDisposable
    {
        private SoundController soundController = new SoundController(SoundSettings.Hardware);

        public void Dispose()
        {
            soundController.CleanUp();
        }

        private SoundInstance PlayAt(Sound sound, float x, bool loop)
        {
            SoundInstance soundInstance = soundController.AddSoundInstance(sound);
            // Only x changes and the listener also stays on the x axis, so distance to the
            // listener is just the gap in x.
            soundInstance.SetPosition(x, 0f, 0f, true);
            soundInstance.Play(false, loop);
            return soundInstance;
        }

        private void MoveListener(float x)
        {
            soundController.SetListener(x, 0f, 0f, 0f, 0f, 0f, Microsoft.DirectX.Matrix.RotationY(0f));
            soundController.Update(0.1f);
        }

        private static bool IsHeard(SoundInstance soundInstance)
        {
            // An instance counts as heard only when it holds a slot of its sound and that slot's
            // FreeSL source is playing.
            return soundInstance.usingSlotNumber.HasValue &&
                FreeSLDotNet.fslSoundIsPlaying(soundInstance.sound.soundSlots[soundInstance.usingSlotNumber.Value].freeSLInstance.Value);
        }

        [Fact]
        public void NearestInstancesOfAGroupTakeItsSlotsAsTheListenerMoves()
        {
            SoundGroup group = soundController.AddSoundGroup(2, true);
            Sound sound = soundController.AddSound(group, 2, "sound\\fireball.wav", false);
            SoundInstance west = PlayAt(sound, 10f, true);
            SoundInstance middle = PlayAt(sound, 20f, true);
            SoundInstance east = PlayAt(sound, 30f, true);

            // With the listener at 0 the distances are 10, 20 and 30, so the two slots go to west
            // and middle.
            MoveListener(0f);
            Assert.True(IsHeard(west) && IsHeard(middle));
            Assert.False(IsHeard(east));

            // With the listener at 40 the distances are 30, 20 and 10, so east and middle hold the
            // slots and west gives its slot up.
            MoveListener(40f);
            Assert.True(IsHeard(east) && IsHeard(middle));
            Assert.False(IsHeard(west));
        }

        [Fact]
        public void SoundPlayedTillItsEndKeepsItsSlotUntilItEnds()
        {
            SoundGroup group = soundController.AddSoundGroup(1, true);
            Sound fireball = soundController.AddSound(group, 1, "sound\\fireball.wav", false);
            // Roar is added with true and fireball with false, and the rest of the test shows that
            // a playing roar is not displaced by a nearer fireball.
            Sound roar = soundController.AddSound(group, 1, "sound\\roar.wav", true);
            SoundInstance farRoar = PlayAt(roar, 50f, false);
            MoveListener(0f);

            // The fireball at 5 is ten times nearer than the roar at 50, yet the single slot stays
            // with the roar.
            SoundInstance nearFireball = PlayAt(fireball, 5f, false);
            MoveListener(0f);
            Assert.True(IsHeard(farRoar));
            Assert.False(IsHeard(nearFireball));

            // The roar's source is stopped directly in FreeSL, and the next Update frees its slot.
            FreeSLDotNet.fslSoundStop(roar.soundSlots[0].freeSLInstance.Value);
            MoveListener(0f);
            Assert.Null(farRoar.usingSlotNumber);
            // The fireball is played again before the next Update, which then gives it the freed
            // slot.
            nearFireball.Play(false);
            MoveListener(0f);
            Assert.True(IsHeard(nearFireball));
        }

        [Fact]
        public void MasterVolumeFadesTowardItsTargetAtItsRateAfterItsDelay()
        {
            soundController.SetVolume(0f);
            soundController.Update(0f);
            soundController.SetVolume(1f, 0.5f, 1f);

            soundController.Update(0.6f);
            Assert.Equal(0f, AppHarness.Field<float>(soundController, "fadeVolume"));
            soundController.Update(0.6f);
            // The two steps of 0.6 make 1.2 s and pass the 1 s delay. The level is 0.3 = 0.6 ×
            // 0.5, so the whole second step counts at the rate, not only the 0.2 s past the delay.
            Assert.Equal(0.3f, AppHarness.Field<float>(soundController, "fadeVolume"), 4);
            soundController.Update(1f);
            soundController.Update(1f);
            // Two more one-second steps give 0.8 and then 1.3, which is held at the target of 1.
            Assert.Equal(1f, AppHarness.Field<float>(soundController, "fadeVolume"));

            soundController.SetVolume(0.2f, 0.5f);
            soundController.Update(1f);
            // With no delay given, falling from 1 toward 0.2 at 0.5 per second gives 0.5 after one
            // second.
            Assert.Equal(0.5f, AppHarness.Field<float>(soundController, "fadeVolume"), 4);
        }

        [Fact]
        public void MusicVolumeIsClampedAndReachesThePlayingMusic()
        {
            // The volume is set before the music starts: 1.7 is held to 1 and is applied when
            // PlayMusic creates the source.
            soundController.SetMusicVolume(1.7f);
            soundController.PlayMusic("sound\\menu_music.ogg", true);
            uint music = AppHarness.Field<uint?>(soundController, "musicSound").Value;
            Assert.Equal(1f, FreeSLDotNet.fslSoundGetGain(music));

            // When the volume changes while music plays, the gain of the running source drops to 0
            // at once, without an Update.
            soundController.SetMusicVolume(-0.5f);
            Assert.Equal(0f, FreeSLDotNet.fslSoundGetGain(music));
        }

        [Fact]
        public void SoundGroupsGetNoMoreChannelsThanTheDeviceHasLessOneForMusic()
        {
            SoundGroup first = soundController.AddSoundGroup(20, false);
            SoundGroup second = soundController.AddSoundGroup(20, true);
            SoundGroup third = soundController.AddSoundGroup(1, true);
            // One channel is kept back from the groups, so the total is fslGetMaxSources() - 1.
            // The first group gets its full 20, while the last group, asking for only 1, gets
            // none.
            soundController.CreateSoundGroups();

            Assert.Equal(FreeSLDotNet.fslGetMaxSources() - 1,
                first.soundSources.Count + second.soundSources.Count + third.soundSources.Count);
            Assert.Equal(20, first.maxInstances);
            Assert.Equal(0, third.maxInstances);
        }

        [Fact]
        public void RemoveAllSoundsFreesSourcesAndBuffers()
        {
            SoundGroup group = soundController.AddSoundGroup(1, true);
            Sound wind = soundController.AddSound(group, 1, "sound\\wind.wav", false);
            PlayAt(wind, 0f, true);
            MoveListener(0f);
            uint source = wind.soundSlots[0].freeSLInstance.Value;
            Assert.True(FreeSLDotNet.fslSoundIsPlaying(source));

            // The playing source stops. The new group below then gets the whole pool of
            // fslGetMaxSources() - 1 when it asks for 100, so the earlier groups released their
            // channels.
            soundController.RemoveAllSounds();
            Assert.False(FreeSLDotNet.fslSoundIsPlaying(source));

            SoundGroup newGroup = soundController.AddSoundGroup(100, true);
            Assert.Equal(FreeSLDotNet.fslGetMaxSources() - 1, newGroup.maxInstances);
            // Wind's buffer id is still readable, but a source bound to it does not play once its
            // buffer is freed.
            uint newSource = newGroup.GetSoundSource(wind.bufferID);
            FreeSLDotNet.fslSoundPlay(newSource);
            Assert.False(FreeSLDotNet.fslSoundIsPlaying(newSource));
        }

        [Fact]
        public void FreeingASourceNotInUseThrows()
        {
            SoundGroup group = soundController.AddSoundGroup(1, true);
            Sound sound = soundController.AddSound(group, 1, "sound\\flap2.wav", false);
            uint source = group.GetSoundSource(sound.bufferID);
            group.FreeSoundSource(source);

            // Freeing a source twice throws, and so does freeing an id the group never handed out.
            Assert.Throws<UnableToFreeSoundSourceException>(delegate { group.FreeSoundSource(source); });
            Assert.Throws<UnableToFreeSoundSourceException>(delegate { group.FreeSoundSource(source + 1000); });
        }
    }
}
